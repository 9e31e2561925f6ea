using System.Text.Json;

namespace FennoRa;

/// <summary>
/// A mounted keyboard style: a folder under assets/keyboards/ of same-sized PNG art
/// (key_a.png, key_1.png, pad_enter.png, button_space.png, backspace.png, ...). Themed
/// styles paint the keyboard with it, one image per control; controls without
/// art fall back to the drawn keyboard.
/// Pop a new keyboard style into that folder (theme.json: title, description,
/// textColor, chipTextColor) and the keyboard picker offers it on its own.
/// </summary>
public sealed class KeyboardTheme
{
    /// <summary>Where the keyboard styles live, relative to the app folder.</summary>
    public static string Root => Path.Combine("assets", "keyboards");

    /// <summary>Every style mounted on this machine, ordered by title.</summary>
    public static List<KeyboardTheme> All()
    {
        if (!Directory.Exists(Root)) return [];
        // A style whose folder Load refuses is dropped rather than shown as an empty entry.
        return Directory.GetDirectories(Root).Select(d => Load(Path.GetFileName(d)!)).OfType<KeyboardTheme>()
            .OrderBy(t => t.Title).ToList();
    }

    public static KeyboardTheme? Load(string name)
    {
        // An empty name would make the style folder the root itself, so it is refused.
        if (name == "" || !Directory.Exists(Path.Combine(Root, name))) return null;
        var dir = Path.Combine(Root, name);
        var title = name; string desc = ""; uint text = 0xFFFFFFFF, chip = 0xFFFFFFFF;
        try
        {
            // Any failure here keeps the values read so far and leaves the rest at their defaults;
            // the art files still load.
            var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "theme.json"))).RootElement;
            if (j.TryGetProperty("title", out var t)) title = t.GetString() ?? name;
            if (j.TryGetProperty("description", out var d)) desc = d.GetString() ?? "";
            text = Colour(j, "textColor", text);
            // The chip colour falls back to the text colour just read, so a style setting only
            // textColor gets it on chips too.
            chip = Colour(j, "chipTextColor", text);
        }
        catch { /* no theme.json or unreadable: use the name */ }
        var art = new KeyboardTheme { Name = name, Title = title, Description = desc, TextColor = text,
            ChipTextColor = chip, dir = Path.GetFullPath(dir) };
        foreach (var f in Directory.GetFiles(dir, "*.png"))
            art.files.Add(Path.GetFileNameWithoutExtension(f));
        return art;

        // "#RRGGBB" as the 0xRRGGBBAA the renderer paints with; the fallback
        // when the style has nothing to say.
        uint Colour(JsonElement j, string prop, uint fallback)
        {
            var col = j.TryGetProperty(prop, out var p) ? p.GetString() : null;
            // Only a seven-character "#RRGGBB" is taken; "#1A2B3C" becomes 0x1A2B3CFF. A wrong
            // length falls back, but bad hex digits throw and the outer catch drops the whole
            // theme.json.
            return col is { Length: 7 } && col[0] == '#'
                ? (Convert.ToUInt32(col[1..], 16) << 8) | 0xFF : fallback;
        }
    }

    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>The keyboard's own text colour (0xRRGGBBAA).</summary>
    public uint TextColor { get; init; } = 0xFFFFFFFF;
    public uint ChipTextColor { get; init; } = 0xFFFFFFFF;

    /// <summary>
    /// Stems are compared case-insensitively, so KEY_A.png still answers a lookup for key_a.
    /// </summary>
    readonly HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
    string dir = "";

    // Character -> file stem the art uses instead.
    static readonly Dictionary<char, string> Names = new()
    {
        ['@'] = "at", ['.'] = "dot", ['_'] = "underscore", ['-'] = "dash", ['+'] = "plus",
    };

    /// <summary>The art for a control, or null when the style paints it drawn. A label
    /// is a key's letter, a pad key's label or an action's label, case-insensitively
    /// ("a" -> key_a.png, "Enter" -> pad_enter.png, "." -> key_dot.png, ".com" ->
    /// key_dotcom.png).</summary>
    public string? Png(string asset) => files.Contains(asset) ? Path.Combine(dir, asset + ".png") : null;

    public string? Key(string label) => Png("key_" + Part(label));
    public string? Pad(string label) => Png("pad_" + Part(label));
    public string? Action(string label) => Png("button_" + Part(label));

    /// <summary>
    /// ".com" is checked first because it is several characters long; single punctuation goes
    /// through Names, and everything else is lower-cased, so "Enter" becomes "enter".
    /// </summary>
    static string Part(string label) =>
        label == ".com" ? "dotcom" :
        label.Length == 1 && Names.TryGetValue(label[0], out var n) ? n : label.ToLowerInvariant();
}
