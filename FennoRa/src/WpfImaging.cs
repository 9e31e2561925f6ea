/*
 * Renders and saves images with WPF. It encodes raw frames to PNG, lays out print sheets from a
 * template (background, photo slots, extra images, text, then overlay), makes filtered thumbnails,
 * draws dots and stickers onto photos, reads image sizes and writes QR codes. Compose, Thumbnail
 * and Annotate run their work through Platform.OnSta. The drawing methods fill a DrawingVisual,
 * render it to a 96 dpi RenderTargetBitmap and save it with Platform.SavePng. Filtered is shared
 * by Thumbnail and ComposeHere, so both scale a photo down before filtering it.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace FennoRa;

/// <summary>WPF-backed imaging. Compose, Thumbnail and Annotate run on an STA thread.</summary>
sealed class WpfImaging : IImaging
{
    /// <summary>
    /// Any failure in conversion or saving is logged and reported as false.
    /// </summary>
    public bool Encode(Frame img, string outPath)
    {
        try
        {
            Platform.SavePng(Platform.ToBitmap(img), outPath);
            return true;
        }
        catch (Exception ex) { Program.Log("encode: " + ex.Message); return false; }
    }

    public bool Compose(PrintTemplate tpl, IReadOnlyList<string> photos, string outPath, string filter = "")
        => Platform.OnSta(() => ComposeHere(tpl, photos, outPath, filter));

    /// <summary>A filtered copy of the photo, scaled down only as far as it still covers a
    /// px-by-px square.</summary>
    public bool Thumbnail(string photo, string filter, int px, string outPath) => Platform.OnSta(() =>
    {
        try
        {
            if (Platform.LoadBitmap(photo) is not { } src) return false;
            Platform.SavePng(Filtered(src, filter, px, px), outPath);
            return true;
        }
        catch (Exception ex) { Program.Log("thumbnail: " + ex.Message); return false; }
    });

    static BitmapSource Filtered(BitmapSource src, string filter, double needW, double needH)
    {
        // Scale down to the size that's needed before filtering; never scale up.
        double k = Math.Min(1d, Math.Max(needW / src.PixelWidth, needH / src.PixelHeight));
        // For example, a 4000x3000 photo with a 400 px thumbnail gives k = max(0.1, 0.133) =
        // 0.133, so the photo becomes about 533x400 and still covers 400x400. A 200x200 source
        // gives max(2, 2), which is clamped to 1, so it is kept as is.
        src = k < 1d ? new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.ScaleTransform(k, k)) : src;
        if (filter is "" or "Colour") return src;
        // The filters work on raw Bgra32 bytes.
        var bgra = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // The stride is w*4 because Bgra32 has four bytes per pixel. The same array is passed to
        // PhotoFilters.Apply and then rebuilt into the result bitmap.
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);
        PhotoFilters.Apply(filter, pixels, w, h);
        var filtered = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, w * 4);
        // Freezing makes the bitmap immutable, so WPF lets it be used off the thread that created
        // it.
        filtered.Freeze();
        return filtered;
    }

    bool ComposeHere(PrintTemplate tpl, IReadOnlyList<string> photos, string outPath, string filter)
    {
        // Width and height are clamped to at least 1 so the render target and the full-page
        // rectangles always have a positive size.
        int w = Math.Max(1, tpl.Width), h = Math.Max(1, tpl.Height);
        // These slot rectangles are used only when the template has no slot elements. They are put
        // ahead of the template's own elements, so the photos end up under them.
        var slots = tpl.Slots(photos.Count);
        // templates without slot elements: synthesise the slot rectangles
        var elements = tpl.Elements.Any(e => e.Kind == "slot") ? tpl.Elements
            : slots.Concat(tpl.Elements).ToList();

        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white fill shows wherever the background is missing or transparent.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, w, h));
            var bg = Platform.LoadBitmap(tpl.Background);
            if (bg != null) dc.DrawImage(bg, new Rect(0, 0, w, h));

            // pi counts slot elements in order. A slot uses up its photo index even when that file
            // fails to load, so one bad file leaves its own slot empty instead of shifting the
            // later photos. Slots beyond the photo count stay empty.
            int pi = 0;
            foreach (var el in elements)
            {
                var r = new Rect(el.X, el.Y, Math.Max(1, el.W), Math.Max(1, el.H));
                // The element is rotated about its own centre. The Pop after the branches balances
                // this push for every element kind, including ones that draw nothing.
                dc.PushTransform(new System.Windows.Media.RotateTransform(el.Rot, r.X + r.Width / 2, r.Y + r.Height / 2));
                if (el.Kind == "slot")
                {
                    var img = pi < photos.Count ? Platform.LoadBitmap(photos[pi]) : null;
                    if (pi < photos.Count && img is null) Program.Log("compose: could not load " + photos[pi]);
                    pi++;
                    // The filter applies to every photo
                    if (img != null)
                        DrawCover(dc, filter is "" or "Colour" ? img : Filtered(img, filter, r.Width, r.Height), r);
                }
                else if (el.Kind == "image" && Platform.LoadBitmap(el.Path) is { } extra)
                    dc.DrawImage(extra, r);
                else if (el.Kind == "text" && el.Text != "")
                    DrawFitText(dc, el.Text, r);
                dc.Pop();
            }

            // The frame is always the top layer, applied after every placed element.
            var overlay = Platform.LoadBitmap(tpl.Overlay);
            if (overlay != null) dc.DrawImage(overlay, new Rect(0, 0, w, h));
        }
        // At 96 dpi one drawing unit is one pixel, so the template's coordinates are output
        // pixels.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(visual);
        Platform.SavePng(rtb, outPath);
        return true;
    }

    /// <summary>A text element: its typed text in bold Segoe UI, sized to fit its box.</summary>
    static void DrawFitText(System.Windows.Media.DrawingContext dc, string text, Rect r)
    {
        System.Windows.Media.FormattedText Make(double size) => new(text,
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal),
            size, System.Windows.Media.Brushes.Black, 1.0);
        // The first font size is 70% of the box height. For example, a 300x100 box starts at size
        // 70; if the text then measures 420 wide, the size becomes 70*300/420 = 50.
        var ft = Make(r.Height * 0.7);
        if (ft.Width > r.Width) ft = Make(r.Height * 0.7 * r.Width / ft.Width);
        dc.DrawText(ft, new System.Windows.Point(r.X + (r.Width - ft.Width) / 2,
            r.Y + (r.Height - ft.Height) / 2));
    }

    /// <summary>Centre-crop the photo to fill the cell without distortion.</summary>
    public static void DrawCover(System.Windows.Media.DrawingContext dc, System.Windows.Media.ImageSource img, Rect cell)
    {
        // Taking Max makes the image cover the cell, not fit inside it. For example, a 400x300
        // image in a 200x200 cell scales by 0.667 to 267x200, is shifted left by about 33, and the
        // clip trims both sides.
        double scale = Math.Max(cell.Width / img.Width, cell.Height / img.Height);
        double w = img.Width * scale, h = img.Height * scale;
        dc.PushClip(new System.Windows.Media.RectangleGeometry(cell));
        dc.DrawImage(img, new Rect(cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h));
        dc.Pop();
    }

    public (int, int)? ImageSize(string path)
    {
        try
        {
            var resolved = Platform.Resolve(path);
            // A path that Platform.Resolve can't resolve gives null, like any read error.
            if (resolved is null) return null;
            using var fs = File.OpenRead(resolved);
            // The size is read from the first frame's PixelWidth and PixelHeight, with creation
            // delayed and no caching requested.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch { return null; }
    }

    public bool Annotate(string photo, IReadOnlyList<Mark> marks, string outPath) => Platform.OnSta(() =>
    {
        try
        {
            if (Platform.LoadBitmap(photo) is not { } src) return false;
            // Marks are placed in the photo's pixel space, and the output is rendered at this same
            // size.
            var (w, h) = (src.PixelWidth, src.PixelHeight);
            var cache = new Dictionary<string, System.Windows.Media.Imaging.BitmapImage?>();

            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(src, new Rect(0, 0, w, h));
                foreach (var m in marks)
                {
                    // U and V are fractions of the width and height, and Size is a fraction of the
                    // height. For example, Size 0.1 on a photo 1000 pixels high gives a dot of
                    // radius 50 or a sticker 100 high.
                    double cx = m.U * w, cy = m.V * h;
                    if (m.Sticker == "")
                    {
                        // Color is packed as RGBA: the top byte is red, then green and blue, and
                        // the low byte is alpha. So 0xFF000080 is half-transparent red.
                        var col = System.Windows.Media.Color.FromArgb((byte)m.Color, (byte)(m.Color >> 24), (byte)(m.Color >> 16), (byte)(m.Color >> 8));
                        dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(col), null,
                            new System.Windows.Point(cx, cy), m.Size / 2f * h, m.Size / 2f * h);
                    }
                    else
                    {
                        // The cache lasts for this call only. A sticker that fails to load is
                        // cached as null, so it isn't tried again for each mark.
                        if (!cache.TryGetValue(m.Sticker, out var sticker))
                            cache[m.Sticker] = sticker = Platform.LoadBitmap(m.Sticker);
                        if (sticker != null)
                        {
                            // The sticker's width follows its own aspect ratio, and Math.Max stops
                            // a zero pixel height from dividing by zero.
                            double sh = m.Size * h, sw = sh * sticker.PixelWidth / Math.Max(1, sticker.PixelHeight);
                            dc.DrawImage(sticker, new Rect(cx - sw / 2, cy - sh / 2, sw, sh));
                        }
                    }
                }
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);
            Platform.SavePng(rtb, outPath);
            return true;
        }
        catch (Exception ex) { Program.Log("annotate: " + ex.Message); return false; }
    });

    public bool MakeQr(string text, string outPath)
    {
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            // ECC level M is QRCoder's medium error correction, and GetGraphic(10) draws each
            // module 10 pixels wide.
            using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
            File.WriteAllBytes(outPath, new QRCoder.PngByteQRCode(data).GetGraphic(10));
            return true;
        }
        catch (Exception ex) { Program.Log("qr: " + ex.Message); return false; }
    }
}
