/*
 * Runs startup once the window has loaded: a login dialog, then a download dialog, then the main
 * window, which receives the login's username and VIP details before this window closes.
 * Cancelling login exits with code 0; any exception writes its full text to startup_error.log
 * under local application data and exits with code 1.
 */
using System;
using System.Windows;
using SyvoTix.App.Dialogs;
namespace SyvoTix.App;

public partial class StartupWindow : Window
{
    private string? _username;
    private string? _token;
    private string? _vipExpire;
    private string? _vipLevel;
    public StartupWindow()
    {
        InitializeComponent();
        Title = $"IxvoLix v{Helpers.AppVersion.Semantic} by 示例作者";
        Loaded += StartupWindow_Loaded;
    }

    private void StartupWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Phase 1: login dialog
            var loginDlg = new LoginDialog { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // ShowDialog returns a nullable bool, so a cancelled or closed login (false or null)
            // ends the process.
            if (loginDlg.ShowDialog() != true) { Environment.Exit(0); return; }
            _username = loginDlg.LoggedInUsername;
            _token = loginDlg.AuthToken;
            _vipExpire = loginDlg.LoggedInVipExpire;
            _vipLevel  = loginDlg.LoggedInVipLevel;

            // Phase 2: tool download dialog
            var dlDlg = new DownloadDialog
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // The download dialog's result is ignored; startup continues either way.
            dlDlg.ShowDialog();

            // Phase 3: load main window
            var main = new MainWindow();
            main.Show();
            // No signature is passed, so the title lacks one until the main window's own profile
            // refresh supplies it.
            main.SetUserInfo(_username, vipExpire: _vipExpire ?? "", vipLevel: _vipLevel ?? "");
            Close();
        }
        catch (Exception ex)
        {
            // Crash diagnostics — the OS window-level WPF crash is otherwise opaque.
            var logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxvoLix");
            System.IO.Directory.CreateDirectory(logDir);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(logDir, "startup_error.log"),
                ex.ToString());
            Environment.Exit(1);
        }
    }
}
