/*
 * Drives a touch-screen photo booth. Input events from the bus reach OnEvent, which taps the
 * button under a touch or advances the active workflow. Update is called once per frame with
 * elapsed milliseconds; it runs countdowns, timeouts and the idle reset, and picks up background
 * compose and motion tasks. Render draws the current step or an overlay, such as consent, the
 * keyboards, copies, print style, backgrounds or the guest form, and rebuilds the button list that
 * the next touch is tested against. Per-guest data lives in a Session object that EnterAttract
 * replaces, and slow work (composing, printing, thumbnails, motion builds) runs on Task.Run.
 * Results from that work are checked against the current Session by reference, so a reset
 * session's results are dropped. All layout coordinates are fractions of the screen, 0 to 1 on
 * each axis.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Task = System.Threading.Tasks.Task;

namespace FennoRa;

/// Runs the workflow: turns booth events into state transitions, captures what
/// the workflow asks for, and composes the print.
public sealed class BoothEngine
{
    /// <summary>
    /// Colours are packed with alpha in the low byte. RenderResult fades its hint text by OR-ing an
    /// alpha value into 0xFFFFFF00.
    /// </summary>
    private const uint Blue = 0x2563EBFF;
    private const uint Green = 0x15803DFF;
    private const uint Red = 0xB91C1CFF;
    private const uint Slate = 0x334155FF;
    private const uint WhatsAppTeal = 0x128C7EFF;
    private const uint Amber = 0xB45309FF;

    private readonly Settings settings;
    private readonly EventBus bus;
    private readonly Services svc;

    /// <summary>
    /// Template(), DoPrint and the session label find the mode by comparing this reference with
    /// settings.ModeWorkflows and aiFlow, so it must be the very object from settings, not a copy.
    /// </summary>
    private Workflow active;                 // the selected mode's workflow
    /// <summary>
    /// Position of Current in active.States. ResolveNext(index) picks the following step from it.
    /// </summary>
    private int index;
    private double elapsedMs;                 // time in the current state
    private double idleMs;                    // since anything happened
    /// <summary>
    /// Notices, the undo window, the thank-you timer, the page-published poll and the dot and frame
    /// animations are all measured against this clock.
    /// </summary>
    private double clockMs;                   // never reset, keeps counting through idle screens
    private int countdown;                    // shown before a capture, 0 when not counting
    /// <summary>
    /// When true, Update splits the step's TimeoutMs into three ticks for a 3-2-1 over the live
    /// view. When false, it counts whole seconds.
    /// </summary>
    private bool countdownSplit;              // ticks divide the state (animation), not second by second
    /// <summary>
    /// While set, the idle reset is held off and StillThere is not shown. A PaymentAccepted event
    /// clears it.
    /// </summary>
    private bool awaitingPayment;
    /// <summary>
    /// Advance compares this with active.ShotCount at a MoreShots step to decide whether to loop
    /// back for another shot.
    /// </summary>
    private int shotsTaken;                   // fresh shots so far, retakes not counted
    /// <summary>
    /// Passed to FileForSession through StepFile, so a step can change its media from one session
    /// to the next.
    /// </summary>
    private int sessionNumber;                // sessions started since launch
    private bool consentPending;              // showing the disclaimer until a tap
    /// <summary>
    /// The actions to run when the disclaimer is accepted or declined. Both are cleared before they
    /// are invoked.
    /// </summary>
    private System.Action afterConsent, afterDecline;
    private bool emailEntry;                  // showing the email keyboard
    private bool phoneEntry;                  // showing the number pad
    /// <summary>
    /// Chooses both the keypad title and whether Send goes to SendSms or SendWhatsApp.
    /// </summary>
    private bool phoneForSms;                 // the number pad is entering mobile numbers
    private bool galleryStarted;              // the gallery post has been attempted
    private bool pagePublished;               // the gallery page is known to be live
    /// <summary>
    /// Starts at MinValue so the first PagePublished call passes the two-second gap and polls at
    /// once.
    /// </summary>
    private double pageCheckedAt = double.MinValue;
    /// <summary>
    /// Zero means no thank-you screen. Any other value is a clockMs deadline, and Update calls
    /// Advance once the deadline passes.
    /// </summary>
    private double thanksUntil;               // thank-you screen until then, then carry on
    /// <summary>
    /// Set by Retake. DoCapture then overwrites that slot instead of adding a photo, and ShotNumber
    /// counts from it.
    /// </summary>
    private int retakeIndex = -1;             // the photo being retaken, -1 for a fresh shot

    public WorkflowState Current { get; private set; }
    public EnginePhase Phase { get; private set; }
    public Session Session { get; private set; } = new Session();
    /// <summary>
    /// Rebuilt from scratch on every Render. A touch is tested against the buttons of the last
    /// frame drawn.
    /// </summary>
    public IReadOnlyList<ScreenButton> Buttons => buttons;
    private readonly List<ScreenButton> buttons = new();

    /// <summary>
    /// These indexes match settings.ModeWorkflows 0 to 2 and the selection regions in
    /// RenderSelection.
    /// </summary>
    private static readonly string[] SelectionLabels = { "Single Shot", "Multi Shot", "Strip" };
    /// <summary>
    /// Both on-screen keyboards lay out exactly these four rows of ten. The action row under them
    /// is placed four key rows down, so adding a row would overlap it.
    /// </summary>
    private static readonly string[] KeyRows = { "1234567890", "qwertyuiop", "asdfghjkl@", "zxcvbnm._-" };

    /// <summary>
    /// Only these six input events reach OnEvent. The events the engine publishes itself, such as
    /// StateEntered or OutputReady, are not among them.
    /// </summary>
    public BoothEngine(Settings settings, EventBus bus, Services services)
    {
        this.settings = settings;
        this.bus = bus;
        svc = services;
        active = settings.Workflow;
        foreach (var type in new[] { EventType.TouchDown, EventType.PersonDetected, EventType.PersonLeft,
                                     EventType.SmileDetected, EventType.PaymentAccepted, EventType.SpaceBarPressed })
            bus.Subscribe(type, OnEvent);
    }

    /// <summary>
    /// Until this runs, Current is null, so OnEvent, Update and Render all do nothing.
    /// </summary>
    public void Start() => EnterAttract();

    /// <summary>
    /// Publishes SessionEnded with the old session's id before EnterAttract replaces the Session.
    /// </summary>
    public void Restart()
    {
        bus.Publish(EventType.SessionEnded, Session.Id);
        EnterAttract();
    }

    /// <summary>
    /// Sends one copy of the last print job again, to the same printer and with the same rotation.
    /// It does not count against the session's print limit and does not change any Session state.
    /// Returns quietly when nothing has been printed yet or no printer is configured.
    /// </summary>
    public void ReprintLast()
    {
        var printer = svc.Printer;
        if (lastPrint == "" || printer == null) return;
        // Copied into locals before the task starts, so a DoPrint that runs meanwhile cannot
        // change this job.
        string img = lastPrint, name = lastPrinter;
        int rot = lastRotation;
        Task.Run(() => printer.Print(img, 1, name, rot)).ContinueWith(t =>
        {
            // A faulted task reports its base exception's message. Otherwise the printer's own
            // Problem is used, and null means the reprint went through.
            string problem = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result.Problem;
            if (problem != null) Alert("Reprint problem: " + problem);
        });
    }

    /// <summary>
    /// Public and static, so other code can find the alert file from the settings alone.
    /// </summary>
    public static string AlertFile(Settings s) => Path.Combine(s.OutputDir, "booth_alert.txt");

    /// <summary>
    /// Overwrites the alert file, so only the newest alert is kept, prefixed with the hour and
    /// minute. Any failure to write it is swallowed so that the guest's flow carries on.
    /// </summary>
    private void Alert(string message)
    {
        try
        {
            Directory.CreateDirectory(settings.OutputDir);
            File.WriteAllText(AlertFile(settings), $"{System.DateTime.Now:HH:mm} · {message}");
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Accepted only for indexes 0 to 2, and only while idle or on a Selection step. The &amp;&amp;
    /// binds tighter than ||, so the phase test applies only when the index is in range. Unlike the
    /// on-screen mode buttons, this skips Begin, so no background pick or guest form is shown.
    /// </summary>
    public void SelectMode(int i)
    {
        if (i < 0 || i > 2 || Phase != EnginePhase.Idle && Current?.Feature != FeatureType.Selection) return;
        active = settings.ModeWorkflows[i];
        EnterIndex(0);
    }

    /// <summary>
    /// Returns the booth to its attract step and drops everything a guest left behind: camera,
    /// video, overlays, pending callbacks, undo, background tasks, drawing choices, motion frames
    /// and the Session itself.
    /// </summary>
    private void EnterAttract()
    {
        if (svc.Camera?.IsOpen ?? false) svc.Camera.Close();
        svc.Video?.Close();
        active = settings.Workflow;
        // When the workflow has no attract step, Current is null and the engine stays inert until
        // a workflow provides one.
        index = active.AttractIndex();
        Current = active.ByIndex(index);
        Phase = EnginePhase.Idle;
        elapsedMs = idleMs = 0;
        countdown = shotsTaken = 0;
        retakeIndex = -1;
        // Clearing copiesOpen and styleOpen here matters because Render checks these overlays
        // before the step itself.
        awaitingPayment = consentPending = emailEntry = phoneEntry = copiesOpen = styleOpen = false;
        afterConsent = afterDecline = null;
        notice = null;
        undo = null;
        // Dropping the task reference is enough. A thumbnail task that is still running is simply
        // ignored from now on.
        thumbTask = null;
        thumbsFor = "";
        aiStyle = null;
        aiSurprise = false;
        aiPage = 0;
        aiQueued = false;
        motionTemplate = -1;
        motionTask = null;
        galleryStarted = false;
        pagePublished = false;
        pageCheckedAt = double.MinValue;
        thanksUntil = 0;
        burst.Clear();
        buttons.Clear();
        bgPick = false;
        bgThen = null;
        formOpen = false;
        formThen = null;
        formEdit = -1;
        // Replaced after every flag has been reset. Background tasks that captured the old Session
        // fail their reference checks from here on.
        Session = new Session();
        if (Current != null)
        {
            // The attract media plays only when the step file is a video. Otherwise RenderState
            // shows "Touch to start".
            if (IsVideo(StepFile(Current))) svc.Video?.Open(StepFile(Current));
            bus.Publish(EventType.StateEntered, Current.Name);
        }
    }

    /// <summary>
    /// Moves to step i of the active workflow. An index with no state, such as one past the end,
    /// falls back to the attract screen. Per-step overlays are cleared, but the session's photos
    /// and choices are kept.
    /// </summary>
    private void EnterIndex(int i)
    {
        var state = active.ByIndex(i);
        if (state == null) { EnterAttract(); return; }
        svc.Video?.Close();
        index = i;
        Current = state;
        Phase = EnginePhase.RunningState;
        elapsedMs = 0;
        idleMs = 0;
        thanksUntil = 0;
        countdown = 0;
        consentPending = emailEntry = phoneEntry = copiesOpen = styleOpen = false;
        buttons.Clear();
        // A session begins with the first step that isn't a choosing screen.
        if (Session.Id == "" && state.Feature is not (FeatureType.Attract or FeatureType.Selection or FeatureType.AiPicker))
        {
            // The id is the local start time to the second. RenderResult parses it back to print
            // the time under the photo.
            Session.Id = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Session.Dir = Path.Combine(settings.OutputDir, Session.Id);
            Directory.CreateDirectory(Session.Dir);
            sessionNumber++;
            bus.Publish(EventType.SessionStarted, Session.Id);
            // The label for analytics comes from the mode's position in ModeWorkflows, else from
            // the AI or motion choice. In the AI flow, aiStyle is already set here, because the
            // session starts only after the picker step and "Take my photo" needs a style chosen.
            int mode = System.Array.IndexOf(settings.ModeWorkflows, active);
            Emit("SessionStarted", new
            {
                mode = mode >= 0 ? SelectionLabels[mode]
                    : aiStyle != null || aiSurprise ? "AI FX"
                    : motionTemplate == 0 ? "Boomerang"
                    : motionTemplate == 1 ? "GIF" : "Other"
            });
            // Opens the camera as the session starts when any step will need live frames, so the
            // first live view does not wait for it.
            if (active.States.Any(st => st.Feature is FeatureType.WebcamPhoto or FeatureType.LiveView)) EnsureCamera();
        }
        bus.Publish(EventType.StateEntered, state.Name);
        // Any {n} in the audio path becomes the shot number, so each shot can have its own sound.
        if (state.AudioPath != "") svc.Audio?.Play(Sub(state.AudioPath));
        // Runs last, after StateEntered has been published and the state fields are set, because
        // the feature's work reads Current, index and Session.
        RunFeature(state);
    }

    /// <summary>
    /// Analytics events are keyed by session id. Without an Events service this does nothing.
    /// </summary>
    private void Emit(string name, object props = null) => svc.Events?.Emit(Session.Id, name, props);

    /// <summary>
    /// A fresh shot after two taken gives 3. Retaking the first photo (retakeIndex 0) gives 1.
    /// </summary>
    private int ShotNumber => retakeIndex < 0 ? shotsTaken + 1 : retakeIndex + 1;

    private string Sub(string path) => path.Replace("{n}", ShotNumber.ToString());

    /// <summary>
    /// sessionNumber is 0 until the first session starts, so the attract step uses session 1's
    /// file.
    /// </summary>
    private string StepFile(WorkflowState s) => Sub(s.FileForSession(System.Math.Max(1, sessionNumber)));

    /// Where the shots begin: the first step after the AI style picker.
    private int ShotStart => System.Math.Max(0, IndexOf(active, st => st.Feature != FeatureType.AiPicker));

    private static int IndexOf(Workflow wf, System.Func<WorkflowState, bool> match)
    {
        for (int i = 0; i < wf.States.Count; i++)
            if (match(wf.States[i])) return i;
        return -1;
    }

    /// <summary>
    /// Offered only with an outbox, a ready AI setup, at least one enabled style and a way to
    /// deliver. OutOfCredits may be missing: only an explicit true blocks, so a null callback
    /// counts as having credits.
    /// </summary>
    private bool CanAi => svc.Outbox != null && settings.AiReady && settings.AiStyles.Any(s => s.On)
        && (CanWhatsApp || CanEmail || CanAiText) && svc.OutOfCredits?.Invoke("ai") != true;

    private bool CanAiText => svc.Outbox != null && settings.SmsReady && settings.GalleryReady
        && svc.OutOfCredits?.Invoke("text") != true;

    /// The style picker, the single-shot mode's steps up to its photo, then the send screen.
    private Workflow AiFlow()
    {
        var wf = new Workflow { ShotCount = 1 };
        wf.States.Add(new WorkflowState { Name = "AI style", Feature = FeatureType.AiPicker,
            Trigger = TriggerType.Touch, TimeoutMs = -1 });
        foreach (var s in settings.ModeWorkflows[0].States)
        {
            // The copy stops at the first step that would preview, compose or end the photo. Later
            // steps are never copied, even ordinary ones.
            if (s.Feature is FeatureType.ShareMenu or FeatureType.PreviewRaw or FeatureType.End
                or FeatureType.MoreShots or FeatureType.RenderTemplate or FeatureType.ReviewTemplate)
                break;
            wf.States.Add(s);
        }
        wf.States.Add(new WorkflowState { Name = "Send AI photo", Feature = FeatureType.AiSend,
            Trigger = TriggerType.Touch, TimeoutMs = -1 });
        // TimeoutMs 0 on a timed trigger makes StepDue true at once, so Update moves through End
        // in the same frame.
        wf.States.Add(new WorkflowState { Name = "End", Feature = FeatureType.End,
            Trigger = TriggerType.Time, TimeoutMs = 0, Transition = TransitionApi.EndWorkflow });
        return wf;
    }

    /// Widths and heights are given for a 16:9 landscape screen and scaled to this one.
    private static float SW(IRenderSurface g, float f) => f * (16f / 9f) / System.Math.Max(g.Aspect, 1f);
    private static float SH(IRenderSurface g, float f) => f * System.Math.Min(g.Aspect, 1f);

    /// How far a run of n items must shrink to fit in maxW.
    private static float FitScale(int n, float w, float gap, float maxW = 0.96f) =>
        System.Math.Min(1f, maxW / (n * w + (n - 1) * gap));

    /// A row of value buttons, sized to fit the screen and centred.
    private void ButtonRow(IRenderSurface g, float y, float w, float h, float size,
        params (string Label, uint Color, System.Action Tap)[] items)
    {
        var a = RowRects(g, y, w, h, items.Length);
        for (int i = 0; i < items.Length; i++)
            Button(g, a[i], items[i].Label, items[i].Color, size, items[i].Tap);
    }
    /// A tray of keys, one image each, sized to fit the screen and centred.
    private void ActionRow(IRenderSurface g, float y, float w, float h, float size,
        params (string Label, uint Color, System.Action Tap)[] items)
    {
        var a = RowRects(g, y, w, h, items.Length);
        for (int i = 0; i < items.Length; i++)
            KeyButton(g, a[i], items[i].Label, Keys?.Action(items[i].Label), items[i].Color, size, items[i].Tap);
    }

    /// Button rects for a row, squeezed to fit the screen and centred.
    private static NRect[] RowRects(IRenderSurface g, float y, float w, float h, int n)
    {
        float gap = SW(g, 0.025f);
        w = SW(g, w);
        h = SH(g, h);
        float s = FitScale(n, w, gap);
        w *= s;
        gap *= s;
        float x = (1f - (n * w + (n - 1) * gap)) / 2f;
        return Enumerable.Range(0, n)
            .Select(i => new NRect(x + i * (w + gap), y, w, h)).ToArray();
    }

    /// How nearly two layout numbers agree.
    internal static bool Near(float a, float b) => System.Math.Abs(a - b) < 0.01f;

    /// A text box or chip: the keyboard theme's image when there is one, a plain box when not.
    private void ThemedBox(IRenderSurface g, NRect r, string asset, string text, float size, bool chip = false)
    {
        var t = Keys;
        string png = t?.Png(asset);
        if (png != null) g.DrawImageFile(png, r.X, r.Y, r.W, r.H);
        else g.DrawRect(r.X, r.Y, r.W, r.H, chip ? 0x1D4ED8FFu : 0x1E293BFFu);
        // The theme's text colours apply only over the theme's image. The plain box always gets
        // white text.
        uint col = png == null ? 0xFFFFFFFF : (chip ? t.ChipTextColor : t.TextColor);
        g.DrawText(text, r.X + r.W / 2, r.Y + r.H / 2 - SH(g, size / 1080f * 0.68f), size, col);
    }

    /// <summary>
    /// Fits an image of aspect imgAspect inside the box and centres it. Widths go through
    /// screenAspect because x and y fractions have different lengths. Example: a 0.5 by 0.5 box on
    /// a 16:9 screen with a square image gives width 0.5/1.778 = 0.281 and height 0.5, starting at
    /// x + 0.109.
    /// </summary>
    private static NRect Fit(float x, float y, float w, float h, float imgAspect, float screenAspect)
    {
        float width = System.Math.Min(w * screenAspect, h * imgAspect);
        float height = width / imgAspect;
        return new NRect(x + (w - width / screenAspect) / 2f, y + (h - height) / 2f, width / screenAspect, height);
    }

    /// <summary>
    /// Draws the button and registers its hit area. OnEvent takes the first button that contains a
    /// touch, so on overlap the one registered earlier wins.
    /// </summary>
    private void Button(IRenderSurface g, NRect r, string label, uint color, float size, System.Action onTap)
    {
        g.DrawRect(r.X, r.Y, r.W, r.H, color);
        g.DrawText(label, r.X + r.W / 2, r.Y + r.H / 2 - SH(g, size / 1080f * 0.68f), size, 0xFFFFFFFF);
        buttons.Add(new ScreenButton(label, r, onTap));
    }

    private KeyboardTheme keyTheme;
    /// <summary>
    /// The initial value is a sentinel that differs from a real theme name, so the first read of
    /// Keys loads the theme.
    /// </summary>
    private string keyThemeName = "\0";
    private KeyboardTheme Keys
    {
        get
        {
            // Reloaded only when the setting's name changes, so a theme change applies on the next
            // frame without reloading on every draw. Load may give null, and callers use Keys?.
            if (keyThemeName != settings.KeyboardTheme)
            {
                keyThemeName = settings.KeyboardTheme;
                keyTheme = KeyboardTheme.Load(keyThemeName);
            }
            return keyTheme;
        }
    }

    private void KeyButton(IRenderSurface g, NRect r, string label, string png, uint color, float size,
        System.Action onTap)
    {
        if (png == null) { Button(g, r, label, color, size, onTap); return; }
        g.DrawImageFile(png, r.X, r.Y, r.W, r.H);
        buttons.Add(new ScreenButton(label, r, onTap));
    }

    private bool bgPick;                      // choosing the backdrop before the shots
    private System.Action bgThen;             // carries on once one is chosen
    private bool formOpen;                    // the guest form is up
    /// <summary>
    /// Blank-labelled fields are dropped and the list is capped at MaxFormFields.
    /// Session.FormAnswers is indexed against this filtered list, so every method reads it afresh
    /// with the same rule.
    /// </summary>
    private List<FormField> Fields => settings.FormFields.Where(f => f.Label.Trim() != "").Take(Settings.MaxFormFields).ToList();
    private System.Action formThen;
    private int formEdit = -1;                // which field the keyboard is filling

    // Undo holds the last send for five seconds, while the server can still take it back.
    private const int UndoSeconds = 5;
    /// <summary>
    /// Holds the session id, the outbox message id, the channel and the clockMs at which the Undo
    /// button disappears.
    /// </summary>
    private (string Session, string MessageId, string Channel, double Until)? undo;

    /// <summary>
    /// Volatile because print and send continuations set it from worker threads while Render reads
    /// it on the render thread.
    /// </summary>
    private volatile string notice;
    private double noticeUntil;

    // The last print job, so it can be reprinted the same way.
    private string lastPrint = "";
    private string lastPrinter = "";
    /// <summary>
    /// 90 for Rotate90 plus 180 for Reverse, so a profile with both sends 270.
    /// </summary>
    private int lastRotation;                    // degrees the picture is turned, so reprints match
    private string emailText = "";
    private string phoneText = "";

    public IReadOnlyList<Mark> Marks => marks;
    private List<Mark> marks = new();
    private uint brushColor = 0xFFFFFFFF;
    private string pendingSticker;            // a sticker taps onto the photo rather than a brush stroke
    private int selectedMark = -1;            // the sticker being dragged or resized
    private bool dragging;
    private bool wasDown;
    private string drawOn = "";               // the photo being decorated
    private bool drawOnFinal;                 // whether drawOn is the final print, else a raw shot
    /// <summary>
    /// Caches a missing size as null too, so an image that can't be measured is not asked about on
    /// every frame.
    /// </summary>
    private readonly Dictionary<string, (int, int)?> imageSizes = new();
    private (float, float) grab;              // where on the sticker it was taken
    /// <summary>
    /// Null between strokes, so lifting the finger never joins two strokes with a line.
    /// </summary>
    private (float, float)? lastPaint;        // the last stroke point, so a fast finger still draws a line

    private readonly List<Frame> burst = new();
    /// <summary>
    /// Some cameras hand back the same frame object while stalled. Comparing references keeps the
    /// burst from storing a duplicate.
    /// </summary>
    private Frame lastBurst;                  // the frame a tick last took, so one is not kept twice
    /// <summary>
    /// Measured in elapsedMs of the burst step, which RunFeature resets to 0 on entry.
    /// </summary>
    private double nextBurstAt;
    private double flashUntil;

    private System.Threading.Tasks.Task<MotionResult> motionTask;
    /// <summary>
    /// Makes FinishMotion run once per MotionBuild step, even when Update keeps returning to the
    /// step while the compose it started runs.
    /// </summary>
    private bool motionFinished;

    private AiStyle aiStyle;
    private bool aiSurprise;
    private int aiPage;
    private bool aiQueued;
    private double aiQueuedAt;
    private string aiChannel = "";

    private bool copiesOpen;
    private int copiesChosen = 1;
    private const string Mono = "Black & White";
    private bool styleOpen;
    private System.Threading.Tasks.Task<bool> styleTask;
    /// <summary>
    /// The session the black-and-white render belongs to. A reopened style screen reuses its
    /// result, and a reset session's result is ignored.
    /// </summary>
    private Session styleFor;
    private string styleOut = "";

    /// <summary>
    /// motionTemplate is set before EnterIndex so that the session label and Template() both see
    /// the motion choice.
    /// </summary>
    private void StartMotion(bool boomerang)
    {
        active = MotionFlow(boomerang);
        motionTemplate = boomerang ? 0 : 1;
        EnterIndex(0);
    }
    /// <summary>
    /// Each motion setting is clamped by MotionLimits, so the timeout derived in MotionFlow and the
    /// playback speed in MotionFrame stay within those limits.
    /// </summary>
    private int GifFrames => MotionLimits.Clamp(settings.GifFrames, MotionLimits.GifFrames);
    private int GifIntervalMs => MotionLimits.Clamp(settings.GifIntervalMs, MotionLimits.GifIntervalMs);
    private int GifPlayMs => MotionLimits.Clamp(settings.GifPlayMs, MotionLimits.GifPlayMs);
    private int BoomerangFrames => MotionLimits.Clamp(settings.BoomerangFrames, MotionLimits.BoomerangFrames);
    private int BoomerangIntervalMs => MotionLimits.Clamp(settings.BoomerangIntervalMs, MotionLimits.BoomerangIntervalMs);
    private int BoomerangPlayMs => MotionLimits.Clamp(settings.BoomerangPlayMs, MotionLimits.BoomerangPlayMs);

    /// <summary>
    /// Called on each Update during a burst step. A frame is taken once the interval has passed and
    /// until enough are held. Example: 4 frames every 500 ms are taken at elapsed 0, 500, 1000 and
    /// 1500 ms, inside the step's 4 × 500 + 300 = 2300 ms timeout.
    /// </summary>
    private void CaptureBurst()
    {
        bool boom = Current.Feature == FeatureType.Boomerang;
        int want = boom ? BoomerangFrames : GifFrames;
        if (burst.Count >= want || elapsedMs < nextBurstAt) return;

        Frame f = svc.Camera?.GrabFrame();
        if (f == null || ReferenceEquals(f, lastBurst)) return;     // a camera that stalls repeats itself
        // Frames are keyed against the chosen background as they arrive, so the builder receives
        // finished frames.
        burst.Add(GreenActive ? svc.GreenScreen.Key(f, Session.Background) : f);
        lastBurst = f;
        nextBurstAt = elapsedMs + (boom ? BoomerangIntervalMs : GifIntervalMs);

        // Only a GIF gets the shutter flash.
        if (!boom) flashUntil = clockMs + 150;
    }

    /// <summary>
    /// Called once, when the build task has finished or none was started. Reading Result on a
    /// faulted task throws, and that is treated like an empty result: the guest sees an apology and
    /// no photo is set.
    /// </summary>
    private void FinishMotion()
    {
        MotionResult r = null;
        try { r = motionTask?.Result; } catch { }
        motionTask = null;
        if (r == null || r.Frames.Count == 0)
        {
            Notice("Sorry, that one didn't work", 3000);
            return;
        }
        Session.MotionFrames = r.Frames;
        // A builder that made no GIF or no video leaves that one empty, so nothing offers it.
        Session.MotionGif = r.Gif ?? "";
        Session.MotionVideo = r.Video ?? "";
        // A boomerang's middle frame stands in for the photo; a GIF keeps every frame.
        Session.RawPhotos = Session.Boomerang ? new List<string> { r.Frames[r.Frames.Count / 2] } : r.Frames.ToList();
        // The motion result is composed like a photo, so the print template applies to it as well.
        ComposeFinal();
        bus.Publish(EventType.OutputReady, r.Gif);
    }

    /// <summary>
    /// Picks the frame to show from the running clock. A boomerang of 4 frames has 6 steps showing
    /// frames 0, 1, 2, 3, 2, 1. At i = 4, steps - i gives frame 2, so neither end frame is shown
    /// twice.
    /// </summary>
    private string MotionFrame()
    {
        var f = Session.MotionFrames;
        if (f.Count == 1) return f[0];
        // A boomerang plays forwards then back without repeating the end frames.
        int steps = Session.Boomerang ? 2 * f.Count - 2 : f.Count;
        int play = Session.Boomerang ? BoomerangPlayMs : GifPlayMs;
        int i = (int)(clockMs / play) % steps;
        return f[i < f.Count ? i : steps - i];
    }

    public bool ChoosingBackground => bgPick;

    /// <summary>
    /// Green screen needs the setting and at least one background from the service.
    /// </summary>
    private bool GreenOn => settings.GreenScreen && svc.GreenScreen?.Backgrounds?.Count > 0;
    /// Keyed shots only once a background has been chosen.
    private bool GreenActive => GreenOn && Session.Background != "";

    /// <summary>
    /// Runs a chosen mode through its lead-in: background choice, then the guest form, then start.
    /// With a single background it is chosen without asking. With several, RenderBackgrounds shows
    /// them and runs the rest of the chain on a tap.
    /// </summary>
    private void Begin(System.Action start)
    {
        System.Action go = () => AskForm(start);
        if (!GreenOn) { go(); return; }
        var bgs = svc.GreenScreen.Backgrounds;
        if (bgs.Count == 1) { Session.Background = bgs[0]; go(); return; }
        bgPick = true;
        bgThen = go;
    }

    /// True while the guest form is up.
    public bool FillingForm => formOpen;
    public bool FormTyping => formEdit >= 0;

    /// <summary>
    /// Tick boxes start as "no" and other fields as "". FinishForm treats both as unanswered.
    /// </summary>
    private void AskForm(System.Action start)
    {
        if (!settings.FormEnabled || Fields.Count == 0) { start(); return; }
        Session.FormAnswers = Fields.Select(f => f.Kind == "Tick box" ? "no" : "").ToArray();
        formOpen = true; formThen = start; formEdit = -1;
    }

    /// <summary>
    /// On Continue, the first required field that is empty or unticked shows a notice and keeps the
    /// form open. Email and phone answers are copied to the session so the share keyboards open
    /// with them. Skip blanks every answer.
    /// </summary>
    private void FinishForm(bool skipped)
    {
        var fields = Fields;
        if (!skipped)
            for (int i = 0; i < fields.Count; i++)
            {
                string a = Session.FormAnswers[i];
                if (fields[i].Required && (a == "" || a == "no"))
                {
                    Notice("Please fill in " + fields[i].Label, 4000);
                    return;
                }
                // An email or phone answer is offered again on the share keyboards.
                if (fields[i].Kind == "Email" && a != "") Session.FormEmail = a;
                if (fields[i].Kind == "Phone" && a != "") Session.FormPhone = a;
            }
        else
            Session.FormAnswers = Session.FormAnswers.Select(_ => "").ToArray();

        var then = formThen;
        formOpen = false; formThen = null; formEdit = -1;
        // The continuation runs before the answers are saved. When the mode's first step starts
        // the session, that is what creates Session.Dir. If the first step is a choosing screen,
        // Dir stays "" and nothing is written.
        then?.Invoke();

        // The answers are kept with the session's photos.
        if (!skipped && Session.Dir != "")
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(Session.Dir, "form.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        session = Session.Id,
                        time = System.DateTime.Now.ToString("s"),
                        @event = settings.EventName,
                        answers = fields.Select((f, i) => new { field = f.Label, kind = f.Kind, answer = Session.FormAnswers[i] })
                    }));
            }
            catch (System.IO.IOException) { Alert("The guest form couldn't be saved"); }
        // Analytics receives only how many fields were filled and each tick box's value, never the
        // typed answers.
        Emit(skipped ? "FormSkipped" : "FormCompleted",
            skipped ? null : new { fields = Session.FormAnswers.Count(a => a != "" && a != "no"),
                                   answers = fields.Select((f, i) => (f, i)).Where(x => x.f.Kind == "Tick box")
                                                   .Select(x => Session.FormAnswers[x.i] == "yes").ToArray() });
    }

    /// <summary>
    /// Each field is one row, stacked from y0 by the row height plus the gap. Tick boxes draw a box
    /// with a tappable caption. Other fields draw a label and a box that opens the form keyboard.
    /// The footer offers Back, Skip when allowed, and Continue.
    /// </summary>
    private void RenderForm(IRenderSurface g)
    {
        var fields = Fields;
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText(settings.FormTitle, 0.5f, 0.05f, 48, 0xFFFFFFFF);

        // A tall screen gives the labels more of its width.
        bool tall = g.Aspect < 1;
        float h = SH(g, 0.095f), gap = SH(g, 0.025f);
        float y0 = 0.17f;
        float x0 = tall ? 0.06f : 0.12f, labelW = tall ? 0.36f : 0.30f;
        float x1 = x0 + labelW + 0.02f;
        float w = (tall ? 0.94f : 0.88f) - x1;

        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            float y = y0 + i * (h + gap);
            // A copy of the loop variable, so each button's closure keeps its own field index.
            int n = i;
            if (f.Kind == "Tick box")
            {
                bool on = Session.FormAnswers[i] == "yes";
                var box = new NRect(x0, y, SW(g, 0.06f), h);
                Button(g, box, on ? "✓" : "", on ? Green : Slate, 40,
                    () => Session.FormAnswers[n] = on ? "no" : "yes");
                g.DrawTextBlock(f.Label + (f.Required ? " *" : ""), x0 + SW(g, 0.08f), y + h * 0.2f,
                    x1 + w - x0 - SW(g, 0.08f), 28);
                // Tapping the caption ticks the box too.
                buttons.Add(new ScreenButton(f.Label, new NRect(x0 + SW(g, 0.08f), y,
                    x1 + w - x0 - SW(g, 0.08f), h), () => Session.FormAnswers[n] = on ? "no" : "yes"));
            }
            else
            {
                g.DrawTextBlock(f.Label + (f.Required ? " *" : ""), x0, y + h * 0.25f, labelW, 30);
                string v = Session.FormAnswers[i];
                var box = new NRect(x1, y, w, h);
                ThemedBox(g, box, f.Kind == "Phone" ? "field_phone" : "field_email",
                    v == "" ? "Tap to type" : v, 32);
                // Setting formEdit is all it takes. On the next frame Render sees it and shows
                // RenderFormKeyboard instead.
                buttons.Add(new ScreenButton(f.Label, box, () => formEdit = n));
            }
        }

        if (settings.FormNote.Trim() != "")
            g.DrawTextBlock(settings.FormNote, 0.10f, 0.77f, 0.8f, 22);

        bool allOptional = !fields.Any(f => f.Required);
        var row = new List<(string Label, uint Color, System.Action Tap)>
        {
            ("‹ Back", Slate, () => { formOpen = false; formThen = null; formEdit = -1; })
        };
        // Skip is offered only when no field is required.
        if (allOptional) row.Add(("Skip", Slate, () => FinishForm(true)));
        row.Add(("Continue", Green, () => FinishForm(false)));
        ButtonRow(g, 0.85f, 0.20f, 0.10f, 32, row.ToArray());
    }

    /// A keyboard for filling in one field of the guest form.
    private void RenderFormKeyboard(IRenderSurface g)
    {
        // Edits Session.FormAnswers in place for the field in formEdit. Letter keys stop at 80
        // characters. Done validates, tidies the value and returns to the form.
        var field = Fields[formEdit];
        int i = formEdit;
        string text = Session.FormAnswers[i];
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText(field.Label, 0.5f, 0.05f, 42, 0xFFFFFFFF);

        float boxW = System.Math.Min(0.92f, SW(g, 0.7f));
        float boxH = SH(g, 0.09f);
        ThemedBox(g, new NRect((1 - boxW) / 2, 0.14f, boxW, boxH), "field_email", text == "" ? " " : text, 36);

        // Ten keys to a row, scaled down when the screen is too narrow for them.
        float scale = FitScale(10, SW(g, 0.072f), SW(g, 0.008f));
        float keyW = SW(g, 0.072f) * scale, keyH = SH(g, 0.105f) * scale, gap = SW(g, 0.008f) * scale;
        float boxBottom = 0.16f + boxH;
        float gridTop = boxBottom + SH(g, 0.06f);
        for (int row = 0; row < KeyRows.Length; row++)
        {
            string letters = KeyRows[row];
            float start = (1 - (letters.Length * keyW + (letters.Length - 1) * gap)) / 2;
            for (int j = 0; j < letters.Length; j++)
            {
                string ch = letters[j].ToString();
                KeyButton(g, new NRect(start + j * (keyW + gap), gridTop + row * (keyH + SH(g, 0.008f)), keyW, keyH),
                    ch, Keys?.Key(ch), Slate, 32, () => { if (Session.FormAnswers[i].Length < 80) Session.FormAnswers[i] += ch; });
            }
        }

        var actions = new List<(string Label, uint Color, System.Action Tap)>();
        // Email fields get a .com key. Other fields get Space, which adds nothing at the start or
        // after another space.
        if (field.Kind == "Email") actions.Add((".com", Slate, () => Session.FormAnswers[i] += ".com"));
        else actions.Add(("Space", Slate, () =>
        {
            if (Session.FormAnswers[i] != "" && !Session.FormAnswers[i].EndsWith(' ')) Session.FormAnswers[i] += " ";
        }));
        actions.Add(("Delete", Slate, () =>
        {
            if (Session.FormAnswers[i].Length > 0) Session.FormAnswers[i] = Session.FormAnswers[i][..^1];
        }));
        actions.Add(("Done", Green, () =>
        {
            // Email answers are checked and replaced by the tidied address from Contact.Check.
            // Phone answers are checked against the WhatsApp country code but kept as typed. Any
            // error keeps the keyboard open.
            string value = Session.FormAnswers[i].Trim(), clean = null;
            if (value != "" && field.Kind == "Email")
            {
                string err = Contact.Check("Email", value, "", out clean, out _);
                if (err != null) { Notice(err, 5000); return; }
            }
            if (value != "" && field.Kind == "Phone")
            {
                string err = Contact.Check("Text", value, settings.WhatsAppCountryCode, out _, out _);
                if (err != null) { Notice(err, 5000); return; }
            }
            // Text answers get a capital at the start of each word.
            Session.FormAnswers[i] = field.Kind == "Text"
                ? string.Join(' ', value.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => char.ToUpperInvariant(w[0]) + w[1..]))
                : field.Kind == "Email" && value != "" ? clean : value;
            formEdit = -1;
        }));
        // Placed just below the fourth key row, using the same key height and row gap as the grid.
        ActionRow(g, gridTop + 4 * (keyH + SH(g, 0.008f)) + SH(g, 0.02f), 0.16f, 0.105f, 30, actions.ToArray());
    }

    /// The green-screen backgrounds, shown as pictures to choose between.
    private void RenderBackgrounds(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText("Choose your background", 0.5f, 0.05f, 52, 0xFFFFFFFF);
        var bgs = svc.GreenScreen.Backgrounds.Take(8).ToList();
        // Two columns on a tall screen, up to four on a wide one.
        int cols = g.Aspect < 1 ? 2 : System.Math.Min(4, bgs.Count);
        int rows = (bgs.Count + cols - 1) / cols;
        float top = 0.17f, usable = 0.62f, gap = 0.02f;
        float tw = (0.9f - gap * (cols - 1)) / cols, th = (usable - gap * (rows - 1)) / rows;
        for (int i = 0; i < bgs.Count; i++)
        {
            var cell = new NRect(0.05f + (i % cols) * (tw + gap), top + (i / cols) * (th + gap), tw, th);
            // Each thumbnail is fitted at 16:9 inside its cell, leaving room underneath for the
            // name.
            var r = Fit(cell.X, cell.Y, cell.W, cell.H - SH(g, 0.06f), 16f / 9f, g.Aspect);
            g.DrawRect(r.X - 0.003f, r.Y - SH(g, 0.005f), r.W + 0.006f, r.H + SH(g, 0.01f), 0xFFFFFFFF);
            g.DrawImageFile(bgs[i], r.X, r.Y, r.W, r.H);
            // The caption is the file name with underscores and hyphens as spaces. The same name
            // is sent with the analytics event.
            string name = System.IO.Path.GetFileNameWithoutExtension(bgs[i]).Replace('_', ' ').Replace('-', ' ');
            g.DrawText(name, cell.X + cell.W / 2, r.Y + r.H + SH(g, 0.012f), 26, 0xFFFFFFFF);
            var bg = bgs[i];
            buttons.Add(new ScreenButton(name, cell, () =>
            {
                Session.Background = bg;
                Emit("BackgroundSelected", new { background = name });
                // The flags are cleared before the continuation runs, because the continuation may
                // open the guest form and set new state.
                var then = bgThen; bgPick = false; bgThen = null; then?.Invoke();
            }));
        }
        Button(g, new NRect(0.05f, 0.86f, SW(g, 0.14f), SH(g, 0.09f)), "‹ Back", Slate, 30,
               () => { bgPick = false; bgThen = null; });
    }

    private void StartAi()
    {
        // Keeping the flow in aiFlow lets Template() recognise it and pick Settings.AiTemplate.
        active = aiFlow = AiFlow();
        aiStyle = null;                               // a fresh visit must ask again
        aiSurprise = false;
        aiPage = 0;
        aiQueued = false;
        EnterIndex(0);
    }

    /// <summary>
    /// Called from the AI picker's Back button. A workflow without a Selection step has nowhere to
    /// return to, so the whole session restarts.
    /// </summary>
    private void BackToSelection()
    {
        // Backing out of the picker returns to the mode choice, not the booth
        // attract screen, so a mis-tap is one step back rather than a full reset.
        active = settings.Workflow;
        int sel = IndexOf(active, s => s.Feature == FeatureType.Selection);
        if (sel < 0) { Restart(); return; }
        EnterIndex(sel);
    }

    /// <summary>
    /// "Colour" uses the unfiltered first photo itself, since thumbsFor holds its path. Other
    /// filters come from the thumbnail task once it has succeeded, and are "" before that.
    /// </summary>
    private string FilterThumb(string filter)
    {
        if (filter == "Colour") return thumbsFor;
        var t = thumbTask;
        return t is { IsCompletedSuccessfully: true } && t.Result.TryGetValue(filter, out var p) ? p : "";
    }

    /// <summary>
    /// Draws one card per filter, picture above caption, in a single column or two columns, with
    /// the chosen filter outlined. Tapping a card sets the filter and recomposes the final image.
    /// </summary>
    private void RenderFilterButtons(IRenderSurface g, List<string> filters, NRect area, bool column)
    {
        // A filter whose thumbnail couldn't be made is left out.
        var shown = filters.Where(f =>
        {
            var t = thumbTask;
            // While thumbnails are being made every filter is shown. Once they are done, a filter
            // whose thumbnail came back "" is hidden. "Colour" is never in the dictionary and so
            // always stays.
            return t == null || !t.IsCompletedSuccessfully || !t.Result.TryGetValue(f, out var p) || p != "";
        }).ToList();
        if (shown.Count < 2) return;            // two is a choice, one is nothing to choose between
        int n = shown.Count, cols = column ? 1 : 2, rows = (n + cols - 1) / cols;
        float gap = SH(g, 0.015f), labelH = SH(g, 0.045f);
        float w = (area.W - (cols - 1) * gap) / cols, h = (area.H - (rows - 1) * gap) / rows;
        for (int i = 0; i < n; i++)
        {
            string f = shown[i];
            bool on = f == Session.Filter;
            var cell = new NRect(area.X + (i % cols) * (w + gap), area.Y + (i / cols) * (h + gap), w, h);
            var pic = new NRect(cell.X, cell.Y, cell.W, System.Math.Max(0.02f, cell.H - labelH));
            float ring = SH(g, 0.006f);
            if (on) g.DrawRect(pic.X - ring, pic.Y - ring, pic.W + 2 * ring, pic.H + 2 * ring, Blue);
            g.DrawRect(pic.X, pic.Y, pic.W, pic.H, 0x1E293BFF);
            string thumb = FilterThumb(f);
            if (thumb != "") g.DrawImageFile(thumb, pic.X, pic.Y, pic.W, pic.H);
            // The selected card shows zero to three dots, changing every 350 ms, while its compose
            // runs.
            if (on && Composing) g.DrawText(new string('•', (int)(clockMs / 350) % 4),
                pic.X + pic.W / 2, pic.Y + pic.H / 2 - SH(g, 0.03f), 44, 0xFFFFFFFF);
            g.DrawText(on ? f + " ✓" : f, cell.X + cell.W / 2, pic.Y + pic.H + SH(g, 0.006f),
                       on ? 26 : 24, 0xFFFFFFFF);
            buttons.Add(new ScreenButton(f, cell, () =>
            {
                // Taps are ignored while a compose is running, because ComposeFinal would drop the
                // request anyway.
                if (Composing || Session.Filter == f) return;
                Session.Filter = f;
                Emit("FilterSelected", new { filter = f });
                ComposeFinal();
            }));
        }
    }

    /// The composed photo with its retake buttons, and the filters as pictures of the shot.
    private void RenderReview(IRenderSurface g)
    {
        LayoutHeader(g, "review/Header", "How does it look?", 44);
        var retakeReg = Reg("review/Retake Button");
        var filters = Filters;
        bool portrait = g.Aspect < 1f;
        var area = filters.Count == 0 ? new NRect(0.08f, 0.11f, 0.84f, 0.72f)
            : portrait ? new NRect(0.08f, 0.10f, 0.84f, 0.48f)
            : new NRect(0.04f, 0.11f, 0.64f, 0.72f);
        if (filters.Count > 0)
            RenderFilterButtons(g, filters,
                portrait ? new NRect(0.12f, 0.6f, 0.76f, 0.24f)
                         : new NRect(0.73f, 0.11f, 0.22f, 0.72f), !portrait);

        if (Session.FinalImage != "")
        {
            var tpl = Template();
            // The final image is fitted at the template's own aspect. Its retake buttons are
            // placed over the fitted rectangle.
            var fit = Fit(area.X, area.Y, area.W, area.H, (float)tpl.Width / System.Math.Max(1, tpl.Height), g.Aspect);
            g.DrawImageFile(Session.FinalImage, fit.X, fit.Y, fit.W, fit.H);
            // Slot positions are in template pixels and are mapped onto the fitted image. Example:
            // a slot at x = 100 in a 1000-wide template, on a fit starting at 0.1 and 0.4 wide,
            // sits at 0.1 + 0.1 × 0.4 = 0.14.
            var slots = tpl.Slots(Session.RawPhotos.Count);
            for (int i = 0; retakeReg.On && i < System.Math.Min(slots.Count, Session.RawPhotos.Count); i++)
            {
                var s = slots[i];
                float x = fit.X + (float)(s.X / tpl.Width) * fit.W, y = fit.Y + (float)(s.Y / tpl.Height) * fit.H;
                float w = (float)(s.W / tpl.Width) * fit.W, ht = (float)(s.H / tpl.Height) * fit.H;
                // A retake button is at most 90% of its slot's width and 35% of its height, and
                // never larger than the layout region converted to screen units.
                float bw = System.Math.Min(w * 0.9f, (float)(retakeReg.W / settings.LayoutWidth));
                float bh = System.Math.Min(ht * 0.35f, (float)(retakeReg.H / settings.LayoutHeight));
                int n = i;
                LayoutButton(g, retakeReg, new NRect(x + (w - bw) / 2, y + ht - bh - 0.012f, bw, bh),
                    Session.RawPhotos.Count > 1 ? $"Retake {i + 1}" : "Retake", 0x0F172AD9, 22,
                    () => Retake(n));
            }
        }
        var continueReg = Reg("review/Continue Button");
        LayoutButton(g, continueReg, R(continueReg), "Continue", Green, 34, () =>
        {
            // Continue waits for the compose to finish, so the next step does not start before the
            // final image is ready.
            if (Composing) return;
            Emit("ContinueClicked", new { filter = Session.Filter });
            Advance();
        });
    }

    /// The final photo and the ways to take it away.
    private void RenderResult(IRenderSurface g)
    {
        LayoutHeader(g, "result/Header", Session.IsMotion
            ? (Session.Boomerang ? "Your boomerang is ready!" : "Your GIF is ready!")
            : "Your photo is ready!", 48);
        // A motion session shows its looping frames. A photo session shows the final image, or the
        // last raw shot when composing failed or hasn't finished.
        string img = Session.IsMotion ? MotionFrame()
            : Session.FinalImage != "" ? Session.FinalImage
            : Session.RawPhotos.LastOrDefault() ?? "";
        var photoReg = Reg("result/Photo");

        // The photo grows into its place as the screen comes up.
        float open = (float)System.Math.Clamp(elapsedMs / 350, 0, 1);
        float ease = 1 - (1 - open) * (1 - open) * (1 - open);
        if (img != "" && photoReg.On)
        {
            var final = R(photoReg);
            var drop = new NRect(0.12f, 0.14f, 0.76f, 0.78f);
            var shown = new NRect(drop.X + (final.X - drop.X) * ease, drop.Y + (final.Y - drop.Y) * ease,
                                  drop.W + (final.W - drop.W) * ease, drop.H + (final.H - drop.H) * ease);
            g.DrawImageFile(img, shown.X, shown.Y, shown.W, shown.H);
        }

        // The rest waits until the photo has landed.
        if (open < 1) return;

        // The session id is the time it began; it goes under the photo with the event's name.
        if (photoReg.On && System.DateTime.TryParseExact(
                Session.Id, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var taken))
        {
            var pb = R(photoReg);
            string date = $"{taken:ddd HH:mm} · Session {Session.Id}"
                + (settings.EventName.Trim() != "" ? " · " + settings.EventName.Trim() : "");
            g.DrawText(date, pb.X + pb.W / 2, pb.Y + pb.H + SH(g, 0.008f), 20, 0x94A3B8FF);
        }

        // Shared by the first print, the retry and "Print another". It goes through the
        // print-style choice when a black-and-white copy is on offer.
        void RequestPrint()
        {
            Emit("PrintRequested");
            if (OfferPrintStyle) OpenPrintStyle();
            else PrintOrAskCopies();
        }

        // Each named button knows its own region, which the layout can move.
        var printReg = Reg("result/Print Button");
        var emailReg = Reg("result/Email Button");
        var waReg = Reg("result/WhatsApp Button");
        var textReg = Reg("result/Text Button");
        var doneReg = Reg("result/Done Button");
        // Each entry holds the button's region, whether it is shown, and how to draw it. The draw
        // action receives the rectangle after CloseUp has packed the row.
        var resultButtons = new[]
        {
            (printReg, !Session.IsMotion && settings.PrintingEnabled && svc.Printer != null && printReg.On,
             (System.Action<NRect>)(r =>
                {
                    int done = Session.PrintCount;
                    if (Session.Printing) Button(g, r, "Printing…", Slate, 34, () => { });
                    else if (Session.PrintError != "") Button(g, r, "Print problem: ask our host",
                                                              Amber, 26, () => { });
                    else if (Session.PrintRetry)
                    {
                        g.DrawRect(r.X, r.Y, r.W, r.H, Amber);
                        g.DrawText("Try again", r.X + r.W / 2, r.Y + r.H * 0.3f - SH(g, 0.015f), 30, 0xFFFFFFFF);
                        g.DrawText("That didn't print", r.X + r.W / 2, r.Y + r.H * 0.66f - SH(g, 0.012f), 22, 0xFFFFFFFF);
                        buttons.Add(new ScreenButton("Try again", r, RequestPrint));
                    }
                    else if (done == 0) LayoutButton(g, printReg, r, "Print", Blue, 34, RequestPrint);
                    else if (done < PrintsAllowed)
                    {
                        g.DrawRect(r.X, r.Y, r.W, r.H, Blue);
                        g.DrawText("Print another", r.X + r.W / 2, r.Y + r.H * 0.3f - SH(g, 0.015f), 30, 0xFFFFFFFF);
                        g.DrawText($"{done} of {PrintsAllowed} printed", r.X + r.W / 2, r.Y + r.H * 0.66f - SH(g, 0.012f), 22, 0xFFFFFFFF);
                        buttons.Add(new ScreenButton("Print another", r, RequestPrint));
                    }
                    else Button(g, r, "Printed ✓", Slate, 34, () => { });
                })),
            (emailReg, CanEmail && emailReg.On,
             (System.Action<NRect>)(r => SendButton(g, emailReg, r, "Email", "Email", "Emailed ✓", Blue,
                () => RequireConsent(() => { emailEntry = true; emailText = Session.FormEmail; })))),
            (waReg, waReg.On && (Session.IsMotion ? CanMotionWhatsApp && Session.MotionVideo != "" : CanWhatsApp),
             (System.Action<NRect>)(r => SendButton(g, waReg, r, "WhatsApp", "WhatsApp", "Sent ✓", WhatsAppTeal,
                () => OpenPhone(false)))),
            (textReg, CanText && textReg.On,
             (System.Action<NRect>)(r => SendButton(g, textReg, r, "Text", "Text me", "Texted ✓", Blue,
                () => OpenPhone(true)))),
            (doneReg, true, (System.Action<NRect>)(r => LayoutButton(g, doneReg, r, "Done", Green, 34, () =>
            {
                thanksUntil = clockMs + 3000;
                Emit("DoneClicked", null);
            })))
        };
        var lay = CloseUp(resultButtons.Select(v => (R(v.Item1), v.Item2)).ToList());
        for (int i = 0; i < resultButtons.Length; i++)
            if (resultButtons[i].Item2) resultButtons[i].Item3(lay[i]);

        // The QR code is how the guest takes the photo home without typing anywhere.
        var qrReg = Reg("result/QR Code");
        // The QR code comes from StartGallery. While the gallery page is not yet live, its caption
        // says so.
        if (Session.QrImage != "" && qrReg.On)
        {
            var qrR = R(qrReg);
            g.DrawRect(qrR.X, qrR.Y, qrR.W, qrR.H, 0xFFFFFFFF);
            g.DrawImageFile(Session.QrImage, qrR.X, qrR.Y, qrR.W, qrR.H);
            // Until the gallery page is live the hint says it's on its way.
            bool ready = PagePublished();
            string hint = ready ? "Scan for your photos" : "Scan now · ready in a moment";
            float hintSize = ready ? 24 : 22;
            float hintY = qrR.Y + qrR.H + SH(g, 0.01f);

            // The first hint fades into the second after three seconds.
            double a = System.Math.Clamp((elapsedMs - 3000) / 1000.0, 0, 1);
            if (a < 1) g.DrawText("Point your phone's camera here",
                OnScreenX(g, qrR.X + qrR.W / 2, "Point your phone's camera here", 24), hintY, 24,
                0xFFFFFF00 | (uint)(255 * (1 - a)));
            if (a > 0) g.DrawText(hint, OnScreenX(g, qrR.X + qrR.W / 2, hint, hintSize), hintY,
                hintSize, 0xFFFFFF00 | (uint)(255 * a));
        }
    }

    /// A caption centred under its column, pulled in off the edge of the screen when
    /// the column is near it, so the ends of the text are never clipped.
    private static float OnScreenX(IRenderSurface g, float x, string text, float size)
    {
        float halfEm = text.Length * size * 0.26f / 1080f * System.Math.Min(1f, 1f / g.Aspect);
        float inset = halfEm + 0.015f;
        return inset >= 0.5f ? 0.5f : System.Math.Clamp(x, inset, 1 - inset);
    }

    /// <summary>
    /// Before any send on a channel this is an ordinary button. After one, it shows the masked last
    /// recipient and still reopens the entry screen, until the channel's limit is reached and the
    /// button does nothing.
    /// </summary>
    private void SendButton(IRenderSurface g, ScreenRegion reg, NRect r, string channel,
        string label, string doneLabel, uint color, System.Action onTap)
    {
        // Once sent, the button shows who it last went to; at the limit it does nothing.
        var sent = Session.Sent.LastOrDefault(s => s.Channel == channel);
        // Sent holds (Channel, To) pairs. LastOrDefault yields a default pair with a null To when
        // nothing has gone out on this channel.
        if (sent.To == null) { LayoutButton(g, reg, r, label, color, 34, onTap); return; }
        bool full = AtLimit(channel);
        string shown = full ? "Limit reached" : Contact.Mask(channel, sent.To);
        g.DrawRect(r.X, r.Y, r.W, r.H, full ? 0x1E293BFFu : Slate);
        g.DrawText(doneLabel, r.X + r.W / 2, r.Y + r.H * 0.3f - SH(g, 0.015f), 30, 0xFFFFFFFF);
        g.DrawText(shown, r.X + r.W / 2, r.Y + r.H * 0.66f - SH(g, 0.012f), 22,
                   full ? 0xCBD5E1FF : 0xFFFFFFFF);
        buttons.Add(new ScreenButton(doneLabel + " " + shown, r, full ? () => { } : onTap));
    }

    /// Buttons that share a row or a column close up around the ones that are hidden.
    private static NRect[] CloseUp(IReadOnlyList<(NRect Rect, bool Shown)> items)
    {
        var result = items.Select(i => i.Rect).ToArray();
        var placed = new bool[items.Count];
        for (int c = 0; c < items.Count; c++)
        {
            if (placed[c]) continue;
            var a = items[c].Rect;
            var row = Enumerable.Range(0, items.Count)
                .Where(j => !placed[j] && Near(items[j].Rect.Y, a.Y) && Near(items[j].Rect.H, a.H))
                .OrderBy(j => items[j].Rect.X).ToList();
            var column = Enumerable.Range(0, items.Count)
                .Where(j => !placed[j] && Near(items[j].Rect.X, a.X) && Near(items[j].Rect.W, a.W))
                .OrderBy(j => items[j].Rect.Y).ToList();
            // Each region joins the larger of its row and column group. On a tie the row wins.
            bool across = row.Count >= column.Count;
            var group = across ? row : column;
            foreach (int j in group) placed[j] = true;
            // A region alone in its group, or a group with nothing hidden, keeps its layout
            // position.
            if (group.Count < 2 || group.All(j => items[j].Shown)) continue;

            var shown = group.Where(j => items[j].Shown).ToList();
            if (across)
            {
                float gap = Gap(r => r.X, r => r.W);
                float total = shown.Sum(j => items[j].Rect.W) + gap * (shown.Count - 1);
                var first = items[group[0]].Rect;
                var last = items[group[group.Count - 1]].Rect;
                // Example: three 0.2-wide buttons at x = 0.1, 0.4 and 0.7 with the middle one
                // hidden. The gap is 0.1, the total 0.5, and the span's centre 0.5, so the two
                // shown move to 0.25 and 0.55.
                float x = (first.X + last.X + last.W) / 2f - total / 2f;
                foreach (int j in shown)
                {
                    result[j] = items[j].Rect with { X = x };
                    x += items[j].Rect.W + gap;
                }
            }
            else
            {
                float gap = Gap(r => r.Y, r => r.H);
                float y = items[group[0]].Rect.Y;
                foreach (int j in shown)
                {
                    result[j] = items[j].Rect with { Y = y };
                    y += items[j].Rect.H + gap;
                }
            }

            // The smallest space between neighbours in the group, as laid out.
            float Gap(System.Func<NRect, float> start, System.Func<NRect, float> size) =>
                System.Math.Max(0f, Enumerable.Range(1, group.Count - 1).Min(k =>
                    start(items[group[k]].Rect) - (start(items[group[k - 1]].Rect) + size(items[group[k - 1]].Rect))));
        }
        return result;
    }

    /// <summary>
    /// Asks the outbox at most every two seconds. Once the page is live the answer is kept and
    /// never asked again this session.
    /// </summary>
    private bool PagePublished()
    {
        if (!pagePublished && clockMs - pageCheckedAt > 2000)
        {
            pageCheckedAt = clockMs;
            pagePublished = svc.Outbox?.IsPublished(Session.Id) ?? false;
        }
        return pagePublished;
    }

    /// How many prints one session may make, one to five.
    private int PrintsAllowed => System.Math.Clamp(settings.PrintsPerSession, 1, 5);

    /// How many copies a guest may ask for at once.
    private int GuestCopiesMax => System.Math.Clamp(settings.GuestCopiesUpTo, 1, 6);

    /// <summary>
    /// A stepper for copies, from 1 up to GuestCopiesMax, beside a preview. The printer named is
    /// the mode's profile printer, falling back to the default printer name.
    /// </summary>
    private void RenderCopies(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText("How many prints?", 0.5f, 0.06f, 48, 0xFFFFFFFF);
        bool tall = g.Aspect < 1;
        var tpl = Template();
        var area = tall ? new NRect(0.15f, 0.16f, 0.7f, 0.36f) : new NRect(0.1f, 0.2f, 0.4f, 0.56f);
        var fit = Fit(area.X, area.Y, area.W, area.H, (float)tpl.Width / System.Math.Max(1, tpl.Height), g.Aspect);
        string img = Session.FinalImage != "" ? Session.FinalImage : Session.RawPhotos.LastOrDefault() ?? "";
        if (img != "")
        {
            g.DrawRect(fit.X - 0.004f, fit.Y - SH(g, 0.007f), fit.W + 0.008f, fit.H + SH(g, 0.014f), 0xFFFFFFFF);
            g.DrawImageFile(img, fit.X, fit.Y, fit.W, fit.H);
        }
        float cx = tall ? 0.5f : 0.74f, y = tall ? 0.57f : 0.3f;
        float h = SH(g, 0.12f), w = SW(g, 0.08f);
        Button(g, new NRect(cx - w * 1.9f, y, w, h), "−", copiesChosen > 1 ? Slate : 0x1E293BFFu, 48,
               () => copiesChosen = System.Math.Max(1, copiesChosen - 1));
        g.DrawText(copiesChosen.ToString(), cx, y + h / 2 - SH(g, 0.05f), 72, 0xFFFFFFFF);
        Button(g, new NRect(cx + w * 0.9f, y, w, h), "+", copiesChosen < GuestCopiesMax ? Slate : 0x1E293BFFu, 48,
               () => copiesChosen = System.Math.Min(GuestCopiesMax, copiesChosen + 1));
        int mode = System.Array.IndexOf(settings.ModeWorkflows, active);
        string printer = mode >= 0 && mode < settings.PrintProfiles.Length && settings.PrintProfiles[mode].Printer != ""
            ? settings.PrintProfiles[mode].Printer
            : settings.PrinterName;
        g.DrawText($"{copiesChosen} print{(copiesChosen == 1 ? "" : "s")}" + (printer != "" ? " on " + printer : ""),
                   cx, y + h + SH(g, 0.03f), 26, 0xFFFFFFFF);
        float bw = SW(g, 0.16f), bh = SH(g, 0.11f), by = tall ? 0.8f : 0.66f, gap = SW(g, 0.02f);
        Button(g, new NRect(cx - bw - gap / 2, by, bw, bh), "Cancel", Slate, 32, () => copiesOpen = false);
        // The chosen count is copied into n, so the closure prints the number shown on the button
        // this frame.
        int n = copiesChosen;
        Button(g, new NRect(cx + gap / 2, by, bw, bh), $"Print {n}", Green, 32, () =>
        {
            copiesOpen = false;
            DoPrint(n);
            Notice($"Printing {n}… ready in about a minute", 4000);
        });
    }

    /// <summary>
    /// Opens the copies stepper only when guests may choose more than one. Otherwise it prints the
    /// configured number straight away.
    /// </summary>
    private void PrintOrAskCopies()
    {
        if (GuestCopiesMax > 1) { copiesOpen = true; copiesChosen = 1; return; }
        DoPrint();
        Notice("Printing… your print will be ready in about a minute", 4000);
    }

    /// A colour print can also be had in black and white.
    private bool OfferPrintStyle => settings.PrintStyleChoice && !Session.IsMotion && Session.Filter == "Colour"
        && Session.FinalImage != "" && svc.Imaging != null && !Composing;

    /// <summary>
    /// Gives the black-and-white file once its render has finished successfully for this session,
    /// and "" before then or after a failure.
    /// </summary>
    private string MonoPrint => ReferenceEquals(styleFor, Session)
        && styleTask is { IsCompletedSuccessfully: true, Result: true } ? styleOut : "";

    /// <summary>
    /// Starts the black-and-white render the first time the style screen opens in a session. Later
    /// openings reuse that task. The guest's saved marks are burned in too, so it matches the
    /// colour print.
    /// </summary>
    private void OpenPrintStyle()
    {
        styleOpen = true;
        if (ReferenceEquals(styleFor, Session)) return;
        var imaging = svc.Imaging;
        var tpl = Template();
        var photos = Session.RawPhotos.ToList();
        string outPath = Path.Combine(Session.Dir, $"final_mono_{System.DateTime.Now:HHmmssfff}.png");
        styleFor = Session;
        styleOut = outPath;
        var finalMarks = Session.FinalMarks.ToList();
        styleTask = Task.Run(() => imaging.Compose(tpl, photos, outPath, Mono)
                                   && (finalMarks.Count == 0 || imaging.Annotate(outPath, finalMarks, outPath)));
    }

    /// <summary>
    /// Shows colour and black-and-white side by side. The black-and-white card shows dots and can't
    /// be tapped while it renders, and is left out if the render fails.
    /// </summary>
    private void RenderPrintStyle(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        var header = Reg("print/Flash - Header");
        if (header.File != "" && header.On) LayoutHeader(g, "print/Flash - Header", "Choose a print style", 48);
        else g.DrawText("Choose a print style", 0.5f, 0.06f, 48, 0xFFFFFFFF);
        bool tall = g.Aspect < 1;
        var tpl = Template();
        float aspect = (float)tpl.Width / System.Math.Max(1, tpl.Height);
        var task = styleTask;
        bool monoFailed = task != null && task.IsCompleted && (!task.IsCompletedSuccessfully || !task.Result);
        var cells = tall
            ? new[] { new NRect(0.15f, 0.14f, 0.7f, 0.3f), new NRect(0.15f, 0.48f, 0.7f, 0.3f) }
            : new[] { new NRect(0.08f, 0.17f, 0.39f, 0.58f), new NRect(0.53f, 0.17f, 0.39f, 0.58f) };
        var choices = new[] { ("Colour", Session.FinalImage, "Colour"), ("Black & white", MonoPrint, Mono) };
        for (int i = 0; i < choices.Length; i++)
        {
            var (label, img, filter) = choices[i];
            if (filter == Mono && monoFailed) continue;
            var cell = cells[i];
            var pic = Fit(cell.X, cell.Y, cell.W, cell.H - SH(g, 0.07f), aspect, g.Aspect);
            g.DrawRect(pic.X - 0.004f, pic.Y - SH(g, 0.007f), pic.W + 0.008f, pic.H + SH(g, 0.014f), 0xFFFFFFFF);
            if (img != "") g.DrawImageFile(img, pic.X, pic.Y, pic.W, pic.H);
            else g.DrawText(new string('•', (int)(clockMs / 350) % 4),
                pic.X + pic.W / 2, pic.Y + pic.H / 2 - SH(g, 0.03f), 44, 0x0F172AFF);
            g.DrawText(label, cell.X + cell.W / 2, pic.Y + pic.H + SH(g, 0.02f), 34, 0xFFFFFFFF);
            if (img == "") continue;
            buttons.Add(new ScreenButton(label, cell, () =>
            {
                styleOpen = false;
                // Choosing black and white makes it the session's filter and final image, so the
                // print and any later share use that file.
                if (filter == Mono)
                {
                    Session.Filter = Mono;
                    Session.FinalImage = img;
                    bus.Publish(EventType.OutputReady, img);
                }
                Emit("PrintStyleSelected", new { style = filter });
                PrintOrAskCopies();
            }));
        }
        float w = SW(g, 0.16f), h = SH(g, 0.1f);
        var cancel = Reg("print/Flash - Cancel");
        var r = R(cancel);
        // When the layout has a cancel clip and it draws, that clip is the Cancel button.
        // Otherwise a plain button is drawn.
        if (cancel.File != "" && g.DrawClip(cancel.File, r.X, r.Y, r.W, r.H))
        {
            buttons.Add(new ScreenButton("Cancel", r, () => styleOpen = false));
            return;
        }
        Button(g, new NRect(0.5f - w / 2, tall ? 0.84f : 0.83f, w, h), "Cancel", Slate, 32, () => styleOpen = false);
    }

    /// <summary>
    /// Sends the final image, or the last raw shot, to the printer chosen by the mode's profile. It
    /// does nothing while a job is running, after a lasting error, or once the limit is reached.
    /// The job runs on a worker, and its continuation updates the Session it began with, even if
    /// the guest has left.
    /// </summary>
    private void DoPrint(int? chosen = null)
    {
        string img = Session.FinalImage != "" ? Session.FinalImage : Session.RawPhotos.LastOrDefault() ?? "";
        var printer = svc.Printer;
        if (img == "" || printer == null || !settings.PrintingEnabled || Session.Printing
            || Session.PrintError != "" || Session.PrintCount >= PrintsAllowed) return;
        int mode = System.Array.IndexOf(settings.ModeWorkflows, active);
        // Motion and AI sessions are not in ModeWorkflows and get a default profile, so they use
        // the default printer without rotation.
        var profile = mode >= 0 && mode < settings.PrintProfiles.Length ? settings.PrintProfiles[mode] : new PrintProfile();
        lastPrint = img;
        lastPrinter = profile.Printer != "" ? profile.Printer : settings.PrinterName;
        lastRotation = (profile.Rotate90 ? 90 : 0) + (profile.Reverse ? 180 : 0);
        string name = lastPrinter;
        int rot = lastRotation;
        // Copies are the guest's choice, or the setting with at least one. One more is added
        // when ExtraCopy is on: with 2 chosen and the extra on, 3 go to the printer.
        int copies = (chosen ?? System.Math.Max(1, settings.PrintCopies)) + (settings.ExtraCopy ? 1 : 0);
        var sess = Session;
        sess.PrintError = "";
        sess.PrintRetry = false;
        sess.Printing = true;
        Emit("CopiesConfirmed", new { copies });
        Task.Run(() => printer.Print(img, copies, name, rot)).ContinueWith(t =>
        {
            // A thrown exception is turned into a not-queued result, so it counts as a failure
            // like any other.
            var result = t.IsFaulted ? PrintResult.NotQueued(t.Exception.GetBaseException().Message) : t.Result;
            // Notices are shown only while the job's session is still on screen. A reset session
            // still gets its print count updated.
            bool current = ReferenceEquals(sess, Session);
            svc.Events?.Emit(sess.Id, "PrintResult", new { queued = result.Queued, problem = result.Problem });
            if (result.Queued && result.Problem == null)
            {
                sess.PrintCount++;
                sess.Printed = true;
            }
            else if (!result.Queued && ++sess.PrintFailures < 2)
            {
                // The first failure offers the guest another go.
                sess.PrintRetry = true;
                if (current) Notice("That didn't print. Try again", 5000);
            }
            else
            {
                sess.PrintError = result.Problem ?? "The print didn't reach the printer";
                Alert((result.Queued ? "Print problem: " : "Print failed twice: ") + sess.PrintError);
                if (current) Notice("The printer needs a moment, so please ask our host", 6000);
            }
            // Cleared last, once the outcome is recorded, so the Print button never shows an idle
            // state with the outcome missing.
            sess.Printing = false;
        });
    }

    /// <summary>
    /// Motion sessions have no filters.
    /// </summary>
    private List<string> Filters
        => Session.IsMotion ? new() : PhotoFilters.Offered(settings);

    // Filter thumbnails, made in the background from the first photo.
    private System.Threading.Tasks.Task<Dictionary<string, string>> thumbTask;   // the whole strip at once
    private string thumbsFor = "";
    private System.Threading.Tasks.Task<bool> composeTask;
    private Session composeFor;
    private string composeOut = "";
    private double composeAt;

    /// <summary>
    /// Makes one thumbnail per filter from the first photo, at 360 pixels, on a worker. A new task
    /// starts only when the first photo's path changes, for example after the first shot is
    /// retaken.
    /// </summary>
    private void StartFilterThumbs()
    {
        var filters = Filters;
        string photo = Session.RawPhotos.FirstOrDefault() ?? "";
        if (filters.Count == 0 || photo == "" || svc.Imaging is not { } imaging) return;
        if (photo == thumbsFor && thumbTask != null) return;
        thumbsFor = photo;
        string dir = Session.Dir;

        thumbTask = System.Threading.Tasks.Task.Run(() => filters
            .Where(f => f != "Colour")
            .ToDictionary(f => f, f =>
            {
                // Each thumbnail is named after its filter and photo.
                string o = System.IO.Path.Combine(dir,
                    $"filter_{f.Replace(" ", "").Replace("&", "")}_{System.IO.Path.GetFileNameWithoutExtension(photo)}.png");
                return imaging.Thumbnail(photo, f, 360, o) ? o : "";
            }));
    }

    /// <summary>
    /// Starts composing the template from the raw photos with the chosen filter, then applies any
    /// saved marks. It needs photos and imaging, and does nothing while a compose for this session
    /// is running.
    /// </summary>
    private void ComposeFinal()
    {
        // Only one compose runs at a time for a session. A request while one is running is dropped,
        // which is why a filter tap during composing does nothing; one left by a reset session
        // never holds up the next guest's.
        if (Session.RawPhotos.Count == 0 || svc.Imaging == null || Composing) return;
        var imaging = svc.Imaging;
        var tpl = Template();
        var photos = Session.RawPhotos.ToList();
        string filter = Session.Filter;
        // A new time-stamped file each time, so the image on screen is never overwritten while it
        // is shown.
        string outPath = Path.Combine(Session.Dir, $"final_{System.DateTime.Now:HHmmssfff}.png");
        composeFor = Session;
        composeOut = outPath;
        composeAt = clockMs;
        var finalMarks = Session.FinalMarks.ToList();
        composeTask = Task.Run(() => imaging.Compose(tpl, photos, outPath, filter)
                                     && (finalMarks.Count == 0 || imaging.Annotate(outPath, finalMarks, outPath)));
    }

    /// <summary>
    /// True only while a task is held for the current session. A task left by a reset session
    /// doesn't count, so the next guest is not held up by it.
    /// </summary>
    private bool Composing => composeTask != null && ReferenceEquals(composeFor, Session);

    /// <summary>
    /// Called from Update once the compose task completes. A result for a session that has ended is
    /// discarded. On failure FinalImage keeps its old value and the host gets an alert, while
    /// screens fall back to the last raw shot.
    /// </summary>
    private void FinishCompose()
    {
        string error = "";
        try { if (!composeTask.Result) error = "see fennora.log"; }
        catch (System.Exception e) { error = e.GetBaseException().Message; }
        composeTask = null;
        if (!ReferenceEquals(composeFor, Session)) return;
        if (error == "")
        {
            Session.FinalImage = composeOut;
            bus.Publish(EventType.OutputReady, composeOut);
            return;
        }
        Alert("The print couldn't be put together (" + error + "). Guests get their last photo instead.");
    }

    /// <summary>
    /// Motion uses its own template index, AI uses Settings.AiTemplate, and photo modes use their
    /// position. An index that is out of range falls back to template 0.
    /// </summary>
    private PrintTemplate Template()
    {
        int i = motionTemplate >= 0 ? motionTemplate
              : ReferenceEquals(active, aiFlow) ? Settings.AiTemplate
              : System.Array.IndexOf(settings.ModeWorkflows, active);
        return settings.Templates[i >= 0 && i < settings.Templates.Length ? i : 0];
    }

    /// GIF and boomerang need a camera, the motion builder, imaging and a way to deliver.
    private bool CanMotion => svc.Camera != null && svc.Motion != null && svc.Imaging != null
                             && CanMotionDelivery;

    /// A video goes by WhatsApp only when its own message template is set.
    private bool CanMotionWhatsApp => CanWhatsApp && settings.WhatsAppVideoTemplate.Trim() != "";
    /// <summary>
    /// A motion session needs email, WhatsApp video, or a gallery to send it through.
    /// </summary>
    public bool CanMotionDelivery => CanEmail || CanMotionWhatsApp
                                     || (svc.Outbox != null && settings.GalleryReady);

    /// <summary>
    /// Builds a motion workflow from the single-shot mode's lead-in, with the burst in place of its
    /// photo step. The copy stops at the first compliment, preview, compose or end step, then adds
    /// the build, a result screen and End.
    /// </summary>
    private Workflow MotionFlow(bool boomerang)
    {
        var wf = new Workflow { ShotCount = 1 };
        // The single-shot mode's lead-in, with the burst in place of its photo.
        var cap = new WorkflowState { Name = boomerang ? "Boomerang" : "GIF photos",
            Feature = boomerang ? FeatureType.Boomerang : FeatureType.BurstGif, Trigger = TriggerType.Time,
            TimeoutMs = boomerang ? BoomerangFrames * BoomerangIntervalMs + 300
                                  : GifFrames * GifIntervalMs + 300 };
        foreach (var s in settings.ModeWorkflows[0].States)
        {
            if (s.Feature is FeatureType.WebcamPhoto or FeatureType.DslrPhoto) wf.States.Add(cap);
            else if (s.MediaFolder == "Compliment"
                     || s.Feature is FeatureType.ShareMenu or FeatureType.PreviewRaw or FeatureType.End
                         or FeatureType.MoreShots or FeatureType.RenderTemplate or FeatureType.ReviewTemplate)
                break;
            else wf.States.Add(s);
        }
        // Without a photo step in the lead-in, the burst goes at the end of it.
        if (!wf.States.Contains(cap)) wf.States.Add(cap);
        wf.States.Add(new WorkflowState { Name = boomerang ? "Making your boomerang" : "Making your GIF",
            Feature = FeatureType.MotionBuild, Trigger = TriggerType.Time, TimeoutMs = -1 });
        wf.States.Add(new WorkflowState { Name = "Result screen", Feature = FeatureType.ShareMenu,
            Trigger = TriggerType.Touch, TimeoutMs = -1 });
        wf.States.Add(new WorkflowState { Name = "End", Feature = FeatureType.End,
            Trigger = TriggerType.Time, TimeoutMs = 0, Transition = TransitionApi.EndWorkflow });
        return wf;
    }

    /// <summary>
    /// This also selects Template(): 0 is the boomerang template and 1 the GIF template.
    /// </summary>
    private int motionTemplate = -1;              // 0 boomerang, 1 GIF, -1 otherwise

    private Workflow aiFlow;                      // the AI workflow while one is running
    /// <summary>
    /// Converts a layout region from layout pixels into screen fractions by dividing by the
    /// layout's width and height.
    /// </summary>
    private NRect R(ScreenRegion r) => new((float)(r.X / settings.LayoutWidth),
        (float)(r.Y / settings.LayoutHeight), (float)(r.W / settings.LayoutWidth),
        (float)(r.H / settings.LayoutHeight));

    private ScreenRegion Reg(string key) => settings.Region(key);

    /// <summary>
    /// The region's clip stands in for the button when it has one that draws. Either way the button
    /// is registered for taps.
    /// </summary>
    private void LayoutButton(IRenderSurface g, ScreenRegion reg, NRect r, string label,
        uint color, float size, System.Action onTap)
    {
        if (reg.File != "" && g.DrawClip(reg.File, r.X, r.Y, r.W, r.H))
            buttons.Add(new ScreenButton(label, r, onTap));
        else Button(g, r, label, color, size, onTap);
    }

    /// <summary>
    /// A header region that is switched off draws nothing. Without a clip that draws, the text is
    /// centred in the region.
    /// </summary>
    private void LayoutHeader(IRenderSurface g, string key, string text, float size)
    {
        var reg = Reg(key);
        if (!reg.On) return;
        var r = R(reg);
        if (reg.File == "" || !g.DrawClip(reg.File, r.X, r.Y, r.W, r.H))
            g.DrawText(text, r.X + r.W / 2, r.Y + r.H / 2 - SH(g, size / 1080f * 0.68f), size, 0xFFFFFFFF);
    }

    /// <summary>
    /// The gallery post carries the final image, or the last raw shot, plus any motion GIF and
    /// video.
    /// </summary>
    private GalleryPost Post() => new(Session.Dir, Session.Id,
        Session.FinalImage != "" ? Session.FinalImage : Session.RawPhotos.LastOrDefault() ?? "",
        Session.MotionGif, Session.MotionVideo);

    /// <summary>
    /// Runs once per session, when the result screen opens. The link is known before the upload, so
    /// the QR code can be shown at once while Publish sends the files. A null link still marks the
    /// gallery as started, so it isn't tried again this session.
    /// </summary>
    private void StartGallery()
    {
        var outbox = svc.Outbox;
        if (!settings.GalleryReady || outbox == null || Session.Id == "" || galleryStarted) return;
        galleryStarted = true;
        var post = Post();
        string link = outbox.GalleryLink(post);
        if (link == null) return;
        // The link is known at once, so the code can be shown while the upload runs.
        Session.ShareUrl = link;
        string png = System.IO.Path.Combine(Session.Dir, "qr.png");
        var sw = Stopwatch.StartNew();
        // The QR adds ?from=qr to the link, so visits from the code can be told apart from shared
        // links.
        if (svc.Imaging?.MakeQr(link + "?from=qr", png) == true)
        {
            Session.QrImage = png;
            Emit("QRGenerated", new { durationMs = sw.ElapsedMilliseconds });
        }
        outbox.Publish(post);
    }

    /// <summary>
    /// Texts carry the gallery link, so they need the share URL set by StartGallery.
    /// </summary>
    private bool CanText => svc.Outbox != null && settings.SmsReady && settings.GalleryReady
        && Session.ShareUrl != "" && svc.OutOfCredits?.Invoke("text") != true;

    private void SendSms(string to)
    {
        if (svc.Outbox == null || Session.ShareUrl == "")
        { Notice("Sorry, your link isn't available", 3000); return; }
        // MaySend runs before the send is recorded, so its duplicate and limit checks see only
        // earlier sends.
        if (!MaySend("Text", to, "Your link is on its way by text")) return;
        Session.Sent.Add(("Text", to));
        // A text carries only the gallery link.
        Offer(svc.Outbox.Send(Post(), "Text", to, settings.SmsMessage.Replace("{event}", settings.EventName), UndoSeconds),
              "Text", "Your link is on its way by text");
    }

    /// Shown while the phone sends are paused.
    const string PhonePausedText = "Texts are paused for a few minutes, so scan the QR code instead";

    /// True while phone numbers are being held back for sending too many recently.
    private bool PhonePaused => svc.Outbox?.PhoneSendsPaused(settings.PhoneSendsPerHour) == true;

    /// True once this session has used all the sends the settings allow on a channel.
    private bool AtLimit(string channel) => settings.SendsPerChannel > 0
        && Session.Sent.Count(s => s.Channel == channel) >= settings.SendsPerChannel;

    /// <summary>
    /// Sending to the same recipient again shows the usual banner but doesn't send twice. Then come
    /// the channel limit and, for phone channels, the rate pause.
    /// </summary>
    private bool MaySend(string channel, string to, string banner)
    {
        if (Session.Sent.Contains((channel, to))) { Notice(banner, 4000); return false; }
        if (AtLimit(channel)) { Notice("That's the most we can send from one session", 4000); return false; }
        if (channel != "Email" && PhonePaused) { Notice(PhonePausedText, 6000); return false; }
        return true;
    }

    /// <summary>
    /// Checks the pause before asking for consent, so a guest isn't asked to agree and then
    /// stopped.
    /// </summary>
    private void OpenPhone(bool sms)
    {
        if (PhonePaused) { Notice(PhonePausedText, 6000); return; }
        RequireConsent(() => { phoneForSms = sms; phoneEntry = true; phoneText = Session.FormPhone; });
    }

    /// Holds the send for a few seconds with an Undo button beside the banner.
    private void Offer(string messageId, string channel, string banner)
    {
        undo = (Session.Id, messageId, channel, clockMs + UndoSeconds * 1000);
        Notice(banner, 5000);
        Emit(SentEvent(channel));
    }

    private static string SentEvent(string channel) =>
        channel == "Email" ? "EmailSent" : channel == "Text" ? "SMSSent" : "WhatsAppSent";

    /// The still-there prompt, in the last seconds before an idle reset.
    private bool StillThere => Phase == EnginePhase.RunningState && !awaitingPayment
        && thanksUntil == 0 && Current != null
        && (Current.Trigger != TriggerType.Time || consentPending || emailEntry || phoneEntry)
        && IdleLimit - idleMs <= System.Math.Min(10000, settings.IdleResetMs / 3d);

    /// Doubled while the guest is typing or filling in the form.
    private double IdleLimit => settings.IdleResetMs
        * ((emailEntry && emailText != "") || (phoneEntry && phoneText != "") || formOpen ? 2 : 1);

    private void Notice(string text, double ms = 3000) { noticeUntil = clockMs + ms; notice = text; }

    /// Queues the AI version of the photo and its delivery.
    private void QueueAi(string channel, string to)
    {
        string source = Session.RawPhotos.LastOrDefault() ?? "";
        if (svc.Outbox == null || aiStyle == null || source == "" || Session.Id == "")
        { Notice("Sorry, your AI photo couldn't be queued", 3000); return; }
        if (channel != "Email" && PhonePaused) { Notice(PhonePausedText, 6000); return; }
        var post = new GalleryPost(Session.Dir, Session.Id, source, "", "");
        svc.Outbox.Ai(post, aiStyle.Name, AiPrints);
        svc.Outbox.Send(post, channel, to, channel == "Text" ? settings.SmsMessage.Replace("{event}", settings.EventName) : "", 0);
        Emit(SentEvent(channel), new { style = aiStyle.Name });
        aiQueued = true; aiQueuedAt = clockMs; aiChannel = channel;
    }

    /// <summary>
    /// Asks the outbox to cancel the held message. A refusal means it has already gone. On success,
    /// the last send on that channel is removed so it no longer counts towards the limit.
    /// </summary>
    private void Undo()
    {
        // Read before the null check. A null undo gives default values, which are never used
        // because of the return below.
        var (sess, id, channel, _) = undo ?? default;
        if (undo == null || svc.Outbox == null) return;
        undo = null;
        if (!svc.Outbox.Cancel(sess, id))
        { Notice("Too late, it's already on its way", 3000); return; }
        // The undone send no longer counts towards the limit.
        int last = Session.Sent.FindLastIndex(s => s.Channel == channel);
        if (last >= 0) Session.Sent.RemoveAt(last);
        Notice("Cancelled: nothing was sent", 3000);
        Emit("SendUndone", new { channel });
    }

    private bool CanEmail => svc.Sharing != null && settings.EmailReady;

    /// <summary>
    /// With an outbox the email is held for undo. Otherwise it goes straight through the sharing
    /// service on a worker, and the continuation posts the outcome notice.
    /// </summary>
    private void SendEmail(string to)
    {
        if (!MaySend("Email", to, "Your photo is on its way by email")) return;
        Session.Sent.Add(("Email", to));
        if (svc.Outbox != null)
        {
            Offer(svc.Outbox.Send(Post(), "Email", to, "", UndoSeconds), "Email", "Your photo is on its way by email");
            return;
        }
        var sharing = svc.Sharing; string img = Session.ShareFile(false);
        if (sharing == null || img == "") return;
        Notice("Sending…", 15000);
        Task.Run(() => sharing.Email(to, img))
            .ContinueWith(t => Notice(t.Result ? "Email sent!" : "Sorry, the email couldn't be sent", 3000));
    }

    /// WhatsApp needs the business number, its token and a message template.
    private bool CanWhatsApp => svc.Sharing != null
        && settings.WhatsAppPhoneNumberId != "" && settings.WhatsAppToken != ""
        && settings.WhatsAppTemplate != "";

    /// <summary>
    /// Same path as SendEmail: through the outbox with undo when there is one, otherwise directly
    /// through the sharing service.
    /// </summary>
    private void SendWhatsApp(string to)
    {
        if (!MaySend("WhatsApp", to, "Your photo is on its way to WhatsApp")) return;
        Session.Sent.Add(("WhatsApp", to));
        if (svc.Outbox != null)
        {
            Offer(svc.Outbox.Send(Post(), "WhatsApp", to, "", UndoSeconds), "WhatsApp", "Your photo is on its way to WhatsApp");
            return;
        }
        var sharing = svc.Sharing; string img = Session.ShareFile(true);
        if (sharing == null || img == "") return;
        Notice("Sending…", 30000);
        Task.Run(() => sharing.WhatsApp(to, img))
            .ContinueWith(t => Notice(t.Result ? "Sent to your WhatsApp!"
                                               : "Sorry, WhatsApp couldn't send your photo", 3000));
    }

    /// The guest's own prefix when they type one, the given country code otherwise.
    public static string WhatsAppNumber(string typed, string countryCode) =>
        Contact.ToInternational(typed, countryCode);

    /// <summary>
    /// Without a share URL, uploads the share file and uses the link it returns, or else the base
    /// URL plus the session id. With no URL or no imaging, no code is made.
    /// </summary>
    private void DoQrCode()
    {
        if (Session.ShareUrl == "")
        {
            string source = Session.ShareFile(false);
            var up = source is { Length: > 0 } ? svc.Sharing?.Upload(source) : null;
            if (up is { Length: > 0 }) { Session.ShareUrl = up; bus.Publish(EventType.OutputReady, up); }
        }
        string url = Session.ShareUrl != ""
            ? Session.ShareUrl
            : settings.SharingBaseUrl != "" ? settings.SharingBaseUrl + "/" + Session.Id : "";
        if (url == "" || svc.Imaging is not { } imaging) return;
        string png = Path.Combine(Session.Dir, "qr.png");
        if (imaging.MakeQr(url, png)) { Session.QrImage = png; bus.Publish(EventType.OutputReady, png); }
    }

    /// <summary>
    /// The work a step does as it is entered. Timed advancing is left to Update and touches to
    /// OnEvent.
    /// </summary>
    private void RunFeature(WorkflowState s)
    {
        switch (s.Feature)
        {
            case FeatureType.PayPerPlay:
                // awaitingPayment holds off the idle reset until a PaymentAccepted event clears
                // it.
                awaitingPayment = true;
                svc.Payment?.Begin(s.Options.PriceCents);
                break;
            case FeatureType.WebcamPhoto:
            case FeatureType.DslrPhoto:
            case FeatureType.LiveView:
                EnsureCamera();
                if (s.Trigger == TriggerType.Time && s.TimeoutMs >= 1000)
                {
                    // The countdown starts at the step time rounded up to whole seconds, so 2500
                    // ms shows 3.
                    countdown = (s.TimeoutMs + 999) / 1000;
                    countdownSplit = false;
                }
                break;
            case FeatureType.PrintCopies:
                DoPrint();
                break;
            case FeatureType.PreviewFinal:
            case FeatureType.RenderTemplate:
                ComposeFinal();
                break;
            case FeatureType.QrCode:
                DoQrCode();
                break;
            case FeatureType.Email:
                // The email step asks for consent, then sends to an address already collected.
                // Declining moves on to the next step.
                RequireConsent(() => { if (Session.CustomerEmail != "") SendEmail(Session.CustomerEmail); }, Advance);
                break;
            case FeatureType.ShareMenu:
                Emit("ResultShown");
                StartGallery();
                break;
            case FeatureType.ReviewTemplate:
                var filters = Filters;
                if (filters is { Count: > 0 }) Emit("FilterShown", new { filters });
                StartFilterThumbs();
                break;
            case FeatureType.Selection:
            case FeatureType.Animation:
                string file = StepFile(s);
                if (IsVideo(file)) svc.Video?.Open(file);
                // Without a countdown video the booth counts down over the live view.
                if (svc.Video?.IsOpen != true && s.MediaFolder == "Countdown" && s.TimeoutMs >= 1000)
                {
                    EnsureCamera();
                    countdown = 3;
                    countdownSplit = true;
                }
                break;
            case FeatureType.AiSend:
                retakeIndex = -1;
                aiQueued = false;
                // Clears the old final image so the send screen shows the fresh compose of the AI
                // shot, or the raw shot until it lands.
                Session.FinalImage = "";
                ComposeFinal();
                break;
            case FeatureType.BurstGif:
            case FeatureType.Boomerang:
                burst.Clear();
                lastBurst = null;
                nextBurstAt = 0;
                Session.Boomerang = s.Feature == FeatureType.Boomerang;
                EnsureCamera();
                break;
            case FeatureType.MotionBuild:
                motionFinished = false;
                // The frames are copied so the builder works on its own list.
                var frames = burst.ToList();
                var motion = svc.Motion;
                string dir = Session.Dir;
                bool boom = Session.Boomerang;
                int playMs = boom ? BoomerangPlayMs : GifPlayMs;
                int loops = MotionLimits.Clamp(settings.MotionVideoLoops, MotionLimits.VideoLoops);
                // With no frames or no builder, motionTask stays null, and Update treats the step
                // as finished on its next pass.
                motionTask = frames.Count > 0 && motion != null
                    ? System.Threading.Tasks.Task.Run(() => motion.Build(frames, boom, playMs, loops, dir))
                    : null;
                break;
            case FeatureType.Signature:
                marks = new();
                pendingSticker = null;
                selectedMark = -1;
                dragging = false;
                wasDown = false;
                // Marks go on the final image when there is one, else on the last raw shot.
                // FinishDrawing writes the result back to whichever was used.
                drawOnFinal = Session.FinalImage != "";
                drawOn = drawOnFinal ? Session.FinalImage : Session.RawPhotos.LastOrDefault() ?? "";
                // The brush starts on the first colour that is switched on.
                for (int i = 0; i < Settings.BrushColors.Length; i++)
                    if (settings.PaletteOn(i)) { brushColor = Settings.BrushColors[i]; break; }
                break;
        }
    }

    /// <summary>
    /// The disclaimer is asked once per session. After it is accepted, later sends go straight
    /// through.
    /// </summary>
    private void RequireConsent(System.Action then, System.Action declined = null)
    {
        if (!settings.DisclaimerEnabled || Session.Consented) { then(); return; }
        consentPending = true;
        afterConsent = then;
        afterDecline = declined;
    }

    private static bool IsVideo(string p) =>
        p.EndsWith(".mp4", System.StringComparison.OrdinalIgnoreCase)
        || p.EndsWith(".mov", System.StringComparison.OrdinalIgnoreCase)
        || p.EndsWith(".m4v", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the camera when needed and reports whether it is usable.
    /// </summary>
    private bool EnsureCamera() => svc.Camera != null && (svc.Camera.IsOpen || svc.Camera.Open());

    /// Takes the shot, from the DSLR when it is wanted and works, else from the camera.
    private void DoCapture(WorkflowState s)
    {
        bool retake = retakeIndex >= 0 && retakeIndex < Session.RawPhotos.Count;
        if (!retake) shotsTaken++;
        int slot = retake ? retakeIndex : Session.RawPhotos.Count;
        // Files are named raw_ plus the slot number from 1 and a time, so a retake gets a new file
        // beside the old one.
        string stem = Path.Combine(Session.Dir, $"raw_{slot + 1}_{System.DateTime.Now:HHmmssfff}");
        string saved = null;
        if ((s.Feature == FeatureType.DslrPhoto || settings.UseDslr || svc.Camera == null)
            && svc.Dslr != null && (svc.Dslr.IsConnected || svc.Dslr.Connect())
            && svc.Dslr.CaptureToFile(stem + ".jpg"))
            saved = GreenActive && svc.GreenScreen.KeyFile(stem + ".jpg", Session.Background, stem + "_keyed.png")
                ? stem + "_keyed.png" : stem + ".jpg";
        else if (EnsureCamera() && svc.Imaging != null && svc.Camera.GrabFrame() is { } frame
                 && svc.Imaging.Encode(GreenActive ? svc.GreenScreen.Key(frame, Session.Background) : frame, stem + ".png"))
            saved = stem + ".png";
        if (saved == null) return;
        if (retake) Session.RawPhotos[slot] = saved;
        else Session.RawPhotos.Add(saved);
        bus.Publish(EventType.PhotoCaptured, saved);
    }

    /// <summary>
    /// Touch payloads are "x,y" in screen fractions, parsed with the invariant culture. Anything
    /// else becomes (-1, -1), which lies outside every button.
    /// </summary>
    private static (float, float) ParseXY(string payload)
    {
        var parts = payload.Split(',');
        return parts.Length == 2
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            ? (x, y) : (-1f, -1f);
    }

    private static bool Matches(BoothEvent e, TriggerType t) => e.Type switch
    {
        // Event is the wildcard: any event the engine hears counts.
        _ when t == TriggerType.Event => true,
        EventType.TouchDown => t == TriggerType.Touch,
        EventType.PersonDetected => t == TriggerType.PersonDetected,
        EventType.PersonLeft => t == TriggerType.PersonLeft,
        EventType.SmileDetected => t == TriggerType.Smile,
        EventType.PaymentAccepted => t == TriggerType.Payment,
        EventType.SpaceBarPressed => t == TriggerType.SpaceBar,
        _ => false
    };

    /// Screens where a tap away from the buttons does nothing.
    private bool ButtonsOnly =>
        consentPending || emailEntry || phoneEntry || copiesOpen || styleOpen || thanksUntil > 0 || StillThere
        || Current?.Feature is FeatureType.Selection or FeatureType.ShareMenu or FeatureType.ReviewTemplate
                               or FeatureType.AiPicker or FeatureType.AiSend
        || Current?.Feature == FeatureType.Signature && (settings.DrawingEnabled || settings.StickersEnabled);

    /// <summary>
    /// Any input resets the idle timer and may record payment. While idle, only the attract trigger
    /// counts. Otherwise a touch goes first to the button under it, and any event matching the
    /// step's trigger advances.
    /// </summary>
    private void OnEvent(BoothEvent e)
    {
        if (Current == null) return;
        idleMs = 0;
        if (e.Type == EventType.PaymentAccepted && awaitingPayment)
        {
            awaitingPayment = false;
            Session.Paid = true;
        }
        if (Phase == EnginePhase.Idle)
        {
            // On the attract screen buttons aren't consulted. A matching event starts the step
            // after the attract step.
            if (Matches(e, Current.Trigger) && active.ResolveNext(index) is int next) EnterIndex(next);
            return;
        }
        if (e.Type == EventType.TouchDown)
        {
            var (x, y) = ParseXY(e.Payload);
            var hit = buttons.FirstOrDefault(b => b.Rect.Contains(x, y));
            if (hit != null)
            {
                // A tap in the first moments of a screen is ignored.
                if (elapsedMs >= 400) hit.OnTap();
                return;
            }
            if (ButtonsOnly) return;
        }
        if (Matches(e, Current.Trigger)) Advance();
    }

    /// <summary>
    /// Takes the photo when leaving a photo step. At MoreShots it loops back to ShotStart until
    /// ShotCount fresh shots are taken. The end of the workflow restarts the booth. Nothing happens
    /// while a compose is running.
    /// </summary>
    private void Advance()
    {
        if (Current == null || Composing) return;
        if (Current.Feature is FeatureType.WebcamPhoto or FeatureType.DslrPhoto) DoCapture(Current);
        if (Current.Feature == FeatureType.MoreShots)
        {
            // Finishing a retake clears it and carries on instead of looping, since the retaken
            // photo already has its slot.
            if (retakeIndex >= 0) retakeIndex = -1;
            else if (shotsTaken < active.ShotCount) { EnterIndex(ShotStart); return; }
        }
        if (active.ResolveNext(index) is int next) EnterIndex(next);
        else Restart();
    }

    /// <summary>
    /// Sets the slot to replace and goes back to the first shot step, so the same lead-in runs
    /// again.
    /// </summary>
    private void Retake(int k)
    {
        retakeIndex = k;
        EnterIndex(ShotStart);
    }

    /// <summary>
    /// Once per frame: finish compose work, then thank-you, AI and motion timers, countdown, timed
    /// steps and the idle reset. All of these wait while a compose for this session runs.
    /// </summary>
    public void Update(double dtMs)
    {
        clockMs += dtMs;
        // Checked before the idle return, so a compose from a session that has just ended is still
        // collected and cleared.
        if (composeTask is { IsCompleted: true }) FinishCompose();
        if (Current == null || Phase == EnginePhase.Idle) return;
        elapsedMs += dtMs;
        if (Composing) return;
        if (thanksUntil > 0)
        {
            if (clockMs >= thanksUntil) { thanksUntil = 0; Advance(); }
            return;
        }
        // The AI send screen moves on by itself ten seconds after the request is queued.
        if (Current.Feature == FeatureType.AiSend && aiQueued && clockMs - aiQueuedAt > 10000) { Advance(); return; }
        if (Current.Feature is FeatureType.BurstGif or FeatureType.Boomerang) CaptureBurst();
        if (Current.Feature == FeatureType.MotionBuild && (motionTask == null || motionTask.IsCompleted))
        {
            if (!motionFinished) { motionFinished = true; FinishMotion(); }
            if (!Composing) Advance();
            return;
        }
        if (countdown > 0 && Current.Trigger == TriggerType.Time)
        {
            double left = Current.TimeoutMs - elapsedMs;
            double tick = countdownSplit ? Current.TimeoutMs / 3d : 1000;
            // The countdown only ever goes down. Example: a 5000 ms step at 1200 ms elapsed has
            // 3800 ms left, which gives 4.
            countdown = left > 0 ? System.Math.Min(countdown, (int)System.Math.Ceiling(left / tick)) : 0;
        }
        // Up to 16 steps per frame, so a chain of zero-timeout steps passes in one frame without
        // looping forever.
        for (int i = 0; i < 16 && StepDue(); i++)
        {
            Advance();
            if (Phase == EnginePhase.Idle) return;
        }
        // The idle time grows only here and resets on any input. Waiting for payment is exempt.
        if (!awaitingPayment && (idleMs += dtMs) >= IdleLimit) Restart();
    }

    /// A timed step is due when its time is up; a playing animation also when its video has run.
    private bool StepDue()
    {
        if (Current == null || Composing || consentPending || emailEntry || phoneEntry
            || Current.Trigger != TriggerType.Time) return false;
        bool playing = Current.Feature == FeatureType.Animation && Current.TimeoutMs > 0 && svc.Video?.IsOpen == true;
        if (!playing) return Current.TimeoutMs >= 0 && elapsedMs >= Current.TimeoutMs;
        return svc.Video.Loops > 0 || svc.Video.PositionMs >= Current.TimeoutMs
               || elapsedMs >= Current.TimeoutMs + 3000;
    }

    /// <summary>
    /// Buttons are cleared first, and whatever is drawn this frame decides what a tap can hit.
    /// Overlays take precedence in this order, then the step itself. The notice banner and the
    /// still-there prompt go on top.
    /// </summary>
    public void Render(IRenderSurface g)
    {
        buttons.Clear();
        if (Current == null) return;
        g.DrawBackground(StepFile(Current));
        if (thanksUntil > 0) { RenderThanks(g); return; }
        if (consentPending) RenderConsent(g);
        else if (emailEntry) RenderKeyboard(g);
        else if (phoneEntry) RenderKeypad(g);
        else if (styleOpen) RenderPrintStyle(g);
        else if (copiesOpen) RenderCopies(g);
        else if (bgPick) RenderBackgrounds(g);
        else if (formOpen)
        {
            if (formEdit >= 0) RenderFormKeyboard(g);
            else RenderForm(g);
        }
        else RenderState(g);

        string text = notice;
        if (text != null && clockMs < noticeUntil)
        {
            // Undo shows beside the banner only for this session's send, inside its window, and
            // not over a keyboard.
            bool canUndo = undo is { } u && u.Session == Session.Id && clockMs < u.Until && !emailEntry && !phoneEntry;
            float undoW = canUndo ? SW(g, 0.09f) : 0;
            // The banner grows with the text length, from at least 0.4 up to at most 0.96 of the
            // screen.
            float w = System.Math.Min(0.96f, SW(g, System.Math.Max(0.4f, text.Length * 0.0085f + 0.05f)) + undoW);
            float h = SH(g, 0.08f);
            float x = (1 - w) / 2;
            g.DrawRect(x, 0.02f, w, h, 0x0F172AE6);
            g.DrawText(text, x + (w - undoW) / 2, 0.02f + h / 2 - SH(g, 0.026f), 30, 0xFFFFFFFF);
            if (canUndo)
                Button(g, new NRect(x + w - undoW - SH(g, 0.008f), 0.02f + SH(g, 0.008f), undoW, h - SH(g, 0.016f)),
                       "Undo", Amber, 26, Undo);
        }
        if (StillThere) RenderStillThere(g);
    }

    /// <summary>
    /// Draws the step itself when no overlay is open.
    /// </summary>
    private void RenderState(IRenderSurface g)
    {
        switch (Current.Feature)
        {
            case FeatureType.Attract:
                if (svc.Video?.IsOpen ?? false) g.DrawVideo(0, 0, 1, 1);
                else g.DrawText("Touch to start", 0.5f, 0.85f, 48, 0xFFFFFFFF);
                break;
            case FeatureType.Selection:
                RenderSelection(g);
                break;
            case FeatureType.ShareMenu:
                RenderResult(g);
                break;
            case FeatureType.ReviewTemplate:
                RenderReview(g);
                break;
            case FeatureType.PayPerPlay:
                g.DrawText("Please pay to begin", 0.5f, 0.8f, 40, 0xFFFFFFFF);
                break;
            case FeatureType.LiveView:
                g.DrawText("Get ready!", 0.5f, 0.12f, 44, 0xFFFFFFFF);
                DrawLive(g);
                break;
            case FeatureType.WebcamPhoto:
            case FeatureType.DslrPhoto:
                DrawLive(g);
                break;
            case FeatureType.PreviewRaw:
            {
                // Shows the shot just retaken, or else the newest one. The counter counts photos
                // taken, not the slot.
                int shot = retakeIndex >= 0 ? retakeIndex : Session.RawPhotos.Count - 1;
                string title = Session.RawPhotos.Count > 0 ? "Here's your shot!" : "Hmm, that one didn't work";
                if (active.ShotCount > 1)
                    title += $"  ·  Photo {(retakeIndex >= 0 ? retakeIndex + 1 : shotsTaken)} of {active.ShotCount}";
                g.DrawText(title, 0.5f, 0.04f, 40, 0xFFFFFFFF);
                if (shot >= 0 && shot < Session.RawPhotos.Count)
                    g.DrawImageFile(Session.RawPhotos[shot], 0.12f, 0.14f, 0.76f, 0.78f);
                break;
            }
            case FeatureType.RenderTemplate:
                RenderComposing(g);
                break;
            case FeatureType.PreviewFinal:
                if (Composing) { RenderComposing(g); break; }
                g.DrawText("Here's your photo!", 0.5f, 0.1f, 36, 0xFFFFFFFF);
                if (Session.FinalImage != "") g.DrawImageFile(Session.FinalImage, 0.15f, 0.2f, 0.7f, 0.68f);
                break;
            case FeatureType.QrCode:
                g.DrawText("Scan to download your photos", 0.5f, 0.08f, 36, 0xFFFFFFFF);
                if (Session.QrImage != "") g.DrawImageFile(Session.QrImage, 0.3f, 0.22f, 0.4f, 0.56f);
                break;
            case FeatureType.PrintCopies:
                g.DrawText("Printing...", 0.5f, 0.85f, 40, 0xFFFFFFFF);
                break;
            case FeatureType.Animation:
                if (svc.Video?.IsOpen ?? false) g.DrawVideo(0, 0, 1, 1);
                else if (Current.MediaFolder == "Countdown") DrawLive(g);
                else if (Current.MediaFolder == "Compliment")
                {
                    // Compliment animations without a video show the shot just taken, with a
                    // caption.
                    int shot = retakeIndex >= 0 ? retakeIndex : Session.RawPhotos.Count - 1;
                    if (shot >= 0 && shot < Session.RawPhotos.Count)
                        g.DrawImageFile(Session.RawPhotos[shot], 0.12f, 0.14f, 0.76f, 0.78f);
                    g.DrawText("Looking great!", 0.5f, 0.03f, 48, 0xFFFFFFFF);
                }
                break;
            case FeatureType.Signature:
                RenderDrawing(g);
                break;
            case FeatureType.AiPicker:
                RenderAiPicker(g);
                break;
            case FeatureType.AiSend:
                RenderAiSend(g);
                break;
            case FeatureType.BurstGif:
            case FeatureType.Boomerang:
                RenderBurst(g);
                break;
            case FeatureType.MotionBuild:
                g.DrawText(Current.Name + "…", 0.5f, 0.42f, 52, 0xFFFFFFFF);
                g.DrawText("Just a moment", 0.5f, 0.42f + SH(g, 0.09f), 30, 0xFFFFFFFF);
                break;
        }
    }

    /// <summary>
    /// A boomerang gets a prompt and a progress bar. A GIF shows the photo number and a white flash
    /// after each frame.
    /// </summary>
    private void RenderBurst(IRenderSurface g)
    {
        DrawLive(g);
        bool boom = Current.Feature == FeatureType.Boomerang;
        int want = boom ? BoomerangFrames : GifFrames;
        float w = System.Math.Min(0.9f, SW(g, 0.5f)), h = SH(g, 0.12f);
        g.DrawRect((1 - w) / 2, 0.04f, w, h, 0x0F172AB0);
        g.DrawText(boom ? "Move! Wave! Jump!" : $"Photo {System.Math.Min(burst.Count + 1, want)} of {want}",
                   0.5f, 0.04f + h / 2 - SH(g, 0.04f), 56, 0xFFFFFFFF);
        if (boom)
        {
            // A progress bar fills as the frames come in.
            float bar = System.Math.Min(0.8f, SW(g, 0.4f));
            g.DrawRect((1 - bar) / 2, 0.9f, bar, SH(g, 0.025f), 0x0F172AB0);
            // The bar fills by frames held over frames wanted, so 3 of 12 fills a quarter.
            g.DrawRect((1 - bar) / 2, 0.9f, bar * burst.Count / want, SH(g, 0.025f), 0x22C55EFF);
            return;
        }
        if (clockMs < flashUntil) g.DrawRect(0, 0, 1, 1, 0xFFFFFFC0);
    }

    /// <summary>
    /// Pages of 3×4 tiles on a tall screen or 5×2 on a wide one, with the last tile of each page
    /// for Surprise me. That gives 11 or 9 styles per page, so 25 styles on a tall screen make 3
    /// pages. The page number is clamped in case the style list shrank.
    /// </summary>
    private void RenderAiPicker(IRenderSurface g)
    {
        var styles = settings.AiStyles.Where(s => s.On).ToList();
        bool tall = g.Aspect < 1;
        int cols = tall ? 3 : 5, rows = tall ? 4 : 2;
        int perPage = cols * rows - 1;          // the last tile on each page is Surprise me
        int pages = System.Math.Max(1, (styles.Count + perPage - 1) / perPage);
        aiPage = System.Math.Clamp(aiPage, 0, pages - 1);
        g.DrawText("Pick your AI style", 0.5f, 0.04f, 56, 0xFFFFFFFF);
        g.DrawText("We'll send the AI version to your phone in a minute or two", 0.5f, 0.04f + SH(g, 0.085f), 28, 0xFFFFFFFF);
        Button(g, new NRect(0.02f, 0.03f, SW(g, 0.1f), SH(g, 0.075f)), "‹ Back", Slate, 28, BackToSelection);
        float tileW = SW(g, 0.12f), gap = SW(g, 0.016f);
        float scale = FitScale(cols, tileW, gap, 0.9f);
        tileW *= scale;
        gap *= scale;
        float tileH = tileW * g.Aspect;
        float labelH = SH(g, 0.05f), rowGap = SH(g, 0.02f), ring = SW(g, 0.004f);
        float x0 = (1 - (cols * tileW + (cols - 1) * gap)) / 2;
        float y0 = 0.04f + SH(g, 0.16f);
        var page = styles.Skip(aiPage * perPage).Take(perPage).ToList();
        for (int i = 0; i <= page.Count; i++)
        {
            float x = x0 + i % cols * (tileW + gap);
            float y = y0 + i / cols * (tileH + labelH + rowGap);
            bool surprise = i == page.Count;
            // Surprise and a named style exclude each other. Picking one clears the other.
            bool picked = surprise ? aiSurprise : !aiSurprise && ReferenceEquals(aiStyle, page[i]);
            float border = picked ? ring * 2.5f : 0;
            if (picked) g.DrawRect(x - border, y - border * g.Aspect, tileW + 2 * border, tileH + 2 * border * g.Aspect, 0x22C55EFF);
            g.DrawRect(x, y, tileW, tileH, 0x1E293BFF);
            string name = surprise ? "Surprise me" : page[i].Name;
            if (surprise) g.DrawText("?", x + tileW / 2, y + tileH / 2 - SH(g, 0.05f), 72, 0xFFFFFFFF);
            else if (page[i].Tile != "") g.DrawImageFile(page[i].Tile, x, y, tileW, tileH);
            if (picked)
            {
                float tick = tileW * 0.22f;
                g.DrawRect(x + tileW - tick - ring, y + ring * g.Aspect, tick, tick * g.Aspect, 0x22C55EFF);
                g.DrawText("✓", x + tileW - tick / 2 - ring, y + ring * g.Aspect + tick * g.Aspect / 2 - SH(g, 0.028f),
                           40, 0xFFFFFFFF);
            }
            g.DrawText(picked ? name + " ✓" : name, x + tileW / 2, y + tileH + SH(g, 0.008f),
                       picked ? 26 : 24, picked ? 0x22C55EFFu : 0xFFFFFFFF);
            var style = surprise ? null : page[i];
            buttons.Add(new ScreenButton(name, new NRect(x, y, tileW, tileH + labelH), () =>
            {
                // Tapping the chosen tile again deselects it, which hides "Take my photo".
                if (picked) { aiStyle = null; aiSurprise = false; return; }
                aiStyle = style;
                aiSurprise = style == null;
            }));
        }
        const float navY = 0.86f;
        if (pages > 1)
        {
            if (aiPage > 0)
                Button(g, new NRect(0.03f, navY, SW(g, 0.14f), SH(g, 0.1f)), "‹ Previous", Slate, 28, () => aiPage--);
            if (aiPage < pages - 1)
                Button(g, new NRect(0.97f - SW(g, 0.14f), navY, SW(g, 0.14f), SH(g, 0.1f)), "More ›", Slate, 28, () => aiPage++);
        }
        if (aiStyle != null || aiSurprise)
            ButtonRow(g, navY, 0.28f, 0.11f, 36, ("Take my photo", Green, () =>
            {
                // Surprise picks its style only at this tap, so the analytics label and the send
                // screen name the real style.
                if (aiSurprise && styles.Count > 0) aiStyle = styles[System.Random.Shared.Next(styles.Count)];
                if (aiStyle != null) Advance();
            }));
    }

    private bool AiPrints => settings.AiAutoPrint && settings.PrintingEnabled;

    /// <summary>
    /// Before queueing, it shows the photo and a button for each channel that can carry the AI
    /// version, plus retake and start over. After queueing, it shows a confirmation that Update
    /// dismisses after ten seconds.
    /// </summary>
    private void RenderAiSend(IRenderSurface g)
    {
        string photo = Session.RawPhotos.LastOrDefault() ?? "";
        bool tall = g.Aspect < 1;
        if (aiQueued)
        {
            g.DrawText("Your AI photo is on its way!", 0.5f, 0.08f, 56, 0xFFFFFFFF);
            g.DrawText(aiStyle?.Name + " · sending to your "
                       + (aiChannel == "Email" ? "email" : aiChannel == "Text" ? "phone by text" : "WhatsApp"),
                       0.5f, 0.08f + SH(g, 0.09f), 30, 0xFFFFFFFF);
            if (photo != "") g.DrawImageFile(photo, tall ? 0.12f : 0.3f, 0.26f, tall ? 0.76f : 0.4f, tall ? 0.4f : 0.42f);
            g.DrawText((settings.AiModeration ? "We'll check it, then it's on its way" : "It'll arrive in a minute or two")
                       + (AiPrints ? ", and your print follows." : "."), 0.5f, tall ? 0.7f : 0.72f, 32, 0xFFFFFFFF);
            ButtonRow(g, 0.82f, 0.22f, 0.11f, 34, ("Done", Green, () => Advance()));
            return;
        }
        g.DrawText("Where shall we send it?", 0.5f, 0.04f, 52, 0xFFFFFFFF);
        // Names only the channels that are on offer, joined with "or".
        string ways = string.Join(" or ", new[] { CanEmail ? "email" : null, CanAiText ? "text message" : null,
                                                  CanWhatsApp ? "WhatsApp" : null }.OfType<string>());
        g.DrawText("Your finished AI-FX photo" + (aiStyle != null ? " (" + aiStyle.Name + ")" : "") + " is sent by " + ways
                   + (AiPrints ? ", and we'll print a copy for you." : "."), 0.5f, 0.04f + SH(g, 0.075f), 26, 0xFFFFFFFF);
        var area = tall ? new NRect(0.08f, 0.15f, 0.84f, 0.4f) : new NRect(0.05f, 0.17f, 0.55f, 0.66f);
        if (Session.FinalImage != "")
        {
            var tpl = Template();
            var fit = Fit(area.X, area.Y, area.W, area.H, (float)tpl.Width / System.Math.Max(1, tpl.Height), g.Aspect);
            g.DrawRect(fit.X - 0.004f, fit.Y - SH(g, 0.007f), fit.W + 0.008f, fit.H + SH(g, 0.014f), 0xFFFFFFFF);
            g.DrawImageFile(Session.FinalImage, fit.X, fit.Y, fit.W, fit.H);
        }
        else if (photo != "") g.DrawImageFile(photo, area.X, area.Y, area.W, area.H);
        g.DrawText("Your photo now · the AI-FX version follows", area.X + area.W / 2, area.Y + area.H + SH(g, 0.015f),
                   26, 0xFFFFFFFF);
        var actions = new List<(string Label, uint Color, System.Action Tap)>();
        if (CanWhatsApp) actions.Add(("WhatsApp", WhatsAppTeal, () => OpenPhone(false)));
        if (CanEmail) actions.Add(("Email", Blue, () => RequireConsent(() => { emailEntry = true; emailText = Session.FormEmail; })));
        if (CanAiText) actions.Add(("Text me", Blue, () => OpenPhone(true)));
        // Retake(0) goes back to the first shot step, skipping the picker, so the chosen style is
        // kept.
        actions.Add(("Retake", Slate, () => Retake(0)));
        actions.Add(("Start over", Slate, () => Restart()));
        float h = SH(g, tall ? 0.1f : 0.13f), gap = SH(g, 0.025f);
        float x = tall ? 0.1f : 0.64f, w = tall ? 0.8f : 0.31f, y = tall ? 0.6f : 0.2f;
        foreach (var (label, color, tap) in actions)
        {
            Button(g, new NRect(x, y, w, h), label, color, 34, tap);
            y += h + gap;
        }
    }

    private void DrawLive(IRenderSurface g) => DrawLive(g, new NRect(0, 0, 1, 1));

    /// <summary>
    /// Draws the live view and the countdown. With green screen active, the frame is keyed over the
    /// chosen background.
    /// </summary>
    private void DrawLive(IRenderSurface g, NRect r)
    {
        if (EnsureCamera() && svc.Camera.GrabFrame() is { } frame)
            g.DrawFrame(GreenActive ? svc.GreenScreen.Live(frame, Session.Background, settings.MirrorLiveView) : frame,
                        r.X, r.Y, r.W, r.H, settings.MirrorLiveView);
        if (countdown > 0) g.DrawCountdown(countdown);
    }

    /// <summary>
    /// The selection screen: an optional live preview and a flash, then a button for each mode,
    /// motion choice and AI choice whose region is on.
    /// </summary>
    private void RenderSelection(IRenderSurface g)
    {
        var preview = Reg("selection/Live Preview");
        if (preview.On) DrawLive(g, R(preview));
        var flash = Reg("selection/Selection Flash");
        if (flash.On)
        {
            var r = R(flash);
            if (flash.File == "" || !g.DrawClip(flash.File, r.X, r.Y, r.W, r.H))
            {
                if (svc.Video?.IsOpen ?? false) g.DrawVideo(r.X, r.Y, r.W, r.H);
                else g.DrawText("Choose your mode", r.X + r.W / 2, r.Y + r.H / 2 - SH(g, 0.03f), 48, 0xFFFFFFFF);
            }
        }
        string[] keys = { "selection/Single Shot", "selection/Multi Shot", "selection/Strip Prints" };
        for (int i = 0; i < 3; i++)
        {
            var reg = Reg(keys[i]);
            if (!reg.On) continue;
            int mode = i;
            // Photo and motion modes go through Begin for a background and the guest form. AI FX
            // starts directly.
            LayoutButton(g, reg, R(reg), SelectionLabels[i], 0x1E293BE6, 30, () => Begin(() =>
            {
                active = settings.ModeWorkflows[mode];
                EnterIndex(0);
            }));
        }
        if (CanMotion)
            foreach (var (key, label, boom) in new[] { ("selection/GIF", "GIF", false), ("selection/Boomerang", "Boomerang", true) })
            {
                var reg = Reg(key);
                if (reg.On) LayoutButton(g, reg, R(reg), label, 0x1E293BE6, 30, () => Begin(() => StartMotion(boom)));
            }
        var ai = Reg("selection/AI FX");
        if (CanAi && ai.On) LayoutButton(g, ai, R(ai), "AI FX", 0x7C3AEDFF, 30, StartAi);
    }

    /// <summary>
    /// Shows the last raw shot. The "putting together" overlay appears only after a compose has run
    /// for 300 ms.
    /// </summary>
    private void RenderComposing(IRenderSurface g)
    {
        string photo = Session.RawPhotos.LastOrDefault() ?? "";
        if (photo != "") g.DrawImageFile(photo, 0.12f, 0.14f, 0.76f, 0.78f);
        // A quick compose shows no overlay at all.
        if (!Composing || clockMs - composeAt < 300) return;
        g.DrawRect(0, 0, 1, 1, 0x0F172AB3);
        g.DrawText("Putting your photos together", 0.5f, 0.42f, 44, 0xFFFFFFFF);
        int dots = (int)(clockMs / 350) % 4;
        g.DrawText(new string('•', dots) + new string(' ', 3 - dots), 0.5f, 0.42f + SH(g, 0.08f), 44, 0xFFFFFFFF);
    }

    /// <summary>
    /// The QR width is its height divided by the aspect, so the code stays square.
    /// </summary>
    private void RenderThanks(IRenderSurface g)
    {
        g.DrawText("Thank you!", 0.5f, 0.16f, 72, 0xFFFFFFFF);
        string line = Session.Printing || Session.Printed ? "Your print will be ready in a moment."
            : Session.Sent.Count > 0 ? "Your photos are on their way." : "";
        if (line != "") g.DrawText(line, 0.5f, 0.16f + SH(g, 0.12f), 36, 0xFFFFFFFF);
        if (Session.QrImage != "")
        {
            float h = SH(g, 0.34f), w = h / g.Aspect;
            g.DrawRect(0.5f - w / 2, 0.42f, w, h, 0xFFFFFFFF);
            g.DrawImageFile(Session.QrImage, 0.5f - w / 2, 0.42f, w, h);
            g.DrawText("Scan any time for your photos", 0.5f, 0.42f + h + SH(g, 0.02f), 28, 0xFFFFFFFF);
        }
    }

    private void RenderStillThere(IRenderSurface g)
    {
        buttons.Clear();
        g.DrawRect(0, 0, 1, 1, 0x0F172AE0);
        g.DrawText("Still there?", 0.5f, 0.3f, 64, 0xFFFFFFFF);
        // Rounded up, so 0.2 s left still reads 1 second.
        int secs = (int)System.Math.Ceiling(System.Math.Max(0, IdleLimit - idleMs) / 1000);
        g.DrawText($"Starting over in {secs} second{(secs == 1 ? "" : "s")}", 0.5f, 0.3f + SH(g, 0.11f), 34, 0xFFFFFFFF);
        ButtonRow(g, 0.6f, 0.28f, 0.12f, 34, ("I'm still here", Green, () => idleMs = 0));
    }

    /// <summary>
    /// Accepting records consent for the rest of the session and runs the waiting action. Cancel
    /// runs the decline action, if any.
    /// </summary>
    private void RenderConsent(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AE6);
        g.DrawText("Before we send your photo", 0.5f, 0.12f, 44, 0xFFFFFFFF);
        float w = System.Math.Min(0.86f, SW(g, 0.56f));
        g.DrawTextBlock(settings.DisclaimerText, (1 - w) / 2, 0.26f, w, 28);
        ButtonRow(g, 0.74f, 0.19f, 0.11f, 30,
            ("I agree", Green, () =>
            {
                Session.Consented = true;
                consentPending = false;
                var go = afterConsent; afterConsent = null; go?.Invoke();
            }),
            ("Cancel", Red, () =>
            {
                consentPending = false;
                afterConsent = null;
                var no = afterDecline; afterDecline = null; no?.Invoke();
            }));
    }

    /// <summary>
    /// Letter keys stop at 80 characters. Send validates the address and either queues the AI
    /// delivery on the AI send step or sends the photo.
    /// </summary>
    private void RenderKeyboard(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText("Enter your email address", 0.5f, 0.05f, 42, 0xFFFFFFFF);
        float boxW = System.Math.Min(0.92f, SW(g, 0.7f));
        float boxH = SH(g, 0.09f);
        ThemedBox(g, new NRect((1 - boxW) / 2, 0.14f, boxW, boxH), "field_email",
                  emailText == "" ? "name@example.com" : emailText, 36);

        // A suggested correction for the address, one tap to accept.
        if (emailText.Contains('@') && Contact.Check("Email", emailText, "", out _, out string suggestion) == null
            && suggestion != null)
        {
            float chipW = System.Math.Min(0.9f, SW(g, 0.5f));
            float chipH = SH(g, 0.055f);
            var chip = new NRect((1 - chipW) / 2, 0.14f + boxH + SH(g, 0.005f), chipW, chipH);
            ThemedBox(g, chip, "chip_suggestion", "Did you mean " + suggestion + "?", 26, chip: true);
            buttons.Add(new ScreenButton("Did you mean " + suggestion + "?", chip,
                                         () => emailText = suggestion));
        }

        // Ten keys to a row, scaled down when the screen is too narrow for them.
        float scale = FitScale(10, SW(g, 0.072f), SW(g, 0.008f));
        float keyW = SW(g, 0.072f) * scale;
        float keyH = SH(g, 0.105f) * scale;
        float gap = SW(g, 0.008f) * scale;
        float boxBottom = 0.16f + boxH;
        float gridTop = boxBottom + SH(g, 0.06f);
        for (int row = 0; row < KeyRows.Length; row++)
        {
            string letters = KeyRows[row];
            float startX = (1 - (letters.Length * keyW + (letters.Length - 1) * gap)) / 2;
            for (int i = 0; i < letters.Length; i++)
            {
                string ch = letters[i].ToString();
                KeyButton(g, new NRect(startX + i * (keyW + gap), gridTop + row * (keyH + SH(g, 0.008f)), keyW, keyH),
                    ch, Keys?.Key(ch), Slate, 32, () => { if (emailText.Length < 80) emailText += ch; });
            }
        }

        ActionRow(g, gridTop + 4 * (keyH + SH(g, 0.008f)) + SH(g, 0.02f), 0.14f, 0.105f, 30,
            (".com", Slate, () => emailText += ".com"),
            ("Delete", Slate, () => { if (emailText.Length > 0) emailText = emailText[..^1]; }),
            ("Cancel", Red, () => emailEntry = false),
            ("Send", Green, () =>
            {
                string err = Contact.Check("Email", emailText, "", out string clean, out _);
                if (err != null) { Notice(err, 5000); return; }
                emailEntry = false;
                Session.CustomerEmail = clean;
                if (Current?.Feature == FeatureType.AiSend) { QueueAi("Email", clean); return; }
                SendEmail(clean);
            }));
    }

    // The phone number pad: only digits and +.
    private readonly string[] keypadKeys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "+", "0", "Delete" };

    private void RenderKeypad(IRenderSurface g)
    {
        g.DrawRect(0, 0, 1, 1, 0x0F172AF2);
        g.DrawText(phoneForSms ? "Enter your mobile number" : "Enter your WhatsApp number", 0.5f, 0.05f,
                   42, 0xFFFFFFFF);
        float boxW = System.Math.Min(0.9f, SW(g, 0.4f));
        float boxH = SH(g, 0.09f);
        ThemedBox(g, new NRect((1 - boxW) / 2, 0.14f, boxW, boxH), "field_phone", phoneText == "" ? "07700 900123" : phoneText, 36);

        float keyW = SW(g, 0.1f), keyH = SH(g, 0.105f);
        float gap = SW(g, 0.012f), rowGap = SH(g, 0.012f);
        float startX = (1 - (3 * keyW + 2 * gap)) / 2;
        float startY = 0.14f + boxH + SH(g, 0.04f);
        for (int i = 0; i < keypadKeys.Length; i++)
        {
            string key = keypadKeys[i];
            KeyButton(g, new NRect(startX + (i % 3) * (keyW + gap), startY + (i / 3) * (keyH + rowGap), keyW, keyH),
                key, Keys?.Pad(key), Slate, key == "Delete" ? 26 : 36, () =>
                {
                    // Digits stop at 16 characters. A plus is accepted only into an empty box.
                    if (key == "Delete") { if (phoneText.Length > 0) phoneText = phoneText[..^1]; }
                    else if (phoneText.Length < 16)
                        // A plus only belongs first, and only once.
                        if (key != "+" || phoneText == "") phoneText += key;
                });
        }

        ActionRow(g, startY + 4 * (keyH + rowGap) + SH(g, 0.02f), 0.16f, 0.105f, 30,
            ("Cancel", Red, () => phoneEntry = false),
            ("Send", Green, () =>
            {
                // Texts and WhatsApp are checked as their own kinds. The cleaned international
                // number is what gets sent.
                string err = Contact.Check(phoneForSms ? "Text" : "WhatsApp", phoneText, settings.WhatsAppCountryCode,
                                           out string number, out _);
                if (err != null) { Notice(err, 5000); return; }
                phoneEntry = false;
                if (Current?.Feature == FeatureType.AiSend) { QueueAi(phoneForSms ? "Text" : "WhatsApp", number); return; }
                if (phoneForSms) SendSms(number); else SendWhatsApp(number);
            }));
    }

    /// The sticker pictures on offer, when stickers are enabled.
    private System.Collections.Generic.IReadOnlyList<string> Stickers =>
        !settings.StickersEnabled ? System.Array.Empty<string>()
        : svc.Stickers?.Invoke() ?? System.Array.Empty<string>();

    /// <summary>
    /// Asks imaging once per path and caches the answer.
    /// </summary>
    private (int, int)? ImageSize(string path)
    {
        if (!imageSizes.TryGetValue(path, out var s)) imageSizes[path] = s = svc.Imaging?.ImageSize(path);
        return s;
    }

    /// Where a sticker is drawn: its size is a share of the picture's height rather than
    /// of its width, so a landscape sticker keeps its shape on a portrait photo.
    private NRect StickerBox(IRenderSurface g, Mark m, NRect pic)
    {
        float h = m.Size * pic.H;
        float native = ImageSize(m.Sticker) is (var sw, var sh) ? (float)sw / System.Math.Max(1, sh) : 1;
        float w = h * native / g.Aspect;       // widths are in screen units
        return new NRect(pic.X + m.U * pic.W - w / 2, pic.Y + m.V * pic.H - h / 2, w, h);
    }

    /// Stickers and freehand drawing on the finished photo, or on the last shot when
    /// there is none yet.
    private void RenderDrawing(IRenderSurface g)
    {
        bool brushes = settings.DrawingEnabled;                 // freehand and the colour bank
        var stickers = Stickers;
        if (!brushes && stickers.Count == 0)
        {
            g.DrawText("Draw on your photo", 0.5f, 0.1f, 36, 0xFFFFFFFF);
            Button(g, new NRect(0.40f, 0.86f, 0.2f, SH(g, 0.1f)), "Done", Green, 30, Advance);
            return;
        }
        g.DrawText(stickers.Count > 0
            ? brushes ? "Add stickers or draw on your photo" : "Add stickers to your photo"
            : "Draw on your photo", 0.5f, 0.012f, 30, 0xFFFFFFFF);
        if (drawOn == "")
        { Button(g, new NRect(0.40f, 0.86f, 0.2f, SH(g, 0.1f)), "Done", Green, 30, Advance); return; }

        const float px = 0.05f, py = 0.06f, pw = 0.9f;
        float ph = stickers.Count > 0 ? 0.66f : 0.76f;             // leaves room for the sticker row
        // When the picture's size is unknown, a 3:2 aspect is assumed.
        var pic = Fit(px, py, pw, ph, ImageSize(drawOn) is (var iw, var ih) ? (float)iw / System.Math.Max(1, ih) : 1.5f, g.Aspect);
        g.DrawImageFile(drawOn, pic.X, pic.Y, pic.W, pic.H);
        float boardScale = System.Math.Min(g.Aspect, 1f);
        for (int i = 0; i < marks.Count; i++)
        {
            var m = marks[i];
            if (m.Sticker == "")
                g.DrawDisc(pic.X + m.U * pic.W, pic.Y + m.V * pic.H, m.Size / 2 * pic.H / boardScale, m.Color);
            else
            {
                var box = StickerBox(g, m, pic);
                g.DrawImageFile(m.Sticker, box.X, box.Y, box.W, box.H);
                if (i == selectedMark) // outline the selected sticker, so its size is visible
                {
                    foreach (var e in new[] { new NRect(box.X, box.Y, box.W, SH(g, 0.004f)),
                                              new NRect(box.X, box.Y + box.H, box.W, SH(g, 0.004f)),
                                              new NRect(box.X, box.Y, SW(g, 0.004f), box.H),
                                              new NRect(box.X + box.W, box.Y, SW(g, 0.004f), box.H) })
                        g.DrawRect(e.X, e.Y, e.W, e.H, 0xFFFFFFFF);
                }
            }
        }

        float doneW = System.Math.Min(0.2f, SW(g, 0.12f));
        const float stripX = 0.05f;
        float stripH = SH(g, 0.085f);
        float stripY = stickers.Count > 0 ? 0.755f : 0.86f;
        const float rightEdge = 0.95f;
        float stripRight = rightEdge - doneW - 0.02f;
        // Only the colours switched on are shown, packed from the left.
        if (brushes)
        {
            int shown = Enumerable.Range(0, Settings.BrushColors.Length).Count(settings.PaletteOn);
            // Swatches share the space left of the edit buttons, each at most SW(0.07) wide.
            float swatchW = System.Math.Min(SW(g, 0.07f),
                (stripRight - stripX - SW(g, 0.3f)) / System.Math.Max(1, shown));
            int slot = 0;
            for (int i = 0; i < Settings.BrushColors.Length; i++)
            {
                if (!settings.PaletteOn(i)) continue;
                var box = new NRect(stripX + slot++ * swatchW, stripY, swatchW * 0.82f, stripH);
                uint c = Settings.BrushColors[i];
                g.DrawRect(box.X, box.Y, box.W, box.H, c);
                buttons.Add(new ScreenButton($"Colour {i + 1}", box, () =>
                {
                    brushColor = c; pendingSticker = null;
                    selectedMark = -1;
                }));
                if (c == brushColor && pendingSticker == null && selectedMark < 0)
                    g.DrawRect(box.X, stripY + stripH + SH(g, 0.004f), box.W, SH(g, 0.01f), 0xFFFFFFFF);
            }
        }
        float editW = SW(g, 0.09f);
        if (selectedMark >= 0 && selectedMark < marks.Count)
        {
            int k = selectedMark;
            // Each tap scales by 0.85 or 1.18. Size stays between 0.06 and 1.2 of the picture
            // height.
            Button(g, new NRect(stripRight - 3 * editW - 2 * SW(g, 0.01f), stripY, editW, stripH), "Smaller", Slate, 22,
                   () => marks[k] = marks[k] with { Size = System.Math.Max(0.06f, marks[k].Size * 0.85f) });
            Button(g, new NRect(stripRight - 2 * editW - SW(g, 0.01f), stripY, editW, stripH), "Bigger", Slate, 22,
                   () => marks[k] = marks[k] with { Size = System.Math.Min(1.2f, marks[k].Size * 1.18f) });
            Button(g, new NRect(stripRight - editW, stripY, editW, stripH), "Remove", Red, 22,
                   () => { marks.RemoveAt(k); selectedMark = -1; });
        }
        else if (marks.Count > 0)
            Button(g, new NRect(stripRight - editW, stripY, editW, stripH), "Clear", Slate, 22,
                   () => { marks = new(); selectedMark = -1; });
        // One row of stickers.
        if (stickers.Count > 0)
        {
            // Stickers that don't fit in one row at the step width are left out.
            float step = System.Math.Min(SW(g, 0.075f), (stripRight - stripX) / stickers.Count);
            int shown = System.Math.Min(stickers.Count, (int)((stripRight - stripX) / step));
            for (int i = 0; i < shown; i++)
            {
                var s = stickers[i];
                var box = new NRect(stripX + i * step, 0.875f, step * 0.9f, SH(g, 0.1f));
                g.DrawRect(box.X, box.Y, box.W, box.H, s == pendingSticker ? Blue : 0x1E293BFFu);
                g.DrawImageFile(s, box.X + box.W * 0.1f, box.Y + box.H * 0.1f, box.W * 0.8f, box.H * 0.8f);
                buttons.Add(new ScreenButton("Sticker: " + Path.GetFileNameWithoutExtension(s), box, () =>
                {
                    pendingSticker = s;
                    selectedMark = -1;        // a new sticker must go where the finger lands, not over whatever is selected
                }));
            }
        }
        Button(g, new NRect(rightEdge - doneW, stickers.Count > 0 ? 0.875f : stripY, doneW, SH(g, 0.1f)), "Done", Green, 30,
               FinishDrawing);

        // Pressing on a sticker and dragging moves it. Pressing empty space puts down
        // the chosen sticker or paints.
        bool down = g.PointerDown;
        var (kx, ky) = g.PointerPos;
        bool inPhoto = kx >= pic.X && kx <= pic.X + pic.W && ky >= pic.Y && ky <= pic.Y + pic.H;
        var point = ((kx - pic.X) / pic.W, (ky - pic.Y) / pic.H);
        // A new press hit-tests the stickers from the top down. A pending sticker is placed under
        // the finger and starts dragging. A hit starts a drag that keeps the offset where the
        // sticker was grabbed. Empty space clears the selection.
        if (down && !wasDown && inPhoto)
        {
            lastPaint = null;
            int hit = -1;
            for (int i = marks.Count - 1; i >= 0 && hit < 0; i--)      // the top one is the one under the finger
            {
                if (marks[i].Sticker == "") continue;
                var b = StickerBox(g, marks[i], pic);
                if (kx >= b.X && kx <= b.X + b.W && ky >= b.Y && ky <= b.Y + b.H) hit = i;
            }
            if (pendingSticker != null)
            {
                // A new sticker starts at 0.28 of the picture height, with a zero grab offset so
                // it stays centred on the finger.
                marks.Add(new Mark(point.Item1, point.Item2, 0.28f, 0, pendingSticker));
                hit = marks.Count - 1; grab = (0, 0); dragging = true;
                pendingSticker = null;
            }
            else if (hit >= 0) { dragging = true; grab = (marks[hit].U - point.Item1, marks[hit].V - point.Item2); }
            else { selectedMark = -1; dragging = false; }
            if (dragging) selectedMark = hit;
        }
        if (down && inPhoto)
        {
            // Dragging is clamped so a sticker's centre stays on the picture.
            if (dragging && selectedMark >= 0 && selectedMark < marks.Count)
                marks[selectedMark] = marks[selectedMark] with
                    { U = System.Math.Clamp(point.Item1 + grab.Item1, 0, 1),
                      V = System.Math.Clamp(point.Item2 + grab.Item2, 0, 1) };
            else if (brushes && !dragging && pendingSticker == null)
            {
                // Fill in from the last point, so a fast stroke stays a line.
                float b = settings.BrushSize / 1080f * boardScale / pic.H;
                float a = pic.W * g.Aspect / pic.H;            // so steps are even in screen pixels
                if (lastPaint is var (lu, lv))
                {
                    float dx = (point.Item1 - lu) * a, dy = point.Item2 - lv;
                    // Fills the jump since the last point with dots every 0.35 brush widths, up to
                    // 400 per frame, so a fast stroke stays solid.
                    int hops = System.Math.Min(400, (int)(System.MathF.Sqrt(dx * dx + dy * dy) / (b * 0.35f)));
                    for (int k = 1; k < hops; k++)
                        marks.Add(new Mark(lu + (point.Item1 - lu) * k / hops, lv + (point.Item2 - lv) * k / hops,
                                           b, brushColor, ""));
                }
                marks.Add(new Mark(point.Item1, point.Item2, b, brushColor, ""));
                lastPaint = point;
            }
        }
        else lastPaint = null;
        if (!down) dragging = false;
        wasDown = down;
    }

    /// Burns the guest's marks into the photo that was being drawn on, so the
    /// print and the saved file both come out as drawn.
    private void FinishDrawing()
    {
        if (marks.Count > 0 && svc.Imaging != null && drawOn != "" && Session.Dir != "")
        {
            string output = Path.Combine(Session.Dir, $"{(drawOnFinal ? "final" : "raw")}_decorated_{System.DateTime.Now:HHmmssfff}.png");
            if (svc.Imaging.Annotate(drawOn, marks.ToList(), output))
            {
                if (drawOnFinal) { Session.FinalMarks = marks.ToList(); Session.FinalImage = output; bus.Publish(EventType.OutputReady, output); }
                else
                {
                    int i = Session.RawPhotos.IndexOf(drawOn);
                    if (i >= 0) Session.RawPhotos[i] = output;
                }
                Emit("Decorated", new { stickers = marks.Count(m => m.Sticker != ""), brush = marks.Any(m => m.Sticker == "") });
            }
            else Notice("Sorry, your drawing couldn't be saved", 4000);
        }
        Advance();
    }
}
