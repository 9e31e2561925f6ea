using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using Path = System.IO.Path;

namespace FennoRa;

/// <summary>The operator's window, on the monitor the guest doesn't see: the groups down the side, each group's
/// pages as pills, the settings commands and Start Booth.</summary>
internal sealed partial class OperatorWindow : Window
{
    /// <summary>A group in the side navigation: its name, the line under its title and its pages.</summary>
    sealed record Group(string Name, string Description, PageDef[] Pages);

    /// <summary>A page of a group. Build runs on the first visit; ShowPage caches the result as "Group/index".</summary>
    sealed record PageDef(string Name, Func<UIElement> Build);

    Settings settings;
    string settingsPath;
    License license = null!;
    readonly string machineId = Platform.MachineId();
    Group[] groups = [];
    ListBox nav = null!;
    readonly List<int> navIndexMap = [];
    ListBox pills = null!;
    ContentControl host = null!;
    readonly Dictionary<string, UIElement> cache = [];
    readonly List<Action> refreshers = [];
    TextBlock title = null!, subtitle = null!, toast = null!, badgeText = null!, fileLabel = null!;
    Ellipse badgeDot = null!;
    KioskWindow? kiosk;
    bool? cameraFound;
    ScreenLayout? screens;
    Action<string>? testImportLicence;

    /// <summary>Opens on the settings Main loaded from <paramref name="settingsPath"/>; Save writes them back there.</summary>
    public OperatorWindow(Settings settings, string settingsPath)
    {
        this.settings = settings;
        // Kept as a full path: Save compares it with the full path of settings.json.
        this.settingsPath = Path.GetFullPath(settingsPath);
        Title = "FennoRa Operator";
        Icon = Platform.AppIcon();
        Background = Ui.Res("Bg");
        Foreground = Ui.Res("Text");
        Width = 1360; Height = 860;
        BuildShell();
        // The pages' refreshers run once a second; each one skips its work while its page is not showing.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { foreach (var refresh in refreshers.ToList()) { refresh(); } };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>The settings the window holds now; Load and Reset replace the object.</summary>
    public Settings CurrentSettings => settings;

    /// <summary>The groups and their pages, built over the current settings. A page is one line in its group:
    /// new("Name", Builder), under the group and page names that Navigate calls and the hints use.</summary>
    Group[] Groups() =>
    [
        new("Home", "The booth at a glance, the setup checklist and this event's statistics.",
        [
            new("Home", HomePage),
            new("Setup", SetupPage),
            new("Stats", StatsPage),
        ]),
        new("Options", "How the booth behaves: display, printing, camera, green screen, decorate, guest form and more.",
        [
            new("General", GeneralPage),
            new("Print Settings", PrintSettingsPage),
            new("Camera", CameraPage),
            new("Green screen", GreenScreenPage),
            new("Decorate", DrawingPage),
            new("Guest form", GuestFormPage),
            new("Disclaimer", DisclaimerPage),
            new("Slideshow", SlideshowPage),
            new("Add Files", AddFilesPage),
        ]),
        new("Sharing", "How guests get their photos: email, WhatsApp, text messages, the gallery and the outbox.",
        [
            new("Email", EmailPage),
            new("WhatsApp", WhatsAppPage),
            new("Text messages", SmsPage),
            new("Gallery", GalleryPage),
            new("FTP", FtpPage),
            new("GIFs & boomerangs", MotionPage),
            new("Outbox", OutboxPage),
        ]),
        new("AI FX", "AI styles, approving AI photos, and the webhooks, local API and MCP.",
        [
            new("Styles", AiStylesPage),
            new("Approve", AiApprovePage),
            new("Webhooks", IntegrationsPage),
        ]),
        new("Screen Layout", "The button animations, and where each button, header and clip sits on the guest screens.",
        [
            new("Button Animations", () => new ButtonAnimations(settings, ResetLayoutPages)),
            .. ScreenLayout.Screens.Select((screen, i) => new PageDef(screen.Name, () => (screens ??= new ScreenLayout(settings)).Pages[i])),
        ]),
        new("Workflow", "The steps the booth runs: Workflow 1 up to the mode buttons, then the flow of each mode.",
        [
            new("Workflow 1", () => new WorkflowEditor(settings.Workflow)),
            new("Single Shot", () => new WorkflowEditor(settings.ModeWorkflows[0], Workflow.MakeSingleshot)),
            new("Multi Shot", () => new WorkflowEditor(settings.ModeWorkflows[1], Workflow.MakeMultishot)),
            new("Strip", () => new WorkflowEditor(settings.ModeWorkflows[2], Workflow.MakeStripshot)),
        ]),
        new("Print Layout", "Each mode's print: its size, photo slots, text and PNG layers.",
        [
            // In the order of settings.Templates and PrintProfiles.
            .. new[] { "Singleshot", "Multishot", "Strip", "AI-FX singleshot" }.Select((mode, i) => new PageDef(mode, () => new TemplateEditor(settings.Templates[i], mode))),
        ]),
        new("Advanced", "The licence, FennoRa credits and the program's log.",
        [
            new("Licence", LicencePage),
            new("Log", LogPage),
        ]),
    ];

    /// <summary>Builds the window around the current settings object. Load and Reset call it again, so no page,
    /// refresher or Screen Layout built on the old object stays.</summary>
    void BuildShell()
    {
        cache.Clear();
        refreshers.Clear();
        screens = null;
        // The licence is read again too: a loaded settings file can name another licence file.
        license = License.LoadDefault(settings.LicensePath, machineId);
        groups = Groups();

        nav = new ListBox { Background = Brushes.Transparent, Foreground = Ui.Res("Text"), BorderThickness = new(0), Margin = new(8, 0, 8, 0) };
        navIndexMap.Clear();
        for (int g = 0; g < groups.Length; g++)
        {
            nav.Items.Add(new ListBoxItem { Content = groups[g].Name, FontSize = 15, Padding = new(14, 9, 14, 9) });
            navIndexMap.Add(g);
        }
        pills = new ListBox { Style = Ui.StyleRes("Pills"), Margin = new(0, 14, 0, 0) };
        nav.SelectionChanged += (_, _) => ShowGroup();
        pills.SelectionChanged += (_, _) => ShowPage();

        title = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold };
        subtitle = new TextBlock { Foreground = Ui.Res("TextMuted"), Margin = new(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        host = new ContentControl { Margin = new(0, 18, 0, 0), Focusable = false };
        fileLabel = new TextBlock { Foreground = Ui.Res("TextMuted"), FontSize = 12, Margin = new(0, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        UpdateFileLabel();
        toast = new TextBlock
        {
            Opacity = 0, IsHitTestVisible = false, FontSize = 14, Padding = new(18, 10, 18, 10), Margin = new(0, 0, 0, 32), Background = Ui.Res("Card"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom
        };

        var commands = Ui.Row(Ui.Btn("Save", Save, "Accent", "\uE74E"), Ui.Btn("Save as…", SaveAs, "Ghost"), Ui.Btn("Load…", Load, "Ghost", "\uE8E5"),
                              Ui.Btn("Reset", Reset, "Ghost"), Ui.Btn("Start Booth", StartBooth, "Accent", "\uE768"));
        commands.VerticalAlignment = VerticalAlignment.Top;
        var header = new DockPanel();
        DockPanel.SetDock(commands, Dock.Right);
        header.Children.Add(commands);
        header.Children.Add(new StackPanel { Children = { title, subtitle } });
        var page = new DockPanel { Margin = new(28, 22, 28, 14) };
        DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(pills, Dock.Top); DockPanel.SetDock(fileLabel, Dock.Bottom);
        page.Children.Add(header); page.Children.Add(pills); page.Children.Add(fileLabel); page.Children.Add(host);

        var brand = new TextBlock { Text = "FennoRa", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new(24, 22, 0, 18) };
        var badge = LicenceBadge();
        var side = new DockPanel { Width = 240 };
        DockPanel.SetDock(brand, Dock.Top); DockPanel.SetDock(badge, Dock.Bottom);
        side.Children.Add(brand); side.Children.Add(badge); side.Children.Add(nav);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(page, 1); Grid.SetColumnSpan(toast, 2);
        root.Children.Add(new Border { BorderBrush = Ui.Res("Line"), BorderThickness = new(0, 0, 1, 0), Child = side });
        root.Children.Add(page);
        root.Children.Add(toast);
        Content = root;
        // The Setup page opens first unless its switch says not to.
        Navigate("Home", settings.SetupHidden ? "Home" : "Setup");
    }

    /// <summary>Forget the cached Screen Layout pages so the next visit rebuilds them around the current settings object.</summary>
    void ResetLayoutPages()
    {
        // The matching keys are copied to a list first, so the cache is not changed while it is
        // being enumerated.
        cache.Keys.Where(k => k.StartsWith("Screen Layout/", StringComparison.Ordinal)).ToList().ForEach(k => cache.Remove(k));
        screens = null;
    }
}

/// <summary>Small helpers the operator pages use inside expressions.</summary>
internal static class OperatorExtensions
{
    /// <summary>Runs <paramref name="set"/> on the element and returns the element.</summary>
    public static T With<T>(this T element, Action<T> set)
    {
        set(element);
        return element;
    }
}
