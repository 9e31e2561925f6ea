using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRa;

/// <summary>A slide of the slideshow: the session, the content shown, its thumbnail
/// and its download QR.</summary>
public sealed record Slide(string Id, string Path, SlideKind Kind, string Thumb, string Qr,
    DateTime Taken);

/// <summary>The slideshow's editable marks: hidden and approved, by session id.</summary>
public class SlideshowMarks
{
    public List<string> Hidden { get; set; } = new();
    public List<string> Approved { get; set; } = new();
}

/// <summary>The slideshow's order and selection, from the session folders.
/// Each session shows its edited content (ai_ or final_) or its clip.</summary>
public static class Slideshow
{
    /// <summary>The slideshow's transitions and fits.</summary>
    public static readonly string[] Transitions = { "None", "Fade", "Slide", "Zoom" };

    public static readonly string[] Fits = { "Blur", "Fill", "Black" };

    /// <summary>A session folder's name: yyyyMMdd_HHmmss.</summary>
    static readonly Regex SessionId = new(@"^\d{8}_\d{6}$");

    /// <summary>A session's slide: the newest ai_ photo wins over the clip (boomerang or
    /// animation, with its GIF as thumbnail), and the clip over the newest final_. Null if the
    /// folder is not a session's or has no content.</summary>
    public static Slide SlideFor(string dir)
    {
        // The newest file of a pattern: the last write wins, not the alphabetical order
        // of the names.
        string Newest(string pattern) => new DirectoryInfo(dir).GetFiles(pattern)
            .OrderByDescending(m => m.LastWriteTimeUtc).FirstOrDefault()?.FullName ?? "";

        var id = System.IO.Path.GetFileName(dir);
        // The name is checked before the folder exists, and the pattern check must come before
        // ParseExact below, which throws on any name outside yyyyMMdd_HHmmss.
        if (!SessionId.IsMatch(id) || !Directory.Exists(dir)) return null;
        // A missing qr.png leaves Qr as an empty string, not null.
        var qr = File.Exists(System.IO.Path.Combine(dir, "qr.png"))
            ? System.IO.Path.Combine(dir, "qr.png") : "";
        var taken = DateTime.ParseExact(id, "yyyyMMdd_HHmmss",
            System.Globalization.CultureInfo.InvariantCulture);
        var photo = Newest("ai_*.jpg");
        if (photo is { Length: > 0 })
            return new Slide(id, photo, SlideKind.Image, photo, qr, taken);
        // If both clips exist, boomerang wins over animation. A missing GIF leaves Thumb empty.
        foreach (var nm in new[] { "boomerang", "animation" })
        {
            var mp4 = System.IO.Path.Combine(dir, nm + ".mp4");
            var gif = System.IO.Path.Combine(dir, nm + ".gif");
            if (File.Exists(mp4))
                return new Slide(id, mp4, SlideKind.Video, File.Exists(gif) ? gif : "", qr, taken);
        }
        var final = Newest("final_*.png");
        // A session with no ai_ photo, no clip and no final_ gives no slide, and All drops it.
        if (final is not { Length: > 0 }) return null;
        return new Slide(id, final, SlideKind.Image, final, qr, taken);
    }

    /// <summary>The folder's sessions, newest first; with <paramref name="hours"/>
    /// &gt; 0 limited to that window (0 = all there are).</summary>
    public static List<Slide> All(string folder, int hours, DateTime now) =>
        !Directory.Exists(folder) ? new List<Slide>() :
        Directory.GetDirectories(folder).Select(SlideFor).OfType<Slide>()
            .Where(x => hours <= 0 || x.Taken >= now.AddHours(-hours))
            .OrderByDescending(x => x.Taken).ToList();

    /// <summary>What is to be shown: all that is not hidden and, with approveFirst, only what
    /// is approved.</summary>
    public static List<Slide> Showing(string folder, int hours, bool approveFirst,
        DateTime now)
    {
        var m = LoadMarks(folder);
        // Hidden always wins: a hidden session stays out even when it is approved.
        return All(folder, hours, now).Where(x =>
            !m.Hidden.Contains(x.Id) && (!approveFirst || m.Approved.Contains(x.Id))).ToList();
    }

    /// <summary>Showing with the slideshow's settings.</summary>
    public static List<Slide> Showing(Settings s, DateTime now) =>
        Showing(s.OutputDir, s.SlideshowHours, s.SlideshowApproveFirst, now);

    static string MarksPath(string folder) => System.IO.Path.Combine(folder, "slideshow.json");

    /// <summary>Loads the marks; a missing or corrupt file = nothing marked.</summary>
    public static SlideshowMarks LoadMarks(string folder)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so it also falls back to
            // empty marks.
            return File.Exists(MarksPath(folder))
                ? JsonSerializer.Deserialize<SlideshowMarks>(File.ReadAllText(MarksPath(folder)))
                  ?? new SlideshowMarks()
                : new SlideshowMarks();
        }
        catch (Exception) { return new SlideshowMarks(); }
    }

    /// <summary>Marks or unmarks a batch of ids and rewrites the file. hide/approve left null
    /// leave that list alone.</summary>
    public static void Mark(string folder, IEnumerable<string> ids,
        bool? hide = null, bool? approve = null)
    {
        var m = LoadMarks(folder);
        foreach (var id in ids)
        {
            // The Contains checks keep both lists free of duplicates, so repeated marking is
            // harmless.
            if (hide == true && !m.Hidden.Contains(id)) m.Hidden.Add(id);
            if (hide == false) m.Hidden.Remove(id);
            if (approve == true && !m.Approved.Contains(id)) m.Approved.Add(id);
            if (approve == false) m.Approved.Remove(id);
        }
        // The JSON is written to a .tmp file and then moved over the real file, so LoadMarks never
        // reads a half-written file. Overwrite is on because the file usually exists already.
        Directory.CreateDirectory(folder);
        var tmp = MarksPath(folder) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(m));
        File.Move(tmp, MarksPath(folder), true);
    }
}

/// <summary>The slideshow's playback state: decides which slide comes next. The Random
/// can be passed in so that tests are deterministic.</summary>
public sealed class SlideshowPlayer
{
    readonly Random rng;
    public SlideshowPlayer(Random rng = null) { this.rng = rng ?? new Random(); }

    bool started;
    string last = "";
    readonly HashSet<string> known = new();
    readonly Queue<string> deck = new();

    /// <summary>The next session to show. New sessions go ahead of the round in
    /// progress; with shuffle, refilling the deck never shows one twice in a row. No slides, null. The
    /// first call anchors the round: what was already there does not count as new.</summary>
    public Slide Next(IReadOnlyList<Slide> slides, bool shuffle)
    {
        if (slides.Count == 0) return null;
        // Indexed by id: a session can be deleted between refreshes of the pool while its
        // id is still in the deck.
        var byId = slides.ToDictionary(x => x.Id);
        // On the first call every session is known, so nothing counts as new and playback starts
        // from the deck.
        if (!started) { started = true; known.UnionWith(byId.Keys); }
        else if (slides.FirstOrDefault(x => !known.Contains(x.Id)) is { } unseen)
        {
            // Slides come newest first, so this is the most recent unseen session. Only one new
            // session is taken per call, and the rest come on later calls.
            known.Add(unseen.Id);                 // the newest of the new ones
            return Pick(unseen);
        }
        // Marks the current pool as known after the deck path, so sessions seen there are never
        // treated as new later.
        known.UnionWith(byId.Keys);
        // Stale ids are dropped as they are taken out: the second refill guarantees a
        // current slide.
        for (var pass = 0; pass < 2; pass++)
        {
            while (deck.Count > 0)
                if (byId.TryGetValue(deck.Dequeue(), out var x)) return Pick(x);
            var ids = slides.Select(x => x.Id).ToList();
            if (shuffle)
            {
                for (var i = ids.Count - 1; i > 0; i--)       // Fisher-Yates
                {
                    // j falls in [0, i], which gives an unbiased shuffle.
                    var j = rng.Next(i + 1);
                    (ids[i], ids[j]) = (ids[j], ids[i]);
                }
                // No repeat across rounds: if the one just shown comes up first, it swaps
                // places with the last of the deck.
                if (ids.Count > 1 && ids[0] == last)
                    (ids[0], ids[^1]) = (ids[^1], ids[0]);
            }
            // Without shuffle, the deck refills in pool order, newest first.
            foreach (var id in ids) deck.Enqueue(id);         // refill
        }
        // Not reached while slides is non-empty.
        return null;
    }

    Slide Pick(Slide x) { last = x.Id; return x; }
}
