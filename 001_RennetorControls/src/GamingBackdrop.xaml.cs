/*
 * Draws an animated background behind the client as one of five layers, chosen from a theme config
 * or a forcing override: drifting blurred blobs, a cached triangular line grid, falling gradient
 * streaks, a still image, or a looping video. Loading, a real size change, becoming visible again,
 * or a change to Config or ForceBackground all lead to Rebuild. Rebuild hides and empties every
 * layer, stops any media, builds the chosen layer, then restarts the glow driver. The glow driver
 * either sets GlowLevel once or keeps varying it along a sine wave on a 100 ms timer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Rennetor.Shared.Models;

namespace Rennetor.Controls;

public partial class GamingBackdrop
{
    /// <summary>
    /// Any new Config value triggers a full Rebuild through OnConfigChanged.
    /// </summary>
    public static readonly DependencyProperty ConfigProperty =
        DependencyProperty.Register(nameof(Config), typeof(ClientThemeConfig), typeof(GamingBackdrop),
            new PropertyMetadata(null, OnConfigChanged));

    /// <summary>
    /// A value other than Off wins over cfg.Background in Rebuild; Off means the config decides.
    /// Changing it also rebuilds.
    /// </summary>
    public static readonly DependencyProperty ForceBackgroundProperty =
        DependencyProperty.Register(nameof(ForceBackground), typeof(BackgroundStyle), typeof(GamingBackdrop),
            new PropertyMetadata(BackgroundStyle.Off, OnConfigChanged));

    // 光效浓度，0~1。
    public static readonly DependencyProperty GlowLevelProperty =
        DependencyProperty.Register(nameof(GlowLevel), typeof(double), typeof(GamingBackdrop),
            new PropertyMetadata(0.5));

    public ClientThemeConfig? Config
    {
        get => (ClientThemeConfig?)GetValue(ConfigProperty);
        set => SetValue(ConfigProperty, value);
    }

    public BackgroundStyle ForceBackground
    {
        get => (BackgroundStyle)GetValue(ForceBackgroundProperty);
        set => SetValue(ForceBackgroundProperty, value);
    }

    public double GlowLevel
    {
        get => (double)GetValue(GlowLevelProperty);
        set => SetValue(GlowLevelProperty, value);
    }

    /// <summary>
    /// RenderCapability.Tier keeps the tier in its high 16 bits, so the shift yields the tier
    /// number; any nonzero tier counts as hardware accelerated, and only then is pulsing allowed.
    /// </summary>
    private static readonly bool s_hardwareAccelerated = (RenderCapability.Tier >> 16) > 0;

    private readonly Random _rng = new();
    /// <summary>
    /// Mesh bitmaps persist across rebuilds and resizes; BuildMesh renders them again only when
    /// either is null or the accent color differs from _meshCacheAccent.
    /// </summary>
    private BitmapSource? _meshGlowBmp, _meshSharpBmp;
    private string _meshCacheAccent = "";

    /// <summary>
    /// With 100 ms ticks the pulsing glow updates about ten times a second instead of once per
    /// rendered frame.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _glowTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    /// <summary>
    /// StartGlowDriver writes these four fields before starting the timer, and GlowTick reads them
    /// on every tick.
    /// </summary>
    private DateTime _glowStart;
    private double _glowLo, _glowHi;
    private double _glowPeriodSec;

    public GamingBackdrop()
    {
        InitializeComponent();
        _glowTimer.Tick += GlowTick;

        // 视频播完后回到开头，循环播放。
        VideoElement.MediaEnded += (_, _) =>
        {
            // Position goes back to zero before Play so each loop starts from the first frame.
            VideoElement.Position = TimeSpan.Zero;
            VideoElement.Play();
        };
        // 文件消失/解码不了时整层隐藏。
        VideoElement.MediaFailed += (_, _) =>
        {
            VideoLayer.Visibility = Visibility.Collapsed;
        };

        Loaded += (_, _) => Rebuild();
        SizeChanged += (_, e) =>
        {
            // Layout raises SizeChanged before Loaded, and the Loaded handler already rebuilds, so
            // the early pass is skipped; an unchanged size is skipped so running animations are
            // not torn down.
            if (!IsLoaded || (e.PreviousSize.Width == e.NewSize.Width && e.PreviousSize.Height == e.NewSize.Height)) return;
            Rebuild();
        };
        // 看不见时停掉光效循环，重新可见时重建。
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                if (!IsLoaded) return;
                // Queued at Render priority rather than run inline, so the rebuild happens on a
                // later dispatcher pass.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(Rebuild));
            }
            else _glowTimer.Stop();
        };
        // Stopping the timer keeps ticks from writing GlowLevel while the control is out of the
        // tree; the layers themselves are left as they are.
        Unloaded += (_, _) => _glowTimer.Stop();
    }

    private static void OnConfigChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GamingBackdrop)d).Rebuild();

    /// <summary>
    /// Uniform value in [min, max); for example Rand(2.6, 5.8) gives a streak duration between 2.6
    /// and 5.8 seconds.
    /// </summary>
    private double Rand(double min, double max) => min + _rng.NextDouble() * (max - min);

    /// <summary>
    /// Caps the timeline's frame rate, 15 by default, and returns the same timeline so callers can
    /// assign it in one line.
    /// </summary>
    private static T Fps<T>(T t, int fps = 15) where T : Timeline
    {
        Timeline.SetDesiredFrameRate(t, fps);
        return t;
    }

    /// <summary>
    /// A malformed color string gives white instead of an exception, so a bad theme value still
    /// renders something.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.White; }
    }

    private static SolidColorBrush HexBrush(string hex) => new(ParseColor(hex));

    private void Rebuild()
    {
        // Before layout there is nothing to size against; Loaded and SizeChanged call Rebuild
        // again once a size exists.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Every layer is reset so that only the newly chosen style ends up visible.
        foreach (var layer in new UIElement[] { AuroraLayer, MeshLayer, RainLayer, ImageLayer, VideoLayer })
        {
            layer.Visibility = Visibility.Collapsed;
            layer.BeginAnimation(OpacityProperty, null);   // 清掉上一种背景可能还挂着的不透明度动画
            // The image and video layers hold fixed elements from the markup, so only the
            // generated shape layers lose their children.
            if (layer != VideoLayer && layer != ImageLayer) (layer as Panel)?.Children.Clear();
        }
        ImageElement.Source = null;
        // Playback is stopped before the source is cleared; a failure while stopping is ignored so
        // the rebuild can continue.
        if (VideoElement.Source is not null)
        {
            try { VideoElement.Stop(); } catch { }
            VideoElement.Source = null;
        }

        // A null Config falls back to a default-constructed theme.
        var cfg = Config ?? new ClientThemeConfig();
        var style = ForceBackground != BackgroundStyle.Off ? ForceBackground : cfg.Background;
        switch (style)
        {
            case BackgroundStyle.Aurora: BuildAurora(cfg); break;
            case BackgroundStyle.Mesh: BuildMesh(cfg); break;
            case BackgroundStyle.Rain: BuildRain(cfg); break;
            case BackgroundStyle.Image: BuildImage(cfg); break;
            case BackgroundStyle.Video: BuildVideo(cfg); break;
            case BackgroundStyle.Off:
            default: break;
        }
        // Runs for every style, Off included, so GlowLevel is always set again after a rebuild.
        StartGlowDriver(cfg, style);
    }

    // ---------- 光效强度呼吸 ----------

    private void StartGlowDriver(ClientThemeConfig cfg, BackgroundStyle effectiveStyle)
    {
        _glowTimer.Stop();
        // Any animation left on GlowLevel is removed here; an active animation would override the
        // local values that the code below sets.
        BeginAnimation(GlowLevelProperty, null);   // 先把上一轮可能还挂着的动画切断
        // Glow is a percentage; 60 becomes 0.6, and anything outside 0..100 is clamped.
        var s = Math.Clamp(cfg.Glow / 100.0, 0, 1);

        if (cfg.PulseGlow && effectiveStyle != BackgroundStyle.Mesh && s_hardwareAccelerated)
        {
            // Worked case: s = 0.6 gives a low of 0.14 and a high of 0.82; at Speed 1 the period
            // is 2.4 s and at Speed 2 it is 1.2 s. The 0.01 floor keeps a zero Speed from dividing
            // by zero.
            _glowLo = Math.Max(0.04, s - 0.46);
            _glowHi = Math.Min(1, s + 0.22);
            _glowPeriodSec = 2.4 / Math.Max(0.01, cfg.Speed);
            _glowStart = DateTime.UtcNow;
            // The first value is set at once instead of after the first 100 ms interval.
            GlowTick(null, EventArgs.Empty);
            _glowTimer.Start();
            return;
        }

        GlowLevel = s;
    }

    private void GlowTick(object? sender, EventArgs e)
    {
        var t = (DateTime.UtcNow - _glowStart).TotalSeconds;
        var mid = (_glowLo + _glowHi) / 2.0;
        var amp = (_glowHi - _glowLo) / 2.0;
        // At t = 0 the level equals mid; with the range 0.14 to 0.82 it swings between those
        // bounds over one period.
        GlowLevel = mid + amp * Math.Sin(t * 2.0 * Math.PI / _glowPeriodSec);
    }

    private void BuildAurora(ClientThemeConfig cfg)
    {
        AuroraLayer.Visibility = Visibility.Visible;
        AuroraLayer.Children.Clear();
        var w = ActualWidth;
        var h = ActualHeight;
        // Blob sizes scale with the larger side so the blobs cover wide and tall windows alike.
        var diameter = Math.Max(w, h);

        // Per blob: color, size as a fraction of diameter, center as a fraction of width and
        // height, seconds per sweep at Speed 1, and drift as a fraction of width and height.
        var blobs = new (string Color, double Scale, double X, double Y, double Dur, double DX, double DY)[]
        {
            (cfg.AccentColor,  0.55, 0.10, 0.05, 16, 0.12,  0.08),
            (cfg.AccentColor2, 0.50, 0.55, 0.15, 20, -0.10, 0.10),
            (cfg.AccentColor,  0.60, 0.30, 0.45, 24, 0.08,  -0.10),
        };
        foreach (var blob in blobs)
        {
            var size = diameter * blob.Scale;
            var el = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new RadialGradientBrush(ParseColor(blob.Color), Colors.Transparent),
                Effect = new BlurEffect { Radius = 60 },
                Opacity = 0.55,
            };
            // Centers the blob on its fractional point; with w = 1000 and h = 600 the first blob
            // is 550 wide and its left edge is at 100 - 275 = -175.
            Canvas.SetLeft(el, w * blob.X - size / 2);
            Canvas.SetTop(el, h * blob.Y - size / 2);
            var translate = new TranslateTransform();
            el.RenderTransform = translate;
            AuroraLayer.Children.Add(el);

            // Higher Speed shortens the sweep; the first blob takes 16 s at Speed 1 and 8 s at
            // Speed 2.
            var dur = TimeSpan.FromSeconds(blob.Dur / Math.Max(0.01, cfg.Speed));
            var sine = new SineEase { EasingMode = EasingMode.EaseInOut };
            // AutoReverse with Forever makes each blob drift out and back without end.
            var animX = new DoubleAnimation(0, w * blob.DX, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = sine };
            var animY = new DoubleAnimation(0, h * blob.DY, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = (SineEase)sine.Clone() };
            animX = Fps(animX);
            animY = Fps(animY);
            translate.BeginAnimation(TranslateTransform.XProperty, animX);
            translate.BeginAnimation(TranslateTransform.YProperty, animY);
        }
    }

    // ---------- 网格 ----------
    private void BuildMesh(ClientThemeConfig cfg)
    {
        MeshLayer.Visibility = Visibility.Visible;
        MeshLayer.Children.Clear();
        var w = ActualWidth;
        var h = ActualHeight;

        // 按主屏尺寸各渲染一张模糊位图和一张清晰位图，强调色不变时复用。
        if (_meshGlowBmp is null || _meshSharpBmp is null || _meshCacheAccent != cfg.AccentColor)
        {
            // The grid is rendered at the primary screen size rather than the control size and
            // then stretched, which is why resizing can reuse it.
            var sw = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
            var sh = (int)System.Windows.SystemParameters.PrimaryScreenHeight;
            // The screen diagonal is used as line length and offset range so rotated lines reach
            // every corner; for 1920x1080 it is about 2203.
            var span = Math.Sqrt(sw * sw + (double)sh * sh);
            var stroke = new SolidColorBrush(ParseColor(cfg.AccentColor));
            var cell = new Canvas { Width = sw, Height = sh };
            // Three line sets 60 degrees apart, spaced 60 px, form a triangular grid; each line
            // rotates about its own origin, which is placed at the screen center.
            foreach (var angle in new[] { 0.0, 60.0, 120.0 })
            {
                for (var off = -span; off < span; off += 60)
                {
                    var outer = new Line
                    {
                        X1 = off, Y1 = -span, X2 = off, Y2 = span,
                        Stroke = stroke, StrokeThickness = 1.5, Opacity = 0.9,
                        RenderTransform = new RotateTransform(angle),
                    };
                    Canvas.SetLeft(outer, sw / 2.0);
                    Canvas.SetTop(outer, sh / 2.0);
                    cell.Children.Add(outer);
                }
            }
            // The canvas is not in the visual tree, so it needs Measure and Arrange before it can
            // be rendered to a bitmap.
            cell.Measure(new Size(sw, sh));
            cell.Arrange(new Rect(0, 0, sw, sh));
            // The same canvas is rendered twice, first with blur and then with the blur removed,
            // giving a halo bitmap and a crisp bitmap; Freeze makes both unmodifiable.
            cell.Effect = new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
            var glow = new RenderTargetBitmap(sw, sh, 96, 96, PixelFormats.Pbgra32);
            glow.Render(cell);
            glow.Freeze();
            cell.Effect = null;
            var sharp = new RenderTargetBitmap(sw, sh, 96, 96, PixelFormats.Pbgra32);
            sharp.Render(cell);
            sharp.Freeze();
            _meshGlowBmp = glow;
            _meshSharpBmp = sharp;
            _meshCacheAccent = cfg.AccentColor;
        }
        // The blurred copy goes underneath and the sharp copy on top; both are stretched to the
        // control's current size.
        var meshGlow = new Image
        {
            Source = _meshGlowBmp,
            Width = w, Height = h,
            Stretch = Stretch.Fill,
            Opacity = 0.7,
        };
        var meshSharp = new Image
        {
            Source = _meshSharpBmp,
            Width = w, Height = h,
            Stretch = Stretch.Fill,
        };
        MeshLayer.Children.Add(meshGlow);
        MeshLayer.Children.Add(meshSharp);

        MeshLayer.Opacity = 0.28;
    }

    // ---------- 数字雨 ----------
    private void BuildRain(ClientThemeConfig cfg)
    {
        RainLayer.Visibility = Visibility.Visible;
        RainLayer.Children.Clear();
        var w = ActualWidth;
        var h = ActualHeight;
        var color = ParseColor(cfg.AccentColor2);

        for (var i = 0; i < 28; i++)
        {
            var segmentHeight = h * Rand(0.12, 0.28);
            var rect = new Rectangle
            {
                Width = 2,
                Height = segmentHeight,
                Fill = new LinearGradientBrush(Colors.Transparent, color, 90),
            };
            // Streaks start anywhere from just above the top to 90% down, and every repeat starts
            // again from that same Y.
            var startY = h * Rand(-0.05, 0.9);
            Canvas.SetLeft(rect, Rand(0, w));
            Canvas.SetTop(rect, startY);
            RainLayer.Children.Add(rect);

            // Each streak falls until it is entirely below the bottom edge, at h + segmentHeight;
            // the random BeginTime of up to 3.5 s staggers their starts.
            var animation = new DoubleAnimation
            {
                From = startY,
                To = h + segmentHeight,
                Duration = TimeSpan.FromSeconds(Rand(2.6, 5.8) / Math.Max(0.01, cfg.Speed)),
                BeginTime = TimeSpan.FromSeconds(Rand(0, 3.5)),
                RepeatBehavior = RepeatBehavior.Forever,
            };
            rect.BeginAnimation(Canvas.TopProperty, animation);
        }
    }

    private void BuildImage(ClientThemeConfig cfg)
    {
        try
        {
            // A blank or missing path hides the layer; any exception while loading hides it as
            // well.
            if (!string.IsNullOrWhiteSpace(cfg.ImagePath) && File.Exists(cfg.ImagePath))
            {
                ImageLayer.Visibility = Visibility.Visible;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(cfg.ImagePath, UriKind.Absolute);
                // OnLoad decodes the whole file during EndInit, so the bitmap does not need the
                // file again after loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                ImageElement.Source = bitmap;
            }
            else
            {
                ImageLayer.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            ImageLayer.Visibility = Visibility.Collapsed;
        }
    }

    // ---------- 动态背景（视频） ----------
    private void BuildVideo(ClientThemeConfig cfg)
    {
        // VideoDim is a percentage for the scrim, so 40 gives 0.4 opacity; it is set even when the
        // video cannot be loaded.
        VideoScrim.Opacity = Math.Clamp(cfg.VideoDim / 100.0, 0, 1);
        try
        {
            if (!string.IsNullOrWhiteSpace(cfg.VideoPath) && File.Exists(cfg.VideoPath))
            {
                VideoLayer.Visibility = Visibility.Visible;
                // The path must be absolute; a relative path makes the Uri constructor throw, and
                // the catch then hides the layer.
                VideoElement.Source = new Uri(cfg.VideoPath, UriKind.Absolute);
                VideoElement.Play();
            }
            else
            {
                VideoLayer.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            VideoLayer.Visibility = Visibility.Collapsed;
        }
    }
}
