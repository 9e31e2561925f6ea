/*
 * Builds the operator's sharing pages: the outbox queue with one card per session, the text
 * message provider setup, the email setup with password or Microsoft device-code sign-in, and part
 * of the AI style picker. Each section class holds its page's controls and the owning window, and
 * reads or writes window.settings directly. Small helper objects (MessageContact, RecipientAdder,
 * JobActions) each carry one message or session plus the owning OutboxSection, so their button
 * handlers can change the outbox and then force a fresh Render. Contact boxes with unsaved edits
 * are tracked in the section's dirty set, and a full rebuild of the cards empties it. Slow work
 * runs through Task.Run from async void handlers, and the triggering button stays disabled until
 * the result is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    // ============================================================================ Outbox

    /// <summary>
    /// The Sharing › Outbox page: a summary of the queue and one card per session, with its
    /// messages, drawn again from the outbox when it changes.
    /// </summary>
    private sealed class OutboxSection
    {
        /// <summary>
        /// Gives access to the settings and to Toast for the helper objects, which reach the window
        /// only through this field.
        /// </summary>
        public OperatorWindow window;
        public TextBlock summary;
        public StackPanel list;
        /// <summary>Contact boxes with edits not saved yet, which a redraw must not wipe.</summary>
        public HashSet<TextBox> dirty = new();
        /// <summary>
        /// The Describe fingerprint of the cards now on screen. It starts empty, so the first
        /// unforced Render with any jobs always builds the cards.
        /// </summary>
        public string shown = "";
        /// <summary>
        /// UTC time of the last repaint, used to space unforced repaints at least two seconds
        /// apart.
        /// </summary>
        public DateTime last = DateTime.MinValue;

        /// <summary>The country code for numbers typed with a leading 0, shared with WhatsApp.</summary>
        internal string CountryCode() => window.settings.WhatsAppCountryCode;

        /// <summary>Every delivery that waits for its next try goes now, and every failed one starts again.</summary>
        internal void RetryAll()
        {
            // Pulls every waiting delivery's next try forward. Failed jobs are then retried one by
            // one, because bringing the next try forward alone does not cover them.
            Outbox.RetryAllNow();
            foreach (OutboxJob j in Outbox.All().Where(j => j.Status == OutboxStatus.Failed))
            {
                Outbox.Retry(j);
            }
            // Forced, so the cards show the new states even if the last repaint was under two
            // seconds ago.
            Render(true);
        }

        internal void Render(bool force = false)
        {
            // An unforced call returns early only when all three hold: it is not forced, the
            // keyboard is not in a contact box listed as dirty, and the last repaint was under two
            // seconds ago.
            if (!force && !(Keyboard.FocusedElement is TextBox focused && dirty.Contains(focused)) && DateTime.UtcNow - last < TimeSpan.FromSeconds(2))
            {
                return;                                            // let a live page breathe between repaints (keeps progress events on screen)
            }

            // Stamped before anything is drawn, so the two-second spacing is measured from the
            // start of this pass.
            last = DateTime.UtcNow;
            List<OutboxJob> jobs = Outbox.All();
            // Waiting and held jobs are still to go, and the rest that are not done need a fix.
            // The seconds until the next try are clamped at 0 once that time has passed.
            int pending = jobs.Count(j => j.Status is OutboxStatus.Waiting or OutboxStatus.Held), needsHelp = jobs.Count(j => j.Status is OutboxStatus.NeedsFix or OutboxStatus.Failed);
            // The earliest NextTry among waiting jobs only. Held, failed and other jobs do not
            // affect the countdown, and with no waiting job the result is null.
            DateTime? resumeAt = jobs.Where(j => j.Status == OutboxStatus.Waiting).Select(j => (DateTime?)j.NextTry).Min();
            // Rounds up, so a next try 3.2 seconds away shows as 4s. Once it has passed, or when
            // there is no waiting job, restIn is 0 and the summary says "trying now".
            int restIn = resumeAt is DateTime at ? Math.Max(0, (int)Math.Ceiling((at - DateTime.Now).TotalSeconds)) : 0;
            var parts = new List<string>();
            if (pending > 0)
            {
                parts.Add(pending + " waiting");
            }

            if (needsHelp > 0)
            {
                parts.Add(needsHelp + " need a fix");
            }

            if (parts.Count == 0)
            {
                parts.Add("Nothing to send");
            }

            // Counts messages, not jobs, whose SentAt falls on the local calendar day. Messages
            // never sent have a null SentAt and are not counted.
            int shippedToday = jobs.Sum(j => j.Messages.Count(m => m.SentAt?.Date == DateTime.Today));
            if (shippedToday > 0)
            {
                parts.Add(shippedToday + " sent today");
            }

            // The credit note only appears while at least one text message is still unsent
            // somewhere in the queue.
            if (jobs.Exists(j => j.Messages.Exists(m => m.Channel == "Text" && !m.Sent)))
            {
                // Falls back to a generic label when the chosen provider id is not found.
                string provider = SmsProviders.Find(window.settings.SmsProvider)?.Name ?? "Your provider";
                // Only FennoRa's own credits are known here. A negative count means the provider
                // does not report credit. The short provider name is the part before any "(".
                int credits = window.settings.SmsProvider == "credits" ? Credits.Last()?.Text ?? -1 : -1;
                // A provider name such as "Name (detail)" is cut to "Name" for the second wording.
                // The full name stays in the credit-count wording.
                parts.Add(credits >= 0 ? "about " + credits + " whole text messages left (" + provider + ")" : provider.Split('(')[0].Trim() + " doesn't report credit: top up and watch it on AI FX › Webhooks, every text counts there");
            }

            string next = restIn > 0 ? "next try in " + restIn + "s" : "trying now";
            // The summary line is refreshed on every pass that gets this far, even when the cards
            // below are left as they are.
            summary.Text = string.Join("  ·  ", parts) + "   (" + next + ")";
            // Comparing fingerprints keeps an unforced repaint from throwing away the text boxes,
            // and anything typed in them, when nothing shown has changed.
            if (!force && shown == Describe(jobs))
            {
                return;                                            // nothing changed: leave the fields (and any card being filled in) alone
            }

            shown = Describe(jobs);
            // Dirty is cleared here because the boxes it refers to are about to be removed from
            // the page.
            dirty.Clear();
            list.Children.Clear();
            if (jobs.Count == 0)
            {
                list.Children.Add(Ui.Card("Empty", Ui.Hint("Guest photos, emails, WhatsApps and texts will appear here and be sent automatically. Nothing here means all clear.")));
                return;
            }

            foreach (OutboxJob job in Enumerable.Reverse(jobs))                  // oldest first, so the head of the queue is on top
            {
                list.Children.Add(JobCard(job));
            }
        }

        /// <summary>A fingerprint of everything the cards show, so they are rebuilt only when it changes.</summary>
        private static string Describe(List<OutboxJob> jobs) =>
            string.Join("|", jobs.Select(j => $"{j.Id}:{j.Status}:{j.Error}:{j.Link}:" + string.Join(",", j.Messages.Select(m => $"{m.Id}/{m.To}/{m.Sent}/{m.Blocked}/{m.Error}"))));

        /// <summary>One session's card: its state, its messages, a new recipient and its actions.</summary>
        private Border JobCard(OutboxJob job)
        {
            // One JobActions per card gives the buttons below a handler bound to this job.
            var actions = new JobActions { j = job, outbox = this };
            // Held jobs wait for approval elsewhere, not for a timer. The default arm covers
            // Waiting and any other status, and shows the next try time only after at least one
            // attempt.
            string state = job.Status switch
            {
                OutboxStatus.Done => "Done",
                OutboxStatus.NeedsFix => "Needs a fix",
                OutboxStatus.Failed => "Failed: press Retry",
                OutboxStatus.Held => "Waiting for your approval (AI FX › Approve)",
                _ => job.Attempts > 0 ? $"Waiting · next try {job.NextTry:HH:mm:ss}" : "Waiting",
            };
            // The first line chains the state, the AI style if there is one, and for jobs that
            // want a page whether it is online yet.
            var lines = new List<UIElement> { Ui.Hint(state + (job.AiStyle != "" ? "  ·  AI FX " + job.AiStyle : "") + (job.WantsPage ? job.Published ? "  ·  page online" : "  ·  page not online yet" : "")) };
            // A Done job's leftover error is not shown, since nothing more will be tried.
            if (job.Error != "" && job.Status != OutboxStatus.Done)
            {
                TextBlock error = Ui.Hint(job.Error);
                error.Foreground = Ui.Res("Warn");
                lines.Add(error);
            }
            foreach (OutboxMessage m in job.Messages)
            {
                lines.Add(MessageRow(new MessageItem { m = m, job = job, outbox = this }));
            }
            // A finished session takes no new recipients and has no Retry button. Delete is
            // offered for every job.
            if (job.Status != OutboxStatus.Done)
            {
                lines.Add(RecipientRow(job));
            }
            var buttons = new List<UIElement>();
            if (job.Status != OutboxStatus.Done)
            {
                buttons.Add(Ui.Btn("Retry", actions.Retry, "Ghost", "\uE72C"));
            }
            if (job.Link != "")
            {
                buttons.Add(Ui.Btn("Open link", actions.OpenLink, "Ghost", null));
            }
            // Shown when either the image or the AI source file exists. OpenImage makes the same
            // choice, preferring Image.
            if (File.Exists(job.Image) || File.Exists(job.AiSource))
            {
                buttons.Add(Ui.Btn("Open image", actions.OpenImage, "Ghost", null));
            }
            buttons.Add(Ui.Btn("Delete", actions.Delete, "Danger", "\uE74D"));
            lines.Add(Ui.Row(buttons.ToArray()));
            return Ui.Card($"{job.Created:ddd HH:mm}  ·  {job.Id}", lines.ToArray());
        }

        /// <summary>
        /// One message: a sent one is shown; an unsent one can have its contact corrected and sent
        /// again, or be removed.
        /// </summary>
        private UIElement MessageRow(MessageItem item)
        {
            // Contact.Display formats the stored address for reading, so the box below starts with
            // the same form the operator sees.
            string what = item.m.Channel + " to " + Contact.Display(item.m.Channel, item.m.To);
            if (item.m.Sent)
            {
                return Ui.Hint("✓ " + what + (item.m.SentAt is DateTime at ? $" · sent {at:HH:mm}" : ""));
            }
            // The text is set in the initializer, before OnBoxChanged is attached, so filling the
            // box does not mark it dirty. Only the operator's own typing does.
            var contact = new MessageContact { item = item, box = new TextBox { Text = Contact.Display(item.m.Channel, item.m.To), Width = 260, Margin = new Thickness(0, 0, 8, 0) } };
            contact.box.TextChanged += contact.OnBoxChanged;
            // The Save & resend button is styled "Accent" rather than "Ghost" when the message is
            // blocked.
            var panel = new StackPanel { Children = { Ui.Row(new TextBlock { Text = item.m.Channel, Width = 90, VerticalAlignment = VerticalAlignment.Center }, contact.box,
                Ui.Btn("Save & resend", contact.Save, item.m.Blocked ? "Accent" : "Ghost", null), Ui.Btn("Remove", contact.Remove, "Ghost", null)) } };
            if (item.m.Error != "")
            {
                TextBlock error = Ui.Hint(item.m.Error);
                error.Foreground = Ui.Res("Warn");
                panel.Children.Add(error);
            }
            return panel;
        }

        /// <summary>Adds another recipient to a session that still has something to send.</summary>
        private UIElement RecipientRow(OutboxJob job)
        {
            // All the adder's parts are wired through fields on one RecipientAdder, so its
            // handlers share the channel box, the text box and the button.
            var adder = new RecipientAdder { job = job, outbox = this, box = new TextBox { Width = 260, Margin = new Thickness(8, 0, 8, 0) } };
            // SelectedIndex is set before any handler is attached, so the first channel is chosen
            // without firing OnChannelChanged.
            adder.channel = new ComboBox { ItemsSource = Contact.Channels, SelectedIndex = 0, Width = 110 };
            // Returns the normalised address when Contact.Check reports no problem, otherwise
            // null. Recheck uses it only as a yes/no for enabling the button.
            adder.valid = () => Contact.Check(adder.Channel(), adder.box.Text, CountryCode(), out string to, out _) == null ? to : null;
            adder.recheck = adder.Recheck;
            // The button must exist before the first Recheck. Recheck skips the update while add
            // is still null.
            adder.add = Ui.Btn("Add recipient", adder.Add, "Ghost", "\uE710");
            adder.channel.SelectionChanged += adder.OnChannelChanged;
            adder.box.TextChanged += adder.OnBoxChanged;
            // A second TextChanged handler on the same box: one tracks dirtiness, this one
            // re-enables or disables the button after each keystroke.
            adder.box.TextChanged += (_, _) => adder.recheck();
            // Sets the starting state, so an empty box begins with the button disabled unless
            // Contact.Check accepts empty text.
            adder.Recheck();
            return Ui.Row(adder.channel, adder.box, adder.add);
        }
    }

    /// <summary>One message of a session in the outbox, as its card shows it.</summary>
    private sealed class MessageItem
    {
        public OutboxMessage m;
        public OutboxJob job;
        public OutboxSection outbox;
    }

    /// <summary>The contact of one unsent message: corrected and sent again, or removed.</summary>
    private sealed class MessageContact
    {
        public MessageItem item;
        public TextBox box;

        /// <summary>
        /// Any edit, even one that restores the original text, keeps this box listed as dirty until
        /// it is saved, removed or the cards are rebuilt.
        /// </summary>
        internal void OnBoxChanged(object sender, TextChangedEventArgs e) => item.outbox.dirty.Add(box);

        internal void Save()
        {
            // ChangeContact returns null on success and a message to show otherwise. The country
            // code lets a number typed with a leading 0 be read.
            string failure = Outbox.ChangeContact(item.job.Id, item.m.Id, box.Text, item.outbox.CountryCode());
            if (failure != null)
            {
                // On failure the box stays dirty and the cards are not redrawn, so the operator's
                // typing remains for correction.
                item.outbox.window.Toast(failure);
                return;
            }
            // The box is dropped from dirty before the forced Render that rebuilds the card from
            // the outbox.
            item.outbox.dirty.Remove(box);
            item.outbox.window.Toast("Saved · sending now");
            item.outbox.Render(true);
        }

        internal void Remove()
        {
            // Asks first. Any answer other than Yes leaves the message in place.
            if (MessageBox.Show($"Remove this {item.m.Channel.ToLowerInvariant()} to {Contact.Display(item.m.Channel, item.m.To)}? It won't be sent.",
                    "Outbox", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            Outbox.RemoveMessage(item.job.Id, item.m.Id);
            item.outbox.dirty.Remove(box);
            item.outbox.Render(true);
        }
    }

    private sealed class RecipientAdder
    {
        public ComboBox channel;
        public Button add;
        public Func<string> valid;
        public Action recheck;
        public TextBox box;
        public OutboxJob job;
        public OutboxSection outbox;

        /// <summary>
        /// With nothing selected the channel counts as Email, and Add makes the same choice.
        /// </summary>
        internal string Channel() => channel.SelectedItem as string ?? "Email";

        internal void Recheck()
        {
            if (add != null)
            {
                add.IsEnabled = valid() != null;
            }
        }

        internal void OnChannelChanged(object sender, SelectionChangedEventArgs e) => recheck();

        /// <summary>
        /// Only a non-empty box counts as unsaved, so clearing the box again allows unforced
        /// redraws to rebuild the cards.
        /// </summary>
        internal void OnBoxChanged(object sender, TextChangedEventArgs e)
        {
            if (box.Text != "")
            {
                outbox.dirty.Add(box);
                return;
            }
            outbox.dirty.Remove(box);
        }

        internal void Add()
        {
            string kind = channel.SelectedItem as string ?? "Email";
            // Text recipients get the settings' message with {event} filled in. Other channels get
            // an empty text, and {link} is left for Outbox.AddRecipient to handle.
            string text = kind == "Text" ? outbox.window.settings.SmsMessage.Replace("{event}", outbox.window.settings.EventName) : "";
            // Returns null when the recipient was added. Otherwise it returns the reason, which is
            // shown as a toast, and the box keeps its text.
            string failure = Outbox.AddRecipient(job.Id, kind, box.Text, text, outbox.CountryCode());
            if (failure != null)
            {
                outbox.window.Toast(failure);
                return;
            }
            outbox.dirty.Remove(box);
            outbox.window.Toast("Added · sending now");
            outbox.Render(true);
        }
    }

    private sealed class JobActions
    {
        public OutboxJob j;
        public OutboxSection outbox;

        internal void Retry()
        {
            Outbox.Retry(j);
            outbox.Render(true);
        }

        internal void OpenLink()
        {
            if (j.Link != "")
            {
                // UseShellExecute hands the link to the shell, so it opens in whatever handler the
                // system has for it.
                Process.Start(new ProcessStartInfo(j.Link) { UseShellExecute = true });
            }
        }

        internal void OpenImage()
        {
            // Prefers the job's Image and falls back to its AI source. The second File.Exists
            // check covers the case where neither file is there any more.
            string file = File.Exists(j.Image) ? j.Image : j.AiSource;
            if (File.Exists(file))
            {
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
        }

        internal void Delete()
        {
            // A finished session is deleted without asking. Any other status needs the operator's
            // Yes, because its unsent messages would be dropped.
            if (j.Status != OutboxStatus.Done &&
                MessageBox.Show("Delete this session's outbox? Anything not sent yet won't be sent.", "Outbox", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            Outbox.Delete(j);
            outbox.Render(true);
        }
    }

    // ============================================================================ Text messages

    private sealed class SmsSection
    {
        public OperatorWindow window;
        public ContentControl creds;
        public TextBlock help;
        public ComboBox pick;
        public TextBox number;
        public TextBlock status;
        public Button test;
        public TextBox message;
        public TextBlock count;

        /// <summary>
        /// Rebuilds the credential fields for whichever provider is set, so it must run again after
        /// each provider change.
        /// </summary>
        internal void ShowCredentials()
        {
            var provider = SmsProviders.Find(window.settings.SmsProvider);
            if (provider == null)
            {
                creds.Content = Ui.Hint("Choose your provider above.");
                help.Text = "";
                return;
            }
            // The "credits" provider needs no fields here. Its hint depends only on whether a
            // booth key has been entered.
            if (provider.Id == "credits")
            {
                creds.Content = Ui.Hint(window.settings.BoothKey.Trim() == ""
                    ? "Add this booth's key on Advanced › Licence › FennoRa account first. Texts then go out from FennoRa and are paid from your text credits."
                    : "Texts go out from FennoRa and are paid from your account's text credits: 1 per text, 2 for a long one. UK mobile numbers only.");
                help.Text = "How to set it up: " + provider.Help;
                return;
            }
            // Each tuple is a label, an editor bound to a named setting, and an optional hint.
            // Account, key and extra appear only when the provider names them.
            var fields = new List<(string, UIElement, string)>();
            if (provider.Account != null)
            {
                fields.Add((provider.Account, Ui.Text(window.settings, "SmsAccount", 420), null));
            }
            if (provider.Key != null)
            {
                fields.Add((provider.Key, Ui.Password(window.settings, "SmsKey"), "Stored encrypted on this PC."));
            }
            if (provider.Extra != null)
            {
                fields.Add((provider.Extra, Ui.Text(window.settings, "SmsExtra", 560), null));
            }
            // Sender is always asked for, with the provider's own sender note as its hint.
            fields.Add(("Sender", Ui.Text(window.settings, "SmsSender", 420), provider.Sender));
            creds.Content = Ui.Fields(fields.ToArray());
            help.Text = "Where to find these: " + provider.Help;
        }

        internal bool IsChosen(SmsProviders.Provider p) => p.Id == window.settings.SmsProvider;

        internal void OnProviderPicked(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex indexes SmsProviders.All directly, so the combo's items must be listed
            // in that same order. At -1 the saved provider is left unchanged.
            if (pick.SelectedIndex >= 0)
            {
                window.settings.SmsProvider = SmsProviders.All[pick.SelectedIndex].Id;
            }
            ShowCredentials();
        }

        internal async void SendTest()
        {
            // WhatsAppNumber returns null for input it cannot turn into a number, which stops the
            // test before anything is sent.
            string to = BoothEngine.WhatsAppNumber(number.Text, window.settings.WhatsAppCountryCode);
            if (to == null)
            {
                status.Text = "Enter a mobile number, e.g. 07700 900123.";
                return;
            }
            // Disabled until the send finishes, so a second press cannot start another test
            // meanwhile.
            test.IsEnabled = false;
            status.Text = "Sending…";
            Settings s = window.settings;
            // Fills both placeholders the way a real message would be, with a sample link under
            // the sharing base URL, trailing slash removed, or a placeholder host when none is
            // set.
            string sample = s.SmsMessage.Replace("{event}", s.EventName)
                .Replace("{link}", (s.SharingBaseUrl.Trim() == "" ? "https://example.com" : s.SharingBaseUrl.Trim().TrimEnd('/')) + "/test");
            // The send runs off the UI thread. The await resumes on the UI thread, so the status
            // and button can be updated afterwards.
            string failure = await Task.Run(() => SmsProviders.Send(s, to, sample, null));
            status.Text = failure == null ? "Sent to +" + to + ". Check that phone." : "Not sent: " + failure;
            test.IsEnabled = true;
        }

        internal void UpdateCount()
        {
            // Builds a link shaped like a guest's real one, with a base URL, an event slug and a
            // session folder name, so the length estimate includes the link's length.
            string link = (window.settings.SharingBaseUrl.Trim() == "" ? "https://photos.example.com" : window.settings.SharingBaseUrl.Trim().TrimEnd('/'))
                + "/" + Gallery.Slug(window.settings.EventName) + "/20261125_190000-k3j9x2m4qa/";
            string text = message.Text.Replace("{event}", window.settings.EventName);
            // A message without {link} gets the link appended after a space. Trim drops that space
            // when the message is empty.
            text = text.Contains("{link}") ? text.Replace("{link}", link) : (text + " " + link).Trim();
            // Segments gives the length, the number of texts it needs, and the first character
            // that forces Unicode, or null when none does.
            var (chars, texts, unicode) = SmsProviders.Segments(text);
            count.Text = $"About {chars} characters with the link and event name · {texts} text{(texts == 1 ? "" : "s")} per guest"
                + (unicode is char c ? $". \"{c}\" can't go in a plain text, so it's sent as Unicode (70 characters per text)." : "");
            // Any count other than exactly one text is shown in the warning colour.
            count.Foreground = texts == 1 ? Ui.Res("TextMuted") : Ui.Res("Warn");
        }

        internal void OnMessageChanged(object sender, TextChangedEventArgs e) => UpdateCount();
    }

    // ============================================================================ Email

    private sealed class EmailSection
    {
        public OperatorWindow window;
        public TextBlock signedIn;
        public CancellationTokenSource signing;
        public Button signIn;
        public TextBlock signStatus;
        public TextBlock codeBox;
        public ComboBox authPick;
        public Border passwordCard;
        public Border microsoftCard;
        public TextBox to;
        public TextBlock testStatus;
        public Button test;

        internal void Rebuild()
        {
            // Drops the cached page for the selected pill, so ShowPage builds it again from the
            // current settings instead of reusing the old controls.
            window.cache.Remove("Sharing/" + window.pills.SelectedIndex.ToString());
            window.ShowPage();
        }

        internal void UseMicrosoft()
        {
            window.settings.SmtpAuth = "Microsoft";
            Rebuild();
        }

        internal void ShowSignedIn()
        {
            string account = MicrosoftMail.SignedInAs(window.settings);
            signedIn.Text = account != "" ? "✓ Signed in as " + account : "Not signed in yet";
            signedIn.Foreground = account != "" ? Ui.Accent : Ui.Res("Warn");
        }

        /// <summary>
        /// Device-code sign-in: get a code, show it and copy it, open the verification page, then
        /// wait for Finish to complete with the cancellation token.
        /// </summary>
        internal async void SignIn()
        {
            // Cancels any earlier sign-in still waiting before a new token source replaces it.
            signing?.Cancel();
            signing = new CancellationTokenSource();
            CancellationToken stop = signing.Token;
            signIn.IsEnabled = false;
            signStatus.Text = "Asking Microsoft for a sign-in code…";
            try
            {
                MicrosoftMail.DeviceCode code = await Task.Run(() => MicrosoftMail.Start(window.settings));
                codeBox.Text = code.UserCode;
                codeBox.Visibility = Visibility.Visible;
                // Clipboard.SetText can throw. Like any other failure in these steps, that ends in
                // the general catch with "Not signed in".
                Clipboard.SetText(code.UserCode);
                signStatus.Text = "Your browser is opening " + code.VerificationUri + ". Enter the code above (it's copied, so just paste), sign in with the account that has Send As on the From address, and accept the permissions. Waiting…";
                try
                {
                    // A failure to open the browser is ignored, because the status line already
                    // names the address for the operator to open by hand.
                    Process.Start(new ProcessStartInfo(code.VerificationUri) { UseShellExecute = true });
                }
                catch (Exception)
                {
                }
                // Waiting here can be cut short by SignOut or a new SignIn through the token,
                // which lands in the OperationCanceledException branch.
                string failure = await MicrosoftMail.Finish(window.settings, code, stop);
                signStatus.Text = failure == null ? "Signed in. Send a test email below, then press Save." : "Not signed in: " + failure;
            }
            catch (OperationCanceledException)
            {
                signStatus.Text = "Sign-in cancelled.";
            }
            catch (Exception ex)
            {
                signStatus.Text = "Not signed in: " + ex.Message;
            }
            finally
            {
                // Runs on every outcome: the code is hidden, the button is enabled again and the
                // signed-in line is refreshed.
                codeBox.Visibility = Visibility.Collapsed;
                signIn.IsEnabled = true;
                ShowSignedIn();
            }
        }

        internal void SignOut()
        {
            // Stops any sign-in still waiting before the account is removed, so it cannot finish
            // afterwards.
            signing?.Cancel();
            MicrosoftMail.SignOut();
            ShowSignedIn();
            signStatus.Text = "Signed out on this PC.";
        }

        internal void ShowAuth()
        {
            // Index 1 is the Microsoft option. Any other index, including -1, means password
            // sign-in.
            bool microsoft = authPick.SelectedIndex == 1;
            window.settings.SmtpAuth = microsoft ? "Microsoft" : "Password";
            passwordCard.Visibility = microsoft ? Visibility.Collapsed : Visibility.Visible;
            microsoftCard.Visibility = microsoft ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnAuthPicked(object sender, SelectionChangedEventArgs e) => ShowAuth();

        internal async void SendTest()
        {
            // Uses the same checker as outbox recipients. Dest receives the cleaned address, and
            // suggestion holds a likely correction when there is one.
            string problem = Contact.Check("Email", to.Text, window.settings.WhatsAppCountryCode, out string dest, out string suggestion);
            if (problem != null)
            {
                testStatus.Text = problem + (suggestion != null ? " Did you mean " + suggestion + "?" : "");
                return;
            }
            test.IsEnabled = false;
            testStatus.Text = "Sending…";
            // A fixed file name in the temp folder, overwritten by each test.
            string img = Path.Combine(Path.GetTempPath(), "fennora_email_test.png");
            string failure = await Task.Run(() =>
            {
                // The QR code encodes a line with the current time, so each test image differs. If
                // making it fails, no email is attempted.
                if (!new WpfImaging().MakeQr($"FennoRa email test {DateTime.Now:g}", img))
                {
                    return "Couldn't make the test image.";
                }
                // SendEmail returns null on success, otherwise the reason, which is shown after
                // "Not sent:".
                return new NetSharing(window.settings).SendEmail(dest, img, "");
            });
            testStatus.Text = failure == null ? "Sent to " + dest + ". Check that inbox (and its junk folder)." : "Not sent: " + failure;
            test.IsEnabled = true;
        }
    }

    // ============================================================================ AI styles

    private sealed partial class AiStylesSection
    {
        public OperatorWindow window;
        public ComboBox model;
        public ComboBox size;
        public Dictionary<string, ImageSource> thumbs;
        public ListBox filter;
        public WrapPanel grid;
        public HashSet<AiStyle> justOff;
        public TextBlock count;
        public AiStyle focusAfter;
        public AiStyle selected;
        public ContentControl editor;
        public string photo;
        public TextBlock payHint;
        public ComboBox payWith;
        public string shown;
        public StackPanel ready;
        public Border readyCard;

        internal void OnModelChanged(object sender, TextChangedEventArgs e)
        {
            // Writes the setting on every keystroke.
            window.settings.AiModel = model.Text;
        }

        internal void OnSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast assumes the size combo lists strings. The pay hint is refreshed because it
            // depends on the size.
            window.settings.AiImageSize = (string)size.SelectedItem;
            UpdatePayHint();
        }

        internal ImageSource Thumb(string path)
        {
            // A path already looked up returns its cached result, including a null result, so a
            // file that failed to load is not retried.
            if (thumbs.TryGetValue(path, out var cached))
            {
                return cached;
            }
            ImageSource image = null;
            // A null from Resolve leaves image as null, and that null is cached below.
            string file = Platform.Resolve(path);
            if (file != null)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(file);
                    // Decodes to 200 pixels wide, keeping the aspect ratio, which is enough for
                    // the 128-pixel tiles and saves memory.
                    bitmap.DecodePixelWidth = 200;
                    // OnLoad reads the whole file at EndInit, so the file is not held open
                    // afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared by every tile that
                    // uses it.
                    bitmap.Freeze();
                    image = bitmap;
                }
                catch (Exception)
                {
                }
            }
            return thumbs[path] = image;
        }

        internal void FillFilter()
        {
            // Keeps the operator's pill after a refill when it still exists, otherwise falls back
            // to "All".
            string current = filter.SelectedItem as string ?? "All";
            // The two fixed pills come first, then each category once, in the order the styles
            // first use it.
            var items = new[] { "Offered to guests", "All" }
                .Concat(window.settings.AiStyles.Select(s => CategoryOf(s)).Distinct())
                .ToList();
            filter.ItemsSource = items;
            filter.SelectedItem = items.Contains(current) ? current : "All";
        }

        /// <summary>The filter pill a style is listed under; styles added here have no category.</summary>
        internal static string CategoryOf(AiStyle st) => st.Category == "" ? "Your own" : st.Category;

        internal void ShowTiles()
        {
            string wanted = filter.SelectedItem as string ?? "All";
            grid.Children.Clear();
            foreach (var style in window.settings.AiStyles.Where(s =>
                         wanted == "All" || (wanted == "Offered to guests" ? s.On || justOff.Contains(s) : CategoryOf(s) == wanted)))
            {
                grid.Children.Add(TileFor(style));
            }
            count.Text = $"{window.settings.AiStyles.Count(s => s.On)} of {window.settings.AiStyles.Count} styles are offered to guests. Click a tile's circle to offer it or not; click the picture to edit its prompt.";
            // Rebuilding the tiles loses keyboard focus. It is put back on the tile whose Tag is
            // the toggled style, then focusAfter is cleared so later redraws do not move it.
            grid.Children.OfType<Border>().FirstOrDefault(t => ReferenceEquals(t.Tag, focusAfter))?.Focus();
            focusAfter = null;
        }

        /// <summary>
        /// Flips whether a style is offered, tracks it in justOff while it is off, redraws the
        /// tiles, and refreshes the editor if that style is open there.
        /// </summary>
        internal void Toggle(AiStyle st)
        {
            st.On = !st.On;
            if (st.On)
            {
                justOff.Remove(st);
            }
            else
            {
                justOff.Add(st);
            }
            focusAfter = st;
            ShowTiles();
            // Only the selected style's editor is rebuilt, since that is the only one showing.
            if (ReferenceEquals(st, selected))
            {
                ShowEditor();
            }
        }

        internal Border TileFor(AiStyle st)
        {
            var tile = new StyleTile { owner = this, st = st };
            var picture = new Image
            {
                Source = Thumb(tile.st.Tile),
                Stretch = Stretch.UniformToFill,
                Width = 128,
                Height = 128,
                Clip = new RectangleGeometry(new Rect(0, 0, 128, 128), 8, 8),
            };
            var frame = new Grid { Width = 128, Height = 128, Background = Brushes.Black };
            frame.Children.Add(picture);
            var dot = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(3),
                Background = tile.st.On ? Ui.Res("Accent") : new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                Child = tile.st.On ? Ui.Icon("\uE73E", 13, Brushes.White) : null,
            };
            // A transparent 36-pixel border around the 30-pixel dot. A Transparent background,
            // unlike a null one, takes mouse clicks, so the whole square reacts, not just the dot.
            var hit = new Border
            {
                Width = 36,
                Height = 36,
                Background = Brushes.Transparent,
                Child = dot,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = tile.st.On ? "Offered to guests: click to stop offering it" : "Not offered: click to offer it to guests",
            };
            hit.MouseLeftButtonUp += tile.OnToggleClick;
            frame.Children.Add(hit);
            var name = new TextBlock
            {
                Text = tile.st.Name,
                Width = 128,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 0),
            };
            tile.border = new Border
            {
                Child = new StackPanel { Children = { frame, name } },
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Opacity = tile.st.On ? 1 : 0.55,
                BorderBrush = ReferenceEquals(tile.st, selected) ? Ui.Accent : Brushes.Transparent,
                Background = Brushes.Transparent,
                ToolTip = (tile.st.Category == "" ? tile.st.Name : tile.st.Category + " · " + tile.st.Name) + (tile.st.On ? " (offered to guests)" : " (not offered)"),
                Focusable = true,
                FocusVisualStyle = null,
                Tag = tile.st,
            };
            tile.border.GotKeyboardFocus += tile.OnGotFocus;
            tile.border.LostKeyboardFocus += tile.OnLostFocus;
            tile.border.KeyDown += tile.OnKey;
            tile.border.MouseLeftButtonUp += tile.OnClick;
            return tile.border;
        }

        /// <summary>
        /// With nothing selected the editor shows a hint card. Otherwise it shows the selected
        /// style's card.
        /// </summary>
        internal void ShowEditor()
        {
            editor.Content = selected == null
                ? Ui.Card("Style", new UIElement[] { Ui.Hint("Click a tile above to see and edit the prompt behind it, switch it on for guests, or test it on a photo.") })
                : StyleCard(selected);
        }
    }
}
