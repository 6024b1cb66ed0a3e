/*
 * Loads the shared AppSettings into this page's background, card-opacity and UI-transparency
 * controls, and writes each user change back with Save before asking the hosting MainWindow to
 * reapply it. A background can come from a file dialog or a Wallpaper Engine picker. Both go
 * through SetBackgroundFromFile, which resolves the choice with WallpaperEngineService and rejects
 * unusable or low-resolution preview material before anything is saved. A flag set during
 * construction makes every change handler return early while initial values are pushed into the
 * controls, so loading the page never triggers a save. Once loaded, the page fetches the signed-in
 * user's profile with a bearer token and shows which terms version has been accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SyvoTix.App.Services;

namespace SyvoTix.App.Pages;

public partial class SettingsPage : BasePage
{
    /// <summary>
    /// Shared settings instance taken from AppSettings.Current; every handler mutates this object
    /// and then calls Save.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Stays true until LoadBackgroundSettings finishes, because setting SelectedItem and slider
    /// values raises the same change events that save settings.
    /// </summary>
    private bool _isInitializing = true;

    public SettingsPage()
    {
        InitializeComponent();
        _settings = AppSettings.Current;
        // Must run after InitializeComponent so the named controls exist, and before the flag is
        // cleared.
        LoadBackgroundSettings();
        _isInitializing = false;
        UpdateLegalState();
        // Loaded can fire again when the page re-enters the visual tree, so the profile request
        // repeats each time.
        Loaded += async (_, _) => await LoadProfileAsync();
    }

    private void LoadBackgroundSettings()
    {
        var resolvedPath = _settings.ResolveBackgroundPath();
        if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
        {
            try
            {
                // Videos are not decoded here; the preview is cleared and only the file name is
                // shown.
                if (IsVideoFile(resolvedPath))
                {
                    PreviewImage.Source = null;
                    PreviewHint.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(resolvedPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap
                    // immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    PreviewImage.Source = bitmap;
                    PreviewHint.Visibility = Visibility.Collapsed;
                }
                TxtImagePath.Text = Path.GetFileName(resolvedPath);
                TxtImagePath.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");

                // 点名低清素材：WE 的预览图只有 256~512px，铺满窗口一定发虚，提示用户换一张
                var e = WallpaperEngineService.ResolveOne(resolvedPath);
                // ResolveOne may return null, and the null-conditional treats that as not being
                // preview material.
                if (e?.FromPreview == true)
                {
                    PreviewHint.Text = "低清预览素材（WE 官方预览图，约 256~512px）\n铺满窗口会发虚 —— 建议换一张视频类壁纸";
                    PreviewHint.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Any load or decode failure only changes the path text; the preview keeps
                // whatever it showed before.
                TxtImagePath.Text = "文件无法加载";
            }
        }
        else if (_settings.BackgroundMissing)
        {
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

        // Clamped because the stored opacity is not guaranteed to lie within 0 to 1.
        PreviewImage.Opacity = Math.Clamp(_settings.BackgroundOpacity, 0, 1);

        // Items are matched by their Tag string. If nothing matches, the selection stays as
        // declared in XAML and nothing is saved, because the flag is still set.
        foreach (ComboBoxItem item in CmbAnimation.Items)
        {
            if (item.Tag?.ToString() == _settings.BackgroundAnimation)
            {
                CmbAnimation.SelectedItem = item;
                break;
            }
        }

        foreach (ComboBoxItem item in CmbBackgroundFit.Items)
        {
            if (item.Tag?.ToString() == _settings.BackgroundFit)
            {
                CmbBackgroundFit.SelectedItem = item;
                break;
            }
        }

        // Unknown fit strings fall back to UniformToFill, as ParseStretch shows.
        PreviewImage.Stretch = ParseStretch(_settings.BackgroundFit);

        SliderOpacity.Value = _settings.BackgroundOpacity;
        // The percentage is truncated, not rounded, so 0.755 shows as 75%.
        TxtOpacityValue.Text = $"{(int)(_settings.BackgroundOpacity * 100)}%";

        // The slider gets the clamped value, but the label below uses the raw stored value.
        SliderCardOpacity.Value = Math.Clamp(_settings.CardOpacity, 0, 1);
        TxtCardOpacityValue.Text = $"{(int)(_settings.CardOpacity * 100)}%";

        SliderUiTransparency.Value = Math.Clamp(_settings.UiTransparency, 0, 1);
        TxtUiTransparencyValue.Text = $"{(int)(_settings.UiTransparency * 100)}%";
    }

    private static bool IsVideoFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The comparison ignores case because of ToLowerInvariant, and the list matches the video
        // extensions in the file dialog filter.
        return ext is ".mp4" or ".webm" or ".avi" or ".mkv" or ".mov" or ".wmv";
    }

    private void BtnSelectImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择背景文件",
            // webp 故意不收
            Filter = "媒体文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.mp4;*.webm;*.avi;*.mkv;*.mov;*.wmv|图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif|视频文件|*.mp4;*.webm;*.avi;*.mkv;*.mov;*.wmv|所有文件|*.*"
        };

        if (dialog.ShowDialog() == true)
            SetBackgroundFromFile(dialog.FileName);
    }

    private void BtnPickWallpaperEngine_Click(object sender, RoutedEventArgs e)
    {
        // An empty or null result means the picker was dismissed, so nothing changes.
        var path = Dialogs.WallpaperEnginePickerDialog.Pick(Window.GetWindow(this));
        if (string.IsNullOrEmpty(path)) return;

        SetBackgroundFromFile(path);
    }

    /// <summary>
    /// Validates in order: resolvable and usable, then not preview-derived, then decodable if it is
    /// an image. The path is written to settings only after every check passes, so a rejected
    /// choice keeps the previous background.
    /// </summary>
    private void SetBackgroundFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        var ext = Path.GetExtension(path).ToLowerInvariant();
        var item = WallpaperEngineService.ResolveOne(path);

        // 选中的文件没媒体、或解不出可用素材 —— 直接提示化，不写配置
        if (item is null || !item.Usable)
        {
            // A .webp extension gets its own message first, then a folder path, and anything else
            // gets the generic message.
            var msg = ext == ".webp"
                ? "不支持 .webp，请换 png / jpg"
                : Directory.Exists(path)
                    ? "这个文件夹里没有可用的背景素材"
                    : "这个文件用不了（格式不支持或已损坏）";
            TxtImagePath.Text = msg;
            PreviewHint.Text = msg;
            PreviewHint.Visibility = Visibility.Visible;
            PreviewImage.Source = null;
            return;
        }

        // 点名低清素材（工程预览图 / progress 动图）：256~512px 的小图铺满窗口必发虚，
        // 也保留不住原壁纸的比例 —— 不让用户设进来，引导他去挑真正的视频壁纸
        if (item.FromPreview)
        {
            TxtImagePath.Text = "这是 WE 官方预览素材（低清）";
            PreviewHint.Text = item.TypeText + "：约 256~512px 的预览图，铺满窗口会发虚、比例也对不上。\n请在 Wallpaper Engine 里换一张**视频类**壁纸，或用「从 Wallpaper Engine 选择」。";
            PreviewHint.Visibility = Visibility.Visible;
            PreviewImage.Source = null;
            return;
        }

        // The resolved media path is what gets saved, not the path the user picked.
        var applyPath = item.SourcePath;

        // 视频只留路径，不解码，预览框不播放画面
        if (IsVideoFile(applyPath))
        {
            PreviewImage.Source = null;
            PreviewHint.Text = "视频背景（此框不播放画面）";
            PreviewHint.Visibility = Visibility.Visible;
        }
        else
        {
            // 图片：解不出就别写路径
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(applyPath, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
                PreviewHint.Visibility = Visibility.Collapsed;
            }
            catch
            {
                TxtImagePath.Text = "文件无法加载";
                PreviewHint.Text = "这个文件解不开，已保持原背景";
                PreviewHint.Visibility = Visibility.Visible;
                // Returning here skips the save, so the configured background is unchanged even
                // though the labels now report the failure.
                return;
            }
        }

        // Saved before ApplyBackground so the main window reapplies the new path.
        _settings.BackgroundImagePath = applyPath;
        _settings.Save();
        TxtImagePath.Text = Path.GetFileName(applyPath);
        ApplyBackground();
    }

    private void BtnClearImage_Click(object sender, RoutedEventArgs e)
    {
        // An empty string marks no background chosen.
        _settings.BackgroundImagePath = "";
        _settings.Save();

        PreviewImage.Source = null;
        PreviewHint.Visibility = Visibility.Visible;
        TxtImagePath.Text = "未选择";
        ApplyBackground();
    }

    private void CmbAnimation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the event raised while the constructor sets the initial selection.
        if (_isInitializing) return;

        var selected = CmbAnimation.SelectedItem as ComboBoxItem;
        if (selected?.Tag != null)
        {
            // Tag was checked for null just above, so the null-forgiving operator only affects the
            // ToString result.
            _settings.BackgroundAnimation = selected.Tag.ToString()!;
            _settings.Save();
            ApplyBackground();
        }
    }

    private void CmbBackgroundFit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        var selected = CmbBackgroundFit.SelectedItem as ComboBoxItem;
        if (selected?.Tag != null)
        {
            _settings.BackgroundFit = selected.Tag.ToString()!;
            _settings.Save();
            // Updates the local preview's stretch as well as the main window's background.
            PreviewImage.Stretch = ParseStretch(_settings.BackgroundFit);
            ApplyBackground();
        }
    }

    /// <summary>把配置里的 BackgroundFit 字符串映射成 WPF 的 Stretch 枚举</summary>
    private static System.Windows.Media.Stretch ParseStretch(string fit) => fit switch
    {
        "Uniform" => System.Windows.Media.Stretch.Uniform,
        "Stretch" => System.Windows.Media.Stretch.Fill,
        _ => System.Windows.Media.Stretch.UniformToFill,
    };

    private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing) return;

        // Saves and reapplies on every value change, so dragging the slider saves repeatedly.
        _settings.BackgroundOpacity = SliderOpacity.Value;
        TxtOpacityValue.Text = $"{(int)(SliderOpacity.Value * 100)}%";
        PreviewImage.Opacity = SliderOpacity.Value;
        _settings.Save();
        ApplyBackground();
    }

    /// <summary>
    /// Does nothing when the page is not hosted inside a MainWindow.
    /// </summary>
    private void ApplyBackground()
    {
        (Window.GetWindow(this) as MainWindow)?.ApplyDynamicBackground();
    }

    private void SliderCardOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing) return;

        // Saved before ApplyCardOpacity, following the same save-then-reapply order as the
        // background handlers.
        _settings.CardOpacity = SliderCardOpacity.Value;
        TxtCardOpacityValue.Text = $"{(int)(SliderCardOpacity.Value * 100)}%";
        _settings.Save();
        (Window.GetWindow(this) as MainWindow)?.ApplyCardOpacity();
    }

    private void SliderUiTransparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing) return;

        // Saved before ApplyUiTransparency, following the same save-then-reapply order.
        _settings.UiTransparency = SliderUiTransparency.Value;
        TxtUiTransparencyValue.Text = $"{(int)(SliderUiTransparency.Value * 100)}%";
        _settings.Save();
        (Window.GetWindow(this) as MainWindow)?.ApplyUiTransparency();
    }

    /// <summary>
    /// One client is shared by every page instance. A request slower than 15 seconds throws and
    /// falls into the catch in LoadProfileAsync.
    /// </summary>
    private static readonly HttpClient _profileHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// 服务器地址走 AppConfig.ServerUrl
    /// </summary>
    private static string ProfileServerUrl => AppConfig.ServerUrl;

    /// <summary>
    /// Required fields (success, data, username, created_at, last_login) use GetProperty, which
    /// throws when a field is absent, and any exception ends in the failure text. Optional fields
    /// are read with TryGetProperty and a kind check so they fall back to defaults.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        try
        {
            var token = LoginStorage.LoadCredentials()?.Token;
            // Without a token no request is sent, and the profile grid stays hidden.
            if (string.IsNullOrEmpty(token))
            {
                TxtProfileStatus.Text = "未登录，登录后显示用户信息";
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, ProfileServerUrl + "/api/profile");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _profileHttp.SendAsync(request);
            // The body is parsed before the status is checked, so a non-JSON error body throws and
            // lands in the catch.
            var json = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());

            if (response.IsSuccessStatusCode && json.GetProperty("success").GetBoolean())
            {
                var data = json.GetProperty("data");

                TxtUsername.Text = data.GetProperty("username").GetString() ?? "-";

                // role / VIP 都用 AccountText 的映射
                TxtRole.Text = AccountText.Role(
                    data.TryGetProperty("role", out var role) ? role.GetString() : null);

                TxtRegisterDate.Text = data.GetProperty("created_at").GetString() ?? "-";
                TxtLastLogin.Text = data.GetProperty("last_login").GetString() ?? "-";

                // A missing or wrongly typed optional field becomes null, false or 0 rather than
                // failing the whole profile.
                var vipLevel = data.TryGetProperty("vipLevel", out var vl) && vl.ValueKind == JsonValueKind.String ? vl.GetString() : null;
                var vipExpire = data.TryGetProperty("vip_expire_at", out var ve) && ve.ValueKind == JsonValueKind.String ? ve.GetString() : null;
                var vipPermanent = data.TryGetProperty("vipPermanent", out var vp) && vp.ValueKind == JsonValueKind.True;
                // GetInt32 throws for a number that does not fit an Int32, for example 1.5, which
                // sends the whole load to the catch.
                var vipDaysLeft = data.TryGetProperty("vipDaysLeft", out var vd) && vd.ValueKind == JsonValueKind.Number ? vd.GetInt32() : 0;

                TxtVipLevel.Text = AccountText.VipLevel(vipLevel);
                TxtVipExpire.Text = AccountText.VipExpireText(vipExpire, vipPermanent, vipDaysLeft);
                
                var signatureStr = data.TryGetProperty("signature", out var sig) && sig.ValueKind == JsonValueKind.String ? sig.GetString() : null;
                TxtSignature.Text = string.IsNullOrWhiteSpace(signatureStr) ? "未设置" : signatureStr;

                // The grid appears only on this success path; on every failure only the status
                // text changes.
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
            TxtProfileStatus.Text = "用户信息加载失败";
        }
    }

    private void BtnShowLegal_Click(object sender, RoutedEventArgs e)
    {
        // Owner is set so the modal dialog is centred on and blocks the hosting window.
        var dialog = new Dialogs.DisclaimerDialog(false) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        // 同意/拒绝都刷一下显示，避免"外面显示已同意、设置页还写未同意"
        UpdateLegalState();
    }

    private void BtnOpenLegalSite_Click(object sender, RoutedEventArgs e)
    {
        // Trailing slashes on ServerUrl are trimmed so the path joins with exactly one slash.
        var url = AppConfig.ServerUrl.TrimEnd('/') + "/privacy/";
        try
        {
            // UseShellExecute lets the system's default handler open the URL.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开浏览器：{ex.Message}\n\n可手动访问：{url}",
                "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void UpdateLegalState()
    {
        // Returns quietly when the text element is null.
        if (TxtLegalState == null) return;
        var v = _settings.LegalAcceptedVersion;
        // An accepted version equal to or above the current one counts as accepted; for example,
        // accepted 2 with current 3 shows the not-yet-accepted message.
        TxtLegalState.Text = v >= Dialogs.DisclaimerDialog.CurrentVersion
            ? $"已同意条款版本 v{v}（当前版本 v{Dialogs.DisclaimerDialog.CurrentVersion}）"
            : $"尚未同意当前版本条款（当前版本 v{Dialogs.DisclaimerDialog.CurrentVersion}），下次启动时会再次提示";
    }
}
