using System.Xml.Linq;

namespace SyvoTix.Core.Protocol.Firehose;

/// <summary>
/// 单条 &lt;program&gt; 条目。
/// </summary>
public sealed class RawProgramEntry
{
    public string FileName = "";

    public override string ToString()
    {
        return $"[{PhysicalPartitionNumber}] {FileName} @ {StartSector}";
    }

    public string? Label;
    public uint PhysicalPartitionNumber;

    /// <summary>
    /// 扇区索引 —— 字面量（例如 512、0、24576）或 "NUM_DISK_SECTORS-33." 这样的表达式，原样保存。
    /// </summary>
    public string? StartSector;

    public ulong NumPartitionSectors;

    public uint SectorSizeInBytes = 512;

    public bool IsSparse;

    /// <summary>
    /// 纯数字的 <see cref="StartSector"/> 解析后的值；包含表达式的值
    /// （<c>NUM_DISK_SECTORS-33.</c>）或为空时返回 0。
    /// </summary>
    public ulong RawStartSector
    {
        get
        {
            if (StartSector is null) return 0;
            if (ulong.TryParse(StartSector, out var n)) return n;
            // 延迟求值：Firehose 在运行时解析。
            if (StartSector.Contains("NUM_DISK_SECTORS", StringComparison.OrdinalIgnoreCase)) return 0;
            return 0;
        }
    }
}

public sealed class PatchEntry
{
    public string FileName = "";
    public string? StartSector;
    public ulong SizeInBytes;
    public string? Id;
    public string? Value;
    public string? Offset;
    public string? BeginBlocks;
    public string? PhysicalPartitionNumber;

    public override string ToString() => $"patch {StartSector}+{SizeInBytes} ({Value})";
}

public static class QfilXmlParser
{
    public static List<RawProgramEntry> ParseRawProgram(string xmlFile)
    {
        using var sr = File.OpenText(xmlFile);
        return ParseRawProgram(sr);
    }

    public static List<RawProgramEntry> ParseRawProgram(TextReader xmlFile)
    {
        var list = new List<RawProgramEntry>();
        var doc = XDocument.Load(xmlFile);
        foreach (var p in doc.Root?.Elements("program") ?? Enumerable.Empty<XElement>())
        {
            var e = new RawProgramEntry
            {
                FileName = (string?)p.Attribute("filename") ?? "",
                Label = (string?)p.Attribute("label"),
                PhysicalPartitionNumber = ParseUInt(p.Attribute("physical_partition_number")?.Value, 0),
                StartSector = (string?)p.Attribute("start_sector"),
                SectorSizeInBytes = ParseUInt(p.Attribute("SECTOR_SIZE_IN_BYTES")?.Value, 512),
            };
            var nps = p.Attribute("num_partition_sectors")?.Value;
            if (nps is not null && ulong.TryParse(nps, out var v)) e.NumPartitionSectors = v;
            list.Add(e);
        }
        return list;
    }

    public static List<PatchEntry> ParsePatch(string xmlFile)
    {
        using var sr = File.OpenText(xmlFile);
        return ParsePatch(sr);
    }

    public static List<PatchEntry> ParsePatch(TextReader reader)
    {
        var list = new List<PatchEntry>();
        var doc = XDocument.Load(reader);
        foreach (var p in doc.Root?.Elements("patch") ?? Enumerable.Empty<XElement>())
        {
            var e = new PatchEntry
            {
                FileName = (string?)p.Attribute("filename") ?? "",
                StartSector = (string?)p.Attribute("start_sector"),
                Value = (string?)p.Attribute("value"),
                Offset = (string?)p.Attribute("offset"),
                BeginBlocks = (string?)p.Attribute("begin_blocks"),
                PhysicalPartitionNumber = (string?)p.Attribute("physical_partition_number"),
                Id = (string?)p.Attribute("id"),
            };
            var sz = p.Attribute("size_in_bytes")?.Value;
            if (sz is not null && ulong.TryParse(sz, out var v)) e.SizeInBytes = v;
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// 返回 rawprogram 文件中第一个非零的 SECTOR_SIZE_IN_BYTES；没有则返回 null。
    /// </summary>
    public static uint? GetSectorSize(string xmlFile)
    {
        foreach (var e in ParseRawProgram(xmlFile))
            if (e.SectorSizeInBytes != 0) return e.SectorSizeInBytes;
        return null;
    }

    public static bool ShouldProgram(RawProgramEntry entry, ISet<string>? excludedLabels)
        => excludedLabels is null || excludedLabels.Count == 0 || entry.Label is null
           || !excludedLabels.Contains(entry.Label);

    private static uint ParseUInt(string? value, uint fallback)
        => value is not null && uint.TryParse(value, out var v) ? v : fallback;
}
