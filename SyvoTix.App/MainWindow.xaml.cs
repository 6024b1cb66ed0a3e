using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SyvoTix.App.ViewModels;
using SyvoTix.App.Pages;
using SyvoTix.App.Services;
using System.Windows.Media.Animation;
using System.Windows.Media;
namespace SyvoTix.App;

public partial class MainWindow : Window
{
    private static readonly HttpClient _titleHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    // Profile API lives on the main server.
    private static string ProfileApiUrl => AppConfig.ServerUrl;
    private readonly Dictionary<string, UserControl> _pageCache = new();
    private UserControl? _currentPage;
    private RadioButton? _currentNavBtn;
    private string? _signature;
    private string? _vipExpire;
    private string? _vipLevel;
    private string? _username;
    private System.Windows.Threading.DispatcherTimer? _profileTimer;

    // Track each surface key's resolved BASE color so we can recompute
    // alpha on subsequent slider moves. Each drag tick re-applies
    // (Color base × new alpha), always computed off the captured base so
    // the user always sees the original card color at the new transparency.
    private static readonly Dictionary<string, Color> _baseSurfaceColors = new();
    private static readonly string[] _surfaceKeys = { "Theme.Surface", "Theme.SurfaceAlt",
                                                      "Theme.CardBg", "Theme.SurfaceElevated",
                                                      "Theme.InputBg" };

    public MainWindow()
    {
        InitializeComponent();
        UpdateTitle();

        // Periodically refresh the signature from server — the authoritative source.
        _profileTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _profileTimer.Tick += async (_, _) => await RefreshSignatureAsync();
        _profileTimer.Start();
        // Kick off an immediate fetch too so the title picks up the saved signature right away.
        _ = RefreshSignatureAsync();

        DataContext = new MainViewModel();

        // Log bridge: any call to AppendLog(message, level) adds a structured log line.
        if (DataContext is MainViewModel vm)
            vm.LogAction = (msg, level) => AppendLog(msg, level);

        // Show DeviceHomePage as the initial landing page
        var homePage = new DeviceHomePage();
        _pageCache["DeviceHome"] = homePage;
        PageHost.Content = homePage;
        _currentPage = homePage;
        _currentNavBtn = NavDevice;  // set before Loaded fires
        NavStack.SizeChanged += (_, _) => { if (_currentNavBtn != null) MoveIndicatorTo(_currentNavBtn, animate: false); };

        ApplyDynamicBackground();

        // Card opacity + UI transparency — applied on
        // startup, restored on theme switch (the new theme resources need
        // the slider's alpha re-stamped).
        ApplyCardOpacity();
        ApplyUiTransparency();
        ThemeManager.ThemeChanged += _ => { ApplyUiTransparency(); ApplyCardOpacity(); };

        // Graceful shutdown for OS window-close so background timers stop
        Closed += MainWindow_Closed;

        // Entrance + indicator init (deferred until layout pass)
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        try { _profileTimer?.Stop(); _profileTimer = null; } catch { }
        try { DynamicBg.StopAnimation(); } catch { }
        // Guarantees no leftover process even if a stray dialog
        // blocks shutdown.
        System.Windows.Application.Current.Shutdown();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try { InitIndicatorAndHeader(); } catch { }
        // Light-weight window entry:
        //   1) The window itself opacity-fades in 280 ms
        //   2) The initial DeviceHomePage's children fade + slide up
        // Both run together, so the user sees the whole shell appear as one
        // cohesive unit instead of popping in block-by-block.
        WindowAnimation.FadeInAsync(this, 280);
        if (_currentPage != null)
            PageTransitionService.PlayEntranceAsync(_currentPage, 320);

        // Background update check. Two paths:
        //   - forceUpdate=true → block until update applied (or exit)
        //     so the client never sits in front of a known-stale build.
        //   - normal update → show a non-blocking prompt; user can decline
        //     and keep working with the old version.
        try
        {
            var info = await UpdateService.CheckForUpdateAsync();
            if (info == null) return;

            if (info.ForceUpdate)
            {
                var dlg = new Dialogs.UpdateDialog { Owner = this };
                dlg.ShowDialog();
                if (!dlg.UpdateApplied)
                {
                    // User closed without installing a forced update — exit
                    // the app so they cannot keep using a stale client.
                    System.Windows.Application.Current.Shutdown();
                }
                return;
            }

            if (MessageBox.Show(
                $"发现新版本 v{info.Version}\n\n{info.Changelog}\n\n是否立即更新？",
                "发现新版本", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                new Dialogs.UpdateDialog { Owner = this }.ShowDialog();
            }
        }
        catch { }  // ignore update errors — non-fatal
    }

    public void SetUserInfo(string username, string signature = "", string vipExpire = "", string vipLevel = "")
    {
        _signature = signature;
        _vipExpire = vipExpire;
        _vipLevel  = vipLevel;
        _username  = username;
        // Publish VIP state to the shared service so Tools page / view models
        // can gate premium features without reaching up into MainWindow.
        MembershipService.SetUser(username, vipExpire, vipLevel);
        UpdateTitle();
        Dispatcher.Invoke(() =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.LogLines.Add(new LogEntry { Message = "欢迎 " + username + "！", Level = LogLevel.Success });
                var vipInfo = VipSummary();
                vm.LogLines.Add(new LogEntry { Message = vipInfo, Level = LogLevel.Info });
            }
        });
    }

    private string VipSummary()
    {
        var client = $"IxvoLix v{Helpers.AppVersion.Semantic}";
        return $"{client} · {AccountText.VipTitle(_vipLevel, _vipExpire)}";
    }

    private void UpdateTitle()
    {
        var vipPart = $"IxvoLix v{Helpers.AppVersion.Semantic} by 示例作者";
        vipPart = $"{vipPart} · {AccountText.VipTitle(_vipLevel, _vipExpire)}";
        if (!string.IsNullOrWhiteSpace(_signature))
        {
            Title = $"{vipPart} · {_signature}";
            return;
        }
        Title = vipPart;
    }

    private async Task RefreshSignatureAsync()
    {
        try
        {
            // Pull latest signature AND vip_expire_at from /api/profile. Both matter:
            //   - signature shows in window title
            //   - vip_expire_at drives level display
            var token = LoginStorage.LoadCredentials()?.Token;
            if (string.IsNullOrEmpty(token)) return;

            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ProfileApiUrl}/api/profile");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _titleHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("success", out var sucEl) ||
                sucEl.ValueKind != JsonValueKind.True) return;
            if (!doc.RootElement.TryGetProperty("data", out var data)) return;
            if (!data.TryGetProperty("signature", out var sigEl)) return;

            var newSig = sigEl.ValueKind == JsonValueKind.String ? sigEl.GetString() : null;

            // Read vip_expire_at. The client's local copy from login can lag the server;
            // keeping it accurate matters for users whose VIP expires
            // soon. Accept both the snake_case and camelCase keys.
            var newExpire = _vipExpire;
            if (data.TryGetProperty("vip_expire_at", out var expEl)
                && expEl.ValueKind == JsonValueKind.String)
            {
                newExpire = expEl.GetString();
            }
            else if (data.TryGetProperty("vipExpireAt", out var expEl2)
                     && expEl2.ValueKind == JsonValueKind.String)
            {
                newExpire = expEl2.GetString();
            }

            var newLevel = data.TryGetProperty("vipLevel", out var levelEl)
                && levelEl.ValueKind == JsonValueKind.String
                ? levelEl.GetString()
                : null;

            var changed = false;
            var membershipChanged = false;
            if (!string.Equals(newSig, _signature, StringComparison.Ordinal))
            {
                _signature = newSig;
                changed = true;
            }
            if (newLevel != null && !string.Equals(newLevel, _vipLevel, StringComparison.Ordinal))
            {
                _vipLevel = newLevel;
                changed = true;
                membershipChanged = true;
            }
            // Expire date also changes when VIP is extended; updates title + MembershipService.
            if (!string.Equals(newExpire, _vipExpire, StringComparison.Ordinal))
            {
                _vipExpire = newExpire;
                changed = true;
                membershipChanged = true;
            }
            // Propagate to MembershipService so downstream VMs see the fresh state
            // without requiring a navigation event.
            if (membershipChanged)
                MembershipService.SetUser(_username, _vipExpire, _vipLevel);
            if (changed)
                await Dispatcher.InvokeAsync(UpdateTitle);
        }
        catch
        {
            // Swallow network errors — keep last known values.
        }
    }
    private async void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Circular reveal animation — the new bg bleeds outward from the toggle,
        // hiding the resource swap. Falls back to an instant flip on render failure.
        try
        {
            await ThemeTransitionService.ToggleAnimatedAsync(ThemeWash, () =>
            {
                ThemeIcon.Text = ThemeManager.CurrentTheme == ThemeManager.Theme.Dark
                    ? "\uE706"   // sun (currently dark, click to switch to light)
                    : "\uE708";  // moon (currently light, click to switch to dark)
            });
        }
        catch
        {
            ThemeManager.Toggle();
            ThemeIcon.Text = ThemeManager.CurrentTheme == ThemeManager.Theme.Dark
                ? "\uE706"
                : "\uE708";
            try { ThemeWash.Visibility = Visibility.Hidden; ThemeWash.Opacity = 0; } catch { }
        }
    }

    private void NavUpdate_Click(object sender, RoutedEventArgs e)
    {
        new Dialogs.UpdateDialog { Owner = this }.ShowDialog();
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton btn && btn.Tag is string pageTag)
        {
            MoveIndicatorTo(btn);

            if (!_pageCache.TryGetValue(pageTag, out var page))
            {
                page = pageTag switch
                {
                    "DeviceHome"     => new DeviceHomePage(),
                    "FastbootFlash"  => new FastbootFlashPage(),
                    "EdlFlash"       => new EdlFlashPage(),
                    "VisualFlash"    => new VisualFlashPage(),
                    "OnePlusFlash"   => new OnePlusFlashPage(),
                    "FileTransfer"   => new FileTransferPage(),
                    "AppManager"     => new AppManagerPage(),
                    "Payload"        => new PayloadPage(),
                    "AndroidTools"  => new AndroidToolsPage(),
                    "ScreenMirror"  => new ScreenMirrorPage(),
                    "About"          => new AboutPage(),
                    "Settings"       => new SettingsPage(),
                    _                => (UserControl?)null
                };

                if (page != null)
                    _pageCache[pageTag] = page;
            }

            if (page != null) ShowPage(page);
        }
    }

    private async void ShowPage(UserControl page)
    {
        if (_currentPage == page) return;
        _currentPage = page;
        // PageTransitionService fades the OUTGOING page, swaps, then plays the
        // incoming page's children with a staggered fade+slide-up.
        await PageTransitionService.TransitionToAsync(PageHost, page, durationMs: 440);
    }

    /// <summary>
    /// Forwards a log message to the current DataContext (MainViewModel).
    /// Used across Pages/Dialogs to surface real-time operation log.
    /// </summary>
    private void AppendLog(string message, string level)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is MainViewModel vm)
            {
                var lvl = level switch
                {
                    "success" => LogLevel.Success,
                    "error"   => LogLevel.Error,
                    "warning" => LogLevel.Warning,
                    _         => LogLevel.Info
                };
                vm.LogLines.Add(new LogEntry { Message = message, Level = lvl });
            }
        });
    }

    public void ApplyDynamicBackground()
    {
        var settings = AppSettings.Current;
        var path = settings.ResolveBackgroundPath();
        var exists = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);

        DynamicBg.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;

        // DynamicBackground is a UserControl — its Media/Animation/Opacity properties
        // must only be set AFTER it has been laid out, otherwise the control's internal
        // visual tree may not be initialized.
        if (!DynamicBg.IsLoaded)
            return;

        if (exists)
        {
            DynamicBg.LoadMedia(path);
            DynamicBg.ApplyAnimation(settings.BackgroundAnimation, settings.BackgroundOpacity);
        }
        else
        {
            DynamicBg.StopAnimation();
            DynamicBg.ApplyAnimation("None", 0);
        }
    }

    /// <summary>
    /// UI transparency: drives the alpha of the top-level window tint
    /// without flipping theme. 0 = fully opaque tint, 1 = fully transparent
    /// (dynamic background shows through).
    /// The underlying hue is the active theme's Theme.Bg so flipping themes
    /// keeps the transparency slider meaningful.
    /// </summary>
    public void ApplyUiTransparency()
    {
        var t = System.Math.Clamp(AppSettings.Current.UiTransparency, 0.0, 1.0);
        // Stamp a tint brush alpha based on the active theme's Theme.Bg hue.
        // The brush is frozen so binding consumers don't see
        // a brush mutate during a layout pass.
        var src = System.Windows.Application.Current.Resources["Theme.Bg"] as SolidColorBrush;
        if (src is null) return;
        var newBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            (byte)System.Math.Round((1.0 - t) * 255),
            src.Color.R, src.Color.G, src.Color.B));
        newBrush.Freeze();
        System.Windows.Application.Current.Resources["Theme.BgTint"] = newBrush;
    }

    /// <summary>
    /// Card opacity driver. Stamps Theme.Surface / SurfaceAlt / CardBg /
    /// SurfaceElevated / InputBg with the user's opacity (0=invisible,
    /// 1=opaque), keeping each key's captured base color.
    /// Called from MainWindow construction + theme switch.
    /// </summary>
    public void ApplyCardOpacity()
    {
        var t = System.Math.Clamp(AppSettings.Current.CardOpacity, 0.0, 1.0);
        foreach (var key in _surfaceKeys)
        {
            if (Application.Current.Resources[key] is not SolidColorBrush cur) continue;
            if (!_baseSurfaceColors.TryGetValue(key, out var baseColor) || cur.Color.A == 255)
            {
                // First capture, or the current resource is opaque (A == 255,
                // e.g. a theme just switched in): accept it as the new base.
                // Otherwise stay with the previous capture to avoid
                // accumulating alpha across drags.
                _baseSurfaceColors[key] = cur.Color;
                baseColor = cur.Color;
            }
            var newColor = System.Windows.Media.Color.FromArgb(
                (byte)System.Math.Round(t * 255),
                baseColor.R, baseColor.G, baseColor.B);
            Application.Current.Resources[key] = new SolidColorBrush(newColor);
        }
    }

    private void NavSettings_Click(object sender, RoutedEventArgs e)
    {
        MoveIndicatorTo(NavSettings);
        if (!_pageCache.TryGetValue("Settings", out var page))
        {
            page = new SettingsPage();
            _pageCache["Settings"] = page;
        }
        ShowPage(page);
    }

    // ---------------- Apple-style indicator sliding ----------------

    /// <summary>
    /// Moves the nav indicator onto the given button: slides it when animated,
    /// otherwise sets TranslateTransform.Y directly.
    /// </summary>
    private void MoveIndicatorTo(RadioButton btn, bool animate = true)
    {
        if (NavIndicator is null || NavCanvas is null || btn is null)
            return;

        // Guard: skip until the button has been measured/arranged (ActualWidth=0 means not laid out yet)
        if (btn.ActualWidth <= 0 || btn.ActualHeight <= 0)
            return;

        _currentNavBtn = btn;

        // Absolute Y offset from Canvas top-left, via TransformToVisual (works regardless of padding/margins)
        var offset = btn.TransformToVisual(NavCanvas).Transform(new System.Windows.Point(0, 0));

        // Snap indicator to button dimensions
        NavIndicator.Width  = btn.ActualWidth;
        NavIndicator.Height = btn.ActualHeight;

        // Get or create the TranslateTransform we drive on Y (and X for safety —
        // even though StackPanel children share an X origin, keeping X animated
        // to 0 makes the indicator robust against future layout changes that
        // might add an internal Canvas.SetLeft).
        var tt = NavIndicator.RenderTransform as TranslateTransform;
        if (tt is null)
        {
            tt = new TranslateTransform();
            NavIndicator.RenderTransform = tt;
        }

        if (!animate)
        {
            tt.X = 0;
            tt.Y = offset.Y;
            return;
        }

        // Slide to the target (CubicEase, 300 ms)
        var dur = TimeSpan.FromMilliseconds(300);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var yAnim = new DoubleAnimation(tt.Y, offset.Y, dur) { EasingFunction = ease };
        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, yAnim);
        if (System.Math.Abs(tt.X) > 0.01)
        {
            var xAnim = new DoubleAnimation(tt.X, 0, dur) { EasingFunction = ease };
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, xAnim);
        }
    }

    private void InitIndicatorAndHeader()
    {
        // Wait one dispatcher pass so DesiredSize / ActualWidth / TransformToVisual are valid
        Dispatcher.BeginInvoke(() =>
        {
            MoveIndicatorTo(NavDevice, animate: false);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
