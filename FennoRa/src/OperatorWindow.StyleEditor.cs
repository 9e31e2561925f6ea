/*
 * Builds and runs the operator's AI FX page: one editing card per style, the tile grid's mouse and
 * keyboard handlers, the readiness checklist and the hint on how renders are paid for. StyleCard
 * creates a StyleEditor and wires it to the card's controls, and the editor's handlers write
 * straight into the style's fields. AiStylesSection keeps state that tiles and editors share: the
 * selected style, the justOff set, the chosen test photo and the last checklist state. Most
 * changes end by calling FillFilter, ShowTiles and ShowEditor, which redraw the page from
 * window.settings.AiStyles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Border = System.Windows.Controls.Border;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>The AI FX page: style cards, the guest checklist and how renders are paid for.</summary>
    private sealed partial class AiStylesSection
    {
        /// <summary>
        /// Builds the full card for one style: tile and offer switch on the left, the style's
        /// fields on the right, then a test render area and a test send row below.
        /// </summary>
        internal Border StyleCard(AiStyle st)
        {
            // One editor per card keeps the controls it builds here, so its handlers can later
            // read them and update them.
            var editor = new StyleEditor { owner = this, st = st };
            // The switch is given the style object and the property name "On"; OnOfferClick also
            // runs on each click to update justOff and redraw the tiles.
            CheckBox offer = Ui.Switch("Offer this style to guests", editor.st, "On");
            offer.Click += editor.OnOfferClick;
            var tile = new Image
            {
                Source = Thumb(editor.st.Tile),
                Width = 200,
                Height = 200,
                Stretch = Stretch.UniformToFill,
                Clip = new RectangleGeometry(new Rect(0, 0, 200, 200), 10, 10)
            };
            var changeTile = Ui.Btn("Change tile", editor.ChangeTile, "Ghost", null);
            changeTile.Margin = new Thickness(0, 10, 0, 0);

            // Index 1 stands for Styled and index 0 for Real, the same mapping OnLookChanged
            // writes back into st.Styled.
            editor.look = new ComboBox
            {
                ItemsSource = new[] { "Real (photorealistic)", "Styled (illustrated / 3D)" },
                SelectedIndex = editor.st.Styled ? 1 : 0,
                Width = 260,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Handlers are attached only after the initial selection is set, so filling the boxes
            // from the style does not run them and write the values back.
            editor.look.SelectionChanged += editor.OnLookChanged;
            editor.ratio = new ComboBox
            {
                ItemsSource = AiRender.Ratios,
                SelectedItem = editor.st.AspectRatio,
                Width = 120,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            editor.ratio.SelectionChanged += editor.OnRatioChanged;

            // refs and overlayName must exist before ShowReferences and ShowOverlay run, because
            // both fill these controls.
            editor.refs = new WrapPanel();
            editor.ShowReferences();
            editor.overlayName = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            editor.ShowOverlay();
            var overlay = Ui.Row(new UIElement[]
            {
                editor.overlayName,
                Ui.Btn("Choose PNG", editor.ChooseOverlay, "Ghost", null),
                Ui.Btn("Clear", editor.ClearOverlay, "Ghost", null)
            });
            var remove = Ui.Btn("Remove style", editor.RemoveStyle, "Danger", "\uE74D");

            // photo belongs to the section, not the card, so a photo chosen on one card already
            // shows on any card built later; an empty string means none is chosen.
            editor.photoName = new TextBlock
            {
                Text = photo == "" ? "No photo chosen" : Path.GetFileName(photo),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            editor.before = TestImage();
            editor.after = TestImage();
            if (photo != "")
                editor.before.Source = Platform.LoadBitmap(photo);
            // The payment wording is fixed when the card is built from AiUseCredits; changing the
            // payment option later does not update this text.
            editor.status = Ui.Hint(window.settings.AiUseCredits
                ? "Uses FennoRa credits: each render costs AI credits."
                : "Uses the Google details above, saved or not. Each render is charged by Google.");
            editor.again = Ui.Btn("Render a new one", editor.RenderAgain, "Ghost", null);
            editor.render = Ui.Btn("Render", editor.Render, "Accent", "\uE768");
            var choosePhoto = Ui.Btn("Choose photo", editor.ChoosePhoto, "Ghost", null);

            // The Text channel is only offered once the online gallery is ready; the first
            // remaining channel starts selected.
            editor.channel = new ComboBox
            {
                ItemsSource = Contact.Channels.Where(c => c != "Text" || window.settings.GalleryReady).ToList(),
                SelectedIndex = 0,
                Width = 130
            };
            editor.to = new TextBox { Width = 260, Margin = new Thickness(10, 0, 10, 0) };
            editor.queued = Ui.Hint("");
            var send = Ui.Btn("Send through the outbox", editor.SendTest, null, "\uE724");

            // Each tuple holds a label, a control and a hint; a null hint shows no hint under that
            // field.
            var fields = Ui.Fields(new (string, UIElement, string)[]
            {
                ("Name", Ui.Text(editor.st, "Name", 420), "The tile is what guests see; the name is for you."),
                ("Prompt (hidden)", Ui.TextArea(editor.st, "Prompt"), "Guests never see this. The booth adds the rules that keep faces recognisable."),
                ("Look", editor.look, "Real keeps it photographic (good for groups); Styled is illustrated or 3D (best for one or two people)."),
                ("Pose", Ui.Switch("Keep the guests' pose and framing", editor.st, "KeepPose"), null),
                ("Face swap", Ui.Switch("Put the guests' faces into the first reference image (the scene)", editor.st, "FaceSwap"),
                    "The scene keeps its bodies, clothes, pose and look; only the faces change. The prompt becomes optional extra instructions."),
                ("Aspect ratio", editor.ratio,
                    "For test renders here. Guests' AI photos are always made in the shape of the photo slot on Print Layout › AI-FX singleshot (now "
                    + AiRender.SlotRatio(window.settings.Templates[Settings.AiTemplate]) + ")."),
                ("Reference images", editor.refs, "Up to 4: a logo, outfit, scene or art style for the AI to copy."),
                ("Branding overlay", overlay, "Optional transparent PNG laid over the finished image.")
            });

            var side = new StackPanel { Width = 220, Margin = new Thickness(0, 6, 20, 0) };
            side.Children.Add(tile);
            side.Children.Add(changeTile);
            side.Children.Add(offer);
            side.Children.Add(remove);
            var top = new DockPanel();
            DockPanel.SetDock(side, Dock.Left);
            top.Children.Add(side);
            top.Children.Add(fields);

            // With Category "Face Swap" and Name "Poster" the card title is "Face Swap · Poster";
            // with no category it is just "Poster".
            string title = editor.st.Category == "" ? editor.st.Name : editor.st.Category + " · " + editor.st.Name;
            return Ui.Card(title, new UIElement[]
            {
                top,
                Ui.Section("Test this style"),
                Ui.Fields(new (string, UIElement, string)[]
                {
                    ("Photo", Ui.Row(new UIElement[] { editor.photoName, choosePhoto, editor.render, editor.again }), null)
                }),
                editor.status,
                Ui.Row(new UIElement[]
                {
                    new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 12, 0), Child = editor.before },
                    new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(8), Child = editor.after }
                }),
                Ui.Section("Send the AI version"),
                Ui.Row(new UIElement[] { editor.channel, editor.to, send }),
                editor.queued
            });
        }

        /// <summary>One of the two test pictures, before and after, side by side in the style card.</summary>
        internal static Image TestImage() => new Image { Width = 300, Height = 300, Stretch = Stretch.Uniform };

        /// <summary>
        /// Empties justOff before the grid is redrawn, so no style stays in that set once the model
        /// changes.
        /// </summary>
        internal void OnModelChanged(object sender, SelectionChangedEventArgs e)
        {
            justOff.Clear();
            ShowTiles();
        }

        /// <summary>
        /// Rewrites payHint for the current payment mode. In credits mode it joins a key warning,
        /// the cost per photo, the last known balance and a closing note into one string.
        /// </summary>
        internal void UpdatePayHint()
        {
            int perPhoto = Credits.PerPhoto(window.settings);
            // Credits.Last may return null, and in that case the balance sentence is left out.
            Credits.Balance balance = Credits.Last();
            if (!window.settings.AiUseCredits)
            {
                payHint.Text = "Google bills your own account for each render.";
            }
            else
            {
                // A booth key that is blank or only whitespace adds a sentence at the front
                // telling the operator where to enter it.
                string needKey = window.settings.BoothKey.Trim() == "" ? "Add this booth's key on Advanced › Licence › FennoRa account first. " : "";
                // With perPhoto 2 and a balance of 30 AI credits the text says "2 credits" and
                // "about 15 photos"; with perPhoto 1 it says "1 credit".
                payHint.Text = string.Concat(
                    needKey,
                    $"Each AI photo costs {perPhoto} credit{(perPhoto == 1 ? "" : "s")} with this model at {window.settings.AiImageSize} (1 per photo at 1K or 2K, 2 at 4K; Nano Banana Pro costs 3 times as much).",
                    balance != null ? $" Balance: {balance.Ai} AI credits, about {balance.Ai / perPhoto} photos (checked {balance.At:HH:mm})." : "",
                    " No Google account needed.");
            }
        }

        /// <summary>
        /// Index 0 means pay with credits, and any other index means the operator's Google account;
        /// the hint is refreshed straight away.
        /// </summary>
        internal void OnPayWithChanged(object sender, SelectionChangedEventArgs e)
        {
            window.settings.AiUseCredits = payWith.SelectedIndex == 0;
            UpdatePayHint();
        }

        /// <summary>
        /// Runs on each keystroke in the key box, so the missing-key sentence appears or disappears
        /// as the operator types.
        /// </summary>
        internal void OnKeyChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePayHint();
        }

        /// <summary>
        /// Rebuilds the checklist only when one of its inputs has changed, so repeated calls with
        /// the same settings leave the panel as it is.
        /// </summary>
        internal void UpdateReady()
        {
            bool key = window.settings.AiReady;
            bool button = window.settings.Region("selection/AI FX").On;
            bool whatsApp = window.WhatsAppReady();
            bool email = window.settings.EmailReady;
            bool text = window.settings.SmsReady && window.settings.GalleryReady;
            int offered = window.settings.AiStyles.Count(s => s.On);
            // The seven values are joined into one string, for example
            // "True2FalseTrueFalseTrueTrue", and compared with the string kept in shown from the
            // last rebuild.
            string state = $"{key}{offered}{whatsApp}{email}{text}{button}{window.settings.AiUseCredits}";
            if (state == shown)
                return;
            shown = state;

            // Guests see the button only when all four hold: a working key, at least one offered
            // style, at least one way to send, and the selection screen button switched on.
            bool allSet = key && offered > 0 && (whatsApp || email || text) && button;
            ready.Children.Clear();
            ready.Children.Add(new TextBlock
            {
                Text = allSet ? "Guests see the AI FX button on the selection screen." : "Guests don't see the AI FX button yet. Still needed:",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = allSet ? Ui.Accent : Ui.Res("Warn")
            });
            // In credits mode the key line offers a link to the licence page; in Google mode it
            // has no fix button, because the key field is on this page.
            if (window.settings.AiUseCredits)
                Need(key, "FennoRa credits (a booth key on Advanced › Licence)", ("Open Licence", OpenLicence));
            else
                Need(key, "Google API key (below)");
            // The label changes with the count: "Styles offered to guests (3)" when some are
            // offered, and the instruction to tick a tile when none are.
            Need(offered > 0, offered > 0 ? $"Styles offered to guests ({offered})" : "At least one style offered to guests (tick a tile's circle)");
            Need(whatsApp || email || text, "A way to send the AI photo: WhatsApp, Email, or Text (texts also need the online gallery)",
                ("Set up WhatsApp", OpenWhatsApp), ("Set up Email", OpenEmail), ("Set up Text", OpenText));
            Need(button, "The AI FX button switched on (Screen Layout › Selection Screen)", ("Open Selection Screen", OpenSelection));
        }

        /// <summary>
        /// Adds one checklist row: a tick or cross, the description, and the fix buttons, which
        /// appear only while the item is still missing. With no fixes passed, an unmet row shows no
        /// buttons.
        /// </summary>
        internal void Need(bool ok, string what, params (string Label, Action Fix)[] fixes)
        {
            var line = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
            line.Children.Add(new TextBlock
            {
                Text = ok ? "✓" : "✗",
                Width = 22,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = ok ? Ui.Accent : Ui.Res("Warn")
            });
            line.Children.Add(new TextBlock
            {
                Text = what,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = ok ? Ui.Res("TextMuted") : Ui.Res("Text")
            });
            if (!ok)
            {
                foreach (var (label, fix) in fixes)
                {
                    var button = Ui.Btn(label, fix, "Ghost", null);
                    button.Padding = new Thickness(10, 3, 10, 3);
                    button.Margin = new Thickness(0, 2, 8, 2);
                    line.Children.Add(button);
                }
            }
            ready.Children.Add(line);
        }

        internal void OpenLicence() => window.Navigate("Advanced", "Licence");

        internal void OpenWhatsApp() => window.Navigate("Sharing", "WhatsApp");

        internal void OpenEmail() => window.Navigate("Sharing", "Email");

        internal void OpenText() => window.Navigate("Sharing", "Text messages");

        internal void OpenSelection() => window.Navigate("Screen Layout", "Selection Screen");

        /// <summary>
        /// Skips the rebuild while the checklist card is hidden; shown keeps the last state, so the
        /// next visible call rebuilds only if something changed.
        /// </summary>
        internal void RefreshReady()
        {
            if (readyCard.IsVisible)
                UpdateReady();
        }

        /// <summary>
        /// Adds a face swap style from one picked image. The same kept copy is both its tile and
        /// its only reference, which the face swap hint calls the scene.
        /// </summary>
        internal void AddFaceSwap()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Face swap scene: a picture with one or more people (a film poster, a painting, a superhero…)",
                Filter = "Images|*.jpg;*.jpeg;*.png"
            };
            // Cancelling the dialog adds nothing.
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            string kept = TemplateEditor.Keep(dialog.FileName, "AI Tiles");
            // The name comes from the kept file's name with underscores and hyphens turned into
            // spaces, so "film_poster-1.jpg" gives "film poster 1".
            var style = new AiStyle
            {
                Name = Path.GetFileNameWithoutExtension(kept).Replace('_', ' ').Replace('-', ' '),
                Category = "Face Swap",
                On = true,
                FaceSwap = true,
                KeepPose = false,
                Tile = kept,
                References = { kept }
            };
            window.settings.AiStyles.Add(style);
            // The new style is selected before the redraws, so the grid marks it and the editor
            // opens on it.
            selected = style;
            FillFilter();
            ShowTiles();
            ShowEditor();
            window.Toast("Face swap added: test it below with a photo of people");
        }

        /// <summary>
        /// Adds a blank style that is offered to guests at once, then selects it and redraws the
        /// filter, grid and editor, in that order.
        /// </summary>
        internal void AddStyle()
        {
            var style = new AiStyle { Name = "New style", On = true };
            window.settings.AiStyles.Add(style);
            selected = style;
            FillFilter();
            ShowTiles();
            ShowEditor();
        }
    }

    /// <summary>One tile in the style grid.</summary>
    private sealed class StyleTile
    {
        /// <summary>
        /// st is the style this tile shows, border is the tile's frame, and owner is the section
        /// whose shared state the handlers change.
        /// </summary>
        public AiStyle st;
        public Border border;
        public AiStylesSection owner;

        internal void OnToggleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling on to handlers higher in the
            // element tree.
            e.Handled = true;
            owner.Toggle(st);
        }

        internal void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A focused tile that is not selected gets the strong line colour; the selected tile
            // keeps its accent border.
            if (st != owner.selected)
                border.BorderBrush = Ui.Res("LineStrong");
        }

        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Sets the border back to accent for the selected tile and transparent for any other.
            border.BorderBrush = st == owner.selected ? Ui.Accent : Brushes.Transparent;
        }

        /// <summary>
        /// Space toggles whether the style is offered; Enter selects it the same way a click does.
        /// </summary>
        internal void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                owner.Toggle(st);
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                owner.selected = st;
                // Stores this style in focusAfter before the grid is redrawn.
                owner.focusAfter = st;
                owner.ShowTiles();
                owner.ShowEditor();
            }
        }

        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            owner.selected = st;
            owner.focusAfter = st;
            owner.ShowTiles();
            owner.ShowEditor();
        }
    }

    /// <summary>The editing card of one style, with its test render and test send.</summary>
    private sealed class StyleEditor
    {
        public AiStyle st;
        public ComboBox look;
        public ComboBox ratio;
        public WrapPanel refs;
        public TextBlock overlayName;
        public TextBlock status;
        public Image after;
        public Button render;
        public Button again;
        public TextBlock photoName;
        public Image before;
        public ComboBox channel;
        public TextBlock queued;
        public TextBox to;
        public AiStylesSection owner;

        /// <summary>
        /// When st.On is true the style is removed from justOff, and otherwise it is added, before
        /// the grid is redrawn.
        /// </summary>
        internal void OnOfferClick(object sender, RoutedEventArgs e)
        {
            if (st.On)
                owner.justOff.Remove(st);
            else
                owner.justOff.Add(st);
            owner.ShowTiles();
        }

        /// <summary>
        /// Keeps a copy of the picked image in "AI Tiles" and redraws both the grid and the editor,
        /// because the tile appears in both.
        /// </summary>
        internal void ChangeTile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Style tile",
                Filter = "Images|*.jpg;*.jpeg;*.png",
                InitialDirectory = AiCatalog.TileDir
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            st.Tile = TemplateEditor.Keep(dialog.FileName, "AI Tiles");
            owner.ShowTiles();
            owner.ShowEditor();
        }

        internal void OnLookChanged(object sender, SelectionChangedEventArgs e)
        {
            st.Styled = look.SelectedIndex == 1;
        }

        internal void OnRatioChanged(object sender, SelectionChangedEventArgs e)
        {
            st.AspectRatio = (string)ratio.SelectedItem;
        }

        /// <summary>
        /// Rebuilds the reference strip from st.References: one thumbnail with a Remove button per
        /// image, then an Add button while there is room.
        /// </summary>
        internal void ShowReferences()
        {
            refs.Children.Clear();
            // The loop walks a copy of the list, so the original list can change without breaking
            // it.
            foreach (string path in st.References.ToList())
            {
                var item = new ReferenceItem { editor = this, path = path };
                var remove = Ui.Btn("Remove", item.Remove, "Ghost", null);
                remove.Margin = new Thickness(0, 4, 0, 0);
                var cell = new StackPanel { Margin = new Thickness(0, 0, 10, 6), ToolTip = item.path };
                cell.Children.Add(new Border
                {
                    Width = 96,
                    Height = 72,
                    Background = Brushes.Black,
                    CornerRadius = new CornerRadius(6),
                    Child = new Image { Source = owner.Thumb(item.path), Stretch = Stretch.Uniform }
                });
                cell.Children.Add(remove);
                refs.Children.Add(cell);
            }
            // Once the list reaches AiStyle.MaxReferences the Add button is left out.
            if (st.References.Count < AiStyle.MaxReferences)
                refs.Children.Add(Ui.Btn("Add image", AddReferences, "Ghost", "\uE710"));
        }

        internal void AddReferences()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Reference images",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp",
                Multiselect = true
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            // Take caps the number added to the space left: with a maximum of 4, 3 images already
            // set and 5 picked, only the first picked file is kept.
            foreach (string file in dialog.FileNames.Take(AiStyle.MaxReferences - st.References.Count))
                st.References.Add(TemplateEditor.Keep(file, "AI"));
            ShowReferences();
        }

        internal void ShowOverlay()
        {
            // An empty Overlay shows "None"; otherwise only the file name is shown, not the full
            // path.
            overlayName.Text = st.Overlay == "" ? "None" : Path.GetFileName(st.Overlay);
        }

        internal void ChooseOverlay()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Branding overlay",
                Filter = "PNG with transparency|*.png"
            };
            // Cancelling leaves the current overlay as it is.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                st.Overlay = TemplateEditor.Keep(dialog.FileName, "AI");
                ShowOverlay();
            }
        }

        internal void ClearOverlay()
        {
            st.Overlay = "";
            ShowOverlay();
        }

        /// <summary>
        /// Nothing changes unless the operator answers Yes. After removal the selection is cleared,
        /// so the editor is redrawn with no style selected.
        /// </summary>
        internal void RemoveStyle()
        {
            if (MessageBox.Show("Remove the style \"" + st.Name + "\"?", "AI FX", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            owner.window.settings.AiStyles.Remove(st);
            owner.selected = null;
            owner.FillFilter();
            owner.ShowTiles();
            owner.ShowEditor();
        }

        /// <summary>
        /// Runs a test render of the shared photo with this style. An earlier result cached for the
        /// same settings, style and photo is shown unless fresh is true. Otherwise it renders to a
        /// temp file and, on success, stores the result in the cache and shows it.
        /// </summary>
        internal async Task RenderAsync(bool fresh)
        {
            if (owner.photo == "")
            {
                status.Text = "Choose a photo first.";
                return;
            }
            string cached = AiTestCache.PathFor(owner.window.settings, st, owner.photo);
            // A cache hit returns early with no render, so the status explains that nothing was
            // charged.
            if (!fresh && File.Exists(cached))
            {
                after.Source = Platform.LoadBitmap(cached);
                status.Text = "Shown from an earlier identical test: nothing charged. Change the prompt or photo, or press Render a new one, for a fresh render.";
                return;
            }
            // Both render buttons are disabled while a render runs and enabled again after it
            // finishes, whether it worked or failed.
            render.IsEnabled = again.IsEnabled = false;
            after.Source = null;
            status.Text = "Rendering \"" + st.Name + "\"… usually 10–30 seconds.";
            // The millisecond timestamp gives each test render its own temp file name.
            string outPath = Path.Combine(Path.GetTempPath(), $"fennora_ai_test_{DateTime.Now:HHmmssfff}.jpg");
            var timer = Stopwatch.StartNew();
            // AiRender.Run goes through AiRender.Sta and is awaited; a null result means success,
            // and anything else is the error message that is shown.
            string error = await AiRender.Sta(() => AiRender.Run(owner.window.settings, st, owner.photo, outPath, null, null));
            status.Text = error != null ? "Not rendered: " + error : $"Done in {timer.Elapsed.TotalSeconds:0} s.";
            if (error == null)
            {
                AiTestCache.Keep(outPath, cached);
                after.Source = Platform.LoadBitmap(outPath);
            }
            render.IsEnabled = again.IsEnabled = true;
        }

        /// <summary>
        /// Called from a button as async void; fresh is true, so the cache is skipped and a new
        /// render is always made.
        /// </summary>
        internal async void RenderAgain()
        {
            await RenderAsync(true);
        }

        /// <summary>
        /// A normal render, which reuses a cached identical test when there is one.
        /// </summary>
        internal async void Render()
        {
            await RenderAsync(false);
        }

        /// <summary>
        /// Sets the section-wide test photo and updates this card's before picture and file name.
        /// The dialog opens in the output folder only if that folder exists.
        /// </summary>
        internal void ChoosePhoto()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Test photo",
                Filter = "Photos|*.jpg;*.jpeg;*.png"
            };
            if (Directory.Exists(owner.window.settings.OutputDir))
                dialog.InitialDirectory = Path.GetFullPath(owner.window.settings.OutputDir);
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            owner.photo = dialog.FileName;
            photoName.Text = Path.GetFileName(owner.photo);
            before.Source = Platform.LoadBitmap(owner.photo);
        }

        /// <summary>
        /// Queues the chosen photo in the outbox as an AI job for this style to the given contact;
        /// the outbox renders it and then sends it.
        /// </summary>
        internal void SendTest()
        {
            // If no channel is selected, WhatsApp is used.
            string channelName = channel.SelectedItem as string ?? "WhatsApp";
            if (owner.photo == "")
            {
                queued.Text = "Choose a photo first.";
                return;
            }
            // Contact.Check returns null when the input is valid and passes the resolved address
            // out; otherwise it returns the problem, and sometimes a suggested correction.
            string problem = Contact.Check(channelName, to.Text, owner.window.settings.WhatsAppCountryCode, out string address, out string suggestion);
            if (problem != null)
            {
                queued.Text = problem + (suggestion != null ? " Did you mean " + suggestion + "?" : "");
                return;
            }
            // The folder name has only second precision, so a second send in the same second uses
            // the same folder, and the copy is allowed to overwrite the earlier one.
            string id = "aitest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string folder = Path.Combine(owner.window.settings.OutputDir, id);
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, "photo" + Path.GetExtension(owner.photo));
            File.Copy(owner.photo, copy, true);
            var post = new GalleryPost(folder, id, copy, "", "");
            Outbox.Ai(post, st.Name, false);
            // Only the Text channel gets a message body: the SMS template with {event} replaced by
            // the event name; the other channels get an empty string.
            Outbox.Send(post, channelName, address,
                channelName == "Text" ? owner.window.settings.SmsMessage.Replace("{event}", owner.window.settings.EventName) : "", 0);
            queued.Text = "Queued for " + Contact.Display(channelName, address) + ". It renders, then sends; follow it on Sharing › Outbox.";
        }
    }

    /// <summary>One reference image of a style, with its Remove button.</summary>
    private sealed class ReferenceItem
    {
        /// <summary>
        /// path is the kept file path, exactly as it is stored in the style's References list.
        /// </summary>
        public string path;
        public StyleEditor editor;

        /// <summary>
        /// Removes the first entry equal to this path and redraws the strip, which brings back the
        /// Add button if there is now room.
        /// </summary>
        internal void Remove()
        {
            editor.st.References.Remove(path);
            editor.ShowReferences();
        }
    }
}
