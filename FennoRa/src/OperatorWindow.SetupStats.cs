/*
 * Builds the operator's setup checklist, its test print and the event statistics page. SetupSteps
 * returns a new list each call, and each step's Done check reads the settings, camera, licence and
 * kiosk state at the moment it is run. TestPrint composes the first layout with a generated photo
 * on a background thread and reports what the printer said. StatsPage hands its panel to
 * BuildEventStats, whose local Load reads the event log and fills the day picker. Load then calls
 * Show, which builds a report for the chosen day and draws it with Row and Bars, and Save writes
 * that same report as CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace FennoRa;

// The Setup and Stats pages: a task list of each thing a booth actually involves, in the order you
// run into it, and the statistics of the event.
internal sealed partial class OperatorWindow : Window
{
    /// <summary>
    /// Done is a delegate rather than a bool so that evaluating it later reflects the current
    /// state; only three steps pass Optional as true.
    /// </summary>
    private sealed record SetupStep(string Title, string Why, Func<bool> Done, string Group, string Page, bool Optional = false);

    /// <summary>The setup checklist, in the order a booth runs into each thing. Each step names the group and page where
    /// it is set; the Setup page ticks it from the settings.</summary>
    private List<SetupStep> SetupSteps() => new()
    {
        new("Give photos an event name", "The name appears in the header, the log and on every print.",
            () => settings.EventName != "FennoRa", "Options", "General"),
        new("Connect the camera", "A webcam, or a DSLR through WIA. The booth takes no photo without one.",
            () => cameraFound == true || settings.UseDslr, "Options", "Camera"),
        new("Pick the booth display", "The guest screen opens full screen on this display.",
            () => settings.BoothDisplay != "", "Options", "General"),
        new("Allow sending, prints and sharing", "Each of these is a separate switch. Without them the booth shoots and does nothing with the photos.",
            () => settings.EmailReady || settings.SmsReady || settings.PrintingEnabled || WhatsAppReady() || settings.FtpEnabled,
            "Options", "Print Settings"),
        new("Pick a layout", "One shot, a side-by-side pair or a four-shot strip.",
            () => settings.Templates.Any(t => t.Elements.Count > 0), "Print Layout", "Singleshot"),
        new("Turn on mail, or turn this step off", "You enter login details and test the connection on this page. Wrong details are the commonest reason nothing is delivered on the day.",
            () => settings.EmailReady, "Sharing", "Email"),
        new("Turn on at least one text delivery", "Texts go out through the provider you pick and carry the guest's gallery link; WhatsApp goes through Meta's WhatsApp Business.",
            () => (settings.SmsReady && settings.GalleryReady) || WhatsAppReady(), "Sharing", "Text messages"),
        new("Have the guest form on", "Younger guests leave name and email so they can be thanked for working on this event.",
            () => settings.FormEnabled, "Options", "Guest form", true),
        new("Say what the lawful basis is", "GDPR needs one on file. The disclaimer asks guests for their consent before anything is sent.",
            () => settings.DisclaimerEnabled && settings.DisclaimerText != "", "Options", "Disclaimer", true),
        new("Set up AI FX", "AI styles need FennoRa credits or your own Google key.",
            () => settings.AiReady, "AI FX", "Styles", true),
        new("Add the licence", "Without a valid licence the booth shows Unlicensed instead of the guest screens.",
            () => license.Ok, "Advanced", "Licence"),
        new("Start the booth", "Opens the guest screen on the booth display. Esc or keyfob B returns here.",
            () => kiosk != null, "Home", "Home")
    };

    /// <summary>WhatsApp sends once its number, token and template are all filled in.</summary>
    private bool WhatsAppReady() => settings.WhatsAppPhoneNumberId.Trim() != "" && settings.WhatsAppToken.Trim() != "" && settings.WhatsAppTemplate.Trim() != "";

    /// <summary>The Setup page's test print: the Single Shot layout with a sample photo, composed and printed as the booth does.</summary>
    private async Task TestPrint(System.Windows.Controls.Button testPrint, TextBlock printStatus)
    {
        // Returns before the confirmation dialog, so no question is asked when printing is off.
        if (!settings.PrintingEnabled) { printStatus.Text = "Printing is switched off (Options › Print Settings)."; return; }
        // Indexes the first profile and, below, the first template, so both lists must hold at
        // least one entry. The profile's own printer wins, then the global printer name, and an
        // empty result means the Windows default printer.
        var profile = settings.PrintProfiles[0];
        var printer = profile.Printer != "" ? profile.Printer : settings.PrinterName;
        if (MessageBox.Show(this, "Print one copy of your Single Shot layout with a sample photo on " + (printer == "" ? "the Windows default printer" : printer) + "?",
            "Test print", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
        // The button stays disabled until the result comes back at the end, so a second click
        // cannot start another print while this one is awaited.
        testPrint.IsEnabled = false; printStatus.Text = "Printing…";
        var tpl = settings.Templates[0];
        // Rotate90 adds 90 and Reverse adds 180, so a profile with both prints at 270.
        var rot = (profile.Rotate90 ? 90 : 0) + (profile.Reverse ? 180 : 0);
        // Template, printer and rotation are read on the UI thread first; the lambda only does
        // file, imaging and print work on a pool thread.
        var result = await Task.Run(() =>
        {
            // The same folder and the same two file names are used by every test print.
            var dir = Path.Combine(Path.GetTempPath(), "fennora_testprint");
            Directory.CreateDirectory(dir);
            var shot = Path.Combine(dir, "sample.png");
            var composed = Path.Combine(dir, "test_print.png");
            // A generated 1800 by 1200 frame is encoded as the one shot the layout is composed
            // from.
            new WpfImaging().Encode(FakeGreenCamera.Make(1800, 1200), shot);
            // The printer is called only when Compose reports success, for one copy. Otherwise a
            // NotQueued result carries the reason, so the status code below handles a single
            // result shape.
            return new WpfImaging().Compose(tpl, new[] { shot }, composed, "")
                ? new WpfPrinter().Print(composed, 1, printer, rot)
                : PrintResult.NotQueued("The layout couldn't be put together.");
        });
        testPrint.IsEnabled = true;
        // There are three outcomes: not queued shows the problem, queued with a problem shows the
        // printer's report, and queued without one asks the operator to check the print.
        printStatus.Text = !result.Queued ? "Didn't print: " + result.Problem
            : result.Problem != null ? "Sent, but the printer reports: " + result.Problem
            : "Sent to the printer ✓. Check the colours, the crop and that nothing is cut off.";
    }

    /// <summary>Home › Stats: the event log's report, day by day.</summary>
    private UIElement StatsPage()
    {
        var page = Ui.Page();
        BuildEventStats((Panel)page.Content);
        return page;
    }

    /// <summary>
    /// The log lines, the last report and the day picker are shared by the local functions Show,
    /// Load and Save.
    /// </summary>
    private void BuildEventStats(Panel list)
    {
        var lines = new List<EventLog.Line>();
        EventLog.Report? report = null;
        var day = new System.Windows.Controls.ComboBox { Style = (Style)FindResource("ComboBox"), Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        var body = new StackPanel();

        void Show()
        {
            var pick = day.SelectedItem as string;
            // The filter matches days by formatted text, so this format must match the one Load
            // uses to fill the picker. No selection or All days uses every line.
            var chosen = pick == null || pick == "All days" ? lines : lines.Where(l => l.T.ToString("ddd d MMM yyyy") == pick).ToList();
            // Kept in the outer variable so Save writes exactly the report that is on screen.
            report = EventLog.Build(chosen);
            var r = report;
            body.Children.Clear();
            // The empty notice appears only when the chosen lines are empty and no sessions were
            // counted.
            if (r.Sessions == 0 && chosen.Count == 0)
            {
                body.Children.Add(Ui.Card(null, Ui.Hint("No sessions logged yet in this photos folder.")));
                return;
            }
            // Shared adds together the counts of every sharing kind in the report.
            body.Children.Add(Ui.Card("At a glance", Row(("Sessions", r.Sessions), ("Prints", r.Prints), ("Shared", r.Shares.Sum(x => x.Count)), ("QR codes", r.QrCodes))));
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            foreach (var card in new[]
            {
                Ui.Card("Sessions by mode", Bars(r.Modes, "None")),
                Ui.Card("Busiest hours", Bars(r.Hours, "None")),
                Ui.Card("Prints", Row(("Prints", r.Prints), ("Copies", r.Copies), ("Printer problems", r.PrintProblems))),
                Ui.Card("Sharing", Bars(r.Shares, "Nothing shared yet"), Row(("Delivered", r.Delivered), ("Failed", r.Failed), ("Undone", r.Undone))),
                Ui.Card("AI styles sent", Bars(r.AiStyles, "No AI photos sent"), Row(("Approved", r.AiApproved), ("Rejected", r.AiRejected))),
                Ui.Card("Guest form", Row(("Completed", r.Forms), ("Opted in", r.OptIns), ("Skipped", r.FormsSkipped))),
                Ui.Card("Green screen backgrounds", Bars(r.Backgrounds, "Green screen not used")),
                Ui.Card("Filters chosen", Bars(r.Filters, "No filters chosen"))
            })
            {
                // Right and bottom margins space the cards in the two-column grid.
                card.Margin = new Thickness(0, 0, 16, 16);
                grid.Children.Add(card);
            }
            body.Children.Add(grid);
        }

        void Load()
        {
            // Rereads the log from the photos folder every time, replacing the earlier lines.
            lines = EventLog.Read(settings.OutputDir);
            // Days are listed newest first, with All days added ahead of them.
            var days = lines.Select(l => l.T.Date).Distinct().OrderByDescending(d => d)
                .Select(d => d.ToString("ddd d MMM yyyy")).ToList();
            var previous = day.SelectedItem as string;
            day.ItemsSource = new[] { "All days" }.Concat(days).ToList();
            // Keeps the previous choice if it is All days or still among the days. Otherwise it
            // takes the newest day, or All days when the log is empty; on the first load previous
            // is null, so the newest day is picked.
            day.SelectedItem = previous == null || (previous != "All days" && !days.Contains(previous)) ? days.FirstOrDefault() ?? "All days" : previous;
            // The SelectionChanged handler is already attached, so a changed selection runs Show
            // too; this call covers the case where the selection stays the same.
            Show();
        }

        void Save()
        {
            // Nothing is saved until Show has built a report.
            if (report == null) { return; }
            var period = $"{settings.EventName} · {day.SelectedItem}";
            var dialog = new SaveFileDialog { Title = "Save event stats", Filter = "CSV|*.csv",
                FileName = $"{settings.EventName} stats {DateTime.Now:yyyy-MM-dd}.csv" };
            if (dialog.ShowDialog() != true) { return; }
            // Passing true to UTF8Encoding writes a byte order mark at the start of the CSV.
            File.WriteAllText(dialog.FileName, EventLog.Csv(report, period), new System.Text.UTF8Encoding(true));
            Toast("Stats saved");
        }

        // Attached before Load runs, so the selection Load sets also redraws the page.
        day.SelectionChanged += (_, _) => Show();
        var saveCsv = Ui.Btn("Save as CSV…", Save);
        saveCsv.Width = 150; saveCsv.Margin = new Thickness(16, 0, 0, 0);
        list.Children.Add(Ui.Card("One event",
            Ui.Hint("Everything the booth recorded while running, from events.jsonl in the photos folder. The All days choice adds days together, so use it once an event is over."),
            Ui.Row(Ui.Label("Day"), day, saveCsv)));
        list.Children.Add(body);
        Load();
    }

    /// <summary>Figures side by side, each a large number over its label.</summary>
    private static UIElement Row(params (string Label, int Count)[] figures)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (label, count) in figures)
        {
            // Each figure is a large count over a muted label, and the 32-unit right margin
            // separates it from the next one.
            row.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 32, 0), Children =
            {
                new TextBlock { Text = count.ToString(), FontSize = 26, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = label, Foreground = Ui.Res("TextMuted") },
            }});
        }
        return row;
    }

    /// <summary>A labelled bar per entry, the longest for the largest count; the empty text when there is none.</summary>
    private static UIElement Bars(List<(string Label, int Count)> items, string empty)
    {
        // An empty list shows only the given hint text, so Max below never runs on an empty list.
        if (items.Count == 0) { return Ui.Hint(empty); }
        var list = new StackPanel();
        // The largest count sets the scale, so its bar gets the full 160 units.
        int most = items.Max(x => x.Count);
        foreach (var (label, count) in items)
        {
            var name = new TextBlock { Text = label, Width = 150, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label };
            var figure = new TextBlock { Text = count.ToString(), Width = 44, TextAlignment = TextAlignment.Right };
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // The name docks left and the number docks right. The bar, added last, takes the space
            // between them and is left-aligned within it.
            DockPanel.SetDock(name, Dock.Left); DockPanel.SetDock(figure, Dock.Right);
            row.Children.Add(name); row.Children.Add(figure);
            // The width is 160 × count / most; for example, a count of 2 against a most of 8 gives
            // 40. Math.Max keeps the divisor at 1 or more when every count is zero.
            row.Children.Add(new Border { Background = Ui.Res("Accent"), CornerRadius = new CornerRadius(3), Height = 10, Width = 160.0 * count / Math.Max(1, most), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            list.Children.Add(row);
        }
        return list;
    }
}
