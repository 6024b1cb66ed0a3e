/*
 * Keeps the log text box pinned to its end while the reader sits at the bottom, polling every 100
 * ms from a UI-thread timer started in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyvoTix.App;

public partial class LogPage : UserControl
{
    private readonly DispatcherTimer _scrollTimer;
    private double _lastExtentHeight;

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
        // Before the template is applied, the scroll host isn't found and the tick does nothing.
        if (AllLogTextBox.Template?.FindName("PART_ContentHost", AllLogTextBox) is ScrollViewer scrollViewer)
        {
            // 只在停留在底部时跟随新日志，向上翻看时不打断
            if (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight >= _lastExtentHeight - 1)
                scrollViewer.ScrollToEnd();
            // Saved after the check, so the next tick compares against the old height: offset 400
            // + viewport 200 reaches old extent 600 despite new text.
            _lastExtentHeight = scrollViewer.ExtentHeight;
        }
    }
}
