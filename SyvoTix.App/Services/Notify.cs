/*
 * Shows a success or error message inside a given Border by recoloring it and filling its named
 * icon and text blocks, then optionally collapses it after a delay. A static dictionary keyed by
 * container holds at most one pending hide timer per Border. Show and Hide both stop and drop any
 * earlier timer before acting, and each timer's tick removes its own entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SyvoTix.App.Services;

public static class Notify
{
    // 每个通知容器各有自己的自动隐藏计时器
    private static readonly Dictionary<Border, DispatcherTimer> _activeTimers = new();

    public static void Show(Border container, string message, bool isError = false, int autoHideMs = 4000)
    {
        if (container is null) return;

        // Stopping the earlier timer first keeps an older Show from collapsing this newer message
        // early.
        if (_activeTimers.Remove(container, out var previous))
        {
            previous.Stop();
        }

        container.Visibility = Visibility.Visible;
        container.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FEF2F2" : "#F0FDF4"));
        container.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FECACA" : "#BBF7D0"));

        // Only a StackPanel child is searched, and only TextBlocks named "NotifyIcon" or
        // "NotifyText" are updated; anything else is left untouched.
        if (container.Child is StackPanel sp)
        {
            foreach (var child in sp.Children)
            {
                if (child is TextBlock tb && tb.Name == "NotifyIcon")
                {
                    tb.Text = isError ? "✗" : "✓";
                    tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#DC2626" : "#16A34A"));
                }
                else if (child is TextBlock tbMsg && tbMsg.Name == "NotifyText")
                {
                    tbMsg.Text = message;
                    tbMsg.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#DC2626" : "#16A34A"));
                }
            }
        }

        // Zero or negative values keep the message shown until Hide or another Show.
        if (autoHideMs > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(autoHideMs) };
            _activeTimers[container] = timer;

            timer.Tick += (_, _) =>
            {
                container.Visibility = Visibility.Collapsed;
                timer.Stop();
                _activeTimers.Remove(container);
            };

            timer.Start();
        }
    }

    public static void Hide(Border container)
    {
        if (container is null) return;

        // Cancelling the pending timer here stops it from hiding a message shown later.
        if (_activeTimers.Remove(container, out var timer))
        {
            timer.Stop();
        }

        container.Visibility = Visibility.Collapsed;
    }
}
