using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace SyvoTix.App.Services;

public class BasePage : UserControl
{
    protected Border? NotifyBorder => FindName("NotifyBar") as Border;
    protected TextBox? LogBox => FindName("TxtLog") as TextBox;
    protected object? LogTarget => FindName("TxtLog") switch
    {
        RichTextBox rich => rich,
        TextBox plain => plain,
        _ => null
    };

    public BasePage()
    {
        // 页面淡入+上浮入场动画
        Loaded += OnBasePageLoaded;
    }

    private void OnBasePageLoaded(object sender, RoutedEventArgs e)
    {
        AnimatePageEntrance();
    }

    /// <summary>页面切换时主内容淡入+上浮</summary>
    private void AnimatePageEntrance()
    {
        if (Content is not FrameworkElement root) return;

        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        root.BeginAnimation(OpacityProperty, fadeIn);

        // 子元素错开 60ms 逐个上浮入场
        if (root is not Panel panel) return;
        var children = panel.Children;
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] is FrameworkElement child && child.Visibility == Visibility.Visible)
            {
                AnimateChildEntrance(child, i * 60);
            }
        }
    }

    private static void AnimateChildEntrance(FrameworkElement element, int delayMs)
    {
        element.Opacity = 0;
        element.RenderTransform = new System.Windows.Media.TranslateTransform(0, 10);
        element.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        var slideUp = new System.Windows.Media.Animation.DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(280))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };

        element.BeginAnimation(OpacityProperty, fadeIn);
        if (element.RenderTransform is System.Windows.Media.TranslateTransform tt)
        {
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideUp);
        }
    }

    protected void ShowSuccess(string message, int autoHideMs = 4000)
    {
        if (NotifyBorder != null)
            Notify.Show(NotifyBorder, message, false, autoHideMs);
    }

    protected void ShowError(string message, int autoHideMs = 5000)
    {
        if (NotifyBorder != null)
            Notify.Show(NotifyBorder, message, true, autoHideMs);
    }

    protected void HideNotify()
    {
        if (NotifyBorder != null)
            Notify.Hide(NotifyBorder);
    }

    // 日志委托：写入页面的 TxtLog（TextBox 或 RichTextBox）。
    protected void LogInfo(string message)    => Dispatcher.Invoke(() => { var t = LogTarget; if (t != null) PageLog.Info(t, message); });
    protected void LogSuccess(string message) => Dispatcher.Invoke(() => { var t = LogTarget; if (t != null) PageLog.Success(t, message); });
    protected void LogWarning(string message) => Dispatcher.Invoke(() => { var t = LogTarget; if (t != null) PageLog.Warning(t, message); });
    protected void LogError(string message)   => Dispatcher.Invoke(() => { var t = LogTarget; if (t != null) PageLog.Error(t, message); });
}
