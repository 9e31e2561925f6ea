using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FennoRa;

/// <summary>The "Photos" display: a full-screen loop of the slides from <c>Slideshow.Showing</c>, with a
/// QR code per photo so guests walk off with them. Only one can run at a time (a named mutex); it never
/// takes focus, and it hides whenever its display is gone or is the booth's own screen.</summary>
internal sealed class SlideshowWindow : Window
{
    public static SlideshowWindow? Current { get; private set; }

    /// <summary>Opens it, or comes back if one's already up. Returns null when another copy of FennoRa
    /// already owns the display.</summary>
    public static SlideshowWindow? Open(Func<Settings> settings, bool preview = false, bool takeOver = false)
    {
        if (Current != null) return Current;
        // initiallyOwned: true, so the creating thread holds it for the window's life. The Closed
        // handler releases it on that same UI thread.
        var mutex = new Mutex(true, @"Local\FennoRa.Slideshow", out var created);
        // Another process holds the name, so this one gives up rather than opening a second
        // full-screen window; takeOver first gives that copy a few seconds to let go.
        try { created = created || takeOver && mutex.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { created = true; }   // the copy that held it died: it is ours now
        if (!created) { mutex.Dispose(); return null; }
        var window = new SlideshowWindow(settings, preview, mutex);
        Current = window;
        // A preview is a plain window shown at once. The real one is shown only by Place, and only
        // when its display is present.
        if (preview) window.Show(); else window.Place();
        window.Advance();
        Program.Log("slideshow: started" + (preview ? " (preview window)" : ""));
        return window;
    }

    /// <summary>The monitor the slideshow should be on right now, or null when there shouldn't be one the
    /// moment we look: nothing chosen, the chosen screen isn't connected, or it *is* the booth's.</summary>
    public static Displays.Info? Target(Settings s)
    {
        if (s.SlideshowDisplay == "") return null;
        var chosen = Displays.All().FirstOrDefault(d => d.Device.Equals(s.SlideshowDisplay, StringComparison.OrdinalIgnoreCase));
        // The booth screen is matched by device name without regard to case. When BoothDisplay
        // resolves to nothing, the Equals against null is false and the chosen screen is kept.
        return chosen == null || chosen.Device.Equals(Displays.Find(s.BoothDisplay)?.Device, StringComparison.OrdinalIgnoreCase) ? null : chosen;
    }

    // ----- instance -----

    private readonly Func<Settings> settings;
    private readonly bool preview;
    private readonly Mutex mutex;
    private readonly Grid stage = new() { ClipToBounds = true };
    private readonly TextBlock caption = new()
    {
        Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.9 },
    };
    private readonly Image qr = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock qrLabel = new() { Text = "Scan for your photo", Foreground = Brushes.Black, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
    private readonly System.Windows.Controls.Border qrBox;
    private readonly TextBlock waiting = new() { Foreground = Brushes.White, TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly DispatcherTimer timer = new();
    private readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly SlideshowPlayer player = new(null);
    private Grid? front;          // the slide on screen right now (the thing the next one fades/slides over)
    private string onDisplay = "";     // which physical display we last placed the window on
    private bool advancing, closed;

    private SlideshowWindow(Func<Settings> settings, bool preview, Mutex mutex)
    {
        this.settings = settings;
        this.preview = preview;
        this.mutex = mutex;
        Title = "FennoRa slideshow"; Icon = Platform.AppIcon(); Background = Brushes.Black;
        ShowActivated = false;   // never steals the keyboard from whatever the venue is doing
        if (preview)
        {
            Width = 960; Height = 540;
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }
        else
        {
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        var qrStack = new System.Windows.Controls.StackPanel();
        qrStack.Children.Add(qr);
        qrStack.Children.Add(qrLabel);
        qrBox = new System.Windows.Controls.Border { Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Child = qrStack, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
        var grid = new Grid();
        grid.Children.Add(stage);
        grid.Children.Add(waiting);
        grid.Children.Add(caption);
        grid.Children.Add(qrBox);
        Content = grid;

        SizeChanged += (_, _) => Scale();
        timer.Tick += (_, _) => Advance();
        watch.Tick += (_, _) => Place();
        // A preview is never moved or hidden by the watcher.
        if (!preview) watch.Start();   // the display coming and going is "now" as far as the slideshow's concerned
        Closed += (_, _) =>
        {
            closed = true;
            timer.Stop(); watch.Stop();
            // This runs through nested panels, so a video still mid-transition is closed too.
            foreach (var md in Media(stage)) md.Close();   // release the decoder and its file lock
            Current = null;
            // Released on the UI thread that created the mutex in Open. Releasing it from another
            // thread would throw.
            mutex.ReleaseMutex(); mutex.Dispose();
            Program.Log("slideshow: stopped");
        };
    }

    /// <summary>Where the window should sit, right now. Hiding is what keeps it off the booth when its
    /// display isn't there, which is the whole point of picking a display.</summary>
    private void Place()
    {
        var target = Target(settings());
        if (target == null)
        {
            if (IsVisible) { Hide(); Program.Log("slideshow: display not connected (or it's the booth's own); waiting"); }
            onDisplay = "";
            return;
        }
        // Placement is redone only when the device changes or the window was hidden. That keeps
        // the 3-second watcher from re-maximising every tick.
        if (IsVisible && onDisplay == target.Device) return;   // the watcher's tick on an already-placed window
        // The window goes back to Normal before the move, so the next Maximize takes effect on the
        // new monitor.
        WindowState = WindowState.Normal;
        Displays.MakeBorderless(new WindowInteropHelper(this).EnsureHandle());
        Displays.MoveTo(new WindowInteropHelper(this).EnsureHandle(), target);
        WindowState = WindowState.Maximized;
        if (!IsVisible) Show();
        onDisplay = target.Device;
        Program.Log("slideshow: on " + target.Label);
    }

    private void Scale()
    {
        // The floor of 200 keeps text readable before layout, when ActualHeight is still 0. For
        // example, at a height of 1080 the caption gets 54pt and the QR code 180.
        var h = Math.Max(200, ActualHeight);
        caption.FontSize = Math.Max(16, h / 20d);
        caption.Margin = new Thickness(h * 0.04, 0, 0, h * 0.04);
        qr.Width = qr.Height = h / 6d;
        qrLabel.FontSize = Math.Max(10, h / 60d);
        qrBox.Margin = new Thickness(0, 0, h * 0.04, h * 0.04);
        waiting.FontSize = Math.Max(18, h / 16d);
    }

    /// <summary>Load the next slide and show it; always leaves one advance scheduled.</summary>
    private async void Advance()
    {
        // Guards against re-entry, since MediaEnded, MediaFailed and the timer can all call in
        // while an await is pending.
        if (advancing) return;
        advancing = true;
        timer.Stop();
        try
        {
            var s = settings();
            // Decode width in device pixels, at least 1280. For example, 1920 wide at 150% scaling
            // gives 2880.
            var px = (int)Math.Max(1280, Math.Max(ActualWidth, ActualHeight) * VisualTreeHelper.GetDpi(this).DpiScaleX);
            var list = await Task.Run(() => Slideshow.Showing(s, DateTime.Now));   // a whole event's worth of files isn't a freeze's worth of work
            // The window can close during the await. Touching the stage or the timer after that
            // would act on a dead window.
            if (closed) return;
            var slide = player.Next(list, s.SlideshowShuffle);
            if (slide == null) { Waiting(s); Again(3000); return; }   // nothing to show yet; look again shortly
            var video = slide.Kind == SlideKind.Video;
            // A video uses its thumbnail only as the blur backdrop. A photo decodes the full
            // frame.
            var (main, thumb, code) = await Task.Run(() => (video ? null : Decode(slide.Path, px), video ? Decode(slide.Thumb, 640) : null, Decode(slide.Qr, 512)));
            if (closed) return;
            if (slide.Kind == SlideKind.Image && main == null) { Program.Log($"slideshow: skipped {slide.Id} (couldn't open {Path.GetFileName(slide.Path)})"); Again(1000); return; }   // gone or half-written; don't sit a whole slide-time on it

            UIElement content;
            if (slide.Kind == SlideKind.Video)
            {
                var md = new MediaElement { Source = new Uri(slide.Path), LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, IsMuted = true, Stretch = Stretch.Uniform };
                md.MediaEnded += (_, _) => Advance();
                md.MediaFailed += (_, e) => { Program.Log($"slideshow: skipped {slide.Id} ({e.ErrorException?.Message})"); Advance(); };
                md.Play();
                content = md;
            }
            else content = new Image { Source = main };
            // For a video, main is null and the thumbnail is the backdrop. Layer's null check
            // covers a missing thumbnail.
            Swap(Layer(content, main ?? thumb!, s.SlideshowFit), s);
            caption.Text = s.SlideshowShowCaption ? (s.SlideshowCaption.Trim() != "" ? s.SlideshowCaption.Trim() : s.EventName) : "";
            qr.Source = code;
            qrBox.Visibility = s.SlideshowShowQr && code != null ? Visibility.Visible : Visibility.Collapsed;
            waiting.Visibility = Visibility.Collapsed;
            // Transition time is added so the slide is held for the full set seconds after fading
            // in. For example, 5s plus 800ms gives 5800ms.
            Again(slide.Kind == SlideKind.Image
                ? Math.Clamp(s.SlideshowSeconds, 2, 60) * 1000 + Math.Max(0, s.SlideshowTransitionMs)
                : 90000);   // a video plays itself out (MediaEnded) — this is just the backstop if that never fires
        }
        catch (Exception ex) { Program.Log("slideshow: " + ex.Message); Again(3000); }
        finally { advancing = false; }
    }

    /// <summary>Re-arm the watchdog; harmless if Advance already moved on (the abandoned timer gets replaced).</summary>
    private void Again(int ms)
    {
        // Without this guard, a late callback after Closed would restart a timer that nothing will
        // stop.
        if (closed) return;
        timer.Interval = TimeSpan.FromMilliseconds(ms);
        timer.Start();
    }

    /// <summary>There's nothing to show: clear the stage and show the waiting screen. The next watchdog
    /// just tries again.</summary>
    private void Waiting(Settings s)
    {
        foreach (var md in Media(stage)) md.Close();
        stage.Children.Clear();
        front = null;
        caption.Text = ""; qrBox.Visibility = Visibility.Collapsed;
        waiting.Visibility = Visibility.Visible;
        waiting.Text = s.EventName + "\nPhotos will appear here";
    }

    private static BitmapImage? Decode(string path, int px)
    {
        if (path == "" || !File.Exists(path)) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // Without OnLoad the file stays locked and decoding is lazy, which the Freeze below
            // and the use on another thread depend on.
            b.CacheOption = BitmapCacheOption.OnLoad;   // read it all now and let go of the file
            b.UriSource = new Uri(path);
            b.DecodePixelWidth = px;                    // no point holding a 6000px frame for a TV
            b.EndInit();
            // Frozen so the bitmap, built on a worker thread, can be used on the UI thread.
            b.Freeze();
            return b;
        }
        catch (Exception) { return null; }
    }

    /// <summary>A slide: the picture (or a video player carrying one) over, in Blur fit, an enlarged copy
    /// of the same picture so the pillarbox bars aren't just black.</summary>
    private static Grid Layer(UIElement main, ImageSource backdrop, string fit)
    {
        var g = new Grid { Background = Brushes.Black, RenderTransformOrigin = new Point(0.5, 0.5) };
        if (fit == "Blur" && backdrop != null)
        {
            var blur = new Image { Source = backdrop, Stretch = Stretch.UniformToFill, Opacity = 0.5, Effect = new BlurEffect { Radius = 60, RenderingBias = RenderingBias.Performance } };
            RenderOptions.SetBitmapScalingMode(blur, BitmapScalingMode.LowQuality);
            g.Children.Add(blur);
        }
        if (main is Image i) i.Stretch = fit == "Fill" ? Stretch.UniformToFill : Stretch.Uniform;
        if (main is MediaElement me) me.Stretch = fit == "Fill" ? Stretch.UniformToFill : Stretch.Uniform;
        g.Children.Add(main);
        return g;
    }

    /// <summary>Put <paramref name="next"/> on the stage over the current slide, then drop that one (a
    /// video's taken Close()ing first, or it keeps decoding in the background).</summary>
    private void Swap(Grid next, Settings s)
    {
        // The outgoing slide is kept until the incoming animation completes, so nothing shows
        // through during the transition.
        var old = front;
        front = next;
        stage.Children.Add(next);
        var span = TimeSpan.FromMilliseconds(Math.Clamp(s.SlideshowTransitionMs, 0, 2000));
        var kind = span == TimeSpan.Zero ? "None" : s.SlideshowTransition;
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        switch (kind)
        {
            case "Slide":
                // Max(1, …) keeps a zero-width stage, before layout, from making an empty
                // animation.
                var width = Math.Max(1, stage.ActualWidth);
                var t = new TranslateTransform(width, 0);
                next.RenderTransform = t;
                var inDone = new DoubleAnimation(width, 0, span) { EasingFunction = ease };
                inDone.Completed += (_, _) => Retire(old);
                t.BeginAnimation(TranslateTransform.XProperty, inDone);
                if (old != null)
                {
                    var u = new TranslateTransform();
                    old.RenderTransform = u;
                    u.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, -width, span) { EasingFunction = ease });
                }
                break;
            case "Fade":
            case "Zoom":
                next.Opacity = 0;
                var fadeDone = new DoubleAnimation(0, 1, span);
                fadeDone.Completed += (_, _) => Retire(old);
                next.BeginAnimation(OpacityProperty, fadeDone);
                if (kind == "Zoom")
                {
                    var z = new ScaleTransform(1, 1);
                    next.RenderTransform = z;
                    // Zoom runs across the transition and the hold together, so the push continues
                    // through the whole slide.
                    var held = TimeSpan.FromSeconds(Math.Clamp(s.SlideshowSeconds, 2, 60));
                    var push = new DoubleAnimation(1, 1.08, span + held);
                    z.BeginAnimation(ScaleTransform.ScaleXProperty, push);
                    z.BeginAnimation(ScaleTransform.ScaleYProperty, push);
                }
                break;
            default: Retire(old); break;   // "None", or a transition of 0: hard cut
        }
    }

    private void Retire(Grid? old)
    {
        if (old == null) return;
        foreach (var md in Media(old)) md.Close();
        stage.Children.Remove(old);
    }

    /// <summary>
    /// Depth-first through nested panels. Only Panel children are searched, so a MediaElement
    /// inside a non-panel wrapper is not found.
    /// </summary>
    private static IEnumerable<MediaElement> Media(Panel p) => p.Children.OfType<Panel>().SelectMany(Media).Concat(p.Children.OfType<MediaElement>());

    /// <summary>Screenshot of the preview window (for tests).</summary>
    public void Snapshot(string path)
    {
        var content = (FrameworkElement)Content;
        // Fixed at 96 DPI, so the PNG size equals the layout size in DIPs. A size of 0 before
        // layout makes the RenderTargetBitmap constructor throw.
        var bmp = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(content);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(path);
        enc.Save(f);
    }
}
