/*
 * Builds the Screens settings page: ScreenLayout turns each entry of the static Screens table into
 * a Pane, and each Pane turns each region Meta into a box on a preview canvas plus an editor
 * group. Each region's switch, number boxes, canvas box and dropdown read and write the one
 * ScreenRegion object stored in settings.ScreenLayout, which keeps them in step. Regions missing
 * from settings are created with defaults while the page is built, so building the page alone adds
 * entries to settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoRa;

/// <summary>
/// Lays out the Screens page: for each customer-facing screen, a preview panel
/// with a draggable/resizable box per region. Regions backed by a media folder
/// carry a dropdown to pick a file from it, and filter regions pick one of the
/// ready-made filters; the settings key stores the choice, "" meaning none.
/// </summary>
sealed class ScreenLayout {
  /// <summary>One page per screen, in the order of <see cref="Screens"/>.</summary>
  public readonly UIElement[] Pages;

  public ScreenLayout(Settings settings) {
    // Pages are built eagerly, one per Screens entry in order, and each Pane reads the layout size
    // and orientation only here, at construction.
    Pages = Screens.Select(s => (UIElement)new Pane(settings, s.Metas, s.Note)).ToArray();
  }

  /// <summary>One box in the pane: its settings key (screen/Name), the media
  /// folder behind its file dropdown or null, a Filter choice, a clip-only box
  /// (not placed on the preview; its file plays in a small box under the
  /// editor), always-on buttons which aren't an option, and a note under the
  /// editor saying what uses it.</summary>
  public record Meta(string Key, string? Folder, bool Filter = false, bool ClipOnly = false, bool AlwaysOn = false, string? Hint = null);

  /// <summary>The Screens in pages: a title, a note shown above the preview,
  /// and the regions laid out on it.</summary>
  public static readonly (string Name, string? Note, Meta[] Metas)[] Screens = [
    ("Animation Screens", "Not used by the booth yet: animations still play full screen.",
      [new("animation/Animation", null, Hint: "Plays the workflow's animation"),
       new("animation/Branding Logo", "Branding")]),
    ("Selection Screen", null, [
      new("selection/Selection Flash", "Selection"),
      new("selection/Live Preview", null, Hint: "Shows the camera"),
      new("selection/Single Shot", "ActionButtons"),
      new("selection/Multi Shot", "ActionButtons"),
      new("selection/Strip Prints", "ActionButtons"),
      new("selection/GIF", "ActionButtons", Hint: "4 photos made into a looping GIF"),
      new("selection/Boomerang", "ActionButtons", Hint: "A quick burst played forwards and back"),
      new("selection/AI FX", "ActionButtons", Hint: "Shown when AI FX is set up (AI FX page)"),
    ]),
    ("Review Screen", "\"How does it look?\": the print with a Retake button on each photo.", [
      new("review/Header", "Headers"),
      new("review/Retake Button", "ActionButtons", ClipOnly: true, Hint: "Placed on each photo; W × H sets its size"),
      new("review/Continue Button", "ActionButtons", AlwaysOn: true),
    ]),
    ("Result Screen", "The finished photo with Print / Email / WhatsApp / Done.", [
      new("result/Header", "Headers"),
      new("result/Photo", null, Hint: "The finished print"),
      new("result/Print Button", "ActionButtons"),
      new("result/Email Button", "ActionButtons", Hint: "Shown when email is set up"),
      new("result/WhatsApp Button", "ActionButtons", Hint: "Shown when WhatsApp is set up"),
      new("result/Text Button", "ActionButtons", Hint: "Shown when the gallery and a text provider are set up"),
      new("result/QR Code", null, Hint: "The guest's gallery link, once published"),
      new("result/Done Button", "ActionButtons", AlwaysOn: true),
    ]),
    ("Filters", "Filters guests can choose on the review screen. Set one or more of Filter 1–3 (and leave them On) and the review screen shows a live preview of each beside the print, with Colour (the original) first. With none set, there are no filter buttons. Only the filter choice and On / Off are used: the booth places the buttons itself. The Flash header and Cancel dress the \"Choose a print style\" screen (Options › Print Settings).", [
      new("print/Preview - Colour", null, Filter: true),
      new("print/Preview - Filter 1", null, Filter: true),
      new("print/Preview - Filter 2", null, Filter: true),
      new("print/Preview - Filter 3", null, Filter: true),
      new("print/Flash - Header", "Headers", Hint: "Title of the \"Choose a print style\" screen"),
      new("print/Flash - Cancel", "ActionButtons", AlwaysOn: true, Hint: "Closes the \"Choose a print style\" screen"),
    ])];

  /// <summary>The ready-made filters a Filter region can pick; "None" stores "".</summary>
  static readonly string[] Filters = ["None", "Greyscale", "Sepia", "Black & White", "Sketch", "Vintage"];

  /// <summary>One screen's page: the note, the preview with a box per region,
  /// and an editor per region for On / Off, position, size and its file or filter.</summary>
  sealed class Pane : DockPanel {
    public Pane(Settings settings, Meta[] regions, string? note) {
      var top = new StackPanel();
      if (note != null) top.Children.Add(Ui.Hint(note));
      // The canvas works in layout units (LayoutWidth × LayoutHeight) and is drawn 520 high for
      // portrait layouts and 300 otherwise.
      var canvas = new EditCanvas(settings.LayoutWidth, settings.LayoutHeight) {
        RaiseOnSelect = true, Height = settings.PortraitLayout ? 520 : 300,
        Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Left };
      canvas.Canvas.Background = BoothLook.Background;
      top.Children.Add(canvas);
      var boxes = new WrapPanel();
      foreach (var m in regions) {
        // A missing region is created from ScreenLayouts.Default and stored back, so every handler
        // below captures the same object that settings holds.
        if (!settings.ScreenLayout.TryGetValue(m.Key, out var reg)) {
          var def = ScreenLayouts.Default(m.Key, settings.LayoutWidth, settings.LayoutHeight);
          settings.ScreenLayout[m.Key] = reg = new ScreenRegion(def.X, def.Y, def.W, def.H);
        }
        // Drops the screen prefix, e.g. "selection/Live Preview" gives "Live Preview"; with no '/'
        // IndexOf returns -1, the slice starts at 0 and the whole key is kept.
        var name = m.Key[(m.Key.IndexOf('/') + 1)..];
        var media = new Grid();
        EditItem? item = null;
        // The media grid goes into this border only for placed regions; clip-only regions put it
        // in the editor's black box instead, since a WPF element can have just one parent.
        var border = new Border { Background = Brushes.Transparent, Child = m.ClipOnly ? null : media, ToolTip = name };
        if (!m.ClipOnly) {
          // item stays null for clip-only regions, which is why the handlers below check it before
          // use.
          item = new EditItem("region", border, 18) { Label = name, ShowFrame = false };
          item.SetGeom(reg.X, reg.Y, reg.W, reg.H, 0);
          // Off regions are dimmed to 0.35; AlwaysOn keeps them at full opacity whatever reg.On
          // holds.
          item.Opacity = reg.On || m.AlwaysOn ? 1 : 0.35;
          canvas.Add(item, 1);
        }
        // For AlwaysOn the switch is shown checked but disabled, so Click never fires and the
        // stored reg.On is left as it was.
        var on = new CheckBox { Content = m.AlwaysOn ? "Always on" : "On", IsChecked = reg.On || m.AlwaysOn,
          IsEnabled = !m.AlwaysOn, Style = Ui.StyleRes("Switch") };
        if (m.AlwaysOn) on.ToolTip = "Guests need this button to carry on, so it's always shown.";
        on.Click += (_, _) => {
          // An indeterminate (null) state counts as off.
          reg.On = on.IsChecked.GetValueOrDefault();
          if (item != null) item.Opacity = reg.On ? 1 : 0.35;
        };
        var xywh = new[] { Ui.Num(78), Ui.Num(78), Ui.Num(78), Ui.Num(78) };
        // Sync writes all four boxes, and each write raises TextChanged; this flag stops those
        // events from parsing a mix of new and old values and writing it back into reg.
        var syncing = false;
        void Sync() {
          syncing = true;
          xywh[0].Text = $"{reg.X:0}";
          xywh[1].Text = $"{reg.Y:0}";
          xywh[2].Text = $"{reg.W:0}";
          xywh[3].Text = $"{reg.H:0}";
          syncing = false;
        }
        Sync();
        foreach (var box in xywh)
          box.TextChanged += (_, _) => {
            // All four boxes must parse before anything changes, so a half-typed number leaves the
            // region as it was. W and H are raised to at least 10, so typing 4 stores 10 while the
            // box still shows 4 until the next Sync.
            if (syncing || !Ui.TryNum(xywh[0], out var x) || !Ui.TryNum(xywh[1], out var y)
                || !Ui.TryNum(xywh[2], out var w) || !Ui.TryNum(xywh[3], out var h)) return;
            (reg.X, reg.Y, reg.W, reg.H) = (x, y, Math.Max(10, w), Math.Max(10, h));
            item?.SetGeom(reg.X, reg.Y, reg.W, reg.H, 0);
          };
        if (item != null)
          canvas.ItemChanged += changed => {
            if (changed != item) return;
            (reg.X, reg.Y, reg.W, reg.H) = (item.X, item.Y, item.W, item.H);
            Sync();
          };
        // Maps file name to full path, ignoring case; when two files in the folder share a name,
        // the first path listed wins.
        var files = m.Folder == null
          ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
          : Media.Files(m.Folder).GroupBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A stored file missing from the folder listing is added under its own name, so the
        // dropdown still shows it and keeps it when selected.
        if (!m.Filter && reg.File != "" && !files.ContainsKey(Path.GetFileName(reg.File)))
          files[Path.GetFileName(reg.File)] = reg.File;
        // Rebuilds the preview: clip-only regions show a clip only when a file is set and
        // BoothLook.Clip returns one, other regions get their whole look from BoothLook.Region.
        void Show() {
          media.Children.Clear();
          if (m.ClipOnly) {
            if (reg.File != "" && BoothLook.Clip(reg.File) is { } clip) media.Children.Add(clip);
          } else {
            media.Children.Add(BoothLook.Region(m.Key, reg, settings.LayoutWidth, settings.LayoutHeight, m.Filter, settings));
          }
        }
        ComboBox? pick = null;
        if (m.Filter || m.Folder != null) {
          // Filter regions offer the fixed Filters list; file regions offer "(none)" followed by
          // the file names.
          string[] choices = m.Filter ? Filters : new[] { "(none)" }.Concat(files.Keys).ToArray();
          var combo = new ComboBox { ItemsSource = choices, Margin = new Thickness(0, 4, 0, 0),
            ToolTip = m.Folder != null ? "Files from the " + m.Folder + " folder (Add Files tab)" : null };
          pick = combo;
          string current = m.Filter ? (reg.File == "" ? "None" : reg.File) : reg.File == "" ? "(none)" : Path.GetFileName(reg.File);
          // Matching ignores case; an unmatched value shows the first choice, but reg.File only
          // changes once the user picks something, because the handler is attached after this
          // line.
          combo.SelectedItem = choices.FirstOrDefault(c => c.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
          combo.SelectionChanged += (_, _) => {
            var chosen = combo.SelectedItem as string ?? "";
            // A filter stores its name, with "None" stored as ""; a file stores its full path, and
            // a name not in files, such as "(none)", stores "".
            reg.File = m.Filter ? (chosen == "None" ? "" : chosen) : files.TryGetValue(chosen, out var f) ? f : "";
            Show();
          };
        }
        Show();
        // The Animation preview is rebuilt every time this page becomes visible, not only once at
        // build time.
        if (m.Key == "animation/Animation")
          IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Show(); };
        var editor = new StackPanel();
        editor.Children.Add(on);
        // Clip-only regions are never placed, so only W and H are offered for them.
        if (!m.ClipOnly) editor.Children.Add(Ui.Row(new UIElement[] { Ui.Label("X"), xywh[0], Ui.Label("Y"), xywh[1] }));
        editor.Children.Add(Ui.Row(new UIElement[] { Ui.Label("W"), xywh[2], Ui.Label("H"), xywh[3] }));
        if (pick != null) editor.Children.Add(pick);
        if (m.Hint != null)
          editor.Children.Add(new TextBlock { Text = m.Hint, FontSize = 12, Foreground = Ui.Res("TextMuted"),
            Margin = new Thickness(2, 8, 0, 4), TextWrapping = TextWrapping.Wrap });
        if (m.ClipOnly)
          editor.Children.Add(new Border { Height = 70, Margin = new Thickness(0, 6, 0, 0), Background = Brushes.Black,
            CornerRadius = new CornerRadius(6), Child = media });
        // Each region's editor is a 250-wide group, wrapped across the page under the preview.
        boxes.Children.Add(new GroupBox { Header = name, Content = editor, Width = 250, Margin = new Thickness(0, 0, 10, 10) });
      }
      var content = new StackPanel { Margin = new Thickness(0, 0, 12, 16) };
      content.Children.Add(top);
      content.Children.Add(boxes);
      content.Children.Add(Ui.Hint("Changes are kept with the Save button at the top; the booth uses them next time it starts."));
      // The whole page scrolls vertically when it is taller than the window.
      Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
  }
}
