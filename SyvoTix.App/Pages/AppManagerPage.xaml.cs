using System.Windows;
using SyvoTix.App.Services;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.App.Pages;

/// <summary>应用管理：列出第三方应用，卸载选中的一个。</summary>
public partial class AppManagerPage : BasePage
{
    private readonly PlatformToolsManager _tools;

    public AppManagerPage()
    {
        InitializeComponent();
        _tools = new PlatformToolsManager(msg => LogInfo($"[工具] {msg}"));
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (!await _tools.EnsureToolsExistAsync())
        {
            ShowError("adb 不可用，请检查网络后重试", 5000);
            return;
        }

        var (success, output, error) = await _tools.ExecuteAdbAsync("shell pm list packages -3");
        LstPackages.Items.Clear();
        if (!success)
        {
            LogWarning($"[应用] {error.Trim()}");
            ShowError("读取应用列表失败，请确认设备已连接并开启 USB 调试");
            return;
        }

        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("package:"))
                LstPackages.Items.Add(trimmed["package:".Length..]);
        }
        LogInfo($"[应用] 第三方应用 {LstPackages.Items.Count} 个");
    }

    private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        if (LstPackages.SelectedItem is not string package)
        {
            ShowError("请先选择要卸载的应用");
            return;
        }
        if (MessageBox.Show($"确定卸载 {package}？", "确认",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!MembershipService.GuardAndConsume("应用管理", "app.manage")) return;

        LogInfo($"[应用] adb uninstall {package}");
        var (success, output, error) = await _tools.ExecuteAdbAsync($"uninstall {package}");
        if (!string.IsNullOrWhiteSpace(output)) LogInfo(output.Trim());
        if (success && output.Contains("Success"))
        {
            LstPackages.Items.Remove(package);
            LogSuccess($"[应用] 已卸载 {package}");
            ShowSuccess($"已卸载 {package}", 4000);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(error)) LogWarning(error.Trim());
            ShowError($"卸载 {package} 失败");
        }
    }
}
