/*
 * Shows a status banner inside a Border, styled green for success or red for error, fills its icon
 * and message text blocks, and then hides it after a delay. One static timer is shared by all
 * calls, so each Show or Hide cancels any pending auto-hide before it acts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SyvoTix.App.Services;

public static class Notify
{
    private static DispatcherTimer? _activeTimer;

    public static void Show(Border container, string message, bool isError = false, int autoHideMs = 4000)
    {
        if (container is null) return;

        // Stops the previous auto-hide so it cannot collapse this newer message early.
        if (_activeTimer is not null)
        {
            _activeTimer.Stop();
            _activeTimer = null;
        }

        container.Visibility = Visibility.Visible;
        container.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FEF2F2" : "#F0FDF4"));
        container.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FECACA" : "#BBF7D0"));

        // Only a StackPanel child is searched, and only the TextBlocks named NotifyIcon and
        // NotifyText are updated; any other layout gets just the new colors.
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

        // Zero or a negative value leaves the banner up until Hide is called.
        if (autoHideMs > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(autoHideMs) };
            _activeTimer = timer;

            // The tick clears the field, so the next Show or Hide finds no timer to stop.
            timer.Tick += (_, _) =>
            {
                container.Visibility = Visibility.Collapsed;
                timer.Stop();
                _activeTimer = null;
            };

            timer.Start();
        }
    }

    public static void Hide(Border container)
    {
        if (_activeTimer is not null)
        {
            _activeTimer.Stop();
            _activeTimer = null;
        }

        if (container is not null)
        {
            container.Visibility = Visibility.Collapsed;
        }
    }
}
