using System.Reflection;
using System.Windows;

namespace FennoRa;

/// <summary>The program's start, and the log every part writes to.</summary>
internal static class Program
{
    private static readonly object LogLock = new();
    private static bool quiet;

    /// <summary>The settings file the program starts with, in its folder.</summary>
    public const string SettingsFile = "settings.json";

    /// <summary>True while the booth runs its own self-check (<c>--selftest</c>); set before any window is built.</summary>
    public static bool SelfTest { get; private set; }

    /// <summary>True when the operator window checks itself (<c>--operator-selftest</c>): it shoots every page, checks the helpers behind them and closes.</summary>
    public static bool OperatorSelfTest { get; private set; }

    /// <summary>The program's version, like "V1.2.3".</summary>
    public static string Version { get; } = "V" + (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Appends a time-stamped line to fennora.log, from any thread. Under --mcp stdout carries JSON-RPC, so nothing goes there.</summary>
    public static void Log(string line)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        lock (LogLock)
        {
            try { File.AppendAllText("fennora.log", text + Environment.NewLine); } catch (IOException) { }
            if (!quiet) Console.WriteLine(text);
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Asset, settings and licence paths are relative to the program's folder, wherever it is started from.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        quiet = args.Contains("--mcp");
        SelfTest = args.Contains("--selftest");
        OperatorSelfTest = args.Contains("--operator-selftest");
        // The migrations run before anything reads the data folders or the settings.
        if (Rebrand.MigrateData() is { Length: > 0 } moved) Log(moved);
        Media.MigrateFiles();
        var settings = Settings.Load(SettingsFile);
        Media.MigrateSettings(settings);
        // An agent's MCP client starts "FennoRa.exe --mcp" and talks JSON-RPC over stdin/stdout: no window.
        if (quiet) return Mcp.Serve(settings, Console.In, Console.Out);

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources = (ResourceDictionary)Application.LoadComponent(new Uri("/FennoRa;component/src/Theme.xaml", UriKind.Relative));
        // A first run gets the starter props for the decorate step; a props folder that exists is left as it is.
        StickerPack.EnsureStarter(Media.Dir("Props"), onlyIfNewFolder: true);
        // The services read the settings the operator window holds now: its Load and Reset put a new object there.
        OperatorWindow? operatorWindow = null;
        Func<Settings> live = () => operatorWindow?.CurrentSettings ?? settings;
        Outbox.Start(live);
        Webhooks.Start(live);
        LocalApi.Start(live, SelfTest ? "kiosk" : "operator");
        // --selftest: the booth alone, windowed, as the main window, so the app ends when its check closes it.
        if (SelfTest) return app.Run(new KioskWindow(settings, selftest: true));
        operatorWindow = new OperatorWindow(settings, SettingsFile);
        return app.Run(operatorWindow);
    }
}
