/*
 * Builds the WPF elements that stand in for customisable booth elements on a preview canvas.
 * Region picks, in order, a chosen file decoded by Clip, the workflow's attract clip, a labelled
 * button or header from the tables, or a dark placeholder panel. The private helpers draw those
 * shapes at sizes scaled from a 1080-pixel base. Screen lays out one named screen on a canvas of
 * the layout size, adds fixed artwork for the Attract, Filters and Review screens, draws each
 * enabled element in its own rectangle, and wraps the canvas in a stretching Viewbox.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;
using MediaElement = System.Windows.Controls.MediaElement;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace FennoRa;

/// Preview-only draw helpers: the designed look for customisable
/// elements when no file is chosen. Touch UI never calls these.
internal static class BoothLook
{
    /// <summary>
    /// Colours are packed as RRGGBBAA for Rgba; for example Mode, 0x1e293bE6, gives red 0x1E, green
    /// 0x29, blue 0x3B and alpha 0xE6 (230 of 255).
    /// </summary>
    private const uint Blue = 0x2563ebFF, Green = 0x15803dFF, Slate = 0x334155FF, WhatsAppTeal = 0x128c7eFF, Mode = 0x1e293bE6;
    /// <summary>
    /// Keyed by "screen/element". Size is the label's font size at the 1080-pixel base and is
    /// multiplied by px when drawn.
    /// </summary>
    private static readonly Dictionary<string, (string Label, uint Color, double Size)> Buttons = new()
    {
        ["selection/Single Shot"] = ("Single Shot", Mode, 30), ["selection/Multi Shot"] = ("Multi Shot", Mode, 30),
        ["selection/Strip Prints"] = ("Strip", Mode, 30), ["selection/GIF"] = ("GIF", Mode, 30),
        ["selection/Boomerang"] = ("Boomerang", Mode, 30), ["selection/AI FX"] = ("AI FX", 0x7c3aedFF, 30),
        ["review/Retake Button"] = ("Retake", 0x0F172AD9, 22), ["review/Continue Button"] = ("Continue", Green, 34),
        ["result/Print Button"] = ("Print", Blue, 34), ["result/Email Button"] = ("Email", Blue, 34),
        ["result/WhatsApp Button"] = ("WhatsApp", WhatsAppTeal, 34), ["result/Text Button"] = ("Text me", Blue, 34),
        ["result/Done Button"] = ("Done", Green, 34),
        ["print/Flash - Cancel"] = ("Cancel", Slate, 32),
    };
    /// <summary>
    /// Same key form as Buttons; these keys get bare shadowed text instead of a filled button.
    /// </summary>
    private static readonly Dictionary<string, (string Text, double Size)> Headers = new()
    {
        ["selection/Selection Flash"] = ("Choose your mode", 48),
        ["review/Header"] = ("How does it look?", 44),
        ["result/Header"] = ("Your photo is ready!", 48),
        ["print/Flash - Header"] = ("Choose a print style", 48),
    };

    /// <summary>
    /// Each read builds a new brush, a vertical gradient at 90 degrees from a lighter top to a
    /// darker bottom.
    /// </summary>
    public static Brush Background => new LinearGradientBrush(Color.FromRgb(22, 25, 34), Color.FromRgb(10, 11, 16), 90);

    /// <summary>
    /// The low byte is alpha and the three bytes above it are red, green and blue, so the packed
    /// value is shifted right by 24, 16 and 8.
    /// </summary>
    private static SolidColorBrush Rgba(uint c) => new(Color.FromArgb((byte)c, (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8)));

    /// The look of an element with no file: buttons/headers get their label; other UI is darkened.
    public static FrameworkElement Region(string key, ScreenRegion reg, double layoutW, double layoutH, bool filterSlot = false, Settings? s = null)
    {
        // Scale factor from the shorter layout side: 1920x1080 gives 1.0 and 3840x2160 gives 2.0.
        double px = Math.Min(layoutW, layoutH) / 1080;
        // Filter slots never show their file as media; they fall to the print card at the end. A
        // file that fails to decode also falls through to the designed look.
        if (!filterSlot && reg.File != "")
        {
            var chosen = Clip(reg.File);
            if (chosen is not null) return chosen;
        }
        // Only when settings are passed can the animation slot find the workflow's attract clip;
        // otherwise it reaches the placeholder panel in the switch below.
        if (key == "animation/Animation" && s is not null)
        {
            string path = AttractClip(s);
            if (path?.Length > 0) { var clip = Clip(path); if (clip is not null) return clip; }
        }
        if (Buttons.TryGetValue(key, out var b)) return PlainButton(b.Label, b.Color, b.Size, px);
        if (Headers.TryGetValue(key, out var h)) return Text(h.Text, h.Size * px);
        // Text after the first '/'. A key with no '/' gets IndexOf -1, so the whole key is kept.
        string name = key[(key.IndexOf('/') + 1)..];
        return key switch
        {
            "selection/Live Preview" => Panel(0x0B1220FF, "Live camera", px, 0x64748BFF),
            "result/Photo" => PrintCard("Finished photo", px),
            "result/QR Code" => Qr(),
            "animation/Animation" => Panel(0x0B1220FF, "The workflow's animation plays here", px, 0x64748BFF),
            "animation/Branding Logo" => Panel(0x00000000, "Branding logo", px, 0x475569FF),
            _ => filterSlot ? PrintCard(reg.File == "" ? "None" : reg.File, px) : Panel(0x0B1220FF, name, px, 0x64748BFF),
        };
    }

    /// The chosen clip decoded from disk with the screen's own renderer, or null if it cannot
    /// be decoded. Used only in the canvas, never on touch screens.
    public static FrameworkElement? Clip(string path)
    {
        // A path that does not resolve, or an image that does not load, returns null so callers
        // fall back to the designed look.
        string? file = Platform.Resolve(path);
        if (file is null) return null;
        if (!ClipPreview.IsVideo(file))
        {
            var bitmap = Platform.LoadBitmap(file);
            return bitmap is null ? null : new Image { Source = bitmap, Stretch = Stretch.Fill };
        }
        var media = new MediaElement
        {
            Source = new Uri(Path.GetFullPath(file)),
            LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
            IsMuted = true, Stretch = Stretch.Fill,
        };
        // Loops the clip by rewinding to the start and playing again whenever it ends.
        media.MediaEnded += (_, _) => { media.Position = TimeSpan.Zero; media.Play(); };
        // With Manual behaviour nothing plays by itself, so playback starts on Loaded and the
        // clip is closed on Unloaded, which releases its decoder and file; a preview shown again
        // opens it anew on Play.
        media.Loaded += (_, _) => media.Play();
        media.Unloaded += (_, _) => media.Close();
        return media;
    }

    /// <summary>
    /// The corner radius and the label size both scale with px, so the button keeps its shape at
    /// any layout size.
    /// </summary>
    private static FrameworkElement PlainButton(string label, uint color, double size, double px)
    {
        var el = new Border { Background = Rgba(color), CornerRadius = new CornerRadius(13 * px) };
        el.Child = Text(label, size * px);
        return el;
    }

    /// Centred text with a soft drop shadow behind it.
    private static FrameworkElement Text(string s, double size, uint color = 0xFFFFFFFF)
    {
        // Both layers come from this one builder and differ only in brush, so the shadow wraps and
        // aligns exactly like the text.
        TextBlock Block(Brush brush) =>
            new TextBlock
            {
                Text = s, FontFamily = new FontFamily("Segoe UI"), FontSize = Math.Max(1, size),
                Foreground = brush, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        // The shadow is offset by 3% of the font size, so 48-point text gets a shift of 1.44 units
        // right and down.
        var shadow = Block(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)));
        shadow.RenderTransform = new TranslateTransform(size * 0.03, size * 0.03);
        // Not hit-testable, so clicks pass through the label to whatever lies beneath it.
        var grid = new Grid { IsHitTestVisible = false };
        grid.Children.Add(shadow);
        grid.Children.Add(Block(Rgba(color)));
        return grid;
    }

    /// <summary>
    /// A zero fill such as the branding logo's 0x00000000 gives a transparent panel that shows only
    /// its caption.
    /// </summary>
    private static FrameworkElement Panel(uint fill, string label, double px, uint textColor) =>
        new Border
        {
            Background = Rgba(fill), CornerRadius = new CornerRadius(13 * px),
            Child = new TextBlock
            {
                Text = label, FontSize = 26 * px, Foreground = Rgba(textColor),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8 * px),
            },
        };

    /// <summary>
    /// Star-sized top row for the photo and a fixed 40*px caption row; the white padded border
    /// around a grey gradient imitates a printed photo.
    /// </summary>
    private static FrameworkElement PrintCard(string label, double px)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40 * px) });
        grid.Children.Add(new Border
        {
            Background = Brushes.White, Padding = new Thickness(6 * px),
            Child = new Border { Background = new LinearGradientBrush(Color.FromRgb(148, 163, 184), Color.FromRgb(71, 85, 105), 60) },
        });
        var caption = Text(label, 24 * px);
        Grid.SetRow(caption, 1);
        grid.Children.Add(caption);
        return grid;
    }

    private static FrameworkElement Qr()
    {
        // Drawn on a 21x21 grid, the module count of the smallest QR symbol, then scaled by the
        // Viewbox.
        var canvas = new Canvas { Width = 21, Height = 21, Background = Brushes.White };
        // Draws three corner finder marks, each a 7x7 black square with a 5x5 white square and a
        // 3x3 black centre nested one unit apart.
        foreach (var (x, y) in new[] { (1, 1), (13, 1), (1, 13) })
        {
            var dark = new Rectangle { Width = 7, Height = 7, Fill = Brushes.Black };
            var white = new Rectangle { Width = 5, Height = 5, Fill = Brushes.White };
            var inner = new Rectangle { Width = 3, Height = 3, Fill = Brushes.Black };
            Canvas.SetLeft(dark, x); Canvas.SetTop(dark, y);
            Canvas.SetLeft(white, x + 1); Canvas.SetTop(white, y + 1);
            Canvas.SetLeft(inner, x + 2); Canvas.SetTop(inner, y + 2);
            canvas.Children.Add(dark); canvas.Children.Add(white); canvas.Children.Add(inner);
        }
        // The fixed seed gives the same dot pattern on every call, so the preview does not change
        // when redrawn.
        var random = new Random(7);
        for (int n = 0; n < 70; n++)
        {
            int x = random.Next(21), y = random.Next(21);
            // Skips the 9x9 corner zones around the finders. The 70 tries can repeat cells, so
            // fewer than 70 distinct dots may appear.
            if ((x < 9 && y < 9) || (x > 11 && y < 9) || (x < 9 && y > 11)) continue;
            var dot = new Rectangle { Width = 1, Height = 1, Fill = Brushes.Black };
            Canvas.SetLeft(dot, x); Canvas.SetTop(dot, y);
            canvas.Children.Add(dot);
        }
        return new Viewbox { Stretch = Stretch.Fill, Child = canvas };
    }

    /// This workflow's attract clip, if one is chosen: the playlist's first attract item,
    /// falling back to the workflow background image.
    public static string AttractClip(Settings s)
    {
        var first = s.Workflow.States.FirstOrDefault(x => x.Feature == FeatureType.Attract);
        if (first is null) return "";
        // Uses the first non-empty playlist entry, else the background path. A workflow with no
        // attract state yields "".
        return first.Playlist.FirstOrDefault(p => p != "") ?? first.BackgroundPath;
    }

    /// A whole screen at its real layout size, for the workflow preview canvas. Each element
    /// draws inside its own rectangle, so the tree of a region stays bounded and only the
    /// canvas scales.
    public static FrameworkElement Screen(Settings s, string screenName)
    {
        double baseW = s.LayoutWidth, baseH = s.LayoutHeight;
        // ratio is height over width, so a value above 1 means a portrait layout.
        double px = Math.Min(baseW, baseH) / 1080, ratio = baseH / baseW;
        var canvas = new Canvas { Width = baseW, Height = baseH, Background = Background, ClipToBounds = true };
        // Each element gets at least 1x1 size and sits at the layout coordinates of its region.
        void Add(FrameworkElement el, double x, double y, double w, double h)
        {
            el.Width = Math.Max(1, w); el.Height = Math.Max(1, h);
            Canvas.SetLeft(el, x); Canvas.SetTop(el, y); canvas.Children.Add(el);
        }
        if (screenName == "Attract")
        {
            string clipPath = AttractClip(s);
            var clip = clipPath?.Length > 0 ? Clip(clipPath) : null;
            if (clip is not null) Add(clip, 0, 0, baseW, baseH);
            else Add(Text("Touch to start", 48 * px), 0, baseH * 0.8, baseW, baseH * 0.1);
            return new Viewbox { Stretch = Stretch.Fill, Child = canvas };
        }
        // screenName must match a known screen, because First throws when nothing matches.
        var screen = ScreenLayout.Screens.First(x => x.Name == screenName);
        if (screenName == "Filters")
        {
            canvas.Children.Add(new Rectangle { Width = baseW, Height = baseH, Fill = Rgba(0x0F172AF2) });
            (double X, double Y, double W, double H)[] slots = ratio > 1
                ? [(0.15, 0.14, 0.7, 0.3), (0.15, 0.48, 0.7, 0.3)]
                : [(0.08, 0.17, 0.39, 0.58), (0.53, 0.17, 0.39, 0.58)];
            string[] labels = ["Colour", "Black & white"];
            // Portrait stacks the two cards; landscape puts them side by side. At 1080x1920 the
            // first card is at (162, 268.8) and measures 756x576.
            for (int n = 0; n < 2; n++)
                Add(PrintCard(labels[n], px), slots[n].X * baseW, slots[n].Y * baseH, slots[n].W * baseW, slots[n].H * baseH);
            var header = s.Region("print/Flash - Header");
            // The header file is used only when the region is on and the file decodes; otherwise
            // the default header text is drawn.
            if (header.On && header.File != "" && Clip(header.File) is { } headerClip) Add(headerClip, header.X, header.Y, header.W, header.H);
            else Add(Text("Choose a print style", 48 * px), 0, baseH * 0.02, baseW, baseH * 0.1);
            var cancel = s.Region("print/Flash - Cancel");
            // The cancel file is used whenever it is set and decodes, whether or not its region is
            // on.
            if (cancel.File != "" && Clip(cancel.File) is { } cancelClip) Add(cancelClip, cancel.X, cancel.Y, cancel.W, cancel.H);
            else
            {
                // Both orientations give the same button size: at 1920x1080 and at 1080x1920 the
                // width is 307.2 and the height 108.
                double cbw = 0.16 * baseW * (16.0 / 9) / Math.Max(baseW / baseH, 1), cbh = 0.10 * baseH * Math.Min(baseW / baseH, 1);
                Add(PlainButton("Cancel", Slate, 32, px), (baseW - cbw) / 2, (ratio > 1 ? 0.84 : 0.83) * baseH, cbw, cbh);
            }
            return new Viewbox { Stretch = Stretch.Fill, Child = canvas };
        }
        if (screenName == "Review Screen")
        {
            double bw = 0.84 * baseW, bh = 0.72 * baseH, bx = 0.08 * baseW, by = 0.11 * baseH;
            // Fits a 3:2 card inside the box and centres it. At 1920x1080 the box is 1612.8x777.6,
            // the card 1166.4x777.6, and it sits at (376.8, 118.8).
            double cw = Math.Min(bw, bh * 1.5), ch = cw / 1.5, cx = bx + (bw - cw) / 2, cy = by + (bh - ch) / 2;
            Add(new Border { Background = Brushes.White, Padding = new Thickness(10 * px), Child = new Border { Background = new LinearGradientBrush(Color.FromRgb(148, 163, 184), Color.FromRgb(71, 85, 105), 60) } }, cx, cy, cw, ch);
            var retake = s.Region("review/Retake Button");
            if (retake.On)
            {
                // The retake button is capped at 90% of the card's width and 35% of its height,
                // then centred along the card's bottom edge with a gap of 1.2% of the screen
                // height.
                double rw = Math.Min(cw * 0.9, retake.W), rh = Math.Min(ch * 0.35, retake.H);
                Add(Region("review/Retake Button", retake, baseW, baseH), cx + (cw - rw) / 2, cy + ch - rh - 0.012 * baseH, rw, rh);
            }
        }
        // The review branch does not return, so the review screen also gets its element loop.
        foreach (var m in screen.Metas)
        {
            // Elements marked ClipOnly or Filter are skipped here.
            if (m.ClipOnly || m.Filter) continue;
            var r = s.Region(m.Key);
            // Always-on elements are drawn even when their region is off. Settings are passed on
            // so the animation slot can find the attract clip.
            if (r.On || m.AlwaysOn) Add(Region(m.Key, r, baseW, baseH, false, s), r.X, r.Y, r.W, r.H);
        }
        // The canvas stays at layout size, and only this Viewbox stretches it to fit the host.
        return new Viewbox { Stretch = Stretch.Fill, Child = canvas };
    }
}
