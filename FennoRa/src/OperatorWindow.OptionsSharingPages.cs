/*
 * Builds the operator window's settings pages for general options, booth keyboard, booth display,
 * printing, hosted gallery, guest pages, send limits, outbox and text messages. Each method
 * creates WPF controls, mostly through the Ui helpers, and attaches them to the shared settings
 * object, so edits are stored as they are made. Helper sections (OutboxSection, SmsSection) and
 * local functions keep each card's controls together, and slow gallery work runs on the thread
 * pool before returning to the UI thread through Dispatcher. Cards whose figures change over time
 * add a callback to the window's refreshers, and that callback redraws only while the card is
 * visible.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>Event name and photo save folder, the booth display, guest data, keyboard theme and booth behaviour.</summary>
    private UIElement GeneralPage()
    {
        var outputDir = Ui.Text(settings, nameof(Settings.OutputDir), 360);
        outputDir.Width = 360;
        var browse = Ui.Btn("Browse", () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Photo save folder" };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // leaves the folder box unchanged.
            if (dialog.ShowDialog() is true)
            {
                outputDir.Text = dialog.FolderName;
            }
        }, "Ghost", "\uE838");
        browse.Margin = new Thickness(8, 0, 0, 0);

        var countdowns = new ComboBox { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The path is relative, so it resolves against the process's current directory. If the
        // folder is missing, the list stays empty and no theme can be picked.
        var countdownRoot = System.IO.Path.Combine("assets", "countdowns");
        if (System.IO.Directory.Exists(countdownRoot))
        {
            // Only each sub-folder's name is listed. That name is the value the binding below
            // writes to CountdownTheme.
            countdowns.ItemsSource = System.IO.Directory.GetDirectories(countdownRoot).Select(System.IO.Path.GetFileName).ToList();
        }

        Ui.Bind(countdowns, System.Windows.Controls.Primitives.Selector.SelectedItemProperty, settings, nameof(Settings.CountdownTheme));

        return Ui.Page(
            Ui.Card("Event", Ui.Fields(("Event name", Ui.Text(settings, nameof(Settings.EventName), 420), "Used to name saved settings files and email subjects."), ("Photo save folder", Ui.Row(outputDir, browse), "Each guest session gets its own sub-folder here."))),
            BoothDisplayCard(),
            GuestDataCard(),
            KeyboardThemeCard(),
            Ui.Card("Booth behaviour", Ui.Fields((
                "Inactivity reset", Ui.Stepper(settings, nameof(Settings.IdleResetSeconds), 5, 600, 5),
                "Seconds without a tap before the booth returns to the attract screen."),
                ("Countdown theme", countdowns, "The 3-2-1 shown over the live camera when a Countdown step has no clip (assets/countdowns). A countdown clip plays full screen and hides the camera, so leave the step's file empty to use this."))));
    }

    /// <summary>Pick the keyboard/keypad look and check it over a shrunken booth backdrop (the real artwork when present).</summary>
    private UIElement KeyboardThemeCard()
    {
        // The Plain entry sits at index 0 with an empty name, so theme i of all is at index i + 1.
        // ShowChosen and the selection handler both depend on that offset.
        var items = new List<(string Name, string Title)> { ("", "Plain (built in)") };
        List<KeyboardTheme> all = KeyboardTheme.All();
        items.AddRange(all.Select(t => (t.Name, t.Title)));
        var pick = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ItemsSource = items.Select(i => i.Title).ToList() };
        // FindIndex gives -1 when the saved name matches no theme, and Math.Max turns that into
        // Plain. For example, a null saved theme fails to equal "" and also lands on index 0.
        pick.SelectedIndex = Math.Max(0, items.FindIndex(i => string.Equals(i.Name, settings.KeyboardTheme, StringComparison.OrdinalIgnoreCase)));
        var preview = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Border backdrop = new()
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = preview,
        };
        TextBlock about = new() { FontSize = 12, Foreground = Ui.Res("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) };

        void ShowChosen()
        {
            // Index 0 (Plain) or -1 (no selection) gives no theme. Index 3 gives all[2], the third
            // theme.
            KeyboardTheme? theme = pick.SelectedIndex >= 1 ? all[pick.SelectedIndex - 1] : null;
            // The old keys are cleared first, so switching themes replaces the preview instead of
            // adding to it.
            preview.Children.Clear();
            // Themes have no background of their own, so every one gets the same dark backdrop
            // colour as the default border.
            Brush bg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
            backdrop.Background = bg;

            foreach (Border key in BoothKeyboard.PreviewKeys(theme))
            {
                preview.Children.Add(key);
            }

            // The ?? covers both Plain and a theme with no description.
            about.Text = theme?.Description ?? "No custom keys: the plain keyboard and keypad.";
        }

        // The chosen theme is stored by its folder name; "Plain" stores an empty name.
        pick.SelectionChanged += (_, _) => { settings.KeyboardTheme = items[Math.Max(0, pick.SelectedIndex)].Name; ShowChosen(); };
        // The first call fills the preview for the saved theme. The index was set before the
        // handler was attached, so opening the card writes nothing back to settings.
        ShowChosen();
        return Ui.Card("Booth keyboard", Ui.Hint("The look of the keyboard and number keypad guests use for email, WhatsApp and texts. Ten themes, from neon to chalkboard."),
            Ui.Fields(("Theme", pick, null)), about, backdrop);
    }

    /// <summary>The monitor the booth window opens on, and what to do when its size or shape differs from the layout (fit, or edit the layout).</summary>
    private UIElement BoothDisplayCard()
    {
        // Items are Displays.Info objects, so the combo shows each one by its Label and the
        // handler can read Device straight from the selection.
        var pick = new ComboBox { MinWidth = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, DisplayMemberPath = "Label" };
        var shape = new TextBlock { Foreground = Ui.Res("TextMuted"), Margin = new Thickness(0, 4, 0, 10), TextWrapping = TextWrapping.Wrap };

        void UpdateShape()
        {
            // When the saved device is not found, the shape line describes the first detected
            // display, which matches what Detect selects.
            Displays.Info display = Displays.Find(settings.BoothDisplay) ?? Displays.All()[0];
            (int width, int height, string label) = (display.Width, display.Height, display.Label);
            // A screen counts as square when its sides differ by under 5% of the longer side. For
            // 1000 × 960, 40 < 50 gives square. For 1920 × 1080, 840 ≥ 96 gives landscape.
            bool square = Math.Abs(width - height) < Math.Max(width, height) * 0.05;
            string orientation = square ? "square (treated as landscape)" : (width > height ? "landscape" : "portrait");
            // The same ratio test as Start Booth: the display and the layout differ by more than
            // 0.02 in width / height.
            bool differs = Math.Abs((double)width / height - settings.LayoutWidth / settings.LayoutHeight) > 0.02;
            // For example, a 1920 × 1080 screen has ratio 1.78. Against a 1080 × 1920 layout
            // (0.56), the gap exceeds 0.02, so the Fit warning is appended and the line turns to
            // the Warn colour.
            shape.Text = label + " · screen " + width + " × " + height + " (" + orientation + ")" + (differs ? " · layout authored for a different shape; press Fit" : "");
            shape.Foreground = differs ? Ui.Res("Warn") : Ui.Res("TextMuted");
        }

        void Detect()
        {
            List<Displays.Info> displays = Displays.All();
            // The list is rebuilt from scratch, so pressing Detect after rotating a screen shows
            // its new size.
            pick.Items.Clear();
            foreach (Displays.Info display in displays)
            {
                pick.Items.Add(display);
            }

            // A display is matched to the saved device name, ignoring case. When nothing matches,
            // the first detected display is selected.
            Displays.Info? current = displays.FirstOrDefault(d => string.Equals(d.Device, settings.BoothDisplay, StringComparison.OrdinalIgnoreCase)) ?? displays[0];
            // On later Detect presses the handler is already attached, so this selection also
            // stores the matched or first display's device name.
            pick.SelectedItem = current;
            UpdateShape();
        }

        Detect();
        // The chosen display is stored as its device name, which Start Booth opens the booth on. It is
        // wired after the first detection, so opening the page stores nothing.
        pick.SelectionChanged += (_, _) => { if (pick.SelectedItem is Displays.Info chosen) { settings.BoothDisplay = chosen.Device; } UpdateShape(); };

        Button fit = Ui.Btn("Fit layout to this display", () =>
        {
            // With nothing selected there is nothing to fit, so the button does nothing.
            if (pick.SelectedItem is not Displays.Info display)
            {
                return;
            }

            (int width, int height) = (display.Width, display.Height);
            // The fit happens first. Then the layout pages are reset and UpdateShape re-runs the
            // ratio test against the fitted layout, so the warning clears.
            settings.FitLayout(width, height);
            ResetLayoutPages();
            // This wording uses exact comparison, so a 1000 × 960 screen reads "landscape" here
            // even though the shape line calls it square.
            Toast("Fitted to " + width + " × " + height + (width > height ? " landscape" : height > width ? " portrait" : " square") + ". Buttons keep roughly their relative spot, and moved to a portrait arrangement if it's vertical, otherwise back to landscape. Review the Screen Layout page, then Open my booth.");
            UpdateShape();
        }, "Accent", "\uE740");
        fit.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        return Ui.Card("Booth display", Ui.Hint("The booth opens full screen on this display. If its size or orientation differs from the Screen Layout, press Fit: positions scale to the new shape, and switching between landscape and portrait moves buttons to the portrait (or landscape) arrangement. Chosen clips and On/Off settings are kept."),
            Ui.Fields(("Display", Ui.Row(pick, Ui.Btn("Detect displays", Detect, "Ghost", "\uE72C")), "Rotate a screen in Windows display settings first, then press Detect.")),
            shape, fit);
    }

    private UIElement PrintSettingsPage()
    {
        // Index 0 is the system-default placeholder. It is stored as an empty printer name.
        var printers = new List<string> { "(system default)" };
        printers.AddRange(new WpfPrinter().ListPrinters());
        var container = new List<UIElement>();
        container.Add(Ui.Card("Printing",
            Ui.Switch("Enable printing", settings, nameof(Settings.PrintingEnabled)),
            Ui.Switch("Always print 1 extra copy", settings, nameof(Settings.ExtraCopy)),
            Ui.Switch("Let guests choose Colour or Black & white when they tap Print", settings, nameof(Settings.PrintStyleChoice)),
            Ui.Fields(
                ("Default printer", PrinterPicker(() => settings.PrinterName, value => settings.PrinterName = value), "Used by any mode that doesn't pick its own printer."),
                ("Copies per print", Ui.Stepper(settings, nameof(Settings.PrintCopies), 1, 10, 1), "Print size and layout are set per mode on the Print Layout tab."),
                ("Prints per guest", Ui.Stepper(settings, nameof(Settings.PrintsPerSession), 1, 5, 1), "How many times a guest can tap Print on the result screen (\"Print another\"). Each time prints the copies above. 1 = one print per session. Keyfob \"Reprint last\" always works."),
                ("Copies a guest can choose", Ui.Stepper(settings, nameof(Settings.GuestCopiesUpTo), 1, 6, 1), "Print opens a \"How many prints?\" screen (1 up to this) showing the print; the guest's choice replaces Copies per print. 1 = no question: Print prints straight away."))));
        // The position of each label must match its PrintProfiles index and Settings.AiTemplate,
        // because the mode index chooses both the profile and which card gets the AI-FX switch.
        string[] modes = ["Singleshot", "Multishot", "Strip", "AI-FX singleshot"];
        for (var mode = 0; mode < modes.Length; mode++)
        {
            // The profile is a fresh local on each pass, so each card's picker and switches edit
            // only their own mode's profile.
            PrintProfile printProfile = settings.PrintProfiles[mode];
            container.Add(Ui.Card(modes[mode] + " printer",
                Ui.Fields(("Printer", PrinterPicker(() => printProfile.Printer, v => printProfile.Printer = v), null)),
                mode == Settings.AiTemplate ? Ui.Switch("Print 1 copy automatically once the AI-FX photo is ready (on the AI-FX singleshot layout)", settings, nameof(Settings.AiAutoPrint)) : new Border(),
                Ui.Row(Ui.Switch("Rotate 90° before printing (IP60)", printProfile, nameof(PrintProfile.Rotate90)), new Border { Width = 32 }, Ui.Switch("Reverse orientation", printProfile, nameof(PrintProfile.Reverse)))));
        }

        return Ui.Page(container.ToArray());

        ComboBox PrinterPicker(Func<string> get, Action<string> set)
        {
            var box = new ComboBox { MinWidth = 300, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ItemsSource = printers };
            // A null or unknown saved printer (for example one that is no longer installed) shows
            // as the system default. The stored name is kept until the operator picks another.
            box.SelectedIndex = Math.Max(0, printers.IndexOf(get() ?? ""));
            // Choosing the placeholder, or losing the selection (-1), stores an empty name,
            // meaning the system default.
            box.SelectionChanged += (_, _) => set(box.SelectedIndex <= 0 ? "" : printers[box.SelectedIndex]);
            return box;
        }
    }

    /// <summary>
    /// The web-hosted gallery: per-guest pages (and an optional event page) published to the site the FTP page uploads to, plus a QR code that opens
    /// them. Guests also reach their page by text message (Text messages page, same gallery).
    /// </summary>
    private UIElement GalleryPage()
    {
        TextBox url = Ui.Text(settings, nameof(Settings.SharingBaseUrl), 420);
        var qr = new System.Windows.Controls.Image { Width = 200, Height = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        Border qrFrame = new() { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = qr };
        TextBlock empty = Ui.Hint("Enter a gallery URL above to see its QR code.");

        void RefreshQr()
        {
            try
            {
                string text = url.Text.Trim();
                bool usable = Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && (uri.Scheme == "http" || uri.Scheme == "https");
                qrFrame.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
                empty.Visibility = usable ? Visibility.Collapsed : Visibility.Visible;
                if (!usable)
                {
                    return;
                }

                // Error correction level Q is used, and 14 pixels are drawn for each QR module.
                using var generator = new QRCodeGenerator();
                using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
                var code = new PngByteQRCode(data);
                byte[] png = code.GetGraphic(14);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream at EndInit, so the image does not depend on the
                // memory stream afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(png);
                bitmap.EndInit();
                qr.Source = bitmap;
            }
            catch
            {
                // Keep the last code on screen while the address is mid-edit.
            }
        }

        // The code is regenerated on every keystroke. Partial addresses just hide it, and
        // exceptions are swallowed below.
        url.TextChanged += (_, _) => RefreshQr();
        RefreshQr();

        // This starts empty and is handed to GalleryPublishTest, which fills it in. It sits under
        // the event-page switch.
        var where = Ui.Hint("");

        var result = Ui.Hint("Publishes a sample page with the details above (saved or not) so you can open it on your phone."); var link = new TextBlock { Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
        // The action is declared before the button because GalleryPublishTest needs the button
        // itself. It is assigned right after creation, before any click can run it.
        Action publishTest = null!; var test = Ui.Btn("Publish a test page", () =>
        {
            if (System.Windows.MessageBox.Show("This puts a sample gallery page on your website (" + url.Text.Trim() + ") using the address above.\n\nContinue?", "FennoRa Operator", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }

            string baseUrl = url.Text.Trim();                      // the test page picks up what's in the box now, saved or not
            // The address comes from the box, while the FTP server comes from settings. Both must
            // be non-blank before anything is published.
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(settings.FtpServer))
            {
                link.Text = "The gallery's web address and the FTP details are needed.";
                return;
            }

            publishTest();
        }, "Accent", "\uE898"); test.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        publishTest = GalleryPublishTest(where, test, result, link);

        return Ui.Page(
            Ui.Card("Hosted gallery", Ui.Hint("Each guest gets their own page on your website with their photo, GIF or boomerang, plus download and share buttons. The result screen shows a QR code for it, and guests can have the link texted to them (Text messages page). Page addresses can't be guessed, so only people with the link can see them."),
                Ui.Switch("Publish each guest's photos to your website", settings, nameof(Settings.GalleryEnabled)),
                Ui.Fields(("Web address", url, "The public address of the folder set on the FTP page, e.g. https://www.your-company.co.uk/gallery")),
                Ui.Switch("Also publish an event page listing every session", settings, nameof(Settings.GalleryEventPage)),
                Ui.Hint("Off: each guest only gets their own private link. On: anyone with the event link can see every session."), where),
            Ui.Card("Test", result, link, test),
            GuestPagesCard(),
            Ui.Card("Gallery QR code", qrFrame, empty),
            Ui.Card("Custom upload service (advanced)",
                Ui.Switch("Also upload each photo to a web service", settings, nameof(Settings.SharingEnabled)),
                Ui.Fields(("Upload endpoint", Ui.Text(settings, nameof(Settings.UploadUrl), 420), "HTTP(S) address that accepts the photo upload (multipart, field \"file\")."))));
    }

    /// <summary>Bulk management of published guest pages: how many are up, remove one by its session or link, prune expired ones now.</summary>
    private UIElement GuestPagesCard()
    {
        var count = Ui.Hint("");
        void RefreshCount()
        {
            List<Gallery.GalleryPage> published = Gallery.Pages();
            count.Text = published.Count == 0 ? "No guest pages published yet." : published.Count + " guest pages are up on the website.";
        }

        RefreshCount();

        var which = new TextBox { Width = 420, Margin = new Thickness(0, 0, 8, 0) }; var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // Both buttons are declared first so that each click handler can disable and re-enable its
        // own button.
        Button? remove = null, expire = null;
        remove = Ui.Btn("Remove page", () =>
        {
            if (System.Windows.MessageBox.Show("Remove that guest's page from the website? Their own private QR/link will stop working.", "FennoRa Operator", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            // Remove accepts either a pasted link or a session number, and returns why nothing was
            // removed, or null once the page is gone.
            string page = which.Text.Trim();

            // The button stays disabled until the background call reports back, so a second
            // removal cannot start while one is running.
            remove!.IsEnabled = false;
            status.Text = "Removing " + page + "…";
            // Gallery work runs on the thread pool, and Dispatcher.Invoke returns to the UI thread
            // to touch controls and refresh the page count.
            Task.Run(() =>
            {
                string? problem = Gallery.Remove(settings, page);
                // A null result means success, so the status reads "Removed <input>." Otherwise it
                // shows the reason Remove gave.
                Dispatcher.Invoke(() => { remove.IsEnabled = true; status.Text = problem ?? "Removed " + page + "."; RefreshCount(); });
            });
        }, "Ghost", "");
        expire = Ui.Btn("Remove expired pages now", () =>
        {
            expire!.IsEnabled = false;
            status.Text = "Checking the website…";
            Task.Run(() =>
            {
                // Expiry is checked against local time. The result is the number of pages deleted.
                int removed = Gallery.RemoveExpired(settings, DateTime.Now);
                // With Keep pages for at 0, the kept message wins whatever the count. Otherwise 0
                // reads "No expired pages", 1 reads "Removed 1 expired page." and 3 reads "Removed
                // 3 expired pages."
                string message = settings.GalleryKeepDays <= 0 ? "Pages are kept (Keep pages for is 0)." : removed == 0 ? "No expired pages to remove." : "Removed " + removed + " expired page" + (removed == 1 ? "." : "s.");
                Dispatcher.Invoke(() => { expire.IsEnabled = true; status.Text = message; RefreshCount(); });
            });
        }, "Ghost", "");

        return Ui.Card("Guest pages",
            Ui.Fields(("Keep pages for", Ui.Stepper(settings, nameof(Settings.GalleryKeepDays), 0, 365, 5), "Days after the session. Then the page is deleted from your website (checked every hour while online) and the page tells guests the date. 0 = keep them.")),
            count,
            Ui.Fields(("Remove one page", Ui.Row(which, remove), "Paste the guest's link, or the session number shown under their photo (e.g. 20261125_194212)."),
                ("Stats address (optional)", Ui.Text(settings, nameof(Settings.GalleryStatsUrl), 560), "To count QR scans: an address on a server of yours. Each page requests it once per phone with ?s=<session>&e=scan (from the QR code) or &e=visit (a texted link). Your server's access log or a small script does the counting. Empty = off. Pages published from now on.")),
            Ui.Row(expire),
            status);
    }

    /// <summary>Per-guest and per-hour send limits, and lifting the hourly limit for an hour.</summary>
    private UIElement LimitsCard()
    {
        var used = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        Button? lift = null, restore = null;
        // The lift is stored as a local-time deadline one hour ahead. Restore sets it to null,
        // which ends the lift.
        lift = Ui.Btn("Lift for 1 hour", () => { Outbox.LiftedUntil = DateTime.Now.AddHours(1); RefreshUsed(); Toast("Limits lifted for an hour."); }, "Ghost", "\uE72C");
        restore = Ui.Btn("Restore limit", () => { Outbox.LiftedUntil = null; RefreshUsed(); Toast("Limit restored."); }, "Ghost", "\uE72C");
        // This is a local function, so the button handlers declared above can call it.
        void RefreshUsed()
        {
            // The hourly ceiling is the per-hour setting, and the used count is taken over the
            // last hour. LiftedUntil is local time, so it is compared with local time.
            int sendsThisHour = Outbox.PhoneSendsLastHour(), ceiling = settings.PhoneSendsPerHour;
            DateTime? liftedUntil = Outbox.LiftedUntil;
            // A per-hour setting of 0 means no limit, so the count shows "no limit" and the lift
            // button is hidden.
            bool active = ceiling > 0, lifted = liftedUntil != null;
            // The minutes left are rounded up. With 30.2 minutes to go, the text reads 31 min.
            used.Text = "This hour: " + sendsThisHour + " of " + (active ? ceiling.ToString() : "no limit") + " texts and WhatsApps."
                      + (lifted ? " Limits are currently lifted (back on in " + (int)Math.Ceiling((liftedUntil!.Value - DateTime.Now).TotalMinutes) + " min)." : "");
            // Lift shows only while a limit is active and not already lifted. Restore shows only
            // while lifted, so at most one of the two is visible.
            lift!.Visibility = active && !lifted ? Visibility.Visible : Visibility.Collapsed;
            restore!.Visibility = lifted ? Visibility.Visible : Visibility.Collapsed;
        }

        var card = Ui.Card("Limits", Ui.Hint("Stops one guest, or a prank, from spending your text credit. Email and the QR code are never paused by the hourly limit."),
            Ui.Fields(("Per guest", Ui.Stepper(settings, nameof(Settings.SendsPerChannel), 0, 20, 1), "Emails, WhatsApps and texts each, per session. Then the button says \"Limit reached\". 0 = no limit."),
                ("Per hour", Ui.Stepper(settings, nameof(Settings.PhoneSendsPerHour), 0, 1000, 10), "Texts + WhatsApps from this booth in any hour. 0 = no limit.")),
            used, Ui.Row(lift, restore));
        // The first call sets the text and buttons. Later window refreshes update them only while
        // the card is on screen.
        RefreshUsed(); refreshers.Add(() => { if (card.IsVisible) { RefreshUsed(); } });
        return card;
    }

    /// <summary>
    /// Everything queued to go out, with status, age and any error. With no internet at the venue the emails, WhatsApps and texts wait here and are
    /// sent automatically as soon as the booth is back online. A contact that could not work (for example a mistyped email)
    /// is held as "needs a fix" until corrected.
    /// </summary>
    private UIElement OutboxPage()
    {
        // OutboxSection keeps the window plus the summary and list controls that its Render and
        // RetryAll methods fill.
        var outbox = new OutboxSection
        {
            window = this,
            summary = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) },
            list = new StackPanel(),
        };

        UIElement page = Ui.Page(
            Ui.Card("Outbox", Ui.Hint("Everything guests asked for: their gallery page, emails, WhatsApps and texts. With no internet at the venue it all waits here and goes out by itself when it's back (retries every few minutes, and straight away when Windows reconnects). Texts are sent once the page is online. AI FX photos are rendered by Google first; the page and messages then carry the AI picture. A contact that can't work, like a mistyped email or a landline number, is held as \"needs a fix\": correct it below and press Save & resend. Finished items, with contacts, are deleted after the days set on AI FX › Styles."),
                Ui.Row(outbox.summary, Ui.Btn("Retry all now", outbox.RetryAll, "Ghost", "\uE72C"))),
            LimitsCard(),
            outbox.list);
        // The first render is forced. Later renders come from the window's refreshers and run only
        // while the page is visible.
        outbox.Render(force: true);
        refreshers.Add(() => { if (page.IsVisible) { outbox.Render(); } });
        return page;
    }

    /// <summary>"Text messages" page: provider and its details, the message, the country-code default, and a live test send.</summary>
    private UIElement SmsPage()
    {
        // Labels follow the order of SmsProviders.All, so a combo index is also an index into that
        // array.
        var pick = new ComboBox { MinWidth = 380, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ItemsSource = SmsProviders.All.Select(p => p.Name + " · " + p.Region).ToList() };
        var creds = new ContentControl();
        var help = Ui.Hint("");
        var sms = new SmsSection { window = this, pick = pick, creds = creds, help = help };
        // A saved provider id that matches nothing gives -1, and the credentials ask for a
        // provider to be chosen.
        pick.SelectedIndex = Array.FindIndex(SmsProviders.All, sms.IsChosen);

        // Picking a provider stores it and shows its own details.
        pick.SelectionChanged += sms.OnProviderPicked;
        // This shows the credential fields for the provider selected above, or the prompt to
        // choose one when the index is -1.
        sms.ShowCredentials();

        var number = new TextBox { Width = 220 };
        var status = Ui.Hint("Sends a test text with a sample link, using the details above (saved or not).");
        // SendTest reads the number, status and message controls, which are handed to the section
        // before any click can happen.
        Button test = Ui.Btn("Send test text", sms.SendTest, "Accent", "\uE724");

        TextBox message = Ui.TextArea(settings, nameof(Settings.SmsMessage));
        var count = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) };
        (sms.number, sms.status, sms.test, sms.message, sms.count) = (number, status, test, message, count);

        message.TextChanged += sms.OnMessageChanged;
        // The count is filled once for the saved message. After that, each edit updates it through
        // OnMessageChanged.
        sms.UpdateCount();

        // The message box and its counter are stacked, so they appear as one field.
        var draftBox = new StackPanel();
        draftBox.Children.Add(message);
        draftBox.Children.Add(count);

        return Ui.Page(
            Ui.Card("Text messages", Ui.Hint("Guests tap Text me on the result screen, type their mobile number, and get a text with the link to their gallery page. Needs the hosted gallery (Gallery page). Texts are charged by your provider, usually a few pence each."),
                Ui.Fields(("Provider", pick, "UK-based: Esendex, TextMagic, ClickSend. Worldwide: Twilio, Vonage, Plivo, Sinch. Or any other with a web address.")),
                creds, help),
            Ui.Card("Message", Ui.Fields(("Text", draftBox, "{link} is the guest's page and {event} the event name. Up to 160 plain characters is one text; an emoji makes it Unicode (70)."),
                ("Country code", Ui.Text(settings, nameof(Settings.WhatsAppCountryCode), 120), "Added to numbers typed with a leading 0 (44 = UK). Shared with WhatsApp."))),
            Ui.Card("Send a test", Ui.Fields(("Mobile number", Ui.Row(number, test), null)), status));
    }
}
