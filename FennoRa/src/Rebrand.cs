using System.IO;
using System.Threading;

namespace FennoRa;

/// <summary>One-shot fix-up after the rename: copies the contents of the old CaptureBooth folder in
/// ProgramData into FennoRa's folder there, keeping any file FennoRa already has, and leaves a marker
/// in the old folder so it never runs twice. The old folder itself is kept as a backup.</summary>
internal static class Rebrand
{
    public const string OldName = "CaptureBooth";
    public const string Marker = "MOVED TO FennoRa.txt";
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static string OldDataDir => Path.Combine(ProgramData, OldName);
    public static string DataDir => Path.Combine(ProgramData, "FennoRa");

    /// <summary>Returns a one-line log message, or "" when there's nothing to do.</summary>
    public static string MigrateData(string? fromDir = null, string? toDir = null)
    {
        var src = fromDir ?? OldDataDir;
        var dst = toDir ?? DataDir;
        // Checked before taking the mutex so the common case (no old folder, or already migrated)
        // never waits; it is checked again once the mutex is held.
        if (!Directory.Exists(src) || File.Exists(Path.Combine(src, Marker))) return "";
        // Local\ scopes the lock to this session. The wait result is ignored, so after five
        // minutes the copy goes ahead without the lock.
        using var mutex = new Mutex(false, @"Local\FennoRa.Migrate");
        try { mutex.WaitOne(TimeSpan.FromMinutes(5)); } catch (AbandonedMutexException) { }   // a previous run died holding it
        try
        {
            if (File.Exists(Path.Combine(src, Marker))) return "";   // a second copy of FennoRa started while we waited
            int copied = 0, skipped = 0;
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                // Paths are kept relative so the old folder's subfolder layout is rebuilt under
                // dst.
                var rel = Path.GetRelativePath(src, file);
                if (rel.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;   // a half-finished copy; not worth carrying across
                if (Path.GetFileName(rel).Equals("capturebooth.license", StringComparison.OrdinalIgnoreCase))
                    rel = Path.Combine(Path.GetDirectoryName(rel) ?? "", "fennora.license");   // the licence file was renamed too
                var target = Path.Combine(dst, rel);
                if (File.Exists(target)) { skipped++; continue; }   // FennoRa already wrote one (started before the settings were copied)
                // GetDirectoryName can't be null here, because target is always dst joined with a
                // relative path.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target + ".part", true);   // copy under a new name first so a power cut never leaves a half file wearing the real one
                File.Move(target + ".part", target);
                copied++;
            }
            // Created even when nothing was copied, so an empty old folder still leaves dst in
            // place before the marker is written.
            Directory.CreateDirectory(dst);
            // The marker is written only after every file is through. If a copy throws, the catch
            // returns without it, so the next start tries again and skips the files already
            // copied.
            File.WriteAllText(Path.Combine(src, Marker), $"CaptureBooth is now FennoRa. Everything here was copied to {dst} on {DateTime.Now:d MMMM yyyy HH:mm}.\r\n" +
                "This folder is kept as a backup; FennoRa no longer uses it, and you can delete it once you're happy.\r\n");
            return $"rebrand: copied {copied} file(s) from {src} to {dst}" + (skipped > 0 ? $" ({skipped} already there, kept)" : "") + "; the old folder is kept as a backup";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"rebrand: couldn't finish copying {src} to {dst} ({ex.Message}); it carries on next start";
        }
        finally { try { mutex.ReleaseMutex(); } catch (ApplicationException) { } }
    }
}
