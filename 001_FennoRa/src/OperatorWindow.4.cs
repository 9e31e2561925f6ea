using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    UIElement DisclaimerPage() => Ui.Page(
        Ui.Card("Disclaimer", Ui.Switch("Show a disclaimer before a photo is sent (QR, email, text or WhatsApp)", settings, "DisclaimerEnabled"),
            Ui.Fields(("Disclaimer text", (UIElement)Ui.TextArea(settings, "DisclaimerText"), "Guests tap I agree or Cancel; asked once per session."))));

    UIElement AiApprovePage()
    {
        var list = new WrapPanel();
        var summary = Ui.Hint("");
        var shown = "";
        void refresh(bool force)
        {
            // The queue's fingerprint is the sorted write times of the PNGs, joined into one
            // string. Adding, removing or rewriting a file changes it, so the periodic refresh
            // rebuilds the cards only when the folder really changed.
            string files = string.Join(",", Directory.GetFiles(Media.Dir(Media.AiQueueFolder), "*.png").Select(File.GetLastWriteTimeUtc).OrderBy(t => t));
            // A forced refresh (first build, or after an approve action) always rebuilds, even
            // when the fingerprint matches.
            if (!force && files == shown) return;
            shown = files;
            list.Children.Clear();
            var queued = Media.AiQueued();
            summary.Text = queued.Count == 0 ? "Nothing waiting for review."
                : queued.Count == 1 ? "1 photo waiting for your approval."
                : $"{queued.Count} photos waiting for your approval.";
            foreach (var path in queued) list.Children.Add(AiQueueCard(path, refresh));
        }
        var approveAll = Ui.Btn("Approve all", () =>
        {
            // Reads the queue fresh at click time rather than using the cards on screen, so photos
            // that arrived since the last redraw are approved too.
            foreach (var path in Media.AiQueued()) AiQueueAct(path, true, refresh);
            Toast("Approved");
        }, "Ghost", "");
        var page = Ui.Page(
            Ui.Card("Approve AI photos", Ui.Switch("Check AI photos before they're sent or printed", settings, "AiModeration"),
                Ui.Hint("Google's safety filters catch most problems, but AI can still produce something unflattering or off-brand. With this on, each AI photo waits here (after Google makes it) until you approve it; then it's emailed, texted and printed as usual. Switching it off sends anything waiting. Photos nobody reviews are deleted after AI FX › Styles › Keep queued photos."),
                Ui.Row(summary, approveAll)),
            list);
        refresh(true);
        // Registered refreshers run with force off, so they redraw only on a folder change; the
        // explicit call above builds the page once immediately.
        refreshers.Add(() => refresh(false));
        return page;
    }

    UIElement IntegrationsPage()
    {
        var secret = Ui.Password(settings, "WebhookSecret");
        var hookStatus = Ui.Hint("");
        Button? test = null;
        test = Ui.Btn("Send a test event", () =>
        {
            string url = settings.WebhookUrl.Trim();
            if (url == "") { hookStatus.Text = "Add the address first."; return; }
            // Accepts https anywhere, and plain http only for a loopback host, so a test event
            // never goes unencrypted off this machine. A relative or malformed address fails
            // TryCreate and gets the same message.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint)
                || (endpoint.Scheme != Uri.UriSchemeHttps && !(endpoint.IsLoopback && endpoint.Scheme == Uri.UriSchemeHttp)))
            { MessageBox.Show("Webhook addresses must start with https:// (or point at this machine).", "Fennora"); return; }
            // The button stays disabled until the continuation re-enables it, so a second test
            // cannot overlap the first.
            hookStatus.Text = "Sending…"; test!.IsEnabled = false;
            // Logged before sending, so the audit trail records the address being used even if
            // delivery fails.
            Settings.AuditLog(settings, "SettingChanged", "WebhookUrl");
            // Captures the settings reference the test is built from, so the background task does
            // not read the window's field later.
            Settings cfg = settings;
            // The post runs off the UI thread; the continuation goes back through the dispatcher
            // because the button and status text belong to the UI thread. t.Result assumes
            // Test/PostJson did not throw, since a faulted task rethrows here.
            _ = Task.Run(() => Webhook.Test(cfg, endpoint).PostJson(System.Text.Json.JsonSerializer.Serialize(new
            { @event = "Test", at = DateTime.UtcNow.ToString("O") }, Settings.WebhookJson)))
                .ContinueWith(t => Dispatcher.BeginInvoke(() =>
                { test!.IsEnabled = true; hookStatus.Text = t.Result ? "Delivered: check your receiver." : "Not delivered. Check the address and that the booth is online."; }),
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }, "Ghost", "");
        var generate = Ui.Btn("Make a secret", () => secret.Password = Webhook.NewSecret(), "Ghost", null);
        var token = Ui.Password(settings, "ApiToken");
        var apiStatus = Ui.Hint("");
        void refreshApi()
        {
            bool on = settings.ApiEnabled && Api.IsHealthy;
            // "Off" wins over any start error. An enabled API that has no error but is not healthy
            // yet shows empty text until a later refresh.
            apiStatus.Text = !settings.ApiEnabled ? "Off."
                : Api.Error is { } err ? "Couldn't start: " + err
                : on ? $"On at port {settings.ApiPort}." :
                       "";
        }
        refreshApi();
        // Re-evaluated by the window's refreshers, because the API can start or fail after this
        // page is built.
        refreshers.Add(refreshApi);
        var generateToken = Ui.Btn("Make a token", () =>
        { token.Password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); refreshApi(); }, "Ghost", null);
        var copyToken = Ui.Btn("Copy token", () =>
        { if ((token.Password ?? "").Length > 0) Clipboard.SetText(token.Password!); }, "Ghost", null);
        return Ui.Page(
            Ui.Card("Webhook",
                Ui.Hint("Every event the booth logs (SessionStarted, PrintResult, EmailSent, GalleryPublished, FormCompleted, AiApproved…) is sent to this address as JSON, for Zapier, Make, a CRM or your own server. Like the event log, it never carries guests' contact details unless you allow form answers below."),
                Ui.Fields(("Address", Ui.Text(settings, "WebhookUrl", 420), "https:// (e.g. a Zapier \"Catch Hook\" URL). Leave empty to switch webhooks off."),
                          ("Secret", (UIElement)Ui.Row(secret, generate),
                          "Each request has X-FennoRa-Signature: sha256=<HMAC-SHA256 of the body with this secret>, so your receiver can check it came from your booth.")),
                Ui.Switch("Include guest form answers in FormCompleted (names, emails: personal data)", settings, "WebhookFormAnswers"),
                Ui.Hint("Only switch that on for a receiver you control and have a data processing agreement for. Failed deliveries are retried 3 times over about 3 minutes."),
                Ui.Row(test), hookStatus),
            Ui.Card("Local API (read-only)",
                Ui.Switch("Answer GET /api/v1/status and /api/v1/stats", settings, "ApiEnabled"),
                Ui.Fields(("Token", (UIElement)Ui.Row(token, generateToken, copyToken),
                          "Every request needs Authorization: Bearer <token> (16 characters or more). Keep it private."),
                          ("Port", Ui.Stepper(settings, "ApiPort", 1024, 65535, 1), null)),
                Ui.Switch("Allow other devices on the network (not just this PC)", settings, "ApiLan"),
                Ui.Hint($"For the network, Windows needs a one-time reservation, run as administrator:  netsh http add urlacl url=http://+:{settings.ApiPort}/ user=Everyone  — and allow the port in Windows Firewall."),
                Ui.Hint($"Try it in PowerShell:  Invoke-RestMethod http://127.0.0.1:{settings.ApiPort}/api/v1/status -Headers @{{Authorization='Bearer <token>'}}"),
                apiStatus),
            McpCard());
    }

    UIElement McpCard()
    {
        TextBox Code(string text) => new()
        {
            Text = text, IsReadOnly = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left
        };
        string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FennoRa.exe");
        // Climbs three folders from the running exe to a sibling "current" folder: for
        // …\releases\<version>\FennoRa.exe this gives …\current\FennoRa.exe. Each null from
        // GetDirectoryName falls back to "", so a short path yields a relative
        // "current\FennoRa.exe".
        string current = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe) ?? "") ?? "") ?? "", "current", "FennoRa.exe");
        // Only swapped when the exe runs from inside a "releases" folder and the "current" copy
        // exists, so the pasted agent config points at the stable path; otherwise the running
        // exe's own path is used.
        if (exe.Contains($"{Path.DirectorySeparatorChar}releases{Path.DirectorySeparatorChar}") && File.Exists(current)) exe = current;
        string config = System.Text.Json.JsonSerializer.Serialize(
            new { mcpServers = new { fennora = new { command = exe, args = new[] { "--mcp" } } } },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        var copyLocal = Ui.Btn("Copy", () => { Clipboard.SetText(config); Toast("Copied: paste it into your agent's MCP config"); }, "Ghost");
        // With LAN access on, the address uses the machine name so other devices can reach it;
        // otherwise it is loopback only. Both use the same API port, so the MCP address follows
        // the port stepper when this page is built.
        string host = settings.ApiLan ? Environment.MachineName : "127.0.0.1";
        string remote = $"http://{host}:{settings.ApiPort}/mcp";
        var copyRemote = Ui.Btn("Copy address", () => { Clipboard.SetText(remote); Toast("Address copied"); }, "Ghost");
        return Ui.Card("Connect your own AI agent (MCP)",
            Ui.Hint("Ask your AI agent about this booth in plain English: \"How many prints today?\", \"Which AI styles were most popular this week?\", \"Is anything stuck in the outbox?\". It works with any agent that speaks MCP, the open standard: Claude Desktop, Claude Code, Cursor, or one you build. Agents can only read status and stats (tools: booth_status, event_stats, list_days, outbox_problems) and never see guests' contact details."),
            Ui.Section("On this PC"),
            Ui.Hint("Add this to the agent's MCP servers (Claude Desktop: Settings › Developer › Edit Config; merge it with any \"mcpServers\" already there), then restart the agent:"),
            Code(config), Ui.Row(copyLocal),
            Ui.Section("From another computer or a server"),
            Ui.Hint("Switch on the Local API above (with \"Allow other devices on the network\" for another computer), then give the agent this MCP address (Streamable HTTP) with the header Authorization: Bearer <your token>:"),
            Code(remote), Ui.Row(copyRemote),
            Ui.Hint("Outside the venue's network the booth needs a secure tunnel or VPN (for example Tailscale or Cloudflare Tunnel). Never open the port to the internet directly."));
    }

    UIElement GuestFormPage()
    {
        var rows = new StackPanel();
        void refreshRows()
        {
            rows.Children.Clear();
            for (int i = 0; i < settings.FormFields.Count; i++)
            {
                // idx is copied per iteration because handlers run later; they rewrite only the
                // row at that index. After a Remove every row is rebuilt, so the indices stay in
                // step with the list.
                int idx = i; var f = settings.FormFields[i];
                void changed(string? newType = null, string? newLabel = null)
                {
                    // Replaces the whole list instead of editing in place, so whatever observes
                    // the FormFields property sees a new value. A null argument keeps the existing
                    // type or label.
                    settings.FormFields = settings.FormFields.Select((x, j) => j != idx ? x
                        : new FormField(newType ?? x.Type, newLabel ?? x.Label, x.Required, x.Length)).ToList();
                    settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields");
                }
                var type = new ComboBox { Width = 130 };
                foreach (var t in FormField.Types) type.Items.Add(new ComboBoxItem { Content = t, Tag = t });
                // First throws if a stored type is not in FormField.Types, so every saved type
                // must be one of the offered values.
                type.SelectedItem = type.Items.Cast<ComboBoxItem>().First(item => (string)item.Tag == f.Type);
                // Changing the type does not rebuild the row, so the Lines picker appears or
                // disappears only on the next rebuild.
                type.SelectionChanged += (_, _) => changed(newType: (string)((ComboBoxItem)type.SelectedItem!).Tag);
                var label = new TextBox { Text = f.Label, FontWeight = FontWeights.SemiBold };
                AutomationProperties.SetName(label, "Question " + (i + 1));
                // Saved on focus loss rather than on every keystroke; the label is trimmed, and an
                // empty label is stored as empty.
                label.LostFocus += (_, _) => changed(newLabel: label.Text.Trim());
                var length = new ComboBox { Width = 96 };
                for (int k = 1; k <= 60; k++) length.Items.Add(k);
                // Only lengths 1 to 60 are listed. A stored length outside that range leaves
                // nothing selected, and SelectedItem is then null.
                length.SelectedItem = f.Length;
                length.SelectionChanged += (_, _) =>
                {
                    settings.FormFields = settings.FormFields.Select((x, j) => j != idx ? x : x with { Length = (int)length.SelectedItem }).ToList();
                    settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields");
                };
                var toggle = new CheckBox { IsChecked = f.Required, Content = "Must answer", Margin = new Thickness(2, 8, 0, 0) };
                toggle.Checked += (_, _) =>
                {
                    settings.FormFields = settings.FormFields.Select((x, j) => j != idx ? x : x with { Required = true }).ToList();
                    // Both Required handlers rebuild the rows after saving, so the whole form
                    // redraws from the saved list.
                    settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields"); refreshRows();
                };
                toggle.Unchecked += (_, _) =>
                {
                    settings.FormFields = settings.FormFields.Select((x, j) => j != idx ? x : x with { Required = false }).ToList();
                    settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields"); refreshRows();
                };
                // The card is built with a placeholder hint, which is then removed so the fields
                // can be added in its place; this relies on the card's StackPanel holding the
                // title at index 0 and the hint at index 1.
                var card = Ui.Card("Question " + (i + 1), Ui.Hint(""));
                ((StackPanel)card.Child).Children.RemoveAt(1);
                ((StackPanel)card.Child).Children.Add(Ui.Fields(("Type", type, null),
                    ("Question", label, null)));
                // Only Text questions get the Lines picker.
                if (f.Type == "Text") ((StackPanel)card.Child).Children.Add(Ui.Fields(("Lines", length, null)));
                ((StackPanel)card.Child).Children.Add(toggle);
                var remove = Ui.Btn("Remove", () =>
                {
                    settings.FormFields = settings.FormFields.Where((_, j) => j != idx).ToList();
                    settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields"); refreshRows();
                }, "Ghost");
                ((StackPanel)card.Child).Children.Add(Ui.Row(remove));
                rows.Children.Add(card);
            }
        }
        refreshRows();
        var add = Ui.Btn("Add question", () =>
        {
            // New questions are Text, optional and unlabelled in effect, and are added to the
            // existing list directly, not through a replaced copy as the edits are.
            settings.FormFields.Add(new FormField("Text", "New question", false));
            settings.Save(); Settings.AuditLog(settings, "SettingChanged", "FormFields"); refreshRows();
        }, "Ghost");
        var exportStatus = Ui.Hint("");
        var export = Ui.Btn("Export answers (CSV)…", () =>
        {
            // Checked before any dialog opens, so with no answers the operator sees no file
            // picker.
            if (GuestForm.Exportable().Count == 0)
            {
                exportStatus.Text = "No answers yet. They're recorded from now on, with each guest's session; Options › General › Guest data deletes them too.";
                return;
            }
            // Called by the export only after the file is chosen. It returns true only when Export
            // was pressed and the password is non-empty; Cancel, closing the window, or an empty
            // password all stop the export, and an empty one also explains why.
            bool AskPass(out string password)
            {
                var pass = new PasswordBox { Width = 320, Margin = new Thickness(0, 10, 0, 0) };
                AutomationProperties.SetName(pass, "Export password");
                bool ok = false;
                Window? dlg = null;
                dlg = new Window
                {
                    Title = "Export password", Width = 396, Height = 232, MinWidth = 380, MaxWidth = 460,
                    Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize, Background = Ui.Res("Bg"), Content = Ui.Page(
                        Ui.Fields(("Choose a password", pass,
                            "This file holds guests' personal data. Unzip it with this password, and choose it the same way you store it for guests asking to be deleted under UK GDPR.")),
                        (UIElement)Ui.Row(Ui.Btn("Export", () => { ok = true; dlg!.Close(); },
                            "Accent", "\uE838"), Ui.Btn("Cancel", () => dlg!.Close(), "Ghost")))
                };
                // The dark title bar is applied once the window has a native handle, which
                // SourceInitialized guarantees.
                dlg.SourceInitialized += (_, _) => Native.DarkTitleBar(dlg);
                pass.Focus(); dlg.ShowDialog();
                password = ok ? pass.Password : "";
                if (ok && password.Length == 0) MessageBox.Show("An empty password leaves the file readable by anyone who finds it, on the PC or later.", "Guest form", MessageBoxButton.OK, MessageBoxImage.Information);
                return ok && password.Length > 0;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export guest form answers", Filter = "Encrypted ZIP|*.zip",
                FileName = $"booth-guest-answers-{DateTime.Now:yyyy-MM-dd}",
                DefaultExt = ".zip", AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;
            // Any false result, including a refused password, is reported as cancelled.
            var (ok, _, path, _, detail) = GuestForm.Export(dialog.FileName, AskPass);
            exportStatus.Text = ok ? "Exported: " + detail : "Export cancelled.";
        }, "Accent");
        return Ui.Page(
            Ui.Card("Guest form", Ui.Switch("Ask guests a few questions before their session", settings, "FormEnabled"),
                Ui.Fields(("Title", Ui.Text(settings, "FormTitle", 420), null),
                          ("Privacy line", Ui.Text(settings, "FormNote", 420), "Shown under the questions. Point to your privacy notice.")),
                Ui.Hint("Shown after the mode (and background) is chosen, before the countdown. Guests can Skip when no question is required. An email or phone number given here is filled in for them when they send their photo.")),
            Ui.Card("Questions", rows, Ui.Row(add),
                Ui.Hint("Text, Email (checked), Phone (checked) or Tick box. Tick boxes start unticked: a marketing opt-in must be the guest's own choice (UK GDPR / PECR).")),
            Ui.Card("Answers",
                Ui.Hint("Kept with each guest's session on this PC, so Options › General › Guest data deletes them too."),
                Ui.Row(export), exportStatus));
    }

    UIElement CameraPage()
    {
        var source = new ComboBox
        {
            Width = 360, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Looking for cameras…" }, SelectedIndex = 0
        };
        // Camera lists are built off the UI thread because enumerating devices can be slow; the
        // combo shows a placeholder until then.
        Task.Run(() => (Platform.ListWebcams(), WiaDslr.ListDevices()))
            .ContinueWith(t => Dispatcher.Invoke(() =>
            {
                var (webcams, dslrs) = t.Result;
                // Webcams come first and DSLRs follow, so an index at or above webcams.Count is a
                // DSLR. The choice rules below depend on this order.
                var items = webcams.Select(w => "Webcam · " + w).Concat(dslrs.Select(d => "DSLR · " + d)).ToList();
                if (items.Count == 0) items.Add("No camera found");
                source.ItemsSource = items;
                // Preselects the first DSLR only when DSLR mode is on and one was found; otherwise
                // the first entry.
                source.SelectedIndex = settings.UseDslr && dslrs.Count > 0 ? webcams.Count : 0;
                // Attached after the preselection, so filling the list does not overwrite the
                // setting.
                source.SelectionChanged += (_, _) => settings.UseDslr = dslrs.Count > 0 && source.SelectedIndex >= webcams.Count;
            }));
        var preview = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        var previewBox = new Border { Height = 320, Width = 568, CornerRadius = new CornerRadius(10),
            Background = Ui.Res("Bg"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Child = preview,
            Margin = new Thickness(0, 12, 0, 8) };
        var status = Ui.Hint("No test frame yet.");
        Button? test = null;
        test = Ui.Btn("Test capture", () =>
        {
            var cam = new WinRtCamera(); cam.Open();
            status.Text = "Opening the camera…"; test!.IsEnabled = false;
            var started = DateTime.Now;
            var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            poll.Tick += (_, _) =>
            {
                var f = cam.GrabFrame();
                // Polls every 150 ms for up to 8 seconds, stopping early once a frame arrives or
                // the camera closes.
                if (f == null && (DateTime.Now - started).TotalSeconds < 8 && cam.IsOpen) return;
                poll.Stop(); cam.Close(); test!.IsEnabled = true;
                if (f == null) { status.Text = "No frame from the camera — is it in use, or blocked in Windows camera privacy settings?"; return; }
                preview.Source = Platform.ToBitmap(f);
                preview.RenderTransformOrigin = new System.Windows.Point(.5, .5);
                // Mirrors the test frame the same way as the live view setting, around its centre.
                preview.RenderTransform = new ScaleTransform(settings.MirrorLiveView ? -1 : 1, 1);
                status.Text = $"Captured {f.Width}×{f.Height}.";
            };
            poll.Start();
        }, "Ghost", "\uE722");
        test.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Page(
            Ui.Card("Capture source",
                Ui.Fields(("Device", source, "Pick a DSLR to shoot stills on it (via Windows Image Acquisition).")),
                Ui.Switch("Mirror live view (guests see a mirror image)", settings, "MirrorLiveView")),
            Ui.Card("Live test", test, previewBox, status));
    }

    UIElement GreenScreenPage()
    {
        var gs = new GreenScreen(() => settings, null);
        var colourBox = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Green", "Blue" } };
        Ui.Bind(colourBox, Selector.SelectedItemProperty, settings, "GreenScreenColour");
        var list = Ui.Hint("");
        void refreshList()
        {
            list.Inlines.Clear();
            int mine = 0;
            foreach (var file in Directory.GetFiles(Media.Dir("Green screen")))
            {
                mine++;
                string name = Path.GetFileName(file) ?? "";
                var card = new Border { Width = 168, Margin = new Thickness(0, 0, 10, 10),
                    BorderThickness = new Thickness(1), BorderBrush = Ui.Res("Line"),
                    Background = Ui.Res("Card"), CornerRadius = new CornerRadius(6) };
                var fallback = new System.Windows.Controls.TextBlock { Text = name, FontSize = 11, Foreground = Ui.Res("TextMuted") };
                var thumb = new System.Windows.Controls.Image
                {
                    Height = 94, Width = 156, Stretch = Stretch.UniformToFill
                };
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(file);
                    // Decoded at twice the 156-pixel thumbnail width to keep memory low; OnLoad
                    // reads the file fully, so the file is not kept locked and can still be
                    // removed.
                    image.DecodePixelWidth = 312;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    thumb.Source = image;
                }
                catch { fallback.Text = "Couldn't load " + name; }
                var stack = new StackPanel();
                stack.Children.Add(new Grid
                {
                    Children = { new Border { Height = 94, Background = Ui.Res("Bg"),
                        CornerRadius = new CornerRadius(6, 6, 0, 0), Child = fallback }, thumb }
                });
                var label = new StackPanel { Margin = new Thickness(10, 6, 10, 10) };
                label.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = name.Length > 22 ? name[..20] + "…" : name, FontSize = 12, FontWeight = FontWeights.SemiBold
                });
                var close = Ui.Btn("Remove", () =>
                {
                    try { File.Delete(file); } catch (Exception ex) { RecoveryLog.Note("Couldn't remove hidden background " + file, ex); }
                    // The name is dropped from the used list even when the delete fails, and the
                    // list is then rebuilt from what is still on disk.
                    settings.GreenScreenUsed.Remove(name); settings.Save(); refreshList();
                }, "Ghost");
                label.Children.Add(close);
                stack.Children.Add(label);
                card.Child = stack;
                list.Inlines.Add(new System.Windows.Documents.InlineUIContainer(card));
            }
            // Setting Text replaces the empty inline list with this message.
            if (mine == 0) list.Text = "No backgrounds yet. Add images of your venue or theme. Guests can only use these, never a photo you didn't put here.";
        }
        refreshList();
        var add = Ui.Btn("Add backgrounds…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Media.OpenFilter(new[] { Media.Image }), Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var f in dialog.FileNames) Media.Copy(f, Media.Dir("Green screen"));
            refreshList(); Toast("Backgrounds added");
        }, "Accent");
        var open = Ui.Btn("Open folder", () => OpenFolder(Media.Dir("Green screen")), "Ghost");

        var previewBox = new Border { Height = 320, Width = 568, CornerRadius = new CornerRadius(10),
            Background = Ui.Res("Bg"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Margin = new Thickness(0, 12, 0, 8) };
        var preview = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        previewBox.Child = preview;
        var status = Ui.Hint("Stand in front of the screen and press Test. Then adjust tolerance and softness: the picture updates.");
        WebcamSession? shot = null;
        string shown = "";
        var rekey = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        rekey.Tick += (_, _) =>
        {
            // Re-keys the last frame only when the green-screen settings signature changed and a
            // session exists, at most every 400 ms.
            if (settings.GreenScreenSig == shown || shot == null) return;
            shown = settings.GreenScreenSig; refreshList();
            status.Text = "Re-checking the last frame…";
            // The callback makes the run back off while a file dialog is open or a slider is being
            // dragged.
            shot.RunOnce(() => FennoRaApp.Instance.AudioWindow || (bool)preview.GetValue(Effects.UserAdjustingSlider) == true);
        };
        void startRekey() { if (!rekey.IsEnabled) { shown = settings.GreenScreenSig; rekey.Start(); } }
        void stopRekey() { rekey.Stop(); shot?.Dispose(); shot = null; }
        // Leaving the page stops the timer and frees the camera session.
        previewBox.Unloaded += (_, _) => stopRekey();

        var test = Ui.Btn("Test with the camera", () =>
        {
            var preferred = ("USB Video", "Integrated Webcam");
            // Picks the first webcam whose name contains either preferred substring, ignoring
            // case. If none matches, the count equals the list length and the check below falls
            // back to device 0.
            int index = Platform.ListWebcams().TakeWhile(d => !d.Contains(preferred.Item1, StringComparison.OrdinalIgnoreCase)
                && !d.Contains(preferred.Item2, StringComparison.OrdinalIgnoreCase)).Count();
            int picked = index < Platform.ListWebcams().Count ? index : 0;
            // A session on a different device is dropped, so the ??= below opens the newly picked
            // camera.
            if (shot != null && shot.DeviceIndex != picked) stopRekey();
            shot ??= new WebcamSession(picked);
            startRekey();
            status.Text = shot.RunOnce(() => FennoRaApp.Instance.AudioWindow || (bool)preview.GetValue(Effects.UserAdjustingSlider) == true)
                ? "Frame captured and analysed." : "That camera isn't available right now.";
        }, "Ghost", "");

        return Ui.Page(
            Ui.Card("Green screen",
                Ui.Switch("Replace the screen behind guests with a background", settings, "GreenScreen"),
                Ui.Fields(("Screen colour", colourBox, "The colour of your backdrop cloth."),
                          ("Tolerance", Ui.Stepper(settings, "GreenScreenTolerance", 0, 100, 5),
                          "Higher removes more of the screen (darker creases, uneven light). Too high starts eating into green clothes."),
                          ("Softness", Ui.Stepper(settings, "GreenScreenSoftness", 0, 100, 5),
                          "How gradual the edge is around hair and shoulders.")),
                Ui.Hint("Applies to Single Shot, Multi Shot, Strip, GIF and Boomerang: the live view, each photo and every GIF frame. Light the screen evenly and keep guests a metre or more in front of it.")),
            Ui.Card("Backgrounds", list,
                Ui.Row(add, open),
                Ui.Hint("Landscape images at least 1920×1080 work best. They're cropped to fill the camera's picture.")),
            Ui.Card("Test", test, previewBox, status));
    }

    UIElement DrawingPage()
    {
        var palette = new WrapPanel();
        for (int i = 0; i < 8; i++)
        {
            int idx = i; uint c = Settings.BrushColors[i];
            var cb = new CheckBox { IsChecked = settings.PaletteOn(idx), Margin = new Thickness(0, 0, 18, 10) };
            cb.Content = new System.Windows.Shapes.Ellipse
            {
                Width = 34, Height = 34, Stroke = Ui.Res("LineStrong"), StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromRgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8)))
            };
            AutomationProperties.SetName(cb, "Brush colour " + (idx + 1));
            cb.Click += (_, _) =>
            {
                // The new palette takes this box's fresh state and the saved state of the other
                // seven, stored as comma-joined indices such as "0,2,5".
                var on = Enumerable.Range(0, 8).Where(k => k == idx ? cb.IsChecked == true : settings.PaletteOn(k));
                settings.DrawingPalette = string.Join(",", on); settings.Save();
                Settings.AuditLog(settings, "SettingChanged", "DrawingPalette");
            };
            palette.Children.Add(cb);
        }
        var strip = new WrapPanel();
        var stickerCount = Ui.Hint("");
        void refreshStickers()
        {
            strip.Children.Clear();
            var files = Media.Transparent(Directory.GetFiles(Media.Dir("Props"))).ToList();
            // Only transparent images count as stickers; the text below tells an empty folder
            // apart from one holding only opaque images.
            stickerCount.Text = files.Count == 0 ? "" : files.Count + (files.Count == 1 ? " sticker" : " stickers");
            foreach (var path in files)
            {
                string name = Path.GetFileName(path) ?? "";
                var row = new Grid { Width = 158, Height = 132, Margin = new Thickness(0, 0, 12, 12),
                    Background = Ui.Res("Card") };
                row.Clip = new RectangleGeometry(new Rect(0, 0, 158, 132), 6, 6);
                var thumb = new System.Windows.Controls.Image { Height = 86, Width = 146, Stretch = Stretch.Uniform };
                BitmapSource? bitmap = null;
                // An unreadable prop still gets a tile, just without a thumbnail, so it can be
                // removed.
                try { bitmap = Platform.ToBitmap(Media.PropImage(path)); } catch { }
                if (bitmap != null) thumb.Source = bitmap;
                var caption = new System.Windows.Controls.TextBlock
                {
                    Text = name.Length > 24 ? name[..22] + "…" : name, FontSize = 11,
                    Foreground = Ui.Res("TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 7), Width = 142
                };
                var close = Ui.Btn("Remove", () =>
                {
                    try { File.Delete(path); } catch (Exception ex) { RecoveryLog.Note("Couldn't remove prop " + path, ex); }
                    settings.PropsUsed.Remove(name); settings.Save(); refreshStickers();
                }, "Ghost");
                row.Children.Add(thumb); row.Children.Add(caption); row.Children.Add(close);
                strip.Children.Add(row);
            }
            if (files.Count == 0) stickerCount.Text = Directory.GetFiles(Media.Dir("Props")).Length == 0
                ? "Drop transparent PNGs into the folder, then refresh."
                : "The folder only has images without transparency, so guests can't put them on their photo. Cut them out first. A phone camera's photos won't work.";
        }
        refreshStickers();
        var add = Ui.Btn("Add stickers…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Media.OpenFilter(new[] { Media.Transparency }), Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var f in dialog.FileNames) Media.Copy(f, Media.Dir("Props"));
            refreshStickers();
        }, "Accent");
        var open = Ui.Btn("Open folder", () => OpenFolder(Media.Dir("Props")), "Ghost");
        var defaults = Ui.Btn("Restore the starter pack", () =>
        {
            MediaDefaults.Install(System.IO.Directory.GetCurrentDirectory());
            MediaDefaults.AssignSlots();
            refreshStickers();
            Toast("Starter pack restored");
        }, "Ghost");

        var stepState = Ui.Hint("");
        void refreshStep()
        {
            string[] chain = settings.PreviewChain;
            // Lists only Single, Multi and Strip that have the step in their chain, in that fixed
            // order.
            string modes = string.Join(", ", new[] { MainWindow.Single, MainWindow.Multi, MainWindow.Strip }
                .Where(m => chain.Contains(m)).Select(m => MainWindow.ModeLabels[m]));
            stepState.Text = modes.Length == 0
                ? "The Decorate step is off for every mode. Guests never see it."
                : $"On for {modes}.";
        }
        refreshStep();
        var addStep = Ui.Btn("Add the Decorate step to Single, Multi and Strip", () =>
        {
            AddStepToModes(MainWindow.Single, MainWindow.Multi, MainWindow.Strip);
            refreshStep(); FennoRaApp.Instance.MainWin?.ApplyModeList();
            Toast("Decorate step added");
        }, "Accent");
        var remove = Ui.Btn("Remove it", () =>
        {
            // Copies the overrides dictionary and sets the Decorate entry to null rather than
            // editing the shared one.
            settings.ChainOverrides = new Dictionary<string, string[]?>(settings.ChainOverrides) { [MainWindow.Decorate] = null };
            settings.Save(); Settings.AuditLog(settings, "SettingChanged", "DecorationStep");
            refreshStep(); FennoRaApp.Instance.MainWin?.ApplyModeList();
        }, "Ghost");

        return Ui.Page(
            Ui.Card("Decorate step",
                Ui.Hint("After the photos (and any filter), guests can draw on their print and add props and stickers before it prints and sends. What they add is drawn onto the print itself, so it's in the print, the gallery and every message."),
                stepState,
                Ui.Row(addStep, remove)),
            Ui.Card("Drawing", Ui.Switch("Let guests draw on their photo", settings, "DrawingEnabled"),
                Ui.Fields(("Brush size", Ui.Stepper(settings, "BrushSize", 2, 80, 2), "Pixels at 1080p."))),
            Ui.Card("Brush colours", Ui.Hint("Tick the colours guests can pick."), palette),
            Ui.Card("Props & stickers",
                Ui.Switch("Offer props and stickers", settings, "StickersEnabled"),
                Ui.Hint("Guests tap a sticker, tap their photo to put it there, drag it into place and make it bigger or smaller. Use transparent PNGs you have the rights to: hats, glasses, speech bubbles, your client's logo."),
                strip, stickerCount, Ui.Row(add, open, defaults)));
    }

    UIElement AddFilesPage()
    {
        var status = new TextBlock { Foreground = Ui.Res("Accent"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        var preview = new ClipPreview(300) { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
        preview.Show(null, "Import a clip and it plays here.");
        var bin = Ui.Btn("Open import folder", () => OpenFolder(Media.Root), "Ghost", "\uE838");
        bin.HorizontalAlignment = HorizontalAlignment.Left; bin.Margin = new Thickness(0, 0, 0, 6);
        var children = new List<UIElement> { Ui.Hint($"Each import is copied into its own folder in {Media.Root}, and only shows up where that part of the booth is set up."), bin };
        foreach (var group in Media.All.GroupBy(m => m.Group))
        {
            children.Add(Ui.Section(group.Key));
            var grid = new UniformGrid { Columns = 3 };
            foreach (var m in group)
            {
                var dir = Media.Dir(m.Name);
                // Takes the pattern part of a "Label|*.a;*.b" filter and shows it as ".a .b".
                string kinds = m.Filter.Split('|')[1].Replace("*", "").Replace(";", " ");
                var countText = new TextBlock { FontSize = 12, Foreground = Ui.Res("TextMuted"), FontWeight = FontWeights.Normal, Margin = new Thickness(0, 4, 0, 0) };
                void refreshCount()
                {
                    // Counts only files that FileKind accepts, so stray files in the folder are
                    // not shown.
                    int n = Directory.EnumerateFiles(dir).Count(FileKind.Is);
                    countText.Text = n == 0 ? $"Empty. Import any {kinds}." : $"{(n == 1 ? "1 file" : $"{n} files")} available.";
                }
                refreshCount();
                var tile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
                tile.Children.Add(Ui.Icon(m.Glyph, 26, Ui.Res("Accent")));
                tile.Children.Add(new TextBlock { Text = m.Label, FontSize = 15, Margin = new Thickness(0, 12, 0, 0) });
                tile.Children.Add(new TextBlock { Text = m.Help, FontSize = 12, Foreground = Ui.Res("TextMuted"),
                    FontWeight = FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
                tile.Children.Add(countText);
                var button = new Button { Content = tile, Height = 144, Margin = new Thickness(0, 0, 14, 14),
                    Padding = new Thickness(20, 16, 20, 16), HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Ui.Res("Card"), ToolTip = "Import into " + dir };
                button.Click += (_, _) =>
                {
                    // Flags a dialog as open so background work can back off. It is cleared
                    // through the dispatcher after the click finishes, including when the picker
                    // is cancelled.
                    FennoRaApp.Instance.AudioWindow = true;
                    try
                    {
                        var dialog = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = "Import " + m.Label,
                            Filter = Media.OpenFilter(new[] { m.Filter }, andVideos: m.Filter == Media.Video || m.Filter == Media.Audio),
                            Multiselect = true,
                            Tag = new[] { dir },
                        };
                        if (dialog.ShowDialog() != true) return;
                        new ImportDialog(dialog.FileNames, refreshCount) { Owner = this }.ShowDialog();
                    }
                    finally { Dispatcher.BeginInvoke(() => FennoRaApp.Instance.AudioWindow = false); }
                };
                grid.Children.Add(button);
            }
            children.Add(grid);
        }
        children.Add(status);
        var layout = new DockPanel();
        DockPanel.SetDock(preview, Dock.Right);
        layout.Children.Add(preview);
        layout.Children.Add(Ui.Page(children.ToArray()));
        return layout;
    }
}
