/*
 * Fades a WPF window in or out by animating its opacity and the scale of its RenderTransform, then
 * waits for the opacity animation's Completed event, giving up after the duration plus a fixed
 * margin. FadeInAsync installs a fresh centred ScaleTransform, and FadeOutAsync scales only when
 * such a transform exists. Each finally block removes the opacity animation and pins the end
 * value, so the window ends fully shown or fully transparent even on timeout or error.
 * CloseWithFadeAsync fades out and then closes.
 */
using SyvoTix.App.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SyvoTix.App.Services;

public static class WindowAnimation
{
    /// <summary>
    /// Extra wait beyond the duration before giving up on Completed; a default 250 ms fade-in waits
    /// at most 1050 ms.
    /// </summary>
    const int TimeoutFudgeMs = 800;

    /// <summary>
    /// Tween a window's opacity from 0 to 1 and scale from 0.945 to 1.0.
    /// Silk-ease out. Awaits completion so the owner can Show() safely.
    /// </summary>
    public static async Task FadeInAsync(Window window, int durationMs = 250)
    {
        try
        {
            // This is a single 10 ms delay, not a wait for the Loaded event.
            if (!window.IsLoaded)
                await Task.Delay(10);
            var tween  = Motion.Tween(0, 1, durationMs, Motion.SilkEase);
            var settle = Motion.Settle(0.945, 1.0, durationMs, overshoot: 0.008);

            window.Opacity         = 0;
            // Any existing RenderTransform is replaced, which makes the casts below valid.
            window.RenderTransform = new ScaleTransform(1, 1);
            window.RenderTransformOrigin = new Point(0.5, 0.5);

            var tcs = new TaskCompletionSource();
            tween.Completed += (_, _) => tcs.TrySetResult();

            window.BeginAnimation(UIElement.OpacityProperty, tween);
            ((ScaleTransform)window.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, settle);
            ((ScaleTransform)window.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, settle);

            // The delay bounds the await if Completed never fires.
            await Task.WhenAny(tcs.Task, Task.Delay(durationMs + TimeoutFudgeMs));
        }
        finally
        {
            try
            {
                // Passing null removes the animation, so the local value set next takes effect
                // instead of the held animated value.
                window.BeginAnimation(UIElement.OpacityProperty, null);
                window.Opacity = 1;
                if (window.RenderTransform is ScaleTransform st)
                {
                    st.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    st.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    st.ScaleX = 1; st.ScaleY = 1;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reverse: opacity 0 + scale down to 0.97. Use before Close().
    /// </summary>
    public static async Task FadeOutAsync(Window window, int durationMs = 200)
    {
        // Hidden or unloaded windows return at once, with nothing animated.
        if (!window.IsLoaded || !window.IsVisible)
            return;
        try
        {
            var fade  = Motion.Tween(1, 0, durationMs, Motion.ExitEase);
            var shrink = Motion.Tween(1, 0.97, durationMs, Motion.ExitEase);

            var tcs = new TaskCompletionSource();
            fade.Completed += (_, _) => tcs.TrySetResult();

            window.BeginAnimation(UIElement.OpacityProperty, fade);
            if (window.RenderTransform is ScaleTransform st)
            {
                st.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
            }

            await Task.WhenAny(tcs.Task, Task.Delay(durationMs + TimeoutFudgeMs));
        }
        finally
        {
            try
            {
                window.BeginAnimation(UIElement.OpacityProperty, null);
                // Only opacity is cleared here; the scale animation keeps its held end value.
                window.Opacity = 0;
            }
            catch { }
        }
    }

    /// <summary>
    /// Convenience: animate out then close.
    /// </summary>
    public static async Task CloseWithFadeAsync(Window window, int durationMs = 200)
    {
        await FadeOutAsync(window, durationMs);
        // Close runs even when the fade-out returned early.
        window.Close();
    }
}
