/*
 * Keeps a set of named colour brushes in the WPF application's resource dictionary and swaps them
 * between a dark and a light palette. ApplyTheme picks one of the two token arrays, writes a
 * frozen SolidColorBrush for every key into Application.Current.Resources, adds a derived accent
 * gradient brush, then raises ThemeChanged. The only shared state is the current theme field,
 * which Toggle and NextTheme read to choose the opposite palette. PeekColor reads the same arrays
 * without touching resources, so it works before any theme has been applied.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SyvoTix.App;

/// <summary>
/// WinUI-inspired theme tokens. Enum is [Light, Dark] but light is now the default.
/// </summary>
public static class ThemeManager
{
    public enum Theme
    {
        Light,
        Dark,
    }

    /// <summary>
    /// Starts as Light, but no brushes exist in the resources until ApplyTheme runs, so
    /// CurrentTheme can report Light while no Theme.* keys are present yet.
    /// </summary>
    private static Theme _current = Theme.Light;
    public static Theme CurrentTheme => _current;

    /// <summary>
    /// Raised synchronously on the thread that called ApplyTheme, after all brushes have been
    /// replaced, so handlers can read the new resources; with no subscribers nothing happens.
    /// </summary>
    public static event Action<Theme>? ThemeChanged;

    /// <summary>
    /// Each entry pairs a resource key with its colour; FromRgb entries are opaque (alpha 0xFF),
    /// while FromArgb entries such as Theme.BgTint with alpha 0xAB are translucent. If a key
    /// appeared twice, ApplyTheme would keep the last entry and PeekColor the first.
    /// </summary>
    private static readonly (string Key, System.Windows.Media.Color Color)[] DarkTokens =
    [
        ("Theme.Bg", System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20)),
        ("Theme.Background", System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20)),
        ("Theme.BgTint", System.Windows.Media.Color.FromArgb(0xAB, 0x20, 0x20, 0x20)),
        ("Theme.Surface", System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x2B)),
        ("Theme.SurfaceAlt", System.Windows.Media.Color.FromRgb(0x27, 0x27, 0x27)),
        ("Theme.SurfaceElevated", System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)),
        ("Theme.TitleBarBg", System.Windows.Media.Color.FromRgb(0x27, 0x27, 0x27)),
        ("Theme.Border", System.Windows.Media.Color.FromRgb(0x38, 0x38, 0x38)),
        ("Theme.BorderSubtle", System.Windows.Media.Color.FromRgb(0x2E, 0x2E, 0x2E)),
        ("Theme.CardBorder", System.Windows.Media.Color.FromRgb(0x38, 0x38, 0x38)),
        ("Theme.CardBg", System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x2B)),
        ("Theme.TextPrimary", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.TextSecondary", System.Windows.Media.Color.FromRgb(0xC8, 0xC8, 0xC8)),
        ("Theme.TextTertiary", System.Windows.Media.Color.FromRgb(0x8A, 0x8A, 0x8A)),
        ("Theme.Accent", System.Windows.Media.Color.FromRgb(0x4C, 0xC2, 0xFF)),
        ("Theme.Accent2", System.Windows.Media.Color.FromRgb(0x4C, 0xC2, 0xFF)),
        ("Theme.AccentText", System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00)),
        ("Theme.AccentSubtle", System.Windows.Media.Color.FromRgb(0x0B, 0x3B, 0x54)),
        ("Theme.AccentSoft", System.Windows.Media.Color.FromArgb(0x26, 0x4C, 0xC2, 0xFF)),
        ("Theme.AccentHover", System.Windows.Media.Color.FromRgb(0x47, 0xB1, 0xE8)),
        ("Theme.AccentPressed", System.Windows.Media.Color.FromRgb(0x3B, 0x99, 0xD8)),
        ("Theme.Hover", System.Windows.Media.Color.FromRgb(0x36, 0x36, 0x36)),
        ("Theme.Press", System.Windows.Media.Color.FromRgb(0x3D, 0x3D, 0x3D)),
        ("Theme.InputBg", System.Windows.Media.Color.FromRgb(0x2F, 0x2F, 0x2F)),
        ("Theme.InputBorder", System.Windows.Media.Color.FromRgb(0x4D, 0x4D, 0x4D)),
        ("Theme.InputHover", System.Windows.Media.Color.FromRgb(0x6B, 0x6B, 0x6B)),
        ("Theme.InputFocus", System.Windows.Media.Color.FromRgb(0x4C, 0xC2, 0xFF)),
        ("Theme.Success", System.Windows.Media.Color.FromRgb(0x6C, 0xCB, 0x5F)),
        ("Theme.SuccessBg", System.Windows.Media.Color.FromRgb(0x16, 0x32, 0x1C)),
        ("Theme.Warning", System.Windows.Media.Color.FromRgb(0xFC, 0xD2, 0x34)),
        ("Theme.WarningBg", System.Windows.Media.Color.FromRgb(0x3A, 0x2E, 0x10)),
        ("Theme.Danger", System.Windows.Media.Color.FromRgb(0xC5, 0x0F, 0x1F)),
        ("Theme.DangerBg", System.Windows.Media.Color.FromRgb(0x3A, 0x14, 0x14)),
        ("Theme.Info", System.Windows.Media.Color.FromRgb(0x6C, 0xB6, 0xFF)),
        ("Theme.InfoBg", System.Windows.Media.Color.FromRgb(0x10, 0x29, 0x3E)),
        ("Theme.LogInfo", System.Windows.Media.Color.FromRgb(0x6C, 0xB6, 0xFF)),
        ("Theme.LogSuccess", System.Windows.Media.Color.FromRgb(0x6C, 0xCB, 0x5F)),
        ("Theme.LogWarning", System.Windows.Media.Color.FromRgb(0xFC, 0xD2, 0x34)),
        ("Theme.LogError", System.Windows.Media.Color.FromRgb(0xFF, 0x99, 0xA4)),
        ("Theme.ProgTrack", System.Windows.Media.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
        ("Theme.AccentBlue", System.Windows.Media.Color.FromRgb(0x6C, 0xB6, 0xFF)),
        ("Theme.WarningText", System.Windows.Media.Color.FromRgb(0xFD, 0xBD, 0x2E)),
        ("Theme.ShadowColor", System.Windows.Media.Color.FromArgb(0x33, 0x00, 0x00, 0x00)),
        ("Theme.RowHover", System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)),
        ("Theme.RowSelected", System.Windows.Media.Color.FromRgb(0x0E, 0x3B, 0x5C)),
    ];

    /// <summary>
    /// Holds the same keys in the same order as DarkTokens; a key present in only one array would
    /// keep the previous theme's brush after a switch, because ApplyTheme only replaces the keys it
    /// iterates.
    /// </summary>
    private static readonly (string Key, System.Windows.Media.Color Color)[] LightTokens =
    [
        ("Theme.Bg", System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3)),
        ("Theme.Background", System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3)),
        ("Theme.BgTint", System.Windows.Media.Color.FromArgb(0x9E, 0xF3, 0xF3, 0xF3)),
        ("Theme.Surface", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.SurfaceAlt", System.Windows.Media.Color.FromRgb(0xF7, 0xF7, 0xF7)),
        ("Theme.SurfaceElevated", System.Windows.Media.Color.FromRgb(0xFC, 0xFC, 0xFC)),
        ("Theme.TitleBarBg", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.Border", System.Windows.Media.Color.FromRgb(0xD9, 0xD9, 0xD9)),
        ("Theme.BorderSubtle", System.Windows.Media.Color.FromRgb(0xEB, 0xEB, 0xEB)),
        ("Theme.CardBorder", System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xE8)),
        ("Theme.CardBg", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.TextPrimary", System.Windows.Media.Color.FromRgb(0x1B, 0x1B, 0x1B)),
        ("Theme.TextSecondary", System.Windows.Media.Color.FromRgb(0x5C, 0x5C, 0x5C)),
        ("Theme.TextTertiary", System.Windows.Media.Color.FromRgb(0x8F, 0x8F, 0x8F)),
        ("Theme.Accent", System.Windows.Media.Color.FromRgb(0x00, 0x67, 0xC0)),
        ("Theme.Accent2", System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)),
        ("Theme.AccentText", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.AccentSubtle", System.Windows.Media.Color.FromRgb(0xE5, 0xF1, 0xFB)),
        ("Theme.AccentSoft", System.Windows.Media.Color.FromArgb(0x14, 0x00, 0x67, 0xC0)),
        ("Theme.AccentHover", System.Windows.Media.Color.FromRgb(0x19, 0x75, 0xC5)),
        ("Theme.AccentPressed", System.Windows.Media.Color.FromRgb(0x00, 0x5B, 0xA1)),
        ("Theme.Hover", System.Windows.Media.Color.FromRgb(0xED, 0xED, 0xED)),
        ("Theme.Press", System.Windows.Media.Color.FromRgb(0xE2, 0xE2, 0xE2)),
        ("Theme.InputBg", System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("Theme.InputBorder", System.Windows.Media.Color.FromRgb(0xD9, 0xD9, 0xD9)),
        ("Theme.InputHover", System.Windows.Media.Color.FromRgb(0x94, 0x94, 0x94)),
        ("Theme.InputFocus", System.Windows.Media.Color.FromRgb(0x00, 0x67, 0xC0)),
        ("Theme.Success", System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x0F)),
        ("Theme.SuccessBg", System.Windows.Media.Color.FromRgb(0xEA, 0xF6, 0xEA)),
        ("Theme.Warning", System.Windows.Media.Color.FromRgb(0x9D, 0x5D, 0x00)),
        ("Theme.WarningBg", System.Windows.Media.Color.FromRgb(0xFD, 0xF3, 0xE1)),
        ("Theme.Danger", System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C)),
        ("Theme.DangerBg", System.Windows.Media.Color.FromRgb(0xFD, 0xED, 0xEB)),
        ("Theme.Info", System.Windows.Media.Color.FromRgb(0x0F, 0x6C, 0xBD)),
        ("Theme.InfoBg", System.Windows.Media.Color.FromRgb(0xEB, 0xF3, 0xFC)),
        ("Theme.LogInfo", System.Windows.Media.Color.FromRgb(0x0F, 0x6C, 0xBD)),
        ("Theme.LogSuccess", System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x0F)),
        ("Theme.LogWarning", System.Windows.Media.Color.FromRgb(0x9D, 0x5D, 0x00)),
        ("Theme.LogError", System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C)),
        ("Theme.ProgTrack", System.Windows.Media.Color.FromArgb(0x14, 0x00, 0x00, 0x00)),
        ("Theme.AccentBlue", System.Windows.Media.Color.FromRgb(0x0F, 0x6C, 0xBD)),
        ("Theme.WarningText", System.Windows.Media.Color.FromRgb(0x7A, 0x49, 0x00)),
        ("Theme.ShadowColor", System.Windows.Media.Color.FromArgb(0x14, 0x00, 0x00, 0x00)),
        ("Theme.RowHover", System.Windows.Media.Color.FromRgb(0xF7, 0xF7, 0xF7)),
        ("Theme.RowSelected", System.Windows.Media.Color.FromRgb(0xE5, 0xF1, 0xFB)),
    ];

    public static void ApplyTheme(Theme theme)
    {
        // Set before the resources are touched, so CurrentTheme already reports the new theme even
        // if adding a resource throws part way through.
        _current = theme;
        // Requires a running Application, since Application.Current is null before one is created.
        var app = System.Windows.Application.Current;
        var res = app.Resources;
        // Any value other than Dark, including an out-of-range cast, selects the light palette.
        var tokens = theme == Theme.Dark ? DarkTokens : LightTokens;

        // Only assigned when Theme.Accent is met in the loop; both arrays contain that key, so the
        // gradient gets the real accent colour.
        System.Windows.Media.Color accentColor = default;
        foreach (var (Key, Color) in tokens)
        {
            var brush = new SolidColorBrush(Color);
            // Freezing makes the brush immutable and usable from any thread, and lets WPF skip
            // change tracking; a theme switch therefore swaps whole brushes instead of editing
            // them.
            brush.Freeze();

            // ResourceDictionary.Add throws on an existing key, so the old brush is removed first;
            // replacing the entry is what lets DynamicResource references re-resolve to the new
            // brush.
            if (res.Contains(Key))
                res.Remove(Key);
            res.Add(Key, brush);

            // Keeps the accent so the gradient below can be built after the loop finishes.
            if (Key == "Theme.Accent")
                accentColor = Color;
        }

        // Update accent gradient
        var gradientBrush = new System.Windows.Media.LinearGradientBrush(
            accentColor, accentColor,
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        // Both gradient stops use the accent colour along the diagonal from top-left (0,0) to
        // bottom-right (1,1); in the light theme both stops are 0x0067C0, so the brush renders as
        // one flat colour.
        gradientBrush.Freeze();
        // Same remove-then-add step as the loop, needed because this key is not in either token
        // array.
        if (res.Contains("Theme.AccentGradient"))
            res.Remove("Theme.AccentGradient");
        res.Add("Theme.AccentGradient", gradientBrush);

        // Sent once per call, even when the theme passed equals the current one.
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>
    /// Flips between the two values, with anything that is not Dark going to Dark; the result
    /// matches what NextTheme returned just before the call.
    /// </summary>
    public static void Toggle() => ApplyTheme(_current == Theme.Dark ? Theme.Light : Theme.Dark);

    /// <summary>
    /// Returns the theme that would be applied next without switching to it.
    /// </summary>
    public static Theme NextTheme => _current == Theme.Dark ? Theme.Light : Theme.Dark;

    /// <summary>
    /// Returns the color for the given resource key in a specific theme,
    /// without applying the theme. Unknown keys yield Transparent.
    /// </summary>
    public static System.Windows.Media.Color PeekColor(Theme theme, string key)
    {
        // Same selection as ApplyTheme: any non-Dark value reads the light palette.
        var tokens = theme == Theme.Dark ? DarkTokens : LightTokens;
        foreach (var (tokenKey, color) in tokens)
        {
            // Case-sensitive ordinal match where the first hit wins; a linear scan is cheap at
            // this array size.
            if (string.Equals(tokenKey, key, StringComparison.Ordinal))
                return color;
        }
        // Also reached for Theme.AccentGradient, because ApplyTheme builds that brush separately
        // instead of listing it in the arrays; for example PeekColor(Theme.Dark,
        // "Theme.AccentGradient") gives Transparent.
        return System.Windows.Media.Colors.Transparent;
    }

    /// <summary>
    /// Returns the theme to start with; always Light.
    /// </summary>
    public static Theme DetectSystemTheme()
    {
        // Matches the initial value of _current, so applying this result at startup leaves
        // CurrentTheme unchanged while still filling the resources.
        return Theme.Light;
    }
}
