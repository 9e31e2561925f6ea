using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

/// <summary>
/// The booth, full screen. It draws the session, subscribes to <see cref="EventBus"/>
/// and runs <see cref="BoothEngine"/>.
/// </summary>
internal sealed class KioskWindow : Window
{
   public readonly EventBus Bus = new();
   public readonly BoothEngine Engine;

   private readonly KioskSurface surface;
   private readonly ICamera camera = Program.SelfTest && Environment.GetCommandLineArgs().Contains("--fake-camera")
      ? new FakeGreenCamera()
      : new WinRtCamera();
   private License license;
   private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
   private readonly bool selftest;
   private readonly Settings settings;
   private double lastMs;
   private bool locked;

   public KioskWindow(Settings settings, bool selftest)
   {
      this.selftest = selftest;
      this.settings = settings;
      Title = "FennoRa";
      Icon = Platform.AppIcon();
      Background = Brushes.Black;

      if (selftest)
      {
         Width = 1600;
         Height = 1000;
         // --size=WIDTHxHEIGHT checks a given screen shape.
         string? size = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--size="));
         // The slice skips the seven characters of "--size=". "--size=800x600" gives 800 and 600;
         // any other shape leaves the default 1600 by 1000.
         string[]? wh = size?[7..].Split('x');
         if (wh is { Length: 2 } && int.TryParse(wh[0], out int w) && int.TryParse(wh[1], out int h))
         {
            Width = w;
            Height = h;
            // --fit makes the layout match the shape; plain --size keeps it as it is.
            if (Environment.GetCommandLineArgs().Contains("--fit")) settings.FitLayout(w, h);
         }
      }
      else
      {
         WindowStyle = WindowStyle.None;
         ResizeMode = ResizeMode.NoResize;
         WindowStartupLocation = WindowStartupLocation.Manual;
         Topmost = true;

         // Find the screen by its name and go borderless on it.
         Displays.Info? display = Displays.Find(settings.BoothDisplay);
         SourceInitialized += (_, _) =>
         {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Displays.MakeBorderless(hwnd);
            if (display is not null) Displays.MoveTo(hwnd, display);
            WindowState = WindowState.Maximized;
         };
         ContentRendered += (_, _) => Program.Log(Native.SoftwareRendering()
            ? "booth: the attract loop is rendering in software (the laptop has no usable GPU); it still plays"
            : "booth: the attract loop is rendering on the GPU");
         if (display is not null && display.Portrait != settings.PortraitLayout)
            Program.Log($"booth: display {display.Label} but the layout is {(settings.PortraitLayout ? "portrait" : "landscape")}; use Fit layout to this display");
      }

      surface = new KioskSurface(Bus,
         Path.Combine("assets", "countdowns", settings.CountdownTheme));
      Content = surface;

      // Load the clips before the session starts.
      surface.PreloadClips(settings.ScreenLayout.Values.Select(r => r.File));

      var services = new Services
      {
         Camera = camera,
         // In self checks with --green the test backgrounds are used.
         GreenScreen = new GreenScreen(() => settings, selftest && GreenTest ? GreenScreen.TestBackgrounds : null),
         OutOfCredits = selftest ? null : kind => Credits.Out(settings, kind),
         // In self checks the pack points at a test folder.
         Stickers = selftest ? () => StickerPack.List(StickerPack.TestDir())
                             : () => StickerPack.List(Media.Dir("Props")),
         Dslr = settings.UseDslr ? new WiaDslr() : null,
         Imaging = new WpfImaging(),
         Printer = selftest && FakePrinterTest is { } fakeMode ? new FakePrinter(fakeMode) : new WpfPrinter(),
         Sharing = new NetSharing(settings),
         Video = surface,
         Audio = surface,
         Motion = new MotionEncoder(),
         Events = new EventLog(() => settings),
         // The pay step's terminal: a stand-in (stubs/) that answers unpaid.
         Payment = new PaymentTerminal(Bus),
         // Self checks must not write items into the real offline queue or be
         // affected by one left there by an earlier run.
         Outbox = selftest && !GalleryTest ? new SelftestOutbox() : new OutboxService(() => settings)
      };

      Engine = new BoothEngine(settings, Bus, services);

      license = License.LoadDefault(settings.LicensePath, Platform.MachineId());

      surface.RenderAction = g =>
      {
         if (!license.Ok)
         {
            g.DrawText("FennoRa", 0.5f, 0.38f, 64, 0xFFFFFFFF);
            g.DrawText("Unlicensed: " + license.StatusText, 0.5f, 0.5f, 34, 0xFFFFFFFF);
            g.DrawText("Contact your supplier for a license.", 0.5f, 0.58f, 26, 0xFFFFFFFF);
            return;
         }
         if (locked)
         {
            g.DrawText("Booth locked", 0.5f, 0.42f, 56, 0xFFFFFFFF);
            g.DrawText("Press the keyfob to unlock", 0.5f, 0.54f, 28, 0xFFFFFFFF);
            return;
         }
         Engine.Render(g);
      };

      Bus.Subscribe(EventType.StateEntered, e => { if (selftest) Program.Log("state: " + e.Payload); });
      // Logs a session reset that comes before the result screen; a finished session restarts from its End step.
      Bus.Subscribe(EventType.SessionEnded, e =>
      {
         if (selftest && Engine.Current is not (null or { Feature: FeatureType.ShareMenu or FeatureType.End })) Program.Log($"selftest: SESSION RESET early (in {Engine.Current?.Name})");
      });
      // A trigger button runs the action its setting gives it
      Bus.Subscribe(EventType.KeyfobButton, e =>
      {
         // Only buttons 0 to 3 are handled, the four entries of TriggerActions; anything else is
         // ignored before indexing.
         if (!int.TryParse(e.Payload, out int i) || i < 0 || i > 3) return;
         switch (settings.TriggerActions[i])
         {
            case "Reprint Last": Engine.ReprintLast(); break;
            // Restarting also unlocks, so a locked booth is never left running a fresh session
            // behind the lock screen.
            case "Restart Session": locked = false; Engine.Restart(); break;
            case "Lock Booth": locked = !locked; break;
            case "Open Admin": Close(); break;
         }
      });

      // The keyboard does the same as the drawn buttons, also while the booth is locked.
      KeyDown += (s, e) =>
      {
         // With Alt held a key arrives as SystemKey, not Key.
         Key key = e.Key == Key.System ? e.SystemKey : e.Key;
         // The admin's own shortcuts first, so what it says the keys do is what they do.
         Shortcut? match = settings.Shortcuts.FirstOrDefault(sc => ShortcutMatches(sc.Keys, key, Keyboard.Modifiers));
         // A matched shortcut stops here, so an admin shortcut on Return or Space replaces the
         // built-in action for that key.
         if (match is not null) { RunShortcut(match.Name, settings); e.Handled = true; return; }
         if (key == Key.Return) Close();
         else if (key == Key.Space) Bus.Publish(EventType.TouchDown, "");
         else if (key >= Key.D0 && key <= Key.D3 && Keyboard.Modifiers == ModifierKeys.None)
            Bus.Publish(EventType.KeyfobButton, (key - Key.D0).ToString());
      };

      CompositionTarget.Rendering += OnFrame;
      // A slideshow on a second screen; self checks never open it.
      SlideshowWindow? slideshow = null;
      if (!selftest && settings.SlideshowEnabled)
         ContentRendered += (_, _) => slideshow ??= SlideshowWindow.Open(() => settings, false);

      Closed += (_, _) =>
      {
         // Rendering is a static event; without unsubscribing, it would keep calling OnFrame on a
         // closed window.
         CompositionTarget.Rendering -= OnFrame;
         camera.Close();
         surface.Close();
         surface.CloseClips();
         slideshow?.Close();
      };

      // The engine starts only with a valid license. Without one the render callback draws only
      // the unlicensed notice.
      if (license.Ok) Engine.Start();

      if (selftest)
         Program.Log("kiosk license: " + license.StatusText);

      // If the portal has released this license, reload it now rather than at the
      // next start. Never while the self checks run.
      if (!selftest && license.Ok && license.Id != "")
      {
         // Copies are taken so the background task reads fixed values rather than the fields.
         var s = settings;
         var lic = license;
         string machine = Platform.MachineId();
         Task.Run(() => Portal.RetireIfReleased(s, lic, machine))
            .ContinueWith(t => { if (t.Result) Dispatcher.Invoke(() => license = License.LoadDefault(s.LicensePath, machine)); });
      }
   }

   // A shortcut is written as "Ctrl+Shift+F5"; a single digit matches its number pad key too.
   public static bool ShortcutMatches(string spec, Key key, ModifierKeys mods)
   {
      if (string.IsNullOrWhiteSpace(spec)) return false;
      ModifierKeys wanted = ModifierKeys.None;
      Key? main = null;
      foreach (string part in spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
      {
         switch (part.ToLowerInvariant())
         {
            case "ctrl":
            case "control": wanted |= ModifierKeys.Control; continue;
            case "alt": wanted |= ModifierKeys.Alt; continue;
            case "shift": wanted |= ModifierKeys.Shift; continue;
         }
         // Only the last non-modifier part counts; an earlier key name is overwritten.
         main = part.Length == 1 && char.IsDigit(part[0])
            ? Key.D0 + (part[0] - '0')
            : Enum.TryParse(part, true, out Key parsed) ? parsed : (Key?)null;
      }
      // Modifiers must match exactly, so "Ctrl+S" does not fire while Shift is also held. A spec
      // with only modifiers, or whose last key name does not parse, never matches.
      if (main is null || wanted != mods) return false;
      if (key == main) return true;
      // A single digit is stored as its top-row key, so the number pad key is accepted here too:
      // "5" matches D5 and NumPad5.
      if (main >= Key.D0 && main <= Key.D9) return key == Key.NumPad0 + (main.Value - Key.D0);
      return false;
   }

   private void RunShortcut(string name, Settings settings)
   {
      switch (name)
      {
         case "Trigger Singleshot": Engine.SelectMode(0); break;
         case "Trigger Multishot": Engine.SelectMode(1); break;
         case "Trigger Stripshot": Engine.SelectMode(2); break;
         case "Open Admin Panel": Close(); break;
         case "Perform Default Action": Bus.Publish(EventType.TouchDown, ""); break;
         case "Toggle Booth Lock": locked = !locked; break;
         case "Open Event Images":
            Directory.CreateDirectory(settings.OutputDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetFullPath(settings.OutputDir)) { UseShellExecute = true });
            break;
         case "Reprint Last Photo": Engine.ReprintLast(); break;
         case "Restart Session": locked = false; Engine.Restart(); break;
         case "Quit Software": Application.Current.Shutdown(); break;
      }
   }

   private void OnFrame(object? sender, EventArgs e)
   {
      double now = clock.Elapsed.TotalMilliseconds;
      // The first frame's delta is the time since the stopwatch started, not one frame.
      double delta = now - lastMs;
      lastMs = now;
      // In self checks, the longest frame while composing or printing.
      if (selftest && (Engine.Current?.Feature == FeatureType.RenderTemplate || Engine.Session.Printing))
         longestBusyFrame = Math.Max(longestBusyFrame, delta);
      // Locking or an invalid license freezes the engine's timers; the surface is still redrawn so
      // the lock or licence text shows.
      if (license.Ok && !locked) Engine.Update(delta);
      surface.InvalidateVisual();
      // The self-test step runs after the engine update, so it sees the state this frame produced.
      if (selftest) SelfTestStep(now);
   }

   // --selftest runs the workflow unattended and writes PNGs of each screen state.
   // --ai-flow takes the AI photo path.
   private static bool AiFlowTest =>
      Environment.GetCommandLineArgs().Contains("--ai-flow");
   // --green: check the green screen photo.
   private static bool GreenTest =>
      Environment.GetCommandLineArgs().Contains("--green");
   // --gallery=…: check the gallery link and the text-me flow.
   private static bool GalleryTest =>
      Environment.GetCommandLineArgs().Any(a => a.StartsWith("--gallery="));
   // Prints two copies: the copies picker with its + and - keys.
   private static bool CopiesTest =>
      Environment.GetCommandLineArgs().Contains("--copies");
   // --print-style: the black and white or colour screen before printing.
   private static bool PrintStyleTest =>
      Environment.GetCommandLineArgs().Contains("--print-style");

   // Writes the current session's event log lines with what is in each one, so a
   // check can see the sequence and confirm no contact details reached the log.
   private void LogEvents(string session)
   {
      var lines = EventLog.Read(settings.OutputDir).Where(l => l.Session == session).ToList();
      bool leaked = lines.Any(l => l.Props.ValueKind != System.Text.Json.JsonValueKind.Undefined
         && System.Text.RegularExpressions.Regex.IsMatch(l.Props.GetRawText(), "@|\\d{7,}"));
      Program.Log($"selftest: events for {session}: {string.Join(" > ", lines.Select(l => l.Event))}; contacts in props: {(leaked ? "FOUND (wrong)" : "none")}");
   }

   // --filters: the filter buttons on the review screen.
   private static bool FiltersTest => Environment.GetCommandLineArgs().Contains("--filters");

   // --limit: send until the limit notice shows.
   private static bool LimitTest => Environment.GetCommandLineArgs().Contains("--limit");

   // --keyboard=NAME: the email keyboard check, named in its snapshot.
   private static string? KeyboardTest =>
      Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--keyboard="))?[11..];

   // --fake-printer=MODE: print on a fake printer in that mode.
   private static string? FakePrinterTest =>
      Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--fake-printer="))?[15..];
   // --motion=NAME: take the motion path with the button it names.
   private static string? MotionTest =>
      Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--motion="))?[9..];
   private int SelftestMode
   {
      get
      {
         string? m = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--mode="));
         // Without --mode, or with a value that is not a number, the check taps Multi Shot (index
         // 1). The value indexes a three-item array, so only 0 to 2 are usable.
         return m is not null && int.TryParse(m[7..], out int i) ? i : 1;
      }
   }

   // Taps a screen button by its label at its centre, as a customer would.
   // --selftest only.
   private void Tap(string label)
   {
      var button = Engine.Buttons.FirstOrDefault(b => b.Label == label);
      if (button is null) { Program.Log("selftest: no button " + label); return; }
      var (cx, cy) = button.Rect.Centre;
      Bus.Publish(EventType.TouchDown, string.Create(CultureInfo.InvariantCulture, $"{cx},{cy}"));
   }

   private void SelfTestStep(double now)
   {
      WorkflowState? state = Engine.Current;
      // On each state change the previous state's timing is logged when it was a clip; enteredAt
      // resets so 'age' counts from entry into the current state.
      if (state?.Name != lastState) { if (lastFeature == FeatureType.Animation) Program.Log($"timing: '{lastState}' lasted {now - enteredAt:0}ms; clip reached {clipPos:0}ms, loops {clipLoops}"); lastState = state?.Name; lastFeature = state?.Feature; enteredAt = now; }
      if (state?.Feature == FeatureType.Animation) { clipPos = surface.PositionMs; clipLoops = surface.Loops; }
      // Every step below keys off age or now, both in milliseconds since the stopwatch started.
      double age = now - enteredAt;

      if (!license.Ok)
      {
         // Without a license there is no flow to drive; after 1.5 s the notice is snapped and the
         // window closes.
         if (now > 1500) { Snap("kiosk_unlicensed.png"); Close(); }
         return;
      }
      // Half a second into the countdown: whether a clip plays over the theme.
      if (state?.Feature == FeatureType.Animation && state.MediaFolder == "Countdown" && age > 500 && shots.Add("countdown-shot"))
      { Snap("kiosk_countdown.png"); Program.Log("selftest: countdown step: clip " + (surface.IsOpen ? "OPEN (hides the camera)" : "none, theme over the live view") + ", theme " + settings.CountdownTheme); }
      if (state?.Feature == FeatureType.Attract && now > 3500 && age > 3000)
      {
         if (shots.Add("attract-shot"))
         { Snap("kiosk_attract.png"); Program.Log("selftest: attract clip " + (surface.IsOpen ? $"open, at {surface.PositionMs:0} ms, loops {surface.Loops}" : "NOT open")); }
         // Tapping the centre starts a session; it repeats on every frame while attract stays up
         // past three seconds.
         Bus.Publish(EventType.TouchDown, "0.5,0.5"); // trigger a session
      }
      if (state?.Feature == FeatureType.Selection && age > 3000 && shots.Add("sel-tap"))
      {
         Snap("kiosk_selection.png");
         Program.Log("selftest: selection buttons " + string.Join(", ", Engine.Buttons.Select(b => b.Label)));
         bool gif = KeyboardTest != null || GalleryTest || Environment.GetCommandLineArgs().Contains("--wa-test");
         // --motion= taps the button it names.
         Tap(AiFlowTest ? "AI FX" : MotionTest ?? (gif ? "GIF" : new[] { "Single Shot", "Multi Shot", "Strip" }[SelftestMode]));
      }
      // How long the background picker has been up
      if (Engine.ChoosingBackground)
         bgSeenAt = bgSeenAt == 0 ? now : bgSeenAt;
      else bgSeenAt = 0;
      // The picker after 800 ms: snap it and pick the first background.
      if (Engine.ChoosingBackground && now - bgSeenAt > 800 && shots.Add("bg-pick"))
      {
         Snap("kiosk_backgrounds.png");
         var pick = Engine.Buttons.FirstOrDefault(b => b.Label != "‹ Back");
         Program.Log("selftest: background picker offers " + string.Join(", ", Engine.Buttons.Select(b => b.Label)) + "; picking " + pick?.Label);
         if (pick is not null) Tap(pick.Label);
      }
      // Green screen check (--green): logs the top-left pixel of the first photo
      // once it is taken.
      if (GreenTest && !greenChecked && Engine.Session.RawPhotos.Count > 0
         && state?.Feature is not (FeatureType.WebcamPhoto or FeatureType.LiveView))
      {
         greenChecked = true;
         string shot = Engine.Session.RawPhotos[0];
         string px = "unreadable";
         var probe = Platform.LoadBitmap(shot);
         if (probe is not null)
         {
            var fmt = new FormatConvertedBitmap(probe, PixelFormats.Bgra32, null, 0);
            byte[] p = new byte[4];
            // The pixel read is at (10,10), so the photo must be at least 11 pixels on each side.
            fmt.CopyPixels(new Int32Rect(10, 10, 1, 1), p, 4, 0);
            px = $"rgb({p[2]},{p[1]},{p[0]})";
         }
         Program.Log($"selftest: green screen photo {Path.GetFileName(shot)} on '{Path.GetFileName(Engine.Session.Background)}'; top-left pixel {px}");
      }
      // Decorating: place a sticker, enlarge the brush, place another sticker,
      // pick the second colour and draw a line of dots, then Done.
      if (state?.Feature == FeatureType.Signature && age > 1000 && now - drawAt > 220)
      {
         drawAt = now;
         switch (drawStep++)
         {
            case 0:
               Snap("kiosk_decorate.png");
               Program.Log("selftest: decorate buttons " + string.Join(", ", Engine.Buttons.Select(b => b.Label)));
               Tap(StickerLabel(0) ?? "Sticker: ?"); break;                       // arm a sticker
            case 1: surface.TestPointer(0.45f, 0.30f, true); break;         // dot
            case 2: surface.TestPointer(0.45f, 0.30f, false); break;
            case 3: surface.TestPointer(0.45f, 0.30f, true); break;         // dot again on the same spot
            case 4: surface.TestPointer(0.60f, 0.36f, true); break;         // the same sticker again, lower down...
            case 5: surface.TestPointer(0.60f, 0.36f, false); Tap("Bigger"); break;  // ...then enlarge the brush once
            case 6: Tap(StickerLabel(4) ?? "Sticker: ?"); break;               // another sticker
            case 7: surface.TestPointer(0.33f, 0.22f, true); break;         // dot, in the bigger size
            case 8: surface.TestPointer(0.33f, 0.22f, false); Tap("Colour 2"); break;  // pick the second colour
            // Then a line of dots
            default:
               // Steps 10 to 16 press at seven points 0.025 apart, from 0.30 to 0.45 across. Step
               // 9 is passed without an action.
               if (drawStep >= 10 && drawStep <= 16) surface.TestPointer(0.30f + (drawStep - 10) * 0.025f, 0.62f, true);
               else if (drawStep == 17) surface.TestPointer(0.45f, 0.62f, false);  // end the line...
               else if (drawStep == 18)
               {
                  Snap("kiosk_decorate_done.png");
                  var marks = Engine.Marks;
                  Program.Log($"selftest: decorated: {marks.Count(m => m.Sticker != "")} sticker(s) at " + string.Join(" ", marks.Where(m => m.Sticker != "").Select(m => $"({m.U:0.00},{m.V:0.00}) size {m.Size:0.00}")) + $", {marks.Count(m => m.Sticker == "")} brush dot(s)");
                  Tap("Done");   // ...and Done
               }
               break;
         }
      }
      // After Done, once the decorate screen is gone: the print and the marks kept for it.
      if (drawStep > 17 && !drawChecked)
      {
         if (state?.Feature != FeatureType.Signature)
         {
            drawChecked = true;
            Program.Log($"selftest: after Done: print {Path.GetFileName(Engine.Session.FinalImage)}, {Engine.Session.FinalMarks.Count} mark(s) kept for any print made again");
         }
      }
      // The form: type a name with a space in it, then an email and the third field.
      if (Engine.FillingForm && formStep == 0 && formAt == 0) formAt = now;
      if (Engine.FillingForm && now - formAt > 700)
      {
         formAt = now;
         switch (formStep++)
         {
            case 0: Snap("kiosk_form.png"); Program.Log("selftest: form buttons " + string.Join(", ", Engine.Buttons.Select(b => b.Label))); Tap("Name"); break;
            case 1: Snap("kiosk_form_keyboard.png"); TypeText("sam"); Tap("Space"); TypeText("lee"); break; // "sam lee"
            case 2: Tap("Done"); break;
            case 3: Tap("Email"); break;
            case 4: TypeText("sam@example.com"); break;
            case 5: Tap("Done"); break;
            // The third field, by the name the settings give it
            case 6: Tap(settings.FormFields[2].Label); break;
            case 7: Snap("kiosk_form_filled.png"); Tap("Continue"); break;
         }
      }
      // After Continue: the form as saved in the session
      if (formStep > 7 && !formChecked && Engine.Session.Dir != "" && File.Exists(Path.Combine(Engine.Session.Dir, "form.json")))
      { formChecked = true; Program.Log("selftest: form saved " + File.ReadAllText(Path.Combine(Engine.Session.Dir, "form.json")) + "; email for sending: " + Engine.Session.FormEmail); }
      if (state?.Feature is FeatureType.BurstGif or FeatureType.Boomerang && age > 700)
      {
         Snap("kiosk_motion_burst.png");
      }
      if (state?.Feature == FeatureType.MotionBuild) Snap("kiosk_motion_building.png");
      // Motion result (--motion=): how many frames, the sizes of the GIF and the
      // MP4, and whether a print was made.
      if (MotionTest != null && state?.Feature == FeatureType.ShareMenu && age > 1500)
      {
         Snap("kiosk_motion_result_a.png");
         if (age > 1900)
         {
            Snap("kiosk_motion_result_b.png");
            var s = Engine.Session;
            int gifFrames = -1;
            try
            {
               // A missing GIF leaves the frame count at -1, and FileKb also gives -1 for a
               // missing file.
               if (s.MotionGif != "") using (var gs = File.OpenRead(s.MotionGif))
                  gifFrames = new GifBitmapDecoder(gs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.Count;
            }
            catch (Exception e) { Program.Log("selftest: gif unreadable: " + e.Message); }
            Program.Log($"selftest: motion {(s.Boomerang ? "boomerang" : "GIF")}: {s.MotionFrames.Count} frames; " +
               $"GIF {FileKb(s.MotionGif)} KB, {gifFrames} frames; MP4 {FileKb(s.MotionVideo)} KB; print {(s.FinalImage != "" ? Path.GetFileName(s.FinalImage) : "none")}; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
            Close();
         }
      }
      // AI photo flow: pick a tile, take the photo, retake it, then send by
      // WhatsApp with consent and a number.
      if (state?.Feature == FeatureType.AiPicker && age > 1200 && aiStep == 0)
      {
         Snap("kiosk_ai_picker.png");
         var tile = Engine.Buttons.FirstOrDefault(b => b.Label is not "‹ Back" and not "Surprise me" and not "More ›");
         Program.Log($"selftest: AI picker offers {Engine.Buttons.Count(b => b.Label is not "‹ Back" and not "More ›")} tile(s); picking {tile?.Label}");
         if (tile is not null) Tap(tile.Label);
         // aiStep moves 0 → 1 → 2 → 20 → 3..7 through picker, photo, retake and the send steps.
         aiStep = 1; aiAt = now;
      }
      else if (state?.Feature == FeatureType.AiPicker && aiStep == 1 && now - aiAt > 400)
      {
         Snap("kiosk_ai_picked.png");
         Tap("Take my photo");
         aiStep = 2;
      }
      if (state?.Feature == FeatureType.AiSend && aiStep == 2 && age > 1200)
      {
         // Retake the photo once to exercise the retake path.
         Program.Log($"selftest: AI send screen; retaking {Path.GetFileName(Engine.Session.RawPhotos.LastOrDefault() ?? "(no photo)")}");
         Tap("Retake");
         aiStep = 20;
      }
      else if (state?.Feature == FeatureType.AiSend && aiStep == 20 && age > 1200)
      {
         Snap("kiosk_ai_send.png");
         Program.Log($"selftest: AI send buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}; {Engine.Session.RawPhotos.Count} photo(s)");
         Tap("WhatsApp");
         aiStep = 3; aiAt = now;
      }
      else if (aiStep is >= 3 and < 7 && now - aiAt > 400)
      {
         aiAt = now;
         if (aiStep == 3 && Engine.Buttons.Any(b => b.Label == "I agree")) Tap("I agree");
         // The same digits are tapped in the gallery and WhatsApp checks.
         if (aiStep == 4) foreach (char c in "07700900123") Tap(c.ToString());
         if (aiStep == 5) Tap("Send");
         if (aiStep == 6)
         {
            Snap("kiosk_ai_sent.png");
            Program.Log($"selftest: AI flow reached '{state?.Name}'; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
            Close();
         }
         aiStep++;
      }
      // The result screen just after it appears
      if (state?.Feature == FeatureType.ShareMenu && age > 120 && age < 300) Snap("kiosk_result_reveal.png");
      // The countdown clip once it has played a while
      if (state?.Feature == FeatureType.Animation && age > 1500) Snap("kiosk_countdown.png");
      // The preview
      if (state?.Feature == FeatureType.PreviewRaw && age > 800) Snap("kiosk_preview.png");
      // The Compliment clip, after the shots are done
      if (state?.Name == "Compliment" && age > 1700) Snap("kiosk_compliment.png");
      // The end of the countdown clip
      if (state?.Name?.StartsWith("Countdown") == true && surface.PositionMs > 3350) Snap("kiosk_countdown_end.png");
      // Filters check (--filters): tap Sepia on the review screen and see what it
      // does to the print.
      if (FiltersTest && state?.Feature == FeatureType.ReviewTemplate && reviews == 0 && filterStep < 2)
      {
         if (filterStep == 0 && age > 1500 && Engine.Buttons.Any(b => b.Label == "Sepia"))
         {
            Snap("kiosk_review_filters_before.png");
            Program.Log($"selftest: review filter buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}; print {Path.GetFileName(Engine.Session.FinalImage)}");
            Tap("Sepia");
            filterStep = 1; filterAt = now;
            return;
         }
         if (filterStep == 1 && now - filterAt > 2500)
         {
            Snap("kiosk_review_filters.png");
            Program.Log($"selftest: after tapping Sepia: filter {Engine.Session.Filter}, print {Path.GetFileName(Engine.Session.FinalImage)}; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
            filterStep = 2;
         }
         return;
      }
      // Otherwise review: retake the first photo, then continue.
      else if (state?.Feature == FeatureType.ReviewTemplate && age > 1500 && reviews == 0)
      {
         reviews = 1;
         Snap("kiosk_review.png");
         Program.Log($"selftest: review shows {Engine.Session.RawPhotos.Count} photo(s); retaking photo 1");
         // With more than one photo each has its own retake button.
         Tap(Engine.Session.RawPhotos.Count > 1 ? "Retake 1" : "Retake");
      }
      else if (state?.Feature == FeatureType.ReviewTemplate && age > 800 && reviews == 1)
      {
         reviews = 2;
         Snap("kiosk_review_after_retake.png");
         Program.Log($"selftest: back on review after retake, {Engine.Session.RawPhotos.Count} photo(s); filter {Engine.Session.Filter}");
         Tap("Continue");
      }
      // The result screen with the gallery hint (--gallery=)
      if (GalleryTest && state?.Feature == FeatureType.ShareMenu && age > 1000 && age < 1300) Snap("kiosk_gallery_hint.png");
      // Gallery check: "Text me" on the result screen, consent, a number and Send.
      if (GalleryTest
         && state?.Feature == FeatureType.ShareMenu && galleryStep == 0 && age > 4600 && Engine.Session.QrImage != "")
      {
         if (Engine.Buttons.Any(b => b.Label == "Text me"))
         {
            Snap("kiosk_gallery_result.png");
            Program.Log($"selftest: gallery link {Engine.Session.ShareUrl}; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
            Tap("Text me");
            galleryStep = 1; galleryAt = now;
         }
      }
      else if (galleryStep is > 0 and < 6 && now - galleryAt > 500)
      {
         galleryAt = now;
         if (galleryStep == 1 && Engine.Buttons.Any(b => b.Label == "I agree")) Tap("I agree");
         if (galleryStep == 2) { foreach (char c in "07700900123") Tap(c.ToString()); Snap("kiosk_gallery_keypad.png"); }
         if (galleryStep == 3) Tap("Send");
         if (galleryStep == 5) { Snap("kiosk_gallery_sent.png"); Program.Log($"selftest: gallery text flow done; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}"); Close(); }
         galleryStep++;
      }
      // Printing check (--fake-printer=): print from the result screen, with the
      // style and copies pickers when asked for (--print-style, --copies), and
      // follow the print through to the thanks screen and back to attract.
      if (FakePrinterTest is not null && (printStep > 0 || (state?.Feature == FeatureType.ShareMenu && age > 1500)))
      {
         if (printStep == 0)
         {
            Program.Log($"selftest: print button '{PrintLabel()}'; longest frame while composing {longestBusyFrame:0} ms");
            longestBusyFrame = 0;
            testSession = Engine.Session.Id;
            Tap("Print");
            // printStep is a step code: 40s for print style, 30s and 301–304 for copies, 1–6 for the
            // print, 21 and 22 for a reprint and a resend.
            printStep = PrintStyleTest ? 40 : CopiesTest ? 30 : 1; printAt = now;
         }
         // Print style screen: tap Black & white.
         else if (printStep == 40 && now - printAt > 400 && ButtonStartingWith("Black & white") is not null)
         {
            Snap("kiosk_print_style.png");
            Program.Log($"selftest: print style screen after {now - printAt:0} ms: {string.Join(", ", Engine.Buttons.Select(b => b.Label))}; tapping Black & white");
            Tap("Black & white"); printStep = 41; printAt = now;
         }
         else if (printStep == 41 && now - printAt > 150)
         {
            Program.Log($"selftest: after Black & white: filter '{Engine.Session.Filter}', print {Path.GetFileName(Engine.Session.FinalImage)}, style screen {(ButtonStartingWith("Black & white") is null ? "closed" : "STILL OPEN")}, copies screen {(ButtonStartingWith("Print 1") is not null ? "next" : "off")}");
            if (ButtonStartingWith("Print 1") is not null) { Snap("kiosk_style_then_copies.png"); Tap("Print 1"); }
            printStep = 1; printAt = now;
         }
         // Copies: three + presses, then one −, then Cancel.
         else if (printStep == 30 && now - printAt > 500)
         {
            Snap("kiosk_copies.png"); Tap("+"); printStep = 301; printAt = now;
         }
         else if (printStep is 301 or 302 && now - printAt > 200) { Tap("+"); printStep++; printAt = now; }
         else if (printStep == 303 && now - printAt > 200)
         {
            // The label after three presses shows the count the picker allowed.
            copiesCapped = ButtonStartingWith("Print ")?.Label ?? "(none)";
            Tap("−");
            printStep = 304; printAt = now;
         }
         else if (printStep == 304 && now - printAt > 200)
         {
            Program.Log($"selftest: copies picker: three + -> '{copiesCapped}', then − -> '{ButtonStartingWith("Print ")?.Label}'; tapping Cancel");
            Tap("Cancel"); printStep = 31; printAt = now;
         }
         else if (printStep == 31 && now - printAt > 400)
         {
            Program.Log($"selftest: after Cancel: picker {(ButtonStartingWith("Cancel") == null ? "closed" : "STILL OPEN")}, printing {Engine.Session.Printing}, prints {Engine.Session.PrintCount}");
            Tap("Print"); printStep = 32; printAt = now;
         }
         else if (printStep == 32 && now - printAt > 400) { Tap("+"); printStep = 33; printAt = now; }
         else if (printStep == 33 && now - printAt > 200) { Tap("Print 2"); longestBusyFrame = 0; printStep = 1; printAt = now; }
         else if (printStep == 1 && now - printAt > 300)
         {
            // The screen while printing
            Snap("kiosk_printing.png");
            Program.Log($"selftest: during print '{PrintLabel()}'");
            printStep = 2;
         }
         else if (printStep == 2 && now - printAt > 1800 && ButtonStartingWith("Try again") != null)
         {
            // Not queued: the screen offers Try again
            Snap("kiosk_print_try_again.png");
            Program.Log($"selftest: print not queued: '{PrintLabel()}' / buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}; tapping Try again");
            Tap("Try again");
            printStep = 22; printAt = now;
         }
         else if (printStep == 22 && now - printAt > 1800)
         {
            // After the resend: log and clear the operator alert
            string alert = BoothEngine.AlertFile(settings);
            Program.Log($"selftest: after Try again '{PrintLabel()}'; operator alert: {(File.Exists(alert) ? File.ReadAllText(alert) : "none")}");
            if (File.Exists(alert)) File.Delete(alert);
            printStep = 3; printAt = now;
         }
         else if (printStep == 2 && now - printAt > 1800)
         {
            Snap($"kiosk_print_{FakePrinterTest}.png");
            string alert = BoothEngine.AlertFile(settings);
            Program.Log($"selftest: after print '{PrintLabel()}'; longest frame while printing {longestBusyFrame:0} ms; operator alert: {(File.Exists(alert) ? File.ReadAllText(alert) : "none")}");
            if (File.Exists(alert)) File.Delete(alert);
            // How far Done sits from Print
            var pr = ButtonStartingWith("Print"); var dn = ButtonStartingWith("Done");
            // Rect values are fractions of the width, so ×100 gives a percentage.
            if (pr != null && dn != null) Program.Log($"selftest: result buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}; gap Print→Done {(dn.Rect.X - pr.Rect.X - pr.Rect.W) * 100f:0.0}% of width");
            // If another copy is offered, print one more
            if (ButtonStartingWith("Print another") != null)
            {
               Snap("kiosk_print_another.png");
               Tap("Print another"); printStep = 21; printAt = now;
            }
            else { printStep = 3; printAt = now; }
         }
         else if (printStep == 21 && ButtonStartingWith("Print 1") != null) Tap("Print 1");  // the copies picker opened again
         else if (printStep == 21 && now - printAt > 2400)
         {
            // After the second print: whether a third is still offered
            Program.Log($"selftest: after the second print '{PrintLabel()}' (a third tap: {(ButtonStartingWith("Print another") == null ? "not offered" : "STILL OFFERED")})");
            printStep = 3; printAt = now;
         }
         else if (printStep == 3 && ButtonStartingWith("I'm still here") is not null)
         {
            // Left alone on the result screen: tap I'm still here
            Snap("kiosk_still_there.png");
            Program.Log($"selftest: 'Still there?' after {(now - printAt) / 1000:0.0} s without a tap; tapping I'm still here");
            Tap("I'm still here"); printStep = 4; printAt = now;
         }
         else if (printStep == 4 && now - printAt > 600)
         {
            Program.Log($"selftest: kept the session: on '{state?.Name}', warning {(ButtonStartingWith("I'm still here") == null ? "gone" : "STILL SHOWING")}; tapping Done");
            Tap("Done"); printStep = 5; printAt = now;
         }
         else if (printStep == 5 && now - printAt > 700) { Snap("kiosk_thanks.png"); Program.Log($"selftest: thanks screen, buttons: {Engine.Buttons.Count}"); printStep = 6; }
         else if (printStep == 6 && Engine.Phase == EnginePhase.Idle) { Program.Log($"selftest: back to attract {(now - printAt) / 1000:0.0} s after Done"); LogEvents(testSession); Close(); }
         // The printing check takes over the rest of the flow; the WhatsApp steps below never run
         // with a fake printer, nor does the timeout at the end. A step that waits 90 s for its
         // button (no still-here prompt) ends the run instead.
         if (now - printAt > 90000) { Program.Log($"selftest: timed out in {state?.Name}"); Close(); }
         return;
      }
      // whatsAppStep steps go 1 to 13, one every 400 ms; the check closes early at 4 without --keyboard, at
      // 9 without --limit.
      if (state?.Feature == FeatureType.ShareMenu && age > 1500 && whatsAppStep == 0 && MotionTest is null && !GalleryTest)
      {
         Snap("kiosk_result.png");
         Program.Log($"selftest: reached result screen; buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
         if (Engine.Buttons.Any(b => b.Label == "WhatsApp")) { Tap("WhatsApp"); whatsAppStep = 1; whatsAppAt = now; }
         else Close();
      }
      else if (whatsAppStep > 0 && now - whatsAppAt > 400)
      {
         whatsAppAt = now;
         // With texts paused (--phone-paused), WhatsApp must open neither the
         // consent screen nor the keypad.
         if (whatsAppStep == 1 && Environment.GetCommandLineArgs().Contains("--phone-paused"))
         {
            Snap("kiosk_phone_paused.png");
            Program.Log($"selftest: WhatsApp with texts paused opened {(Engine.Buttons.Any(b => b.Label is "I agree" or "0") ? "the consent or keypad (wrong)" : "nothing (banner only)")}");
            Close();
            return;
         }
         if (whatsAppStep == 1 && Engine.Buttons.Any(b => b.Label == "I agree")) { Snap("kiosk_whatsapp_consent.png"); Tap("I agree"); }
         if (whatsAppStep == 2) foreach (char c in "07700900123") Tap(c.ToString());
         if (whatsAppStep == 3) { Snap("kiosk_whatsapp_keypad.png"); Program.Log($"selftest: keypad buttons {string.Join(", ", Engine.Buttons.Select(b => b.Label))}"); Tap("Cancel"); }
         if (whatsAppStep == 4)
         {
            Snap("kiosk_whatsapp_cancelled.png");
            if (KeyboardTest is null) Close();
            else Tap("Email");   // the keyboard check carries on from here
         }
         if (whatsAppStep == 5) foreach (char c in "name@gmial.com") Tap(c.ToString());
         // The keyboard check: its keys and the spelling suggestion
         if (whatsAppStep == 6)
         {
            Snap($"kiosk_keyboard_{KeyboardTest}.png");
            Program.Log($"selftest: keyboard buttons {string.Join(", ", Engine.Buttons.Take(6).Select(b => b.Label))}… {string.Join(", ", Engine.Buttons.TakeLast(5).Select(b => b.Label))}");
            Tap("Did you mean name@gmail.com?");
         }
         if (whatsAppStep == 7) Tap("Send");
         if (whatsAppStep == 8) { Snap("kiosk_sent_undo.png"); Program.Log($"selftest: after Send: {string.Join(", ", Engine.Buttons.Select(b => b.Label))}"); Tap("Undo"); }
         if (whatsAppStep == 9) { Snap("kiosk_undone.png"); Program.Log($"selftest: after Undo: {string.Join(", ", Engine.Buttons.Select(b => b.Label))}"); if (LimitTest) Tap("Email"); else Close(); }
         if (whatsAppStep == 10) foreach (char c in "a@b.com") Tap(c.ToString());
         if (whatsAppStep == 11) Tap("Send");
         // The limit notice: tap its button, which must not open the keyboard
         if (whatsAppStep == 12)
         {
            Snap("kiosk_limit.png");
            var limitButton = Engine.Buttons.FirstOrDefault(b => b.Label.Contains("Limit reached"));
            Program.Log($"selftest: after the limit: {string.Join(", ", Engine.Buttons.Select(b => b.Label))}");
            if (limitButton is not null) Tap(limitButton.Label);
         }
         if (whatsAppStep == 13) { Program.Log($"selftest: tapping the limit button opened the keyboard: {(Engine.Buttons.Any(b => b.Label == "q") ? "YES (wrong)" : "no")}"); LogEvents(Engine.Session.Id); Close(); }
         whatsAppStep++;
      }
      // Whatever state is reached, a run ends after 90 s.
      if (now > 90000) { Program.Log($"selftest: timed out in {state?.Name}"); Close(); }
   }

   private readonly HashSet<string> shots = new();
   private double enteredAt;
   private double clipPos;
   private string? lastState;
   private FeatureType? lastFeature;
   private int reviews;
   private int clipLoops;
   private int whatsAppStep, aiStep;
   private double whatsAppAt, aiAt;
   private bool greenChecked;
   private double bgSeenAt;
   private double formAt;
   private int formStep;
   private int drawStep;
   private bool formChecked, drawChecked;
   private double drawAt;
   private int galleryStep, printStep;
   private double galleryAt, printAt;
   private double longestBusyFrame;
   private string testSession = "";
   private string copiesCapped = "";
   private int filterStep;
   private double filterAt;

   private void Snap(string name)
   {
      // Each file name is written once; the shared set also holds the step keys used above.
      if (!shots.Add(name)) return;
      // The snapshot uses the surface's laid-out size in whole pixels at 96 dpi.
      var rtb = new RenderTargetBitmap((int)surface.ActualWidth, (int)surface.ActualHeight, 96, 96, PixelFormats.Pbgra32);
      rtb.Render(surface);
      Platform.SavePng(rtb, name);
      Program.Log("snapshot " + name);
   }

   private string? StickerLabel(int i) =>
      Engine.Buttons.Where(b => b.Label.StartsWith("Sticker: ")).Select(b => b.Label).ElementAtOrDefault(i);

   // Types by tapping each character's key.
   private void TypeText(string s) { foreach (char c in s) Tap(c.ToString()); }

   /// <summary>
   /// Sizes round down to whole KB; -1 means no file.
   /// </summary>
   internal static long FileKb(string p) => p == "" || !File.Exists(p) ? -1 : new FileInfo(p).Length / 1024;
   /// <summary>
   /// This matches by label prefix, so "Print" also finds "Print another" or "Print 2" if one comes
   /// first.
   /// </summary>
   private ScreenButton? ButtonStartingWith(string start) => Engine.Buttons.FirstOrDefault(b => b.Label.StartsWith(start));
   // The label of the first Print button.
   private string PrintLabel() => ButtonStartingWith("Print")?.Label ?? "(no print button)";

}
