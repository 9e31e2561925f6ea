/*
 * A WPF panel that edits a workflow's ordered steps in place. It lays out a header with a hint
 * (plus a shot stepper and a restore button when defaults are given), a bottom toolbar, a clip
 * preview on the right and a grid that fills the rest. The grid's cells bind two-way to each
 * WorkflowState, except the File column, whose button opens a popup picker that writes
 * BackgroundPath and Playlist itself. Selecting a row drives ShowStep, and the picker plays
 * clicked files in the same preview.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FennoRa;

/// <summary>Edits a workflow's states in a grid; toolbar buttons add, remove and reorder them. Changes are
/// made in place.</summary>
internal sealed class WorkflowEditor : DockPanel
{
    /// <summary>
    /// The workflow being edited; its States collection is the grid's ItemsSource, so Add, Remove,
    /// Move and Restore all work on it directly rather than on a copy.
    /// </summary>
    private readonly Workflow wf;
    private readonly DataGrid grid;
    /// <summary>
    /// One preview shared by row selection (ShowStep) and the file picker, so both play clips in
    /// the same place.
    /// </summary>
    private readonly ClipPreview preview = new(260);

    // The features the wheel offers. A feature that a state already uses but that isn't listed here is added
    // under its enum name.
    private static readonly FeatOpt[] Curated =
    [
        new("None", FeatureType.NoFeature), new("Function", FeatureType.Function), new("Animation", FeatureType.Animation), new("Boomerang", FeatureType.Boomerang),
        new("Selection", FeatureType.Selection), new("Live View", FeatureType.LiveView), new("Photo", FeatureType.WebcamPhoto), new("Preview", FeatureType.PreviewRaw),
        new("Draw", FeatureType.Signature), new("Print", FeatureType.PrintCopies), new("More shots?", FeatureType.MoreShots), new("Render template", FeatureType.RenderTemplate),
        new("Review template", FeatureType.ReviewTemplate), new("Result screen", FeatureType.ShareMenu), new("End", FeatureType.End),
    ];

    /// <summary>
    /// When defaults is null, only the short hint is shown; otherwise the longer hint, the shot
    /// stepper and the restore button are added.
    /// </summary>
    public WorkflowEditor(Workflow wf, Func<Workflow>? defaults = null)
    {
        this.wf = wf;
        var header = new StackPanel();
        header.Children.Add(Ui.Hint(defaults is null
            ? "The booth runs these steps top to bottom: attract, then the selection screen that starts a mode."
            : "Steps run top to bottom. \"More shots?\" goes back to the first step until the shot count is reached; Review lets guests retake any photo. Put {n} in a file name for the shot number, e.g. countdown{n}.mp4 or compliment{n}.mp4 for a different compliment each shot."));
        if (defaults is not null)
        {
            var shots = Ui.Stepper(wf, "ShotCount", 1, 8, 1);
            var restore = Ui.Btn("Restore default steps", () =>
            {
                // Restore replaces the steps only after a Yes; any other answer leaves them
                // untouched.
                if (MessageBox.Show("Replace these steps with the default flow?", "Restore default", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                var fresh = defaults();
                // The existing collection is cleared and refilled rather than replaced, so the
                // grid keeps showing the same list that wf holds.
                wf.States.Clear();
                foreach (var state in fresh.States) wf.States.Add(state);
                ((TextBox)shots.Children[0]).Text = fresh.ShotCount.ToString();
            }, "Ghost", "\uE72C");
            restore.Margin = new Thickness(24, 0, 0, 0);
            header.Children.Add(Ui.Row(Ui.Label("Shots per session"), shots, restore));
        }
        // Docked children are added before the grid because a DockPanel gives its last child the
        // leftover space: header on top, toolbar at the bottom, preview on the right, grid last.
        DockPanel.SetDock(header, Dock.Top); Children.Add(header);

        var toolbar = Ui.Row(Ui.Btn("Add step", Add, "Accent", "\uE710"), Ui.Btn("Remove", () =>
        {
            // Remove does nothing when no row is selected.
            if (grid.SelectedItem is WorkflowState s) wf.States.Remove(s);
        }, "Ghost", "\uE74D"), Ui.Btn("Move up", () => Move(-1), "Ghost", "\uE70E"), Ui.Btn("Move down", () => Move(1), "Ghost", "\uE70D"));
        toolbar.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(toolbar, Dock.Bottom); Children.Add(toolbar);

        // The Feature choices are the curated list plus any feature a state already uses that the
        // list lacks, labelled by enum name; for example, a state using DslrPhoto adds a
        // "DslrPhoto" entry, so its cell still shows a matching item. The list is built once, when
        // the editor is constructed.
        var feats = Curated.Concat(wf.States.Select(s => s.Feature).Distinct().Where(f => Curated.All(c => c.Type != f))
            .Select(f => new FeatOpt(f.ToString(), f))).ToList();

        // Row order is the run order, so sorting and the grid's own new-row line are off; single
        // selection is what Add, Move and Remove work from.
        grid = new DataGrid
        {
            ItemsSource = wf.States, AutoGenerateColumns = false, CanUserAddRows = false, CanUserSortColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single, RowHeight = 44,
        };
        // Feature colour stripe.
        var stripe = new FrameworkElementFactory(typeof(Border));
        stripe.SetValue(WidthProperty, 6.0); stripe.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // The stripe colour comes from the step's Feature through FeatureBrush.
        stripe.SetValue(HeightProperty, 26.0); stripe.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Feature") { Converter = new FeatureBrush() });
        grid.Columns.Add(new DataGridTemplateColumn { Width = 26, CanUserResize = false, CellTemplate = new DataTemplate { VisualTree = stripe } });
        grid.Columns.Add(new DataGridTextColumn { Header = "Step name", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 130 });
        // Items are FeatOpt; Label is shown and Type is the selected value, so the binding stores
        // a FeatureType in the state's Feature.
        grid.Columns.Add(Combo("Feature", feats, "Feature", "Label", "Type", false, 130));
        // Every TriggerType value is listed as is; with no display or value path, the enum value
        // itself is stored in Trigger.
        grid.Columns.Add(Combo("Advance", Enum.GetValues<TriggerType>(), "Trigger", null, null, false, 100));
        // "0.##" shows at most two decimals: 3 shows as "3" and 2.5 as "2.5".
        grid.Columns.Add(new DataGridTextColumn { Header = "Secs", Binding = new System.Windows.Data.Binding("Seconds") { StringFormat = "0.##" }, Width = 56, MinWidth = 56 });
        // The empty folder is shown as "(none)" but stored as "". Changing the folder here leaves
        // BackgroundPath alone; the picker reads MediaFolder each time it opens.
        grid.Columns.Add(Combo("Media", Media.StepFolders.Select(f => new MediaOpt(f == "" ? "(none)" : f, f)).ToList(), "MediaFolder", "Label", "Value", false, 120));

        // The media is chosen here, where the folder is known. A step without a folder gets a free field
        // instead: a function's name, or a typed file path.
        var fileCell = new FrameworkElementFactory(typeof(Button));
        fileCell.SetValue(StyleProperty, Ui.StyleRes("GhostButton"));
        fileCell.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
        fileCell.SetValue(Control.PaddingProperty, new Thickness(10, 4, 8, 4));
        fileCell.SetValue(MarginProperty, new Thickness(4, 3, 4, 3));
        // The binding passes the whole state to FileSummary and is one-way because ConvertBack
        // throws. A binding to the item itself is not re-evaluated when the item's properties
        // change, so the picker's Refresh sets the content directly after edits.
        fileCell.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(".") { Converter = new FileSummary(), Mode = System.Windows.Data.BindingMode.OneWay });
        // The button's DataContext is its row's state, which OpenPicker reads.
        fileCell.AddHandler(ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler((s, _) => OpenPicker((Button)s)));
        grid.Columns.Add(new DataGridTemplateColumn { Header = "File", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160, CellTemplate = new DataTemplate { VisualTree = fileCell } });

        // An audio clip for the step.
        grid.Columns.Add(Combo("Audio", Media.Files("Audio"), "AudioPath", null, null, editable: true, width: 120));
        grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;

        // Select an animation step and its clip plays here.
        preview.Margin = new Thickness(16, 0, 0, 0);
        preview.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(preview, Dock.Right);
        Children.Add(preview);

        Children.Add(grid);
        // The handler is attached before the initial selection so that setting SelectedItem
        // triggers a preview.
        grid.SelectionChanged += (_, _) => ShowStep(grid.SelectedItem as WorkflowState);
        // Selects the first Animation step, or no row when there is none.
        grid.SelectedItem = wf.States.FirstOrDefault(s => s.Feature == FeatureType.Animation);
    }

    /// <summary>Opens a step's file picker — tests call this to exercise the real popup.</summary>
    public Popup? TestPicker(string stepName)
    {
        // Matches by Name; with duplicate names the first one wins, and an unknown name returns
        // null. A detached button carrying the state stands in for the cell's button.
        var state = wf.States.FirstOrDefault(s => s.Name == stepName);
        return state is null ? null : OpenPicker(new Button { DataContext = state });
    }

    /// <summary>
    /// Builds and opens the media popup for the clicked row and returns it, or returns null when
    /// the button carries no state. It has two modes: a free-text field when the step has no
    /// folder, or a searchable list of that folder's files. StaysOpen = false closes the popup when
    /// the user clicks away.
    /// </summary>
    private Popup? OpenPicker(Button btn)
    {
        if (btn.DataContext is not WorkflowState s) return null;
        // Selecting the row also runs ShowStep through SelectionChanged.
        grid.SelectedItem = s;

        var panel = new StackPanel();
        var popup = new Popup
        {
            PlacementTarget = btn, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
            Child = new Border
            {
                Background = Ui.Res("Card"), BorderBrush = Ui.Res("LineStrong"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Width = 430, Child = panel,
            },
        };
        // Updates the clicked button's label in place so the cell shows the new choice at once.
        void Refresh()
        {
            btn.Content = FileSummary.View(s);
        }

        // No folder: the field is free text — a function's name, or a typed file path.
        string folder = s.MediaFolder;
        if (folder == "")
        {
            panel.Children.Add(Ui.Hint("This step has no media folder. Type a value (such as a function name), or choose a folder in the Media column."));
            var txt = new TextBox { Text = s.BackgroundPath };
            panel.Children.Add(txt);
            var done = Ui.Btn("Done", () =>
            {
                // Done trims the text, stores it as BackgroundPath and empties Playlist, so a free
                // value never sits beside a playlist. Clicking away without Done keeps the old
                // value.
                s.BackgroundPath = txt.Text.Trim(); s.Playlist.Clear(); Refresh(); popup.IsOpen = false;
            });
            done.HorizontalAlignment = HorizontalAlignment.Right; done.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(done);
            popup.IsOpen = true; txt.Focus(); return popup;
        }

        // Decides between checkboxes (several files, played in turn) and single pick buttons.
        bool many = Media.AllowsMany(folder);
        var files = Media.Files(folder);
        // The current choice: the playlist if it has entries, else the single BackgroundPath, else
        // nothing.
        List<string> keep = s.Playlist.Count > 0 ? [.. s.Playlist] : s.BackgroundPath == "" ? [] : [s.BackgroundPath];
        // Kept paths missing from the folder's files (compared after Norm, ignoring case) are put
        // at the top so they still appear and stay ticked. Walking backwards while inserting at 0
        // keeps their order: with missing a and b, b goes in first, then a lands before it, giving
        // a, b, and so on.
        for (int i = keep.Count - 1; i >= 0; i--)
            if (!files.Any(f => Norm(f).Equals(Norm(keep[i]), StringComparison.OrdinalIgnoreCase))) files.Insert(0, keep[i]);

        // Which ones are ticked — tracked so the list can rebuild itself as you search, without losing
        // them.
        var chosen = new HashSet<string>(keep.Select(Norm), StringComparer.OrdinalIgnoreCase);
        // Shows the ticked count in multi mode and stays empty otherwise.
        var count = new TextBlock { Foreground = Ui.Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = many ? $"{folder} — tick one or more" : $"{folder} — pick one",
            FontWeight = FontWeights.SemiBold, FontSize = 15,
        });
        panel.Children.Add(Ui.Hint(many
            ? "With several ticked, each session plays the next one in turn. Click a name to preview it."
            : "Click a file to use it; it plays in the preview."));
        var search = new TextBox { ToolTip = "Search" };
        var list = new StackPanel();

        // Writes the ticks back to the step in the order of the files list, not in click order.
        // Ticking a and c gives Playlist [a, c] and BackgroundPath a; ticking only c gives an
        // empty Playlist and BackgroundPath c; ticking nothing gives "".
        void Store()
        {
            var selected = files.Where(f => chosen.Contains(Norm(f))).ToList();
            s.Playlist = selected.Count > 1 ? selected : [];
            s.BackgroundPath = selected.FirstOrDefault() ?? "";
            count.Text = many ? $"{selected.Count} selected" : "";
            Refresh();
        }

        // Rebuilds the list from the search box — ticks survive because they live in chosen, not the
        // checkboxes.
        void Fill()
        {
            list.Children.Clear();
            string q = search.Text.Trim();
            // The search matches the file name with its extension, ignoring case; an empty query
            // lists every file.
            foreach (string file in files.Where(f => q == "" || Path.GetFileName(f).Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (many)
                {
                    var cb = new CheckBox { Content = name, IsChecked = chosen.Contains(Norm(file)), Margin = new Thickness(0, 5, 0, 5) };
                    // Each tick is saved at once and previews that file; Done only closes the
                    // popup.
                    cb.Click += (_, _) => { if (cb.IsChecked == true) chosen.Add(Norm(file)); else chosen.Remove(Norm(file)); preview.Show(file); Store(); };
                    list.Children.Add(cb);
                }
                else
                {
                    var pick = new Button
                    {
                        Content = name, Style = Ui.StyleRes("GhostButton"), HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 4),
                        BorderBrush = chosen.Contains(Norm(file)) ? Ui.Res("Primary") : Ui.Res("Line"), FontWeight = FontWeights.Normal,
                    };
                    // A single pick replaces the choice, saves it, previews it and closes the
                    // popup.
                    pick.Click += (_, _) => { chosen.Clear(); chosen.Add(Norm(file)); Store(); preview.Show(file); popup.IsOpen = false; };
                    list.Children.Add(pick);
                }
            }

            // An empty list says whether the folder has no files or the search matched none.
            if (list.Children.Count == 0)
                list.Children.Add(Ui.Hint(files.Count == 0
                    ? "No files yet — import some on the Add Files tab (" + folder + ")."
                    : "No matches."));
        }

        search.TextChanged += (_, _) => Fill();
        var row = new DockPanel();
        var glass = Ui.Icon("\uE721", 14, Ui.Res("TextMuted")); glass.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(glass);
        row.Children.Add(search);
        panel.Children.Add(row);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 10) });

        var footer = new DockPanel();
        var close = Ui.Btn("Done", () => popup.IsOpen = false);
        close.Margin = new Thickness(0); DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        if (many)
        {
            // Clear empties the ticks, saves an empty choice, and rebuilds the list so every
            // checkbox shows unticked.
            var clear = Ui.Btn("Clear", () => { chosen.Clear(); Store(); Fill(); }, "Ghost");
            DockPanel.SetDock(clear, Dock.Right); footer.Children.Add(clear);
        }

        footer.Children.Add(count);
        panel.Children.Add(footer);

        // The count and list are filled before opening so the popup shows the current state; focus
        // goes to search so the user can type straight away.
        count.Text = many ? $"{chosen.Count} selected" : "";
        Fill();
        popup.IsOpen = true; search.Focus();
        return popup;
    }

    /// <summary>Shows a step's animation clip — or says what the step is, when there's no clip.</summary>
    private void ShowStep(WorkflowState? s)
    {
        // With no row selected, the preview shows only a prompt.
        if (s is null) { preview.Show(null, "Pick a step with an animation to preview it here."); return; }
        // A clip plays for Animation and Boomerang steps, or for any step whose BackgroundPath
        // ClipPreview.IsVideo accepts; other steps get a line naming their feature.
        if (s.Feature is FeatureType.Animation or FeatureType.Boomerang || ClipPreview.IsVideo(s.BackgroundPath))
            preview.Show(s.BackgroundPath);
        else preview.Show(null, $"\"{s.Name}\" is a {s.Feature} step — no animation to preview.");
    }

    /// <summary>A step's media as one row: the file's name, or "2 files · next one each session" for a
    /// playlist, each with a chevron — it's the button you click to change them.</summary>
    private sealed class FileSummary : System.Windows.Data.IValueConverter
    {
        public static UIElement View(WorkflowState s)
        {
            // More than one playlist entry gives, for example, "3 files · next one each session";
            // otherwise it shows the file name without extension, or "(none)" when the path is "".
            string label = s.Playlist.Count > 1 ? $"{s.Playlist.Count} files · next one each session"
                : s.BackgroundPath == "" ? "(none)" : Path.GetFileNameWithoutExtension(s.BackgroundPath);
            var row = new DockPanel();
            var chev = Ui.Icon("\uE70D", 10, Ui.Res("TextMuted"));
            chev.Margin = new Thickness(8, 0, 0, 0); DockPanel.SetDock(chev, Dock.Right);
            row.Children.Add(chev);
            row.Children.Add(new TextBlock
            {
                Text = label, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = s.Playlist.Count > 1 ? string.Join("\n", s.Playlist.Select(Path.GetFileName)) : s.BackgroundPath,
            });
            return row;
        }
        /// <summary>
        /// Anything other than a WorkflowState converts to an empty string.
        /// </summary>
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => v is WorkflowState s ? View(s) : "";
        /// <summary>
        /// The File column binds one-way, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>The flow-chart colour for a step's feature, as a frozen brush; features without one are
    /// slate grey.</summary>
    private sealed class FeatureBrush : System.Windows.Data.IValueConverter
    {
        private static readonly System.Collections.Generic.Dictionary<FeatureType, Brush> Map = new()
        {
            [FeatureType.Function] = Frozen(0xA78BFA), [FeatureType.Animation] = Frozen(0xFACC15),
            [FeatureType.WebcamPhoto] = Frozen(0x4ADE80), [FeatureType.DslrPhoto] = Frozen(0x4ADE80),
            [FeatureType.PreviewRaw] = Frozen(0x2DD4BF), [FeatureType.PreviewFinal] = Frozen(0x2DD4BF),
            [FeatureType.Signature] = Frozen(0xF59E0B), [FeatureType.PrintCopies] = Frozen(0x22C55E), [FeatureType.End] = Frozen(0xF87171),
            [FeatureType.Selection] = Frozen(0x60A5FA), [FeatureType.LiveView] = Frozen(0x38BDF8), [FeatureType.Attract] = Frozen(0xE879F9),
            [FeatureType.MoreShots] = Frozen(0xCBD5E1), [FeatureType.RenderTemplate] = Frozen(0x2DD4BF),
            [FeatureType.ReviewTemplate] = Frozen(0x60A5FA), [FeatureType.ShareMenu] = Frozen(0x22C55E),
        };

        /// <summary>
        /// Features missing from Map, such as NoFeature, fall back to slate grey.
        /// </summary>
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) =>
            v is FeatureType f && Map.TryGetValue(f, out var b) ? b : System.Windows.Media.Brushes.SlateGray;
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
        /// <summary>
        /// Splits 0xRRGGBB into bytes, and each byte cast keeps only the low 8 bits: 0xF87171 gives
        /// red 248, green 113, blue 113. Freezing makes the shared brushes immutable so every cell
        /// can reuse them.
        /// </summary>
        private static Brush Frozen(int rgb) { var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)); b.Freeze(); return b; }
    }

    public record FeatOpt(string Label, FeatureType Type);          // one entry in the Feature wheel: shown name + the value stored
    public record MediaOpt(string Label, string Value);             // one entry in the Media wheel: shown name + the folder stored, "" for none

    /// <summary>States built in code may use forward slashes where scanned files use backslashes, so paths
    /// are normalised to backslashes before they're compared.</summary>
    internal static string Norm(string p) => p.Replace('/', '\\');

    /// <summary>
    /// Builds a grid column whose cells are combo boxes bound to path on the row's state. Bindings
    /// are two-way and update on every change, so the state changes as soon as a choice is made.
    /// Editable combos bind Text so free text is stored; others bind SelectedValue, through the
    /// value path when one is given. A NaN width gives a star column with a minimum of 140.
    /// </summary>
    private static DataGridTemplateColumn Combo(string header, System.Collections.IEnumerable items, string path, string? display, string? value,
        bool editable, double width, Action<ComboBox>? changed = null)
    {
        var combo = new FrameworkElementFactory(typeof(ComboBox));
        combo.SetValue(ItemsControl.ItemsSourceProperty, items);
        combo.SetValue(ComboBox.IsEditableProperty, editable);
        combo.SetValue(MarginProperty, new Thickness(4, 3, 4, 3));
        if (display is not null) combo.SetValue(ItemsControl.DisplayMemberPathProperty, display);
        var binding = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
        if (changed is not null)
            combo.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((s, e) =>
            {
                // The callback runs only for user-driven picks, while the drop-down is open or the
                // box has keyboard focus, not when bindings set the value as rows load.
                if (e.AddedItems.Count > 0 && s is ComboBox cb && (cb.IsDropDownOpen || cb.IsKeyboardFocusWithin)) changed(cb);
            }));
        if (editable) combo.SetBinding(ComboBox.TextProperty, binding);
        else
        {
            if (value is not null) combo.SetValue(Selector.SelectedValuePathProperty, value);
            combo.SetBinding(Selector.SelectedValueProperty, binding);
        }
        return new DataGridTemplateColumn
        {
            Header = header, Width = double.IsNaN(width) ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = double.IsNaN(width) ? 140 : width, CellTemplate = new DataTemplate { VisualTree = combo },
        };
    }

    /// <summary>
    /// Inserts a default step after the selected row, or at the end when none is selected, then
    /// selects it; with row 2 selected, the new step goes in at 3.
    /// </summary>
    private void Add()
    {
        int at = grid.SelectedIndex < 0 ? wf.States.Count : grid.SelectedIndex + 1;
        wf.States.Insert(at, new WorkflowState { Name = "New step", Feature = FeatureType.NoFeature, Trigger = TriggerType.Time, TimeoutMs = 3000 });
        grid.SelectedIndex = at;
    }

    private void Move(int dir)
    {
        int i = grid.SelectedIndex, j = i + dir;
        // Does nothing without a selection or when the step would move past either end; for
        // example, moving the first step up gives j = -1 and returns.
        if (i < 0 || j < 0 || j >= wf.States.Count) return;
        wf.States.Move(i, j);
        // The selection follows the moved step so repeated clicks keep moving the same one.
        grid.SelectedIndex = j;
    }
}
