using System.IO;
using System.Windows;
using Microsoft.Win32;
using SyvoTix.App.Services;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.App.Pages;

/// <summary>一加刷写：把目录中的每个 *.img 用 fastboot 刷到同名分区；FRP 擦除。</summary>
public partial class OnePlusFlashPage : BasePage
{
    private readonly PlatformToolsManager _tools;

    public OnePlusFlashPage()
    {
        InitializeComponent();
        _tools = new PlatformToolsManager(msg => LogInfo($"[工具] {msg}"));
    }

    private void BtnBrowseDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择镜像目录" };
        if (dialog.ShowDialog() == true)
            TxtImageDir.Text = dialog.FolderName;
    }

    private async void BtnFlashAll_Click(object sender, RoutedEventArgs e)
    {
        var dir = TxtImageDir.Text?.Trim();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            ShowError("请选择镜像目录");
            return;
        }
        var images = Directory.GetFiles(dir, "*.img");
        if (images.Length == 0)
        {
            ShowError("目录中未找到 .img 镜像");
            return;
        }

        if (!MembershipService.GuardAndConsume("一加刷写", "oneplus.flash")) return;
        if (!await EnsureToolsAsync()) return;

        int succeeded = 0;
        foreach (var image in images)
        {
            var partition = Path.GetFileNameWithoutExtension(image);
            if (await RunFastbootAsync($"flash {partition} \"{image}\"", $"刷写 {partition}", 600_000))
                succeeded++;
        }

        if (succeeded == images.Length) ShowSuccess($"全部 {images.Length} 个镜像刷写完成", 4000);
        else ShowError($"刷写结束：成功 {succeeded} / {images.Length}，请确认设备处于 Fastboot 模式");
    }

    private async void BtnEraseFrp_Click(object sender, RoutedEventArgs e)
    {
        if (!MembershipService.GuardAndConsume("一加 FRP 擦除", "oneplus.frp")) return;
        if (!await EnsureToolsAsync()) return;

        if (await RunFastbootAsync("erase frp", "擦除 FRP", 120_000)) ShowSuccess("FRP 擦除完成", 4000);
        else ShowError("FRP 擦除失败，请确认设备处于 Fastboot 模式");
    }

    private async Task<bool> EnsureToolsAsync()
    {
        if (await _tools.EnsureToolsExistAsync()) return true;
        ShowError("fastboot 工具不可用，请检查网络后重试", 5000);
        return false;
    }

    private async Task<bool> RunFastbootAsync(string arguments, string description, int timeoutMs)
    {
        try
        {
            LogInfo($"[一加] {description}: fastboot {arguments}");
            var (success, output, error) = await _tools.ExecuteFastbootAsync(arguments, timeoutMs);
            if (!string.IsNullOrWhiteSpace(output)) LogInfo(output.Trim());
            if (!string.IsNullOrWhiteSpace(error)) LogInfo(error.Trim());
            if (success) LogSuccess($"[一加] {description} 成功");
            else LogError($"[一加] {description} 失败");
            return success;
        }
        catch (Exception ex)
        {
            LogError($"[一加] {ex.Message}");
            return false;
        }
    }
}
