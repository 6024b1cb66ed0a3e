/*
 * Lets the user pick a payload file, reads a table of named partitions from its header into a
 * grid, and copies the selected partitions' byte ranges into separate .img files. Parsing fills
 * the shared _partitions list and sets _payloadPath, and extraction reads both, so a parse has to
 * run before either extract button does anything useful. When the header magic does not match, or
 * reading throws, a fallback scans the first megabyte for a fixed list of partition names. That
 * scan produces entries with no length, which extraction later skips. Each output path is checked
 * to lie inside the chosen folder before any bytes are written.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SyvoTix.App.Services;
using Microsoft.Win32;

namespace SyvoTix.App.Pages;

public partial class PayloadPage : BasePage
{
    // Payload魔数
    private const uint MAGIC = 0x00444150;

    /// <summary>
    /// The grid is bound to this same list instance, so a new parse replaces the old rows by
    /// clearing the list, refilling it and refreshing the grid.
    /// </summary>
    private List<PayloadPartitionInfo> _partitions = new();
    /// <summary>
    /// Extraction reopens this path, not the text box value, so editing the box after a parse does
    /// not change what gets extracted.
    /// </summary>
    private string _payloadPath = "";

    public PayloadPage()
    {
        InitializeComponent();
    }

    // ==================== 浏览/解析 ====================

    private void BtnBrowsePayload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Payload文件|*.bin;payload.bin|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true)
            TxtPayloadFile.Text = dialog.FileName;
    }

    private void BtnParsePayload_Click(object sender, RoutedEventArgs e)
    {
        var file = TxtPayloadFile.Text?.Trim();
        // An empty or nonexistent path stops here, before _payloadPath or _partitions are touched.
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            ShowError("请选择有效的payload.bin文件", 5000);
            return;
        }

        try
        {
            _payloadPath = file;
            _partitions.Clear();

            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);

            // 检查payload.bin头部
            uint magic = reader.ReadUInt32();
            // If the four bytes as read do not equal MAGIC, their order is flipped and compared
            // again, so a header written in either byte order is accepted.
            if (magic != MAGIC)
            {
                var bytes = BitConverter.GetBytes(magic);
                Array.Reverse(bytes);
                magic = BitConverter.ToUInt32(bytes, 0);
            }

            if (magic != MAGIC)
            {
                LogWarning("[Payload] 未识别的payload格式，尝试解析...");
                ParseAsRawPayload(file);
                return;
            }

            // The loop below stops at whichever comes first: the declared count or the stream
            // passing headerSize. A count larger than the entries that fit before headerSize is
            // therefore cut short.
            long headerSize = reader.ReadInt64();
            long partitionCount = reader.ReadInt64();

            LogInfo($"[Payload] Magic: 0x{magic:X8}, HeaderSize: {headerSize}, 分区数: {partitionCount}");

            // 解析分区manifest
            for (long i = 0; i < partitionCount && fs.Position < headerSize; i++)
            {
                // 每个分区条目: 4字节=name长度 + name + 8字节=data length + 8字节=offset
                uint nameLen = reader.ReadUInt32();
                // At end of stream ReadBytes returns fewer bytes instead of throwing, but the
                // following ReadInt64 then throws EndOfStreamException, which lands in the catch
                // and the fallback scan.
                byte[] nameBytes = reader.ReadBytes((int)nameLen);
                string name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');

                long dataLength = reader.ReadInt64();
                long offset = reader.ReadInt64();

                // 跳过对齐
                long align = (4 - fs.Position % 4) % 4;
                // Pads the position to the next multiple of 4. At position 27, (4 - 3) % 4 = 1
                // byte is skipped. At position 28 the outer % 4 turns 4 into 0, so nothing is
                // skipped.
                if (align > 0) reader.ReadBytes((int)align);

                // Size is kept as display text, while Offset and DataLength stay raw for
                // extraction to use.
                _partitions.Add(new PayloadPartitionInfo
                {
                    Name = name,
                    Size = FormatSize(dataLength),
                    Offset = offset,
                    DataLength = dataLength,
                });
            }

            // The same list is reassigned and Refresh is called, because a plain List raises no
            // change events and the grid would otherwise keep stale rows.
            DgPartitions.ItemsSource = _partitions;
            DgPartitions.Items.Refresh();
            TxtInfo.Text = $"文件: {Path.GetFileName(file)}\n" +
                          $"分区数: {_partitions.Count}\n" +
                          $"总大小: {FormatSize(new FileInfo(file).Length)}";
            LogSuccess($"[Payload] 解析完成: {_partitions.Count} 个分区");
        }
        catch (Exception ex)
        {
            // Any failure, including a truncated header, falls through to the name scan, which
            // clears entries added before the failure.
            LogError($"[Payload] 解析失败: {ex.Message}");
            // 尝试备用方式
            ParseAsRawPayload(file);
        }
    }

    /// <summary>
    /// 备用解析 — 直接扫描payload中的分区信息
    /// </summary>
    private void ParseAsRawPayload(string file)
    {
        try
        {
            _partitions.Clear();
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The buffer is capped at 1 MiB. A smaller file gets a buffer of exactly its length,
            // so the read count always equals buf.Length, and ReadExactly throws, into the catch
            // below, if the stream delivers fewer bytes.
            var buf = new byte[Math.Min(fs.Length, 1024 * 1024)]; // 读取前1MB
            fs.ReadExactly(buf, 0, (int)Math.Min(fs.Length, buf.Length));

            // 在payload中搜索分区名
            string[] knownPartitions = { "boot", "system", "vendor", "product", "system_ext",
                "dtbo", "recovery", "init_boot", "modem" };
            // Each known name adds at most one entry, at its first occurrence in the buffer,
            // because of the break below. Offset is where the name text sits, not partition data,
            // and DataLength is 0, so extraction skips these entries.
            foreach (var part in knownPartitions)
            {
                var partBytes = Encoding.ASCII.GetBytes(part);
                for (int i = 0; i <= buf.Length - partBytes.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < partBytes.Length; j++)
                    {
                        if (buf[i + j] != partBytes[j]) { match = false; break; }
                    }
                    if (match)
                    {
                        _partitions.Add(new PayloadPartitionInfo
                        {
                            Name = part,
                            Size = "未知",
                            Offset = i,
                            DataLength = 0,
                        });
                        break;
                    }
                }
            }

            if (_partitions.Count > 0)
            {
                DgPartitions.ItemsSource = _partitions;
                DgPartitions.Items.Refresh();
                TxtInfo.Text = $"文件: {Path.GetFileName(file)}\n检测到 {_partitions.Count} 个分区名（格式不标准）";
                LogWarning($"[Payload] 使用名称检测模式，找到 {_partitions.Count} 个分区");
            }
            else
            {
                LogError("[Payload] 无法解析payload.bin格式");
                TxtInfo.Text = "无法解析payload.bin格式";
            }
        }
        catch (Exception ex2)
        {
            LogError($"[Payload] 备用解析失败: {ex2.Message}");
        }
    }

    // ==================== 选择/提取 ====================

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Refresh redraws the rows after the flags change in code.
        _partitions.ForEach(p => p.IsSelected = true);
        DgPartitions.Items.Refresh();
    }

    private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        _partitions.ForEach(p => p.IsSelected = false);
        DgPartitions.Items.Refresh();
    }

    private async void BtnExtractSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = _partitions.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0)
        {
            ShowError("请先选择要提取的分区", 5000);
            return;
        }

        // The permission check runs before the folder dialog, and Consume runs only after a folder
        // is chosen, so cancelling the dialog never reaches Consume.
        if (!MembershipService.EnsureAllowed("Payload 分区提取", "payload.extract"))
        {
            return;
        }

        var outputDir = new OpenFolderDialog { Title = "选择提取目录" };
        if (outputDir.ShowDialog() != true)
        {
            return;
        }

        if (!MembershipService.Consume("payload.extract"))
        {
            return;
        }

        await ExtractPartitionsAsync(selected, outputDir.FolderName);
    }

    private async void BtnExtractAll_Click(object sender, RoutedEventArgs e)
    {
        if (_partitions.Count == 0)
        {
            ShowError("请先解析payload.bin", 5000);
            return;
        }

        if (!MembershipService.EnsureAllowed("Payload 分区提取", "payload.extract"))
        {
            return;
        }

        var outputDir = new OpenFolderDialog { Title = "选择提取目录" };
        if (outputDir.ShowDialog() != true)
        {
            return;
        }

        if (!MembershipService.Consume("payload.extract"))
        {
            return;
        }

        await ExtractPartitionsAsync(_partitions, outputDir.FolderName);
    }

    /// <summary>
    /// Partitions are copied one after another through a single read stream. The awaits resume on
    /// the UI context, so the progress controls are updated directly. A problem with one partition
    /// is logged and the loop goes on, but an exception aborts the remaining partitions.
    /// </summary>
    private async Task ExtractPartitionsAsync(List<PayloadPartitionInfo> partitions, string outputDir)
    {
        try
        {
            LogInfo($"[Payload] 开始提取 {partitions.Count} 个分区...");
            ProgressBar.Value = 0;
            TxtProgress.Text = $"准备提取 {partitions.Count} 个分区...";

            using var fs = new FileStream(_payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            for (int i = 0; i < partitions.Count; i++)
            {
                var part = partitions[i];
                LogInfo($"[Payload] 提取: {part.Name} ({part.Size})");
                TxtProgress.Text = $"提取中 ({i + 1}/{partitions.Count}): {part.Name}";

                string outputPath = Path.Combine(outputDir, $"{part.Name}.img");
                // Only entries with both a positive length and a positive offset are written. The
                // folder check catches names such as "../x" that resolve outside outputDir.
                // Fallback entries have DataLength 0 and reach the last branch instead.
                if (part.DataLength > 0 && part.Offset > 0 && !IsInsideFolder(outputDir, outputPath))
                {
                    LogWarning($"[Payload] 跳过 {part.Name}（分区名无效）");
                }
                else if (part.DataLength > 0 && part.Offset > 0)
                {
                    // An absolute seek is needed because the shared stream is left at the end of
                    // the previous partition.
                    fs.Seek(part.Offset, SeekOrigin.Begin);
                    // FileMode.Create overwrites an existing image with the same name.
                    using var outFs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);

                    long remaining = part.DataLength;
                    byte[] buf = new byte[81920];
                    while (remaining > 0)
                    {
                        // Copies in 81920-byte chunks. For DataLength 100000, the first read asks
                        // for 81920 bytes and the second for 18080.
                        int toRead = (int)Math.Min(buf.Length, remaining);
                        int read = await fs.ReadAsync(buf, 0, toRead);
                        // A read of 0 means the file ended before DataLength was reached; the loop
                        // ends with remaining above zero, which is reported below.
                        if (read == 0) break;
                        await outFs.WriteAsync(buf, 0, read);
                        remaining -= read;
                    }
                    if (remaining > 0)
                        LogError($"[Payload] {part.Name} 数据不完整，缺少 {remaining} 字节: {outputPath}");
                    else
                        LogSuccess($"[Payload] 已提取: {outputPath}");
                }
                else
                {
                    LogWarning($"[Payload] 跳过 {part.Name}（无偏移信息）");
                }

                // Progress advances for every partition, including skipped ones, and i + 1 over
                // the count makes the last one reach 100.
                ProgressBar.Value = ((i + 1) / (double)partitions.Count) * 100;
            }

            LogSuccess($"[Payload] 提取完成: {outputDir}");
            // The count shown is the number of partitions processed, including ones that were
            // skipped or incomplete.
            TxtProgress.Text = $"提取完成: {partitions.Count} 个分区 → {outputDir}";
            ShowSuccess($"提取完成: {partitions.Count} 个分区", 4000);
        }
        catch (Exception ex)
        {
            LogError($"[Payload] 提取错误: {ex.Message}");
            TxtProgress.Text = "提取失败: " + ex.Message;
        }
    }

    // ==================== 辅助 ====================

    private static bool IsInsideFolder(string folder, string path)
    {
        var baseDir = Path.GetFullPath(folder);
        // The trailing separator stops a sibling such as "C:\output\x" from matching a base of
        // "C:\out" by prefix alone.
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            baseDir += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    internal static string FormatSize(long bytes)
    {
        // Uses binary thresholds. For example, 1536 bytes gives "1.5 KB", and 3221225472 bytes
        // passes every check and gives "3.00 GB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
    }
}
