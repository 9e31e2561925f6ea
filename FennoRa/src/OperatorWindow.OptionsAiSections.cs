/*
 * Nested helper classes behind OperatorWindow's options pages: GIF and boomerang timing estimates
 * and delivery status, the slideshow display picker and photo moderation grid, the held AI-photo
 * outbox, webhook and local API controls, and the guest form question editor. Each section keeps a
 * reference to the outer window and to the controls it fills, and reads and edits the window's
 * shared Settings object in place. The window assigns those fields, then calls the Load or Update
 * methods. The polled Tick and IfShown methods act only while their page is visible. The grids
 * compare a change key with the last rendered one so they don't rebuild needlessly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    #region GIFs + boomerangs

    sealed class MotionSection
    {
        public OperatorWindow outer;
        public TextBlock gifInfo;
        public TextBlock boomInfo;
        public ScrollViewer page;
        public TextBlock delivery;

        /// <summary>
        /// Each value is clamped into its MotionLimits range first, so the text describes what the
        /// booth will really use. Example: 4 frames, 1500 ms interval and 800 ms play give "about
        /// 6.0 s" of shooting, 0.8 s per photo and a 3.2 s loop.
        /// </summary>
        public void UpdateEstimates()
        {
            var settings = outer.settings;
            int frames = MotionLimits.Clamp(settings.GifFrames, MotionLimits.GifFrames);
            int interval = MotionLimits.Clamp(settings.GifIntervalMs, MotionLimits.GifIntervalMs);
            int play = MotionLimits.Clamp(settings.GifPlayMs, MotionLimits.GifPlayMs);
            int burstFrames = MotionLimits.Clamp(settings.BoomerangFrames, MotionLimits.BoomerangFrames);
            int burstInterval = MotionLimits.Clamp(settings.BoomerangIntervalMs, MotionLimits.BoomerangIntervalMs);
            int burstPlay = MotionLimits.Clamp(settings.BoomerangPlayMs, MotionLimits.BoomerangPlayMs);
            gifInfo.Text = $"Shooting takes about {frames * interval / 1000.0:0.0} s after the countdown. " +
                           $"The GIF shows each photo for {play / 1000.0:0.##} s, so it loops every {frames * play / 1000.0:0.0} s.";
            // Play time shorter than the capture interval means playback runs faster than life.
            // For example, 50 ms play against 100 ms capture reads "speeded up".
            string speed = burstPlay < burstInterval ? "speeded up" : burstPlay > burstInterval ? "slow motion" : "real time";
            // A forwards-then-back loop of n frames shows 2n−2 frames, because the end frames
            // aren't repeated. With 10 frames at 50 ms: a 1.0 s burst at 100 ms intervals, and
            // (20−2)×50 = 900 ms, so it loops every 0.9 s.
            boomInfo.Text = $"The burst lasts about {burstFrames * burstInterval / 1000.0:0.0} s. Played forwards then back " +
                            $"it loops every {(2 * burstFrames - 2) * burstPlay / 1000.0:0.0} s ({speed}).";
        }

        /// <summary>
        /// Called after a setting changes. It does nothing while the motion page is hidden.
        /// </summary>
        public void UpdateIfShown() { if (page.IsVisible) UpdateEstimates(); }

        /// <summary>
        /// Builds a label, control and help triple for a form row, with the allowed range appended
        /// to the help, e.g. "(2–10)". The stepper edits the named Settings property directly.
        /// </summary>
        public (string Label, UIElement Control, string Help) Stepper(string label, string prop, (int Min, int Max) range, int step, string help)
            => (label, Ui.Stepper(outer.settings, prop, range.Min, range.Max, step), $"{help} ({range.Min}–{range.Max})");

        /// <summary>
        /// Copies only the seven motion properties from a fresh Settings. Every other setting is
        /// left alone, and nothing is written to disk here.
        /// </summary>
        public void Reset()
        {
            var settings = outer.settings;
            var defaults = new Settings();
            settings.GifFrames = defaults.GifFrames;
            settings.GifIntervalMs = defaults.GifIntervalMs;
            settings.GifPlayMs = defaults.GifPlayMs;
            settings.BoomerangFrames = defaults.BoomerangFrames;
            settings.BoomerangIntervalMs = defaults.BoomerangIntervalMs;
            settings.BoomerangPlayMs = defaults.BoomerangPlayMs;
            settings.MotionVideoLoops = defaults.MotionVideoLoops;
            // The page is cached, and reads the Settings object directly rather than capturing values.
            outer.cache.Remove("Sharing/" + outer.pills.SelectedIndex);
            // Because its cache entry was just removed, the page is rebuilt and the steppers show
            // the restored values.
            outer.ShowPage();
            outer.Toast("GIF and boomerang defaults restored · not saved yet");
        }

        /// <summary>
        /// Lists the channels that can deliver motion files, and shows a warning when there are
        /// none.
        /// </summary>
        public void UpdateDelivery()
        {
            var settings = outer.settings;
            var ways = new List<string>();
            if (settings.EmailReady) ways.Add("email");
            // WhatsApp counts only when the phone number ID, token and template are non-empty and
            // the video template has non-whitespace text. A photo-only template isn't enough.
            if (settings.WhatsAppPhoneNumberId != "" && settings.WhatsAppToken != "" && settings.WhatsAppTemplate != "" && settings.WhatsAppVideoTemplate.Trim() != "")
                ways.Add("WhatsApp");
            // SMS is mentioned only together with the gallery, as texts carrying the gallery link.
            if (settings.GalleryReady) ways.Add(settings.SmsReady ? "the gallery QR code and texts" : "the gallery QR code");

            delivery.Text = ways.Count > 0
                ? $"Guests get their GIF or boomerang by {string.Join(", ", ways)}. They aren't printed: prints are for Single Shot, Multi Shot and Strip."
                : "Hidden on the booth: GIFs and boomerangs aren't printed, so guests need a way to receive them. Set up email (Sharing › Email), WhatsApp with a video template, or the hosted gallery (Sharing › Gallery).";
            delivery.Foreground = ways.Count > 0 ? Ui.Res("TextMuted") : Ui.Res("Warn");
        }

        public void UpdateDeliveryIfShown() { if (delivery.IsVisible) UpdateDelivery(); }
    }

    #endregion
    #region Slideshow

    sealed class SlideshowSection
    {
        /// <summary>
        /// Section for the slideshow page, covering the display choice, the start and stop state,
        /// and the approve or hide grid for recent sessions.
        /// </summary>
        public OperatorWindow outer = null!;
        public TextBlock running = null!, note = null!, photoSummary = null!;
        public ComboBox pick = null!;
        public WrapPanel photos = null!;
        public Button start = null!, stop = null!;
        public ScrollViewer page = null!;
        /// <summary>
        /// Fingerprint of the last rendered photo grid. The empty start value never matches a real
        /// key, so the first load always builds.
        /// </summary>
        public string shown = "";
        /// <summary>
        /// Time of the last grid refresh from Tick. It starts at DateTime.MinValue, so the first
        /// visible tick loads at once.
        /// </summary>
        public DateTime last;

        /// <summary>
        /// When no target display resolves, the reasons are tested in order: fewer than two
        /// displays, none chosen, the chosen one is the booth's display, and otherwise the saved
        /// device isn't currently connected.
        /// </summary>
        void ShowNote()
        {
            var ready = SlideshowWindow.Target(outer.settings) is not null;
            note.Text = ready ? "✓ Ready"
                : Displays.All().Count < 2 ? "Only one display is connected. Plug in the TV (or connect a wireless one, below), then press Detect."
                : outer.settings.SlideshowDisplay == "" ? "Choose the TV."
                : outer.settings.SlideshowDisplay.Equals(Displays.Find(outer.settings.BoothDisplay)?.Device, StringComparison.OrdinalIgnoreCase) ? "That's the booth's own display. Choose the TV."
                : "That display isn't connected right now.";
            note.Foreground = ready ? Ui.Res("Accent") : Ui.Res("Warn");
        }

        public void Load()
        {
            var displays = Displays.All();
            pick.ItemsSource = displays;
            // Matches the saved device name case-insensitively. If it isn't connected, the
            // selection is null and the note explains why.
            pick.SelectedItem = displays.FirstOrDefault(d => d.Device.Equals(outer.settings.SlideshowDisplay, StringComparison.OrdinalIgnoreCase));
            ShowNote();
        }

        public void Pick(object? _, SelectionChangedEventArgs e)
        {
            // A null selection leaves the saved display unchanged; only the note is refreshed.
            if (pick.SelectedItem is Displays.Info d) outer.settings.SlideshowDisplay = d.Device;
            ShowNote();
        }

        public void Preview()
        {
            if (SlideshowWindow.Target(outer.settings) is null) { outer.Toast("Choose a connected TV first (not the booth's display)"); return; }
            // A null window from Open is taken to mean the booth already owns the slideshow.
            if (SlideshowWindow.Open(() => outer.settings, preview: true) is null) outer.Toast("The slideshow is already running in the booth");
        }

        Settings Live() => outer.settings;          // live, so speed and other changes show at once

        public void StartIt()
        {
            // An already open slideshow window is reused. Otherwise one is opened with takeOver,
            // and the Live delegate supplies current settings.
            var window = SlideshowWindow.Current ?? SlideshowWindow.Open(Live, takeOver: true);
            if (window is null) outer.Toast("The slideshow is already running in the booth");
        }

        public ComboBox Option(string[] items, string prop)
        {
            var box = new ComboBox { ItemsSource = items, Width = 160, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Binds the combo's selected item two ways to the Settings property named by prop.
            return Ui.Bind(box, ComboBox.SelectedItemProperty, outer.settings, prop);
        }

        /// <summary>
        /// Builds a summary and up to 48 tiles for sessions inside the SlideshowHours window, each
        /// with a thumbnail, its state and buttons.
        /// </summary>
        public void LoadPhotos(bool force = false)
        {
            var taken = Slideshow.All(outer.settings.OutputDir, outer.settings.SlideshowHours, DateTime.Now);
            var marks = Slideshow.LoadMarks(outer.settings.OutputDir);
            bool gate = outer.settings.SlideshowApproveFirst;

            // The key covers the approval gate, the session IDs and both mark lists, so any hide,
            // approve or new session forces a rebuild. Otherwise timer calls return early.
            string key = $"{gate}|{string.Join(",", taken.Select(x => x.Id))}|{string.Join(",", marks.Hidden)}|{string.Join(",", marks.Approved)}";
            if (!force && key == shown) return;
            shown = key;

            // Hidden wins over approved. With the gate on, a session counts as showing only if it
            // is approved and not hidden; with the gate off, everything not hidden shows and
            // waiting stays 0.
            int showing = taken.Count(x => !marks.Hidden.Contains(x.Id) && (!gate || marks.Approved.Contains(x.Id)));
            int waiting = gate ? taken.Count(x => !marks.Hidden.Contains(x.Id) && !marks.Approved.Contains(x.Id)) : 0;
            photoSummary.Text = taken.Count == 0
                ? "No finished sessions yet."
                : $"{showing} showing · {waiting} waiting for approval · {taken.Count(x => marks.Hidden.Contains(x.Id))} hidden";

            photos.Children.Clear();
            // Only the first 48 sessions get tiles, but the summary counts all of them.
            foreach (var slide in taken.Take(48))
            {
                var hiddenNow = marks.Hidden.Contains(slide.Id);
                var approvedNow = marks.Approved.Contains(slide.Id);
                string state = hiddenNow ? "Hidden"
                    : gate && !approvedNow ? "Waiting for approval"
                    : "Showing";

                var img = new Image { Width = 168, Height = 112, Stretch = Stretch.UniformToFill };
                string thumb = slide.Thumb;
                // The thumbnail is decoded on the thread pool. OnLoad reads the file fully so it
                // isn't held open, and Freeze lets the UI thread use the bitmap. 336 px is twice
                // the 168 px tile width. A missing or unreadable file yields null and the tile
                // stays blank.
                Task.Run<BitmapImage?>(() =>
                    {
                        if (thumb == "" || !File.Exists(thumb)) return null;
                        try
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.UriSource = new Uri(thumb);
                            bitmap.DecodePixelWidth = 336;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            return bitmap;
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    })
                    .ContinueWith(t => { if (t.Result is { } b) img.Source = b; },
                        TaskScheduler.FromCurrentSynchronizationContext());

                var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                // Flips the hidden flag and passes null for approval, then forces a rebuild so the
                // tile reflects the new mark.
                controls.Children.Add(Ui.Btn(hiddenNow ? "Show" : "Hide", () => { Slideshow.Mark(outer.settings.OutputDir, new[] { slide.Id }, !hiddenNow, null); LoadPhotos(force: true); }, "Ghost"));
                // Approve is offered only while the gate is on and the session is neither approved
                // nor hidden.
                if (gate && !approvedNow && !hiddenNow)
                    controls.Children.Add(Ui.Btn("Approve", () => { Slideshow.Mark(outer.settings.OutputDir, new[] { slide.Id }, null, true); LoadPhotos(force: true); }, "Accent"));

                var tile = new StackPanel { Width = 168, Margin = new Thickness(0, 0, 14, 14) };
                tile.Children.Add(new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Background = Ui.Res("LineStrong"),
                    Child = img, Opacity = hiddenNow ? .4 : 1 });
                // The caption is the weekday and time, tagged "motion" for video slides or "AI"
                // when the file path contains "ai_".
                tile.Children.Add(new TextBlock { Text = slide.Taken.ToString("ddd HH:mm") + (slide.Kind == SlideKind.Video ? " · motion" : slide.Path.Contains("ai_") ? " · AI" : ""), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) });
                tile.Children.Add(new TextBlock { Text = state, FontSize = 12, Foreground = state == "Showing" ? Ui.Res("Accent") : Ui.Res("Warn") });
                tile.Children.Add(controls);
                photos.Children.Add(tile);
            }
        }

        public void ApproveAll()
        {
            // Re-reads sessions rather than using the tiles, so it also approves sessions beyond
            // the 48 shown and hidden ones.
            Slideshow.Mark(outer.settings.OutputDir,
                Slideshow.All(outer.settings.OutputDir, outer.settings.SlideshowHours, DateTime.Now).Select(x => x.Id), null, true);
            LoadPhotos(force: true);
        }

        public void Tick()
        {
            var running = SlideshowWindow.Current is not null;
            this.running.Text = running ? "Running" : "Not running";
            this.running.Foreground = running ? Ui.Res("Accent") : Ui.Res("TextMuted");
            start.IsEnabled = !running; stop.IsEnabled = running;
            // The running state updates on every tick. The grid is checked at most every 3 seconds
            // while visible, and LoadPhotos still skips if its key is unchanged.
            if (page.IsVisible && DateTime.Now - last >= TimeSpan.FromSeconds(3)) { last = DateTime.Now; LoadPhotos(); }
        }
    }

    #endregion
    #region AI-approval outbox

    sealed class AiApproveSection
    {
        /// <summary>
        /// Section for the moderation page, which lists Held outbox jobs as tiles with approve and
        /// reject buttons.
        /// </summary>
        public OperatorWindow outer = null!;
        public TextBlock summary = null!;
        public WrapPanel list = null!;
        public string shown = "";

        public void Load(bool force = false)
        {
            // Held jobs are ordered oldest first, so the longest-waiting guest is at the top.
            var held = Outbox.All().Where(j => j.Status == OutboxStatus.Held).OrderBy(j => j.Created).ToList();
            // Only rebuild when something changed: poking it on a timer would reload the images every few seconds.
            string key = outer.settings.AiModeration.ToString() + string.Join("|", held.Select(j => j.Id));
            if (!force && key == shown) return;
            shown = key;

            summary.Text = held.Count > 0 ? $"{held.Count} AI photo{(held.Count == 1 ? "" : "s")} waiting. Guests have been told theirs is being checked."
                : outer.settings.AiModeration ? "Nothing waiting. New AI photos appear here as soon as Google has made them."
                : "Moderation is off: AI photos go straight to guests.";
            list.Children.Clear();

            foreach (var j in held)
            {
                // Where it would go.
                string goes = string.Join(", ", j.Messages.Select(m => m.Channel).Distinct().Append(j.AiPrint ? "print" : "").Where(x => x != ""));

                var photo = new Border { Width = 300, Height = 300, Background = Ui.Res("Bg"), CornerRadius = new(8), ClipToBounds = true,
                    Child = new Image { Source = Platform.LoadBitmap(j.Image), Stretch = Stretch.Uniform } };
                // Opens the image in the system's default viewer, only if the file still exists.
                photo.MouseLeftButtonUp += (_, _) => { if (File.Exists(j.Image)) Process.Start(new ProcessStartInfo(Path.GetFullPath(j.Image)) { UseShellExecute = true }); };
                photo.Cursor = System.Windows.Input.Cursors.Hand;
                photo.ToolTip = "Open full size";

                // After approving, the list is force-reloaded so the tile disappears.
                var approve = Ui.Btn("Approve", () => { Outbox.Approve(j); Load(true); }, "Accent", "");
                var reject = Ui.Btn("Reject", () => Reject(j), "Danger", "");

                var tile = Ui.Card(null,
                    photo,
                    new TextBlock { Text = $"{j.Created:HH:mm}  ·  {j.AiStyle}", FontSize = 15, Margin = new(0, 10, 0, 2) },
                    Ui.Hint(goes == "" ? "Nothing to send yet" : "Goes by " + goes),
                    Ui.Row(approve, reject));
                tile.Width = 340;
                tile.Margin = new(0, 0, 16, 16);
                list.Children.Add(tile);
            }
        }

        public void ApproveAll()
        {
            // Approves every job held now, including any that arrived since the list was last
            // drawn.
            foreach (var j in Outbox.All().Where(j => j.Status == OutboxStatus.Held)) Outbox.Approve(j);
            Load(true);
        }

        public void Tick()
        {
            // Rebuilds only while the list is visible and something changed, which the key check
            // in Load decides.
            if (list.IsVisible) Load(false);
        }

        void Reject(OutboxJob job)
        {
            // No is the default button, and any answer but Yes cancels.
            if (MessageBox.Show(outer, $"Reject this {job.AiStyle} photo?\n\n" +
                "It won't be sent or printed, and the AI picture and the guest's contact details are deleted. The guest isn't told.",
                "Reject AI photo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            Outbox.Reject(job);
            Load(true);
        }
    }

    #endregion
    #region Webhooks and local API

    sealed class WebhooksSection
    {
        /// <summary>
        /// Section for the webhook test and secret, and for the local API token and status.
        /// </summary>
        public OperatorWindow outer = null!;
        public TextBlock hookStatus = null!, apiStatus = null!;
        public Button test = null!;
        public PasswordBox secret = null!, token = null!;

        /// <summary>
        /// async void so it can serve as a click handler. The button stays disabled while the send
        /// runs, which prevents overlapping tests.
        /// </summary>
        public async void TestIt()
        {
            if (outer.settings.WebhookUrl.Trim() == "")
            {
                hookStatus.Text = "Enter the webhook address first.";
                return;
            }

            test.IsEnabled = false;
            hookStatus.Text = "Sending…";

            var settings = outer.settings;
            // Settings is captured into a local before the worker runs. Test returns null on
            // success, or text describing the failure.
            var result = await Task.Run(() => Webhooks.Test(settings));
            test.IsEnabled = true;
            hookStatus.Text = result is null
                ? "Delivered ✓ (your receiver answered with success)."
                : "Not delivered: " + result;
        }

        public void NewSecret()
        {
            // The PasswordBox is set by hand too, so the new secret is visible to copy. The
            // setting changes only in memory until Save.
            outer.settings.WebhookSecret = LocalApi.NewToken();
            secret.Password = outer.settings.WebhookSecret;
            outer.Toast("New secret made: copy it into your receiver, then Save");
        }

        public void Status()
        {
            // Reports the API's current state. Edits to its settings take effect only after a
            // restart.
            apiStatus.Text = "Now: " + LocalApi.Status + ". Changes apply the next time FennoRa starts.";
        }

        public void StatusIfShown() { if (apiStatus.IsVisible) Status(); }

        public void NewToken()
        {
            outer.settings.ApiToken = LocalApi.NewToken();
            token.Password = outer.settings.ApiToken;
        }

        public void CopyToken()
        {
            // Does nothing when no token exists, so the clipboard isn't overwritten with an empty
            // string.
            if (outer.settings.ApiToken != "")
            {
                Clipboard.SetText(outer.settings.ApiToken);
                outer.Toast("Token copied");
            }
        }
    }

    #endregion
    #region Form questions

    sealed partial class GuestFormSection
    {
        public StackPanel rows = null!;
        /// <summary>
        /// Edits Settings.FormFields, the questions asked on the booth's guest form.
        /// </summary>
        public OperatorWindow outer = null!;
        public TextBlock exportStatus = null!;

        /// <summary>
        /// Rebuilds one row per question. The controls bind directly to each FormField, so edits
        /// change the setting objects immediately.
        /// </summary>
        public void Load()
        {
            rows.Children.Clear();

            // Iterates a snapshot of the list, so the row builders don't enumerate the live
            // collection that Remove edits.
            foreach (var f in outer.settings.FormFields.ToList())
            {

                var kind = new ComboBox { Width = 130, ItemsSource = FormField.Kinds, Margin = new Thickness(8, 0, 8, 0) };
                Ui.Bind(kind, ComboBox.SelectedItemProperty, f, nameof(FormField.Kind));

                var label = Ui.Text(f, nameof(FormField.Label), 360);
                var required = new CheckBox { Content = "Required", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                Ui.Bind(required, ToggleButton.IsCheckedProperty, f, nameof(FormField.Required));

                // Removing drops the field from settings and rebuilds every row, so the remaining
                // rows stay in list order.
                var remove = Ui.Btn("Remove", () => { outer.settings.FormFields.Remove(f); Load(); }, "Ghost");
                var row = Ui.Row(label, kind, required, remove);
                row.Margin = new Thickness(0, 0, 0, 8);
                rows.Children.Add(row);
            }
        }

        public void Add()
        {
            // The cap is MaxFormFields. At the limit, nothing is added and a toast explains why.
            if (outer.settings.FormFields.Count >= Settings.MaxFormFields)
            {
                outer.Toast($"Up to {Settings.MaxFormFields} questions fit on the booth's screen");
                return;
            }
            // New questions start labelled "New question", with FormField's default kind and
            // required flag.
            outer.settings.FormFields.Add(new FormField { Label = "New question" });
            Load();
        }
    }

    #endregion
}
