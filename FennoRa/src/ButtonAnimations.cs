using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace FennoRa;

/// <summary>
/// The Button Animations page (the first page of Screen Layout): the clip of every button and header on the
/// guest screens in one place. A theme is a set of clips named after what they show plus the theme's words,
/// as in single_shot_07_neon_flicker.mp4 or neon_how_does_it_look.mp4; picking a theme gives every button and
/// header its clip of that set. Picking one button's clip from another set offers to move the others too.
/// </summary>
internal sealed class ButtonAnimations : DockPanel
{
    /// <summary>What each button's or header's clips are named after; a theme's clip is base_theme or theme_base.</summary>
    private static readonly Dictionary<string, string> Bases = new()
    {
        ["selection/Selection Flash"] = "make_a_selection", ["selection/Single Shot"] = "single_shot",
        ["selection/Multi Shot"] = "multi_shot", ["selection/Strip Prints"] = "strip_shot", ["selection/GIF"] = "gif",
        ["selection/Boomerang"] = "boomerang", ["selection/AI FX"] = "ai_fx",
        ["review/Header"] = "how_does_it_look", ["review/Retake Button"] = "retake", ["review/Continue Button"] = "continue",
        ["result/Header"] = "here_you_go", ["result/Print Button"] = "touch_to_print", ["result/Email Button"] = "email",
        ["result/WhatsApp Button"] = "whatsapp", ["result/Text Button"] = "text_me", ["result/Done Button"] = "done",
        ["print/Flash - Header"] = "choose_your_filter", ["print/Flash - Cancel"] = "cancel",
    };

    private readonly Settings settings;
    private readonly Action? changed;
    // Each button and header on the page: its key, its media folder, and what shows its current clip again.
    private readonly List<(string Key, string Folder, Action Show)> cards = [];
    // Set while the page moves a dropdown itself, so that only the operator's own pick offers to move the others.
    private bool quiet;

    /// <summary>The page for these settings; <paramref name="changed"/> runs after clips change, so that pages
    /// showing the screens can be built again.</summary>
    public ButtonAnimations(Settings settings, Action? changed = null)
    {
        this.settings = settings;
        this.changed = changed;
        var metas = ScreenLayout.Screens.SelectMany(s => s.Metas).Where(m => Bases.ContainsKey(m.Key)).ToList();
        var found = metas.SelectMany(m => Media.Files(m.Folder!).Select(f => ThemeOf(m.Key, f))).OfType<string>()
            .Distinct().Order().ToList();
        var themes = new ComboBox { Width = 240, Margin = new Thickness(0, 0, 10, 0),
            ItemsSource = found.Select(t => new ComboBoxItem { Content = ThemeLabel(t), Tag = t }).ToList() };
        var status = Ui.Label("");
        var apply = Ui.Btn("Use on every button", () =>
        {
            if ((themes.SelectedItem as ComboBoxItem)?.Tag is string theme)
                status.Text = $"{ThemeLabel(theme)}: {Apply(theme)} buttons and headers set.";
        }, "Accent", "\uE790");

        var page = new StackPanel { Margin = new Thickness(0, 0, 12, 16) };
        page.Children.Add(Ui.Hint("Each button and header plays the clip chosen here (or its plain look with none). Clips come from the Action buttons, Screen headers and Selection header folders (Add Files tab). A theme is a set of clips whose names share its words, such as single_shot_neon.mp4 and neon_done.mp4."));
        page.Children.Add(found.Count == 0 ? Ui.Hint("No themed clips in those folders yet.") : Ui.Row(Ui.Label("Theme"), themes, apply, status));
        foreach (var screen in ScreenLayout.Screens)
        {
            var boxes = new WrapPanel();
            foreach (var m in screen.Metas.Where(m => Bases.ContainsKey(m.Key))) boxes.Children.Add(Card(m.Key, m.Folder!));
            if (boxes.Children.Count == 0) continue;
            page.Children.Add(Ui.Section(screen.Name));
            page.Children.Add(boxes);
        }
        page.Children.Add(Ui.Hint("Changes are kept with the Save button at the top; the booth uses them next time it starts."));
        Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// The differing middle of two clip names, compared by underscore-separated words ignoring case, with the
    /// new name's extension; null when the names are the same. ("single_shot_07_neon_flicker.mp4",
    /// "single_shot_03_gold.mp4") gives ("07_neon_flicker", "03_gold", ".mp4").
    /// </summary>
    public static (string Old, string New, string Ext)? SetChange(string oldFile, string newFile)
    {
        string[] a = Path.GetFileNameWithoutExtension(oldFile).Split('_'), b = Path.GetFileNameWithoutExtension(newFile).Split('_');
        int lead = 0, trail = 0, shorter = Math.Min(a.Length, b.Length);
        while (lead < shorter && a[lead].Equals(b[lead], StringComparison.OrdinalIgnoreCase)) lead++;
        // The shared tail is looked for only after the shared head, so one word never counts for both.
        while (trail < shorter - lead && a[^(trail + 1)].Equals(b[^(trail + 1)], StringComparison.OrdinalIgnoreCase)) trail++;
        if (lead + trail == a.Length && lead + trail == b.Length) return null;
        return (string.Join("_", a[lead..^trail]), string.Join("_", b[lead..^trail]), Path.GetExtension(newFile));
    }

    /// <summary>The theme a clip belongs to for this button or header, in lower case: the words after "base_" or
    /// before "_base" in its name, where base is what the button's clips are named after; otherwise null.</summary>
    public static string? ThemeOf(string regionKey, string file)
    {
        if (!Bases.TryGetValue(regionKey, out var name)) return null;
        var stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        return stem.StartsWith(name + "_") ? stem[(name.Length + 1)..] : stem.EndsWith("_" + name) ? stem[..^(name.Length + 1)] : null;
    }

    /// <summary>A theme as the operator reads it: "07_neon_flicker" is "Neon flicker (07)", "chalkboard" is
    /// "Chalkboard".</summary>
    public static string ThemeLabel(string theme)
    {
        var words = theme.Split('_', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A leading number is the set's place in a numbered pack; it goes last, in brackets.
        string? number = words.Count > 1 && words[0].All(char.IsDigit) ? words[0] : null;
        if (number is not null) words.RemoveAt(0);
        var text = string.Join(" ", words);
        if (text.Length > 0) text = char.ToUpperInvariant(text[0]) + text[1..];
        return number is null ? text : $"{text} ({number})";
    }

    /// <summary>Applies a theme as the page's button does: the number of buttons and headers set, or null when
    /// no clip belongs to it.</summary>
    public int? TestApplyTheme(string theme)
    {
        int set = Apply(theme);
        return set > 0 ? set : null;
    }

    /// <summary>Gives every button and header whose folder holds a clip of the theme that clip.</summary>
    private int Apply(string theme)
    {
        int set = 0;
        foreach (var (key, folder, show) in cards)
            if (Media.Files(folder).FirstOrDefault(f => ThemeOf(key, f) == theme) is { } file)
            {
                Region(key).File = file;
                show();
                set++;
            }
        if (set > 0) changed?.Invoke();
        return set;
    }

    /// <summary>One button or header: its clip as the booth draws it, and a dropdown of its folder's files.</summary>
    private UIElement Card(string key, string folder)
    {
        var reg = Region(key);
        var preview = new Border { Width = 220, Height = 110, Background = BoothLook.Background, Margin = new Thickness(0, 0, 0, 6) };
        // A saved file missing from the folder is still offered, first, so opening the page keeps the choice.
        var files = Media.Files(folder);
        if (reg.File != "" && !files.Contains(reg.File, StringComparer.OrdinalIgnoreCase)) files.Insert(0, reg.File);
        var combo = new ComboBox { ItemsSource = new[] { "(none)" }.Concat(files.Select(f => Path.GetFileName(f))).ToList() };
        void Show()
        {
            quiet = true;
            combo.SelectedIndex = files.FindIndex(f => f.Equals(reg.File, StringComparison.OrdinalIgnoreCase)) + 1;
            quiet = false;
            // The region is drawn at its layout size and scaled into the preview.
            preview.Child = new Viewbox { Child = new Border { Width = Math.Max(1, reg.W), Height = Math.Max(1, reg.H),
                Child = BoothLook.Region(key, reg, settings.LayoutWidth, settings.LayoutHeight) } };
        }
        combo.SelectionChanged += (_, _) =>
        {
            if (quiet) return;
            var old = reg.File;
            reg.File = combo.SelectedIndex > 0 ? files[combo.SelectedIndex - 1] : "";
            Show();
            if (old != "" && reg.File != "" && SetChange(old, reg.File) is { Old: not "" } change && Moves(key, change) is { Count: > 0 } moves
                && MessageBox.Show($"Move {moves.Count} other buttons and headers from \"{change.Old}\" to \"{change.New}\" as well?",
                    "Button Animations", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                foreach (var (other, file, show) in moves) { other.File = file; show(); }
            changed?.Invoke();
        };
        cards.Add((key, folder, Show));
        Show();
        var editor = new StackPanel();
        editor.Children.Add(preview);
        editor.Children.Add(combo);
        return new GroupBox { Header = key[(key.IndexOf('/') + 1)..], Content = editor, Width = 250, Margin = new Thickness(0, 0, 10, 10) };
    }

    /// <summary>The other buttons and headers whose clip has the old set's words, each with the clip of the new set
    /// that its folder holds under the same name.</summary>
    private List<(ScreenRegion Region, string File, Action Show)> Moves(string key, (string Old, string New, string Ext) change)
    {
        var moves = new List<(ScreenRegion, string, Action)>();
        foreach (var (other, folder, show) in cards)
        {
            var reg = Region(other);
            if (other == key || reg.File == "") continue;
            // Underscores on both ends make only whole words match.
            var name = "_" + Path.GetFileNameWithoutExtension(reg.File) + "_";
            int at = name.IndexOf("_" + change.Old + "_", StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            var wanted = (name[..at] + "_" + change.New + "_" + name[(at + change.Old.Length + 2)..])[1..^1] + change.Ext;
            if (Media.Files(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(wanted, StringComparison.OrdinalIgnoreCase)) is { } file)
                moves.Add((reg, file, show));
        }
        return moves;
    }

    /// <summary>The region in the settings; a missing one gets its default place and is written back, so its clip
    /// is kept.</summary>
    private ScreenRegion Region(string key)
    {
        if (!settings.ScreenLayout.TryGetValue(key, out var reg))
            settings.ScreenLayout[key] = reg = ScreenLayouts.Default(key, settings.LayoutWidth, settings.LayoutHeight);
        return reg;
    }
}
