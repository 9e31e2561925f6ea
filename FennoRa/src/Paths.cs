namespace FennoRa;

/// <summary>Folders the program keeps beside the ones its parts name themselves.</summary>
internal static class Paths
{
    /// <summary>Scratch folder for files made for a moment (a shrunk email photo); created when asked for.</summary>
    public static string Temp => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FennoRa")).FullName;
}
