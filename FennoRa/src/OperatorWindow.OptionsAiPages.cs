/*
 * Builds several pages of the operator window's Options as WPF element trees: disclaimer, AI photo
 * approval, webhooks with the local API and MCP, guest form, camera, green screen, drawing and
 * props, and file imports. Most controls are bound straight to the shared settings object through
 * the Ui helpers, so editing them changes settings without further code here. Where a page needs
 * behaviour, the method creates a small section object, hands it the controls it must update, and
 * wires buttons and timers to that object's methods. Pages whose content changes outside the page
 * add a method to the window's refreshers list. Most load their lists once before returning, so
 * they open already filled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>
    /// A single card: the switch and text area write DisclaimerEnabled and DisclaimerText through
    /// their bindings, so the page needs no handlers or refresher.
    /// </summary>
    UIElement DisclaimerPage() => Ui.Page(
        Ui.Card("Disclaimer", Ui.Switch("Show a disclaimer before a photo is sent (QR, email, text or WhatsApp)", settings, "DisclaimerEnabled"),
            Ui.Fields(("Disclaimer text", Ui.TextArea(settings, "DisclaimerText"), "Guests tap I agree or Cancel; asked once per session."))));

    /// <summary>
    /// Builds the approval queue page; the section object owns the card list and the summary line,
    /// and the page only lays them out.
    /// </summary>
    UIElement AiApprovePage()
    {
        var list = new WrapPanel();
        var summary = Ui.Hint("");
        // The held AI jobs in the outbox, each with Approve and Reject; the queue's fingerprint
        // (the held job ids) decides when the cards are rebuilt.
        var approve = new AiApproveSection { outer = this, list = list, summary = summary };
        // Approve all goes through the same section as the single cards, and the toast appears
        // whatever number of jobs was waiting.
        var approveAll = Ui.Btn("Approve all", () =>
        {
            approve.ApproveAll();
            Toast("Approved");
        }, "Ghost", "");
        var page = Ui.Page(
            Ui.Card("Approve AI photos", Ui.Switch("Check AI photos before they're sent or printed", settings, "AiModeration"),
                Ui.Hint("Google's safety filters catch most problems, but AI can still produce something unflattering or off-brand. With this on, each AI photo waits here (after Google makes it) until you approve it; then it's emailed, texted and printed as usual. Switching it off sends anything waiting. Photos nobody reviews are deleted after AI FX › Styles › Keep queued photos."),
                Ui.Row(summary, approveAll)),
            list);
        approve.Load(true);
        // Registered refreshers run with force off, so they redraw only when the held jobs change;
        // the explicit call above builds the page once immediately.
        refreshers.Add(approve.Tick);
        return page;
    }

    /// <summary>
    /// The webhook and API controls are shared with one WebhooksSection, whose methods the buttons
    /// call and which writes results into the two status hints.
    /// </summary>
    UIElement IntegrationsPage()
    {
        var secret = Ui.Password(settings, "WebhookSecret");
        var hookStatus = Ui.Hint("");
        var hooks = new WebhooksSection { outer = this, secret = secret, hookStatus = hookStatus };
        // Webhooks.Test refuses an address that isn't https (or this machine) and says why; the
        // button stays disabled until the test returns.
        var test = Ui.Btn("Send a test event", hooks.TestIt, "Ghost", "");
        // The button is created before the section receives it because its own click handler is
        // the section's TestIt, which has to disable and later re-enable this same button.
        hooks.test = test;
        var generate = Ui.Btn("Make a secret", hooks.NewSecret, "Ghost", null);
        var token = Ui.Password(settings, "ApiToken");
        var apiStatus = Ui.Hint("");
        (hooks.token, hooks.apiStatus) = (token, apiStatus);
        hooks.Status();
        // StatusIfShown is registered rather than Status, so later refreshes go through that
        // method instead of the first immediate pass.
        refreshers.Add(hooks.StatusIfShown);
        var generateToken = Ui.Btn("Make a token", hooks.NewToken, "Ghost", null);
        var copyToken = Ui.Btn("Copy token", hooks.CopyToken, "Ghost", null);
        // The two PowerShell and netsh hints interpolate settings.ApiPort once, when the page is
        // built; changing the Port stepper does not rewrite them until the page is built again.
        return Ui.Page(
            Ui.Card("Webhook",
                Ui.Hint("Every event the booth logs (SessionStarted, PrintResult, EmailSent, GalleryPublished, FormCompleted, AiApproved…) is sent to this address as JSON, for Zapier, Make, a CRM or your own server. Like the event log, it never carries guests' contact details unless you allow form answers below."),
                Ui.Fields(("Address", Ui.Text(settings, "WebhookUrl", 420), "https:// (e.g. a Zapier \"Catch Hook\" URL). Leave empty to switch webhooks off."),
                          ("Secret", Ui.Row(secret, generate),
                          "Each request has X-FennoRa-Signature: sha256=<HMAC-SHA256 of the body with this secret>, so your receiver can check it came from your booth.")),
                Ui.Switch("Include guest form answers in FormCompleted (names, emails: personal data)", settings, "WebhookFormAnswers"),
                Ui.Hint("Only switch that on for a receiver you control and have a data processing agreement for. Failed deliveries are retried 3 times over about 3 minutes."),
                Ui.Row(test), hookStatus),
            Ui.Card("Local API (read-only)",
                Ui.Switch("Answer GET /api/v1/status and /api/v1/stats", settings, "ApiEnabled"),
                Ui.Fields(("Token", Ui.Row(token, generateToken, copyToken),
                          "Every request needs Authorization: Bearer <token> (16 characters or more). Keep it private."),
                          ("Port", Ui.Stepper(settings, "ApiPort", 1024, 65535, 1), null)),
                Ui.Switch("Allow other devices on the network (not just this PC)", settings, "ApiLan"),
                Ui.Hint($"For the network, Windows needs a one-time reservation, run as administrator:  netsh http add urlacl url=http://+:{settings.ApiPort}/ user=Everyone  — and allow the port in Windows Firewall."),
                Ui.Hint($"Try it in PowerShell:  Invoke-RestMethod http://127.0.0.1:{settings.ApiPort}/api/v1/status -Headers @{{Authorization='Bearer <token>'}}"),
                apiStatus),
            McpCard());
    }

    /// <summary>
    /// Builds the MCP card: a JSON block for a local agent to start this exe with --mcp, and an
    /// HTTP address for a remote agent, each with a Copy button.
    /// </summary>
    UIElement McpCard()
    {
        // A read-only, wrapping monospace text box, so the snippet can be selected by hand as well
        // as copied with the button.
        TextBox Code(string text) => new()
        {
            Text = text, IsReadOnly = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left
        };
        // Environment.ProcessPath can be null; the fallback assumes FennoRa.exe sits in the app's
        // base directory.
        string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FennoRa.exe");
        // Climbs three folders from the running exe to a sibling "current" folder: for
        // …\releases\<version>\FennoRa.exe this gives …\current\FennoRa.exe. Each null from
        // GetDirectoryName falls back to "", so a short path yields a relative
        // "current\FennoRa.exe".
        string current = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe) ?? "") ?? "") ?? "", "current", "FennoRa.exe");
        // The switch happens only when the running exe sits under a releases folder and the
        // sibling current exe really exists, so the config names the current folder's exe rather
        // than a versioned one; otherwise the running path stays.
        if (exe.Contains($"{Path.DirectorySeparatorChar}releases{Path.DirectorySeparatorChar}") && File.Exists(current)) exe = current;
        // Gives {"mcpServers": {"fennora": {"command": "<exe>", "args": ["--mcp"]}}}, indented;
        // the serializer escapes the backslashes in the Windows path, so the text is valid JSON to
        // paste.
        string config = System.Text.Json.JsonSerializer.Serialize(
            new { mcpServers = new { fennora = new { command = exe, args = new[] { "--mcp" } } } },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        var copyLocal = Ui.Btn("Copy", () => { Clipboard.SetText(config); Toast("Copied: paste it into your agent's MCP config"); }, "Ghost");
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

    /// <summary>
    /// The question list and export are handled by GuestFormSection; this method only builds the
    /// cards and hands it the row panel and export status hint.
    /// </summary>
    UIElement GuestFormPage()
    {
        var rows = new StackPanel();
        var exportStatus = Ui.Hint("");
        // One row per question: its label, kind and Required tick, bound to the question itself,
        // and Remove; Load draws the rows again after a change to the list.
        var form = new GuestFormSection { outer = this, rows = rows, exportStatus = exportStatus };
        form.Load();
        // New questions are Text and optional, up to the six the booth's screen fits.
        var add = Ui.Btn("Add question", form.Add, "Ghost");
        // With no answers there is nothing to save, and no file picker opens.
        var export = Ui.Btn("Export answers (CSV)…", form.ExportAnswers, "Accent");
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

    /// <summary>
    /// Builds the camera page: a device list filled in the background, and a test that grabs one
    /// frame into a preview.
    /// </summary>
    UIElement CameraPage()
    {
        // The placeholder item shows until the background scan below replaces ItemsSource.
        var source = new ComboBox
        {
            Width = 360, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Looking for cameras…" }, SelectedIndex = 0
        };
        // Both device lists are gathered on a pool thread so the page opens at once; the
        // continuation returns to the UI thread with Dispatcher.Invoke before it touches the combo
        // box.
        Task.Run(() => (Platform.ListWebcams(), WiaDslr.ListDevices()))
            .ContinueWith(t => Dispatcher.Invoke(() =>
            {
                var (webcams, dslrs) = t.Result;
                // Webcams come first and DSLRs after, so any index at or past webcams.Count is a
                // DSLR: with two webcams and one DSLR, index 2 is the DSLR, and UseDslr selects
                // it.
                var items = webcams.Select(w => "Webcam · " + w).Concat(dslrs.Select(d => "DSLR · " + d)).ToList();
                // With nothing found, the only item is the notice; dslrs.Count is zero, so
                // selection changes can never set UseDslr.
                if (items.Count == 0) items.Add("No camera found");
                source.ItemsSource = items;
                source.SelectedIndex = settings.UseDslr && dslrs.Count > 0 ? webcams.Count : 0;
                // The handler is attached after the initial SelectedIndex is set, so restoring the
                // saved choice does not write UseDslr back. Only the webcam/DSLR choice is stored
                // here.
                source.SelectionChanged += (_, _) => settings.UseDslr = dslrs.Count > 0 && source.SelectedIndex >= webcams.Count;
            }));
        var preview = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        var previewBox = new Border { Height = 320, Width = 568, CornerRadius = new CornerRadius(10),
            Background = Ui.Res("Bg"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Child = preview,
            Margin = new Thickness(0, 12, 0, 8) };
        var status = Ui.Hint("No test frame yet.");
        // Declared first so the click lambda can refer to the button it belongs to.
        Button? test = null;
        test = Ui.Btn("Test capture", () =>
        {
            // The test opens a WinRtCamera whatever device is picked above, and polls for a frame
            // rather than waiting on it, so the UI thread is never blocked.
            var cam = new WinRtCamera(); cam.Open();
            status.Text = "Opening the camera…"; test!.IsEnabled = false;
            var started = DateTime.Now;
            var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            poll.Tick += (_, _) =>
            {
                var f = cam.GrabFrame();
                // Polling continues while there is no frame, under 8 seconds have passed and the
                // camera still reports open; the first frame, the timeout or a closed camera ends
                // it.
                if (f == null && (DateTime.Now - started).TotalSeconds < 8 && cam.IsOpen) return;
                // The timer is stopped, the camera closed and the button re-enabled on every
                // ending path, including the no-frame case below.
                poll.Stop(); cam.Close(); test!.IsEnabled = true;
                if (f == null) { status.Text = "No frame from the camera — is it in use, or blocked in Windows camera privacy settings?"; return; }
                preview.Source = Platform.ToBitmap(f);
                preview.RenderTransformOrigin = new System.Windows.Point(.5, .5);
                // An x-scale of -1 about the centre flips the picture horizontally; MirrorLiveView
                // is read at capture time, so the test shows the current setting.
                preview.RenderTransform = new ScaleTransform(settings.MirrorLiveView ? -1 : 1, 1);
                // For example "Captured 1920×1080.", from the frame's own size.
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

    /// <summary>
    /// Builds the green screen page: keying settings, background thumbnails and a live keyed test
    /// driven by GreenScreenSection.
    /// </summary>
    UIElement GreenScreenPage()
    {
        // The settings lambda returns the window's settings each time it is called, so the keyer
        // sees edits made on this page.
        var gs = new GreenScreen(() => settings, null);
        // The backgrounds in words, and the keyed test picture, come from the section; the page
        // shows each background as a thumbnail with Remove.
        var keyed = new GreenScreenSection { owner = this, gs = gs, list = Ui.Hint(""), shown = "" };
        var colourBox = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = new[] { "Green", "Blue" } };
        Ui.Bind(colourBox, Selector.SelectedItemProperty, settings, "GreenScreenColour");
        var list = Ui.Hint("");
        // Rebuilds every thumbnail card from the files now in the Green screen folder, and lets
        // the section rewrite its own background text first.
        void refreshList()
        {
            keyed.ShowBackgrounds();
            list.Inlines.Clear();
            foreach (var file in Media.Files("Green screen"))
            {
                string name = Path.GetFileName(file) ?? "";
                var card = new Border { Width = 168, Margin = new Thickness(0, 0, 10, 10),
                    BorderThickness = new Thickness(1), BorderBrush = Ui.Res("Line"),
                    Background = Ui.Res("Card"), CornerRadius = new CornerRadius(6) };
                var fallback = new System.Windows.Controls.TextBlock { Text = name, FontSize = 11, Foreground = Ui.Res("TextMuted") };
                var thumb = new System.Windows.Controls.Image
                {
                    Height = 94, Width = 156, Stretch = Stretch.UniformToFill
                };
                // Decoded at 312 pixels wide, twice the tile's 156, and cached on load so the
                // bitmap is read fully at EndInit and holds no file open, which lets Remove delete
                // the file.
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(file);
                    image.DecodePixelWidth = 312;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    thumb.Source = image;
                }
                catch { fallback.Text = "Couldn't load " + name; }
                var stack = new StackPanel();
                // The fallback border and the thumbnail share one grid cell; a loaded image covers
                // the name, an empty one leaves it visible.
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
                var remove = Ui.Btn("Remove", () =>
                {
                    // A failed delete is logged and does not stop the refresh.
                    try { File.Delete(file); } catch (Exception ex) { Program.Log("Couldn't remove hidden background " + file + ": " + ex.Message); }
                    // The list is then rebuilt from what is still on disk.
                    refreshList();
                }, "Ghost");
                label.Children.Add(remove);
                stack.Children.Add(label);
                card.Child = stack;
                // Cards are inline containers in a text hint, so they wrap across lines like words
                // as the page width changes.
                list.Inlines.Add(new System.Windows.Documents.InlineUIContainer(card));
            }
        }
        refreshList();
        // The list is redrawn after adding so new backgrounds appear at once.
        var add = Ui.Btn("Add backgrounds…", () => { keyed.AddBackgrounds(); refreshList(); }, "Accent");
        var open = Ui.Btn("Open folder", () => OpenFolder(Media.Dir("Green screen")), "Ghost");

        var previewBox = new Border { Height = 320, Width = 568, CornerRadius = new CornerRadius(10),
            Background = Ui.Res("Bg"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Margin = new Thickness(0, 12, 0, 8) };
        var preview = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        previewBox.Child = preview;
        var status = Ui.Hint("Stand in front of the screen and press Test. Then adjust tolerance and softness: the picture updates.");
        (keyed.preview, keyed.status) = (preview, status);
        // Re-keys the last frame only when colour, tolerance, softness or the first background
        // changed, at most every 400 ms.
        keyed.rekey = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        keyed.rekey.Tick += keyed.Rekey;
        // Leaving the page stops the timer.
        previewBox.Unloaded += keyed.StopRekey;

        // The section keeps the button so the camera test can change its state while running.
        var test = Ui.Btn("Test with the camera", keyed.TestWithCamera, "Ghost", "");
        keyed.test = test;

        return Ui.Page(
            Ui.Card("Green screen",
                Ui.Switch("Replace the screen behind guests with a background", settings, "GreenScreen"),
                Ui.Fields(("Screen colour", colourBox, "The colour of your backdrop cloth."),
                          ("Tolerance", Ui.Stepper(settings, "GreenScreenTolerance", 0, 100, 5),
                          "Higher removes more of the screen (darker creases, uneven light). Too high starts eating into green clothes."),
                          ("Softness", Ui.Stepper(settings, "GreenScreenSoftness", 0, 100, 5),
                          "How gradual the edge is around hair and shoulders.")),
                Ui.Hint("Applies to Single Shot, Multi Shot, Strip, GIF and Boomerang: the live view, each photo and every GIF frame. Light the screen evenly and keep guests a metre or more in front of it.")),
            Ui.Card("Backgrounds", keyed.list, list,
                Ui.Row(add, open),
                Ui.Hint("Landscape images at least 1920×1080 work best. They're cropped to fill the camera's picture.")),
            Ui.Card("Test", test, previewBox, status));
    }

    /// <summary>
    /// Builds the Decorate step, drawing, brush palette and sticker cards; PropsSection owns the
    /// sticker strip, count and step status.
    /// </summary>
    UIElement DrawingPage()
    {
        var props = new PropsSection { owner = this, strip = new WrapPanel(), stickerCount = Ui.Hint(""), stepState = Ui.Hint("") };
        var palette = new WrapPanel();
        // One tick box per entry in Settings.BrushColors, each ticked from the colour's stored
        // flag.
        for (int i = 0; i < Settings.BrushColors.Length; i++)
        {
            // idx is copied inside the loop so each Click handler keeps its own index. The colour
            // is packed with red in the top byte, then green, then blue, and the low byte is not
            // used: 0xFF800000 gives red 255, green 128, blue 0.
            int idx = i; uint c = Settings.BrushColors[i];
            var cb = new CheckBox { IsChecked = settings.PaletteOn(idx), Margin = new Thickness(0, 0, 18, 10) };
            cb.Content = new System.Windows.Shapes.Ellipse
            {
                Width = 34, Height = 34, Stroke = Ui.Res("LineStrong"), StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromRgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8)))
            };
            // Screen readers hear a number counted from 1, since the swatch itself has no text.
            AutomationProperties.SetName(cb, "Brush colour " + (idx + 1));
            // The box's fresh state is stored as that colour's flag; the other seven keep theirs.
            cb.Click += (_, _) => props.SetBrush(idx, cb);
            palette.Children.Add(cb);
        }
        // The stickers in the Props folder, as tiles, and how many there are.
        props.ShowStickers();
        var add = Ui.Btn("Add stickers…", props.AddStickers, "Accent");
        var open = Ui.Btn("Open folder", () => OpenFolder(Media.Dir("Props")), "Ghost");
        // Restoring the starter pack is done by the section, which also owns the sticker tiles and
        // count.
        var defaults = Ui.Btn("Restore the starter pack", props.RestoreStarter, "Ghost");

        // Counts the mode workflows (Single, Multi, Strip) that have the Decorate step.
        props.ShowStepState();
        var addStep = Ui.Btn("Add the Decorate step to Single, Multi and Strip", props.AddStep, "Accent");
        var remove = Ui.Btn("Remove it", props.RemoveStep, "Ghost");

        return Ui.Page(
            Ui.Card("Decorate step",
                Ui.Hint("After the photos (and any filter), guests can draw on their print and add props and stickers before it prints and sends. What they add is drawn onto the print itself, so it's in the print, the gallery and every message."),
                props.stepState,
                Ui.Row(addStep, remove)),
            Ui.Card("Drawing", Ui.Switch("Let guests draw on their photo", settings, "DrawingEnabled"),
                Ui.Fields(("Brush size", Ui.Stepper(settings, "BrushSize", 2, 80, 2), "Pixels at 1080p."))),
            Ui.Card("Brush colours", Ui.Hint("Tick the colours guests can pick."), palette),
            Ui.Card("Props & stickers",
                Ui.Switch("Offer props and stickers", settings, "StickersEnabled"),
                Ui.Hint("Guests tap a sticker, tap their photo to put it there, drag it into place and make it bigger or smaller. Use transparent PNGs you have the rights to: hats, glasses, speech bubbles, your client's logo."),
                props.strip, props.stickerCount, Ui.Row(add, open, defaults)));
    }

    /// <summary>
    /// Builds the import page: one tile per media folder, grouped under headings, with a clip
    /// preview docked to the right.
    /// </summary>
    UIElement AddFilesPage()
    {
        var status = new TextBlock { Foreground = Ui.Res("Accent"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        // The preview starts empty with a prompt; MediaSection can later show an imported clip in
        // it and write to the status line.
        var preview = new ClipPreview(300) { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
        preview.Show(null, "Import a clip and it plays here.");
        var media = new MediaSection { owner = this, status = status, preview = preview };
        var bin = Ui.Btn("Open import folder", () => OpenFolder(Media.Root), "Ghost", "\uE838");
        bin.HorizontalAlignment = HorizontalAlignment.Left; bin.Margin = new Thickness(0, 0, 0, 6);
        var children = new List<UIElement> { Ui.Hint($"Each import is copied into its own folder in {Media.Root}, and only shows up where that part of the booth is set up."), bin };
        // GroupBy keeps groups in the order each group first appears in Media.All, so headings
        // follow that list; each group gets a three-column grid.
        foreach (var group in Media.All.GroupBy(m => m.Group))
        {
            children.Add(Ui.Section(group.Key));
            var grid = new UniformGrid { Columns = 3 };
            foreach (var m in group)
            {
                var dir = Media.Dir(m.Name);
                // Takes the part after the first '|' of a file-dialog filter, so the filter must
                // contain one: "Images|*.png;*.jpg" gives ".png .jpg".
                string kinds = m.Filter.Split('|')[1].Replace("*", "").Replace(";", " ");
                var countText = new TextBlock { FontSize = 12, Foreground = Ui.Res("TextMuted"), FontWeight = FontWeights.Normal, Margin = new Thickness(0, 4, 0, 0) };
                // Counts the folder's files of its own kinds; the import copies into the folder.
                var folder = new MediaFolderSection { folder = m, countText = countText, kinds = kinds, dir = dir, media = media };
                folder.ShowCount();
                var tile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
                tile.Children.Add(Ui.Icon(m.Glyph, 26, Ui.Res("Accent")));
                tile.Children.Add(new TextBlock { Text = m.Label, FontSize = 15, Margin = new Thickness(0, 12, 0, 0) });
                tile.Children.Add(new TextBlock { Text = m.Help, FontSize = 12, Foreground = Ui.Res("TextMuted"),
                    FontWeight = FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
                tile.Children.Add(countText);
                var button = new Button { Content = tile, Height = 144, Margin = new Thickness(0, 0, 14, 14),
                    Padding = new Thickness(20, 16, 20, 16), HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Ui.Res("Card"), ToolTip = "Import into " + dir };
                // A click starts the import for that folder through its section, which shares the
                // page's MediaSection for status and preview.
                button.Click += folder.Import;
                grid.Children.Add(button);
            }
            children.Add(grid);
        }
        children.Add(status);
        // The preview is added first with Dock.Right, so the page, as the last child, fills the
        // remaining space.
        var layout = new DockPanel();
        DockPanel.SetDock(preview, Dock.Right);
        layout.Children.Add(preview);
        layout.Children.Add(Ui.Page(children.ToArray()));
        return layout;
    }
}
