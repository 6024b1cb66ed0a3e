/*
 * A WPF page that wraps several Android firmware tasks: merging a super image, unpacking OFP/OPS
 * packages, turning a payload file into a fastboot script, and reading, writing or erasing device
 * partitions over adb. Each button handler follows the same order. It validates input, passes the
 * membership gate for the "android.tools" feature, then runs the work and reports through the
 * page's Log and Show methods. Some handlers charge the usage up front. The Super merge and OCDT
 * handlers check permission first and consume only after the user confirms a dialog. No state is
 * shared between handlers besides the page's text boxes.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using SyvoTix.Core.Services;
using SyvoTix.App.Services;

namespace SyvoTix.App.Pages;

public partial class AndroidToolsPage : BasePage
{
    public AndroidToolsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Partition names are pasted into single-quoted shell commands run through su, so only
    /// letters, digits, underscore and hyphen are allowed. For example, "boot_a" passes, while
    /// "boot a", "../x" and "a'b" fail. An empty string also fails because the pattern needs at
    /// least one character, but every caller rejects empty input before this check.
    /// </summary>
    private static bool IsSafePartitionName(string part) =>
        Regex.IsMatch(part, "^[A-Za-z0-9_-]+$");

    #region Super Merge

    private void BtnBrowseSuper_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Super镜像|*.img;*.bin"
        };
        if (dialog.ShowDialog() == true)
        {
            TxtSuperInput.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// The chosen image path is only checked for existence and logged. The merge itself works from
    /// a folder picked in a second dialog, and that folder is passed to the service as both source
    /// and destination.
    /// </summary>
    private async void BtnMergeSuper_Click(object sender, RoutedEventArgs e)
    {
        var inputFile = TxtSuperInput.Text?.Trim();
        if (string.IsNullOrEmpty(inputFile) || !File.Exists(inputFile))
        {
            ShowError(GlobalStrings.SelectSuperImageFirst);
            return;
        }

        // 防倒卖门禁：通过+扣次数
        if (!Services.MembershipService.EnsureAllowed("Android 工具", "android.tools")) return;
        try
        {
            LogInfo($"[工具] 合并Super: {Path.GetFileName(inputFile)}");

            var folderDialog = new OpenFolderDialog
            {
                Title = "选择Super镜像所在文件夹"
            };
            // A cancelled or closed folder dialog returns null, which GetValueOrDefault turns into
            // false, so the handler stops before any usage is consumed.
            if (!folderDialog.ShowDialog().GetValueOrDefault())
            {
                ShowError("未选择文件夹");
                return;
            }
            // Usage is consumed here, after permission was checked and a folder was picked. A
            // later failure to find or parse the definition file therefore still counts as a use.
            if (!Services.MembershipService.Consume("android.tools")) return;

            var inputDir = folderDialog.FolderName;
            // The service reports through two callbacks: text messages and a progress value. Both
            // are sent to the info log with a Super prefix.
            var mergeService = new SuperMergeService(
                message => LogInfo($"[Super] {message}"),
                progress => LogInfo($"[Super] 进度: {progress}%")
            );

            // A null result means no definition file was found in the folder, and the merge is not
            // attempted.
            var defJsonPath = mergeService.FindSuperDefJson(inputDir);
            if (defJsonPath == null)
            {
                ShowError(GlobalStrings.SuperDefNotFound);
                return;
            }

            var config = mergeService.ParseSuperDefJson(defJsonPath);
            if (config == null)
            {
                ShowError(GlobalStrings.SuperDefParseFailed);
                return;
            }

            LogInfo($"[Super] 分区数: {config.Partitions.Count}");
            // The boolean result decides only the log and message. A false result logs an error
            // but shows no dialog, and exceptions from the service reach the catch below.
            var success = await mergeService.MergeSuperAsync(
                inputDir, config, inputDir);

            if (success)
            {
                LogSuccess("[工具] Super合并完成!");
                ShowSuccess(GlobalStrings.SuperMergeDone);
            }
            else
            {
                LogError("[工具] Super合并失败");
            }
        }
        catch (Exception ex)
        {
            LogError($"[工具] Super合并错误: {ex.Message}");
        }
    }

    #endregion

    #region OFP/OPS Unpack

    /// <summary>
    /// The filter accepts both package extensions, and the unpack handler below dispatches on the
    /// extension of whichever file is picked.
    /// </summary>
    private void BtnBrowseOfp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "OPLUS刷写包|*.ofp;*.ops"
        };
        if (dialog.ShowDialog() == true)
        {
            TxtOfpInput.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Usage is consumed before the format is checked, so an unsupported extension still counts as
    /// a use.
    /// </summary>
    private async void BtnUnpackOfp_Click(object sender, RoutedEventArgs e)
    {
        var file = TxtOfpInput.Text?.Trim();
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            ShowError(GlobalStrings.SelectOfpOpsFirst);
            return;
        }

        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;
        try
        {
            LogInfo($"[工具] 解包OFP: {Path.GetFileName(file)}");

            // The extension is lowercased so that a file named "FIRM.OPS" still selects the OPS
            // path.
            var ext = Path.GetExtension(file).ToLowerInvariant();

            if (ext == ".ops")
            {
                LogInfo("[工具] OPS文件，使用OpsDecryptor...");
                var opsService = new OpsDecryptor(
                    msg => LogInfo($"[OPS] {msg}")
                );
                // Decryption runs on a thread-pool thread so the UI stays responsive. A null
                // return is treated as failure and anything else is shown as the result.
                var result = await Task.Run(() => opsService.Decrypt(file));
                if (result != null)
                {
                    LogSuccess($"[工具] OPS解包完成: {result}");
                    ShowSuccess($"解包完成: {result}");
                }
                else
                {
                    LogError("[工具] OPS解包失败，密钥不匹配");
                }
            }
            else if (ext == ".ofp")
            {
                LogInfo("[工具] OFP文件，使用OfpDecryptor...");
                var ofpService = new OfpDecryptor(
                    msg => LogInfo($"[OFP] {msg}")
                );
                var result = await Task.Run(() => ofpService.Decrypt(file));
                if (result != null)
                {
                    LogSuccess($"[工具] OFP解包完成: {result}");
                    ShowSuccess($"解包完成: {result}");
                }
                else
                {
                    LogError("[工具] OFP解包失败，密钥不匹配或格式未知");
                }
            }
            else
            {
                ShowError($"不支持的文件格式: {ext}");
            }
        }
        catch (Exception ex)
        {
            LogError($"[工具] 解包错误: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the same text box as the OFP handler and always uses the OPS decryptor, whatever the
    /// file's extension.
    /// </summary>
    private async void BtnUnpackOps_Click(object sender, RoutedEventArgs e)
    {
        var file = TxtOfpInput.Text?.Trim();
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            ShowError(GlobalStrings.SelectOpsFirst);
            return;
        }

        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;
        try
        {
            LogInfo($"[工具] 解包OPS: {Path.GetFileName(file)}");
            var opsService = new OpsDecryptor(
                msg => LogInfo($"[OPS] {msg}")
            );
            var result = await Task.Run(() => opsService.Decrypt(file));
            if (result != null)
            {
                LogSuccess($"[工具] OPS解包完成: {result}");
                ShowSuccess($"解包完成: {result}");
            }
            else
            {
                LogError("[工具] OPS解包失败，密钥不匹配");
            }
        }
        catch (Exception ex)
        {
            LogError($"[工具] OPS解包错误: {ex.Message}");
        }
    }

    #endregion

    #region Payload Converter

    /// <summary>
    /// The second pattern lets a file named exactly payload.bin match alongside any .bin file.
    /// </summary>
    private void BtnBrowsePayload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Payload文件|*.bin;payload.bin"
        };
        if (dialog.ShowDialog() == true)
        {
            TxtPayloadInput.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Output goes to a "fastboot_scripts" folder beside the payload file. If the path has no
    /// directory part, the empty string makes that folder relative to the current working
    /// directory.
    /// </summary>
    private async void BtnConvertPayload_Click(object sender, RoutedEventArgs e)
    {
        var file = TxtPayloadInput.Text?.Trim();
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            ShowError(GlobalStrings.SelectPayloadFirst);
            return;
        }

        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;
        try
        {
            LogInfo($"[工具] Payload转Fastboot: {Path.GetFileName(file)}");

            // 这里用C#调用payload_dumper命令
            var outputDir = Path.Combine(
                Path.GetDirectoryName(file) ?? "",
                "fastboot_scripts");
            Directory.CreateDirectory(outputDir);

            // payload_dumper 在本机运行（路径都是电脑上的），本机没有时生成脚本模板
            var success = false;
            var output = "";
            try
            {
                // ArgumentList passes each argument separately, so paths containing spaces reach
                // the dumper executable intact without manual quoting.
                var psi = new System.Diagnostics.ProcessStartInfo("payload_dumper")
                {
                    ArgumentList = { "--out", outputDir, file },
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = System.Diagnostics.Process.Start(psi)!;
                // Standard output is read to the end before waiting for exit, so a full output
                // pipe cannot block the child process while this method waits on it.
                output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                success = process.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception) { }

            // Script generation runs whenever the dumper did not start, exited non-zero, or
            // printed nothing. A run that succeeds without output still ends up writing the
            // template.
            if (success && !string.IsNullOrEmpty(output))
            {
                LogSuccess($"[工具] Payload转换完成: {outputDir}");
            }
            else
            {
                // 如果没有payload_dumper, 生成脚本模板
                var scriptPath = Path.Combine(outputDir, "flash_all.sh");
                var script = new System.Text.StringBuilder();
                script.AppendLine("#!/bin/bash");
                script.AppendLine("# Auto-generated flash script from payload.bin");
                script.AppendLine("set -e");
                script.AppendLine();

                // 使用.NET解析payload.bin头部提取分区信息
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                var buffer = new byte[4096];
                // ReadExactly throws if the file is shorter than 4096 bytes, and the outer catch
                // then logs the error instead of writing a script.
                fs.ReadExactly(buffer, 0, buffer.Length);

                // The first 4096 bytes are decoded as ASCII, and each partition name is found by
                // plain substring match.
                var header = System.Text.Encoding.ASCII.GetString(buffer);
                var partitions = new[] { "boot", "system", "vendor", "product", 
                    "system_ext", "dtbo", "recovery", "init_boot", "modem" };
                // Because matching is by substring, a header that contains "system_ext" also
                // matches "system", and "init_boot" also matches "boot". Flash lines follow the
                // array order, not the order in the file.
                foreach (var part in partitions)
                {
                    if (header.Contains(part))
                        script.AppendLine($"fastboot flash {part} {part}.img");
                }
                script.AppendLine("fastboot reboot");

                await File.WriteAllTextAsync(scriptPath, script.ToString());
                LogSuccess($"[工具] 已生成刷写脚本: {scriptPath}");
            }
        }
        catch (Exception ex)
        {
            LogError($"[工具] Payload转换错误: {ex.Message}");
        }
    }

    #endregion

    #region TWRP Operations

    private void BtnBrowseTwrpImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "镜像文件|*.img"
        };
        if (dialog.ShowDialog() == true)
        {
            // Only the file name without its extension is kept as the partition name, so
            // "boot.img" fills in "boot". The write handler asks for the image file again.
            TxtTwrpPartition.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
            LogInfo($"[TWRP] 选择镜像: {dialog.FileName}");
        }
    }

    private async void BtnTwrpRead_Click(object sender, RoutedEventArgs e)
    {
        var part = TxtTwrpPartition.Text?.Trim();
        if (string.IsNullOrEmpty(part))
        {
            ShowError(GlobalStrings.EnterPartitionName);
            return;
        }
        if (!IsSafePartitionName(part))
        {
            ShowError("分区名只能包含字母、数字、下划线和短横线");
            return;
        }

        // Usage is consumed after the name checks but before adb is prepared, so a missing device
        // or tool failure still counts as a use.
        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;
        try
        {
            var tools = new Core.PlatformTools.PlatformToolsManager(msg => LogInfo(msg));
            await tools.EnsureToolsExistAsync();

            // The partition is first copied with root dd to /sdcard/{part}.img on the device, and
            // only then pulled. A failed pull leaves that copy on the device.
            var (success, _, error) = await tools.ExecuteAdbAsync(
                $"shell su -c 'dd if=/dev/block/by-name/{part} of=/sdcard/{part}.img'", 30000);

            if (success)
            {
                // The pull target "." is the process's current working directory, not the folder
                // of any file picked earlier.
                var (pulled, _, pullError) = await tools.ExecuteAdbAsync($"pull /sdcard/{part}.img .", 30000);
                if (pulled)
                    LogSuccess($"[TWRP] 读取完成: {part}.img");
                else
                    LogError($"[TWRP] 导出失败: {pullError}");
            }
            else
            {
                LogError($"[TWRP] 读取失败: {error}");
            }
        }
        catch (Exception ex)
        {
            LogError($"[TWRP] 读取错误: {ex.Message}");
        }
    }

    private async void BtnTwrpWrite_Click(object sender, RoutedEventArgs e)
    {
        var part = TxtTwrpPartition.Text?.Trim();
        if (string.IsNullOrEmpty(part))
        {
            ShowError(GlobalStrings.EnterPartitionName);
            return;
        }
        if (!IsSafePartitionName(part))
        {
            ShowError("分区名只能包含字母、数字、下划线和短横线");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "镜像文件|*.img"
        };
        // A cancelled image dialog ends the handler before usage is consumed.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;

        try
        {
            var tools = new Core.PlatformTools.PlatformToolsManager(msg => LogInfo(msg));
            await tools.EnsureToolsExistAsync();

            LogInfo($"[TWRP] 推送 {Path.GetFileName(dialog.FileName)}...");
            // The local path is wrapped in double quotes because it can contain spaces. The device
            // path is safe because the partition name passed the character check.
            var (pushed, _, pushError) = await tools.ExecuteAdbAsync($"push \"{dialog.FileName}\" /sdcard/{part}.img", 30000);
            if (!pushed)
            {
                LogError($"[TWRP] 推送失败: {pushError}");
                return;
            }

            LogInfo($"[TWRP] 写入分区 {part}...");
            // The write runs only after a successful push, and it copies the pushed file onto the
            // partition block device with root dd.
            var (success, _, error) = await tools.ExecuteAdbAsync(
                $"shell su -c 'dd if=/sdcard/{part}.img of=/dev/block/by-name/{part}'", 30000);

            if (success)
                LogSuccess($"[TWRP] 写入完成: {part}");
            else
                LogError($"[TWRP] 写入失败: {error}");
        }
        catch (Exception ex)
        {
            LogError($"[TWRP] 写入错误: {ex.Message}");
        }
    }

    private async void BtnTwrpErase_Click(object sender, RoutedEventArgs e)
    {
        var part = TxtTwrpPartition.Text?.Trim();
        if (string.IsNullOrEmpty(part))
        {
            ShowError(GlobalStrings.EnterPartitionName);
            return;
        }
        if (!IsSafePartitionName(part))
        {
            ShowError("分区名只能包含字母、数字、下划线和短横线");
            return;
        }

        if (!Services.MembershipService.GuardAndConsume("Android 工具", "android.tools")) return;
        try
        {
            var tools = new Core.PlatformTools.PlatformToolsManager(msg => LogInfo(msg));
            await tools.EnsureToolsExistAsync();

            // dd reads zeros in 1048576-byte blocks, and count_bytes makes count a byte total
            // taken from blockdev. For example, a 64 MiB partition gives count=67108864, which is
            // 64 full blocks, so the write stops at the partition size.
            var (success, _, error) = await tools.ExecuteAdbAsync(
                $"shell su -c 'dd if=/dev/zero of=/dev/block/by-name/{part} bs=1048576 iflag=count_bytes count=$(blockdev --getsize64 /dev/block/by-name/{part})'", 30000);

            if (success)
                LogSuccess($"[TWRP] 擦除完成: {part}");
            else
                LogError($"[TWRP] 擦除失败: {error}");
        }
        catch (Exception ex)
        {
            LogError($"[TWRP] 擦除错误: {ex.Message}");
        }
    }

    #endregion

    #region OCDT Generator

    /// <summary>
    /// Only permission is checked at the start. Usage is consumed later, and only if a model string
    /// was read and the save dialog was confirmed.
    /// </summary>
    private async void BtnGenerateOcdt_Click(object sender, RoutedEventArgs e)
    {
        if (!Services.MembershipService.EnsureAllowed("Android 工具", "android.tools")) return;
        try
        {
            LogInfo("[工具] 生成OCDT...");

            var tools = new Core.PlatformTools.PlatformToolsManager(msg => LogInfo(msg));
            await tools.EnsureToolsExistAsync();

            // 读取设备信息用于生成OCDT
            var (success, output, error) = await tools.ExecuteAdbAsync(
                "shell cat /proc/device-tree/model", 30000);

            // A successful command with empty output also takes the error branch, in which case
            // the logged error text may be empty.
            if (success && !string.IsNullOrEmpty(output))
            {
                // The device-tree model value ends with a NUL character, which Trim does not
                // remove, so TrimEnd strips it. Escape then makes the text safe inside XML,
                // turning "A&B" into "A&amp;B".
                var model = System.Security.SecurityElement.Escape(output.Trim().TrimEnd('\0'));
                var ocdtContent = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<DeviceInfo>\n" +
                    $"  <Model>{model}</Model>\n" +
                    "  <Tool>IxvoLix</Tool>\n" +
                    "</DeviceInfo>";

                var dialog = new SaveFileDialog
                {
                    Title = "保存OCDT",
                    Filter = "OCDT文件|*.xml"
                };
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    // If consumption is refused at this point, the content is discarded without
                    // writing the file or logging anything.
                    if (!Services.MembershipService.Consume("android.tools")) return;
                    await File.WriteAllTextAsync(dialog.FileName, ocdtContent);
                    LogSuccess($"[工具] OCDT已生成: {dialog.FileName}");
                }
            }
            else
            {
                LogError($"[工具] 获取设备信息失败: {error}");
            }
        }
        catch (Exception ex)
        {
            LogError($"[工具] OCDT生成错误: {ex.Message}");
        }
    }

    #endregion
}
