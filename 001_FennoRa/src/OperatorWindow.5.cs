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

/// <summary>A real window, on the monitor the guest doesn't see: a task list of each thing a booth
/// actually involves, in the order you run into it, and the statistics of the event.</summary>
internal sealed partial class OperatorWindow : Window
{
    private sealed partial record SetupStep(string Title, string Why, Func<bool> Done, string Group, string Page, bool Optional = false);

    private void BuildSetup(Panel list)
    {
        var marks = new List<(TextBlock mark, SetupStep step)>();
        var steps = new List<SetupStep>
        {
            new("Give photos an event name", "The name appears in the header, the log and on every print.",
                () => settings.EventName != "Photo Booth", "Customise", "Details"),
            new("Allow sending, prints and sharing", "Each of these is a separate switch. Without them the booth shoots and does nothing with the photos.",
                () => settings.EmailEnabled || settings.SmsEnabled || settings.PrintingEnabled || settings.WhatsAppEnabled || settings.FtpEnabled,
                "Customise", "Features"),
            new("Choose at least one print size", "16 × 24 cm and 13 × 20 cm are the booth sizes; A4 is for office printers.",
                () => settings.PrintProfiles.Count > 0, "Hardware", "Prints"),
            new("Pick a layout", "One shot, a side-by-side pair or a four-shot strip.",
                () => settings.PrintTemplate() != null, "Customise", "Prints"),
            new("Turn on mail, or turn this step off", "You enter login details and test the connection on this page. Wrong details are the commonest reason nothing is delivered on the day.",
                () => settings.EmailOutboundEnabled, "Email", "Provider"),
            new("Turn on at least one text delivery", "Twilio sends from its phone number; Infobip from your own sender ID or app URL — the same send code, only the HTTP differs. WhatsApp uses Twilio's WhatsApp API.",
                () => settings.SmsEnabled || settings.WhatsAppEnabled, "SMS", "Provider"),
            new("Print one test copy", "Works on any printer, cable or driver set — prints go straight to Windows and the file is deleted every time. Nothing else is needed.",
                () => settings.TestPrintDone, "Hardware", "Printers", true),
            new("Print a template, get £10 off", "v2.50: we print one booth template for every licence holder, your logo in place of ours. The logo has to be your own mark with a transparent background — a photo won't do — and Print Templates shows an example.",
                () => settings.TemplatePrinted, "Licence", "Licence", true),
            new("Have the guest form on", "Younger guests leave name and email so they can be thanked for working on this event.",
                () => settings.DataCapture != "None", "Customise", "General", true),
            new("Say what the lawful basis is", "GDPR needs one on file. Say what you recAIl — up to six months in a folder.",
                () => (settings.DataCaptureLawfulBasis != "" || settings.DataCaptureConsent != "") || settings.DataCapture == "None",
                "Customise", "General", true),
            new("Add your knowledge", "The AI assistant answers from nothing else, so it won't invent details.",
                () => settings.ClaudeEnabled && settings.ClaudeApiKey != "" && Pages.FlatFiles().Count > 0,
                "AI", "About your event")
        };

        list.Children.Add(Ui.Hint("Most booths here are lent between events, and someone other than you does the setting up. Work down the list — each step is the Options screen that does it, it says when it's done, and the ticks mean this is the same on every machine. The computer number beside FennoRa's own title bar is this PC's fingerprint, so you can read it over the phone when you quote a booth number."));

        var progress = new TextBlock { Style = (Style)FindResource("Label"), FontWeight = FontWeights.SemiBold };
        var rows = new StackPanel();

        // Every step's Done check is run again on each call, so ticks follow settings changed
        // elsewhere without rebuilding the list.
        void Refresh()
        {
            foreach (var (mark, step) in marks)
            {
                var done = step.Done();
                mark.Text = done ? "✓ Done" : step.Optional ? "Optional" : "To do";
                mark.Foreground = Ui.Res(done ? "Accent" : step.Optional ? "TextMuted" : "Warn");
            }
            // Optional steps never count toward the total; with eleven steps and four optional,
            // the line reads "n of 7 steps done" until all seven pass.
            var required = steps.Count(s => !s.Optional);
            var finished = steps.Count(s => !s.Optional && s.Done());
            progress.Text = finished == required ? "Ready for guests ✓" : $"{finished} of {required} steps done";
        }

        // Camera detection finishes later on another thread, so the result is marshalled back
        // through the Dispatcher before the marks are refreshed.
        _ = EDSDK.CamerasAsync().ContinueWith(t => Dispatcher.Invoke(() => { cameraFound = t.Result.Count > 0; Refresh(); }));
        // Runs before any rows exist, when marks is still empty, so only the progress line is
        // filled in here.
        Refresh();
        var printStatus = new TextBlock { Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
        var testPrint = new System.Windows.Controls.Button { Content = "Print a test copy…", Style = (Style)FindResource("Btn") };
        testPrint.Click += async (_, _) =>
        {
            if (!settings.PrintingEnabled) { printStatus.Text = "Printing is switched off (Options › Print Settings)."; return; }
            var profile = settings.PrintProfiles[0];
            var printer = profile.Printer != "" ? profile.Printer : settings.PrinterName;
            if (MessageBox.Show(this, "Print one copy of your Single Shot layout with a sample photo on " + (printer == "" ? "the Windows default printer" : printer) + "?",
                "Test print", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
            testPrint.IsEnabled = false; printStatus.Text = "Printing…";
            // The sample is always laid out in the first template and sent with the first print
            // profile's printer and rotation, so the test copy matches what guests get from that
            // profile.
            var tpl = settings.Templates[0];
            // Rotate90 and Reverse add up: both set gives 270, Reverse alone gives 180, neither
            // gives 0.
            var rot = (profile.Rotate90 ? 90 : 0) + (profile.Reverse ? 180 : 0);
            // Encoding, composing and printing run off the UI thread; the button stays disabled
            // until the result is back so a second click can't queue another copy.
            var result = await Task.Run(() =>
            {
                var dir = Path.Combine(Path.GetTempPath(), "fennora_testprint");
                Directory.CreateDirectory(dir);
                var shot = Path.Combine(dir, "sample.png");
                var composed = Path.Combine(dir, "test_print.png");
                // The sample is 1800 × 1200 pixels, a 3:2 frame, and is overwritten in the same
                // temp folder on every test print.
                new WpfImaging().Encode(FakeGreenCamera.Make(1800, 1200), shot);
                // If the layout can't be composed, nothing is sent to the printer and the failure
                // is reported as not queued.
                return new WpfImaging().Compose(tpl, new[] { shot }, composed, "")
                    ? new WpfPrinter().Print(composed, 1, printer, rot)
                    : PrintResult.NotQueued("The layout couldn't be put together.");
            });
            testPrint.IsEnabled = true;
            // Three outcomes: not queued shows the problem, queued with a problem shows what the
            // printer reported, and queued with no problem asks the operator to check the sheet.
            printStatus.Text = !result.Queued ? "Didn't print: " + result.Problem
                : result.Problem != null ? "Sent, but the printer reports: " + result.Problem
                : "Sent to the printer ✓. Check the colours, the crop and that nothing is cut off.";
        };

        foreach (var st in steps)
        {
            var mark = new TextBlock { Width = 76, Style = (Style)FindResource("Hint"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            // The mark is paired with its step so Refresh can update the text without searching
            // the rows.
            marks.Add((mark, st));
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4), Tag = st };

            var title = new TextBlock { Text = st.Title, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 15, Width = 520 };
            var why = new TextBlock { Text = st.Why, Style = (Style)FindResource("Hint"), Width = 420, VerticalAlignment = VerticalAlignment.Center };
            var go = new System.Windows.Controls.Button { Content = "Do it", Style = (Style)FindResource("Btn"), Width = 110, Margin = new Thickness(12, 0, 0, 0) };
            // Each button jumps to the Options group and page named in its step.
            go.Click += (_, _) => Navigate(st.Group, st.Page);

            line.Children.Add(mark);
            line.Children.Add(title);
            line.Children.Add(why);
            line.Children.Add(go);
            rows.Children.Add(line);
        }
        // Second pass now that every step has a mark, so each row shows its state as soon as the
        // list appears.
        Refresh();

        var printLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        printLine.Children.Add(testPrint);
        rows.Children.Add(printLine);
        rows.Children.Add(printStatus);

        list.Children.Add(progress);
        list.Children.Add(rows);
    }

    private void BuildEventStats(Panel list)
    {
        var lines = new List<EventLog.Line>();
        EventLog.Report? report = null;
        var day = new System.Windows.Controls.ComboBox { Style = (Style)FindResource("ComboBox"), Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        var body = new StackPanel();

        void Show()
        {
            var pick = day.SelectedItem as string;
            // Days are matched by their formatted text, so this must use the same "ddd d MMM yyyy"
            // pattern as Load or no line would match.
            var chosen = pick == null || pick == "All days" ? lines : lines.Where(l => l.T.ToString("ddd d MMM yyyy") == pick).ToList();
            // The report is kept so Save writes exactly what is on screen for the chosen day.
            report = EventLog.Build(chosen);
            var r = report;
            body.Children.Clear();
            // The empty card only appears when no lines match; any logged line, even without
            // sessions, still shows the full set of cards.
            if (r.Sessions == 0 && chosen.Count == 0)
            {
                body.Children.Add(Ui.Card(null, Ui.Hint("No sessions logged yet in this photos folder.")));
                return;
            }
            // Shared is the total of every share channel's count.
            body.Children.Add(Ui.Card("At a glance", Row(("Sessions", r.Sessions), ("Prints", r.Prints), ("Shared", r.Shares.Sum(x => x.Item2)), ("QR codes", r.QrCodes))));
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
                card.Margin = new Thickness(0, 0, 16, 16);
                grid.Children.Add(card);
            }
            body.Children.Add(grid);
        }

        void Load()
        {
            lines = EventLog.Read(settings.OutputDir);
            // Newest day first, so the default pick below is the most recent day.
            var days = lines.Select(l => l.T.Date).Distinct().OrderByDescending(d => d)
                .Select(d => d.ToString("ddd d MMM yyyy")).ToList();
            var previous = day.SelectedItem as string;
            // Setting ItemsSource can clear the selection, which is why the previous choice is
            // read first.
            day.ItemsSource = new[] { "All days" }.Concat(days).ToList();
            // The previous choice is kept across reloads; if it's null or a day no longer in the
            // log, the newest day is chosen, or "All days" when the log is empty.
            day.SelectedItem = previous == null || (previous != "All days" && !days.Contains(previous)) ? days.FirstOrDefault() ?? "All days" : previous;
            Show();
        }

        void Save()
        {
            // Nothing is saved until a report has been built at least once.
            if (report == null) { return; }
            var period = $"{settings.EventName} · {day.SelectedItem}";
            var dialog = new SaveFileDialog { Title = "Save event stats", Filter = "CSV|*.csv",
                FileName = $"{settings.EventName} stats {DateTime.Now:yyyy-MM-dd}.csv" };
            if (dialog.ShowDialog() != true) { return; }
            // The UTF-8 byte order mark is written so spreadsheet programs read the event name and
            // day text correctly.
            File.WriteAllText(dialog.FileName, EventLog.Csv(report, period), new System.Text.UTF8Encoding(true));
            Toast("Stats saved");
        }

        // Wired before Load sets the selection, so the first Show also runs from this handler and
        // again from Load's own call.
        day.SelectionChanged += (_, _) => Show();
        list.Children.Add(Ui.Card("One event",
            Ui.Hint("Everything the booth recorded while running, from photos/analytics.txt. The All days choice adds days together, so use it once an event is over."),
            Ui.Row(Ui.Label("Day"), day,
                Ui.Button("Save as CSV…", (_, _) => Save(), width: 150, margin: new Thickness(16, 0, 0, 0)))));
        list.Children.Add(body);
        Load();
    }
}
