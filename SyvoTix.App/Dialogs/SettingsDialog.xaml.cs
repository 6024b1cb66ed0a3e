/*
 * Edits the background media, background animation and three opacity values held in the shared
 * AppSettings, and shows a read-only profile panel fetched from the server. The constructor fills
 * every control from the settings while _isInitializing is true, so the change handlers ignore
 * those programmatic updates. After that, each handler writes its setting, calls Save at once, and
 * asks the owning MainWindow to reapply it live. Once the window has loaded, the profile is
 * requested with the stored login token. The result goes into the profile grid, or a status line
 * reports that the user is not logged in or that loading failed.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SyvoTix.App.Services;

namespace SyvoTix.App.Dialogs
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// One client is shared by every dialog instance. A request that runs past 15 seconds
        /// throws, and LoadProfileAsync catches that and shows its failure text.
        /// </summary>
        private static readonly HttpClient _profileHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

        private readonly AppSettings _settings;
        /// <summary>
        /// Setting SelectedItem and slider values during loading raises SelectionChanged and
        /// ValueChanged. Without this flag those handlers would save settings and reapply the
        /// background before the dialog is even shown.
        /// </summary>
        private bool _isInitializing = true;

        public SettingsDialog()
        {
            InitializeComponent();
            _settings = AppSettings.Current;
            LoadBackgroundSettings();
            // Cleared only after every control has its value, so later changes come from the user.
            _isInitializing = false;

            // 个人信息（依赖当前登录 token）
            Loaded += async (_, __) => await LoadProfileAsync();
        }

        private void LoadBackgroundSettings()
        {
            // There are three outcomes: an existing file gets a preview, a flagged missing file
            // gets a danger-coloured notice, and anything else shows "not selected". A path that
            // does not exist while BackgroundMissing is false also ends in the last branch.
            var imagePath = _settings.ResolveBackgroundPath();
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                try
                {
                    // Videos get no preview frame. The hint is still hidden, so the preview area
                    // stays blank rather than claiming nothing is selected.
                    if (IsVideoFile(imagePath))
                    {
                        PreviewImage.Source = null;
                        PreviewHint.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(imagePath);
                        // OnLoad decodes the whole file during EndInit instead of reading it
                        // lazily. Freeze makes the bitmap immutable before it is assigned.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        PreviewImage.Source = bitmap;
                        PreviewHint.Visibility = Visibility.Collapsed;
                    }
                    TxtImagePath.Text = Path.GetFileName(imagePath);
                    TxtImagePath.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
                }
                catch 
                { 
                    // A file that exists but fails to decode lands here. The preview and hint are
                    // left as they were.
                    TxtImagePath.Text = "文件无法加载";
                }
            }
            else if (_settings.BackgroundMissing)
            {
                // 背景文件丢失——明确提示，不要假装"未选择"
                PreviewImage.Source = null;
                PreviewHint.Text = "背景文件已丢失";
                PreviewHint.Visibility = Visibility.Visible;
                TxtImagePath.Text = "背景文件已被移动或重命名，请重新选择";
                TxtImagePath.Foreground = (System.Windows.Media.Brush)FindResource("Theme.Danger");
            }
            else
            {
                PreviewImage.Source = null;
                PreviewHint.Text = "未选择背景图片";
                PreviewHint.Visibility = Visibility.Visible;
                TxtImagePath.Text = "未选择";
                TxtImagePath.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
            }

            // Clamped to 0..1 so the preview never gets an out-of-range opacity.
            PreviewImage.Opacity = Math.Clamp(_settings.BackgroundOpacity, 0, 1);

            // 选中当前动效项
            foreach (var item in CmbAnimation.Items)
            {
                // Items are matched by their Tag text against the stored animation name. If
                // nothing matches, the combo box keeps its default selection.
                if (item is ComboBoxItem cb && cb.Tag?.ToString() == _settings.BackgroundAnimation)
                {
                    CmbAnimation.SelectedItem = cb;
                    break;
                }
            }

            SliderOpacity.Value = _settings.BackgroundOpacity;
            // The percentage is truncated, not rounded: 0.456 becomes 45%.
            TxtOpacityValue.Text = $"{(int)(_settings.BackgroundOpacity * 100)}%";

            SliderCardOpacity.Value = Math.Clamp(_settings.CardOpacity, 0, 1);
            TxtCardOpacityValue.Text = $"{(int)(_settings.CardOpacity * 100)}%";

            SliderUiTransparency.Value = Math.Clamp(_settings.UiTransparency, 0, 1);
            TxtUiTransparencyValue.Text = $"{(int)(_settings.UiTransparency * 100)}%";
        }

        private static bool IsVideoFile(string path)
        {
            // Lower-casing makes ".MP4" match. A path with no extension gives "", so it is treated
            // as an image.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".mp4" or ".avi" or ".mkv" or ".mov" or ".wmv";
        }

        private void BtnSelectImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择背景文件",
                Filter = "媒体文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.mp4;*.avi;*.mkv;*.mov;*.wmv|图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|视频文件|*.mp4;*.avi;*.mkv;*.mov;*.wmv|所有文件|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                // The path is saved before the preview is attempted. A file that cannot be decoded
                // is still stored and applied.
                _settings.BackgroundImagePath = dialog.FileName;
                _settings.Save();
                
                try
                {
                    if (IsVideoFile(dialog.FileName))
                    {
                        PreviewImage.Source = null;
                        PreviewHint.Visibility = Visibility.Collapsed;
                        TxtImagePath.Text = Path.GetFileName(dialog.FileName);
                    }
                    else
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(dialog.FileName);
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        PreviewImage.Source = bitmap;
                        PreviewHint.Visibility = Visibility.Collapsed;
                        TxtImagePath.Text = Path.GetFileName(dialog.FileName);
                    }
                }
                catch
                {
                    TxtImagePath.Text = "文件无法加载";
                }
                
                // Runs even when the preview failed, so the main window reloads from the saved
                // path either way.
                ApplyBackground();
            }
        }

        private void BtnClearImage_Click(object sender, RoutedEventArgs e)
        {
            // An empty path is how "no background" is stored.
            _settings.BackgroundImagePath = "";
            _settings.Save();
            PreviewImage.Source = null;
            PreviewHint.Text = "未选择背景图片";
            PreviewHint.Visibility = Visibility.Visible;
            TxtImagePath.Text = "未选择";
            TxtImagePath.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
            ApplyBackground();
        }

        private void CmbAnimation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection events raised while the constructor sets the initial item.
            if (_isInitializing) return;
            if (CmbAnimation.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                _settings.BackgroundAnimation = item.Tag.ToString()!;
                _settings.Save();
                ApplyBackground();
            }
        }

        private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            // Saved and pushed to the owner on every slider tick, so the main window follows the
            // drag.
            _settings.BackgroundOpacity = SliderOpacity.Value;
            TxtOpacityValue.Text = $"{(int)(SliderOpacity.Value * 100)}%";
            PreviewImage.Opacity = SliderOpacity.Value;
            _settings.Save();
            ApplyBackground();
        }

        private void ApplyBackground()
        {
            // Live refresh needs the dialog to be owned by a MainWindow. Otherwise the change is
            // saved but not shown until the main window reapplies its settings.
            if (Owner is MainWindow main)
            {
                main.ApplyDynamicBackground();
            }
        }

        private void SliderCardOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _settings.CardOpacity = SliderCardOpacity.Value;
            TxtCardOpacityValue.Text = $"{(int)(SliderCardOpacity.Value * 100)}%";
            _settings.Save();
            
            // As with the background, only a MainWindow owner gets the card opacity pushed live.
            if (Owner is MainWindow main)
            {
                main.ApplyCardOpacity();
            }
        }

        private void SliderUiTransparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _settings.UiTransparency = SliderUiTransparency.Value;
            TxtUiTransparencyValue.Text = $"{(int)(SliderUiTransparency.Value * 100)}%";
            _settings.Save();
            
            if (Owner is MainWindow main)
            {
                // Pushes the new transparency to the owner right away, the same way as the other
                // sliders.
                main.ApplyUiTransparency();
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Both close paths report true, because every change has already been saved as it was
            // made.
            DialogResult = true;
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        // ── 个人信息 ────────────────────────────────────────────────────────

        private static string ProfileServerUrl => AppConfig.ServerUrl;

        private async Task LoadProfileAsync()
        {
            try
            {
                // Missing credentials or an empty token end the method before any network call.
                var creds = LoginStorage.LoadCredentials();
                var token = creds?.Token;
                if (string.IsNullOrEmpty(token))
                {
                    TxtProfileStatus.Text = "未登录，登录后显示用户信息";
                    return;
                }

                // Authenticated GET against the configured server, with the token as a Bearer
                // credential.
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{ProfileServerUrl}/api/profile");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _profileHttp.SendAsync(request);
                // The body is read whatever the status code, so an error response is parsed too. A
                // body that is not JSON throws and is handled by the catch.
                var json = await response.Content.ReadAsStringAsync();
                var root = JsonSerializer.Deserialize<JsonElement>(json);

                // Both the HTTP status and a JSON "success": true are required. A missing
                // "success" property throws instead of returning false.
                if (response.IsSuccessStatusCode && root.GetProperty("success").GetBoolean())
                {
                    var profile = root.GetProperty("data");
                    TxtUsername.Text = profile.GetProperty("username").GetString() ?? "-";
                    // Only role may be absent. A missing username, created_at or last_login
                    // throws, and the catch reports failure.
                    TxtRole.Text = Services.AccountText.Role(
                        profile.TryGetProperty("role", out var r) ? r.GetString() : null);
                    TxtRegisterDate.Text = profile.GetProperty("created_at").GetString() ?? "-";
                    TxtLastLogin.Text = profile.GetProperty("last_login").GetString() ?? "-";

                    // The grid is revealed only after all fields are filled, so a parse failure
                    // partway through leaves it hidden.
                    TxtProfileStatus.Visibility = Visibility.Collapsed;
                    ProfileGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtProfileStatus.Text = "用户信息加载失败";
                }
            }
            catch
            {
                // Covers network errors, the 15-second timeout and malformed or unexpected JSON.
                TxtProfileStatus.Text = "用户信息加载失败";
            }
        }
    }
}
