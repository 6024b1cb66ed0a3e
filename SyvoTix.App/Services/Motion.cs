/*
 * Builds WPF key-frame animations for double values and plays them as awaitable tasks. Tween and
 * Settle create the timelines. PlayAsync starts a timeline on a target and waits until it
 * completes or a timeout passes. Clear then removes the animation so that a plain value can be
 * set.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace SyvoTix.App.Services;

public static class Motion
{
    public static readonly KeySpline AppleEase = new(0.32, 0.72, 0.0, 1.0);
    public static readonly KeySpline SilkEase = new(0.16, 1.0, 0.30, 1.0);
    public static readonly KeySpline ExitEase = new(0.40, 0.0, 0.60, 1.0);
    public static readonly KeySpline SettleEase = new(0.20, 0.90, 0.30, 1.00);

    public static DoubleAnimationUsingKeyFrames Tween(double from, double to, int ms, KeySpline spline)
    {
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), spline));
        return anim;
    }

    /// <summary>
    /// Overshoot is a fraction of the distance travelled. For example, going from 0 to 100 with
    /// 0.02 reaches 102 at 72% of ms, then eases back to 100 at ms. When to is less than from, the
    /// peak lands below to instead.
    /// </summary>
    public static DoubleAnimationUsingKeyFrames Settle(double from, double to, int ms, double overshoot = 0.02)
    {
        var delta = to - from;
        var peak = to + delta * overshoot;

        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(peak, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.72)), AppleEase));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), SettleEase));
        return anim;
    }

    /// <summary>
    /// Finishes when Completed fires or after fallbackMs plus TimeoutFudgeMs, whichever comes
    /// first, so a timeline that never completes cannot stall the caller. The timeout does not stop
    /// the animation. Continuations run asynchronously rather than inline inside the Completed
    /// handler.
    /// </summary>
    public static async Task PlayAsync(IAnimatable target, DependencyProperty property, AnimationTimeline anim, int fallbackMs)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        anim.Completed += (_, _) => tcs.TrySetResult();
        target.BeginAnimation(property, anim);
        await Task.WhenAny(tcs.Task, Task.Delay(fallbackMs + TimeoutFudgeMs));
    }

    /// <summary>
    /// Passing null removes the animation, so the property shows its base value again. finalValue
    /// overwrites that base value when the target is a DependencyObject. Any exception is
    /// swallowed.
    /// </summary>
    public static void Clear(IAnimatable target, DependencyProperty property, double? finalValue = null)
    {
        try
        {
            target.BeginAnimation(property, null);
            if (finalValue is { } v && target is DependencyObject dep)
            {
                dep.SetValue(property, v);
            }
        }
        catch
        {
        }
    }

    public const int TimeoutFudgeMs = 800;
}
