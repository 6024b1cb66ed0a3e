/*
 * Shows an update check in a window that runs the check once it has loaded and then shows one of
 * four panels: checking, no update, update available or error. A found update is kept in
 * _updateInfo, which the update button needs before it can download and apply. While that runs,
 * text progress messages update the status line and the progress bar. UpdateApplied turns true
 * only after a successful apply, so the owner can read it once the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvoTix.App.Services;

namespace SyvoTix.App.Dialogs
{
    public partial class UpdateDialog : Window
    {
        private UpdateInfo? _updateInfo;
        public bool UpdateApplied { get; private set; }

        public UpdateDialog()
        {
            InitializeComponent();
            
            // The fade-in is awaited first, so the update check starts only after the window has
            // finished appearing.
            Loaded += async (_, __) =>
            {
                await WindowAnimation.FadeInAsync(this, 250);
                await CheckUpdateAsync();
            };
        }

        private async Task CheckUpdateAsync()
        {
            // Every panel is reset so that a repeated check from CheckButton starts from the
            // checking state; UpdateButton stays hidden unless this check finds an update.
            CheckingPanel.Visibility = Visibility.Visible;
            NoUpdatePanel.Visibility = Visibility.Collapsed;
            UpdatePanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            UpdateButton.Visibility = Visibility.Collapsed;

            try
            {
                var info = await UpdateService.CheckForUpdateAsync();

                // A null result from the service is treated as already being on the latest
                // version.
                if (info == null)
                {
                    // 无需更新
                    CheckingPanel.Visibility = Visibility.Collapsed;
                    NoUpdatePanel.Visibility = Visibility.Visible;
                    CurrentVersionText.Text = $"当前版本: v{CoreVersion.ClientVersion}";
                }
                else
                {
                    // 有需更新
                    _updateInfo = info;
                    CheckingPanel.Visibility = Visibility.Collapsed;
                    UpdatePanel.Visibility = Visibility.Visible;
                    NewVersionText.Text = $"v{CoreVersion.ClientVersion} → v{info.Version}";
                    BuildDateText.Text = info.BuildDate;
                    ChangelogText.Text = info.Changelog;
                    UpdateButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check is shown as its message in the error panel instead
                // of leaving the dialog stuck on checking.
                CheckingPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = ex.Message;
            }
        }

        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            await CheckUpdateAsync();
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until a check has stored update info.
            if (_updateInfo == null) return;

            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "更新中...";
            ProgressBar.Visibility = Visibility.Visible;

            // A message such as "Downloading: 42%" splits on ':' into " 42%", loses '%' and is
            // trimmed to 42 for the bar; messages without ':' or a whole number only change the
            // status text.
            var progress = new Progress<string>(msg =>
            {
                StatusText.Text = msg;
                // 尝试解析进度值
                if (msg.Contains("%"))
                {
                    var parts = msg.Split(':');
                    if (parts.Length > 1 && int.TryParse(parts[1].Replace("%", "").Trim(), out int val))
                    {
                        ProgressBar.Value = val;
                    }
                }
            });

            var success = await UpdateService.DownloadAndApplyUpdateAsync(_updateInfo, progress);

            if (success)
            {
                // On success the button stays disabled and the dialog stays open.
                UpdateApplied = true;
            }
            else
            {
                // 恢复按钮状态
                UpdateButton.IsEnabled = true;
                // After a failure the button is re-enabled so the user can retry.
                UpdateButton.Content = "立即更新";
                ProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still held down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
