/*
 * Unit tests for the core jobs that run outside a session: workflow steps, print slots, contact
 * checks, chroma keying, filters, the slideshow, settings loading and upgrade, screen layouts, AI
 * prompts, keyboard themes and the event bus. Licence tests follow, and they reach only the paths
 * that fail the check. Most tests build their own objects or a fresh temp folder. The keyboard
 * theme test writes into the shared theme root, so it removes its folder in a finally block. The
 * assertions pin worked numbers, so a change to a default layout, catalogue or formula shows up
 * here.
 */
using System.Text;

namespace FennoRa.Tests;

/// <summary>One test for each core job beside the session, then the rules those jobs rest on.</summary>
public class JobTests
{
    /// <summary>
    /// Gives each caller a new empty folder under the system temp path, named by a dash-free GUID
    /// so tests don't share files. Nothing deletes the folder afterwards.
    /// </summary>
    static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fennora-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Workflow_DecorateStepGoesBeforeTheResult_AndGoToTargetsFollow()
    {
        // The single-shot flow has eleven states, as the count after removal shows. State 2 is
        // pointed at index 9 so the test can watch a GoTo target move when a step is added.
        var wf = Workflow.MakeSingleshot();
        wf.States[2].Transition = TransitionApi.GoToState;
        wf.States[2].GotoStateId = 9;                 // the result screen
        // The first add inserts one Signature state at index 9 and pushes the old state 9 to index
        // 10. A second add returns false because the step is already there.
        Assert.True(wf.AddDecorateStep());
        Assert.False(wf.AddDecorateStep());
        Assert.Equal(new[] { FeatureType.ReviewTemplate, FeatureType.Signature, FeatureType.ShareMenu },
                     wf.States.Skip(8).Take(3).Select(s => s.Feature));
        // The GoTo target followed its state from 9 to 10. Index 11 is now the last state, so it
        // has no next.
        Assert.Equal(10, wf.ResolveNext(2));
        Assert.Null(wf.ResolveNext(11));
        // Removing the step brings the flow back to eleven states and moves the target back to 9.
        Assert.True(wf.RemoveDecorateStep());
        Assert.Equal(11, wf.States.Count);
        Assert.Equal(9, wf.ResolveNext(2));
    }

    [Fact]
    public void Workflow_NextStepAndScreenFiles()
    {
        var wf = Workflow.MakeShotFlow(0);
        Assert.Equal(1, wf.ShotCount);
        Assert.Equal(1, wf.ResolveNext(0));
        // A GoTo past the end and a negative index both resolve to null rather than throwing.
        wf.States[0].Transition = TransitionApi.GoToState;
        wf.States[0].GotoStateId = 99;
        Assert.Null(wf.ResolveNext(0));
        Assert.Null(wf.ResolveNext(-1));
        var state = new WorkflowState { BackgroundPath = "bg.png" };
        // With no playlist, the background path is returned whatever the session number.
        Assert.Equal("bg.png", state.FileForSession(5));
        state.Playlist = ["a", "b", "c"];
        // With a playlist of three, sessions 0, 1, 2 and 4 get a, a, b and a. The pick is
        // therefore not the session number modulo the count, because session 1 still gets the
        // first file.
        Assert.Equal(new[] { "a", "a", "b", "a" }, new[] { 0, 1, 2, 4 }.Select(state.FileForSession));
        state.Seconds = 2.5;
        // TimeoutMs is Seconds times 1000, so 2.5 gives 2500.
        Assert.Equal(2500, state.TimeoutMs);
    }

    [Fact]
    public void PrintTemplate_LaysOutAStripOrKeepsItsOwnSlots()
    {
        // A plain template lays out a vertical strip of slots that are 1128 wide and 552 high. The
        // slots start 588 apart, so the gap between them equals the 36 margin: 36, 36+588=624,
        // 624+588=1212.
        var strip = new PrintTemplate().Slots(3);
        Assert.Equal(new double[] { 36, 624, 1212 }, strip.Select(s => s.Y));
        Assert.All(strip, s => Assert.Equal((36d, 1128d, 552d), (s.X, s.W, s.H)));
        // Asking for zero slots still yields one.
        Assert.Single(new PrintTemplate().Slots(0));
        // A default template keeps its own slot set, four here, whatever count is asked for.
        Assert.Equal(4, PrintTemplate.Default(1).Slots(1).Count);
        Assert.Equal(600, PrintTemplate.Default(7).Width);
    }

    [Fact]
    public void Contact_ChecksAndNormalisesPhonesAndEmails()
    {
        // A local number is trimmed, its leading 0 is dropped and the booth's code 44 is put in
        // front. A null result means no error.
        Assert.Null(Contact.Check(Contact.Text, " 07700 900123 ", "44", out string phone, out _));
        Assert.Equal("447700900123", phone);
        // A leading + or 00 marks the number as already international, so the booth's code 1 is
        // ignored and the brackets, spaces and dashes are stripped.
        Assert.Equal("447700900123", Contact.ToInternational("+44 (7700) 900-123", "1"));
        Assert.Equal("447700900123", Contact.ToInternational("0044 7700 900123", "1"));
        // This local number is refused under code 44, so the check does more than strip digits and
        // add a prefix.
        Assert.NotNull(Contact.Check(Contact.Text, "020 7946 0000", "44", out _, out _));
        // A booth with no country code can't read a number written the local way.
        Assert.NotNull(Contact.Check(Contact.Text, "07700 900123", null, out _, out _));
        // A letter in a WhatsApp number is refused.
        Assert.NotNull(Contact.Check(Contact.WhatsApp, "0770a", "44", out _, out _));
        // The domain is lowercased while the local part keeps its case. A likely domain typo is
        // not an error; it comes back as a suggested correction in the last out value.
        Assert.Null(Contact.Check(Contact.Email, "Ann@GMIAL.com", "", out string email, out string? guess));
        Assert.Equal(("Ann@gmial.com", "Ann@gmail.com"), (email, guess));
        // A doubled @, an empty label between dots and a digit in the top-level domain each fail.
        Assert.False(Contact.IsValid(Contact.Email, "ann@@x.com", ""));
        Assert.False(Contact.IsValid(Contact.Email, "ann@x..com", ""));
        Assert.False(Contact.IsValid(Contact.Email, "ann@x.c0m", ""));
        // Display splits the stored digits into the country code, then groups. For a phone, Mask
        // keeps the country code, the first national digit and the last three digits. For an
        // email, Mask keeps only the first letter of the local part and the whole domain.
        Assert.Equal("+44 7700 900123", Contact.Display(Contact.Text, "447700900123"));
        Assert.Equal("+44 7••• •••123", Contact.Mask(Contact.Text, "447700900123"));
        Assert.Equal("a•••@x.com", Contact.Mask(Contact.Email, "ann@x.com"));
    }

    [Fact]
    public void ChromaKey_ReplacesTheScreen_AndKeepsTheSubject()
    {
        // BGRA: pure green, grey, pure blue; the backdrop is red.
        byte[] fg = { 0, 255, 0, 255, 128, 128, 128, 255, 255, 0, 0, 255 };
        // The backdrop is the same red BGRA pixel three times, so any replaced pixel reads as 0,
        // 0, 200, 255.
        byte[] bg = { 0, 0, 200, 255, 0, 0, 200, 255, 0, 0, 200, 255 };
        var green = new byte[12];
        // With the green key only the pure green pixel is replaced; the grey and blue pixels pass
        // through.
        ChromaKey.Composite(fg, bg, green, 3, ChromaKey.Green, 50, 50);
        Assert.Equal(new byte[] { 0, 0, 200, 255, 128, 128, 128, 255, 255, 0, 0, 255 }, green);
        var blue = new byte[12];
        // With the blue key the third pixel takes the backdrop and the grey pixel stays.
        ChromaKey.Composite(fg, bg, blue, 3, ChromaKey.Blue, 50, 50);
        Assert.Equal(bg[8..], blue[8..]);
        Assert.Equal(fg[4..8], blue[4..8]);
        Assert.Equal((27, 50), ChromaKey.Thresholds(50, 50));
        // Removed gives 255, meaning fully removed, for pure blue under the blue key, and 0 under
        // the green key.
        Assert.Equal(255, ChromaKey.Removed(0, 0, 255, ChromaKey.Blue, 50, 50));
        Assert.Equal(0, ChromaKey.Removed(0, 0, 255, ChromaKey.Green, 50, 50));
    }

    [Fact]
    public void PhotoFilters_ApplyAndOffer()
    {
        // This is one red pixel with half alpha. Greyscale sets all three colour bytes to 76 and
        // leaves alpha at 128, while the Colour filter leaves the pixel untouched.
        byte[] red = { 0, 0, 255, 128 };
        PhotoFilters.Apply("Greyscale", red, 1, 1);
        Assert.Equal(new byte[] { 76, 76, 76, 128 }, red);
        byte[] same = { 10, 20, 30, 40 };
        PhotoFilters.Apply(PhotoFilters.Colour, same, 1, 1);
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, same);

        // Default settings offer no filters. The offered list is read from the File of each print
        // preview filter region.
        var s = new Settings();
        Assert.Empty(PhotoFilters.Offered(s));
        s.ScreenLayout["print/Preview - Filter 1"].File = "Sepia";
        s.ScreenLayout["print/Preview - Filter 2"].File = "Posterise";
        s.ScreenLayout["print/Preview - Filter 3"].File = "Sepia";
        // Duplicates collapse into one entry, Posterise is left out, and Colour comes first once
        // any filter is set.
        Assert.Equal(new[] { "Colour", "Sepia" }, PhotoFilters.Offered(s));
    }

    [Fact]
    public void Slideshow_ListsMarksAndPlaysTheSessions()
    {
        string dir = TempDir();
        // Creates a session folder holding empty files; only the file names matter to the
        // slideshow.
        void Session(string id, params string[] files)
        {
            Directory.CreateDirectory(Path.Combine(dir, id));
            foreach (var f in files) File.WriteAllText(Path.Combine(dir, id, f), "");
        }
        Session("20250101_100000", "final_1.png");
        Session("20250101_110000", "animation.mp4", "animation.gif", "final_1.png");
        Session("20250101_120000", "ai_1.jpg", "boomerang.mp4", "final_1.png", "qr.png");
        Session("20241231_000000", "final_1.png");
        Session("20250101_130000");
        Session("not a session", "final_1.png");
        // Now is 13:30, so with a 12-hour window the session 13.5 hours earlier is out. The folder
        // with no files and the folder whose name is not an id are skipped.
        var now = new DateTime(2025, 1, 1, 13, 30, 0);

        var all = Slideshow.All(dir, 12, now);
        // Sessions come newest first. The shown file is the AI image, then the animation video,
        // ahead of the final print. The QR is qr.png, or empty when there is none, and the GIF
        // serves as the thumbnail for the video.
        Assert.Equal(new[] { "20250101_120000", "20250101_110000", "20250101_100000" }, all.Select(x => x.Id));
        Assert.Equal(new[] { "ai_1.jpg", "animation.mp4", "final_1.png" }, all.Select(x => Path.GetFileName(x.Path)));
        Assert.Equal(new[] { "qr.png", "", "" }, all.Select(x => Path.GetFileName(x.Qr)));
        Assert.Equal("animation.gif", Path.GetFileName(all[1].Thumb));
        // A window of 0 lifts the age limit, giving four sessions. The empty and misnamed folders
        // are still excluded.
        Assert.Equal(4, Slideshow.All(dir, 0, now).Count);

        // The marks are saved in the folder. A hidden session stays out even when it is approved,
        // so approved-only showing leaves just the one session that is approved and not hidden.
        Slideshow.Mark(dir, ["20250101_110000"], hide: true);
        Slideshow.Mark(dir, ["20250101_100000", "20250101_110000"], approve: true);
        Assert.Equal(2, Slideshow.Showing(dir, 12, false, now).Count);
        Assert.Equal("20250101_100000", Slideshow.Showing(dir, 12, true, now).Single().Id);
        // A corrupt marks file reads as no marks instead of throwing.
        File.WriteAllText(Path.Combine(dir, "slideshow.json"), "{broken");
        Assert.Empty(Slideshow.LoadMarks(dir).Hidden);

        // With a fixed seed, the player walks the list newest first and wraps around after the
        // last session.
        var player = new SlideshowPlayer(new Random(1));
        Assert.Equal(new[] { "20250101_120000", "20250101_110000", "20250101_100000", "20250101_120000" },
                     Enumerable.Range(0, 4).Select(_ => player.Next(all, false).Id));
        // A session newer than any already seen is played next.
        var newer = all.Prepend(all[0] with { Id = "20250101_133000" }).ToList();
        Assert.Equal("20250101_133000", player.Next(newer, false).Id);
        Assert.Null(player.Next([], true));
    }

    [Fact]
    public void Settings_SaveLoadAndUpgrade()
    {
        string dir = TempDir(), path = Path.Combine(dir, "settings.json");
        // IdleResetSeconds is read back as milliseconds, so 30 gives 30000. The decorate step
        // added to mode 1 survives the save and load.
        var saved = new Settings { EventName = "Gala", IdleResetSeconds = 30 };
        saved.ModeWorkflows[1].AddDecorateStep();
        saved.Save(path);
        var loaded = Settings.Load(path);
        Assert.Equal(("Gala", 30000), (loaded.EventName, loaded.IdleResetMs));
        Assert.Contains(loaded.ModeWorkflows[1].States, s => s.Feature == FeatureType.Signature);

        // Loading replaces the older brand's event name, licence file name and folder segment. A
        // one-template list is filled up to four, with a width-10 copy at both ends as separate
        // objects.
        File.WriteAllText(path, "{ \"EventName\": \"DalraVia\", \"LicensePath\": \"dalravia.license\", \"Templates\": [ { \"Width\": 10 } ],"
            + " \"OutputDir\": \"C:\\\\ProgramData\\\\DalraVia\\\\captures\" }");
        var old = Settings.Load(path);
        Assert.Equal(("FennoRa", "fennora.license"), (old.EventName, old.LicensePath));
        Assert.Equal(@"C:\ProgramData\FennoRa\captures", old.OutputDir);
        Assert.Equal(new[] { 10, 1200, 600, 10 }, old.Templates.Select(t => t.Width));
        Assert.NotSame(old.Templates[0], old.Templates[3]);
        // An unreadable file falls back to the defaults.
        File.WriteAllText(path, "{ broken");
        Assert.Equal("FennoRa", Settings.Load(path).EventName);
    }

    [Fact]
    public void Settings_UpgradeBringsInNewCatalogueStyles_AndReplacesARetiredPrompt()
    {
        string path = Path.Combine(TempDir(), "settings.json");
        // The catalogue has replaced this prompt, so loading swaps it for the catalogue text and
        // fills in the tile path.
        const string retired = "make everyone a fashion doll with a glossy plastic finish, wearing a glamorous pink gown,"
            + " standing inside a pink collector's toy box with a clear window";
        File.WriteAllText(path, "{ \"AiStyles\": [ { \"Name\": \"Doll in a Box\", \"Prompt\": \"" + retired + "\" },"
            + " { \"Name\": \"watercolor\", \"Prompt\": \"mine\", \"On\": false } ] }");
        // Every catalogue style is present after load. A style the user edited and switched off
        // keeps the user's prompt and its off state.
        var styles = Settings.Load(path).AiStyles;
        var catalogue = AiCatalog.All();
        Assert.Equal(catalogue.Count, styles.Count);
        Assert.Equal(catalogue.First(c => c.Name == "Doll in a Box").Prompt, styles[0].Prompt);
        Assert.Equal(("mine", false), (styles[1].Prompt, styles[1].On));
        Assert.Equal(AiCatalog.TilePath("Fun", "Doll in a Box"), styles[0].Tile);
    }

    [Fact]
    public void ScreenLayouts_FitToAPortraitScreen()
    {
        var s = new Settings();
        // The QR region is removed first to show that Region still returns a value for a missing
        // key.
        s.ScreenLayout.Remove("result/QR Code");
        // Fitting to 1080x1920 scales the design to 0.8 of the screen, 864x1536, and returns true.
        // A second call with the same size changes nothing and returns false.
        Assert.True(s.FitLayout(1080, 1920));
        Assert.False(s.FitLayout(1080, 1920));
        Assert.Equal((864d, 1536d), (s.LayoutWidth, s.LayoutHeight));
        var single = s.Region("selection/Single Shot");
        Assert.Equal((32d, 1060d, 256d, 210d), (single.X, single.Y, single.W, single.H));
        Assert.Equal(674, s.Region("result/QR Code").X);
        // DesignSize keeps the aspect ratio with the long side at 1536, so 1800x1200 becomes
        // 1536x1024.
        Assert.Equal((1536d, 1024d), ScreenLayouts.DesignSize(1800, 1200));

        // Only a region still at an old default is upgraded: the 80-high review header becomes 92.
        // The custom result header is left alone, so the count is 1.
        var layout = new Dictionary<string, ScreenRegion> { ["review/Header"] = new(0, 8, 1536, 80), ["result/Header"] = new(1, 2, 3, 4) };
        Assert.Equal(1, ScreenLayouts.UpgradeDefaults(layout, 1536, 864));
        Assert.Equal(92, layout["review/Header"].H);
    }

    [Fact]
    public void AiStyle_BuildsItsPrompt()
    {
        // The doubled period and the trailing space are tidied into one sentence.
        var style = new AiStyle { Prompt = "add flowers.. ", Styled = false };
        Assert.StartsWith("Edit this photo: add flowers. Keep every person's face", style.FullPrompt());
        Assert.EndsWith("Keep everyone's pose and the framing of the photo.", style.FullPrompt());
        // Turning Styled on and KeepPose off switches to a transform prompt that lets poses
        // change. A reference image adds a closing line about references.
        style.Styled = true; style.KeepPose = false; style.References.Add("logo.png");
        Assert.StartsWith("Transform this photo: add flowers.", style.FullPrompt());
        Assert.Contains("Their poses may change", style.FullPrompt());
        Assert.EndsWith("as references for the look, outfit, logo or scene.", style.FullPrompt());
        // FaceSwap overrides the other openings and moves the style text into a trailing Also
        // clause.
        style.FaceSwap = true;
        Assert.StartsWith("Face swap.", style.FullPrompt());
        Assert.EndsWith(" Also: add flowers.", style.FullPrompt());

        // Default style names are unique ignoring case, nine styles start switched on, and the
        // nine-pose headshot is square.
        var all = AiStyle.Defaults();
        Assert.Equal(all.Count, all.Select(s => s.Name.ToLowerInvariant()).Distinct().Count());
        Assert.Equal(9, all.Count(s => s.On));
        Assert.Equal("1:1", all.First(s => s.Name == "9 Pose Headshot").AspectRatio);
    }

    [Fact]
    public void KeyboardTheme_LoadsItsArtAndColours()
    {
        // The folder goes under the shared theme root with a GUID name so it can't clash with a
        // real theme, and it is deleted in finally.
        string name = "test-" + Guid.NewGuid().ToString("N"), dir = Path.Combine(KeyboardTheme.Root, name);
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "theme.json"), "{ \"title\": \"Neon\", \"textColor\": \"#1A2B3C\" }");
            foreach (var f in new[] { "key_a", "KEY_AT", "pad_enter", "button_dotcom" }) File.WriteAllText(Path.Combine(dir, f + ".png"), "");
            var theme = KeyboardTheme.Load(name)!;
            // The hex colour gets a full alpha byte appended, giving 0x1A2B3CFF. Chip text falls
            // back to the text colour when the file sets none.
            Assert.Equal(("Neon", 0x1A2B3CFFu, 0x1A2B3CFFu), (theme.Title, theme.TextColor, theme.ChipTextColor));
            // A finds key_a.png and @ finds KEY_AT.png, so the file-name case doesn't matter. Pad
            // and action art use their own prefixes, and b has no file, so it gives null.
            Assert.EndsWith("key_a.png", theme.Key("A"));
            Assert.NotNull(theme.Key("@"));
            Assert.NotNull(theme.Pad("Enter"));
            Assert.NotNull(theme.Action(".com"));
            Assert.Null(theme.Key("b"));
            Assert.Contains(KeyboardTheme.All(), t => t.Name == name);
            Assert.Null(KeyboardTheme.Load(""));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void EventBus_DeliversByTypeInOrder_ToASnapshot()
    {
        var bus = new EventBus();
        var heard = new List<string>();
        // The second handler subscribes a third while an event is being delivered. Publish works
        // from a snapshot, so the new handler only hears the next event, and the SessionEnded
        // handler hears no touch events.
        bus.Subscribe(EventType.TouchDown, e => heard.Add("1 " + e.Payload));
        bus.Subscribe(EventType.TouchDown, e =>
        {
            heard.Add("2 " + e.Payload);
            bus.Subscribe(EventType.TouchDown, e2 => heard.Add("3 " + e2.Payload));
        });
        bus.Subscribe(EventType.SessionEnded, e => heard.Add("ended"));
        bus.Publish(EventType.TouchDown, "a");
        Assert.Equal(new[] { "1 a", "2 a" }, heard);
        bus.Publish(EventType.TouchDown, "b");
        Assert.Equal(new[] { "1 a", "2 a", "1 b", "2 b", "3 b" }, heard);
    }
}

/// <summary>The offline licence, checked without a key: only what fails the check is reachable.</summary>
public class LicenseTests
{
    /// <summary>
    /// These are well-formed fields with no valid signature, so they only ever reach failing
    /// checks.
    /// </summary>
    const string Fields = "operator=Ann\nedition=Pro\nissued=2025-01-01\nexpires=2099-01-01\nfeatures=ai\nmachine=ANY\nid=42\nupdates=2026";

    /// <summary>
    /// Parses the text as Latin-1 bytes with a fixed check date and machine id.
    /// </summary>
    static License Parse(string text) => License.Parse(Encoding.Latin1.GetBytes(text), "2025-06-01", "M1");

    [Fact]
    public void MissingFile_IsMissing()
    {
        var lic = License.LoadFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "fennora.license"), "M1");
        Assert.Equal((LicenseStatus.Missing, false, "no license"), (lic.Status, lic.Ok, lic.StatusText));
    }

    [Fact]
    public void NoSignatureLine_IsBadFormat()
    {
        // The parser doesn't recognise the key signature=, so the file counts as malformed and no
        // field is read.
        var lic = Parse(Fields + "\nsignature=abc");
        Assert.Equal((LicenseStatus.BadFormat, "malformed license"), (lic.Status, lic.StatusText));
        Assert.Equal("", lic.OperatorName);
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("")]
    [InlineData("zeros")]
    public void FailedSignature_IsBadSignature_AndReadsNoField(string sig)
    {
        // A 64-byte zeroed signature, bad base64 and an empty signature all fail in the same way.
        if (sig == "zeros") sig = Convert.ToBase64String(new byte[64]);
        var lic = Parse(Fields + "\nsig=" + sig + "\n");
        Assert.Equal((LicenseStatus.BadSignature, false, "invalid signature"), (lic.Status, lic.Ok, lic.StatusText));
        // After a failed signature every field reads empty, so callers never see fields that did
        // not pass the check.
        Assert.All(new[] { lic.OperatorName, lic.Edition, lic.Issued, lic.Expires, lic.Features, lic.Machine, lic.Id, lic.Updates },
                   f => Assert.Equal("", f));
    }

    [Fact]
    public void PathInUse_PrefersTheLocalFile_ThenTheOldNameBesideIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fennora-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string local = Path.Combine(dir, "fennora.license"), sibling = Path.Combine(dir, "capturebooth.license");
        // With neither file present the default path is used. An older-named licence beside the
        // local path comes next, and the local file wins once it exists.
        Assert.Equal(License.DefaultPath, License.PathInUse(local));
        File.WriteAllText(sibling, Fields);
        Assert.Equal(sibling, License.PathInUse(local));
        File.WriteAllText(local, Fields);
        Assert.Equal(local, License.PathInUse(local));
        // The local file has no sig line, so loading it gives BadFormat.
        Assert.Equal(LicenseStatus.BadFormat, License.LoadDefault(local, "M1").Status);
    }
}
