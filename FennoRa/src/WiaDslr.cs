/*
 * Drives a camera through the WIA COM automation object, found by ProgID at run time and called
 * through dynamic. Cameras yields device infos of type 2: ListDevices reads their names, and
 * Connect opens the first one into device. CaptureToFile needs a successful Connect first, and a
 * failed capture clears device until Connect runs again.
 */
namespace FennoRa;

/// <summary>
/// WIA-based DSLR capture for generic Windows cameras (Canon / Nikon / Sony etc.
/// all expose WIA). Binds WIA via COM late binding with no compile-time dependency.
/// </summary>
internal sealed class WiaDslr : IDslrCamera
{
    const string TakePicture = "{AF933CAC-ACAD-11D2-A093-00C04F72DC3C}";
    const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

    dynamic? device;
    public bool IsConnected => device != null;

    static System.Collections.Generic.IEnumerable<dynamic> Cameras()
    {
        // A null type means the ProgID is not registered, so the sequence is empty instead of
        // throwing.
        var t = Type.GetTypeFromProgID("WIA.DeviceManager");
        if (t == null) yield break;
        dynamic mgr = Activator.CreateInstance(t)!;
        foreach (dynamic info in mgr.DeviceInfos)
            if ((int)info.Type == 2) yield return info; // WIA_DEVICE_TYPE_CAMERA
    }

    public static IReadOnlyList<string> ListDevices()
    {
        // Cameras is lazy, so COM errors raised during enumeration surface inside this try and
        // give an empty list.
        try { return Cameras().Select(i => (string)i.Properties["Name"].Value).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public bool Connect()
    {
        // With no camera, FirstOrDefault gives null, and the null-conditional skips Connect,
        // leaving device null.
        try { device = Cameras().FirstOrDefault()?.Connect(); }
        catch (Exception ex) { Program.Log("dslr: " + ex.Message); device = null; }
        return device != null;
    }

    public bool CaptureToFile(string outPath)
    {
        if (device == null) return false;
        try
        {
            dynamic item = device.ExecuteCommand(TakePicture);
            dynamic img = item.Transfer(FormatJpeg);
            // Clears any earlier file first, so SaveFile always writes to a path that is not
            // occupied.
            if (File.Exists(outPath)) File.Delete(outPath);
            img.SaveFile(outPath);
            return true;
        }
        catch (Exception ex)
        {
            Program.Log("dslr capture: " + ex.Message);
            device = null; // force re-Connect on next attempt
            return false;
        }
    }
}
