/*
 * Shows a background taken from the app settings as a still image, an animated GIF stepped frame
 * by frame, or a looping video, and falls back to a faint gradient tint whenever loading fails.
 * OnLoaded resolves the path once, LoadMedia picks a loader by file extension, and ApplyAnimation
 * then applies fit, opacity and, for filling images, a repeating storyboard. The loaders share the
 * _isVideoMode and _isGifMode flags, which later ticks and ApplyAnimation read to decide what to
 * do. Two DispatcherTimers run on the UI thread: a watchdog that restarts stalled video and a GIF
 * timer that advances frames using per-frame delays.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SyvoTix.App.Services;

namespace SyvoTix.App.Controls
{
    public partial class DynamicBackground : UserControl
    {
        /// <summary>
        /// Storyboard currently driving BgImage; it is begun as controllable against this control
        /// so ApplyAnimation and StopAnimation can stop it with Stop(this).
        /// </summary>
        private Storyboard? _currentStoryboard;
        private bool _isVideoMode;
        private bool _isGifMode;
        private DispatcherTimer? _gifTimer;
        private int _gifIndex;
        /// <summary>
        /// Together with _mediaReady this lets LoadMedia skip a reload of the same path, compared
        /// case-insensitively, once that path has finished loading.
        /// </summary>
        private string? _currentMediaPath;
        /// <summary>
        /// Images and GIFs set this as soon as they decode; video only sets it in
        /// BgVideo_MediaOpened, so a video path that never opened can be loaded again.
        /// </summary>
        private bool _mediaReady;
        /// <summary>
        /// Failures since the last successful open; MediaFailed retries only while this is 0, and
        /// MediaOpened resets it.
        /// </summary>
        private int _videoRetry;
        /// <summary>
        /// Target video opacity, reapplied on open, on retry and when the watchdog finds the
        /// element faded to zero.
        /// </summary>
        private double _videoOpacity = 1.0;
        /// <summary>
        /// Loaded can fire more than once for the same control, and this flag keeps settings from
        /// being reapplied each time.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Frames and delays are parallel lists: the delay at index i belongs to the frame at index
        /// i.
        /// </summary>
        private readonly System.Collections.Generic.List<BitmapSource> _gifFrames = new();
        private readonly System.Collections.Generic.List<int> _gifDelaysMs = new();
        private readonly DispatcherTimer _videoWatchdog;
        /// <summary>
        /// MinValue never equals a real playback position, so the first watchdog tick after a reset
        /// always records a baseline instead of counting a stall.
        /// </summary>
        private TimeSpan _lastVideoPosition = TimeSpan.MinValue;
        private int _stalledTicks;

        public DynamicBackground()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            // We poll the playback position; once it stops advancing for ~2s we
            // force Play() again so the background never sits on a still frame.
            _videoWatchdog = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _videoWatchdog.Tick += VideoWatchdog_Tick;

            // The 100 ms interval is only a placeholder; LoadAnimatedGif replaces it with the
            // first frame's delay before starting.
            _gifTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _gifTimer.Tick += GifTimer_Tick;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized)
                return;
            _initialized = true;

            var settings = AppSettings.Current;
            var path = settings.ResolveBackgroundPath();
            // With no usable file, nothing is loaded and no animation is applied.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;

            Visibility = Visibility.Visible;
            LoadMedia(path);
            // Runs after LoadMedia because it branches on the mode flags and on BgImage.Source,
            // which the loaders set synchronously.
            ApplyAnimation(settings.BackgroundAnimation, settings.BackgroundOpacity);
        }

        private static bool IsVideoFile(string path)
        {
            // GetExtension keeps the leading dot, and lowercasing lets ".MP4" match ".mp4".
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".mp4" or ".webm" or ".avi" or ".mkv" or ".mov" or ".wmv";
        }

        private static bool IsGifFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".gif";
        }

        public void LoadMedia(string path)
        {
            // A blank path clears to the gradient without touching _currentMediaPath.
            if (string.IsNullOrWhiteSpace(path))
            {
                ApplyDefaultGradient();
                return;
            }

            if (_mediaReady && string.Equals(_currentMediaPath, path, StringComparison.OrdinalIgnoreCase))
                return;

            _currentMediaPath = path;
            _mediaReady = false;

            try
            {
                // Any extension that is neither video nor GIF goes to the image decoder, whose
                // failure ends in the gradient.
                if (IsVideoFile(path))
                    LoadVideo(path);
                else if (IsGifFile(path))
                    LoadAnimatedGif(path);
                else
                    LoadImage(path);
            }
            catch
            {
                ApplyDefaultGradient();
            }
        }

        public void LoadVideo(string path)
        {
            try
            {
                _isVideoMode = true;
                _isGifMode = false;
                StopGif();
                // The image is hidden only by opacity; its Source stays set.
                BgImage.Opacity = 0;

                // Read the saved background opacity.
                _videoOpacity = AppSettings.Current.BackgroundOpacity;

                // Stall state is cleared so a position from the previous video cannot count as
                // progress or as a stall.
                _stalledTicks = 0;
                _lastVideoPosition = TimeSpan.MinValue;

                // Assigning Source opens the media asynchronously; BgVideo_MediaOpened or
                // BgVideo_MediaFailed follows later.
                BgVideo.Source = new Uri(path, UriKind.Absolute);
                BgVideo.Position = TimeSpan.Zero;
                BgVideo.Opacity = _videoOpacity;
                BgVideo.Play();
                // The watchdog starts before MediaOpened, so it also covers a video that opens but
                // never advances.
                StartVideoWatchdog();
            }
            catch
            {
                ApplyDefaultGradient();
            }
        }

        private void StartVideoWatchdog()
        {
            // Restarting an already running timer is avoided, but the stall baseline is always
            // reset.
            _lastVideoPosition = TimeSpan.MinValue;
            _stalledTicks = 0;
            if (!_videoWatchdog.IsEnabled)
                _videoWatchdog.Start();
        }

        private void StopVideoWatchdog()
        {
            if (_videoWatchdog.IsEnabled)
                _videoWatchdog.Stop();
            _lastVideoPosition = TimeSpan.MinValue;
            _stalledTicks = 0;
        }

        private void VideoWatchdog_Tick(object? sender, EventArgs e)
        {
            // Leaving video mode or clearing the source stops the watchdog on its own next tick.
            if (!_isVideoMode || BgVideo.Source == null)
            {
                StopVideoWatchdog();
                return;
            }

            var position = BgVideo.Position;
            // Trace: position reads 3.0 s, then 3.0 s again (stalled 1, wait), then 3.0 s again
            // (stalled 2), so Play is forced about two seconds after the last observed change.
            if (position != _lastVideoPosition)
            {
                _lastVideoPosition = position;
                _stalledTicks = 0;
                return;
            }

            // Position has not advanced; count stalled seconds.
            if (++_stalledTicks < 2)
                return;

            // The counter restarts so a video that stays stuck gets Play again every two ticks.
            _stalledTicks = 0;
            try
            {
                // Recover from a paused/black element by re-opacifying and
                // forcing Play() again.
                if (BgVideo.Opacity <= 0.001)
                    BgVideo.Opacity = _videoOpacity;
                // Exceptions from the element are swallowed so the timer keeps running.
                BgVideo.Play();
            }
            catch
            {
            }
        }

        public void LoadImage(string path)
        {
            try
            {
                _isVideoMode = false;
                _isGifMode = false;
                StopGif();
                StopVideoWatchdog();
                // The video element is stopped and hidden so it cannot show through or keep
                // playing behind the still image.
                BgVideo.Stop();
                BgVideo.Opacity = 0;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                BgImage.Source = bitmap;
                _mediaReady = true;
            }
            catch
            {
                ApplyDefaultGradient();
            }
        }

        public void LoadAnimatedGif(string path)
        {
            try
            {
                _isVideoMode = false;
                StopVideoWatchdog();
                BgVideo.Stop();
                BgVideo.Opacity = 0;
                StopGif();
                // Both lists are cleared together so their indices stay aligned.
                _gifFrames.Clear();
                _gifDelaysMs.Clear();

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad decodes the frames before the using block disposes the stream.
                    var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    foreach (var frame in decoder.Frames)
                    {
                        // Each frame is copied and frozen so it can be shown after the decoder and
                        // stream are gone.
                        var copy = BitmapFrame.Create(frame);
                        copy.Freeze();
                        _gifFrames.Add(copy);
                        _gifDelaysMs.Add(ReadGifDelayMs(frame));
                    }
                }

                // A GIF with zero or one frame is shown as a plain image, and LoadImage resets the
                // mode flags.
                if (_gifFrames.Count <= 1)
                {
                    LoadImage(path);
                    return;
                }

                _isGifMode = true;
                _gifIndex = 0;
                BgImage.Source = _gifFrames[0];
                _mediaReady = true;

                // Each tick then sets the interval for the frame it just displayed.
                _gifTimer!.Interval = TimeSpan.FromMilliseconds(_gifDelaysMs[0]);
                _gifTimer.Start();
            }
            catch
            {
                ApplyDefaultGradient();
            }
        }

        /// <summary>
        /// The GIF graphic control Delay is in hundredths of a second, so 5 becomes 50 ms; a zero,
        /// missing or unrecognised value, or a metadata error, yields 100 ms.
        /// </summary>
        private static int ReadGifDelayMs(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata metadata)
                {
                    var delayObj = metadata.GetQuery("/grctlext/Delay");
                    var delayTen = delayObj switch
                    {
                        ushort u => u,
                        int i => i,
                        short s => s,
                        byte b => b,
                        _ => 0
                    };
                    if (delayTen > 0)
                        return delayTen * 10;
                }
            }
            catch
            {
            }
            return 100;
        }

        private void GifTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isGifMode || _gifFrames.Count == 0)
            {
                StopGif();
                return;
            }
            // The index wraps: with 4 frames, index 3 advances to 0.
            _gifIndex = (_gifIndex + 1) % _gifFrames.Count;
            BgImage.Source = _gifFrames[_gifIndex];
            var delay = _gifDelaysMs[_gifIndex];
            // Delays from ReadGifDelayMs are always positive, and this guard keeps a zero out of
            // the interval anyway.
            _gifTimer!.Interval = TimeSpan.FromMilliseconds(delay > 0 ? delay : 100);
        }

        /// <summary>
        /// Only the timer and index are reset; the decoded frames stay in memory until the next GIF
        /// load clears them.
        /// </summary>
        private void StopGif()
        {
            _gifTimer?.Stop();
            _gifIndex = 0;
        }

        /// <summary>
        /// A successful open clears the retry count, so a later failure gets one fresh retry.
        /// </summary>
        private void BgVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            _mediaReady = true;
            _videoRetry = 0;
            BgVideo.Opacity = _videoOpacity;
            BgVideo.Play();
            StartVideoWatchdog();
        }

        /// <summary>
        /// MediaEnded rewinds to zero and plays again, and the watchdog baseline is reset so the
        /// jump back is not read as a stall.
        /// </summary>
        private void BgVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Loop the video.
            try
            {
                BgVideo.Position = TimeSpan.Zero;
                BgVideo.Play();
            }
            catch
            {
            }
            StartVideoWatchdog();
        }

        private void BgVideo_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
        {
            _mediaReady = false;
            BgVideo.Opacity = 0;
            StopVideoWatchdog();

            var path = _currentMediaPath;
            // Trace: the first failure sees 0 < 1 and retries, leaving the counter at 1; a second
            // failure before any MediaOpened sees 1 < 1 as false and falls to the gradient.
            if (_videoRetry++ < 1 && !string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Reset the media element and retry once before falling back.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        BgVideo.Source = null;
                        BgVideo.Source = new Uri(path, UriKind.Absolute);
                        BgVideo.Position = TimeSpan.Zero;
                        BgVideo.Opacity = _videoOpacity;
                        BgVideo.Play();
                        StartVideoWatchdog();
                    }
                    catch
                    {
                        ApplyDefaultGradient();
                    }
                }), DispatcherPriority.Background);
                return;
            }

            ApplyDefaultGradient();
        }

        public void ApplyAnimation(string animationType, double opacity)
        {
            // Any previous storyboard is stopped first so two storyboards never drive the same
            // transforms.
            _currentStoryboard?.Stop(this);
            _currentStoryboard = null;
            // Fit is read from settings here, so a changed BackgroundFit takes effect on the next
            // ApplyAnimation call.
            ApplyFitStretch();

            var uniformToFill = BgImage.Stretch == Stretch.UniformToFill;

            // Video gets opacity and playback only; no storyboard is applied in video mode.
            if (_isVideoMode)
            {
                // Persist the target opacity and make sure playback is running.
                _videoOpacity = opacity;
                BgVideo.Opacity = opacity;
                BgImage.Opacity = 0;
                if (BgVideo.Source != null)
                {
                    try { BgVideo.Play(); } catch { }
                    StartVideoWatchdog();
                }
                return;
            }

            BgImage.Opacity = opacity;
            // Transforms return to identity so a stopped animation does not leave the image scaled
            // or shifted.
            BgScale.ScaleX = 1;
            BgScale.ScaleY = 1;
            BgTranslate.X = 0;
            BgTranslate.Y = 0;

            if (BgImage.Source == null)
            {
                TintLayer.Background = Brushes.Transparent;
                return;
            }

            // Motion is only applied when the image fills the whole frame.
            if (!uniformToFill)
            {
                // Clears the tint for Uniform and Fill, so a gradient left by an earlier failure
                // is removed here.
                TintLayer.Background = Brushes.Transparent;
                return;
            }

            // Any other value, including null, gets the Ken Burns motion.
            switch (animationType)
            {
                case "Zoom": ApplyZoomAnimation(); break;
                case "Pan": ApplyPanAnimation(); break;
                default: ApplyKenBurnsAnimation(); break;
            }
        }

        private void ApplyFitStretch()
        {
            var stretch = ParseStretch(AppSettings.Current.BackgroundFit);
            BgVideo.Stretch = stretch;
            BgImage.Stretch = stretch;
        }

        /// <summary>
        /// Null or an unknown string gives UniformToFill, the only fit that allows motion;
        /// "Stretch" maps to Fill.
        /// </summary>
        private static Stretch ParseStretch(string? fit) => fit switch
        {
            "Uniform" => Stretch.Uniform,
            "Stretch" => Stretch.Fill,
            _ => Stretch.UniformToFill
        };

        /// <summary>
        /// Changes opacity only; storyboards, fit and playback are left alone.
        /// </summary>
        public void SetOpacity(double opacity)
        {
            if (_isVideoMode)
            {
                _videoOpacity = opacity;
                BgVideo.Opacity = opacity;
            }
            else
            {
                BgImage.Opacity = opacity;
            }
        }

        /// <summary>
        /// Scales to 1.15 and shifts by (30, 15) over 20 s, then reverses, so one full cycle takes
        /// 40 s.
        /// </summary>
        private void ApplyKenBurnsAnimation()
        {
            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };

            var scaleXAnim = new DoubleAnimation(1.0, 1.15, TimeSpan.FromSeconds(20))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(scaleXAnim, BgImage);
            // This path resolves only if BgImage.RenderTransform is a TransformGroup whose first
            // child is a ScaleTransform and whose second is a TranslateTransform.
            Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scaleXAnim);

            var scaleYAnim = new DoubleAnimation(1.0, 1.15, TimeSpan.FromSeconds(20))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(scaleYAnim, BgImage);
            Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(scaleYAnim);

            var transXAnim = new DoubleAnimation(0, 30, TimeSpan.FromSeconds(20))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(transXAnim, BgImage);
            Storyboard.SetTargetProperty(transXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));
            storyboard.Children.Add(transXAnim);

            var transYAnim = new DoubleAnimation(0, 15, TimeSpan.FromSeconds(20))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(transYAnim, BgImage);
            Storyboard.SetTargetProperty(transYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));
            storyboard.Children.Add(transYAnim);

            _currentStoryboard = storyboard;
            // Begin with isControllable true is what allows the Stop(this) calls to halt it.
            storyboard.Begin(this, true);
        }

        /// <summary>
        /// Zoom only, 1.0 to 1.2 over 15 s and back, a 30 s cycle with no translation.
        /// </summary>
        private void ApplyZoomAnimation()
        {
            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };

            var scaleXAnim = new DoubleAnimation(1.0, 1.2, TimeSpan.FromSeconds(15))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(scaleXAnim, BgImage);
            Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scaleXAnim);

            var scaleYAnim = new DoubleAnimation(1.0, 1.2, TimeSpan.FromSeconds(15))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(scaleYAnim, BgImage);
            Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(scaleYAnim);

            _currentStoryboard = storyboard;
            storyboard.Begin(this, true);
        }

        /// <summary>
        /// Pans between (-20, -10) and (20, 10) over 25 s each way; the From values take effect at
        /// once when the storyboard begins.
        /// </summary>
        private void ApplyPanAnimation()
        {
            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };

            var transXAnim = new DoubleAnimation(-20, 20, TimeSpan.FromSeconds(25))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(transXAnim, BgImage);
            Storyboard.SetTargetProperty(transXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));
            storyboard.Children.Add(transXAnim);

            var transYAnim = new DoubleAnimation(-10, 10, TimeSpan.FromSeconds(25))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(transYAnim, BgImage);
            Storyboard.SetTargetProperty(transYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));
            storyboard.Children.Add(transYAnim);

            _currentStoryboard = storyboard;
            storyboard.Begin(this, true);
        }

        /// <summary>
        /// Clears the image and GIF state and paints TintLayer with a diagonal three-stop gradient
        /// at 0.08 opacity.
        /// </summary>
        private void ApplyDefaultGradient()
        {
            StopVideoWatchdog();
            _isGifMode = false;
            StopGif();
            BgImage.Source = null;
            var gradient = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                Opacity = 0.08
            };
            gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#2D7AF0")!, 0));
            gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#7B61FF")!, 0.5));
            gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#2D7AF0")!, 1));
            TintLayer.Background = gradient;
        }

        /// <summary>
        /// Halts every moving part (storyboard, watchdog, GIF timer, video) but leaves the current
        /// image or frame and the opacities as they were.
        /// </summary>
        public void StopAnimation()
        {
            _currentStoryboard?.Stop(this);
            _currentStoryboard = null;
            StopVideoWatchdog();
            _isGifMode = false;
            StopGif();
            BgVideo.Stop();
        }
    }
}
