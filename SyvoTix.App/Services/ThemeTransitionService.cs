/*
 * Switches the theme behind a wash Border. The wash, filled with the next theme's "Theme.Bg"
 * color, fades in to fully opaque. The theme is then toggled and onPeak runs while the content is
 * covered. Finally the wash fades out and the border is reset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvoTix.App.Services;

public static class ThemeTransitionService
{
    private const int WashInMs = 200;
    private const int WashOutMs = 320;

    public static async Task ToggleAnimatedAsync(Border? wash, Action? onPeak = null)
    {
        // Without a wash the theme switches immediately, and onPeak still runs.
        if (wash is null)
        {
            ThemeManager.Toggle();
            onPeak?.Invoke();
            return;
        }

        var target = ThemeManager.PeekColor(ThemeManager.NextTheme, "Theme.Bg");
        wash.Background = new SolidColorBrush(target);
        wash.Opacity = 0;
        wash.Visibility = Visibility.Visible;

        await Motion.PlayAsync(wash, UIElement.OpacityProperty,
            Motion.Tween(0, 1, WashInMs, Motion.AppleEase), WashInMs);

        ThemeManager.Toggle();
        onPeak?.Invoke();

        await Motion.PlayAsync(wash, UIElement.OpacityProperty,
            Motion.Tween(1, 0, WashOutMs, Motion.SilkEase), WashOutMs);

        // Removes the held fade-out animation and sets opacity to 0 before collapsing the border
        // and dropping its brush.
        Motion.Clear(wash, UIElement.OpacityProperty, 0);
        wash.Visibility = Visibility.Collapsed;
        wash.Background = null;
    }
}
