using SyvoTix.Core.Protocol.Firehose;

namespace SyvoTix.Core.Tests;

public class QfilXmlParserTests
{
    private const string RawProgram = """
        <?xml version="1.0" ?>
        <data>
          <program SECTOR_SIZE_IN_BYTES="4096" filename="boot.img" label="boot_a" num_partition_sectors="24576"
                   physical_partition_number="4" start_sector="6" />
          <program SECTOR_SIZE_IN_BYTES="4096" filename="gpt_backup0.bin" label="BackupGPT" num_partition_sectors="5"
                   physical_partition_number="0" start_sector="NUM_DISK_SECTORS-5." />
          <program filename="" label="userdata" num_partition_sectors="0" start_sector="x" />
        </data>
        """;

    [Fact]
    public void Reads_program_entries_with_literal_and_deferred_start_sectors()
    {
        var entries = QfilXmlParser.ParseRawProgram(new StringReader(RawProgram));

        Assert.Equal(3, entries.Count);
        var boot = entries[0];
        Assert.Equal(("boot.img", "boot_a", 4u, 24576ul, 6ul), (boot.FileName, boot.Label, boot.PhysicalPartitionNumber, boot.NumPartitionSectors, boot.RawStartSector));
        Assert.Equal("NUM_DISK_SECTORS-5.", entries[1].StartSector);
        Assert.Equal(0ul, entries[1].RawStartSector);
        Assert.Equal(512u, entries[2].SectorSizeInBytes);
    }

    [Fact]
    public void Sector_size_is_the_first_one_the_file_names()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, RawProgram);
        try { Assert.Equal(4096u, QfilXmlParser.GetSectorSize(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Reads_patch_entries()
    {
        var patches = QfilXmlParser.ParsePatch(new StringReader("""
            <patches>
              <patch byte_offset="168" filename="DISK" physical_partition_number="0" size_in_bytes="8"
                     start_sector="NUM_DISK_SECTORS-1." value="NUM_DISK_SECTORS-6." what="Update last partition" />
            </patches>
            """));

        var p = Assert.Single(patches);
        Assert.Equal(("DISK", 8ul, "NUM_DISK_SECTORS-6.", "0"), (p.FileName, p.SizeInBytes, p.Value, p.PhysicalPartitionNumber));
    }

    [Fact]
    public void Excluded_labels_are_not_programmed()
    {
        var boot = new RawProgramEntry { Label = "boot_a" };
        Assert.True(QfilXmlParser.ShouldProgram(boot, null));
        Assert.True(QfilXmlParser.ShouldProgram(boot, new HashSet<string> { "modem_a" }));
        Assert.False(QfilXmlParser.ShouldProgram(boot, new HashSet<string> { "boot_a" }));
    }

    [Fact]
    public void A_response_is_a_nak_when_it_failed_or_says_nak()
    {
        Assert.False(new FirehoseResponse { Success = true }.IsNak);
        var logged = new FirehoseResponse { Success = true };
        logged.Log.Add("ERROR: NAK received");
        Assert.True(logged.IsNak);
        Assert.True(new FirehoseResponse { Success = false }.IsNak);
    }
}
