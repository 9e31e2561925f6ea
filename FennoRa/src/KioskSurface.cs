/*
 * Draws each screen as a WPF element and plays its media. OnRender saves the drawing context,
 * paints a gradient backdrop and invokes RenderAction, which calls back into the Draw methods with
 * coordinates given as fractions of the element's width and height. The Draw methods draw on the
 * context saved by the latest OnRender, so they must be called while RenderAction runs. One shared
 * MediaPlayer shows the full-screen or boxed video, a cache holds muted looping layout clips keyed
 * by resolved path, and sounds play one at a time. A frame counter pauses any layout clip that a
 * render pass did not draw, and mouse input becomes normalised pointer state plus TouchDown
 * events.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FennoRa;

/// <summary>
/// Drawing and media for the live app: pictures, camera frames, video clips,
/// sounds. Screens draw through IRenderSurface; videos and sounds play
/// through MediaPlayer.
/// </summary>
internal sealed class KioskSurface : FrameworkElement, IRenderSurface, IVideoPlayer, IAudioPlayer
{
    /// <summary>
    /// Bitmap cache keyed by path; Img stores the first load result for each path, null included,
    /// and returns that same result on every later call.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> files = new();
    private readonly EventBus bus;
    private readonly string countdownDir;
    private readonly MediaPlayer video = new();
    private MediaPlayer? audio;
    /// <summary>
    /// Snapshot of the screen taken when Open starts a video; DrawVideo paints it until the clip
    /// has played 40 ms, and holdClock times how long that took for the self-test log.
    /// </summary>
    private ImageSource? hold;
    private readonly System.Diagnostics.Stopwatch holdClock = new();
    /// <summary>
    /// Reused for every camera frame and reallocated only when the frame size changes.
    /// </summary>
    private WriteableBitmap? live;
    private DrawingContext? dc;
    /// <summary>
    /// Stays at (-1, -1) until the first mouse event; after that it holds fractions of the element
    /// size, 0 to 1 inside it.
    /// </summary>
    public (float X, float Y) PointerPos { get; private set; } = (-1, -1);
    /// <summary>
    /// Element size captured at the start of each render; every fractional coordinate is multiplied
    /// by these.
    /// </summary>
    private double W, H;
    private int frameNo;
    /// <summary>
    /// Before layout gives the element a height, the ratio falls back to 16:9, about 1.78.
    /// </summary>
    public float Aspect => ActualHeight > 0 ? (float)(ActualWidth / ActualHeight) : 16f / 9f;
    public bool PointerDown { get; private set; }
    /// <summary>Set by the host; runs inside OnRender.</summary>
    public Action<IRenderSurface>? RenderAction;

    public KioskSurface(EventBus bus, string countdownDir)
    {
        this.bus = bus;
        this.countdownDir = countdownDir;
        // Loop the clip and count each pass.
        video.MediaEnded += (_, _) => { Loops++; video.Position = TimeSpan.Zero; video.Play(); };
        // The player starts only while IsOpen is set, so media that finishes opening after Close
        // does not start playing.
        video.MediaOpened += (_, _) => { if (IsOpen) video.Play(); };
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Saved so the Draw methods that RenderAction calls can reach the context for this pass.
        dc = drawingContext;
        W = ActualWidth; H = ActualHeight;
        // Advanced before RenderAction, so DrawClip stamps each clip it draws with this pass's
        // number.
        frameNo++;
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(22, 25, 34), Color.FromRgb(10, 11, 16), 90),
            null, new Rect(0, 0, W, H));
        RenderAction?.Invoke(this);
        // A clip that was not drawn this frame is off the current screen: pause it.
        foreach (var c in clips.Values)
            if (c.Frame != frameNo && c.Playing) { c.Player.Pause(); c.Playing = false; }
    }

    /// <summary>A muted, looping video drawn inside a layout.</summary>
    private sealed class LayoutClip
    {
        public readonly MediaPlayer Player = new() { IsMuted = true, ScrubbingEnabled = true };
        public int Frame = -1;
        /// <summary>
        /// Failed is set by MediaFailed and is never cleared for that player; the Logged flags make
        /// each self-test message appear once per clip.
        /// </summary>
        public bool Playing, Failed, LoggedWait, LoggedReady;
    }
    /// <summary>
    /// Case-insensitive keys, so resolved paths that differ only in letter case share one player.
    /// </summary>
    private readonly Dictionary<string, LayoutClip> clips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns false only when the path does not resolve, the still image does not load, or the
    /// clip failed; a clip that is still opening returns true.
    /// </summary>
    public bool DrawClip(string path, float x, float y, float w, float h)
    {
        var full = Platform.Resolve(path);
        if (full == null) return false;
        if (!ClipPreview.IsVideo(full))           // a still picture
        {
            if (Img(full) == null) return false;
            DrawImageFile(full, x, y, w, h);
            return true;
        }
        // A clip seen for the first time is opened on demand; clips opened by PreloadClips are
        // reused.
        if (!clips.TryGetValue(full, out var clip)) clip = OpenClip(full);
        if (clip.Failed) return false;
        // Marks the clip as drawn in this pass so the loop at the end of OnRender leaves it
        // playing.
        clip.Frame = frameNo;
        if (!clip.Playing) { clip.Player.Play(); clip.Playing = true; }
        var nw = clip.Player.NaturalVideoWidth;
        var nh = clip.Player.NaturalVideoHeight;
        if (nw == 0 || nh == 0)                   // not open yet: draw nothing, don't crash
        {
            if (Program.SelfTest && !clip.LoggedWait)
            {
                clip.LoggedWait = true;
                Program.Log("selftest: layout clip " + Path.GetFileName(full) + " not ready when first shown");
            }
            return true;                          // a loading clip is not a missing image
        }
        if (Program.SelfTest && !clip.LoggedReady)
        {
            clip.LoggedReady = true;
            Program.Log($"selftest: layout clip {Path.GetFileName(full)} showing ({nw}x{nh})");
        }
        var bw = w * W; var bh = h * H;
        // Fits the clip inside its box without cropping: a 640x480 clip in a 0.5x0.5 box at
        // 1920x1080 gets s = min(960/640, 540/480) = 1.125, so it is drawn 720x540 and centred 120
        // px from the box's left edge.
        var s = Math.Min(bw / nw, bh / nh);
        var dw = nw * s; var dh = nh * s;
        dc!.DrawVideo(clip.Player, new Rect(x * W + (bw - dw) / 2, y * H + (bh - dh) / 2, dw, dh));
        return true;
    }

    /// <summary>
    /// The player is opened and paused at once, so it loads without playing until DrawClip first
    /// shows it; a failed clip stays in the dictionary and is not reopened until CloseClips.
    /// </summary>
    private LayoutClip OpenClip(string full)
    {
        var clip = new LayoutClip();
        clip.Player.MediaEnded += (_, _) => { clip.Player.Position = TimeSpan.Zero; clip.Player.Play(); };
        clip.Player.MediaFailed += (_, e) =>
        {
            clip.Failed = true;
            Program.Log("layout clip unplayable: " + Path.GetFileName(full) + ": " + e.ErrorException?.Message);
        };
        // A preloaded clip that opens before it is shown is rewound so it starts from its first
        // frame.
        clip.Player.MediaOpened += (_, _) => { if (!clip.Playing) clip.Player.Position = TimeSpan.Zero; };
        clip.Player.Open(new Uri(full));
        clip.Player.Pause();
        return clips[full] = clip;
    }

    /// <summary>
    /// Resolved video paths waiting to be opened; the queue is kept across calls, so paths from an
    /// earlier call remain queued.
    /// </summary>
    private readonly Queue<string> preload = new();
    public void PreloadClips(IEnumerable<string> paths)
    {
        // Open the clips one at a time in the background, waiting while a
        // full-screen video is just starting, so they are ready when shown.
        foreach (var p in paths.Where(p => p != "").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var f = Platform.Resolve(p);
            if (f != null && ClipPreview.IsVideo(f)) preload.Enqueue(f);
        }
        var started = System.Diagnostics.Stopwatch.StartNew();
        // A preload still running hands its queue to the new timer; only one timer ticks.
        preloadTimer?.Stop();
        preloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        preloadTimer.Tick += (_, _) =>
        {
            // Ticks are skipped while the full-screen video is in its first 500 ms, but only for 3
            // s after this call, so a video that stays near 500 ms cannot hold the preload back
            // forever.
            if (IsOpen && video.Position.TotalMilliseconds <= 500 && started.ElapsedMilliseconds < 3000) return;
            while (preload.Count > 0 && clips.ContainsKey(preload.Peek())) preload.Dequeue();
            // Opens at most one clip per 300 ms tick; the timer stops once the queue is empty.
            if (preload.Count > 0) { OpenClip(preload.Dequeue()); return; }
            preloadTimer.Stop();
        };
        preloadTimer.Start();
    }
    private DispatcherTimer? preloadTimer;

    private BitmapImage? Img(string path)
    {
        if (!files.TryGetValue(path, out var img)) files[path] = img = Platform.LoadBitmap(path);
        return img;
    }

    /// <summary>
    /// The value packs red in the top byte and alpha in the low byte: 0xFF000080 gives red 255,
    /// green 0, blue 0 at alpha 128.
    /// </summary>
    private static SolidColorBrush Brush(uint rgba) => new(Color.FromArgb(
        (byte)rgba, (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8)));
    /// <summary>
    /// Scale factor relative to a 1080-pixel short side: 1.0 at 1920x1080, 2.0 at 3840x2160.
    /// </summary>
    private double Px => Math.Min(W, H) / 1080;

    public void DrawBackground(string path)
    {
        if (Img(path) is { } img) WpfImaging.DrawCover(dc!, img, new Rect(0, 0, W, H));
    }

    public void DrawFrame(Frame f, float x, float y, float w, float h, bool mirror)
    {
        if (live == null || live.PixelWidth != f.Width || live.PixelHeight != f.Height)
            live = new WriteableBitmap(f.Width, f.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        // Bgr32 uses four bytes per pixel, hence the stride of Width * 4; the frame's Bgra buffer
        // is copied into the reused bitmap.
        live.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Width * 4, 0);
        var area = new Rect(x * W, y * H, w * W, h * H);
        if (mirror)
            dc!.PushTransform(new ScaleTransform(-1, 1, area.X + area.Width / 2, 0));
        WpfImaging.DrawCover(dc!, live, area);
        if (mirror) dc!.Pop();
    }

    public void DrawImageFile(string path, float x, float y, float w, float h)
    {
        if (Img(path) is not { } img) return;
        var bw = w * W; var bh = h * H;
        // Same fit-inside scaling as DrawClip: the picture keeps its aspect ratio and is centred
        // in the box.
        var s = Math.Min(bw / img.Width, bh / img.Height);
        var dw = img.Width * s; var dh = img.Height * s;
        dc!.DrawImage(img, new Rect(x * W + (bw - dw) / 2, y * H + (bh - dh) / 2, dw, dh));
    }

    public void DrawVideo(float x, float y, float w, float h)
    {
        // A clip can take a moment to decode; hold the previous screen until it's on.
        if (hold != null && w >= 1 && h >= 1 && video.Position.TotalMilliseconds < 40)
            dc!.DrawImage(hold, new Rect(0, 0, W, H));
        else
        {
            // The hold is dropped once the video is not full screen or has played 40 ms.
            if (hold != null && Program.SelfTest) Program.Log($"video: held previous screen {holdClock.ElapsedMilliseconds}ms while the clip loaded");
            hold = null;                              // not full screen, or the clip has started
            var bw = w * W; var bh = h * H;
            var nw = video.NaturalVideoWidth; var nh = video.NaturalVideoHeight;
            // While the natural size is still unknown, s is 0 and the video is stretched to fill
            // the whole box.
            var s = nw > 0 && nh > 0 ? Math.Min(bw / nw, bh / nh) : 0;
            var dw = s > 0 ? nw * s : bw; var dh = s > 0 ? nh * s : bh;
            dc!.DrawVideo(video, new Rect(x * W + (bw - dw) / 2, y * H + (bh - dh) / 2, dw, dh));
        }
    }

    /// <summary>Freeze what's currently on screen, to paint while a clip loads.</summary>
    private void HoldCurrentScreen()
    {
        // Cleared first, so an element with no size is left with no snapshot at all.
        hold = null;
        if (ActualWidth < 1 || ActualHeight < 1) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Sized in device pixels: a 1920x1080 element at 150% scaling renders into 2880x1620.
        var bmp = new RenderTargetBitmap(
            (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(this);
        // Frozen so the snapshot can no longer change and is reused as-is on each render until it
        // is dropped.
        bmp.Freeze();
        hold = bmp;
        holdClock.Restart();
    }

    public void DrawRect(float x, float y, float w, float h, uint rgba) =>
        dc!.DrawRoundedRectangle(Brush(rgba), null, new Rect(x * W, y * H, w * W, h * H), Px * 13, Px * 13);
    public void DrawDisc(float x, float y, float r, uint rgba) =>
        dc!.DrawEllipse(Brush(rgba), null, new Point(x * W, y * H), r * Math.Min(W, H), r * Math.Min(W, H));

    private FormattedText Text(string s, double size, Brush b, bool bold = false) => new(s,
        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
        size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    public void DrawText(string s, float x, float y, float sizePx, uint rgba = uint.MaxValue)
    {
        var size = sizePx * Px;
        var ft = Text(s, size, rgba == uint.MaxValue ? Brushes.White : Brush(rgba));
        // x is the horizontal centre of the text and y is its top edge.
        var fx = x * W - ft.Width / 2; var fy = y * H;
        // Light text gets a dark shadow.
        if ((rgba >> 24) + ((rgba >> 16) & 255) + ((rgba >> 8) & 255) > 384)
        {
            // Shadow alpha scales with the text alpha: 150 for fully opaque text, 75 for alpha
            // 127; it is offset by 3% of the font size.
            var shadow = Text(s, size, new SolidColorBrush(Color.FromArgb((byte)(150 * (rgba & 255) / 255), 0, 0, 0)));
            dc!.DrawText(shadow, new Point(fx + size * 0.03, fy + size * 0.03));
        }
        dc!.DrawText(ft, new Point(fx, fy));
    }
    public void DrawTextBlock(string s, float x, float y, float w, float sizePx)
    {
        var ft = Text(s, sizePx * Px, Brushes.White);
        // Lines wrap at the box width; the text has no height limit.
        ft.MaxTextWidth = w * W;
        dc!.DrawText(ft, new Point(x * W, y * H));
    }
    public void DrawCountdown(int seconds)
    {
        // Zero or below resets shownCount, so the next countdown replays its entrance even if it
        // starts on the same number.
        if (seconds <= 0) { shownCount = 0; return; }
        if (seconds != shownCount)                    // a new number arrived
        {
            if (Program.SelfTest) Program.Log($"selftest: countdown shows {seconds}" + (shownCount > 0 ? $" ({shownAt.ElapsedMilliseconds} ms after {shownCount})" : ""));
            shownCount = seconds;
            shownAt.Restart();
        }
        // grow runs from 0 to 1 over 220 ms; at 110 ms, grow = 0.5 and e = 0.875, giving scale
        // 1.03 about the screen centre and opacity 0.875.
        double grow = Math.Min(1, shownAt.ElapsedMilliseconds / 220.0);
        var e = 1 - Math.Pow(1 - grow, 3);            // ease out: settle fast
        dc!.PushTransform(new ScaleTransform(1.25 - 0.25 * e, 1.25 - 0.25 * e, W / 2, H / 2));
        dc.PushOpacity(e);                            // and fade in
        try { DrawCountdownArt(seconds); }            // transforms must pop even if drawing throws
        finally { dc.Pop(); dc.Pop(); }
    }
    private int shownCount;
    private readonly System.Diagnostics.Stopwatch shownAt = new();

    private void DrawCountdownArt(int seconds)
    {
        // One PNG per number if present in the folder; otherwise a ring.
        string art = Path.Combine(countdownDir, seconds + ".png");
        // A number image is fitted to the whole screen; because Img caches its result, a number
        // file is read at most once.
        if (Img(art) != null) { DrawImageFile(art, 0, 0, 1, 1); return; }
        // The fallback ring sits a little above the middle, with a radius of 23% of the short side
        // and digits at 30% of it.
        var c = new Point(W / 2, H * 0.46);
        var r = Math.Min(W, H) * 0.23;
        dc!.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 10, 12, 18)),
            new Pen(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), Px * 6), c, r, r);
        var ft = Text(seconds.ToString(), Math.Min(W, H) * 0.30, Brushes.White, true);
        dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
    }

    /// <summary>How many times the open video has looped since it was opened.</summary>
    public int Loops { get; private set; }
    /// <summary>
    /// Returns 0 while no video is open.
    /// </summary>
    public double PositionMs => IsOpen ? video.Position.TotalMilliseconds : 0;
    public void Open(string path)
    {
        var full = Platform.Resolve(path);
        if (full == null) { if (Program.SelfTest) Program.Log("video: NOT FOUND " + path); return; }
        if (Program.SelfTest) Program.Log("video: " + Path.GetFileName(full));
        // The snapshot must be taken before video.Open so it shows the previous screen rather than
        // the new clip.
        HoldCurrentScreen();
        Loops = 0;
        video.Open(new Uri(full));
        video.Play();
        IsOpen = true;
    }
    public void Close()
    {
        if (!IsOpen) return;
        // Stops and releases the player, then drops any held snapshot so it cannot be painted
        // later.
        video.Stop();
        video.Close();
        IsOpen = false;
        hold = null;
    }
    public void CloseClips()
    {
        // Releases every layout clip; clips that had failed get a fresh player the next time
        // DrawClip asks for them.
        foreach (var c in clips.Values) c.Player.Close();
        clips.Clear();
    }
    public bool IsOpen { get; private set; }
    public void Play(string path)
    {
        var full = Platform.Resolve(path);
        if (full == null) return;
        // Closing the previous player first keeps at most one sound playing.
        audio?.Close();
        audio = new MediaPlayer();
        audio.Open(new Uri(full));
        audio.Play();
    }

    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        PointerDown = true;
        PointerPos = Norm(e);
        // The invariant format puts a '.' decimal point in the comma-separated pair whatever the
        // culture.
        bus.Publish(EventType.TouchDown, FormattableString.Invariant($"{PointerPos.X},{PointerPos.Y}"));
    }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) => PointerPos = Norm(e);
    /// <summary>Sets the pointer directly, without mouse events.</summary>
    internal void TestPointer(float x, float y, bool down) => (PointerPos, PointerDown) = ((x, y), down);
    protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e) => PointerDown = false;

    private (float, float) Norm(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Divides by the current size, so positions are fractions, 0 to 1 inside the element.
        return ((float)(p.X / ActualWidth), (float)(p.Y / ActualHeight));
    }
}
