using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRa;

/// <summary>Slide de la presentación: la sesión, el contenido que se muestra, su miniatura
/// y su QR de descarga.</summary>
public sealed record Slide(string Id, string Path, SlideKind Kind, string Thumb, string Qr,
    DateTime Taken);

/// <summary>Marcas editables de la presentación: ocultas y aprobadas, por id de sesión.</summary>
public class SlideshowMarks
{
    public List<string> Hidden { get; set; } = new();
    public List<string> Approved { get; set; } = new();
}

/// <summary>Orden y selección de la presentación a partir de las carpetas de sesión.
/// Cada sesión muestra su contenido editado (ai_ o final_) o su clip.</summary>
public static class Slideshow
{
    /// <summary>Modos y encajes de presentación.</summary>
    public static readonly string[] Transitions = { "None", "Fade", "Slide", "Zoom" };

    public static readonly string[] Fits = { "Blur", "Fill", "Black" };

    /// <summary>Nombre de carpeta de sesión: yyyyMMdd_HHmmss.</summary>
    static readonly Regex SessionId = new(@"^\d{8}_\d{6}$");

    /// <summary>Slide de una sesión: la foto ai_ más reciente gana sobre el clip (boomerang o
    /// animation, con su GIF de miniatura), y éste sobre el final_ más reciente. Null si la
    /// carpeta no es de sesión o no tiene contenido.</summary>
    public static Slide SlideFor(string dir)
    {
        // Contenido más reciente de una forma: gana la última escritura, no el orden
        // alfabético de los nombres.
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

    /// <summary>Sesiones de la carpeta, de más nueva a más vieja, con <paramref name="hours"/>
    /// &gt; 0 acotadas a la ventana (0 = todas las que hay).</summary>
    public static List<Slide> All(string folder, int hours, DateTime now) =>
        !Directory.Exists(folder) ? new List<Slide>() :
        Directory.GetDirectories(folder).Select(SlideFor).OfType<Slide>()
            .Where(x => hours <= 0 || x.Taken >= now.AddHours(-hours))
            .OrderByDescending(x => x.Taken).ToList();

    /// <summary>Lo que se debe mostrar: todo lo no oculto y, con approveFirst, solo lo
    /// aprobado.</summary>
    public static List<Slide> Showing(string folder, int hours, bool approveFirst,
        DateTime now)
    {
        var m = LoadMarks(folder);
        // Hidden always wins: a hidden session stays out even when it is approved.
        return All(folder, hours, now).Where(x =>
            !m.Hidden.Contains(x.Id) && (!approveFirst || m.Approved.Contains(x.Id))).ToList();
    }

    /// <summary>Showing con los ajustes de la presentación.</summary>
    public static List<Slide> Showing(Settings s, DateTime now) =>
        Showing(s.OutputDir, s.SlideshowHours, s.SlideshowApproveFirst, now);

    static string MarksPath(string folder) => System.IO.Path.Combine(folder, "slideshow.json");

    /// <summary>Carga las marcas; archivo ausente o corrupto = nadie marcado.</summary>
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

    /// <summary>Marca o desmarca ids a lote y reescribe el archivo. hide/approve en null no
    /// tocan esa lista.</summary>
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

/// <summary>Estado del recorrido de la presentación: decide qué slide sigue. Random
/// inyectable para que los tests sean deterministas.</summary>
public sealed class SlideshowPlayer
{
    readonly Random rng;
    public SlideshowPlayer(Random rng = null) { this.rng = rng ?? new Random(); }

    bool started;
    string last = "";
    readonly HashSet<string> known = new();
    readonly Queue<string> deck = new();

    /// <summary>La siguiente sesión a mostrar. Sesiones nuevas caen delante del recorrido en
    /// curso; con shuffle no repite de corrido al reciclar el mazo. Sin slides, null. La
    /// primera llamada ancla el recorrido: lo que ya había no cuenta como nuevo.</summary>
    public Slide Next(IReadOnlyList<Slide> slides, bool shuffle)
    {
        if (slides.Count == 0) return null;
        // Indexado por id: una sesión puede borrarse entre refrescados del pool mientras su
        // id sigue estando en el mazo.
        var byId = slides.ToDictionary(x => x.Id);
        // On the first call every session is known, so nothing counts as new and playback starts
        // from the deck.
        if (!started) { started = true; known.UnionWith(byId.Keys); }
        else if (slides.FirstOrDefault(x => !known.Contains(x.Id)) is { } novedad)
        {
            // Slides come newest first, so this is the most recent unseen session. Only one new
            // session is taken per call, and the rest come on later calls.
            known.Add(novedad.Id);                 // la más reciente de las nuevas
            return Pick(novedad);
        }
        // Marks the current pool as known after the deck path, so sessions seen there are never
        // treated as new later.
        known.UnionWith(byId.Keys);
        // Las ids obsoletas se descartan al sacarlas: el segundo reciclado garantiza un
        // slide vigente.
        for (var vuelta = 0; vuelta < 2; vuelta++)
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
                // No repite de corrido al cruzar ciclos: si toca la misma que se acaba de
                // mostrar, cambia su lugar con la última del mazo.
                if (ids.Count > 1 && ids[0] == last)
                    (ids[0], ids[^1]) = (ids[^1], ids[0]);
            }
            // Without shuffle, the deck refills in pool order, newest first.
            foreach (var id in ids) deck.Enqueue(id);         // reciclar
        }
        // Not reached while slides is non-empty.
        return null;
    }

    Slide Pick(Slide x) { last = x.Id; return x; }
}
