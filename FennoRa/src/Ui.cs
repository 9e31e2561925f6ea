/*
 * Provides static factory helpers that build WPF controls styled from resources in
 * Application.Current.Resources, covering brushes, styles and the "Icons" font family. Field
 * helpers go through Bind, which creates two-way bindings that update the source on every change,
 * so edits reach the bound object immediately. Stepper combines Bind, Icon and Row, Form delegates
 * to Fields, and Card, Page and Section wrap already-built elements. Lookups happen at call time,
 * so the application's resources must be loaded before any helper runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using WMedia = System.Windows.Media;

namespace FennoRa;

/// <summary>
/// UI-toolkit pieces: the icon font, the accent, form rows and fields,
/// and the section cards the settings panels are built from.
/// </summary>
internal static class Ui {
  /// <summary>Named resource from the app theme.</summary>
  public static WMedia.Brush Res(string key) =>
    (WMedia.Brush)System.Windows.Application.Current.Resources[key];

  /// <summary>
  /// Looks up the key and casts it at call time, like Res, but as a Style.
  /// </summary>
  public static Style StyleRes(string key) => (Style)System.Windows.Application.Current.Resources[key];

  /// <summary>
  /// Looked up again on every access, not cached.
  /// </summary>
  public static WMedia.Brush Accent => Res("Primary");

  /// <summary>Icon-font glyph, sized to match adjacent text.</summary>
  public static TextBlock Icon(string glyph, double size = 16, WMedia.Brush fg = null) {
    var t = new TextBlock {
      Text = glyph,
      FontFamily = (WMedia.FontFamily)System.Windows.Application.Current.Resources["Icons"],
      FontSize = size,
      VerticalAlignment = VerticalAlignment.Center
    };
    // When no brush is given, Foreground is left unset so the glyph inherits its colour from the
    // parent.
    if (fg is not null) t.Foreground = fg;
    return t;
  }

  /// <summary>Accent-barred section heading.</summary>
  public static UIElement Section(string t) {
    // A 3-wide bar docked left; the heading text, as the last child, fills the rest of the
    // DockPanel.
    var bar = new Border
    {
      Width = 3,
      CornerRadius = new CornerRadius(2),
      Background = Res("Accent"),
      Margin = new Thickness(0, 0, 10, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    DockPanel.SetDock(bar, Dock.Left);
    return new DockPanel {
      Margin = new Thickness(2, 18, 0, 8),
      Children = {
        bar,
        new TextBlock {
          Text = t.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
          Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center
        }
      }
    };
  }

  public static TextBlock Hint(string t) => new() {
    Text = t,
    Foreground = Ui.Res("TextMuted"),
    TextWrapping = TextWrapping.Wrap,
    Margin = new Thickness(0, 0, 0, 12),
    LineHeight = 22,
    FontSize = 13
  };

  public static TextBlock Label(string t) => new() {
    Text = t, VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(0, 0, 10, 0)
  };

  /// <summary>
  /// Pairs TwoWay mode with the PropertyChanged trigger, so the source on src is written on every
  /// keystroke rather than when focus is lost; path is relative to src, and the element is returned
  /// for chaining.
  /// </summary>
  public static T Bind<T>(T el, System.Windows.DependencyProperty dp, object src, string path)
      where T : FrameworkElement {
    el.SetBinding(dp,
      new System.Windows.Data.Binding(path) { Source = src,
        Mode = System.Windows.Data.BindingMode.TwoWay,
        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
    return el;
  }

  public static TextBox Text(object src, string path, double width = 420) =>
    Bind(new TextBox { MaxWidth = width, HorizontalAlignment = HorizontalAlignment.Stretch },
         TextBox.TextProperty, src, path);

  /// <summary>Multi-line text box (prompts, chat messages) — resizable, scrolls.</summary>
  public static TextBox TextArea(object src, string path) =>
    Bind(new TextBox {
      AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxWidth = 560,
      HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    }, TextBox.TextProperty, src, path);

  public static CheckBox Check(string label, object src, string path) =>
    Bind(new CheckBox { Content = label, Margin = new Thickness(0, 6, 0, 6) },
         CheckBox.IsCheckedProperty, src, path);

  /// <summary>Toggle, rendered as a sliding switch (used for boolean settings).</summary>
  public static CheckBox Switch(string label, object src, string path) =>
    Bind(new CheckBox {
      Content = label,
      Style = StyleRes("Switch"),
      Margin = new Thickness(0, 8, 0, 8)
    }, CheckBox.IsCheckedProperty, src, path);

  /// <summary>
  /// Has no binding; callers read the value back with TryNum.
  /// </summary>
  public static TextBox Num(double width = 70) =>
    new() { Width = width, Margin = new Thickness(0, 0, 10, 0), HorizontalContentAlignment = HorizontalAlignment.Center };

  /// <summary>
  /// Uses reflection instead of Bind because PasswordBox.Password is not a dependency property: it
  /// reads the value once, treats null as "", and writes back on every change; prop must name a
  /// public string property on src.
  /// </summary>
  public static PasswordBox Password(object src, string prop) {
    var pi = src.GetType().GetProperty(prop);
    var pb = new PasswordBox { Password = (string)pi.GetValue(src) ?? "", MaxWidth = 420,
      HorizontalAlignment = HorizontalAlignment.Stretch };
    pb.PasswordChanged += (_, _) => pi.SetValue(src, pb.Password);
    return pb;
  }

  /// <summary>Numeric field with − / + buttons, clamped to [min, max].</summary>
  public static StackPanel Stepper(object src, string path, int min, int max, int step = 1) {
    // The box is bound, so values set by the buttons reach the source through the same binding as
    // typed text.
    var box = Bind(new TextBox { Width = 84, HorizontalContentAlignment = HorizontalAlignment.Center },
                   TextBox.TextProperty, src, path);
    Button StepButton(string glyph, int d, string name) {
      var b = new Button { Content = Icon(glyph, 12), Style = StyleRes("GhostButton"), Width = 36,
        Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0) };
      AutomationProperties.SetName(b, name); // for screen readers
      // Text that cannot be parsed counts as min before the step is added; with min 0, max 10 and
      // step 1, "abc" plus Increase gives "1" and "10" plus Increase stays "10". Clamping happens
      // only on these clicks.
      b.Click += (_, _) => box.Text = Math.Clamp(
        (int.TryParse(box.Text, out var v) ? v : min) + d, min, max).ToString();
      return b;
    }
    return Row(box, StepButton("\uE738", -step, "Decrease"), StepButton("\uE710", step, "Increase"));
  }

  /// <summary>Button, optionally prefixed with an icon-font glyph.</summary>
  public static Button Btn(string text, Action onClick, string style = null,
                           string glyph = null) {
    object content = text;
    if (glyph is not null)
      content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
        Icon(glyph, 14),
        new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
      } };
    var b = new Button { Content = content, Margin = new Thickness(0, 0, 8, 0) };
    // The style key is the given name with "Button" appended, so "Ghost" becomes "GhostButton".
    if (style is not null) b.Style = StyleRes(style + "Button");
    b.Click += (_, _) => onClick();
    return b;
  }

  /// <summary>Horizontal row for [Browse…] / [Test] next to a field.</summary>
  public static StackPanel Row(params UIElement[] c) {
    var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
    foreach (var e in c) p.Children.Add(e);
    return p;
  }

  /// <summary>Two-column form: label, field, optional hint beneath.</summary>
  public static Grid Form(params (string label, UIElement field)[] rows) =>
    Fields(rows.Select(r => (r.label, r.field, (string)null)).ToArray());

  /// <summary>
  /// Each row gets an Auto-height row beside a fixed 200-wide label column; the label's top margin
  /// of 14 against the cell's 6 lines it up with the field's text, and a hint is added only when it
  /// is non-null, which Form never passes.
  /// </summary>
  public static Grid Fields(params (string label, UIElement field, string hint)[] rows) {
    var g = new Grid();
    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
    g.ColumnDefinitions.Add(new ColumnDefinition());
    for (int i = 0; i < rows.Length; i++) {
      g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var l = Label(rows[i].label);
      l.VerticalAlignment = VerticalAlignment.Top;
      l.Margin = new Thickness(0, 14, 10, 0);
      Grid.SetRow(l, i); g.Children.Add(l);
      var cell = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
      cell.Children.Add(rows[i].field);
      if (rows[i].hint is { } hint)
        cell.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Ui.Res("TextMuted"),
          Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
      Grid.SetRow(cell, i); Grid.SetColumn(cell, 1); g.Children.Add(cell);
    }
    return g;
  }

  /// <summary>Titled panel with soft corners + drop shadow.</summary>
  public static Border Card(string title, params UIElement[] children) {
    var sp = new StackPanel();
    // A null title skips the heading, so the card holds only the children.
    if (title is not null)
      sp.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 10) });
    foreach (var c in children) sp.Children.Add(c);
    return new Border { Background = Res("Card"), BorderBrush = Ui.Res("LineStrong"),
      BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
      Padding = new Thickness(22, 18, 22, 18), Margin = new Thickness(0, 0, 0, 16),
      Effect = new WMedia.Effects.DropShadowEffect {
        Color = WMedia.Colors.Black, Direction = 270, ShadowDepth = 2, BlurRadius = 12, Opacity = 0.14 },
      Child = sp };
  }

  /// <summary>
  /// Content is left-aligned and capped at 980 wide; Focusable is false so the scroll viewer does
  /// not take keyboard focus away from the fields.
  /// </summary>
  public static ScrollViewer Page(params UIElement[] children) {
    var sp = new StackPanel { Margin = new Thickness(2, 2, 12, 24), MaxWidth = 980,
      HorizontalAlignment = HorizontalAlignment.Left };
    foreach (var c in children) sp.Children.Add(c);
    return new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
  }

  public static TabItem Tab(string header, object content) =>
    new() { Header = header, Content = content };

  /// <summary>
  /// Parses with the current culture's number format; on failure v is 0 and the result is false.
  /// </summary>
  public static bool TryNum(TextBox t, out double v) =>
    double.TryParse(t.Text, out v);
}
