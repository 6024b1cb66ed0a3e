using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyvoTix.Core.Services
{
    /// <summary>super_def.json 描述的 super 分区布局。</summary>
    public sealed class SuperDefConfig
    {
        public string BlockDeviceName { get; set; } = "super";
        public long DeviceSize { get; set; }
        public uint BlockSize { get; set; } = 4096;
        public uint Alignment { get; set; } = 1048576;
        public List<SuperGroup> Groups { get; } = new();
        public List<SuperPartition> Partitions { get; } = new();
    }

    public sealed class SuperGroup
    {
        public string Name { get; set; } = "";
        public ulong MaximumSize { get; set; }
    }

    public sealed class SuperPartition
    {
        public string Name { get; set; } = "";
        public string GroupName { get; set; } = "";
        public long Size { get; set; }
        /// <summary>相对固件目录的镜像路径；为空表示只占位。</summary>
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Super 合并：按 OPLUS 固件中的 super_def.json，把各动态分区镜像（稀疏镜像先展开）
    /// 写成一个带 LP 元数据的原始 super.img。
    /// </summary>
    public class SuperMergeService
    {
        private const int SectorSize = 512;
        private const int ReservedBytes = 4096;
        private const int GeometryBlock = 4096;
        private const uint MetadataMaxSize = 65536;
        private const uint SparseMagic = 0xED26FF3A;

        private readonly Action<string> _log;
        private readonly Action<int> _progress;

        public SuperMergeService(Action<string> log, Action<int> progress)
        {
            _log = log;
            _progress = progress;
        }

        /// <summary>在目录或其 META 子目录中查找 super_def.json / super_def.&lt;nv_id&gt;.json。</summary>
        public string? FindSuperDefJson(string dir)
        {
            foreach (var folder in new[] { dir, System.IO.Path.Combine(dir, "META") })
            {
                if (!Directory.Exists(folder)) continue;
                var plain = System.IO.Path.Combine(folder, "super_def.json");
                if (File.Exists(plain)) return plain;
                var withId = Directory.GetFiles(folder, "super_def.*.json").OrderBy(f => f).FirstOrDefault();
                if (withId != null) return withId;
            }
            return null;
        }

        /// <summary>解析 super_def.json；不是此类定义时返回 null。</summary>
        public SuperDefConfig? ParseSuperDefJson(string path)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (!root.TryGetProperty("block_devices", out var devices) || devices.GetArrayLength() == 0
                    || !root.TryGetProperty("partitions", out var partitions))
                    return null;

                var device = devices[0];
                var config = new SuperDefConfig
                {
                    BlockDeviceName = Text(device, "name") is { Length: > 0 } name ? name : "super",
                    DeviceSize = (long)Number(device, "size"),
                    BlockSize = (uint)Number(device, "block_size", 4096),
                    Alignment = (uint)Number(device, "alignment", 1048576),
                };
                if (root.TryGetProperty("groups", out var groups))
                    foreach (var g in groups.EnumerateArray())
                        config.Groups.Add(new SuperGroup { Name = Text(g, "name"), MaximumSize = Number(g, "maximum_size") });
                foreach (var p in partitions.EnumerateArray())
                    config.Partitions.Add(new SuperPartition
                    {
                        Name = Text(p, "name"),
                        GroupName = Text(p, "group_name"),
                        Size = (long)Number(p, "size"),
                        Path = Text(p, "path"),
                    });
                _log($"super_def: {config.BlockDeviceName} {config.DeviceSize} 字节，{config.Partitions.Count} 个分区");
                return config.DeviceSize > 0 ? config : null;
            }
            catch (Exception ex)
            {
                _log($"解析 super_def 失败: {ex.Message}");
                return null;
            }
        }

        private static string Text(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // 数字可能写成字符串
        private static ulong Number(JsonElement e, string name, ulong fallback = 0)
        {
            if (!e.TryGetProperty(name, out var v)) return fallback;
            if (v.ValueKind == JsonValueKind.Number) return v.GetUInt64();
            return v.ValueKind == JsonValueKind.String && ulong.TryParse(v.GetString(), out var n) ? n : fallback;
        }

        /// <summary>合并为 outputDir/super.img。</summary>
        public Task<bool> MergeSuperAsync(string inputDir, SuperDefConfig config, string outputDir)
            => Task.Run(() => Merge(inputDir, config, outputDir));

        private bool Merge(string inputDir, SuperDefConfig config, string outputDir)
        {
            try
            {
                _progress(0);
                uint slots = config.Partitions.Any(p => p.Name.EndsWith("_a") || p.Name.EndsWith("_b")) ? 3u : 2u;
                long metadataEnd = ReservedBytes + 2L * GeometryBlock + 2L * slots * MetadataMaxSize;
                long alignSectors = Math.Max(1, config.Alignment / SectorSize);
                long firstSector = RoundUp(metadataEnd / SectorSize, alignSectors);

                // 分配分区位置并检查镜像
                var layout = new List<(SuperPartition Part, long Start, long Sectors, string? Image, long ImageSize)>();
                long next = firstSector;
                foreach (var part in config.Partitions)
                {
                    string? image = null;
                    long imageSize = 0;
                    if (!string.IsNullOrEmpty(part.Path))
                    {
                        image = System.IO.Path.Combine(inputDir, part.Path);
                        if (!File.Exists(image))
                        {
                            _log($"镜像不存在: {part.Name} -> {part.Path}");
                            return false;
                        }
                        imageSize = ExpandedSize(image);
                        if (imageSize > part.Size)
                        {
                            _log($"镜像大于分区: {part.Name} ({imageSize} > {part.Size})");
                            return false;
                        }
                    }
                    if (part.Size <= 0)
                    {
                        layout.Add((part, 0, 0, null, 0));
                        continue;
                    }
                    long start = RoundUp(next, alignSectors);
                    long sectors = RoundUp(part.Size, SectorSize) / SectorSize;
                    layout.Add((part, start, sectors, image, imageSize));
                    next = start + sectors;
                }
                if (next * SectorSize > config.DeviceSize)
                {
                    _log($"分区总大小超出 super 设备: 需要 {next * SectorSize} 字节，设备 {config.DeviceSize} 字节");
                    return false;
                }

                var metadata = BuildMetadata(config, layout.Select(l => (l.Part, l.Start, l.Sectors)).ToList(), firstSector);
                Directory.CreateDirectory(outputDir);
                var output = System.IO.Path.Combine(outputDir, "super.img");
                using var fs = new FileStream(output, FileMode.Create, FileAccess.Write);
                fs.SetLength(config.DeviceSize);

                var geometry = BuildGeometry(slots, config.BlockSize);
                WriteAt(fs, ReservedBytes, geometry);
                WriteAt(fs, ReservedBytes + GeometryBlock, geometry);
                long primary = ReservedBytes + 2L * GeometryBlock;
                for (int copy = 0; copy < 2; copy++)
                    for (int slot = 0; slot < slots; slot++)
                        WriteAt(fs, primary + (copy * slots + slot) * (long)MetadataMaxSize, metadata);

                long total = Math.Max(1, layout.Sum(l => l.ImageSize)), done = 0;
                foreach (var (part, start, _, image, imageSize) in layout)
                {
                    if (image == null)
                    {
                        _log($"{part.Name}: 无镜像，保留 {part.Size} 字节");
                        continue;
                    }
                    _log($"{part.Name}: 写入 {part.Path} ({imageSize} 字节) @ 扇区 {start}");
                    fs.Position = start * SectorSize;
                    CopyImage(image, fs);
                    done += imageSize;
                    _progress((int)(done * 100 / total));
                }
                _progress(100);
                _log($"已生成: {output}");
                return true;
            }
            catch (Exception ex)
            {
                _log($"合并失败: {ex.Message}");
                return false;
            }
        }

        private static long RoundUp(long value, long unit) => (value + unit - 1) / unit * unit;

        private static void WriteAt(FileStream fs, long offset, byte[] data)
        {
            fs.Position = offset;
            fs.Write(data);
        }

        private static byte[] BuildGeometry(uint slots, uint blockSize)
        {
            var g = new byte[GeometryBlock];
            var s = g.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(s, 0x616C4467);
            BinaryPrimitives.WriteUInt32LittleEndian(s[4..], 52);
            BinaryPrimitives.WriteUInt32LittleEndian(s[40..], MetadataMaxSize);
            BinaryPrimitives.WriteUInt32LittleEndian(s[44..], slots);
            BinaryPrimitives.WriteUInt32LittleEndian(s[48..], blockSize);
            SHA256.HashData(s[..52]).CopyTo(s[8..]);
            return g;
        }

        private static byte[] BuildMetadata(SuperDefConfig config, List<(SuperPartition Part, long Start, long Sectors)> layout, long firstSector)
        {
            var groupNames = new List<string> { "default" };
            groupNames.AddRange(config.Groups.Select(g => g.Name));

            var partitions = new MemoryStream();
            var extents = new MemoryStream();
            uint extentCount = 0;
            foreach (var (part, start, sectors) in layout)
            {
                var entry = new byte[52];
                Name(part.Name).CopyTo(entry, 0);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(36), 1); // 只读
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(40), extentCount);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(44), sectors > 0 ? 1u : 0u);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(48), (uint)Math.Max(0, groupNames.IndexOf(part.GroupName)));
                partitions.Write(entry);
                if (sectors == 0) continue;
                var extent = new byte[24];
                BinaryPrimitives.WriteUInt64LittleEndian(extent, (ulong)sectors);
                BinaryPrimitives.WriteUInt64LittleEndian(extent.AsSpan(12), (ulong)start);
                extents.Write(extent);
                extentCount++;
            }

            var groups = new MemoryStream();
            groups.Write(Group("default", 0));
            foreach (var g in config.Groups) groups.Write(Group(g.Name, g.MaximumSize));

            var device = new byte[64];
            BinaryPrimitives.WriteUInt64LittleEndian(device, (ulong)firstSector);
            BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(8), config.Alignment);
            BinaryPrimitives.WriteUInt64LittleEndian(device.AsSpan(16), (ulong)config.DeviceSize);
            Name(config.BlockDeviceName).CopyTo(device, 24);

            var tables = new MemoryStream();
            var header = new byte[128];
            var h = header.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(h, 0x414C5030);
            BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 10);
            BinaryPrimitives.WriteUInt32LittleEndian(h[8..], 128);
            int descriptor = 80;
            foreach (var (table, entrySize) in new[] { (partitions, 52), (extents, 24), (groups, 48), (new MemoryStream(device), 64) })
            {
                BinaryPrimitives.WriteUInt32LittleEndian(h[descriptor..], (uint)tables.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(h[(descriptor + 4)..], (uint)(table.Length / entrySize));
                BinaryPrimitives.WriteUInt32LittleEndian(h[(descriptor + 8)..], (uint)entrySize);
                table.Position = 0;
                table.CopyTo(tables);
                descriptor += 12;
            }
            var tableBytes = tables.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(h[44..], (uint)tableBytes.Length);
            SHA256.HashData(tableBytes).CopyTo(h[48..]);
            SHA256.HashData(header).CopyTo(h[12..]);
            return header.Concat(tableBytes).ToArray();
        }

        private static byte[] Name(string name)
        {
            var bytes = new byte[36];
            Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 35), bytes, 0);
            return bytes;
        }

        private static byte[] Group(string name, ulong maximumSize)
        {
            var entry = new byte[48];
            Name(name).CopyTo(entry, 0);
            BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(40), maximumSize);
            return entry;
        }

        // ---------- 稀疏镜像 ----------

        private static bool IsSparse(BinaryReader r)
        {
            if (r.BaseStream.Length < 28) return false;
            r.BaseStream.Position = 0;
            var sparse = r.ReadUInt32() == SparseMagic;
            r.BaseStream.Position = 0;
            return sparse;
        }

        private static long ExpandedSize(string image)
        {
            using var r = new BinaryReader(File.OpenRead(image));
            if (!IsSparse(r)) return r.BaseStream.Length;
            r.BaseStream.Position = 12;
            uint blockSize = r.ReadUInt32();
            uint totalBlocks = r.ReadUInt32();
            return (long)blockSize * totalBlocks;
        }

        /// <summary>把镜像写到 output 的当前位置；稀疏镜像按块展开。</summary>
        private static void CopyImage(string image, FileStream output)
        {
            using var r = new BinaryReader(File.OpenRead(image));
            if (!IsSparse(r))
            {
                r.BaseStream.CopyTo(output);
                return;
            }
            r.ReadUInt32();
            r.ReadUInt16(); r.ReadUInt16();
            ushort fileHeaderSize = r.ReadUInt16();
            ushort chunkHeaderSize = r.ReadUInt16();
            uint blockSize = r.ReadUInt32();
            r.ReadUInt32();
            uint chunks = r.ReadUInt32();
            r.BaseStream.Position = fileHeaderSize;

            var buffer = new byte[1 << 20];
            for (uint i = 0; i < chunks; i++)
            {
                long chunkStart = r.BaseStream.Position;
                ushort type = r.ReadUInt16();
                r.ReadUInt16();
                long length = (long)r.ReadUInt32() * blockSize;
                r.ReadUInt32();
                r.BaseStream.Position = chunkStart + chunkHeaderSize;
                switch (type)
                {
                    case 0xCAC1: // 原始数据
                        for (long left = length; left > 0;)
                        {
                            int n = r.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            if (n <= 0) throw new EndOfStreamException("稀疏镜像数据不完整");
                            output.Write(buffer, 0, n);
                            left -= n;
                        }
                        break;
                    case 0xCAC2: // 填充
                        var fill = r.ReadBytes(4);
                        var pattern = new byte[blockSize];
                        for (int j = 0; j < pattern.Length; j++) pattern[j] = fill[j % 4];
                        for (long left = length; left > 0; left -= blockSize) output.Write(pattern);
                        break;
                    case 0xCAC3: // 不关心
                        output.Position += length;
                        break;
                    case 0xCAC4: // CRC32
                        r.ReadUInt32();
                        break;
                    default:
                        throw new InvalidDataException($"未知的稀疏块类型 0x{type:X4}");
                }
            }
        }
    }
}
