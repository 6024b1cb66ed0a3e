using System.Windows;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.App.Dialogs;

/// <summary>启动第二步：工具缺失时从服务器下载 adb / fastboot，完成后自动关闭。</summary>
public partial class DownloadDialog : Window
{
    public DownloadDialog()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            var tools = new PlatformToolsManager(msg => Dispatcher.Invoke(() => TxtStatus.Text = msg));
            await tools.EnsureToolsExistAsync();
            Close();
        };
    }
}
