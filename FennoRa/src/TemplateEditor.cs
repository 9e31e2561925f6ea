/*
 * A WPF panel that edits a PrintTemplate in place by drawing it on an EditCanvas and writing
 * canvas changes back. Rebuild redraws the canvas from the template, and Sync copies every canvas
 * item back into tpl.Elements. The X/Y/W/H/rotation boxes follow the selection through SyncProps
 * and push edits through ApplyProps, with the syncing flag keeping them from feeding back.
 * LoadPresetFile replaces the template from a ZIP, .preset, coordinates.txt or exported JSON,
 * copying its assets into the media folder through Keep. ExportZip writes the template as JSON
 * together with its asset files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FennoRa;

/// <summary>Template editor: place/size/rotate photo slots, text and PNG overlays on the size canvas.</summary>
internal sealed class TemplateEditor : DockPanel
{
    /// <summary>
    /// Preset canvas sizes in pixels. The combo box shows a preset only when the template's width
    /// and height match one exactly.
    /// </summary>
    private static readonly (string Name, int W, int H)[] Sizes =
    {
        ("2×6 strip", 600, 1800), ("4×6 portrait", 1200, 1800), ("6×4 landscape", 1800, 1200), ("Square", 1200, 1200),
    };

    /// <summary>
    /// This is the caller's template object; size changes, Sync and loads all write straight into
    /// it.
    /// </summary>
    private readonly PrintTemplate tpl;
    /// <summary>
    /// Used only for the default export file name, with its spaces removed.
    /// </summary>
    private readonly string mode;
    private readonly EditCanvas canvas;
    private readonly ComboBox size;
    private readonly TextBox px = Ui.Num(70), py = Ui.Num(70), pw = Ui.Num(70), ph = Ui.Num(70), pr = Ui.Num(70);
    private bool syncing;
    /// <summary>
    /// Z-order counter for placed items, reset by Rebuild. Items stack in tpl.Elements order,
    /// between the background at -999 and the overlay at 10000.
    /// </summary>
    private int nextZ = 1;
    private double CW => canvas.Canvas.Width;
    private double CH => canvas.Canvas.Height;

    public TemplateEditor(PrintTemplate tpl, string mode)
    {
        this.tpl = tpl;
        this.mode = mode;
        canvas = new(tpl.Width, tpl.Height) { Margin = new(0, 6, 0, 6) };

        size = new()
        {
            Width = 150,
            Margin = new(0, 0, 6, 0),
            ItemsSource = Sizes.Select(s => s.Name).ToList()
        };
        // FindIndex gives -1 for a non-preset size, which leaves the combo empty. This runs before
        // the handler below is attached, so it does not trigger a Rebuild.
        size.SelectedIndex = Array.FindIndex(Sizes, s => s.W == tpl.Width && s.H == tpl.Height);
        size.SelectionChanged += (_, _) =>
        {
            // Only the canvas size changes; element coordinates are kept as they are, not scaled.
            // An index of -1, set when a loaded template has a non-preset size, is ignored here.
            if (size.SelectedIndex >= 0) { (tpl.Width, tpl.Height) = (Sizes[size.SelectedIndex].W, Sizes[size.SelectedIndex].H); Rebuild(); }
        };

        // The Text button places its box inset by 10% at 80% width and 8% height; on 1200×1800
        // that is x=120, y=180, w=960, h=144. Delete runs Sync before Rebuild so the remaining
        // photo slots get renumbered in order.
        WrapPanel tools = new() { Margin = new(0, 0, 0, 6) };
        foreach (var c in new UIElement[]
        {
            Ui.Label("Size"), size,
            Ui.Btn("Load template", LoadPreset, style: "Ghost", glyph: "\uE8E5"),
            Ui.Btn("Photo slot", AddSlot, style: "Ghost", glyph: "\uE710"),
            Ui.Btn("Text", () => { canvas.Select(AddText("Your text", CW * .1, CH * .1, CW * .8, CH * .08)); Sync(); }, style: "Ghost", glyph: "\uE8D2"),
            Ui.Btn("Add PNG", ImportImages, style: "Ghost", glyph: "\uEB9F"),
            Ui.Btn("Delete", () => { if (canvas.Selected is { } s) { canvas.Canvas.Children.Remove(s); Sync(); Rebuild(); } }, style: "Ghost", glyph: "\uE74D"),
            Ui.Btn("Clear background", () => { tpl.Background = tpl.Overlay = ""; Rebuild(); }, style: "Ghost", glyph: "\uE894"),
            Ui.Btn("Export ZIP", ExportZip, style: "Ghost", glyph: "\uE898")
        })
        {
            if (c is FrameworkElement fe) fe.Margin = new(0, 0, 8, 8);
            tools.Children.Add(c);
        }
        DockPanel.SetDock(tools, Dock.Top);
        Children.Add(tools);

        var props = Ui.Row(Ui.Label("Selected:"), Ui.Label("X"), px, Ui.Label("Y"), py, Ui.Label("W"), pw,
            Ui.Label("H"), ph, Ui.Label("Rotation"), pr,
            new TextBlock
            {
                Text = "Photo slots fill in number order. Changes are kept when you press Save.",
                Foreground = Ui.Res("TextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(12, 0, 0, 0)
            });
        DockPanel.SetDock(props, Dock.Bottom);
        Children.Add(props);
        Children.Add(canvas);

        // Every keystroke calls ApplyProps; text that does not yet parse as a number is simply
        // ignored there.
        foreach (TextBox b in new[] { px, py, pw, ph, pr }) b.TextChanged += (_, _) => ApplyProps();
        canvas.SelectionChanged += SyncProps;
        // Fired when an item is moved or resized on the canvas itself: the boxes are refreshed
        // first, then the template is updated.
        canvas.ItemChanged += _ =>
        {
            SyncProps();
            Sync();
        };

        Rebuild();
    }

    /// <summary>
    /// Rebuilds the whole canvas from tpl, so anything not yet written back by Sync is lost.
    /// </summary>
    private void Rebuild()
    {
        canvas.Clear(tpl.Width, tpl.Height);
        canvas.Canvas.Background = Brushes.White;
        nextZ = 1;

        // The background and overlay images are not hit-test visible, so clicks pass through them
        // to the items. At z -999 and 10000 they stay below and above every placed item.
        if (Platform.LoadBitmap(tpl.Background) is { } bg)
            canvas.Add(new Image { Source = bg, Width = CW, Height = CH, Stretch = Stretch.Fill, IsHitTestVisible = false }, -999);

        // Slots are numbered 1, 2, … in the order they appear in Elements. Elements with any other
        // Kind, and images whose file does not load, are not placed, so the next Sync drops them
        // from the template.
        var n = 0;
        foreach (var e in tpl.Elements)
            if (e.Kind == "slot") AddItem(Slot(++n), e.X, e.Y, e.W, e.H, e.Rot);
            else if (e.Kind == "text") AddText(e.Text, e.X, e.Y, e.W, e.H, e.Rot);
            else if (e.Kind == "image") AddImage(e.Path, e.X, e.Y, e.W, e.H, e.Rot);

        if (Platform.LoadBitmap(tpl.Overlay) is { } ol)
            canvas.Add(new Image { Source = ol, Width = CW, Height = CH, Stretch = Stretch.Fill, IsHitTestVisible = false }, 10000);
        SyncProps();
    }

    private void Sync()
    {
        // Positions and sizes are rounded to whole pixels; rotation is kept as is. Label carries
        // the text or the image path, depending on the kind.
        tpl.Elements = canvas.Items.Select(it => new TemplateElement
        {
            Kind = it.Kind, X = Math.Round(it.X), Y = Math.Round(it.Y), W = Math.Round(it.W), H = Math.Round(it.H),
            Rot = it.Rot, Text = it.Kind == "text" ? it.Label : "", Path = it.Kind == "image" ? it.Label : ""
        }).ToList();
    }

    /// <summary>
    /// A translucent blue box. The Viewbox scales its "PHOTO n" label to fit whatever size the slot
    /// is given.
    /// </summary>
    private static UIElement Slot(int n) => new Border
    {
        Background = new SolidColorBrush(Color.FromArgb(50, 45, 108, 240)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(200, 45, 108, 240)),
        BorderThickness = new(4),
        Child = new Viewbox
        {
            Margin = new(30),
            Child = new TextBlock { Text = $"PHOTO {n}", Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)) }
        }
    };

    private EditItem AddItem(UIElement content, double x, double y, double w, double h, double rot = 0,
        string kind = "slot")
    {
        // Handle size grows with the canvas but has a minimum of 18. At 1200×1800 it is 1200/45 ≈
        // 26.7; on a 600×1800 strip, 600/45 ≈ 13.3 becomes 18.
        EditItem it = new(kind, content, Math.Max(18, Math.Min(CW, CH) / 45));
        it.SetGeom(x, y, w, h, rot);
        canvas.Add(it, nextZ++);
        return it;
    }

    private void AddSlot()
    {
        // Height is taken from the width (CW*.45), not from CH. On 1200×1800 this gives a 720×540
        // slot at (240, 360).
        var n = canvas.Items.Count(i => i.Kind == "slot") + 1;
        canvas.Select(AddItem(Slot(n), CW * .2, CH * .2, CW * .6, CW * .45, 0, "slot"));
        Sync();
    }

    private EditItem AddText(string text, double x, double y, double w, double h, double rot = 0)
    {
        // The Viewbox stretches the text to fill the box, so the box height effectively sets the
        // font size.
        EditItem it = AddItem(new Viewbox { Child = new TextBlock { Text = text, Foreground = Brushes.Black, FontWeight = FontWeights.Bold } }, x, y, w, h, rot, "text");
        it.Label = text;
        return it;
    }

    private void AddImage(string path, double x, double y, double w, double h, double rot = 0)
    {
        // If the file cannot be loaded as a bitmap, nothing is added.
        if (Platform.LoadBitmap(path) is { } src)
            AddItem(new Image { Source = src, Stretch = Stretch.Uniform }, x, y, w, h, rot, "image").Label = path;
    }

    /// <summary>
    /// Returns the path of the kept copy. For example, a different "logo.png" already present
    /// becomes "logo (2).png", then "logo (3).png", and so on.
    /// </summary>
    internal static string Keep(string file, string folder) // copy asset into the app's media folder
    {
        var dir = Media.Dir(folder);
        Directory.CreateDirectory(dir);
        var dst = Path.Combine(dir, Path.GetFileName(file));
        // Another picture already kept under the same name gets a numbered name instead of being
        // overwritten, so the templates that use it keep their image; the same picture again
        // keeps its name.
        for (var n = 2; File.Exists(dst) && !File.ReadAllBytes(dst).AsSpan().SequenceEqual(File.ReadAllBytes(file)); n++)
            dst = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(file)} ({n}){Path.GetExtension(file)}");
        // A file that is already the kept copy is not copied, since copying a file onto itself
        // throws.
        if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            File.Copy(file, dst, true);
        return dst;
    }

    private void ImportImages()
    {
        OpenFileDialog dlg = new() { Title = "Add PNG (sticker, logo, frame)", Filter = "Images|*.png;*.jpg;*.jpeg", Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        var offset = 0.0;
        foreach (var f in dlg.FileNames)
        {
            // Unreadable files are skipped before anything is copied into the media folder.
            if (Platform.LoadBitmap(f) is not { } src) continue;
            var path = Keep(f, "Overlays");
            var w = CW * .5;
            // Keeps the aspect ratio at half the canvas width: an 800×400 PNG on a 1200-wide
            // canvas becomes 600×300. Max(1, …) avoids dividing by zero.
            var h = w * src.PixelHeight / Math.Max(1, src.PixelWidth);
            AddImage(path, CW * .25 + offset, CH * .25 + offset, w, h);
            // Each further file is shifted 40 px down and right so the imported images don't stack
            // exactly.
            offset += 40;
        }
        Sync();
    }

    private void SyncProps()
    {
        // While the boxes are written one by one, ApplyProps would otherwise apply a mix of new
        // and old values to the selection.
        syncing = true;
        EditItem? s = canvas.Selected;
        foreach (TextBox b in new[] { px, py, pw, ph, pr }) b.IsEnabled = s != null;
        if (s != null)
        {
            // The "0" format shows whole numbers only, so editing any one box applies the rounded
            // values of all five.
            px.Text = $"{s.X:0}";
            py.Text = $"{s.Y:0}";
            pw.Text = $"{s.W:0}";
            ph.Text = $"{s.H:0}";
            pr.Text = $"{s.Rot:0}";
        }

        syncing = false;
    }

    private void ApplyProps()
    {
        if (syncing || canvas.Selected is not { } s) return;
        // All five boxes must parse, or the selection is left unchanged.
        if (Ui.TryNum(px, out var x) && Ui.TryNum(py, out var y) && Ui.TryNum(pw, out var w) &&
            Ui.TryNum(ph, out var h) && Ui.TryNum(pr, out var r))
        {
            s.SetGeom(x, y, w, h, r);
            Sync();
        }
    }

    private void LoadPreset()
    {
        OpenFileDialog dlg = new()
        {
            Title = "Load template", Filter = "Templates|*.zip;*.txt;*.preset"
        };
        if (dlg.ShowDialog() != true) return;
        if (!LoadPresetFile(dlg.FileName)) MessageBox.Show("Could not load that template (no coordinates or background found).", "Load template");
    }

    private static string ResolveAsset(string stored, string dir)
    {
        // A stored path that no longer exists falls back to the first file with the same name
        // anywhere under dir. An empty name, or no match, gives "".
        if (stored != "" && File.Exists(stored)) return stored;
        var n = Path.GetFileName(stored);
        return n == "" ? "" : Directory.EnumerateFiles(dir, n, SearchOption.AllDirectories).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Patterns are tried in the order given, so a match for an earlier pattern wins over any match
    /// for a later one.
    /// </summary>
    private static string FindFirst(string dir, params string[] patterns) =>
        patterns.SelectMany(p => Directory.EnumerateFiles(dir, p, SearchOption.AllDirectories)).FirstOrDefault() ?? "";

    // PhotoBooth coordinates.txt -> same kv keys as .preset.
    private static Dictionary<string, string> KvFromCoordinates(string txt, string dir)
    {
        // n counts the "Photo…:" header lines seen so far. Key=value lines before the first header
        // are ignored. Under the second header, "X = 120" becomes xArea2 = 120; keys not in the
        // switch are dropped.
        Dictionary<string, string> kv = new();
        var n = 0;
        foreach (var raw in File.ReadLines(txt))
        {
            var line = raw.Trim();
            if (line.StartsWith("Photo", StringComparison.OrdinalIgnoreCase) && line.EndsWith(':')) { n++; continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0 || n == 0) continue;
            var k = line[..eq].Trim();
            var v = line[(eq + 1)..].Trim();
            var key = k switch { "X" => "xArea", "Y" => "yArea", "Width" => "widthArea", "Height" => "heightArea", "Rotation" => "rotation", _ => null };
            if (key != null) kv[key + n] = v;
        }

        // Without any photo header, the dictionary has no PrintTemplate key, so the background
        // lookup in LoadPresetFile finds nothing.
        if (n == 0) return kv;
        kv["numPhotos"] = n.ToString();
        kv["PrintTemplate"] = FindFirst(dir, "*background*.jpg", "*background*.jpeg", "*background*.png");
        var ov = FindFirst(dir, "*overlay*.png");
        kv["overlayFile"] = ov;
        // useOverlay is "1" only when an overlay file was found, matching how LoadPresetFile reads
        // .preset files.
        kv["useOverlay"] = ov == "" ? "0" : "1";
        return kv;
    }

    // "StripV3_overlay.png" / ".../StripV3/overlay.png" -> "StripV3"
    private static string DeriveTemplateName(string overlay, string bg, string src)
    {
        // Uses the overlay name, or the background name if there is no overlay, and strips at most
        // one suffix: "StripV3_overlay" becomes "StripV3". A name that is empty, or just "overlay"
        // or "background", falls back to the name of the loaded file.
        var b = Path.GetFileNameWithoutExtension(overlay != "" ? overlay : bg);
        foreach (var suffix in new[] { "_overlay", "_background" })
            if (b.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { b = b[..^suffix.Length]; break; }
        return b == "" || b.Equals("overlay", StringComparison.OrdinalIgnoreCase) || b.Equals("background", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(src) : b;
    }

    // Accepts the PhotoBooth export (.zip: coordinates.txt + overlay/background PNGs),
    // legacy .txt coordinates, or our own .preset.
    public bool LoadPresetFile(string path)
    {
        // Invariant culture so "12.5" parses the same under any locale; a missing or invalid value
        // gives 0.
        static double D(string? v) => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        Dictionary<string, string> kv = new();
        string Kv(string k) => kv.TryGetValue(k, out var v) ? v : "";
        var src = path;

        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            var tmp = Path.Combine(Path.GetTempPath(), "cbtpl_" + DateTime.Now.Ticks);
            // Any failure while extracting counts as a failed load.
            try { Platform.ExtractZip(path, tmp); } catch { return false; }
            // In a ZIP the first coordinates.txt, coordinates.json (our own export) or .preset found
            // at any depth decides the format, and its folder becomes the base for finding the
            // background and overlay.
            src = Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories)
                      .FirstOrDefault(f => Path.GetFileName(f).Equals("coordinates.txt", StringComparison.OrdinalIgnoreCase) ||
                                           Path.GetFileName(f).Equals("coordinates.json", StringComparison.OrdinalIgnoreCase) ||
                                           f.EndsWith(".preset", StringComparison.OrdinalIgnoreCase)) ?? "";
            if (src == "") return false;
        }

        // Base folder used to look up the background, the overlay and the image assets.
        var dir = Path.GetDirectoryName(Path.GetFullPath(src))!;

        if (src.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // Our own export holds the whole template; its files lie beside it and are kept under
            // Templates/<zip name>, as an imported PhotoBooth template's are.
            if (System.Text.Json.JsonSerializer.Deserialize<PrintTemplate>(File.ReadAllText(src)) is not { } saved) return false;
            // For example, "Party.zip" keeps its files under Templates/Party.
            var kept = Path.Combine("Templates", Path.GetFileNameWithoutExtension(path));
            // Assets that cannot be found become "", which leaves that background, overlay or
            // image empty.
            string Bring(string stored) => ResolveAsset(stored, dir) is { Length: > 0 } file ? Keep(file, kept) : "";
            foreach (var image in saved.Elements.Where(e => e.Kind == "image")) image.Path = Bring(image.Path);
            (tpl.Width, tpl.Height, tpl.Background, tpl.Overlay, tpl.Elements) = (saved.Width, saved.Height, Bring(saved.Background), Bring(saved.Overlay), saved.Elements);
            size.SelectedIndex = Array.FindIndex(Sizes, s => s.W == tpl.Width && s.H == tpl.Height);
            Rebuild();
            return true;
        }

        if (src.EndsWith(".preset", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var line in File.ReadLines(src))
            {
                var eq = line.IndexOf('=');
                // Lines starting with '[' are section headers and are skipped. A key that appears
                // again overwrites the earlier value.
                if (eq > 0 && !line.StartsWith('[')) kv[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        else kv = KvFromCoordinates(src, dir);

        // The background is required. Returning false here happens before tpl is touched, so a
        // failed load leaves the current template as it was.
        var bgSrc = ResolveAsset(Kv("PrintTemplate"), dir);
        if (Platform.LoadBitmap(bgSrc) is not { } bmp) return false;
        var ovSrc = Kv("useOverlay") == "1" ? ResolveAsset(Kv("overlayFile"), dir) : "";
        var bundle = Path.Combine("Templates", DeriveTemplateName(ovSrc, bgSrc, path));

        List<TemplateElement> el = new();
        // numPhotos is truncated to an integer. Areas with a width or height of zero or less are
        // skipped.
        for (var i = 1; i <= (int)D(Kv("numPhotos")); i++)
        {
            var w = D(Kv("widthArea" + i));
            var h = D(Kv("heightArea" + i));
            if (w > 0 && h > 0)
                el.Add(new() { X = D(Kv("xArea" + i)), Y = D(Kv("yArea" + i)), W = w, H = h, Rot = D(Kv("rotation" + i)) });
        }

        // Up to four texts. Each box is half the background's width, and its height is 1.4 times
        // the text size (size 50 gives 70), or 80 when no size is set.
        for (var i = 1; i <= 4; i++) // text overlays: position and content
            if (Kv("enableTemplateText" + i) == "1")
            {
                var textSize = D(Kv($"TemplateText{i}Size"));
                el.Add(new()
                {
                    Kind = "text", Text = Kv("TemplateText" + i),
                    X = D(Kv($"TemplateText{i}X")), Y = D(Kv($"TemplateText{i}Y")),
                    W = bmp.PixelWidth * 0.5, H = textSize > 0 ? textSize * 1.4 : 80
                });
            }

        (tpl.Width, tpl.Height) = (bmp.PixelWidth, bmp.PixelHeight);
        // The canvas takes the background's pixel size, and the assets are copied into
        // Templates/<derived name>.
        tpl.Background = Keep(bgSrc, bundle);
        tpl.Overlay = ovSrc != "" && File.Exists(ovSrc) ? Keep(ovSrc, bundle) : "";
        tpl.Elements = el;
        // This can fire the size handler, which writes the same size back and rebuilds.
        size.SelectedIndex = Array.FindIndex(Sizes, s => s.W == tpl.Width && s.H == tpl.Height);
        Rebuild();
        return true;
    }

    private void ExportZip()
    {
        SaveFileDialog dlg = new() { Title = "Export template ZIP", FileName = mode.Replace(" ", "") + "_template.zip", Filter = "Zip|*.zip" };
        if (dlg.ShowDialog() != true) return;
        // ZipArchiveMode.Create needs a new file, so an existing file is removed first.
        if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
        using ZipArchive zip = ZipFile.Open(dlg.FileName, ZipArchiveMode.Create);
        // The entry name matches what LoadPresetFile looks for, so an exported ZIP loads back. The
        // paths stored in the JSON are then matched by file name among the extracted files.
        using (StreamWriter w = new(zip.CreateEntry("coordinates.json").Open()))
            w.Write(System.Text.Json.JsonSerializer.Serialize(tpl, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Missing or empty asset paths are left out. Entries are stored under bare file names, so
        // two assets with the same name would collide. The PNGs placed on the print go too, so the
        // ZIP loads back on another PC.
        foreach (var p in new[] { tpl.Background, tpl.Overlay }.Concat(tpl.Elements.Where(e => e.Kind == "image").Select(e => e.Path)).Distinct().Where(File.Exists))
            zip.CreateEntryFromFile(p, Path.GetFileName(p));
    }
}
