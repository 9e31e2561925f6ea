/*
 * Builds the operator window's settings pages for email, WhatsApp, AI styles, motion captures, the
 * TV slideshow and FTP publishing. Each page method creates WPF controls, most bound straight to
 * the shared settings object through the Ui helpers, and lays them out as cards with Ui.Page. The
 * busier pages hand their controls to a section object (EmailSection, AiStylesSection,
 * MotionSection, SlideshowSection), whose methods act as event handlers and update those controls.
 * The usual order is to create the controls, give them to the section, attach handlers, apply the
 * starting state by hand, then assemble the page. Pages that must track changes made elsewhere add
 * a callback to the window's shared refreshers list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ctrl = System.Windows.Controls;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    // ---------------------------------------------------------------- Email

    UIElement EmailPage()
    {
        // The section keeps references to this page's controls so its handlers can read and
        // rewrite them; window gives it the way back to this operator window.
        var email = new EmailSection { window = this };
        // Offers the Microsoft 365 path next to the mail-server fields; UseMicrosoft switches to it
        // and builds the page again.
        var browse = Ui.Btn("Use Microsoft 365 / Outlook", email.UseMicrosoft, "Ghost");
        // The starting choice comes from the stored setting: SmtpAuth equal to "Microsoft" selects
        // index 1, the OAuth2 path, and any other value, including an empty or unset one, selects
        // index 0, the mail-server path.
        var authPick = new Ctrl.ComboBox
        {
            ItemsSource = new[] { "Mail server: username and password", "Microsoft 365 / Outlook (OAuth2, Microsoft Graph)" },
            Width = 380, HorizontalAlignment = HorizontalAlignment.Left,
            SelectedIndex = settings.SmtpAuth == "Microsoft" ? 1 : 0,
        };
        // Every field in this card writes straight into settings as it is edited. The port stepper
        // keeps values between 1 and 65535.
        var passwordCard = Ui.Card("Mail server",
            Ui.Fields(("SMTP server", Ui.Text(settings, nameof(Settings.SmtpHost)), "e.g. smtp.your-domain.com"),
                      ("Port", Ui.Stepper(settings, nameof(Settings.SmtpPort), 1, 65535), "587 for STARTTLS, 465 for SSL, 25 unencrypted."),
                      ("Encryption", Ui.Switch("Use encryption (STARTTLS on 587, SSL on 465)", settings, nameof(Settings.SmtpSsl)), null),
                      ("Username", Ui.Text(settings, nameof(Settings.SmtpUser)), "Your mail server login; leave blank if none."),
                      ("Password", Ui.Password(settings, nameof(Settings.SmtpPassword)), "Stored encrypted on this PC. For Microsoft 365 use the Microsoft 365 / Outlook choice above instead.")));
        // Shows the account state on the Microsoft card. It is filled by the section rather than
        // here, so its text always comes from one place.
        var signedIn = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
        // Starts collapsed, so it takes no space on the card until the section makes it visible.
        var codeBox = new Ctrl.TextBlock { FontSize = 30, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 6, 0, 6), Visibility = Visibility.Collapsed, IsHitTestVisible = true };
        // Starts empty; the sign-in flow writes its progress and errors here.
        var signStatus = Ui.Hint("");
        (email.authPick, email.passwordCard, email.signedIn, email.codeBox, email.signStatus) = (authPick, passwordCard, signedIn, codeBox, signStatus);
        // Called only after the tuple assignment above, because ShowSignedIn writes into the
        // signedIn block the section now holds.
        email.ShowSignedIn();
        var signIn = Ui.Btn("Sign in with Microsoft", email.SignIn, "Accent");
        // This button is not stored on the section, so the section can never enable or disable it.
        var signOut = Ui.Btn("Sign out", email.SignOut, "Ghost", null);
        // Only the sign-in button is handed to the section, which lets it reach that button while
        // a sign-in is running.
        email.signIn = signIn;
        // The account row nests the same signedIn, codeBox and signStatus objects the section
        // already holds, so its updates appear inside this card.
        var microsoftCard = Ui.Card("Microsoft sign-in (OAuth2, Microsoft Graph)",
            Ui.Hint("Email is sent through Microsoft Graph (Mail.Send) as the From address above. That can be the signed-in mailbox itself, or a shared mailbox such as photos@… that the signed-in account has Send As on (Mail.Send.Shared): guests then see that address and replies land in it. Photos are resized to fit Microsoft's 4 MB message limit; a GIF that's too big goes as the print plus the gallery link. No SMTP server or Authenticated SMTP is needed."),
            Ui.Fields(("Application (client) ID", Ui.Text(settings, nameof(Settings.SmtpOAuthClientId)), "From your app registration (steps below)."),
                      ("Directory (tenant) ID", Ui.Text(settings, nameof(Settings.SmtpOAuthTenant)), "From the app registration's Overview. Needed when the app is for your organisation only; \"common\" works only for apps that allow any account."),
                      ("Account", new StackPanel { Children = { signedIn, Ui.Row(signIn, signOut), codeBox, signStatus } }, null)),
            Ui.Section("One-time setup in Microsoft Entra (your Microsoft 365 admin)"),
            Ui.Hint("1. entra.microsoft.com › Applications › App registrations › New registration. Name it FennoRa; Supported account types: this organisation only; Redirect URI: Public client/native › https://login.microsoftonline.com/common/oauth2/nativeclient. Register.\n2. Copy the Application (client) ID and Directory (tenant) ID into the fields above.\n3. Authentication › Advanced settings › Allow public client flows: Yes. Save.\n4. API permissions › Add a permission › Microsoft Graph › Delegated: User.Read, Mail.Send, Mail.Send.Shared, offline_access, openid, email. Grant admin consent.\n5. To send from a shared mailbox (e.g. photos@…), give the signing-in account Send As on it (Microsoft 365 admin › Teams & groups › Shared mailboxes › the mailbox › Send as). Allow about 5 minutes before the first test, or Microsoft answers ErrorSendAsDenied (the booth keeps retrying meanwhile).\n6. Press Sign in with Microsoft, enter the code, sign in and accept the permissions. The booth keeps the sign-in (renewed automatically, encrypted on this PC); the password is never stored. After any change to the permissions, sign out and in again."));
        // Both cards must be on the section before ShowAuth runs, since it chooses which of them
        // is visible.
        email.microsoftCard = microsoftCard;
        // The handler is attached before the first ShowAuth call. The initial state is then
        // applied once by hand, because setting SelectedIndex in the initializer happened before
        // any handler existed.
        authPick.SelectionChanged += email.OnAuthPicked;
        email.ShowAuth();

        // The recipient for the test email. It is read when Send test is pressed, not bound to
        // settings, so it is never saved.
        var to = new Ctrl.TextBox { Width = 300, Margin = new Thickness(0, 0, 10, 0) };
        // The test uses the live settings values, which is why an unsaved edit is already tested.
        var testStatus = Ui.Hint("Sends a test email with a small picture using the details above (no need to Save first).");
        // SendTest reads the address from the section's to field, and the tuple assignment below
        // sets that field before the page is shown.
        var test = Ui.Btn("Send test email", email.SendTest, "Accent");
        (email.to, email.testStatus, email.test) = (to, testStatus, test);

        // The cards appear in this order: the method chooser with the From address, then the
        // mail-server card, then the Microsoft card, then the message text, then the test.
        // ShowAuth decides which of the two middle cards is visible.
        return Ui.Page(
            Ui.Card("Email delivery",
                Ui.Row(browse),
                Ui.Fields(("Send with", authPick, "Microsoft 365 / Outlook: OAuth2 through Microsoft Graph (recommended for Microsoft mailboxes). Any other provider: its mail server with a username and password."),
                          ("From address", Ui.Text(settings, nameof(Settings.SmtpFrom)), "The address guests see, and where their replies go. With Microsoft 365 it can be a shared mailbox such as photos@your-domain (Send As needed). Use your own domain, with SPF and DKIM set up, so emails aren't filed as spam."))),
            passwordCard,
            microsoftCard,
            Ui.Card("Message", Ui.Fields(
                ("Subject", Ui.Text(settings, nameof(Settings.EmailSubject)), null),
                ("Message", Ui.TextArea(settings, nameof(Settings.EmailBody)), "The photo or GIF is attached, and the link to the guest's gallery page is added when the gallery is on. A GIF over 10 MB is sent as the print plus the link."))),
            Ui.Card("Send a test",
                Ui.Fields(("Email address", Ui.Row(to, test), null)),
                testStatus));
    }

    /// <summary>
    /// Unlike the email page, this one keeps all of its logic in one local lambda. The test number
    /// lives only in the text box and is never saved.
    /// </summary>
    UIElement WhatsAppPage()
    {
        var number = new Ctrl.TextBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        // Declared first and assigned below so the click lambda can refer to its own button. The
        // lambda captures the variable, not its value, and it only runs after the assignment has
        // happened.
        Ctrl.Button test = null!;
        var status = Ui.Hint("Sends a QR code image to the number using the details above (no need to Save first).");
        test = Ui.Btn("Send test photo", async () =>
        {
            // Turns the typed number into the form used for sending, using the stored country
            // code. A null result means there is no usable number, and the method stops before any
            // work is done.
            var to = BoothEngine.WhatsAppNumber(number.Text, settings.WhatsAppCountryCode);
            if (to == null) { status.Text = "Enter a mobile number, e.g. 07700 900123."; return; }
            // The button is disabled while the send runs so a second press can't start a second
            // send. It is enabled again once the send returns, whether it succeeded or failed.
            test.IsEnabled = false; status.Text = "Sending…";
            // A fixed name in the temp folder, so each test overwrites the image from the previous
            // one.
            var img = Path.Combine(Path.GetTempPath(), "fennora_whatsapp_test.png");
            // QR creation and the network send run off the UI thread so the window stays
            // responsive. The result is null on success or an error message, and the status line
            // below shows that message.
            var error = await Task.Run(() =>
            {
                // The QR content includes the current date and time in short "g" format, so each
                // test image differs from the last.
                if (!new WpfImaging().MakeQr($"FennoRa WhatsApp test {DateTime.Now:g}", img))
                    return "Couldn't make the test image.";
                // A new NetSharing built from the current settings, so values that are typed but
                // not yet saved are used.
                return new NetSharing(settings).SendWhatsApp(to, img);
            });
            status.Text = error == null ? $"Sent to +{to}. Check WhatsApp on that phone." : $"Not sent: {error}";
            test.IsEnabled = true;
        }, "Accent", "\uE724");

        // Every field here is bound to settings; the hint on the first card says the guest button
        // appears only when the three core details are filled in.
        return Ui.Page(
            Ui.Card("WhatsApp Business (Meta Cloud API)",
                Ui.Hint("Guests tap WhatsApp on the result screen, type their number, and receive your approved message with their photo. Meta charges per message. The button appears once all three details below are filled in."),
                Ui.Fields(("Phone number ID", Ui.Text(settings, nameof(Settings.WhatsAppPhoneNumberId)), "From WhatsApp › API Setup in your Meta app. It's an ID, not the phone number."),
                          ("Access token", Ui.Password(settings, nameof(Settings.WhatsAppToken)), "A System User token with whatsapp_business_messaging. The temporary token expires after 24 hours. Stored encrypted on this PC."),
                          ("Template name", Ui.Text(settings, nameof(Settings.WhatsAppTemplate)), "An approved template with an Image header, e.g. photo_from_the_booth."),
                          ("Video template name", Ui.Text(settings, nameof(Settings.WhatsAppVideoTemplate)), "Optional: an approved template with a Video header. GIFs and boomerangs are sent with it as MP4 (WhatsApp has no GIF); without it, WhatsApp isn't offered for them."),
                          ("Template language", Ui.Text(settings, nameof(Settings.WhatsAppLanguage), 120), "Exactly as on the template, e.g. en_GB or en_US."),
                          ("Country code", Ui.Text(settings, nameof(Settings.WhatsAppCountryCode), 120), "Used when a guest types a number starting with 0 (44 = UK)."))),
            Ui.Card("Setting up in Meta",
                Ui.Hint("1. At developers.facebook.com create a Business app and add the WhatsApp product.\n2. Add and verify the phone number the booth will send from, then copy its Phone number ID.\n3. In Business Settings › System users, create a user, give it the app and your WhatsApp account, and generate a permanent token.\n4. In WhatsApp Manager › Message templates, create a template with an Image header and your thank-you text. Wait for it to be approved.\n5. Fill in the details above, send a test, then press Save.")),
            Ui.Card("Send a test",
                Ui.Fields(("Mobile number", Ui.Row(number, test), null)),
                status));
    }

    UIElement AiStylesPage()
    {
        // The section holds this page's controls and the caches created below; its handlers redraw
        // the tiles, the editor and the hints from them.
        var ai = new AiStylesSection { window = this };
        // Editable, so a model name that isn't in AiRender.Models can still be typed; Text starts
        // as the stored model even when it isn't one of the listed items.
        var model = new Ctrl.ComboBox { IsEditable = true, ItemsSource = AiRender.Models, Text = settings.AiModel,
            MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Typing in an editable ComboBox doesn't raise SelectionChanged. The inner text box's
        // TextChanged bubbles up as a routed event, so it is caught here instead: the model is
        // stored and the price in the pay hint follows it.
        model.AddHandler(Ctrl.Primitives.TextBoxBase.TextChangedEvent, new Ctrl.TextChangedEventHandler(ai.OnModelChanged));
        // A second handler for the same routed event. Handlers for one routed event run in the
        // order they were added, so OnKeyChanged runs after OnModelChanged on every edit.
        model.AddHandler(Ctrl.Primitives.TextBoxBase.TextChangedEvent, new Ctrl.TextChangedEventHandler(ai.OnKeyChanged));
        // Picking an item from the drop-down list is handled through SelectionChanged, with the
        // same handler as typing.
        model.SelectionChanged += ai.OnModelChanged;
        // The starting size is matched against AiRender.Sizes; a stored value that isn't in that
        // list leaves nothing selected.
        var size = new Ctrl.ComboBox { ItemsSource = AiRender.Sizes, SelectedItem = settings.AiImageSize,
                                       Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        size.SelectionChanged += ai.OnSizeChanged;
        // Category filter pills; the selection made here limits which style tiles the grid shows.
        var filter = new Ctrl.ListBox { Style = Ui.StyleRes("Pills"), Margin = new Thickness(0, 0, 0, 12) };
        var grid = new Ctrl.WrapPanel();
        var count = new Ctrl.TextBlock { Foreground = Ui.Res("TextMuted"), Margin = new Thickness(0, 0, 0, 10) };
        var editor = new ContentControl();
        // Thumbnail images keyed by string, shared with the section so a tile redraw can reuse
        // images already made.
        var thumbs = new Dictionary<string, ImageSource>();
        // A set of styles shared with the section; it starts empty each time this page is built.
        var justOff = new HashSet<AiStyle>();
        (ai.model, ai.size, ai.filter, ai.grid, ai.count, ai.editor, ai.thumbs, ai.justOff, ai.photo) = (model, size, filter, grid, count, editor, thumbs, justOff, "");
        filter.SelectionChanged += (_, _) => ai.ShowTiles();
        // FirstOrDefault returns null when no style is on, so the editor then starts with nothing
        // selected.
        ai.selected = settings.AiStyles.FirstOrDefault(s => s.On);   // the picker opens to your first enabled style, not the top of the grid
        // The filter handler is attached before FillFilter, so any selection FillFilter makes
        // already redraws the tiles; the explicit ShowTiles call after it draws them in every
        // case.
        ai.FillFilter();
        ai.ShowTiles();
        // Runs after selected is set, so the editor opens on that style.
        ai.ShowEditor();

        // Index 0 means credits and index 1 means the user's own key; the stored AiUseCredits flag
        // true selects 0, false selects 1.
        var payWith = new Ctrl.ComboBox
        {
            ItemsSource = new[] { "FennoRa credits", "My own Google API key" },
            SelectedIndex = settings.AiUseCredits ? 0 : 1,
            Width = 260, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Starts empty; UpdatePayHint fills it in from the current payment choice and model.
        var payHint = Ui.Hint("");
        (ai.payWith, ai.payHint) = (payWith, payHint);
        // The choice is stored first, so the hint describes the new choice.
        payWith.SelectionChanged += ai.OnPayWithChanged;
        // Setting SelectedIndex in the initializer happened before the handler was attached, so
        // the first hint has to be written by hand here.
        ai.UpdatePayHint();

        // The key field is shown whatever the payment choice is, and its hint says it is only
        // needed for one's own key. The keep-days stepper accepts 1 to 90 days.
        var keyCard = Ui.Card("Google AI",
            Ui.Fields(("Pay with", Ui.Row(payWith), null),
                      ("", payHint, null),
                      ("API key", Ui.Password(settings, nameof(Settings.AiApiKey)), "Only for your own Google key: from aistudio.google.com › Get API key. Image output isn't on Google's free tier, so billing must be on. Stored encrypted on this PC."),
                      ("Model", model, "Nano Banana 2.1 is Google's recommended model. Nano Banana Pro (gemini-3-pro-image) costs more and may keep likeness better."),
                      ("Image size", size, "2K is sharp on a 6x4 print. Nano Banana 2.1 is roughly 3–5 US cents an image; check Google's pricing page."),
                      ("Keep queued photos", Ui.Stepper(settings, nameof(Settings.AiKeepDays), 1, 90), "Days before finished outbox items (guests' contact details) are deleted.")));

        // Whether the AI FX button will actually appear on the selection screen,
        // and what's still missing when it won't.
        var ready = new StackPanel();
        // UpdateReady fills this panel with whether the AI FX button will appear and what is still
        // missing.
        var readyCard = Ui.Card("On the booth", ready);
        (ai.ready, ai.readyCard, ai.shown) = (ready, readyCard, "");
        // Fills the checklist now, so it is correct when the page first appears and doesn't wait
        // for the first refresh.
        ai.UpdateReady();
        // The checklist is checked again while the page shows, so a change on another page (a
        // send channel, the booth key) or here shows in it.
        refreshers.Add(ai.RefreshReady);

        // Face swap has its own button on a separate card; the hint says the result becomes a tile
        // in the Face Swap category.
        var addFaceSwap = Ui.Btn("Add a face swap…", ai.AddFaceSwap, "Ghost");
        // The readiness card comes first, so anything still missing for the AI FX button is the
        // first thing seen on the page.
        return Ui.Page(
            readyCard,
            Ui.Card("Style tiles",
                Ui.Hint("Guests tap AI FX on the selection screen, pick a tile, take their photo and leave their number; the AI version is rendered by Google and sent to them a minute or two later, so nobody waits at the booth. That's why the button needs a way to send it as well as the key: \"On the booth\" above shows what's still missing. Move or restyle the button on Screen Layout › Selection. It uses the Single Shot workflow's countdown and compliment."),
                filter, count, grid,
                Ui.Btn("Add your own style", ai.AddStyle, "Ghost", "\uE710")),
            Ui.Card("Face swap",
                Ui.Hint("Pick a picture with people in it (a film poster, a famous painting, a superhero, your client's mascot) and guests' faces are put into it. Use pictures you have the rights to. It becomes a tile in the Face Swap category."),
                Ui.Row(addFaceSwap)),
            editor,
            keyCard);
    }

    // ---------------------------------------------------------------- Motion

    UIElement MotionPage()
    {
        // These two hints are handed to the section, which writes the GIF and boomerang estimates
        // into them.
        var gifInfo = Ui.Hint("");
        var boomInfo = Ui.Hint("");
        // outer gives the section the way back to this window, which Reset needs in order to build
        // the page again.
        var motion = new MotionSection { outer = this, gifInfo = gifInfo, boomInfo = boomInfo };
        // The page is set once Ui.Page returns; until then UpdateIfShown is not called.
        motion.UpdateEstimates();
        // The estimates follow the steppers while the page is shown.
        refreshers.Add(motion.UpdateIfShown);

        // Restores every motion setting to its default and builds the page again around them.
        var restore = Ui.Btn("Restore defaults", motion.Reset, "Ghost", "\uE72C");
        // Without this, the button would stretch across the page.
        restore.HorizontalAlignment = HorizontalAlignment.Left;

        // Filled by the section with how guests receive GIFs and boomerangs.
        var delivery = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        motion.delivery = delivery;
        // Filled once now; the refresher added below keeps it current while the page is shown.
        motion.UpdateDelivery();
        refreshers.Add(motion.UpdateDeliveryIfShown);

        // The section keeps the built page so its IfShown callbacks can tell whether this page is
        // the one on screen. The last number of each Stepper call is the step size, so for example
        // the GIF interval moves in 100 ms steps and the boomerang interval in 10 ms steps, inside
        // the ranges set by MotionLimits.
        var page = motion.page = Ui.Page(
            Ui.Card("How guests get them", delivery),
            Ui.Card("GIF",
                Ui.Hint("After the countdown the booth takes a few photos in a row, with a flash for each, and loops them as a GIF."),
                Ui.Fields(motion.Stepper("Photos", nameof(Settings.GifFrames), MotionLimits.GifFrames, 1, "How many photos make the GIF"),
                          motion.Stepper("Time between photos", nameof(Settings.GifIntervalMs), MotionLimits.GifIntervalMs, 100, "Milliseconds; enough time for guests to change pose"),
                          motion.Stepper("Show each photo for", nameof(Settings.GifPlayMs), MotionLimits.GifPlayMs, 50, "Milliseconds per photo when it plays")),
                gifInfo),
            Ui.Card("Boomerang",
                Ui.Hint("A quick burst of frames, played forwards then backwards in a loop."),
                Ui.Fields(motion.Stepper("Frames", nameof(Settings.BoomerangFrames), MotionLimits.BoomerangFrames, 1, "More frames make a longer, smoother boomerang"),
                          motion.Stepper("Time between frames", nameof(Settings.BoomerangIntervalMs), MotionLimits.BoomerangIntervalMs, 10, "Milliseconds; the webcam gives a new frame about every 33 ms"),
                          motion.Stepper("Show each frame for", nameof(Settings.BoomerangPlayMs), MotionLimits.BoomerangPlayMs, 10, "Milliseconds; lower than the gap above speeds it up, higher is slow motion")),
                boomInfo),
            Ui.Card("Video for WhatsApp",
                Ui.Hint("WhatsApp can't send GIFs, so guests get an MP4. Phones don't loop videos, so it repeats the animation a few times."),
                Ui.Fields(motion.Stepper("Repeats in the video", nameof(Settings.MotionVideoLoops), MotionLimits.VideoLoops, 1, "Times the animation plays in the MP4"))),
            Ui.Hint("Changes apply from the booth's next session. Press Save to keep them."),
            restore);
        // The same object that was stored in motion.page is returned, so that reference matches
        // what the window shows.
        return page;
    }

    UIElement SlideshowPage()
    {
        // Each display entry is shown by its Label property.
        var pick = new Ctrl.ComboBox { MinWidth = 440, HorizontalAlignment = HorizontalAlignment.Left, DisplayMemberPath = "Label" };
        // A note under the TV chooser; the section writes it when it loads the displays.
        var note = new Ctrl.TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) };
        // The section keeps the chooser and note so Load and Pick can fill and read them.
        var show = new SlideshowSection { outer = this, pick = pick, note = note };
        // Choosing a TV stores it as the slideshow's display; the slideshow reads the settings
        // live, so it picks up the screen at once. This also fires when Load changes the selection.
        pick.SelectionChanged += show.Pick;
        // Runs after the handler is attached, so the display that Load selects is stored as well.
        show.Load();

        // Shows whether the slideshow is currently running; Tick updates it.
        var running = new Ctrl.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        var start = Ui.Btn("Start now", show.StartIt, "Accent");

        // The null-conditional call makes Stop do nothing when no slideshow window is open.
        var stop = Ui.Btn("Stop", () => SlideshowWindow.Current?.Close(), "Ghost");

        var preview = Ui.Btn("Preview in a window", show.Preview, "Ghost");

        // Holds the photo thumbnails for approval; LoadPhotos fills it.
        var photos = new WrapPanel();
        var photoSummary = new Ctrl.TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0) };
        (show.running, show.start, show.stop, show.photos, show.photoSummary) = (running, start, stop, photos, photoSummary);

        // Kept on the section as well as returned, for the same reason as on the motion page.
        var page = show.page = Ui.Page(
            Ui.Card("Slideshow",
                Ui.Hint("A live slideshow of this event's photos, GIFs, boomerangs and AI photos on a TV, while guests use the booth. New photos go on next. AI photos show only once they're rendered. Everyone in the room will see them: for weddings and private events, consider \"Approve first\" below."),
                Ui.Fields(("With the booth", Ui.Switch("Open the slideshow when the booth starts", settings, nameof(Settings.SlideshowEnabled)), "It closes with the booth."),
                          ("TV", Ui.Row(pick, Ui.Btn("Detect displays", show.Load, "Ghost")), null),
                          ("", note, null)),
                Ui.Row(start, stop, preview, running)),
            Ui.Card("Wireless TV (Miracast)",
                Ui.Hint("Most smart TVs and Miracast dongles can be a wireless second screen, with no internet needed. On this PC press Windows + K and choose the TV. Then press Windows + P and choose Extend (a copy of the booth screen won't do). Press Detect displays above and choose it. Expect a short delay, and keep the TV within a few metres. Chromecast is planned for a later version.")),
            Ui.Card("Timing and look",
                Ui.Fields(("Each photo", Ui.Stepper(settings, nameof(Settings.SlideshowSeconds), 2, 60), "Seconds on screen. GIFs and boomerangs play their video through."),
                          ("Transition", show.Option(Slideshow.Transitions, nameof(Settings.SlideshowTransition)), "Fade, slide in from the right, or fade with a slow zoom."),
                          ("Transition time", Ui.Stepper(settings, nameof(Settings.SlideshowTransitionMs), 0, 2000, 100), "Milliseconds."),
                          ("Fit", show.Option(Slideshow.Fits, nameof(Settings.SlideshowFit)), "Blur: the whole photo on a blurred copy of itself (best for portrait photos on a landscape TV). Fill: fills the screen, trimming the edges. Black: the whole photo on black."),
                          ("Order", Ui.Switch("Shuffle (newest first when off)", settings, nameof(Settings.SlideshowShuffle)), "Every photo shows once before any repeats."),
                          ("Photos from", Ui.Stepper(settings, nameof(Settings.SlideshowHours), 0, 168), "The last N hours, so an earlier event in the same folder doesn't show. 0 = everything in the folder."))),
            Ui.Card("On screen",
                Ui.Fields(("Caption", Ui.Switch("Show a caption", settings, nameof(Settings.SlideshowShowCaption)), null),
                          ("Caption text", Ui.Text(settings, nameof(Settings.SlideshowCaption)), "Leave empty for the event name."),
                          ("QR code", Ui.Switch("Show the guest's gallery QR code", settings, nameof(Settings.SlideshowShowQr)), "Guests can scan their own photo off the TV. Needs the hosted gallery (Sharing › Gallery)."))),
            Ui.Card("Photos",
                Ui.Fields(("Approve first", Ui.Switch("Nothing goes on the TV until it's approved here", settings, nameof(Settings.SlideshowApproveFirst)), null)),
                Ui.Row(photoSummary, Ui.Btn("Approve all", show.ApproveAll, "Ghost")),
                photos),
            Ui.Hint("Settings apply to the next photo. Press Save to keep them."));
        // Runs only after the page exists, because the section writes into the photo panel and the
        // summary that the page contains.
        show.LoadPhotos(true);
        // The first Tick sets the running state at once; the refresher then repeats it, so the
        // Start and Stop state and the photo list can follow a slideshow that is opened or closed
        // elsewhere.
        show.Tick();
        refreshers.Add(show.Tick);
        return page;
    }

    // --------------------------------------------------------------- FTP

    UIElement FtpPage()
    {
        // Collected in a list and turned into an array for Ui.Page, which takes its cards as
        // parameters.
        var children = new List<UIElement>
        {
            Ui.Card("FTP / web folder",
                Ui.Hint("Where the hosted gallery publishes guests' pages: your web host's FTP server, or a folder on this PC or a mapped drive that a web server shares."),
                Ui.Fields(
                    ("FTP server or folder", Ui.Text(settings, nameof(Settings.FtpServer)), "e.g. ftp.mywebsite.com, or a folder such as D:\\www"),
                    ("FTP path", Ui.Text(settings, nameof(Settings.FtpPath)), "Folder on the server, e.g. public_html/gallery (its web address goes on the Gallery page)"),
                    ("Username", Ui.Text(settings, nameof(Settings.FtpUser)), null),
                    ("Password", Ui.Password(settings, nameof(Settings.FtpPassword)), "Stored encrypted on this PC."),
                    ("Security", Ui.Switch("Use FTPS (encrypted)", settings, nameof(Settings.FtpSsl)), "Turn on if your web host requires secure FTP.")))
        };
        // The upload switch sits on its own card, away from the gallery connection details, since
        // it controls a plain copy of each print rather than the gallery pages.
        children.Add(Ui.Card("Copy every photo",
            Ui.Switch("Also upload every photo to the FTP path", settings, nameof(Settings.FtpEnabled)),
            Ui.Hint("A plain copy of each print, separate from the gallery pages.")));
        // The page has two cards; every control on them is bound straight to settings, with no
        // section object or refresher.
        return Ui.Page(children.ToArray());
    }
}
