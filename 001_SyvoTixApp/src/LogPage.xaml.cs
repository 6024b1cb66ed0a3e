/*
 * Keeps the log text box scrolled to its end by scrolling the box's inner scroll viewer every 100
 * ms on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyvoTix.App;

public partial class LogPage : UserControl
{
    private readonly DispatcherTimer _scrollTimer;

    public LogPage()
    {
        InitializeComponent();
        _scrollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _scrollTimer.Tick += ScrollToBottom;
        _scrollTimer.Start();
    }

    private void ScrollToBottom(object? sender, EventArgs e)
    {
        // Until the template is applied, no ScrollViewer is found and the tick does nothing; later
        // ticks retry.
        if (AllLogTextBox.Template?.FindName("PART_ContentHost", AllLogTextBox) is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToEnd();
        }
    }
}
