/*
 * Backs several operator option pages with small section classes: guest form export, green screen
 * backgrounds and a keyed camera preview, stickers and the decorate workflow step, media folder
 * imports, the licence and credits, and the log viewer. Each section gets its controls and owning
 * window through public fields set by the code that builds its page, and its methods answer clicks
 * by changing owner.settings, files on disk, or the window's cache. After changing workflows or
 * media, the props and media sections drop cache entries whose keys start with "Workflow/".
 * LicencePage and LogPage build their pages in this file and hook their sections up.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
  /// Guest form tab: export of the answers and removal of a field.
  sealed partial class GuestFormSection
  {
    /// <summary>
    /// FormsCsv returns the CSV text and reports through its out parameter how many answers it
    /// holds. A count of 0 stops here with a message, so no save dialog opens for an empty export.
    /// </summary>
    internal void ExportAnswers()
    {
      string csv = GuestData.FormsCsv(outer.settings, out int count);
      if (count == 0)
      {
        exportStatus.Text = "No guest has filled in the form yet (or their sessions have been deleted).";
        return;
      }
      var dlg = new SaveFileDialog { Title = "Save guest form answers", Filter = "CSV|*.csv",
        FileName = $"{(outer.settings.EventName.Trim() == "" ? "Guest form" : outer.settings.EventName.Trim())} answers {DateTime.Now:yyyy-MM-dd}.csv" };
      if (dlg.ShowDialog() != true) return;
      // UTF8Encoding(true) writes a byte order mark first, so programs that look for one read the
      // accented characters in the answers as UTF-8.
      File.WriteAllText(dlg.FileName, csv, new UTF8Encoding(true));
      // Singular or plural wording, for example "1 answer saved…" or "3 answers saved…".
      exportStatus.Text = $"{count} answer{(count == 1 ? "" : "s")} saved to {dlg.FileName}.";
    }

    /// <summary>
    /// The field leaves settings.FormFields before Load runs, so Load works from the list without
    /// it.
    /// </summary>
    internal void RemoveField(FormField field)
    {
      outer.settings.FormFields.Remove(field);
      Load();
    }
  }

  /// Green screen backgrounds, and a keyed preview from one camera frame that follows the tolerance and softness sliders.
  sealed class GreenScreenSection
  {
    public OperatorWindow owner;
    public TextBlock list;
    public GreenScreen gs;
    /// <summary>
    /// The camera frame kept by TestWithCamera. It stays null until a test gets a frame, and Rekey
    /// does nothing while it is null.
    /// </summary>
    public Frame? shot;
    /// <summary>
    /// Key of the settings behind the current preview image. Rekey compares against it to skip work
    /// when nothing changed.
    /// </summary>
    public string shown;
    public Image preview;
    /// <summary>
    /// Started once TestWithCamera has a frame, and stopped by StopRekey.
    /// </summary>
    public DispatcherTimer rekey;
    public TextBlock status;
    public Button test;

    internal Settings CurrentSettings() => owner.settings;

    /// <summary>
    /// The wording depends on the count: 0 files says green screen won't be offered, 1 is used
    /// straight away, 2 to 8 let guests choose, and 9 or more add that guests see only the first 8.
    /// For example, 10 files list all ten names, then "Guests see the first 8."
    /// </summary>
    internal void ShowBackgrounds()
    {
      List<string> files = Media.Files("Green screen");
      list.Text = files.Count != 0
        ? $"{files.Count} background{(files.Count == 1 ? "" : "s")}: " + string.Join(", ", files.Select(f => Path.GetFileNameWithoutExtension(f))) +
          (files.Count == 1 ? ". With one, it's used straight away; with more, guests choose." : files.Count > 8 ? ". Guests see the first 8." : ". Guests choose one before their session.")
        : "No backgrounds yet. Add some, or the booth won't offer green screen.";
    }

    internal void AddBackgrounds()
    {
      var dlg = new OpenFileDialog { Title = "Green screen backgrounds", Filter = "Images|*.jpg;*.jpeg;*.png", Multiselect = true };
      if (dlg.ShowDialog() != true) return;
      // TemplateEditor.Keep stores each chosen file under "Green screen", and the list is rebuilt
      // afterwards so it shows the new names.
      foreach (string f in dlg.FileNames) TemplateEditor.Keep(f, "Green screen");
      ShowBackgrounds();
    }

    /// <summary>
    /// Only the first background is used for the preview. The key joins colour, tolerance, softness
    /// and that background, for example "…|30|5|…". Moving tolerance to 35 changes the key, so the
    /// next call keys the shot again, while an unchanged key costs one string comparison.
    /// </summary>
    internal void Rekey(object? sender, EventArgs e)
    {
      string? background = gs.Backgrounds.FirstOrDefault();
      string key = $"{owner.settings.GreenScreenColour}|{owner.settings.GreenScreenTolerance}|{owner.settings.GreenScreenSoftness}|{background}";
      if (shot == null || background == null || key == shown) return;
      shown = key;
      preview.Source = Platform.ToBitmap(gs.Key(shot, background));
    }

    /// <summary>
    /// The RoutedEventArgs parameter lets this be attached straight to a routed event.
    /// </summary>
    internal void StopRekey(object sender, RoutedEventArgs e) => rekey.Stop();

    internal void TestWithCamera()
    {
      if (gs.Backgrounds.Count == 0)
      {
        status.Text = "Add a background first.";
        return;
      }
      // The camera is opened just for this test and closed by the poll below, whatever its
      // outcome.
      var cam = new WinRtCamera();
      cam.Open();
      test.IsEnabled = false;
      status.Text = "Opening the camera…";
      DateTime started = DateTime.Now;
      // Frames are polled on the UI thread every 150 ms instead of being waited for.
      var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
      poll.Tick += (_, _) =>
      {
        Frame? frame = cam.GrabFrame();
        // Waiting goes on only while there is no frame, under 8 seconds have passed, and the
        // camera is still open. A frame, the timeout, or a closed camera each end the poll, so at
        // most about 53 ticks run.
        if (frame == null && (DateTime.Now - started).TotalSeconds < 8 && cam.IsOpen) return;
        poll.Stop();
        cam.Close();
        test.IsEnabled = true;
        if (frame == null)
        {
          status.Text = "No frame from the camera — is the booth using it, or is it blocked in Windows camera privacy settings?";
          return;
        }
        // The key always contains "|" and so can never be "", which makes the next Rekey render
        // the new shot even if the sliders haven't moved since an earlier test.
        shown = "";
        shot = frame;
        rekey.Start();
        status.Text = "Keyed onto \"" + Path.GetFileNameWithoutExtension(gs.Backgrounds[0]) + "\". Adjust tolerance and softness and watch it change.";
      };
      poll.Start();
    }
  }

  /// Props & stickers, the decorate step in the mode workflows, and the brush colours offered.
  sealed class PropsSection
  {
    public OperatorWindow owner;
    public WrapPanel strip;
    public TextBlock stickerCount;
    public TextBlock stepState;

    internal void ShowStickers()
    {
      // The strip is rebuilt from scratch, so Remove and Add can both just call this again.
      strip.Children.Clear();
      IReadOnlyList<string> stickers = StickerPack.List(Media.Dir("Props"));
      // Only the first 24 stickers get thumbnails, while the count text below reports all of them.
      foreach (string file in stickers.Take(24))
      {
        var image = new BitmapImage();
        try
        {
          image.BeginInit();
          image.UriSource = new Uri(file);
          // Decoding at 96 px wide keeps the thumbnails small in memory, since they are shown at
          // 72 px.
          image.DecodePixelWidth = 96;
          // OnLoad reads the whole file at EndInit, so the image does not keep the file open and
          // the Remove button can delete it.
          image.CacheOption = BitmapCacheOption.OnLoad;
          image.EndInit();
          // A frozen bitmap can no longer be changed.
          image.Freeze();
        }
        catch (Exception) { continue; }
        // Each sticker has its own Remove, which deletes its file from the Props folder.
        var remove = Ui.Btn("Remove", () => { try { File.Delete(file); } catch (IOException) { } ShowStickers(); }, "Ghost");
        strip.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 8, 8), Children = { new Border { Width = 72, Height = 72, CornerRadius = new CornerRadius(8), Background = Ui.Res("Bg"),
          ToolTip = Path.GetFileNameWithoutExtension(file),
          Child = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(6) } }, remove } });
      }
      // Past 9 stickers an extra note explains how the booth's tray fits them. With none, the text
      // suggests adding PNGs or restoring the starter pack.
      stickerCount.Text = stickers.Count != 0
        ? $"{stickers.Count} sticker{(stickers.Count == 1 ? "" : "s")}." + (stickers.Count > 9 ? " The booth's tray shows as many as fit across the screen." : "")
        : "No stickers yet: add PNGs (transparent backgrounds), or restore the starter pack.";
    }

    internal void AddStickers()
    {
      var dlg = new OpenFileDialog { Title = "Props & stickers (transparent PNGs)", Filter = "PNG|*.png", Multiselect = true };
      if (dlg.ShowDialog() != true) return;
      foreach (string f in dlg.FileNames) TemplateEditor.Keep(f, "Props");
      ShowStickers();
    }

    internal void RestoreStarter()
    {
      // EnsureStarter reports how many starter files it put back. 0 means none were missing.
      int added = StickerPack.EnsureStarter(Media.Dir("Props"), false);
      ShowStickers();
      owner.Toast(added != 0 ? $"{added} starter sticker{(added == 1 ? "" : "s")} added back" : "The starter stickers are all there");
    }

    internal void ShowStepState()
    {
      // A workflow counts as having the decorate step when any of its states has the Signature
      // feature.
      int count = owner.settings.ModeWorkflows.Count(w => w.States.Any(s => s.Feature == FeatureType.Signature));
      // 0 workflows, every workflow, or some of them each get their own message.
      stepState.Text = count == 0 ? "Not in any workflow yet: guests won't see the Decorate screen until you add it."
        : count == owner.settings.ModeWorkflows.Length ? "In the Single, Multi and Strip workflows, just before the result screen."
        : $"In {count} of the 3 mode workflows (see the Workflow tab).";
    }

    internal void AddStep()
    {
      // Count calls the predicate on every workflow, so AddDecorateStep runs on each one, and the
      // result is how many returned true. 0 means every workflow already had the step.
      int added = owner.settings.ModeWorkflows.Count(w => w.AddDecorateStep());
      // The keys are copied with ToList before removal, so the cache isn't changed while its keys
      // are being enumerated.
      owner.cache.Keys.Where(k => k.StartsWith("Workflow/")).ToList().ForEach(k => owner.cache.Remove(k));
      ShowStepState();
      owner.Toast(added == 0 ? "It's already in all three" : "Decorate step added: press Save");
    }

    internal void RemoveStep()
    {
      // Same pattern as AddStep: every workflow is asked to drop the step, and the toast only
      // appears if at least one did.
      int removed = owner.settings.ModeWorkflows.Count(w => w.RemoveDecorateStep());
      owner.cache.Keys.Where(k => k.StartsWith("Workflow/")).ToList().ForEach(k => owner.cache.Remove(k));
      ShowStepState();
      if (removed > 0) owner.Toast("Decorate step removed: press Save");
    }

    internal void SetBrush(int index, CheckBox toggle)
    {
      // Each character of the palette switches one brush colour. Missing positions are padded with
      // '1' (on), so "101" becomes "10111111", and checking index 1 gives "11111111". The index
      // must fall inside the padded array.
      char[] palette = owner.settings.BrushPalette.PadRight(8, '1').ToCharArray();
      palette[index] = toggle.IsChecked == true ? '1' : '0';
      owner.settings.BrushPalette = new string(palette);
    }
  }

  /// Media folders: shared status line and clip preview.
  sealed class MediaSection
  {
    public TextBlock status;
    public ClipPreview preview;
    public OperatorWindow owner;

    /// <summary>
    /// Passed as a method group to ForEach in MediaFolderSection.Import.
    /// </summary>
    internal void Forget(string key) => owner.cache.Remove(key);
  }

  /// One media folder's row: file count and import.
  sealed class MediaFolderSection
  {
    public Media.Folder folder;
    public TextBlock countText;
    public string kinds;
    public string dir;
    public MediaSection media;

    internal void ShowCount()
    {
      // For example, "12 file(s) · " followed by the folder's kinds text.
      countText.Text = $"{Media.Files(folder.Name).Count} file(s) · {kinds}";
    }

    internal void Import(object sender, RoutedEventArgs e)
    {
      var dlg = new OpenFileDialog { Title = "Import " + folder.Label, Filter = folder.Filter, Multiselect = true };
      if (dlg.ShowDialog() != true) return;
      // The folder may not exist yet, so it is created before copying.
      Directory.CreateDirectory(dir);
      try
      {
        // A file with the same name is overwritten. An IOException stops the loop, and files
        // already copied stay in place.
        foreach (string f in dlg.FileNames) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        media.status.Text = $"Imported {dlg.FileNames.Length} file(s) into {folder.Label}.";
        // The last chosen file is previewed from its new location.
        media.preview.Show(Path.Combine(dir, Path.GetFileName(dlg.FileNames[^1])), null);
        ShowCount();
        // Workflow cache entries are dropped and layout pages reset, so neither keeps using the
        // media listing from before the import.
        media.owner.cache.Keys.Where(k => k.StartsWith("Workflow/")).ToList().ForEach(media.Forget);
        media.owner.ResetLayoutPages();
      }
      catch (IOException ex)
      {
        media.status.Text = "Could not copy: " + ex.Message;
      }
    }
  }

  /// The licence card: status, details, import, activation, de-licensing and the credit balance.
  sealed class LicenceSection
  {
    public OperatorWindow owner;
    public TextBlock status;
    public StackPanel details;
    public Button activate;
    public Button import;
    public Button delicense;
    public TextBlock action;
    public Button check;
    public TextBlock balance;

    internal void Refresh()
    {
      // The licence is loaded again and stored on the window, so other code reading owner.license
      // also sees the new state.
      owner.license = License.LoadDefault(owner.settings.LicensePath, owner.machineId);
      (string text, Brush colour) = owner.license.Status switch
      {
        LicenseStatus.Valid => ("Licensed", Ui.Res("Accent")),
        LicenseStatus.Missing => ("No licence", Ui.Res("Warn")),
        LicenseStatus.Expired => ("Licence expired", Ui.Res("Warn")),
        LicenseStatus.WrongMachine => ("Licensed to another machine", Ui.Res("Warn")),
        _ => ("Licence problem: " + owner.license.StatusText, Ui.Res("Warn")),
      };
      status.Text = text;
      status.Foreground = colour;
      details.Children.Clear();
      details.Children.Add(Line("Operator", Or(owner.license.OperatorName)));
      details.Children.Add(Line("Edition", Or(owner.license.Edition)));
      details.Children.Add(Line("Issued", Or(owner.license.Issued)));
      // An empty Expires means a perpetual licence. The Updates line only appears when that value
      // is non-empty.
      details.Children.Add(Line("Expires", owner.license.Expires == "" ? "Perpetual" : owner.license.Expires));
      details.Children.Add(Line("Features", Or(owner.license.Features)));
      if (owner.license.Updates != "") details.Children.Add(Line("Updates until", owner.license.Updates));
      activate.Visibility = owner.license.Ok ? Visibility.Collapsed : Visibility.Visible;
      // The cast expects the import button's content to be a StackPanel whose last child is its
      // TextBlock label. Other content would throw InvalidCastException.
      UIElementCollection lines = ((StackPanel)import.Content).Children;
      ((TextBlock)lines[lines.Count - 1]).Text = owner.license.Ok ? "Import new licence file" : "Import licence file";
      delicense.Visibility = owner.license.Ok ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Import(string path)
    {
      // The file is checked against this booth's Machine ID before anything is copied, so a
      // rejected file never replaces the installed one.
      License lic = License.LoadFile(path, owner.machineId);
      if (!lic.Ok)
      {
        action.Text = lic.Status switch
        {
          LicenseStatus.WrongMachine => $"That licence is for another booth (machine {lic.Machine}). This booth's Machine ID is {owner.machineId}: quote it to get a licence for this booth.",
          LicenseStatus.Expired => "That licence expired on " + lic.Expires + ". Import a renewed licence file.",
          LicenseStatus.Missing => "Couldn't read that file.",
          _ => "That isn't a valid FennoRa licence file (it may have been edited). Use the file exactly as it was sent.",
        };
        action.Foreground = Ui.Res("Warn");
        return;
      }
      string target = License.DefaultPath;
      try
      {
        // A byte-for-byte match with the installed file counts as already installed. If either
        // file can't be read, the check is skipped and the import goes on.
        if (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(path)))
        {
          action.Text = "That licence is already installed on this booth.";
          action.Foreground = Ui.Res("TextMuted");
          return;
        }
      }
      catch (IOException) { }
      // Replacing a working licence asks first, showing the edition and expiry of both licences.
      // The prompt is skipped during the operator self-test, or when there is no working licence
      // to lose.
      if (owner.license.Ok && !Program.OperatorSelfTest &&
          MessageBox.Show($"Replace this booth's licence?\n\nNow: {owner.license.Edition}, {(owner.license.Expires == "" ? "perpetual" : "expires " + owner.license.Expires)}\n" +
            $"New: {lic.Edition}, {(lic.Expires == "" ? "perpetual" : "expires " + lic.Expires)}",
            "Import licence", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        return;
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The current file is kept as ".previous", which overwrites any older backup, before the
        // new one is copied over it.
        if (File.Exists(target)) File.Copy(target, target + ".previous", true);
        File.Copy(path, target, true);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        action.Text = "Couldn't copy the licence file. Try running FennoRa as administrator.";
        action.Foreground = Ui.Res("Warn");
        return;
      }
      Program.Log($"licence: imported {Path.GetFileName(path)} ({lic.Edition}, expires {(lic.Expires == "" ? "never" : lic.Expires)})");
      // Refresh reloads the licence from disk, so the card and owner.license reflect the file just
      // written.
      Refresh();
      owner.LicenceChanged();
      action.Text = "Licence imported: " + lic.Edition + (lic.Expires == "" ? ", perpetual." : ", valid until " + lic.Expires + ".");
      action.Foreground = Ui.Res("Accent");
    }

    internal void Activate()
    {
      // UseShellExecute lets the operating system open the URL in the default browser. The Machine
      // ID is escaped for use as a query value.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Portal.Base(owner.settings) + "/activate?fp=" + Uri.EscapeDataString(owner.machineId)) { UseShellExecute = true });
      action.Text = "Browser opened — complete payment, then import the licence file (or drop it on this card).";
    }

    internal void Browse()
    {
      var dlg = new OpenFileDialog { Title = "Select FennoRa licence file", Filter = "Licence files|*.license;*.lic|All files|*.*" };
      if (dlg.ShowDialog() == true) Import(dlg.FileName);
    }

    // Portal.Release blocks on a web call, so it runs off the UI thread; the button stays disabled until it's done.
    internal async void Delicense()
    {
      // Nothing happens unless the operator confirms with Yes.
      if (MessageBox.Show("This removes the licence from this booth." +
        "\n\n• The licence goes back to your FennoRa account." +
        "\n• You can then activate it on another booth at no extra charge.\n\nContinue?",
        "De-license this booth", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
      delicense.IsEnabled = false;
      action.Text = "Contacting FennoRa…";
      // Settings and licence are copied to locals before the background call, so Portal.Release
      // works with the objects current at the click even if owner.license is replaced meanwhile.
      Settings s = owner.settings;
      License lic = owner.license;
      // A null result means the portal accepted the release. Any other value is the error text
      // shown to the operator.
      string? error = await Task.Run(() => Portal.Release(s, lic, owner.machineId));
      if (error == null)
      {
        // A failure to delete the file is ignored. Refresh then reloads from whatever is on disk.
        try { File.Delete(License.PathInUse(owner.settings.LicensePath)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Refresh();
        owner.LicenceChanged();
        action.Text = "De-licensed. The licence is back on your account, ready for another booth.";
      }
      else action.Text = "Not de-licensed: " + error;
      delicense.IsEnabled = true;
    }

    internal async void CheckCredits()
    {
      check.IsEnabled = false;
      balance.Text = "Checking…";
      Settings s = owner.settings;
      (int ai, int texts, string? error) = await Task.Run(() => Portal.Credits(s));
      int perPhoto = Credits.PerPhoto(owner.settings);
      // Integer division estimates whole AI photos, for example 250 credits at 4 each gives "about
      // 62 AI photos".
      balance.Text = error ?? $"AI credits: {ai:N0} (about {ai / perPhoto:N0} AI photos at {perPhoto} each) · Text credits: {texts:N0}";
      check.IsEnabled = true;
    }

    internal void BuyCredits()
    {
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Portal.Base(owner.settings) + "/credits") { UseShellExecute = true });
    }

    internal void Drop(object sender, DragEventArgs e)
    {
      // A drop is only imported if it holds exactly one file. Several files, or data that isn't
      // files, are ignored.
      if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length == 1) Import(files[0]);
    }

    internal void ShowEula()
    {
      Eula.Show(owner, Eula.Text(), false);
    }
  }

  /// Advanced › Licence: the licence's state and details, import (browse or drop), activation, de-licensing,
  /// the FennoRa account with its credits, and the licence agreement.
  UIElement LicencePage()
  {
    // The action and balance lines start as empty hints that the section's methods fill in later.
    var section = new LicenceSection { owner = this, action = Ui.Hint(""), balance = Ui.Hint(""),
      status = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) },
      details = new StackPanel { Margin = new Thickness(0, 0, 0, 8) } };
    section.activate = Ui.Btn("Activate in the browser", section.Activate, "Accent", "\uE774");
    section.import = Ui.Btn("Import licence file", section.Browse, "Ghost", "\uE8E5");
    section.delicense = Ui.Btn("De-license this booth", section.Delicense, "Danger", "\uE74D");
    section.check = Ui.Btn("Check balance", section.CheckCredits, "Ghost", "\uE72C");
    // Refresh sets the visibility of activate and delicense and relabels import, so it must run
    // after these buttons are assigned.
    section.Refresh();
    // The section's Import is kept in the window's testImportLicence field, so it can be called
    // without the file dialog.
    testImportLicence = section.Import;
    var licence = Ui.Card("Licence", section.status, section.details,
      Ui.Fields(("Machine ID", new TextBox { Text = machineId, IsReadOnly = true, Width = 420, HorizontalAlignment = HorizontalAlignment.Left }, "A licence file is made for this booth's Machine ID. Quote it when you buy one.")),
      Ui.Row(section.activate, section.import, section.delicense), section.action, Ui.Hint("Or drop the licence file on this card."));
    // Without AllowDrop the card never raises Drop.
    licence.AllowDrop = true;
    licence.Drop += section.Drop;
    return Ui.Page(licence,
      Ui.Card("FennoRa account",
        Ui.Fields(("Booth key", Ui.Password(settings, nameof(Settings.BoothKey)), "From your FennoRa account. AI photos and texts sent by FennoRa are paid from its credits. Stored encrypted on this PC.")),
        Ui.Row(section.check, Ui.Btn("Buy credits", section.BuyCredits, "Ghost", "\uE719")), section.balance),
      Ui.Card("Licence agreement", Ui.Row(Ui.Btn("Show EULA", section.ShowEula, "Ghost", null))));
  }

  /// The last lines of the booth's log.
  sealed class LogSection
  {
    public TextBox log;

    internal void ShowLog()
    {
      // The path is relative, so it is resolved against the current working directory. TakeLast
      // keeps the newest 300 lines, with the newest at the bottom.
      log.Text = File.Exists("fennora.log")
        ? string.Join("\n", File.ReadLines("fennora.log").TakeLast(300))
        : "No log yet — camera, printer and sharing problems are recorded here.";
      // Scrolling to the end keeps the newest lines in view after each reload.
      log.ScrollToEnd();
    }
  }

  /// Advanced › Log: the last lines of fennora.log, read again while the page is open.
  UIElement LogPage()
  {
    var section = new LogSection { log = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, Height = 560,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
    // If the first read hits an IOException, the box starts empty and the next refresh tries
    // again.
    try { section.ShowLog(); } catch (IOException) { }
    // Scrolling is repeated once the box is loaded and laid out, since scrolling before layout may
    // not take effect.
    section.log.Loaded += (_, _) => section.log.ScrollToEnd();
    // The log is being written while it is read: a line caught half-way is simply read on the next tick.
    refreshers.Add(() => { if (section.log.IsVisible) try { section.ShowLog(); } catch (IOException) { } });
    return Ui.Page(Ui.Card("Log", Ui.Hint("The last 300 lines of fennora.log, beside FennoRa's program file. Newest at the bottom."), section.log));
  }
}
