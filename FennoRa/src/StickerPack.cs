/*
 * Draws eight starter sticker images and saves them as 512x512 PNGs in a folder, skipping any that
 * already exist, and lists a folder's PNG files for a picker with a short cache. EnsureStarter
 * runs each missing sticker through Draw and then Save, and TestDir does the same in a fixed temp
 * folder. List keeps its cached list, folder and read time in static fields shared by all callers.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace FennoRa;

/// <summary>Starter decorative stickers: eight real PNGs on first use — never empty.</summary>
internal static class StickerPack
{
    public static readonly string[] StarterNames =
        ["Crown", "Sunglasses", "Moustache", "Party Hat", "Heart", "Star", "Wow Bubble", "Bow Tie"];

    // The picker lists on every page load: cache the read for two seconds per folder.
    private static List<string> listed = new();
    private static string listedDir = "";
    private static DateTime listedAt = DateTime.MinValue;

    public static IReadOnlyList<string> List(string dir)
    {
        // The cache is used only for the same folder string within two seconds: a list read at t=0
        // is returned again at t=1.5, and the folder is read again at t=2.0.
        if (dir == listedDir && DateTime.UtcNow - listedAt < TimeSpan.FromSeconds(2))
            return listed;
        // The time is taken before the read, so the two-second window counts from when reading
        // began.
        DateTime wasAt = DateTime.UtcNow;
        // The folder and time are kept only with the list read from it, so a read that throws
        // leaves the cache on the folder its list came from.
        listed = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.png")
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        listedDir = dir;
        listedAt = wasAt;
        return listed;
    }

    public static int EnsureStarter(string dir, bool onlyIfNewFolder = false)
    {
        // With onlyIfNewFolder, an existing folder returns 0 even if it holds none of the starter
        // files.
        if (onlyIfNewFolder && Directory.Exists(dir))
            return 0;
        Directory.CreateDirectory(dir);
        int created = 0;
        foreach (string name in StarterNames)
        {
            string file = Path.Combine(dir, name + ".png");
            // Existing files are never redrawn or overwritten, so the return value counts only new
            // files and is 0 when all eight exist.
            if (File.Exists(file))
                continue;
            // Both drawing and saving are handed to Platform.OnSta together.
            Platform.OnSta(() => { Save(Draw(name), file); return true; });
            created++;
        }
        return created;
    }

    /// <summary>Writes a complete starter set into a TEMP dir for the self-test (rendering proof).</summary>
    public static string TestDir()
    {
        // The path is fixed, so later runs reuse the same folder and only redraw files missing
        // from it.
        string test = Path.Combine(Path.GetTempPath(), "fennora_stickers_selftest");
        EnsureStarter(test);
        return test;
    }

    private static void Save(DrawingVisual dv, string file)
    {
        // At 96 DPI one drawing unit is one pixel, so the 0–512 coordinates in Draw fill the
        // bitmap exactly, and the alpha channel keeps unpainted areas transparent.
        var rtb = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        Platform.SavePng(rtb, file);
    }
    private static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
    /// <summary>
    /// Round joins and caps keep the thick outlines from showing sharp corners.
    /// </summary>
    private static Pen P(byte r, byte g, byte b, double w) =>
        new(B(r, g, b), w) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    private static Geometry G(string data) => Geometry.Parse(data);

    // Simple flat shapes with dark outlines on a transparent 512x512 canvas.
    private static DrawingVisual Draw(string name)
    {
        var dv = new DrawingVisual();
        using DrawingContext dc = dv.RenderOpen();
        Pen outline = P(30, 30, 30, 10);
        // There is no default case: an unknown name yields an empty visual, saved as a fully
        // transparent PNG.
        switch (name)
        {
            case "Crown":
                dc.DrawGeometry(B(250, 196, 40), outline,
                    G("M 56,180 L 150,336 L 256,130 L 362,336 L 456,180 L 430,392 L 82,392 Z"));
                dc.DrawRectangle(B(232, 168, 20), outline, new Rect(56, 380, 400, 56));
                (double X, SolidColorBrush C)[] gems = [(156, B(220, 40, 60)), (256, B(40, 120, 230)), (356, B(30, 170, 90))];
                foreach (var gem in gems)
                    dc.DrawEllipse(gem.C, P(30, 30, 30, 6), new Point(gem.X, 408), 18, 18);
                foreach (double x in (double[])[76, 256, 436])
                    dc.DrawEllipse(B(255, 236, 150), P(30, 30, 30, 6), new Point(x, x == 256 ? 104 : 144), 20, 20);
                break;
            case "Sunglasses":
                // The two lenses mirror each other around x=256 (56↔456, 232↔280).
                dc.DrawGeometry(B(20, 20, 28), outline, G("M 56,196 C 60,160 196,152 232,178 C 244,204 218,242 176,236 C 140,230 118,206 110,190 Z"));
                dc.DrawGeometry(B(20, 20, 28), outline, G("M 456,196 C 452,160 316,152 280,178 C 268,204 294,242 336,236 C 372,230 394,206 402,190 Z"));
                dc.DrawLine(P(20, 20, 28, 22), new Point(232, 214), new Point(280, 214));
                dc.DrawGeometry(null, P(255, 255, 255, 10), G("M 170,188 C 180,180 196,178 206,186"));
                break;
            case "Moustache":
                dc.DrawGeometry(B(92, 58, 34), outline,
                    G("M 256,270 C 200,232 132,254 110,286 C 152,272 196,280 220,298 C 232,308 246,304 256,294 C 266,304 280,308 292,298 C 316,280 360,272 402,286 C 380,254 312,232 256,270 Z"));
                break;
            case "Party Hat":
                dc.DrawGeometry(B(130, 80, 230), outline, G("M 88,400 L 256,90 L 424,400 Z"));
                // The stripes are clipped to the hat triangle. The outline is drawn again after
                // Pop because the stripes cover the inner half of the first outline.
                dc.PushClip(G("M 88,400 L 256,90 L 424,400 Z"));
                foreach (double y in (double[])[170, 270, 370])
                    dc.DrawGeometry(B(255, 214, 60), null, G($"M 0,{y} L 512,{y - 60} L 512,{y - 20} L 0,{y + 40} Z"));
                dc.Pop();
                dc.DrawGeometry(null, outline, G("M 88,400 L 256,90 L 424,400 Z"));
                dc.DrawEllipse(B(240, 70, 110), outline, new Point(256, 56), 34, 34);
                break;
            case "Heart":
                dc.DrawGeometry(B(232, 40, 80), outline, G("M 256,420 C 232,396 108,316 108,206 C 108,150 150,116 198,124 C 228,129 250,150 256,172 C 262,150 284,129 314,124 C 362,116 404,150 404,206 C 404,316 280,396 256,420 Z"));
                dc.DrawGeometry(null, P(255, 160, 185, 16), G("M 170,190 C 160,178 184,156 210,166"));
                break;
            case "Star":
                IEnumerable<string> points = Enumerable.Range(0, 10).Select(i =>
                {
                    // There are ten points 36° apart, starting straight up. Even points sit on
                    // radius 220 and odd ones on 92: i=0 gives (256,46), and i=1 gives about
                    // (310.1,191.6).
                    double a = i * Math.PI / 5 - Math.PI / 2;
                    double r = i % 2 == 0 ? 220 : 92;
                    // Invariant culture keeps the decimal point a dot, which Geometry.Parse needs.
                    return string.Create(CultureInfo.InvariantCulture, $"{256 + r * Math.Cos(a):0.#},{266 + r * Math.Sin(a):0.#}");
                });
                dc.DrawGeometry(B(255, 205, 40), outline, G("M " + string.Join(" L ", points) + " Z"));
                break;
            case "Wow Bubble":
                dc.DrawGeometry(B(255, 255, 255), outline, G("M 256,84 C 134,84 56,160 56,254 C 56,314 96,366 148,394 L 166,428 L 170,386 C 202,404 228,412 256,412 C 378,412 456,336 456,254 C 456,168 378,84 256,84 Z"));
                var ft = new FormattedText("WOW!", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI Black"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal),
                    120, B(232, 40, 80), 1.0);
                // Subtracting half the measured size centres the text on (256,222).
                dc.DrawText(ft, new Point(256 - ft.Width / 2, 222 - ft.Height / 2));
                break;
            case "Bow Tie":
                dc.DrawGeometry(B(214, 30, 60), outline, G("M 198,256 L 56,168 L 56,344 Z"));
                dc.DrawGeometry(B(214, 30, 60), outline, G("M 314,256 L 456,168 L 456,344 Z"));
                // The knot is centred on (256,256), where 212+44 and 206+50 meet.
                dc.DrawRoundedRectangle(B(180, 20, 48), outline, new Rect(212, 206, 88, 100), 20, 20);
                break;
        }
        return dv;
    }
}
