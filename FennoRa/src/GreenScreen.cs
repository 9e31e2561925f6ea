using System.IO;
using System.Windows.Media.Imaging;

namespace FennoRa;

/// <summary>Replaces the green backdrop behind the guest with a chosen background image.</summary>
internal sealed class GreenScreen(Func<Settings> settings, Func<string>? folder = null) : IGreenScreen
{
    private readonly Func<string> folder = folder ?? (() => Media.Dir("Green screen"));
    private List<string> backgrounds = [];
    private DateTime listedAt = DateTime.MinValue;

    /// <summary>
    /// The key includes size and mirroring, because the live preview (shrunk, maybe mirrored) and
    /// full-size captures need separate buffers for the same file.
    /// </summary>
    private readonly Dictionary<(string Path, int W, int H, bool Mirrored), byte[]> scaled = [];

    /// <summary>The live preview costs nothing while both the camera frame and the background are
    /// the ones already cut out — nearly every tick of a normal session.</summary>
    private string liveKey = "";
    private Frame? liveIn, liveOut;

    /// <summary>The background images in the green screen folder, by file name. The folder is read
    /// again at most every two seconds.</summary>
    public IReadOnlyList<string> Backgrounds
    {
        get
        {
            // Within two seconds of the last read the earlier list comes back as is, so a file
            // added in that window shows up on a later read.
            if ((DateTime.UtcNow - listedAt).TotalSeconds < 2)
                return backgrounds;
            listedAt = DateTime.UtcNow;
            var dir = folder();
            backgrounds = Directory.Exists(dir)
                ? [.. Directory.EnumerateFiles(dir)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png")
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)]
                : [];
            return backgrounds;
        }
    }

    public Frame Live(Frame camera, string? background, bool mirrored)
    {
        // The keying settings are part of the key, so a change to them shows on the same frame.
        var s = settings();
        var key = $"{background}|{mirrored}|{s.GreenScreenColour}|{s.GreenScreenTolerance}|{s.GreenScreenSoftness}";
        // The cache holds only when the very same frame object comes back; a new frame with
        // identical pixels is keyed again.
        if (ReferenceEquals(camera, liveIn) && key == liveKey && liveOut is not null)
            return liveOut;

        // Frames wider than 960 pixels are thinned down first, which cuts the chroma work.
        var input = camera.Width > 960 ? Shrink(camera, (camera.Width + 959) / 960) : camera;
        var result = Composite(input, background, mirrored);
        // All three cache fields are written together, after the composite succeeds, so a throw
        // leaves the previous pair in place.
        liveIn = camera;
        liveKey = key;
        liveOut = result;
        return liveOut;
    }

    public Frame Key(Frame camera, string? background) => Composite(camera, background, false);

    public bool KeyFile(string photo, string background, string outPath)
        => Platform.OnSta(() =>
        {
            try
            {
                var source = Platform.LoadBitmap(photo);
                if (source is null)
                    return false;
                // Converting to Bgra32 gives four bytes per pixel in the order the frame buffer
                // and ChromaKey expect, whatever format the photo was saved in.
                var conv = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                var pixels = new byte[conv.PixelWidth * conv.PixelHeight * 4];
                conv.CopyPixels(pixels, conv.PixelWidth * 4, 0);
                var frame = Composite(new Frame(conv.PixelWidth, conv.PixelHeight, pixels), background, false);
                Platform.SavePng(BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, frame.Bgra, frame.Width * 4), outPath);
                return true;
            }
            catch (Exception e) { Program.Log("green screen: " + e.Message); return false; }
        });

    /// <summary>Keys <paramref name="fg"/> over the background with the configured colour,
    /// tolerance and softness; the frame comes back unchanged when the background can't be opened.</summary>
    private Frame Composite(Frame fg, string? background, bool mirrored)
    {
        var bg = Scaled(background, fg.Width, fg.Height, mirrored);
        if (bg is null)
            return fg;
        var s = settings();
        var pixels = new byte[fg.Bgra.Length];
        ChromaKey.Composite(fg.Bgra, bg, pixels, fg.Width * fg.Height, s.GreenScreenColour, s.GreenScreenTolerance, s.GreenScreenSoftness);
        return new Frame(fg.Width, fg.Height, pixels);
    }

    /// <summary>Keeps the top-left pixel of every <c>n</c>×<c>n</c> block.</summary>
    private static Frame Shrink(Frame f, int n)
    {
        int w = f.Width / n, h = f.Height / n;
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            // The source row is y·n, so each output row samples every n-th input row, and each
            // step moves the source n pixels (n·4 bytes) along.
            int from = y * n * f.Width * 4, to = y * w * 4;
            for (int x = 0; x < w; x++, to += 4, from += n * 4)
                Buffer.BlockCopy(f.Bgra, from, pixels, to, 4);
        }
        return new Frame(w, h, pixels);
    }

    /// <summary>The background cover-cropped to the frame's size, mirrored when asked, and cached
    /// per size.</summary>
    private byte[]? Scaled(string path, int w, int h, bool mirrored)
    {
        var key = (path, w, h, mirrored);
        if (scaled.TryGetValue(key, out var cached))
            return cached;

        var pixels = Platform.OnSta(() =>
        {
            var image = Platform.LoadBitmap(path);
            if (image is null)
                return null;
            var visual = new System.Windows.Media.DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                if (mirrored)
                    ctx.PushTransform(new System.Windows.Media.ScaleTransform(-1, 1, w / 2.0, 0));
                WpfImaging.DrawCover(ctx, image, new System.Windows.Rect(0, 0, w, h));
            }
            // Pbgra32 is premultiplied; an opaque background gives the same bytes as plain Bgra32.
            var target = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(visual);
            var buffer = new byte[w * h * 4];
            target.CopyPixels(buffer, w * 4, 0);
            return buffer;
        });
        if (pixels is null)
        {
            Program.Log("green screen: can't open background " + path);
            return null;
        }
        // Clearing everything once there are more than twelve entries keeps memory bounded; the
        // next request per size scales again.
        if (scaled.Count > 12)
            scaled.Clear();
        return scaled[key] = pixels;
    }

    /// <summary>Writes two gradient backgrounds to a temporary folder for the self-test and returns
    /// that folder.</summary>
    internal static string TestBackgrounds()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fennora_greenscreen_selftest");
        Directory.CreateDirectory(dir);
        (string Name, System.Windows.Media.Color Top, System.Windows.Media.Color Bottom)[] screens =
        [
            ("Sunset Beach", System.Windows.Media.Color.FromRgb(255, 140, 40), System.Windows.Media.Color.FromRgb(250, 220, 150)),
            ("City Night", System.Windows.Media.Color.FromRgb(10, 20, 70), System.Windows.Media.Color.FromRgb(60, 30, 120)),
        ];
        for (var i = 0; i < screens.Length; i++)
        {
            var (name, top, bottom) = screens[i];
            var file = Path.Combine(dir, name + ".png");
            // Existing files are kept, so a second self-test run doesn't redraw them.
            if (!File.Exists(file))
                Platform.OnSta(() =>
                {
                    var visual = new System.Windows.Media.DrawingVisual();
                    using (var ctx = visual.RenderOpen())
                        ctx.DrawRectangle(new System.Windows.Media.LinearGradientBrush(top, bottom, 90),
                            null, new System.Windows.Rect(0, 0, 1920, 1080));
                    var rtb = new RenderTargetBitmap(1920, 1080, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(visual);
                    Platform.SavePng(rtb, file);
                    return true;
                });
        }
        return dir;
    }
}

/// <summary>The camera on a booth with no webcam: a guest in front of a green cloth.</summary>
internal sealed class FakeGreenCamera : ICamera
{
    private Frame? frame;
    public bool IsOpen => true;
    public bool Open() => true;
    public void Close() { }

    /// <summary>
    /// Built once on the first grab, then the same frame object is returned every time, which lets
    /// the live cache hit.
    /// </summary>
    public Frame GrabFrame() => frame ??= Make(1280, 720);

    internal static Frame Make(int w, int h)
    {
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Head and body are ellipses in units of their own radii, so a sum of squares
                // below 1 means the pixel is inside.
                double hx = (x - w / 2.0) / (w * 0.09), hy = (y - h * 0.38) / (h * 0.16);
                double bx = (x - w / 2.0) / (w * 0.20), by = (y - h * 0.95) / (h * 0.42);
                byte b, g, r;
                if (hx * hx + hy * hy < 1)
                    (r, g, b) = (224, 172, 140);
                else if (bx * bx + by * by < 1)
                    (r, g, b) = (30, 40, 90);
                else
                {
                    // Green cloth, not flat #00FF00, so the curtain is a gradient the key must see through.
                    double shade = 0.55 + 0.45 * x / w;
                    r = (byte)(20 * shade);
                    g = (byte)(190 * shade);
                    b = (byte)(70 * shade);
                }
                (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (b, g, r, 255);
            }
        return new Frame(w, h, pixels);
    }
}
