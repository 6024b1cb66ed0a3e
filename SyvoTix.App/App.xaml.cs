using System.Windows;
using SyvoTix.App.Dialogs;
using SyvoTix.App.Services;

namespace SyvoTix.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 所有页面的 FindResource("Theme.*") 依赖主题资源
        ThemeManager.ApplyTheme(ThemeManager.DetectSystemTheme());

        // 未同意当前版本条款：先弹条款，拒绝则退出
        if (AppSettings.Current.LegalAcceptedVersion < DisclaimerDialog.CurrentVersion)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var dialog = new DisclaimerDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            if (dialog.ShowDialog() != true) { Environment.Exit(0); return; }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
    }
}
