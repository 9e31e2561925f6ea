using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRa;

/// <summary>Everything we hold about the people who've been in the booth — their sessions, their
/// form answers, what's waiting to reach them, and what's already out online — in one place, so
/// "delete their data" (UK GDPR) can be one operation.</summary>
internal static class GuestData
{
    // Session folders, and the "aitest_" corpus ones made by --ai-test.
    private static readonly Regex sessionName = new(@"^(aitest_)?\d{8}_\d{6}$");

    /// <summary>What deleting touched. Problems are shown plainly — nothing is hidden just because
    /// most of it worked.</summary>
    public sealed record Result(int Sessions, int Messages, int Pages, List<string> Problems)
    {
        public string Summary =>
            $"{Sessions} session folder{(Sessions == 1 ? "" : "s")}, {Messages} outbox " +
            $"item{(Messages == 1 ? "" : "s")} and {Pages} online page{(Pages == 1 ? "" : "s")} deleted" +
            (Problems.Count > 0 ? $"; {Problems.Count} couldn't be deleted (see the log)" : ".");
    }

    /// <summary>The session folders in the output folder.</summary>
    public static List<string> Sessions(Settings s) =>
        Directory.Exists(s.OutputDir)
            ? [.. Directory.GetDirectories(s.OutputDir).Where(d => sessionName.IsMatch(Path.GetFileName(d)))]
            : [];

    /// <summary>When the session was taken, for "older than" tidying, falling back to the folder's
    /// creation time.</summary>
    private static DateTime Taken(string dir)
    {
        var name = Path.GetFileName(dir);
        // Strips the seven-character "aitest_" prefix so the date and time part can be parsed like
        // any other session name.
        return Gallery.Taken(name.StartsWith("aitest_") ? name[7..] : name, Directory.GetCreationTime(dir));
    }

    /// <summary>Counts for the admin: how much local data we're holding and how much is waiting.</summary>
    public static (int Sessions, int Jobs, int Unsent, int Pages) Count(Settings s)
    {
        var jobs = Outbox.All();
        // Unsent counts individual messages across all jobs, not jobs.
        return (Sessions(s).Count, jobs.Count, jobs.Sum(j => j.Messages.Count(m => !m.Sent)), Gallery.Pages().Count);
    }

    /// <summary>Deletes every online gallery page, every outbox job and every session folder.
    /// There is no undo.</summary>
    public static Result DeleteAll(Settings s)
    {
        var problems = new List<string>();
        var pages = 0;
        foreach (var page in Gallery.Pages())
        {
            var problem = Gallery.Delete(s, page);
            if (problem is null) pages++;
            else problems.Add($"page {page.Slug}/{page.Folder}: {problem}");
        }
        var jobs = 0;
        foreach (var j in Outbox.All())
        {
            // Success is judged by the job file being gone afterwards rather than by what Delete
            // reports.
            Outbox.Delete(j);
            if (File.Exists(Path.Combine(Outbox.Dir, j.Id + ".json"))) problems.Add("outbox " + j.Id);
            else jobs++;
        }
        // Sessions are deleted last, after the outbox jobs that use their files are gone.
        var sessions = Sessions(s).Count(d => TryDelete(d, problems));
        var result = new Result(sessions, jobs, pages, problems);
        Program.Log("guest data: delete all: " + result.Summary + (problems.Count > 0 ? " — " + string.Join("; ", problems) : ""));
        return result;
    }

    /// <summary>Deletes session folders older than <paramref name="days"/> days, but never one whose
    /// outbox job is still queued or held, since the outbox needs its source files. Returns how many
    /// folders were deleted; <c>0</c> when <paramref name="days"/> is <c>0</c> or less.</summary>
    public static int DeleteOlderThan(Settings s, int days, DateTime now)
    {
        if (days <= 0)
            return 0;
        var cutoff = now.AddDays(-days);
        // Full paths, compared ignoring case, so a relative or differently cased job path still
        // protects its folder.
        var waiting = Outbox.All()
            .Where(j => j.Status is OutboxStatus.Waiting or OutboxStatus.Held)
            .Select(j => Path.GetFullPath(j.SessionDir))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        var deleted = Sessions(s).Count(d =>
            Taken(d) < cutoff && !waiting.Contains(Path.GetFullPath(d)) && TryDelete(d, problems));
        if (deleted > 0 || problems.Count > 0)
            Program.Log($"guest data: {deleted} session folder(s) older than {days} days deleted" +
                (problems.Count > 0 ? "; not deleted: " + string.Join("; ", problems) : ""));
        return deleted;
    }

    /// <summary>Every form answer FennoRa has a record of, as a CSV for Excel: one row per session,
    /// questions as columns (in order of first appearance). Returns the CSV and how many sessions had
    /// answers — 0 means there's nothing to export.</summary>
    public static string FormsCsv(Settings s, out int rows)
    {
        var rowsData = new List<(string Session, string At, string Event, Dictionary<string, string> Answers)>();
        var labels = new List<string>();
        // Ordering by folder name sorts by date and time, since names are yyyyMMdd_HHmmss; the
        // "aitest_" ones sort after them.
        foreach (var dir in Sessions(s).OrderBy(Path.GetFileName))
        {
            var file = Path.Combine(dir, "form.json");
            if (!File.Exists(file))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                var answers = new Dictionary<string, string>();
                foreach (var a in root.GetProperty("answers").EnumerateArray())
                {
                    var l = a.GetProperty("field").GetString() ?? "";
                    // The first label seen fixes the column order; a session repeating a label
                    // keeps only its last value.
                    if (!labels.Contains(l))
                        labels.Add(l);
                    answers[l] = a.GetProperty("answer").GetString() ?? "";
                }
                rowsData.Add((root.GetProperty("session").GetString() ?? "",
                    root.GetProperty("time").GetString() ?? "",
                    root.TryGetProperty("event", out var ev) ? ev.GetString() ?? "" : "", answers));
            }
            catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException)
            {
                Program.Log("guest form: unreadable " + file + ": " + e.Message);
            }
        }
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", new[] { "Session", "Date and time", "Event" }.Concat(labels).Select(Cell)));
        foreach (var r in rowsData)
            sb.AppendLine(string.Join(",", new[] { r.Session, r.At.Replace('T', ' '), r.Event }
                .Concat(labels.Select(l => r.Answers.GetValueOrDefault(l, ""))).Select(Cell)));
        rows = rowsData.Count;
        return sb.ToString();
    }

    /// <summary>A quoted CSV cell. A value that a spreadsheet would take for a formula gets a
    /// leading apostrophe.</summary>
    internal static string Cell(string v)
        => "\"" + (v.Length > 0 && "=+-@\t\r".Contains(v[0]) ? "'" + v : v).Replace("\"", "\"\"") + "\"";

    /// <summary>Delete one session folder, noting (not throwing) if a file in it won't budge — a
    /// locked file mustn't end a loop.</summary>
    private static bool TryDelete(string dir, List<string> problems)
    {
        try
        {
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            problems.Add(Path.GetFileName(dir) + ": " + e.Message);
            return false;
        }
    }
}
