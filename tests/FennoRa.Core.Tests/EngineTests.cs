/*
 * Each test builds a Booth, optionally changing its Settings first, and puts test doubles on
 * booth.Services before Engine is first used. It then taps buttons by label and runs 50 ms frames
 * until a state or condition holds. Finally it checks three records: what the engine published on
 * the bus, the event names TestEvents kept, and what the doubles wrote to files or recorded as
 * calls.
 */
namespace FennoRa.Tests;

/// <summary>Guest sessions through BoothEngine, driven as the booth window drives them.</summary>
public class EngineTests
{
    [Fact]
    public void SingleShot_RunsFromAttractToTheEnd()
    {
        // Start taps the attract screen, which moves the booth to the mode buttons.
        var booth = new Booth().Start();
        Assert.Equal("Selection", booth.State);
        booth.Tap("Single Shot");
        booth.RunTo("Review template");
        booth.Tap("Continue");
        Assert.Equal("Result screen", booth.State);
        booth.Tap("Done");
        booth.RunUntil(() => booth.Engine.Phase == EnginePhase.Idle, "attract");

        Assert.Equal("Attract", booth.State);
        // Booth records only these four event types, so exactly one of each, in this order, also
        // proves that one photo was taken.
        Assert.Equal(new[] { EventType.SessionStarted, EventType.PhotoCaptured, EventType.OutputReady, EventType.SessionEnded },
                     booth.Types);
        // The SessionStarted payload is the session's folder name under OutputDir; SessionEnded
        // carries the same value.
        string dir = Path.Combine(booth.Settings.OutputDir, booth.Payload(EventType.SessionStarted));
        string raw = booth.Payload(EventType.PhotoCaptured), final = booth.Payload(EventType.OutputReady);
        Assert.Equal(dir, Path.GetDirectoryName(raw));
        Assert.StartsWith("raw_1_", Path.GetFileName(raw));
        Assert.True(File.Exists(raw));
        Assert.StartsWith("final_", Path.GetFileName(final));
        // TestImaging.Compose writes each photo path on its own line, so a final holding only the
        // raw path shows that the compose used that single photo.
        Assert.Equal(new[] { raw }, File.ReadAllLines(final));
        Assert.Equal(booth.Payload(EventType.SessionStarted), booth.Payload(EventType.SessionEnded));
        Assert.Contains("DoneClicked", booth.Events.Names);
    }
}

/// <summary>The other ways a guest goes through the booth.</summary>
public class EngineFlowTests
{
    [Fact]
    public void MultiShot_PrintsTheBlackAndWhiteStyle_InTheCopiesChosen()
    {
        var printer = new TestPrinter();
        var booth = new Booth();
        // Set before Start, because Start is the first use of Engine.
        booth.Services.Printer = printer;
        booth.Start().Tap("Multi Shot");
        booth.RunTo("Review template");
        // After "+", the print button reads "Print 2", and the printer job below carries 2 copies.
        booth.Tap("Continue", "Print", "Black & white", "+", "Print 2");
        booth.RunUntil(() => booth.Engine.Session.PrintCount == 1, "printed");

        Assert.Equal(4, booth.Types.Count(t => t == EventType.PhotoCaptured));
        // The first OutputReady is the colour composite built from all four shots; Payload takes
        // the last one, the black-and-white output.
        Assert.Equal(4, File.ReadAllLines(booth.Published.First(e => e.Type == EventType.OutputReady).Payload).Length);
        string mono = booth.Payload(EventType.OutputReady);
        Assert.StartsWith("final_mono_", Path.GetFileName(mono));
        Assert.Contains(PhotoFilters.All[2], booth.Imaging.Filters);
        Assert.Equal(new[] { (mono, 2) }, printer.Jobs);
        Assert.Equal(new[] { "PrintRequested", "PrintStyleSelected", "CopiesConfirmed", "PrintResult" },
                     booth.Events.Names.Where(n => n.StartsWith("Print") || n == "CopiesConfirmed"));
    }

    [Fact]
    public void Gif_BuildsFromAClampedBurst_PostsToTheGallery_AndOffersNoVideoItHasNot()
    {
        var outbox = new TestOutbox();
        var motion = new TestMotion();
        var booth = new Booth(s =>
        {
            // Asks for far more frames than allowed; the burst must be cut to
            // MotionLimits.GifFrames.Max.
            s.GifFrames = 999;
            s.GalleryEnabled = true; s.SharingBaseUrl = "https://gallery.test"; s.FtpServer = "ftp.test";
            // WhatsApp is fully set up, so its absence on the result screen is due only to
            // TestMotion returning no video.
            s.WhatsAppPhoneNumberId = "1"; s.WhatsAppToken = "token"; s.WhatsAppTemplate = "photo"; s.WhatsAppVideoTemplate = "video";
        });
        (booth.Services.Motion, booth.Services.Outbox, booth.Services.Sharing) = (motion, outbox, new TestSharing());
        booth.Start().Tap("GIF");
        booth.RunUntil(() => booth.Shows("Done"), "the GIF's result screen");

        // TestCamera makes a new Frame on every grab, so distinct references count the frames
        // actually grabbed.
        Assert.Equal(MotionLimits.GifFrames.Max, motion.Frames.Distinct().Count());
        var session = booth.Engine.Session;
        Assert.True(session.IsMotion);
        Assert.Contains(new BoothEvent(EventType.OutputReady, session.MotionGif), booth.Published);
        // TestImaging.MakeQr writes the QR text to the file: the gallery link of TestOutbox plus
        // "?from=qr".
        Assert.Equal($"https://gallery.test/{session.Id}?from=qr", File.ReadAllText(session.QrImage));
        // The GIF was posted to the gallery and nothing was sent.
        Assert.Equal(new[] { "Publish" }, outbox.Calls);
        // The builder made no video, so WhatsApp, which sends the video, is not offered.
        Assert.False(booth.Shows("WhatsApp"));
    }

    [Fact]
    public void AiFx_QueuesTheChosenStyle_AndItsEmail()
    {
        var outbox = new TestOutbox();
        // With the disclaimer off, the email share asks no consent, unlike the result-screen email
        // test below.
        var booth = new Booth(s => { s.AiApiKey = "key"; Booth.Email(s); s.DisclaimerEnabled = false; });
        (booth.Services.Outbox, booth.Services.Sharing) = (outbox, new TestSharing());
        booth.Start().Tap("AI FX", "Watercolor", "Take my photo");
        booth.RunTo("Send AI photo");
        booth.Tap("Email");
        // Type taps one key per character; ".com" is a key of its own, tapped next.
        booth.Type("ann@example");
        booth.Tap(".com", "Send", "Done");
        booth.RunUntil(() => booth.Engine.Phase == EnginePhase.Idle, "attract");

        // The AI job is queued with print true, and this email is queued with no hold (0 seconds).
        Assert.Equal(new[] { "Ai Watercolor True", "Send Email ann@example.com 0" }, outbox.Calls);
        Assert.Contains("EmailSent", booth.Events.Names);
        Assert.Equal(EventType.SessionEnded, booth.Types[^1]);
    }

    [Fact]
    public void Decorate_BurnsTheStrokeIntoTheFinal()
    {
        // Adds a Decorate step to Single Shot, so Continue on the review leads to Decorate instead
        // of the result screen.
        var booth = new Booth(s => s.ModeWorkflows[0].AddDecorateStep());
        booth.ToResult();
        Assert.Equal("Decorate", booth.State);
        // Press at x 0.5, drag to 0.55 and lift, one frame each, all at y 0.5.
        foreach (var (x, down) in new[] { (0.5f, true), (0.55f, true), (0.55f, false) })
        {
            (booth.Surface.PointerPos, booth.Surface.PointerDown) = ((x, 0.5f), down);
            booth.Frame();
        }
        int marks = booth.Engine.Marks.Count;
        Assert.True(marks > 2);
        booth.Tap("Done");

        Assert.Equal("Result screen", booth.State);
        string final = booth.Engine.Session.FinalImage;
        Assert.StartsWith("final_decorated_", Path.GetFileName(final));
        Assert.Equal(final, booth.Payload(EventType.OutputReady));
        // TestImaging.Annotate writes the number of marks, so the final's text matches the
        // engine's mark count.
        Assert.Equal(marks.ToString(), File.ReadAllText(final));
        Assert.Contains("Decorated", booth.Events.Names);
    }

    [Fact]
    public void Email_AsksConsent_ThenUndoCancelsTheSend()
    {
        var outbox = new TestOutbox();
        var booth = new Booth(Booth.Email);
        (booth.Services.Outbox, booth.Services.Sharing) = (outbox, new TestSharing());
        booth.ToResult().Tap("Email", "I agree");
        booth.Type("ann@example");
        booth.Tap(".com", "Send");
        // TestOutbox.Send returned "m1"; Undo must cancel that id.
        Assert.Single(booth.Engine.Session.Sent);
        booth.Tap("Undo");

        // Publish calls are left out. This send is held 5 seconds, which leaves time for Undo.
        Assert.Equal(new[] { "Send Email ann@example.com 5", "Cancel m1" }, outbox.Calls.Where(c => c != "Publish"));
        Assert.True(booth.Engine.Session.Consented);
        Assert.Empty(booth.Engine.Session.Sent);
        Assert.Equal(new[] { "EmailSent", "SendUndone" }, booth.Events.Names.Where(n => n is "EmailSent" or "SendUndone"));
    }

    [Fact]
    public void IdleBooth_AsksStillThere_ThenStartsOver()
    {
        // 6000 ms of idle is 120 frames of 50 ms booth time.
        var booth = new Booth(s => s.IdleResetMs = 6000);
        booth.Start().Tap("Single Shot");
        booth.RunTo("Review template");
        // Answering the prompt keeps the session. The second prompt goes unanswered, so the booth
        // starts over.
        booth.Tap("I'm still here");
        Assert.Equal("Review template", booth.State);
        booth.RunUntil(() => booth.Surface.Texts.Contains("Still there?"), "the prompt again");
        booth.RunUntil(() => booth.Engine.Phase == EnginePhase.Idle, "attract");

        Assert.Equal(EventType.SessionEnded, booth.Types[^1]);
        Assert.Equal("Attract", booth.State);
    }
}

/// <summary>The rules the sessions rest on, and the slips that broke them.</summary>
public class EngineRuleTests
{
    [Fact]
    public void Taps_TooSoonOrAwayFromButtons_DoNothing()
    {
        var booth = new Booth().Start();
        booth.Frame();
        var (x, y) = booth.Engine.Buttons.First(b => b.Label == "Single Shot").Rect.Centre;
        // Published in the same 50 ms frame as the mode buttons appear, inside the 400 ms guard,
        // so it is ignored.
        booth.Bus.Publish(EventType.TouchDown, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x},{y}"));
        booth.Frame(450);
        // After the guard, a tap far from any button and a payload that is not a point must also
        // do nothing.
        booth.Bus.Publish(EventType.TouchDown, "0.01,0.99");
        booth.Bus.Publish(EventType.TouchDown, "not a point");
        booth.Frame();
        Assert.Equal("Selection", booth.State);
        // No SessionStarted yet: picking a mode is what starts a session.
        Assert.Empty(booth.Published);
    }

    [Fact]
    public void PayStep_WaitsUnpaid_UntilTheTerminalAccepts()
    {
        // A Pay step is put first in the Single Shot flow; its Payment trigger waits for the
        // terminal.
        var booth = new Booth(s => s.ModeWorkflows[0].States.Insert(0, new WorkflowState
            { Id = 99, Name = "Pay", Feature = FeatureType.PayPerPlay, Trigger = TriggerType.Payment, Options = { PriceCents = 300 } }));
        var terminal = new PaymentTerminal(booth.Bus);
        booth.Services.Payment = terminal;
        booth.Start().Tap("Single Shot");
        Assert.Equal("Pay", booth.State);
        Assert.Equal(300, terminal.AmountCents);
        booth.Bus.Publish(EventType.TouchDown, "0.5,0.5");
        // 20 frames of 5000 ms is 100 seconds of booth time; neither it nor the earlier tap moves
        // the booth off Pay.
        for (int i = 0; i < 20; i++) booth.Frame(5000);
        Assert.Equal("Pay", booth.State);
        Assert.False(booth.Engine.Session.Paid);

        // No frame runs between Accept and the check, so the engine acts on PaymentAccepted while
        // the bus publishes it.
        terminal.Accept();
        Assert.NotEqual("Pay", booth.State);
        Assert.True(booth.Engine.Session.Paid);
    }

    [Fact]
    public void EventTrigger_AdvancesOnAnyEvent()
    {
        // The first state of Workflow 1 is set to advance on any bus event, instead of on a tap.
        var booth = new Booth(s => s.Workflow.States[0].Trigger = TriggerType.Event);
        booth.Engine.Start();
        booth.Bus.Publish(EventType.PersonDetected);
        Assert.Equal("Selection", booth.State);
    }

    [Fact]
    public void ComposeLeftByAResetSession_DoesNotSkipTheNextGuests()
    {
        var hold = new ManualResetEventSlim();
        var booth = new Booth();
        booth.Imaging.Hold = hold;
        try
        {
            booth.Start().Tap("Single Shot");
            booth.RunTo("Render onto template");
            // Compose clears Hold before it waits, so a null Hold means the first compose is
            // running and blocked.
            booth.RunUntil(() => booth.Imaging.Hold == null, "the first guest's compose held");
            booth.Engine.Restart();
            // The next guest's compose finds Hold null and runs at once, while the first compose
            // stays blocked.
            booth.Start().Tap("Single Shot");
            booth.RunTo("Review template");
            // The blocked first compose is released in finally, even when an assertion fails.
            Assert.StartsWith("final_", Path.GetFileName(booth.Engine.Session.FinalImage));
        }
        finally { hold.Set(); }
    }
}
