namespace FennoRa;

/// <summary>
/// The booth's media books. Every picture, clip and sound the booth uses lives in one named folder here.
/// </summary>
internal static class Media
{
    /// <summary>The folders, in the order they show on screen, and the right-hand file filter for each one.</summary>
    public static readonly Folder[] All =
    [
        new("Attract", "Attract", "Booth screens", "\uE7C9", "Video|*.mp4", "Touch-to-start loops"),
        new("Selection", "Selection header", "Booth screens", "\uE762", "Video|*.mp4", "\"Make a selection\" titles"),
        new("ActionButtons", "Action buttons", "Booth screens", "\uE8A9", "Buttons|*.mp4;*.png", "Single, multi, strip, print, cancel…"),
        new("Poses", "Pose prompts", "Booth screens", "\uE77B", "Video|*.mp4", "\"Blow a kiss\", \"Do the dab\"… before a shot"),
        new("Countdown", "Countdown", "Booth screens", "\uE916", "Video|*.mp4", "3-2-1 clips"),
        new("Compliment", "Compliment", "Booth screens", "\uE8E1", "Video|*.mp4", "\"You look great\" clips"),
        new("Prompts", "Prompts", "Booth screens", "\uE946", "Video|*.mp4", "Touch for next, touch to print, loaders"),
        new("Headers", "Screen headers", "Booth screens", "\uE8D2", "Video or PNG|*.mp4;*.png", "Titles such as \"Choose a print style\""),
        new("Branding", "Branding / logo", "Booth screens", "\uE790", "Logo|*.png;*.mp4", "Your logo under the animations"),
        new("Backgrounds", "Printout background", "Print", "\uEB9F", "Images|*.png;*.jpg;*.jpeg", "Behind the photos on the print"),
        new("Overlays", "Overlay / sticker", "Print", "\uE8B9", "PNG|*.png", "Frames and stickers on the print"),
        new("AI Tiles", "AI style tiles", "AI FX", "\uE790", "Images|*.jpg;*.jpeg;*.png", "The pictures guests tap to pick an AI style"),
        new("Props", "Props & stickers", "Booth screens", "\uE91B", "PNG|*.png", "Hats, glasses, speech bubbles… guests put on their photo (transparent PNGs)"),
        new("Green screen", "Green screen backgrounds", "Camera", "\uE91B", "Images|*.jpg;*.jpeg;*.png", "Scenes that replace the green (or blue) screen behind guests"),
        new("Audio", "Sound clip", "Sound", "\uE767", "Audio|*.wav;*.mp3;*.mp4", "Played when a step starts"),
    ];

    /// <summary>Where the pack lives, on every PC. %ProgramData%\FennoRa\Imports is the same folder on every
    /// machine, so a design points at pictures that exist everywhere.</summary>
    public static readonly string Root =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoRa", "Imports");

    /// <summary>The old location of the pack, relative to the working folder.</summary>
    private static readonly string Legacy = Path.Combine("assets", "imports");

    /// <summary>Step media only plays for these states (the folder that owns each workflow state).</summary>
    public static readonly string[] StepFolders = ["", "Attract", "Selection", "Poses", "Countdown", "Compliment", "Prompts"];

    /// <summary>
    /// Only these books let a step hold several clips.
    /// </summary>
    public static bool AllowsMany(string folder) => folder is "Poses" or "Countdown" or "Compliment";

    public static string Dir(string folder) => Path.Combine(Root, folder);

    public static List<string> Files(string folder)
    {
        var dir = Dir(folder);
        // A missing folder gives an empty list rather than an error; names sort without regard to
        // case.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList()
            : [];
    }

    /// <summary>v2.0–v2.3 kept one folder per action; v2.4 keeps one per kind of picture.</summary>
    private static readonly string[] OldFolders = ["TouchToStart", "MakeASelection", "SingleShot", "MultiShot", "StripShot"];

    /// <summary>Which book a file from a v2.0–v2.3 folder belongs in.</summary>
    private static string Target(string oldFolder, string file)
    {
        // File name matches win over the folder the file came from, so "SingleShot_countdown.mp4"
        // goes to ActionButtons, not Countdown, because the earlier test wins.
        var n = file.ToLowerInvariant();
        if (n.Contains("makeaselection")) return "Selection";
        if (n.Contains("singleshot") || n.Contains("multishot") || n.Contains("stripshot")) return "ActionButtons";
        if (n.Contains("touchmetotakeaselfie") || n.Contains("touchtoprint") || n.Contains("spinningloader")) return "Prompts";
        if (n.Contains("youlookgreat")) return "Compliment";
        if (n.Contains("countdown")) return "Countdown";
        // Anything unmatched from SingleShot, MultiShot or StripShot lands in ActionButtons.
        return oldFolder switch { "TouchToStart" => "Attract", "MakeASelection" => "Selection", _ => "ActionButtons" };
    }

    /// <summary>Move every file out of any old location and into the pack. Nothing is deleted that could still be
    /// needed.</summary>
    public static void MigrateFiles()
    {
        if (Directory.Exists(Legacy))
        {
            var moved = 0;
            // The listing is taken in full first, because files are moved out of the tree while it
            // is walked.
            foreach (var src in Directory.EnumerateFiles(Legacy, "*", SearchOption.AllDirectories).ToList())
            {
                var dest = Path.Combine(Root, Path.GetRelativePath(Legacy, src));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // When a same-named file is already there, equal length counts as the same
                    // file and the old copy is dropped; otherwise the incoming file is kept beside
                    // it with "_old" added, so neither is lost.
                    if (!File.Exists(dest)) File.Move(src, dest);
                    else if (new FileInfo(dest).Length == new FileInfo(src).Length) File.Delete(src);
                    else File.Move(src, Path.Combine(Path.GetDirectoryName(dest)!, Path.GetFileNameWithoutExtension(dest) + "_old" + Path.GetExtension(dest)));
                    // Counts deletions and renames as well as plain moves.
                    moved++;
                }
                catch (IOException e) { Program.Log("imports: couldn't move " + src + ": " + e.Message); }
            }
            if (moved > 0) Program.Log($"imports: moved {moved} file(s) to {Root}");
            // The old tree is only removed once no file at all is left in it, so files that failed
            // to move stay in place for the next start.
            try { if (!Directory.EnumerateFiles(Legacy, "*", SearchOption.AllDirectories).Any()) Directory.Delete(Legacy, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Runs after the legacy move, so old per-action folders brought over from the legacy tree
        // are sorted in the same call.
        foreach (var old in OldFolders)
        {
            var dir = Dir(old);
            if (!Directory.Exists(dir)) continue;
            foreach (var src in Directory.GetFiles(dir))
            {
                var file = Path.GetFileName(src);
                var book = Dir(Target(old, file));
                Directory.CreateDirectory(book);
                var dest = Path.Combine(book, file);
                try
                {
                    if (!File.Exists(dest)) File.Move(src, dest);
                    else if (new FileInfo(dest).Length == new FileInfo(src).Length) File.Delete(src);
                    else File.Move(src, Path.Combine(book, Path.GetFileNameWithoutExtension(file) + "_" + old + Path.GetExtension(file)));
                    Program.Log($"imports: {old}/{file} -> {Path.GetFileName(book)}/");
                }
                catch (IOException e) { Program.Log($"imports: couldn't move {old}/{file}: {e.Message}"); }
            }
            // Deletes the folder only when it is empty, including subfolders, which this loop
            // never moves.
            try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Repoint every path the design has saved at wherever its file lives now, and derive a media
    /// folder for any step that predated v2.4 (those played their clip whatever state they were on).</summary>
    public static void MigrateSettings(Settings s)
    {
        foreach (var t in s.Templates)
        {
            t.Background = Repoint(t.Background);
            t.Overlay = Repoint(t.Overlay);
            foreach (var e in t.Elements) e.Path = Repoint(e.Path);
        }
        // Both the main workflow and every mode workflow are migrated.
        foreach (var wf in new[] { s.Workflow }.Concat(s.ModeWorkflows))
            foreach (var st in wf.States)
            {
                st.BackgroundPath = Repoint(st.BackgroundPath);
                for (var i = 0; i < st.Playlist.Count; i++) st.Playlist[i] = Repoint(st.Playlist[i]);
                // A step that already has a media folder is left alone. One set to "" on purpose is
                // not told apart from an unset one.
                if (st.MediaFolder != "") continue;
                var name = st.Name.ToLowerInvariant();
                st.MediaFolder = st.Feature switch
                {
                    FeatureType.Attract => "Attract",
                    FeatureType.Selection => "Selection",
                    FeatureType.Animation => name.Contains("countdown") ? "Countdown"
                        : name.Contains("compliment") || name.Contains("look great") ? "Compliment"
                        : name.Contains("pose") ? "Poses"
                        : "Prompts",
                    _ => "",
                };
            }
    }

    /// <summary>A saved path that pointed under the old layout, repointed at the same file under the pack.</summary>
    public static string Repoint(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var p = path.Replace('\\', '/').Split('/');
        // The last "imports" segment is used, so an earlier folder of that name higher up the path
        // does not decide the book.
        var at = Array.FindLastIndex(p, x => x.Equals("imports", StringComparison.OrdinalIgnoreCase));
        // Needs at least a book and a file name after "imports"; a path ending in "imports/Book"
        // or with no "imports" segment comes back unchanged.
        if (at < 0 || at + 2 >= p.Length) return path;                      // not ours
        var book = p[at + 1];
        // Old per-action books are resolved by the file name, the same way the files themselves
        // were moved, so a design and its files agree.
        if (OldFolders.Contains(book, StringComparer.OrdinalIgnoreCase)) book = Target(book, p[^1]);
        // Keeps every segment after the book, so subfolders survive:
        // ".../imports/SingleShot/x/a.mp4" becomes Dir("ActionButtons")\x\a.mp4.
        return Path.Combine([Dir(book), .. p[(at + 2)..]]);
    }

    /// <param name="Name">Where the files live, under <see cref="Root"/>.</param>
    /// <param name="Label">A friendly name for the book.</param>
    /// <param name="Group">Which bit of the booth it is for.</param>
    /// <param name="Filter">The system file dialog's right-hand type list, separated by ; – e.g. "Video|*.mp4".</param>
    /// <param name="Help">One line for the booth operator.</param>
    public record Folder(string Name, string Label, string Group, string Glyph, string Filter, string Help);
}
