using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FennoRa;

/// <summary>Background layout design canvases.</summary>
public static class ScreenLayouts
{
    public const double Width = 1536, Height = 864;

    /// <summary>The design canvas for a printable area: the long edge fixed at 1536, the
    /// short one in proportion and rounded, so a landscape panel and a portrait one each
    /// design their wide and narrow layouts separately.</summary>
    public static (double W, double H) DesignSize(int pxW, int pxH)
    {
        // The max(1, …) guard keeps a zero pixel size from dividing by zero. Example: 1800×1200
        // gives (1536, round(1536 × 1200 / 1800)) = (1536, 1024). 1200×1800 gives (1024, 1536).
        return pxW >= pxH
            ? (Width, System.Math.Round(Width * pxH / System.Math.Max(1, pxW)))
            : (System.Math.Round(Width * pxW / System.Math.Max(1, pxH)), Width);
    }

    private static Dictionary<string, ScreenRegion> LandscapeSet() => new()
    {
        ["animation/Animation"] = new ScreenRegion(0, 0, Width, 664),
        ["animation/Branding Logo"] = new ScreenRegion(0, 664, Width, 200),
        ["selection/Selection Flash"] = new ScreenRegion(0, 0, Width, 123),
        ["selection/Live Preview"] = new ScreenRegion(390, 309, 757, 505),
        ["selection/Single Shot"] = new ScreenRegion(50, 173, 412, 86),
        ["selection/Multi Shot"] = new ScreenRegion(562, 173, 412, 86),
        ["selection/Strip Prints"] = new ScreenRegion(1074, 173, 412, 86),
        ["selection/AI FX"] = new ScreenRegion(1180, 700, 330, 110),
        ["selection/GIF"] = new ScreenRegion(26, 580, 330, 110),
        ["selection/Boomerang"] = new ScreenRegion(26, 700, 330, 110),
        ["review/Header"] = new ScreenRegion(0, 2, Width, 92),
        ["review/Retake Button"] = new ScreenRegion(0, 0, 200, 56),
        ["review/Continue Button"] = new ScreenRegion(584, 743, 369, 86),
        ["result/Header"] = new ScreenRegion(0, 8, Width, 100),
        ["result/Photo"] = new ScreenRegion(384, 112, 768, 475),
        ["result/Print Button"] = new ScreenRegion(189, 639, 261, 121),
        ["result/Email Button"] = new ScreenRegion(488, 639, 261, 121),
        ["result/WhatsApp Button"] = new ScreenRegion(787, 639, 261, 121),
        ["result/Done Button"] = new ScreenRegion(1086, 639, 261, 121),
        ["result/QR Code"] = new ScreenRegion(1200, 140, 290, 290),
        ["result/Text Button"] = new ScreenRegion(1200, 480, 290, 110),
        ["print/Preview - Colour"] = new ScreenRegion(118, 173, 236, 315),
        ["print/Preview - Filter 1"] = new ScreenRegion(472, 173, 236, 315),
        ["print/Preview - Filter 2"] = new ScreenRegion(826, 173, 236, 315),
        ["print/Preview - Filter 3"] = new ScreenRegion(1180, 173, 236, 315),
        ["print/Flash - Header"] = new ScreenRegion(0, 0, Width, 123),
        ["print/Flash - Cancel"] = new ScreenRegion(0, 614, Width, 123),
    };

    private static Dictionary<string, ScreenRegion> PortraitSet() => new()
    {
        ["animation/Animation"] = new ScreenRegion(0, 0, Height, 1236),
        ["animation/Branding Logo"] = new ScreenRegion(0, 1236, Height, 300),
        ["selection/Selection Flash"] = new ScreenRegion(0, 60, Height, 150),
        ["selection/Live Preview"] = new ScreenRegion(102, 230, 660, 800),
        ["selection/Single Shot"] = new ScreenRegion(32, 1060, 256, 210),
        ["selection/Multi Shot"] = new ScreenRegion(304, 1060, 256, 210),
        ["selection/Strip Prints"] = new ScreenRegion(576, 1060, 256, 210),
        ["selection/GIF"] = new ScreenRegion(32, 1290, 256, 120),
        ["selection/Boomerang"] = new ScreenRegion(304, 1290, 256, 120),
        ["selection/AI FX"] = new ScreenRegion(576, 1290, 256, 120),
        ["review/Header"] = new ScreenRegion(0, 20, Height, 130),
        ["review/Retake Button"] = new ScreenRegion(0, 0, 220, 70),
        ["review/Continue Button"] = new ScreenRegion(232, 1330, 400, 110),
        ["result/Header"] = new ScreenRegion(0, 14, Height, 124),
        ["result/Photo"] = new ScreenRegion(52, 150, 760, 560),
        ["result/Print Button"] = new ScreenRegion(132, 790, 600, 130),
        ["result/Email Button"] = new ScreenRegion(132, 940, 600, 130),
        ["result/WhatsApp Button"] = new ScreenRegion(132, 1090, 600, 130),
        ["result/Done Button"] = new ScreenRegion(132, 1240, 600, 130),
        ["result/QR Code"] = new ScreenRegion(674, 16, 170, 170),
        ["result/Text Button"] = new ScreenRegion(132, 1390, 600, 110),
        ["print/Preview - Colour"] = new ScreenRegion(60, 300, 350, 470),
        ["print/Preview - Filter 1"] = new ScreenRegion(454, 300, 350, 470),
        ["print/Preview - Filter 2"] = new ScreenRegion(60, 820, 350, 470),
        ["print/Preview - Filter 3"] = new ScreenRegion(454, 820, 350, 470),
        ["print/Flash - Header"] = new ScreenRegion(0, 60, Height, 150),
        ["print/Flash - Cancel"] = new ScreenRegion(0, 1340, Height, 130),
    };

    // The former default backgrounds, kept to recognise an untouched install when the
    // defaults are upgraded: at 1536x864 and at 864x1536.
    private static readonly (string Key, ScreenRegion OldLandscape, ScreenRegion OldPortrait)[] OldDefaults =
    {
        ("review/Header", new ScreenRegion(0, 8, Width, 80), new ScreenRegion(0, 30, Height, 90)),
        ("result/Header", new ScreenRegion(0, 16, Width, 80), new ScreenRegion(0, 40, Height, 90)),
    };

    /// <summary>The default background set: the landscape one at 1536×864 and the narrow
    /// one at 864×1536, a screen picking the one its shape calls for, scaled to the given
    /// design size.</summary>
    public static Dictionary<string, ScreenRegion> Defaults(double w = Width, double h = Height)
    {
        bool portrait = h > w;
        var d = portrait ? PortraitSet() : LandscapeSet();
        // The portrait set is drawn at 864 wide × 1536 tall, so its reference width is Height and
        // its reference height is Width.
        double refW = portrait ? Height : Width, refH = portrait ? Width : Height;
        foreach (var r in d.Values)
        {
            // Defaults scales regions built fresh on each call, so callers may change what they
            // get without touching the stored sets. Example: landscape at 1536×1024 scales the Y
            // of Branding Logo from 664 to 664 × 1024 / 864 ≈ 787.
            r.X = r.X * w / refW; r.Y = r.Y * h / refH; r.W = r.W * w / refW; r.H = r.H * h / refH;
        }
        return d;
    }

    /// <summary>The default for one background at the given design size.</summary>
    public static ScreenRegion Default(string key, double w = Width, double h = Height)
        => Defaults(w, h).TryGetValue(key, out var r) ? r : new(0, 0, w, h);

    /// <summary>Fits a layout saved at one design size to another. When the shape changes
    /// between landscape and portrait, each background takes the new size's default;
    /// otherwise it scales in proportion. Backgrounds the layout lacks get the default.</summary>
    public static void Fit(Dictionary<string, ScreenRegion> layout,
        double oldW, double oldH, double newW, double newH)
    {
        // Landscape counts a square as landscape (>=), while Defaults and UpgradeDefaults treat
        // only h > w as portrait. A square size therefore sits on the landscape side in both
        // tests.
        bool shapeChange = (oldW >= oldH) != (newW >= newH);
        var targets = Defaults(newW, newH);
        foreach (var key in layout.Keys.Union(targets.Keys).ToList())
        {
            // A background the layout lacks takes the new size's default as is. It is not scaled,
            // because Defaults already produced it at newW × newH.
            if (!layout.TryGetValue(key, out var r)) { layout[key] = targets[key]; continue; }
            // On a shape change, a key with no default at the new size falls through to the
            // proportional scale below. Custom keys are therefore stretched rather than reset.
            if (shapeChange && targets.TryGetValue(key, out var target))
            {
                r.X = target.X; r.Y = target.Y; r.W = target.W; r.H = target.H;
            }
            else
            {
                // Each axis scales on its own, so aspect is not kept. For example, X=390 going
                // from width 1536 to 1200 becomes 390 × 1200 / 1536 ≈ 304.7.
                r.X = r.X * newW / oldW; r.Y = r.Y * newH / oldH; r.W = r.W * newW / oldW; r.H = r.H * newH / oldH;
            }
        }
    }

    /// <summary>Moves backgrounds still at a former default to the current default for
    /// the size, and returns how many were moved.</summary>
    public static int UpgradeDefaults(Dictionary<string, ScreenRegion> layout, double w, double h)
    {
        // A tolerance of 0.6 lets a value that was scaled and then rounded, or that came through
        // JSON, still match the former default at the current design size.
        static bool Near(double a, double b) => System.Math.Abs(a - b) < 0.6;
        bool portrait = h > w;
        double rw = portrait ? Height : Width, rh = portrait ? Width : Height;
        int count = 0;
        foreach (var (key, oldLandscape, oldPortrait) in OldDefaults)
        {
            if (!layout.TryGetValue(key, out var r)) continue;
            var old = portrait ? oldPortrait : oldLandscape;
            // A region is moved only if all four edges still match the former default scaled to w
            // × h. Any edit by the user leaves it alone.
            if (Near(r.X, old.X * w / rw) && Near(r.Y, old.Y * h / rh)
                && Near(r.W, old.W * w / rw) && Near(r.H, old.H * h / rh))
            {
                var now = Default(key, w, h);
                r.X = now.X; r.Y = now.Y; r.W = now.W; r.H = now.H;
                count++;
            }
        }
        return count;
    }
}

/// <summary>A printer and how its copies are handled.</summary>
public class PrintProfile
{
    public string Printer { get; set; } = "";
    public bool Rotate90 { get; set; }
    public bool Reverse { get; set; }
}

/// <summary>A keyboard shortcut: the action's name and the keys that perform it.</summary>
public class Shortcut
{
    public string Name { get; set; } = "";
    public string Keys { get; set; } = "";

    public static List<Shortcut> Defaults() => new()
    {
        new() { Name = "Trigger Singleshot", Keys = "1" },
        new() { Name = "Trigger Multishot", Keys = "2" },
        new() { Name = "Trigger Stripshot", Keys = "3" },
        new() { Name = "Open Admin Panel", Keys = "Ctrl+O" },
        new() { Name = "Perform Default Action", Keys = "Enter" },
        new() { Name = "Toggle Booth Lock", Keys = "Ctrl+X" },
        new() { Name = "Open Event Images", Keys = "Ctrl+I" },
        new() { Name = "Reprint Last Photo", Keys = "Ctrl+P" },
        new() { Name = "Restart Session", Keys = "" },
        new() { Name = "Quit Software", Keys = "Ctrl+Q" },
    };
}

/// <summary>One field of the guest details form, of one of these kinds.</summary>
public class FormField
{
    /// <summary>
    /// Kind is stored as one of these strings, which must match Kinds exactly.
    /// </summary>
    public const string Text = "Text", Email = "Email", Phone = "Phone", Tick = "Tick box";
    public static readonly string[] Kinds = { Text, Email, Phone, Tick };
    public string Label { get; set; } = "";
    public string Kind { get; set; } = Text;
    public bool Required { get; set; }
}

public class Settings
{
    /// <summary>
    /// Index of the AI template among the four Templates slots.
    /// </summary>
    public const int AiTemplate = 3;
    public const int MaxFormFields = 6;

    public bool UseDslr { get; set; }
    public int PhotoKeepDays { get; set; }
    public bool SetupHidden { get; set; }
    // Guest details on a form.
    public bool FormEnabled { get; set; }
    public string FormTitle { get; set; } = "Tell us about you";
    public string FormNote { get; set; } = "We only use your details as described in our privacy notice.";
    public List<FormField> FormFields { get; set; } = new()
    {
        new() { Label = "Name", Kind = FormField.Text }, new() { Label = "Email", Kind = FormField.Email },
        new() { Label = "Yes, send me news and offers by email", Kind = FormField.Tick },
    };
    // Green screen: which screen colour to cut out, and how wide.
    public bool GreenScreen { get; set; }
    public string GreenScreenColour { get; set; } = "Green";
    public int GreenScreenTolerance { get; set; } = 50;
    public int GreenScreenSoftness { get; set; } = 20;
    // AI moderation.
    public bool AiModeration { get; set; }
    // Sharing: off by default.
    public bool SharingEnabled { get; set; }
    // Email by SMTP.
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpFrom { get; set; } = "";
    public string SmtpUser { get; set; } = "";
    [JsonIgnore] public string SmtpPassword { get; set; } = "";
    public string SmtpPasswordEnc
    {
        // JsonIgnore keeps the plain password out of the file; only this protected copy is
        // written. On load the setter decrypts it straight back into SmtpPassword. The same
        // pairing holds for every other *Enc property below.
        get => Protect(SmtpPassword);
        set => SmtpPassword = Unprotect(value);
    }
    public bool SmtpSsl { get; set; } = true;
    // The relay's sign-in: a password, or Microsoft 365's app sign-in.
    public string SmtpAuth { get; set; } = "Password";
    public string SmtpOAuthClientId { get; set; } = "";
    public string SmtpOAuthTenant { get; set; } = "common";
    [JsonIgnore]
    public bool EmailReady => SmtpFrom.Trim() != ""
        && (SmtpAuth == "Microsoft" ? SmtpOAuthClientId.Trim() != "" : SmtpHost.Trim() != "");
    public string EmailSubject { get; set; } = "Your photo from the booth";
    public string EmailBody { get; set; } = "Thank you for using our photobooth! Your photo is attached.";
    // Text by WhatsApp.
    public string WhatsAppPhoneNumberId { get; set; } = "";
    [JsonIgnore] public string WhatsAppToken { get; set; } = "";
    public string WhatsAppTokenEnc
    {
        get => Protect(WhatsAppToken);
        set => WhatsAppToken = Unprotect(value);
    }
    public string WhatsAppTemplate { get; set; } = "";
    public string WhatsAppVideoTemplate { get; set; } = "";
    public string WhatsAppLanguage { get; set; } = "en_GB";
    public string WhatsAppCountryCode { get; set; } = "44";
    // AI image generation.
    [JsonIgnore] public string AiApiKey { get; set; } = "";
    public string AiApiKeyEnc
    {
        get => Protect(AiApiKey);
        set => AiApiKey = Unprotect(value);
    }
    public bool AiAutoPrint { get; set; } = true;
    public string AiModel { get; set; } = "gemini-nano-banana-2.1";
    // Bill AI to the booth key's credits instead of an own API key.
    public bool AiUseCredits { get; set; }
    public string AiImageSize { get; set; } = "2K";
    public int AiKeepDays { get; set; } = 7;
    public List<AiStyle> AiStyles { get; set; } = AiStyle.Defaults();
    // The portal, reached with the booth key.
    public string PortalUrl { get; set; } = "https://portal.fennora.example";
    [JsonIgnore] public string BoothKey { get; set; } = "";
    public string BoothKeyEnc
    {
        get => Protect(BoothKey);
        set => BoothKey = Unprotect(value);
    }
    [JsonIgnore]
    public bool AiReady => AiUseCredits ? BoothKey.Trim() != "" : AiApiKey.Trim() != "";
    // The notification webhook.
    public string WebhookUrl { get; set; } = "";
    [JsonIgnore] public string WebhookSecret { get; set; } = "";
    public string WebhookSecretEnc
    {
        get => Protect(WebhookSecret);
        set => WebhookSecret = Unprotect(value);
    }
    public bool WebhookFormAnswers { get; set; }
    // The local API.
    public bool ApiEnabled { get; set; }
    public bool ApiLan { get; set; }
    public int ApiPort { get; set; } = 8790;
    [JsonIgnore] public string ApiToken { get; set; } = "";
    public string ApiTokenEnc
    {
        get => Protect(ApiToken);
        set => ApiToken = Unprotect(value);
    }
    // Upload by FTP.
    public bool FtpEnabled { get; set; }
    public string FtpServer { get; set; } = "";
    public string FtpPath { get; set; } = "";
    public string FtpUser { get; set; } = "";
    [JsonIgnore] public string FtpPassword { get; set; } = "";
    public string FtpPasswordEnc
    {
        get => Protect(FtpPassword);
        set => FtpPassword = Unprotect(value);
    }
    public bool FtpSsl { get; set; }
    // The share gallery.
    public int GalleryKeepDays { get; set; } = 30;
    public bool GalleryEnabled { get; set; }
    public bool GalleryEventPage { get; set; }
    public string GalleryStatsUrl { get; set; } = "";
    [JsonIgnore]
    public bool GalleryReady => GalleryEnabled && SharingBaseUrl.Trim() != "" && FtpServer.Trim() != "";
    // Text messages.
    public string SmsProvider { get; set; } = "";
    public string SmsAccount { get; set; } = "";
    [JsonIgnore] public string SmsKey { get; set; } = "";
    public string SmsKeyEnc
    {
        get => Protect(SmsKey);
        set => SmsKey = Unprotect(value);
    }
    public string SmsSender { get; set; } = "";
    public string SmsExtra { get; set; } = "";
    public string SmsMessage { get; set; } = "Thanks for visiting the {event} photo booth! Your photos: {link}";
    /// <summary>
    /// "credits" needs only the booth key, and "http" needs only SmsExtra. Any other non-empty
    /// provider needs both an account and a key.
    /// </summary>
    [JsonIgnore] public bool SmsReady => SmsProvider switch
    {
        "" => false,
        "credits" => BoothKey.Trim() != "",
        "http" => SmsExtra.Trim() != "",
        _ => SmsAccount.Trim() != "" && SmsKey.Trim() != ""
    };
    public bool ExtraCopy { get; set; }
    // The consent notice shown before a photo is sent electronically.
    public bool DisclaimerEnabled { get; set; } = true;
    public string DisclaimerText { get; set; } = "To send your photo electronically, your photo and contact details will be sent to a secure server and may be saved privately on this machine.\n\nYou can withdraw consent at any time.\n\nPlease only continue if you agree.";

    /// <summary>Secrets at rest are protected with DPAPI, per machine.</summary>
    private static string Protect(string s) => s == ""
        ? ""
        : System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(s), null,
            System.Security.Cryptography.DataProtectionScope.LocalMachine));

    private static string Unprotect(string s)
    {
        // An empty stored value maps back to an empty secret, matching Protect, which writes ""
        // for an empty secret rather than encrypting it.
        if (s == "") return "";
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                System.Convert.FromBase64String(s), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Protected on another machine (e.g. a settings.json carried between
            // booths): treat the key as blank rather than crash on load.
            return "";
        }
        catch (System.FormatException)
        {
            // Not valid base64 — a hand-edited settings.json. Same: blank rather than
            // crashing the load.
            return "";
        }
    }

    [JsonIgnore]
    public int IdleResetSeconds
    {
        get => IdleResetMs / 1000;
        // IdleResetMs is the stored value. Reading whole seconds truncates, so 45500 ms reads as
        // 45 s.
        set => IdleResetMs = value * 1000;
    }
    public string EventName { get; set; } = "FennoRa";
    public string OutputDir { get; set; } = "./captures";
    public string LicensePath { get; set; } = "fennora.license";
    public string PrinterName { get; set; } = "";
    public bool MirrorLiveView { get; set; } = true;
    // The print step's options.
    public bool PrintingEnabled { get; set; } = true;
    /// <summary>
    /// Four slots, one per template. Upgrade tops up older files with three slots to this count.
    /// </summary>
    public PrintProfile[] PrintProfiles { get; set; } = { new(), new(), new(), new() };
    public PrintTemplate[] Templates { get; set; } =
        { PrintTemplate.Default(0), PrintTemplate.Default(1), PrintTemplate.Default(2), PrintTemplate.Default(0) };
    public List<Shortcut> Shortcuts { get; set; } = Shortcut.Defaults();
    // The workflow the booth runs: steps in order, with their actions.
    public Workflow Workflow { get; set; } = Workflow.MakeSelectionFlow();
    /// <summary>The flows of the three start actions: Singleshot, Multishot, Stripshot.</summary>
    public Workflow[] ModeWorkflows { get; set; } =
        { Workflow.MakeSingleshot(), Workflow.MakeMultishot(), Workflow.MakeStripshot() };
    /// <summary>Where each background sits on the design canvas, in the coordinates of
    /// LayoutWidth × LayoutHeight.</summary>
    public Dictionary<string, ScreenRegion> ScreenLayout { get; set; } = ScreenLayouts.Defaults();
    /// <summary>The design size the screen layout is drawn at: 1536 on the long edge,
    /// landscape or portrait.</summary>
    public double LayoutWidth { get; set; } = ScreenLayouts.Width;
    public double LayoutHeight { get; set; } = ScreenLayouts.Height;
    [JsonIgnore]
    public bool PortraitLayout => LayoutHeight > LayoutWidth;

    /// <summary>Looks a background up in the layout, or its default at the design size.</summary>
    public ScreenRegion Region(string key) => ScreenLayout
        .TryGetValue(key, out var r) ? r : ScreenLayouts.Default(key, LayoutWidth, LayoutHeight);

    /// <summary>Fits the layout to the design size of a printable area in pixels.</summary>
    public bool FitLayout(int pxW, int pxH)
    {
        var (w, h) = ScreenLayouts.DesignSize(pxW, pxH);
        // Returns false and changes nothing when the design size is unchanged. Callers can use the
        // result to decide whether the layout needs saving.
        if (w == LayoutWidth && h == LayoutHeight) return false;
        // Fit must run before LayoutWidth/LayoutHeight are updated, since it needs the old size to
        // scale from.
        ScreenLayouts.Fit(ScreenLayout, LayoutWidth, LayoutHeight, w, h);
        LayoutWidth = w; LayoutHeight = h;
        return true;
    }

    public int CountdownSeconds { get; set; } = 3;
    public string CountdownTheme { get; set; } = "Birthday";
    public int PrintCopies { get; set; } = 1;
    public int PrintsPerSession { get; set; } = 1;
    public int GuestCopiesUpTo { get; set; } = 4;
    public bool PrintStyleChoice { get; set; } = true;
    public int ReviewSeconds { get; set; } = 5;
    public int SendsPerChannel { get; set; } = 3;
    public int PhoneSendsPerHour { get; set; } = 60;
    // Sharing web app: where the QR code points, and where taken photos are uploaded.
    public string SharingBaseUrl { get; set; } = "";
    public string UploadUrl { get; set; } = "";
    /// <summary>Warn when fewer credits than this are left.</summary>
    public int CreditWarnBelow { get; set; } = 20;
    public int ThanksSeconds { get; set; } = 4;
    /// <summary>Idle time before the session resets.</summary>
    public int IdleResetMs { get; set; } = 45000;
    public string[] TriggerActions { get; set; } = { "Reprint Last", "Open Admin", "Lock Booth", "Restart Session" };
    public bool DrawingEnabled { get; set; } = true;
    public int BrushSize { get; set; } = 14;
    /// <summary>One '1' or '0' per brush colour: whether it is offered.</summary>
    public string BrushPalette { get; set; } = "11111111";
    /// <summary>
    /// An index past the end of the string counts as offered. A shorter BrushPalette from an older
    /// file therefore still enables the newer colours.
    /// </summary>
    public bool PaletteOn(int i) => i >= BrushPalette.Length || BrushPalette[i] == '1';
    public string DrawEmoji { get; set; } = "❤🎉😀👍🔥";
    public bool StickersEnabled { get; set; } = true;

    // GIF frames.
    public int GifFrames { get; set; } = 4;
    public int GifIntervalMs { get; set; } = 700;
    public int GifPlayMs { get; set; } = 500;
    // Boomerang frames.
    public int BoomerangFrames { get; set; } = 16;
    public int BoomerangIntervalMs { get; set; } = 90;
    public int BoomerangPlayMs { get; set; } = 80;
    public int MotionVideoLoops { get; set; } = 3;
    public string BoothDisplay { get; set; } = "";
    public string KeyboardTheme { get; set; } = "";
    public bool SlideshowEnabled { get; set; }
    public string SlideshowDisplay { get; set; } = "";
    /// <summary>The slideshow's pacing, transitions and framing.</summary>
    public int SlideshowSeconds { get; set; } = 6;
    public string SlideshowTransition { get; set; } = "Fade";
    public int SlideshowTransitionMs { get; set; } = 800;
    public string SlideshowFit { get; set; } = "Blur";
    public int SlideshowHours { get; set; } = 12;
    public bool SlideshowShowCaption { get; set; } = true;
    public string SlideshowCaption { get; set; } = "";
    public bool SlideshowShowQr { get; set; } = true;
    public bool SlideshowShuffle { get; set; }
    public bool SlideshowApproveFirst { get; set; }

    /// <summary>Brings a settings file from an older build up to date: the old portal
    /// address, licence file and event name, and the template and print-profile lists
    /// grown to four, the fourth a copy of the first, and the AI styles merged with the catalogue.</summary>
    public Settings Upgrade()
    {
        AiCatalog.Merge(AiStyles);
        // The trailing slash is trimmed before comparing, so the old address matches whether or
        // not it was saved with a slash.
        if (PortalUrl.TrimEnd('/') == "https://portal.former-vendor.example")
            PortalUrl = "https://portal.fennora.example";
        if (LicensePath == "dalravia.license")
            LicensePath = "fennora.license";
        if (EventName == "DalraVia")
            EventName = "FennoRa";

        while (Templates.Length < 3) Templates = Templates.Append(PrintTemplate.Default(Templates.Length)).ToArray();
        // The fourth template is a deep copy of the first rather than a shared reference. Editing
        // one later does not change the other once they are reloaded.
        if (Templates.Length == 3) Templates = Templates.Append(DeepCopy(Templates[0])).ToArray();
        while (PrintProfiles.Length < 3) PrintProfiles = PrintProfiles.Append(new PrintProfile()).ToArray();
        if (PrintProfiles.Length == 3) PrintProfiles = PrintProfiles.Append(DeepCopy(PrintProfiles[0])).ToArray();
        return this;
    }

    // RGBA: white, black, red, orange, yellow, green, blue, purple.
    public static readonly uint[] BrushColors =
        { 0xFFFFFFFF, 0x000000FF, 0xE53935FF, 0xFB8C00FF, 0xFDD835FF, 0x43A047FF, 0x1E88E5FF, 0x8E24AAFF };

    public static readonly string[] TriggerActionNames =
        { "None", "Reprint Last", "Open Admin", "Lock Booth", "Restart Session" };

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public static Settings Load(string path)
    {
        // A settings.json broken by a hand edit falls back to defaults rather than taking
        // the booth down.
        try
        {
            // Runs the raw text through RewriteOldPaths before parsing, so old ProgramData paths
            // are already rewritten when the values are bound. Upgrade runs only on a loaded file;
            // a fresh Settings is already current. A file holding just "null" deserializes to null
            // and is replaced by defaults.
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<Settings>(RewriteOldPaths(File.ReadAllText(path)), Json) ?? new Settings()).Upgrade()
                : new Settings();
        }
        catch (JsonException)
        {
            // Only JsonException falls back to defaults here. An IO failure while reading, such as
            // a locked or unreadable file, still propagates to the caller.
            return new Settings();
        }
    }

    /// <summary>Points an old build's \ProgramData\DalraVia paths at
    /// \ProgramData\FennoRa.</summary>
    public static string RewriteOldPaths(string json) => Regex.Replace(json,
        @"(?i)(\\\\ProgramData\\\\)DalraVia(?=\\\\|"")", "$1FennoRa");

    /// <summary>
    /// A round trip through JSON copies only public serializable members, using the default options
    /// rather than Json. JsonIgnore members, such as the plain secrets, are not copied.
    /// </summary>
    internal static T DeepCopy<T>(T x) => JsonSerializer.Deserialize<T>(
        JsonSerializer.Serialize(x));
}
