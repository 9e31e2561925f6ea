using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FennoRa;

/// <summary>What the windows ask of Windows itself: the rendering tier and the title bar colour.</summary>
internal static class Native
{
    /// <summary>True when WPF draws in software because there is no usable GPU (render tier 0).</summary>
    public static bool SoftwareRendering() => RenderCapability.Tier >> 16 == 0;

    /// <summary>Gives the window a dark title bar, to go with the dark theme. Call it once the window has a
    /// handle (SourceInitialized).</summary>
    public static void DarkTitleBar(Window w)
    {
        nint hwnd = new WindowInteropHelper(w).Handle;
        int on = 1;
        // Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; Windows 10 before 20H1 knows it as 19.
        if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
