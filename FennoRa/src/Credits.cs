using System.IO;
using System.Text.Json;

namespace FennoRa;

/// What each AI model draws from the credit pool, and the last balance the booth has seen.
internal static class Credits
{
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoRa", "credits.json");

    public sealed record Balance(int Ai, int Text, DateTime At);

    private static readonly Dictionary<string, int> ModelRate = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gemini-nano-banana-2.1"] = 1,
        ["gemini-3.1-flash-image"] = 1,
        ["gemini-3.1-flash-lite-image"] = 1,
        ["gemini-3-pro-image"] = 3,
    };

    /// Unknown models cost one credit; 4K doubles the cost.
    public static int PerPhoto(string model, string size) =>
        (ModelRate.GetValueOrDefault(model.Trim()) == 0 ? 1 : ModelRate[model.Trim()]) * (size == "4K" ? 2 : 1);

    public static int PerPhoto(Settings s) => PerPhoto(s.AiModel, s.AiImageSize);

    private static Balance? cached;
    private static DateTime readAt;

    /// The last saved balance. Cached for a couple of seconds.
    public static Balance? Last()
    {
        // Readings within two seconds reuse the cached value so repeated UI checks do not hit the
        // disk each time.
        if (DateTime.UtcNow - readAt < TimeSpan.FromSeconds(2)) return cached;
        readAt = DateTime.UtcNow;
        try
        {
            var value = File.Exists(FilePath) ? JsonSerializer.Deserialize<Balance>(File.ReadAllText(FilePath)) : null;
            // A missing file clears the cache to null; a read or parse failure keeps the previous
            // value.
            return cached = value;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return cached; }
    }

    public static void Save(int ai, int text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Local time is stored, and the staleness check and the warning's clock time compare
            // with local time too.
            var value = new Balance(ai, text, DateTime.Now);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(value));
            // Updating the cache here means the next Last() returns the new balance without
            // rereading the file.
            cached = value;
            readAt = DateTime.UtcNow;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Program.Log("credits: " + e.Message);
        }
    }

    /// Fetches the balance on its own and saves it. The saved value stands in for a failed fetch.
    public static void Check(Settings s)
    {
        // No fetch unless credits are in use and a booth key is set.
        if (!UsesCredits(s) || s.BoothKey.Trim() == "") return;
        var (ai, text, error) = Portal.Credits(s);
        // On error nothing is saved, so the older saved balance stays in place.
        if (error is null) Save(ai, text);
    }

    private static bool UsesCredits(Settings s) => s.AiUseCredits || s.SmsProvider == "credits";

    /// True only when the booth has seen a shortage no older than half an hour, so a booth
    /// that has been off for a day does not complain about money it has not seen for days.
    /// Returns false when there is no reading at all: the upload that fails then says so.
    /// Works for either source of credits, as long as that source is actually in use.
    public static bool Out(Settings s, string kind)
    {
        var last = Last();
        if (last is null || DateTime.Now - last.At >= TimeSpan.FromMinutes(30)) return false;
        return kind == "ai" ? s.AiUseCredits && last.Ai < PerPhoto(s) : s.SmsProvider == "credits" && last.Text < 1;
    }

    /// The at-the-booth warning, or null while the balance is not low. AI credits and text
    /// credits run out on different schedules and both matter.
    public static string? LowWarning(Settings s)
    {
        var last = Last();
        if (last is null || !UsesCredits(s)) return null;
        List<string> low = [];
        if (s.AiUseCredits && last.Ai < s.CreditWarnBelow)
            low.Add($"{last.Ai} AI credit{(last.Ai == 1 ? "" : "s")} left (about {last.Ai / PerPhoto(s)} AI photo{(last.Ai / PerPhoto(s) == 1 ? "" : "s")})");
        if (s.SmsProvider == "credits" && last.Text < s.CreditWarnBelow)
            low.Add($"{last.Text} text credit{(last.Text == 1 ? "" : "s")} left");
        return low.Count == 0 ? null : string.Join(" and ", low) + $", checked {last.At:HH:mm}.";
    }
}
