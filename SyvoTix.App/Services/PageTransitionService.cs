/*
 * Swaps a ContentControl's page with a short fade, slide and scale exit of the old page followed
 * by an entrance of the new one, and can also play the entrance alone. Each run installs a
 * temporary transform group, starts opacity, translate and scale animations built by Motion, waits
 * for the fade or a timeout, then clears the animations and restores the element's earlier
 * transform and origin. A per-element counter marks the latest run, so an older run that finishes
 * late leaves the element alone.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvoTix.App.Services;

public static class PageTransitionService
{
    /// <summary>
    /// Weak keys do not keep elements alive, and the StrongBox lets the counter be incremented in
    /// place.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, StrongBox<long>> _tokens = new();

    private static long NextToken(UIElement element)
    {
        // Pre-increment, so the first run on a fresh element gets token 1.
        return ++_tokens.GetOrCreateValue(element).Value;
    }

    private static bool IsCurrent(UIElement element, long token)
    {
        return _tokens.TryGetValue(element, out var box) && box.Value == token;
    }

    public static async Task TransitionToAsync(ContentControl host, UserControl newPage, int durationMs = 440)
    {
        if (host is null || newPage is null) return;
        // Default 440 gives exit round(140.8)=141 and enter 299. With 200, exit becomes max(80,
        // 64)=80 and enter max(140, 120)=140, so the total can exceed durationMs.
        int exitMs = Math.Max(80, (int)Math.Round(durationMs * 0.32));
        int enterMs = Math.Max(140, durationMs - exitMs);

        // Null or non-element content, such as a plain string, has nothing to animate out, so the
        // exit is skipped.
        if (host.Content is not UIElement current)
        {
            host.Content = newPage;
            await AnimateEntranceAsync(newPage, enterMs);
            return;
        }

        await AnimateExitAsync(current, exitMs);
        host.Content = newPage;
        await AnimateEntranceAsync(newPage, enterMs);
    }

    private static async Task AnimateEntranceAsync(UIElement element, int durationMs)
    {
        // Waits 10 ms once for an element not yet loaded and does not check again.
        if (element is FrameworkElement { IsLoaded: false })
            await Task.Delay(10);

        // Taking the token before starting means any later entrance or exit on this element makes
        // this run stale.
        var token = NextToken(element);

        var slide = new TranslateTransform(0, 0);
        var scale = new ScaleTransform(1, 1);
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(slide);

        var prevTransform = element.RenderTransform;
        var prevOrigin = element.RenderTransformOrigin;
        element.RenderTransform = group;
        // Scale pivots around the horizontal centre, 35% down from the top.
        element.RenderTransformOrigin = new Point(0.5, 0.35);

        // The fade runs for 80% of the duration, and its Completed event is what the wait below
        // listens for.
        var fade       = Motion.Tween(0.0, 1.0, (int)Math.Round(durationMs * 0.8), Motion.SilkEase);
        var slideXAnim = Motion.Tween(16, 0, durationMs, Motion.AppleEase);
        var slideYAnim = Motion.Tween(12, 0, durationMs, Motion.AppleEase);
        var scaleAnimX = Motion.Settle(0.978, 1.0, durationMs, 0.018);
        var scaleAnimY = Motion.Settle(0.978, 1.0, durationMs, 0.018);

        // Keeps the awaiting code from running inline inside the Completed handler.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        fade.Completed += (_, _) => tcs.TrySetResult();

        element.BeginAnimation(UIElement.OpacityProperty, fade);
        slide.BeginAnimation(TranslateTransform.XProperty, slideXAnim);
        slide.BeginAnimation(TranslateTransform.YProperty, slideYAnim);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimX);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimY);

        // The delay bounds the wait in case Completed never fires; whichever finishes first ends
        // it.
        await Task.WhenAny(tcs.Task, Task.Delay(durationMs + Motion.TimeoutFudgeMs));
        // A newer run now owns the transforms and opacity, so this one must not reset them.
        if (!IsCurrent(element, token)) return;

        ClearTransformAnimations(slide, scale);
        Motion.Clear(element, UIElement.OpacityProperty, 1);
        // Puts back whatever transform the page had before this run.
        element.RenderTransform = prevTransform;
        element.RenderTransformOrigin = prevOrigin;
    }

    private static async Task AnimateExitAsync(UIElement element, int durationMs)
    {
        // An unloaded or hidden page is swapped out at once with no exit animation.
        if (element is FrameworkElement fe && (!fe.IsLoaded || !fe.IsVisible))
            return;

        var token = NextToken(element);

        var slide = new TranslateTransform(0, 0);
        var scale = new ScaleTransform(1, 1);
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(slide);

        var prevTransform = element.RenderTransform;
        var prevOrigin = element.RenderTransformOrigin;
        element.RenderTransform = group;
        element.RenderTransformOrigin = new Point(0.5, 0.35);

        var fade       = Motion.Tween(1.0, 0.0, durationMs, Motion.ExitEase);
        var slideXAnim = Motion.Tween(0, -14, durationMs, Motion.ExitEase);
        var slideYAnim = Motion.Tween(0, -8, durationMs, Motion.ExitEase);
        var scaleAnimX = Motion.Tween(1.0, 0.986, durationMs, Motion.ExitEase);
        var scaleAnimY = Motion.Tween(1.0, 0.986, durationMs, Motion.ExitEase);

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        fade.Completed += (_, _) => tcs.TrySetResult();

        element.BeginAnimation(UIElement.OpacityProperty, fade);
        slide.BeginAnimation(TranslateTransform.XProperty, slideXAnim);
        slide.BeginAnimation(TranslateTransform.YProperty, slideYAnim);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimX);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimY);

        await Task.WhenAny(tcs.Task, Task.Delay(durationMs + Motion.TimeoutFudgeMs));
        if (!IsCurrent(element, token)) return;

        ClearTransformAnimations(slide, scale);
        // The old page is left at opacity 0; if it is shown again, the entrance fades it back in
        // from 0.
        Motion.Clear(element, UIElement.OpacityProperty, 0);
        element.RenderTransform = prevTransform;
        element.RenderTransformOrigin = prevOrigin;
    }

    private static void ClearTransformAnimations(TranslateTransform slide, ScaleTransform scale)
    {
        Motion.Clear(slide, TranslateTransform.XProperty);
        Motion.Clear(slide, TranslateTransform.YProperty);
        Motion.Clear(scale, ScaleTransform.ScaleXProperty);
        Motion.Clear(scale, ScaleTransform.ScaleYProperty);
    }

    /// <summary>
    /// Entrance only, for pages shown without replacing host content; null yields an already
    /// completed task.
    /// </summary>
    public static Task PlayEntranceAsync(UIElement element, int durationMs = 420)
    {
        if (element is null) return Task.CompletedTask;
        return AnimateEntranceAsync(element, durationMs);
    }
}
