/*
 * Code-behind for a WPF page that sends fastboot commands to a connected device through
 * PlatformToolsManager. Browse buttons fill per-partition text boxes, or the custom-image field,
 * with a chosen file path. Flash buttons pass a partition name and that path to
 * FlashPartitionAsync. Bootloader, erase and getvar buttons pass literal or validated argument
 * strings to RunFastbootCommandAsync. Both runners build a fresh PlatformToolsManager per call,
 * make sure the tools exist, run fastboot, then report through the page's log and toast helpers.
 * Paid operations call MembershipService before any fastboot process starts.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SyvoTix.App.Services;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.App.Pages;

public partial class FastbootFlashPage : BasePage
{
    /// <summary>
    /// Requires a leading letter or digit, followed by letters, digits, underscore, dot or hyphen.
    /// For example "vbmeta_a" matches, while "-w", "boot a" (space) and "" do not. This keeps a
    /// typed name to one token inside the fastboot argument string.
    /// </summary>
    private static readonly Regex PartitionNamePattern = new(@"^[A-Za-z0-9][A-Za-z0-9_.\-]*$");

    /// <summary>
    /// Holds the custom flash image, which has no text box. It stays "" until a file is picked, and
    /// it is never cleared, so later custom flashes reuse the last pick.
    /// </summary>
    private string _customImagePath = "";

    public FastbootFlashPage()
    {
        InitializeComponent();
    }

    private static bool IsValidPartitionName(string partition)
    {
        return PartitionNamePattern.IsMatch(partition);
    }

    /// <summary>
    /// Returns "" when the dialog is cancelled, so callers test with IsNullOrEmpty rather than
    /// null.
    /// </summary>
    private string BrowseImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "镜像文件|*.img;*.bin;*.mbn;*.zip"
        };
        // ShowDialog returns bool?; comparing with != true treats both false and null as a cancel.
        return dialog.ShowDialog() != true ? "" : dialog.FileName;
    }

    /// <summary>
    /// Each browse handler overwrites its text box only when a file was picked, so cancelling keeps
    /// the earlier path.
    /// </summary>
    private void BtnBrowseBoot_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtBootImage.Text = path;
        }
    }

    private void BtnBrowseInitBoot_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtInitBootImage.Text = path;
        }
    }

    private void BtnBrowseVendorBoot_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtVendorBootImage.Text = path;
        }
    }

    private void BtnBrowseDtbo_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtDtboImage.Text = path;
        }
    }

    private void BtnBrowseRecovery_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtRecoveryImage.Text = path;
        }
    }

    private void BtnBrowseSystem_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            TxtSystemImage.Text = path;
        }
    }

    private void BtnBrowseCustom_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowseImage();
        if (!string.IsNullOrEmpty(path))
        {
            _customImagePath = path;
            // Logging is the only feedback here, since the chosen path is not shown in any
            // control.
            LogInfo($"[Fastboot] 已选择自定义镜像: {path}");
        }
    }

    private void BtnFlashBoot_Click(object sender, RoutedEventArgs e)
    {
        // The text box content is passed unchecked; FlashPartitionAsync rejects an empty or
        // missing path.
        FlashPartitionAsync("boot", TxtBootImage.Text);
    }

    private void BtnFlashInitBoot_Click(object sender, RoutedEventArgs e)
    {
        FlashPartitionAsync("init_boot", TxtInitBootImage.Text);
    }

    private void BtnFlashVendorBoot_Click(object sender, RoutedEventArgs e)
    {
        FlashPartitionAsync("vendor_boot", TxtVendorBootImage.Text);
    }

    private void BtnFlashDtbo_Click(object sender, RoutedEventArgs e)
    {
        FlashPartitionAsync("dtbo", TxtDtboImage.Text);
    }

    private void BtnFlashRecovery_Click(object sender, RoutedEventArgs e)
    {
        FlashPartitionAsync("recovery", TxtRecoveryImage.Text);
    }

    private void BtnFlashSystem_Click(object sender, RoutedEventArgs e)
    {
        FlashPartitionAsync("system", TxtSystemImage.Text);
    }

    private void BtnFlashCustom_Click(object sender, RoutedEventArgs e)
    {
        // The ?. yields null for a null Text, and IsNullOrEmpty below treats that the same as
        // blank input.
        var partition = TxtCustomPartition.Text?.Trim();
        if (string.IsNullOrEmpty(partition))
        {
            ShowError("请输入自定义分区名", 5000);
            return;
        }
        // Unlike the fixed-name buttons, a typed name is matched against PartitionNamePattern
        // before it reaches the command line.
        if (!IsValidPartitionName(partition))
        {
            ShowError("分区名无效", 5000);
            return;
        }
        if (string.IsNullOrEmpty(_customImagePath))
        {
            ShowError("请选择镜像文件", 5000);
            return;
        }
        FlashPartitionAsync(partition, _customImagePath);
    }

    /// <summary>
    /// Declared async void so click handlers can start it without awaiting. Both file checks run
    /// before GuardAndConsume, so an empty or missing path returns without calling
    /// MembershipService.
    /// </summary>
    private async void FlashPartitionAsync(string partition, string image)
    {
        if (string.IsNullOrEmpty(image))
        {
            ShowError($"请选择 {partition} 镜像文件", 5000);
            return;
        }

        if (!System.IO.File.Exists(image))
        {
            ShowError($"镜像文件不存在: {image}", 5000);
            return;
        }

        if (!MembershipService.GuardAndConsume("Fastboot 刷写", "fastboot.flash"))
        {
            return;
        }

        try
        {
            // The image path is wrapped in quotes so a path containing spaces stays one fastboot
            // argument.
            LogInfo($"[Fastboot] 刷写 {partition}: fastboot flash {partition} \"{image}\"");
            var platformTools = new PlatformToolsManager(msg => LogInfo(msg));
            if (!await platformTools.EnsureToolsExistAsync())
            {
                ShowError("fastboot 工具不可用，请检查网络后重试", 5000);
                return;
            }

            // The limit of 600_000 is five times the 120_000 used by RunFastbootCommandAsync,
            // leaving room for large images.
            var (success, output, error) = await platformTools.ExecuteFastbootAsync($"flash {partition} \"{image}\"", 600_000);
            if (success && !string.IsNullOrEmpty(output))
            {
                LogInfo(output.Trim());
            }
            // Error text is logged as a warning whether or not the command succeeded.
            if (!string.IsNullOrEmpty(error))
            {
                LogWarning($"[Fastboot错误] {error.Trim()}");
            }
            if (success)
            {
                LogSuccess($"[Fastboot] {partition} 刷写成功");
                ShowSuccess($"{partition} 刷写成功", 4000);
            }
            else
            {
                ShowError($"{partition} 刷写失败，请确认设备处于 Fastboot 模式且镜像与机型匹配", 5000);
            }
        }
        catch (Exception ex)
        {
            LogError($"[Fastboot错误] {ex.Message}");
            ShowError($"刷写异常: {ex.Message}", 5000);
        }
    }

    private void BtnUnlockBl_Click(object sender, RoutedEventArgs e)
    {
        // EnsureAllowed runs before the confirmation dialog and Consume only after Yes, so
        // declining never reaches Consume.
        if (!MembershipService.EnsureAllowed("引导锁解锁 / 回锁", "fastboot.bl")) return;
        if (MessageBox.Show("解锁Bootloader会清除数据，确定继续？", "确认",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            if (!MembershipService.Consume("fastboot.bl")) return;
            RunFastbootCommandAsync("oem unlock", "解锁Bootloader");
        }
    }

    private void BtnLockBl_Click(object sender, RoutedEventArgs e)
    {
        if (!MembershipService.EnsureAllowed("引导锁解锁 / 回锁", "fastboot.bl")) return;
        if (MessageBox.Show("确定要锁定Bootloader？", "确认",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            if (!MembershipService.Consume("fastboot.bl")) return;
            RunFastbootCommandAsync("oem lock", "锁定Bootloader");
        }
    }

    private void BtnGetUnlockStatus_Click(object sender, RoutedEventArgs e)
    {
        // This status query calls no MembershipService check.
        RunFastbootCommandAsync("oem device-info", "查询解锁状态");
    }

    private void BtnFormatData_Click(object sender, RoutedEventArgs e)
    {
        if (!MembershipService.EnsureAllowed("Fastboot 擦除 / 格式化", "fastboot.erase")) return;
        if (MessageBox.Show("格式化数据会清除所有用户数据，确定继续？", "确认",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            if (!MembershipService.Consume("fastboot.erase")) return;
            // The fastboot -w option wipes user data. It shares the erase membership key and asks
            // for confirmation first.
            RunFastbootCommandAsync("-w", "格式化数据");
        }
    }

    private void BtnEraseCache_Click(object sender, RoutedEventArgs e)
    {
        // Cache and metadata erases use the combined GuardAndConsume with no confirmation dialog.
        if (!MembershipService.GuardAndConsume("Fastboot 擦除 / 格式化", "fastboot.erase")) return;
        RunFastbootCommandAsync("erase cache", "擦除 Cache");
    }

    private void BtnEraseMetadata_Click(object sender, RoutedEventArgs e)
    {
        if (!MembershipService.GuardAndConsume("Fastboot 擦除 / 格式化", "fastboot.erase")) return;
        RunFastbootCommandAsync("erase metadata", "擦除 Metadata");
    }

    private void BtnErasePartition_Click(object sender, RoutedEventArgs e)
    {
        var partition = TxtErasePartition.Text?.Trim();
        // A blank partition box does nothing, without the error message that the custom flash
        // shows.
        if (!string.IsNullOrEmpty(partition))
        {
            if (!IsValidPartitionName(partition))
            {
                ShowError("分区名无效", 5000);
                return;
            }
            if (!MembershipService.GuardAndConsume("Fastboot 擦除 / 格式化", "fastboot.erase")) return;
            RunFastbootCommandAsync($"erase {partition}", $"擦除 {partition}");
        }
    }

    private void BtnGetvarAll_Click(object sender, RoutedEventArgs e)
    {
        // The getvar queries are read-only and run without any membership call.
        RunFastbootCommandAsync("getvar all", "Getvar全部信息");
    }

    private void BtnGetDeviceInfo_Click(object sender, RoutedEventArgs e)
    {
        RunFastbootCommandAsync("getvar product", "设备信息");
    }

    private void BtnGetSlotInfo_Click(object sender, RoutedEventArgs e)
    {
        RunFastbootCommandAsync("getvar slot-count", "Slot信息");
    }

    /// <summary>
    /// Follows the same flow as FlashPartitionAsync with a 120_000 limit. On success it shows only
    /// a toast, with no LogSuccess line.
    /// </summary>
    private async void RunFastbootCommandAsync(string arguments, string description)
    {
        try
        {
            LogInfo($"[Fastboot] {description}: fastboot {arguments}");
            var platformTools = new PlatformToolsManager(msg => LogInfo(msg));
            if (!await platformTools.EnsureToolsExistAsync())
            {
                ShowError("fastboot 工具不可用，请检查网络后重试", 5000);
                return;
            }

            var (success, output, error) = await platformTools.ExecuteFastbootAsync(arguments, 120_000);
            if (success && !string.IsNullOrEmpty(output))
            {
                LogInfo(output.Trim());
            }
            if (!string.IsNullOrEmpty(error))
            {
                LogWarning($"[Fastboot错误] {error.Trim()}");
            }
            if (success)
            {
                ShowSuccess($"{description} 完成", 4000);
            }
            else
            {
                ShowError($"{description} 失败，请确认设备已连接并处于 Fastboot 模式", 5000);
            }
        }
        catch (Exception ex)
        {
            // Exceptions here are only logged, with no ShowError toast as in FlashPartitionAsync.
            LogError($"[Fastboot错误] {ex.Message}");
        }
    }
}
