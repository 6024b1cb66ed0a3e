using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SyvoTix.Core.Services;

namespace SyvoTix.Core.Tests;

public class SuperMergeServiceTests : IDisposable
{
    private const int DeviceSize = 1 << 20;
    private readonly string _dir = Directory.CreateTempSubdirectory("syvotix-super-").FullName;
    private readonly List<string> _log = new();
    private readonly List<int> _progress = new();
    private readonly byte[] _system = RandomNumberGenerator.GetBytes(10000);

    public SuperMergeServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "META"));
        Directory.CreateDirectory(Path.Combine(_dir, "IMAGES"));
        File.WriteAllBytes(Path.Combine(_dir, "IMAGES", "system.img"), _system);
        File.WriteAllBytes(Path.Combine(_dir, "IMAGES", "vendor.img"), SparseVendor());
        WriteDef("12288", "IMAGES/vendor.img", DeviceSize);
    }

    private SuperMergeService Service() => new(_log.Add, _progress.Add);

    private void WriteDef(string systemSize, string vendorPath, int deviceSize) =>
        File.WriteAllText(Path.Combine(_dir, "META", "super_def.00011010.json"), $$"""
            {
              "nv_id": "00011010",
              "block_devices": [ { "name": "super", "size": "{{deviceSize}}", "block_size": "4096", "alignment": "65536" } ],
              "groups": [ { "name": "qti_dynamic_partitions_a", "maximum_size": "524288" },
                          { "name": "qti_dynamic_partitions_b", "maximum_size": "524288" } ],
              "partitions": [
                { "name": "system_a", "group_name": "qti_dynamic_partitions_a", "size": "{{systemSize}}", "path": "IMAGES/system.img", "is_dynamic": true },
                { "name": "vendor_a", "group_name": "qti_dynamic_partitions_a", "size": 16384, "path": "{{vendorPath}}", "is_dynamic": true },
                { "name": "system_b", "group_name": "qti_dynamic_partitions_b", "size": "0", "path": "", "is_dynamic": true }
              ]
            }
            """);

    // 4 blocks of 4096: raw (0x11...), fill 0xDDCCBBAA x2, don't care, then a CRC chunk.
    private static byte[] SparseVendor()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0xED26FF3Au); w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)28); w.Write((ushort)12);
        w.Write(4096u); w.Write(4u); w.Write(4u); w.Write(0u);
        w.Write((ushort)0xCAC1); w.Write((ushort)0); w.Write(1u); w.Write(12u + 4096); w.Write(Enumerable.Repeat((byte)0x11, 4096).ToArray());
        w.Write((ushort)0xCAC2); w.Write((ushort)0); w.Write(2u); w.Write(16u); w.Write(0xDDCCBBAAu);
        w.Write((ushort)0xCAC3); w.Write((ushort)0); w.Write(1u); w.Write(12u);
        w.Write((ushort)0xCAC4); w.Write((ushort)0); w.Write(0u); w.Write(16u); w.Write(0u);
        return ms.ToArray();
    }

    private static byte[] ExpandedVendor()
    {
        var bytes = new byte[16384];
        Array.Fill(bytes, (byte)0x11, 0, 4096);
        for (int i = 4096; i < 12288; i++) bytes[i] = (byte)(0xAA + 0x11 * (i % 4));
        return bytes;
    }

    [Fact]
    public async Task Merges_raw_and_sparse_images_into_a_super_image_with_lp_metadata()
    {
        var merge = Service();
        var def = merge.FindSuperDefJson(_dir);
        Assert.Equal(Path.Combine(_dir, "META", "super_def.00011010.json"), def);
        var config = merge.ParseSuperDefJson(def!);
        Assert.Equal(3, config!.Partitions.Count);

        Assert.True(await merge.MergeSuperAsync(_dir, config, _dir), string.Join("\n", _log));

        var super = File.ReadAllBytes(Path.Combine(_dir, "super.img"));
        Assert.Equal(DeviceSize, super.Length);
        Assert.Equal(100, _progress[^1]);

        var geometry = super.AsSpan(4096, 52).ToArray();
        Assert.Equal(0x616C4467u, U32(geometry, 0));
        Assert.Equal(geometry[8..40], Checksum(geometry, 8));
        Assert.Equal(3u, U32(geometry, 44));
        Assert.Equal(geometry, super.AsSpan(8192, 52).ToArray());

        var extents = new Dictionary<string, (ulong Sectors, ulong Start)>();
        var first = super.AsSpan(12288, 65536).ToArray();
        for (int slot = 0; slot < 6; slot++)
        {
            var metadata = super.AsSpan(12288 + slot * 65536, 65536).ToArray();
            Assert.Equal(first, metadata);
            var header = metadata[..128];
            Assert.Equal(0x414C5030u, U32(header, 0));
            Assert.Equal(header[12..44], Checksum(header, 12));
            var tables = metadata.AsSpan(128, (int)U32(header, 44)).ToArray();
            Assert.Equal(header[48..80], SHA256.HashData(tables));

            uint partOffset = U32(header, 80), partCount = U32(header, 84), extOffset = U32(header, 92);
            for (int i = 0; i < partCount; i++)
            {
                var entry = tables.AsSpan((int)(partOffset + i * 52), 52);
                var name = Encoding.ASCII.GetString(entry[..36]).TrimEnd('\0');
                if (U32(entry, 44) == 0) continue;
                var ext = tables.AsSpan((int)(extOffset + U32(entry, 40) * 24), 24);
                extents[name] = (BinaryPrimitives.ReadUInt64LittleEndian(ext), BinaryPrimitives.ReadUInt64LittleEndian(ext[12..]));
            }
        }

        Assert.Equal(new[] { "system_a", "vendor_a" }, extents.Keys.Order());
        Assert.Equal(24ul, extents["system_a"].Sectors);
        Assert.Equal(_system, super.AsSpan((int)extents["system_a"].Start * 512, _system.Length).ToArray());
        Assert.Equal(ExpandedVendor(), super.AsSpan((int)extents["vendor_a"].Start * 512, 16384).ToArray());
    }

    [Theory]
    [InlineData("12288", "IMAGES/missing.img", DeviceSize, "镜像不存在")]
    [InlineData("4096", "IMAGES/vendor.img", DeviceSize, "镜像大于分区")]
    [InlineData("12288", "IMAGES/vendor.img", 512 * 1024, "分区总大小超出")]
    public async Task Refuses_what_cannot_be_merged(string systemSize, string vendorPath, int deviceSize, string why)
    {
        WriteDef(systemSize, vendorPath, deviceSize);
        var merge = Service();
        var config = merge.ParseSuperDefJson(merge.FindSuperDefJson(_dir)!)!;

        Assert.False(await merge.MergeSuperAsync(_dir, config, _dir));
        Assert.Contains(_log, l => l.StartsWith(why));
        Assert.False(File.Exists(Path.Combine(_dir, "super.img")));
    }

    [Fact]
    public void A_folder_without_a_definition_has_none()
    {
        Assert.Null(Service().FindSuperDefJson(Path.Combine(_dir, "IMAGES")));
    }

    private static uint U32(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]);

    private static byte[] Checksum(byte[] block, int at)
    {
        var copy = (byte[])block.Clone();
        Array.Clear(copy, at, 32);
        return SHA256.HashData(copy);
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
