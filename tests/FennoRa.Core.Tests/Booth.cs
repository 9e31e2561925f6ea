using System.Globalization;

namespace FennoRa.Tests;

/// <summary>The webcam the WPF host opens: a new small frame on every grab.</summary>
sealed class TestCamera : ICamera
{
    public bool IsOpen { get; private set; }
    public bool Open() => IsOpen = true;
    public void Close() => IsOpen = false;
    public Frame GrabFrame() => new(2, 2, new byte[16]);
}

/// <summary>The host's imaging: writes each file it is asked for and records each compose's filter.</summary>
sealed class TestImaging : IImaging
{
    public readonly List<string> Filters = new();
    /// <summary>When set, the next compose waits for it.</summary>
    public ManualResetEventSlim? Hold;
    public bool Encode(Frame img, string outPath) { File.WriteAllBytes(outPath, img.Bgra); return true; }
    public bool Compose(PrintTemplate template, IReadOnlyList<string> photos, string outPath, string filter = "")
    {
        Interlocked.Exchange(ref Hold, null)?.Wait();
        lock (Filters) Filters.Add(filter);
        File.WriteAllLines(outPath, photos);
        return true;
    }
    public bool Thumbnail(string photo, string filter, int px, string outPath) => false;
    public bool MakeQr(string text, string outPath) { File.WriteAllText(outPath, text); return true; }
    public (int, int)? ImageSize(string path) => (1200, 1800);
    public bool Annotate(string photo, IReadOnlyList<Mark> marks, string outPath)
    {
        File.WriteAllText(outPath, marks.Count.ToString());
        return true;
    }
}

/// <summary>The printer: takes every job.</summary>
sealed class TestPrinter : IPrinter
{
    public readonly List<(string Image, int Copies)> Jobs = new();
    public IReadOnlyList<string> ListPrinters() => [];
    public PrintResult Print(string imagePath, int copies, string printerName, int rotateDegrees = 0)
    {
        lock (Jobs) Jobs.Add((imagePath, copies));
        return new PrintResult(true, null);
    }
}

/// <summary>The motion encoder: the frames as files and a GIF, but no video.</summary>
sealed class TestMotion : IMotion
{
    public IReadOnlyList<Frame> Frames = [];
    public MotionResult Build(IReadOnlyList<Frame> frames, bool boomerang, int playMs, int videoLoops, string dir)
    {
        Frames = frames;
        var files = frames.Select((f, i) => Path.Combine(dir, $"frame_{i}.png")).ToList();
        files.ForEach(f => File.WriteAllText(f, ""));
        return new MotionResult(files, Path.Combine(dir, "animation.gif"), null);
    }
}

/// <summary>The delivery outbox: records what is queued and lets a send be cancelled.</summary>
sealed class TestOutbox : IOutbox
{
    public readonly List<string> Calls = new();
    public string GalleryLink(GalleryPost post) => "https://gallery.test/" + post.SessionId;
    public void Publish(GalleryPost post) => Calls.Add("Publish");
    public string Send(GalleryPost post, string channel, string to, string message = "", int holdSeconds = 0)
    {
        Calls.Add($"Send {channel} {to} {holdSeconds}");
        return "m1";
    }
    public bool Cancel(string sessionId, string messageId) { Calls.Add("Cancel " + messageId); return true; }
    public void Ai(GalleryPost post, string style, bool print = false) => Calls.Add($"Ai {style} {print}");
    public bool IsPublished(string sessionId) => true;
    public bool PhoneSendsPaused(int perHour) => false;
}

/// <summary>Direct sharing; the engine only asks that one is there.</summary>
sealed class TestSharing : ISharing
{
    public bool Email(string to, string imagePath) => true;
    public bool Sms(string to, string text) => true;
    public bool WhatsApp(string to, string imagePath) => true;
    public string Upload(string imagePath) => "";
    public string Publish(GalleryPost post) => "";
}

/// <summary>The booth screen: draws nothing, keeps the texts, and has a finger the test moves.</summary>
sealed class TestSurface : IRenderSurface
{
    public readonly List<string> Texts = new();
    public bool PointerDown { get; set; }
    public (float X, float Y) PointerPos { get; set; }
    public float Aspect => 16f / 9f;
    public void DrawBackground(string path) => Texts.Clear();
    public void DrawFrame(Frame img, float x, float y, float w, float h, bool mirror) { }
    public void DrawImageFile(string path, float x, float y, float w, float h) { }
    public void DrawVideo(float x, float y, float w, float h) { }
    public bool DrawClip(string path, float x, float y, float w, float h) => false;
    public void DrawRect(float x, float y, float w, float h, uint rgba) { }
    public void DrawDisc(float x, float y, float rNorm, uint rgba) { }
    public void DrawText(string text, float x, float y, float sizePx, uint rgba = 0xFFFFFFFF) => Texts.Add(text);
    public void DrawTextBlock(string text, float x, float y, float w, float sizePx) => Texts.Add(text);
    public void DrawCountdown(int seconds) { }
}

/// <summary>Records what the engine emits for the event log.</summary>
sealed class TestEvents : IEvents
{
    public readonly List<string> Names = new();
    public void Emit(string sessionId, string name, object? props = null) { lock (Names) Names.Add(name); }
}

/// <summary>
/// A booth as KioskWindow runs it: the engine's own Settings, EventBus and workflows, the three
/// host doubles, Update then Render each frame, and taps published at a drawn button's centre.
/// </summary>
sealed class Booth
{
    public readonly Settings Settings = new()
        { OutputDir = Path.Combine(Path.GetTempPath(), "fennora-tests", Guid.NewGuid().ToString("N")) };
    public readonly EventBus Bus = new();
    public readonly TestImaging Imaging = new();
    public readonly TestSurface Surface = new();
    public readonly TestEvents Events = new();
    public readonly Services Services;
    public readonly List<BoothEvent> Published = new();
    BoothEngine? engine;

    // The tests run side by side and one holds a compose on purpose: enough pool threads that the
    // engine's background work starts at once, before the booth's fast clock reaches its idle reset.
    static Booth() => ThreadPool.SetMinThreads(Math.Max(16, Environment.ProcessorCount), 16);

    public Booth(Action<Settings>? setup = null)
    {
        setup?.Invoke(Settings);
        Services = new Services { Camera = new TestCamera(), Imaging = Imaging, Events = Events };
        foreach (var type in new[] { EventType.SessionStarted, EventType.PhotoCaptured, EventType.OutputReady, EventType.SessionEnded })
            Bus.Subscribe(type, Published.Add);
    }

    /// <summary>Built on first use, so a test can add services before.</summary>
    public BoothEngine Engine => engine ??= new BoothEngine(Settings, Bus, Services);

    /// <summary>What the engine published on the bus, input and state changes left out.</summary>
    public List<EventType> Types => Published.Select(e => e.Type).ToList();
    public string Payload(EventType type) => Published.Last(e => e.Type == type).Payload;
    public string? State => Engine.Current?.Name;

    /// <summary>Starts the booth and taps the attract screen.</summary>
    public Booth Start()
    {
        Engine.Start();
        Frame();
        Bus.Publish(EventType.TouchDown, "0.5,0.5");
        return this;
    }

    /// <summary>One frame of the host's loop; a real pause lets background work run.</summary>
    public void Frame(double ms = 50)
    {
        Engine.Update(ms);
        Engine.Render(Surface);
        Thread.Sleep(2);
    }

    /// <summary>Runs frames until <paramref name="done"/>, failing after a minute of booth time.</summary>
    public void RunUntil(Func<bool> done, string what)
    {
        for (int i = 0; i < 1200 && !done(); i++) Frame();
        Assert.True(done(), "never reached: " + what + " (in " + State + ")");
    }

    public void RunTo(string state) => RunUntil(() => State == state, state);

    /// <summary>Waits out the 400 ms guard, then taps the button's centre as the guest would.</summary>
    public void Tap(string label)
    {
        RunUntil(() => Shows(label), "button " + label);
        Frame(450);
        var (x, y) = Engine.Buttons.First(b => b.Label == label).Rect.Centre;
        Bus.Publish(EventType.TouchDown, string.Create(CultureInfo.InvariantCulture, $"{x},{y}"));
        Frame();
    }

    /// <summary>Taps a row of buttons in order.</summary>
    public void Tap(params string[] labels) { foreach (var l in labels) Tap(l); }

    /// <summary>Types on the on-screen keyboard, key by key.</summary>
    public void Type(string text) { foreach (char c in text) Tap(c.ToString()); }

    /// <summary>A Single Shot from attract to its result screen.</summary>
    public Booth ToResult()
    {
        Start().Tap("Single Shot");
        RunTo("Review template");
        Tap("Continue");
        return this;
    }

    public bool Shows(string label) => Engine.Buttons.Any(b => b.Label == label);

    /// <summary>Sets what the email share needs.</summary>
    public static void Email(Settings s) { s.SmtpFrom = "booth@test"; s.SmtpHost = "smtp.test"; }
}
