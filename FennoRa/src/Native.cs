using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FennoRa;

/// <summary>What the windows ask of Windows itself: the rendering tier.</summary>
internal static class Native
{
    /// <summary>True when WPF draws in software because there is no usable GPU (render tier 0).</summary>
    public static bool SoftwareRendering() => RenderCapability.Tier >> 16 == 0;
}
