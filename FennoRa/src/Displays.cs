using System.Runtime.InteropServices;

namespace FennoRa;

/// <summary>The monitors connected to this PC, through Win32, and placing a window on one of them.</summary>
internal static class Displays
{
    /// <summary>One connected monitor.</summary>
    internal sealed class Info
    {
        /// <summary>The Windows device name, like <c>\\.\DISPLAY2</c>; settings store this.</summary>
        public string Device { get; init; } = "";
        /// <summary>What the operator sees in a list: the number, size and whether it is the main display.</summary>
        public string Label { get; init; } = "";
        /// <summary>Width in pixels of the display's current mode.</summary>
        public int Width { get; init; }
        /// <summary>Height in pixels of the display's current mode.</summary>
        public int Height { get; init; }
        /// <summary>Taller than wide.</summary>
        public bool Portrait => Height > Width;
        /// <summary>The monitor's rectangle on the desktop, as SetWindowPos takes it.</summary>
        internal Rect Bounds { get; init; }
        public override string ToString() => Label;
    }

    /// <summary>Every connected monitor, the primary first.</summary>
    public static List<Info> All()
    {
        var found = new List<Info>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var mi = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (!GetMonitorInfo(monitor, ref mi)) return true;
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            bool known = EnumDisplaySettings(mi.Device, EnumCurrentSettings, ref mode);
            int w = known ? mode.PelsWidth : mi.Monitor.Right - mi.Monitor.Left;
            int h = known ? mode.PelsHeight : mi.Monitor.Bottom - mi.Monitor.Top;
            bool primary = (mi.Flags & MonitorInfoFPrimary) != 0;
            var info = new Info
            {
                Device = mi.Device,
                Label = $"{mi.Device.TrimStart('\\', '.')} {w}×{h}{(primary ? " (main)" : "")}",
                Width = w, Height = h, Bounds = mi.Monitor,
            };
            if (primary) found.Insert(0, info); else found.Add(info);
            return true;
        }, 0);
        return found;
    }

    /// <summary>The monitor with this device name (any case), or null when it is not connected. An empty
    /// name is the primary display: that is where a booth with no display chosen opens, so a slideshow
    /// never lands on the booth's own screen.</summary>
    public static Info? Find(string device) =>
        device == "" ? All().FirstOrDefault()
                     : All().FirstOrDefault(d => d.Device.Equals(device, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops the window's caption and sizing frame.</summary>
    public static void MakeBorderless(nint hwnd)
    {
        int style = GetWindowLong(hwnd, GwlStyle);
        SetWindowLong(hwnd, GwlStyle, style & ~(WsCaption | WsThickFrame));
        SetWindowPos(hwnd, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>Moves the window over the whole of the monitor.</summary>
    public static void MoveTo(nint hwnd, Info d) =>
        SetWindowPos(hwnd, 0, d.Bounds.Left, d.Bounds.Top, d.Bounds.Right - d.Bounds.Left, d.Bounds.Bottom - d.Bounds.Top,
            SwpNoZOrder | SwpNoActivate | SwpFrameChanged);

    private const int GwlStyle = -16;
    private const int WsCaption = 0x00C00000, WsThickFrame = 0x00040000;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoZOrder = 0x4, SwpNoActivate = 0x10, SwpFrameChanged = 0x20;
    private const int EnumCurrentSettings = -1;
    private const uint MonitorInfoFPrimary = 1;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor, Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}
