/*
 * Builds the operator window's pages and handles its navigation, settings files and booth
 * start-up. ShowGroup and ShowPage read the nav and pills selections through navIndexMap into
 * groups. Built pages are cached under "group name/page index", so a page that must change has to
 * drop its cache entry. Pages register closures in the shared refreshers list so their ticks,
 * status lines and cards can be redrawn later. Save, SaveAs, Load and Reset all work on the one
 * settings object and settingsPath. StartBooth saves and then opens a single KioskWindow, which
 * the Home page reads for its live status.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using Path = System.IO.Path;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>Setup checklist, test print and optional start-up auto open.</summary>
    UIElement SetupPage()
    {
        // The step list is fetched once per page build. The closures below keep it, so each step's
        // Done() is checked again on every refresh rather than fixed here.
        var steps = SetupSteps();
        var rows = new StackPanel();
        var progress = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 4) };
        // Pairs each row's status text with its step, so RefreshSetup can update the ticks without
        // rebuilding any rows.
        var marks = new List<(TextBlock Mark, SetupStep Step)>();
        foreach (var st in steps)
        {
            var mark = new TextBlock { Width = 90, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new TextBlock { Text = st.Title + (st.Optional ? "  (optional)" : ""), FontSize = 15 },
                new TextBlock { Text = st.Why, FontSize = 12.5, Foreground = Ui.Res("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) },
            }};
            // A step in the "Home" group gets a Start Booth button. Every other step navigates to
            // its own group and page; the lambda captures that iteration's step.
            var open = Ui.Btn(st.Group == "Home" ? "Start Booth" : "Open",
                st.Group == "Home" ? StartBooth : () => Navigate(st.Group, st.Page), "Ghost", null);
            var row = new DockPanel { Margin = new(0, 0, 0, 14) };
            // The DockPanel's last child fills the space that is left, so the text is added last
            // and sits between the status mark on the left and the button on the right.
            DockPanel.SetDock(mark, Dock.Left); DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(mark); row.Children.Add(open); row.Children.Add(text);
            rows.Children.Add(row); marks.Add((mark, st));
        }
        // A null cameraFound means webcams haven't been listed yet. The field keeps the result, so
        // later builds of this page skip the scan. The listing runs off the UI thread, and its
        // continuation goes back through the Dispatcher before it touches the checklist.
        if (cameraFound is null)
        {
            Task.Run(Platform.ListWebcams).ContinueWith(t => Dispatcher.Invoke(() => { cameraFound = t.Result.Count > 0; RefreshSetup(); }));
        }
        void RefreshSetup()
        {
            // Example: 5 steps with 3 of them done shows "3 of 5 done". Done() runs again for each
            // mark below.
            int done = steps.Count(s => s.Done());
            progress.Text = $"{done} of {steps.Count} done";
            // ClearValue comes first so that a step which is no longer done loses the accent
            // colour and goes back to the inherited foreground.
            foreach (var (mark, st) in marks) { var ok = st.Done(); mark.Text = ok ? "✓ Done" : st.Optional ? "Optional" : "To do"; mark.ClearValue(ForegroundProperty);
                                               if (ok) { mark.SetResourceReference(ForegroundProperty, "Accent"); } }
        }
        RefreshSetup();
        // Registered so the ticks can be updated after settings change on other pages, not only
        // when this page is built.
        refreshers.Add(RefreshSetup);
        var printStatus = Ui.Hint("");
        // Declared as null! first so the click handler can hand the button itself to TestPrint.
        // The button is enabled again after the try/catch, whether the print worked or failed.
        Button testPrint = null!;
        testPrint = Ui.Btn("Print a test page", async () =>
        {
            // Clears the red from an earlier failure before a new attempt.
            printStatus.Foreground = Ui.Res("TextMuted");
            try { await TestPrint(testPrint, printStatus); }
            catch (Exception e) { printStatus.Foreground = Ui.Res("Danger"); printStatus.Text = "Printing isn't working: " + e.Message; }
            testPrint.IsEnabled = true;
        }, "Ghost");
        return Ui.Page(
            Ui.Card("Get this booth ready", progress,
                    Ui.Hint("Work down the list. Each step opens the page where it's set; ticks update as you go. Press Save when you're done."), rows),
            Ui.Card("Test print",
                Ui.Hint("Prints your Single Shot layout with a sample photo, to check the printer, paper size and rotation."),
                Ui.Row(testPrint), printStatus),
            Ui.Card(null, Ui.Switch("Don't open this page when the admin starts", settings, nameof(Settings.SetupHidden))));
    }

    /// <summary>
    /// Selecting a group fills the pills with its page names, hides them when the group has only
    /// one page, and selects the first page.
    /// </summary>
    void ShowGroup()
    {
        // A negative navIndexMap entry means that nav position has no group, so nothing changes.
        if (nav.SelectedIndex < 0) { return; }
        int g = navIndexMap[nav.SelectedIndex];
        if (g < 0) { return; }
        var group = groups[g];
        title.Text = group.Name;
        subtitle.Text = group.Description;
        pills.ItemsSource = group.Pages.Select(p => p.Name).ToList();
        pills.Visibility = group.Pages.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        pills.SelectedIndex = 0;
    }

    void ShowPage()
    {
        if (nav.SelectedIndex < 0 || pills.SelectedIndex < 0) { return; }
        int g = navIndexMap[nav.SelectedIndex];
        if (g < 0) { return; }
        var group = groups[g];
        // Example key: "Home/0" for Home's first page. A page is built only on its first visit and
        // the same element is reused afterwards.
        var key = group.Name + "/" + pills.SelectedIndex;
        if (!cache.TryGetValue(key, out UIElement? element)) { cache[key] = element = group.Pages[pills.SelectedIndex].Build(); }
        host.Content = element;
        FadeIn(element);
    }

    /// <summary>Animate the new page in (skipped when the OS asks for reduced motion).</summary>
    static void FadeIn(UIElement element)
    {
        // When the system turns client-area animation off, the page simply appears, with full
        // opacity and no offset.
        if (!SystemParameters.ClientAreaAnimation) { return; }
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var slide = new TranslateTransform(0, 10);
        // Each call sets a new transform, so a cached page that is shown again slides 10 px up
        // into place once more.
        element.RenderTransform = slide;
        // Opacity fades from 0 to 1 over 200 ms and the slide takes 220 ms, both easing out.
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = easing });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = easing });
    }

    /// <summary>Opens a group's page by their names.</summary>
    public void Navigate(string group, string page)
    {
        int g = Array.FindIndex(groups, x => x.Name == group);
        // If the group isn't among the nav entries, pos is negative and the nav selection stays as
        // it is.
        int pos = navIndexMap.IndexOf(g);
        if (pos >= 0) { nav.SelectedIndex = pos; }
        // The page index is set after the nav change so that it applies to the chosen group's
        // pages. An unknown page name gives -1, which Math.Max turns into 0, the first page.
        pills.SelectedIndex = Math.Max(0, Array.FindIndex(groups[g].Pages, x => x.Name == page));
    }

    void Toast(string text)
    {
        toast.Text = text;
        // The toast fades in by 150 ms, stays fully visible until 1800 ms, and is gone by 2200 ms.
        // A new toast starts a new animation on the same property, which takes over from any fade
        // still running.
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1800))));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));
        toast.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>The header's licence dot. Opens the License page.</summary>
    Border LicenceBadge()
    {
        // Kept in fields so UpdateBadge can recolour and reword the badge when the licence
        // changes.
        badgeDot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        badgeText = new TextBlock { Margin = new(10, 0, 0, 0), FontSize = 13 };
        UpdateBadge();
        return new Border
        {
            Margin = new(16), Padding = new(14, 10, 14, 10), CornerRadius = new(10), Background = Ui.Res("Card"), Cursor = Cursors.Hand, ToolTip = "Manage licence",
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { badgeDot, badgeText } }
        }.With(b => b.MouseLeftButtonUp += (_, _) => Navigate("Advanced", "Licence"));
    }

    void UpdateBadge()
    {
        // Accent with "Licensed · edition" when the licence is OK, otherwise Warn with
        // "Unlicensed".
        badgeDot.Fill = license.Ok ? Ui.Res("Accent") : Ui.Res("Warn");
        badgeText.Text = license.Ok ? "Licensed · " + license.Edition : "Unlicensed";
    }

    /// <summary>The Home summary shows the licence too, so it is built again next time it opens.</summary>
    void LicenceChanged()
    {
        UpdateBadge();
        // Home's summary page is cached as "Home/0". Removing it makes the next visit rebuild it with
        // the new licence.
        cache.Remove("Home/0");
    }

    void UpdateFileLabel() => fileLabel.Text = "Settings file  " + settingsPath;

    void Save()
    {
        // Only a warning: the save still goes ahead after the box is closed.
        if (!settings.Workflow.States.Any(s => s.Feature == FeatureType.Selection))
        {
            MessageBox.Show("Workflow 1 has no Selection step, so guests can't choose Single / Multi / Strip — "
                + "the booth will go straight back to Attract.\n\nSet a step's Feature to \"Selection\" "
                + "(its File can be your \"make a selection\" clip; it plays above the mode buttons).",
                "Check Workflow 1", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Tidy the workflows before they're saved.
        settings.Workflow.Normalize();
        // Each mode's own workflow is normalized the same way before the save.
        foreach (var flow in settings.ModeWorkflows) { flow.Normalize(); }
        settings.Save(settingsPath);
        // settings.json is resolved against the current working directory. The paths are compared
        // ignoring case, as Windows paths are. Example: saving to Party.json elsewhere writes that
        // file and also settings.json here.
        var lastPath = Path.GetFullPath("settings.json");
        if (!string.Equals(settingsPath, lastPath, StringComparison.OrdinalIgnoreCase))
        {
            settings.Save(lastPath);
        }
        Toast("Saved");
    }

    void SaveAs()
    {
        // Suggests the event name as the file name.
        var dialog = new SaveFileDialog { Title = "Save settings as", Filter = "FennoRa settings|*.json", FileName = settings.EventName + ".json" };
        // ShowDialog returns a nullable bool. Cancel or close gives something other than true, and
        // nothing changes.
        if (dialog.ShowDialog() != true) { return; }
        // The new path is set before Save, so Save writes there and the label then shows it.
        settingsPath = dialog.FileName;
        Save();
        UpdateFileLabel();
    }

    void Load()
    {
        var dialog = new OpenFileDialog { Title = "Load settings", Filter = "FennoRa settings|*.json" };
        if (dialog.ShowDialog() != true) { return; }
        // The loaded settings replace the old object, and the shell is rebuilt so every page binds
        // to the new one.
        settings = Settings.Load(dialog.FileName);
        settingsPath = dialog.FileName;
        // The selection is captured before BuildShell and restored by position afterwards, so the
        // operator stays on the same group.
        int selected = nav.SelectedIndex;
        BuildShell();
        nav.SelectedIndex = selected;
        Toast("Loaded");
    }

    void Reset()
    {
        if (MessageBox.Show("Reset every setting and workflow to the defaults? Nothing is written until you press Save.",
                "Reset settings", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Only the in-memory object is replaced; the file on disk is untouched until Save.
        settings = new();
        BuildShell();
        Toast("Defaults restored — not saved yet");
    }

    void StartBooth()
    {
        // Ask about a differently shaped display only when the guest screen is about to open.
        if (kiosk is null)
        {
            var display = Displays.Find(settings.BoothDisplay);
            // Display width over height compared with layout width over height, allowing 0.02
            // either way. Example: a 1920×1080 display gives about 1.778, so a layout whose ratio
            // is within 1.758 to 1.798 raises no question.
            if (display is not null && Math.Abs((double)display.Width / display.Height - settings.LayoutWidth / settings.LayoutHeight) > 0.02)
            {
                var answer = MessageBox.Show(
                    $"The booth display ({display.Label}) is a different shape from the Screen Layout " +
                    $"({(settings.PortraitLayout ? "portrait" : "landscape")}).\n\nFit the layout to this display now?",
                    "Booth display", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // After the layout is fitted, the layout pages are reset so they show the new
                // size.
                if (answer == MessageBoxResult.Yes) { settings.FitLayout(display.Width, display.Height); ResetLayoutPages(); }
            }
        }
        // Settings are saved every time, even when the booth is already open. In that case the
        // open kiosk is brought forward and no second one is made.
        Save();
        if (kiosk is not null) { kiosk.Activate(); return; }
        kiosk = new KioskWindow(settings, selftest: false);
        // Clearing the field on close lets the next Start Booth make a new kiosk, and the operator
        // window comes back to the front.
        kiosk.Closed += (_, _) => { kiosk = null; Activate(); };
        kiosk.Show();
    }

    // Home ==============================================================

    UIElement HomePage()
    {
        var dot = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        var state = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new(12, 0, 0, 0) };
        var detail = new TextBlock { Foreground = Ui.Res("TextMuted"), Margin = new(0, 6, 0, 16) };
        refreshers.Add(() =>
        {
            // The booth counts as running only while a kiosk window exists. A session whose Id is
            // empty counts as waiting for a guest.
            bool running = kiosk is not null;
            dot.Fill = running ? Ui.Res("Accent") : Ui.Res("LineStrong");
            state.Text = running ? "Booth running" : "Booth not running";
            var session = kiosk?.Engine.Session;
            detail.Text = !running ? "Press Start Booth to open the guest screen. Esc or keyfob B returns here."
                : "Current step: " + (kiosk!.Engine.Current?.Name ?? "—") +
                  (session is not null && session.Id != "" ? $"   ·   Session {session.Id}, {session.RawPhotos.Count} photo(s)" : "   ·   Waiting for a guest");
        });

        var start = Ui.Btn("Start Booth", StartBooth, "Accent", "\uE768"); start.Padding = new(22, 11, 22, 11);
        // Publishes a TouchDown on the kiosk's bus. With no booth running, the null-conditional
        // makes this do nothing.
        var simulate = Ui.Btn("Simulate tap", () => kiosk?.Bus.Publish(EventType.TouchDown, ""), glyph: "\uE7C9");
        var status = Ui.Card(null, Ui.Row(dot, state), detail, Ui.Row(start, simulate));

        var alertText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Ui.Res("Warn") };
        var alert = Ui.Card("Needs attention", alertText, Spaced(Ui.Btn("Clear", () =>
        {
            // File.Delete does nothing for a missing file and IOExceptions are ignored. The card
            // then hides itself at the next refresh, once the file is gone.
            try { File.Delete(BoothEngine.AlertFile(settings)); } catch (IOException) { }
        }, "Ghost")));
        alert.Visibility = Visibility.Collapsed;
        refreshers.Add(() =>
        {
            // The alert card starts collapsed, so the status card's visibility is what lets the
            // file be read while Home is showing. Otherwise no disk read is made.
            if (!alert.IsVisible && !status.IsVisible) { return; }
            var path = BoothEngine.AlertFile(settings);
            var text = "";
            try { if (File.Exists(path)) { text = File.ReadAllText(path); } } catch (IOException) { }
            // The reprint hint is added only when the alert file has text, and the card is shown
            // only then.
            alertText.Text = text + (text != "" ? "\nFix it, then use \"Reprint last\" (keyfob or keyboard shortcut) if a guest is waiting for a print." : "");
            alert.Visibility = text != "" ? Visibility.Visible : Visibility.Collapsed;
        });

        // AI photos held until the operator approves them.
        var heldText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Ui.Res("Warn") };
        var held = Ui.Card("AI photos to approve", heldText,
            Spaced(Ui.Btn("Review", () => Navigate("AI FX", "Approve"), "Accent")));
        held.Visibility = Visibility.Collapsed;
        refreshers.Add(() =>
        {
            if (!held.IsVisible && !status.IsVisible) { return; }
            // Counts the outbox jobs in Held status on every refresh. Example: 1 gives "1 guest
            // is", 3 gives "3 guests are".
            int count = Outbox.All().Count(j => j.Status == OutboxStatus.Held);
            heldText.Text = $"{count} guest{(count == 1 ? " is" : "s are")} waiting for an AI photo you haven't approved yet.";
            held.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        });

        // The same early warning as approvals and alerts: the guest never sees a credit count, so this is the only place it exists.
        var lowText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Ui.Res("Warn") };
        var low = Ui.Card("Credits running low", lowText,
            Spaced(Ui.Btn("Buy credits", () => { Process.Start(new ProcessStartInfo(Portal.Base(settings) + "/credits") { UseShellExecute = true }); }, "Accent")));
        low.Visibility = Visibility.Collapsed;
        refreshers.Add(() =>
        {
            if (!low.IsVisible && !status.IsVisible) { return; }
            var warning = Credits.LowWarning(settings);
            // Example: both out gives "AI FX and texts", only AI gives "AI FX". The card itself is
            // shown only when LowWarning returns non-null text.
            bool noAi = Credits.Out(settings, "ai"), noTexts = Credits.Out(settings, "text");
            lowText.Text = warning + (noAi || noTexts ? "\nThe booth has stopped offering " + (noAi && noTexts ? "AI FX and texts" : noAi ? "AI FX" : "texts") + " until you top up." : "");
            low.Visibility = warning is not null ? Visibility.Visible : Visibility.Collapsed;
        });

        // Each guest session folder of the output folder counts as one session. A missing folder
        // shows 0, and the figure is fixed when this page is built.
        int sessions = GuestSessions();
        var eventCard = Ui.Card("Event", Line("Name", settings.EventName), Line("Photos folder", Path.GetFullPath(settings.OutputDir)),
                        Line("Sessions so far", sessions.ToString()), Spaced(Ui.Btn("Open event images", () => OpenFolder(settings.OutputDir), glyph: "\uE838")));
        var licenceCard = Ui.Card("Licence", Line("Status", license.Ok ? "Valid" : license.StatusText), Line("Edition", Or(license.Edition)),
                          Line("Expires", license.Expires == "" ? "Never" : license.Expires),
                          Spaced(Ui.Btn("Manage licence", () => Navigate("Advanced", "Licence"), glyph: "\uE72E")));
        // Shows "Checking…" until the webcam scan below replaces the value.
        var hardware = Line("Camera", "Checking…");
        var hardwareCard = Ui.Card("Hardware", hardware, Line("Printer", settings.PrinterName == "" ? "System default" : settings.PrinterName), Line("Printing", settings.PrintingEnabled ? "On" : "Off"));
        // Children[1] is the value TextBlock that Line adds second. The DSLR setting takes
        // precedence over the scan result, and an empty list shows "No webcam found".
        Task.Run(Platform.ListWebcams).ContinueWith(t => Dispatcher.Invoke(() =>
        {
            ((TextBlock)hardware.Children[1]).Text = settings.UseDslr ? "DSLR (WIA)" : (t.Result.FirstOrDefault() ?? "No webcam found");
        }));

        // Three equal columns. The right and bottom margins make the gaps between cards.
        var grid = new UniformGrid { Columns = 3 };
        foreach (var child in new Border[] { eventCard, licenceCard, hardwareCard })
        {
            child.Margin = new(0, 0, 16, 16); grid.Children.Add(child);
        }
        // Alerts, approvals and low credits are stacked above the booth status, and each is shown
        // only when it has something to say.
        return Ui.Page(alert, held, low, status, grid, EventStatsCard());
    }

    /// <summary>Sessions, the prints actually taken and the ones that failed, from the booth's own event log.</summary>
    UIElement EventStatsCard()
    {
        var lines = new StackPanel();
        // The log write time last rendered, so refreshes skip re-reading an unchanged file.
        DateTime last = DateTime.MinValue;

        void Render()
        {
            lines.Children.Clear();
            lines.Children.Add(Line("Sessions so far", GuestSessions().ToString()));
            var stats = EventLog.Summarise(EventLog.Read(settings.OutputDir));
            // With no prints and no problems recorded, only the session count and a note are
            // shown.
            if (stats.Prints + stats.PrintProblems == 0)
            {
                lines.Children.Add(new TextBlock { Text = "No prints recorded yet.", Foreground = Ui.Res("TextMuted"), Margin = new(0, 4, 0, 0) });
                return;
            }
            lines.Children.Add(Line("Prints taken", stats.Prints.ToString()));
            // The copies the guests confirmed, each one a sheet of paper.
            lines.Children.Add(Line("Papers used (with copies)", stats.Copies.ToString()));
            // Every print the printer reported a problem with, including retries.
            lines.Children.Add(Line("Failed prints", stats.PrintProblems.ToString()));
        }

        Render();
        var card = Ui.Card("This event", lines, Spaced(Ui.Btn("Open event log folder", () => OpenFolder(settings.OutputDir))));
        refreshers.Add(() =>
        {
            if (!card.IsVisible) { return; }
            // The log is one file in the photos folder; only read it again when it was written since we last looked.
            var log = EventLog.FileIn(settings.OutputDir);
            var newest = File.Exists(log) ? File.GetLastWriteTimeUtc(log) : DateTime.MinValue;
            // A missing log gives DateTime.MinValue, which equals the initial value, so no second
            // render follows the one at build time.
            if (newest != last) { last = newest; Render(); }
        });
        return card;
    }

    /// <summary>The guest session folders, told by their name as GuestData tells them, less the "aitest_" ones the AI test send makes.</summary>
    int GuestSessions() => GuestData.Sessions(settings).Count(dir => !Path.GetFileName(dir).StartsWith("aitest_", StringComparison.Ordinal));

    static DockPanel Line(string key, string value)
    {
        var row = new DockPanel { Margin = new(0, 4, 0, 4) };
        // A fixed 120-wide key keeps the values lined up. The value fills the rest of the row, is
        // cut with an ellipsis, and shows its full text in a tooltip.
        row.Children.Add(new TextBlock { Text = key, Foreground = Ui.Res("TextMuted"), Width = 120 });
        row.Children.Add(new TextBlock { Text = value, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = value });
        return row;
    }

    /// <summary>
    /// Returns the same element with a top gap, aligned left so a button doesn't stretch across the
    /// card.
    /// </summary>
    static UIElement Spaced(FrameworkElement element) { element.Margin = new(0, 12, 0, 0); element.HorizontalAlignment = HorizontalAlignment.Left; return element; }

    /// <summary>
    /// Shows a dash for an empty string.
    /// </summary>
    static string Or(string value) => value == "" ? "—" : value;

    /// <summary>
    /// The folder is created first, which does nothing if it already exists, so opening it through
    /// the shell doesn't fail on a missing folder.
    /// </summary>
    static void OpenFolder(string dir) { Directory.CreateDirectory(dir); Process.Start(new ProcessStartInfo(Path.GetFullPath(dir)) { UseShellExecute = true }); }

    /// <summary>The one place guest contact details live besides Edit tickets etc: deletes what never ships and what's kept too long
    /// (payment records stay). For a data request, or before handing the booth over.</summary>
    UIElement GuestDataCard()
    {
        var status = Ui.Hint("");
        Button wipe = null!;
        wipe = Ui.Btn("Delete all guest data now…", async () =>
        {
            // The drafts are part of the queued items, as the "including" wording shows. The empty
            // check therefore adds only sessions, queued items and pages.
            var (sessions, queued, draft, pages) = GuestData.Count(settings);
            if (sessions + queued + pages == 0) { status.Text = "There's no guest data on this PC."; return; }
            string what = $"This permanently deletes from this PC:\n\n• {sessions} guest session folder{(sessions == 1 ? "" : "s")} " +
                          $"(photos, GIFs, videos, AI photos)\n• {queued} outbox item{(queued == 1 ? "" : "s")} (guests' email addresses and phone numbers)" +
                          (draft > 0 ? $", including {draft} message{(draft == 1 ? "" : "s")} not sent yet" : "") +
                          $"\n• {pages} guest gallery page{(pages == 1 ? "" : "s")} online\n\n" +
                          "It can't be undone. The event log (no contact details) is kept for your stats.\n\nDelete it all?";
            // No is the default button, so pressing Enter cancels.
            if (MessageBox.Show(this, what, "Delete all guest data", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) { return; }
            // The button is disabled while DeleteAll runs on a worker thread, and enabled again
            // afterwards. Any reported problems turn the summary text Warn-coloured.
            wipe.IsEnabled = false; status.Text = "Deleting…";
            var result = await Task.Run(() => GuestData.DeleteAll(settings));
            wipe.IsEnabled = true; status.Text = result.Summary; status.Foreground = result.Problems.Count > 0 ? Ui.Res("Warn") : Ui.Res("TextMuted");
        }, "Danger", null);
        // The stepper limits PhotoKeepDays to 0–365, and 0 means photos are kept.
        return Ui.Card("Guest data",
            Ui.Fields(("Delete photos after", Ui.Stepper(settings, nameof(Settings.PhotoKeepDays), 0, 365),
                       "Days before each guest session's folder (photos, GIFs, videos, AI photos) is deleted from this PC. " +
                       "0 = keep them. A session with a message still waiting to send is kept until it has gone. Contact details go after AI FX › Styles › Keep queued photos; online pages after Sharing › Gallery › Keep pages for.")),
            Ui.Row(wipe),
            status,
            Ui.Hint("For a guest's or client's request to erase their data, or before handing the booth PC on."));
    }
}
