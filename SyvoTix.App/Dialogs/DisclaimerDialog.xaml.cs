using System.Windows;
using SyvoTix.App.Services;

namespace SyvoTix.App.Dialogs;

/// <summary>使用条款：同意记为当前版本 v3；拒绝则清除已同意的版本（下次启动再问）。</summary>
public partial class DisclaimerDialog : Window
{
    public const int CurrentVersion = 3;

    public DisclaimerDialog(bool firstRun)
    {
        InitializeComponent();
        if (firstRun) BtnDecline.Content = "不同意并退出";
    }

    private void BtnAccept_Click(object sender, RoutedEventArgs e) => Answer(CurrentVersion, true);

    private void BtnDecline_Click(object sender, RoutedEventArgs e) => Answer(0, false);

    private void Answer(int version, bool accepted)
    {
        AppSettings.Current.LegalAcceptedVersion = version;
        AppSettings.Current.Save();
        DialogResult = accepted;
    }
}
