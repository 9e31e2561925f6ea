/*
 * Tests for the event log and its report, guest form data with its export and deletion, and the
 * one-time copy of data from an older data folder. Each test works in a fresh sandbox from
 * Sandbox.New, with sessions made by Sandbox.Session and events written through EventLog.Write.
 * Results are then checked by reading the log or the folders back.
 */
using System.Text.Json;

namespace FennoRa.Tests;

/// <summary>The event log and its report, the guests' data, and the migration after the rename.</summary>
public class DataTests
{
    [Fact]
    public void EventLog_CountsSessionsModesPrintsAndShares()
    {
        string dir = Sandbox.New().OutputDir;
        // Writes one event for a session, with optional properties.
        void W(string session, string name, object? props = null) => EventLog.Write(dir, session, name, props);
        W("a", "SessionStarted", new { mode = "Single Shot" });
        W("b", "SessionStarted", new { mode = "Single Shot" });
        W("c", "SessionStarted", new { mode = "Strip" });
        W("a", "PrintResult", new { queued = true, problem = (string?)null });
        W("b", "PrintResult", new { queued = false, problem = "Out of paper" });
        W("a", "CopiesConfirmed", new { copies = 2 });
        W("a", "EmailSent", new { style = "Comic" });
        W("b", "SMSSent");
        W("c", "EmailSent");
        W("b", "FormCompleted", new { fields = 1, answers = new[] { false } });
        W("c", "FormCompleted", new { fields = 2, answers = new[] { false, true } });

        // There are eleven lines: three session starts, two print results, one copies event, three
        // shares and two forms.
        var lines = EventLog.Read(dir);
        Assert.Equal(11, lines.Count);
        // Only the queued print counts as a print, and the failed one counts as a problem. Copies
        // come from the confirmed count, SMSSent is reported as Text, and the AI style comes from
        // the email's properties. Only the form with a true answer counts as an opt-in.
        var r = EventLog.Build(lines);
        Assert.Equal(3, r.Sessions);
        Assert.Equal(new[] { ("Single Shot", 2), ("Strip", 1) }, r.Modes);
        Assert.Equal((1, 2, 1), (r.Prints, r.Copies, r.PrintProblems));
        Assert.Equal(new[] { ("Email", 2), ("Text", 1) }, r.Shares);
        Assert.Equal(new[] { ("Comic", 1) }, r.AiStyles);
        Assert.Equal((2, 1), (r.Forms, r.OptIns));
        // Every CSV cell is quoted, and each row holds a section, a label and a count.
        string csv = EventLog.Csv(r, "Our wedding");
        Assert.Contains("\"Sessions by mode\",\"Single Shot\",2", csv);
        Assert.Contains("\"Shared by\",\"Email\",2", csv);
        Assert.Contains("\"Guest form\",\"Opted in\",1", csv);

        // The Home page's summary counts a session with no mode under Other, with those whose mode is named Other.
        W("d", "SessionStarted", new { mode = "" });
        // Summarise folds an empty mode into Other, so Other counts 2 of the 5 sessions.
        W("e", "SessionStarted", new { mode = "Other" });
        var stats = EventLog.Summarise(EventLog.Read(dir));
        Assert.Equal((5, 2, 2), (stats.Sessions, stats.Modes["Other"], stats.Modes["Single Shot"]));
    }

    [Fact]
    public void EventLog_AHalfWrittenLineIsSkipped_AndTheNextEventKeepsItsOwnLine()
    {
        string dir = Sandbox.New().OutputDir;
        Directory.CreateDirectory(dir);
        // A complete line is followed by a truncated one. The fragment is skipped when read, and
        // the next write starts on a fresh line so it isn't joined to the fragment.
        File.WriteAllText(EventLog.FileIn(dir), "{\"t\":\"2026-12-13T10:00:00\",\"session\":\"a\",\"event\":\"SessionStarted\"}\n{\"t\":\"2026-12");
        EventLog.Write(dir, "b", "SessionStarted");
        Assert.Equal(new[] { "a", "b" }, EventLog.Read(dir).Select(l => l.Session));
        // A missing folder reads as empty.
        Assert.Empty(EventLog.Read(Path.Combine(dir, "none")));
    }

    /// <summary>
    /// Writes a form.json in the shape the guest data reader expects: session, time, event, and a
    /// list of field, kind and answer entries.
    /// </summary>
    static void Form(GalleryPost post, params (string Field, string Answer)[] answers) =>
        File.WriteAllText(Path.Combine(post.SessionDir, "form.json"), JsonSerializer.Serialize(new
        {
            session = post.SessionId, time = "2025-01-01T12:00:00", @event = "Our wedding",
            answers = answers.Select(a => new { field = a.Field, kind = "Text", answer = a.Answer })
        }));

    [Fact]
    public void GuestData_CountsExportsAndDeletes_KeepingWhatTheOutboxStillNeeds()
    {
        var s = Sandbox.New();
        var old = Sandbox.Session(s, new DateTime(2025, 1, 1, 12, 0, 0));
        var waiting = Sandbox.Session(s, new DateTime(2025, 1, 2, 12, 0, 0));
        var recent = Sandbox.Session(s, DateTime.Now);
        Directory.CreateDirectory(Path.Combine(s.OutputDir, "not a session"));
        Form(old, ("Name", "Ann"), ("Email", "ann@example.com"));
        Form(recent, ("Name", "=SUM(A1)"), ("Team", "Blue"));
        // The waiting session has a queued email and no form.
        Outbox.Send(waiting, "Email", "guest@example.com");

        Assert.Equal((3, 1, 1, 0), GuestData.Count(s));
        // The columns are the union of field names in first-seen order, and a missing answer is
        // left empty. An answer starting with = gets a leading apostrophe so a spreadsheet reads
        // it as text.
        var csv = GuestData.FormsCsv(s, out int rows).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, rows);
        Assert.Equal("\"Session\",\"Date and time\",\"Event\",\"Name\",\"Email\",\"Team\"", csv[0]);
        Assert.Equal($"\"{old.SessionId}\",\"2025-01-01 12:00:00\",\"Our wedding\",\"Ann\",\"ann@example.com\",\"\"", csv[1]);
        Assert.EndsWith(",\"'=SUM(A1)\",\"\",\"Blue\"", csv[2]);

        // A limit of 0 days deletes nothing. A limit of 30 days deletes only the oldest session,
        // because the waiting session still has an outbox job.
        Assert.Equal(0, GuestData.DeleteOlderThan(s, 0, DateTime.Now));
        Assert.Equal(1, GuestData.DeleteOlderThan(s, 30, DateTime.Now));
        Assert.Equal(new[] { waiting.SessionDir, recent.SessionDir }, GuestData.Sessions(s).Order());
        // DeleteAll removes the two remaining sessions and the queued message, leaving the outbox
        // empty.
        var deleted = GuestData.DeleteAll(s);
        Assert.Equal((2, 1, 0, 0), (deleted.Sessions, deleted.Messages, deleted.Pages, deleted.Problems.Count));
        Assert.Empty(GuestData.Sessions(s));
        Assert.Empty(Outbox.All());
    }

    [Fact]
    public void Rebrand_CopiesTheOldDataOnce_UnderTheNewLicenceName()
    {
        // The sandbox's parent folder is the root for both data folders.
        string root = Path.GetDirectoryName(Sandbox.New().OutputDir)!;
        string from = Path.Combine(root, "CaptureBooth"), to = Path.Combine(root, "FennoRa");
        Directory.CreateDirectory(Path.Combine(from, "Outbox"));
        Directory.CreateDirectory(to);
        File.WriteAllText(Path.Combine(from, "capturebooth.license"), "licence");
        File.WriteAllText(Path.Combine(from, "Outbox", "job.json"), "{}");
        File.WriteAllText(Path.Combine(from, "credits.json"), "old");
        File.WriteAllText(Path.Combine(from, "half.part"), "");
        File.WriteAllText(Path.Combine(to, "credits.json"), "new");

        // Two files are copied: the licence under the new file name and the outbox job. The
        // existing credits file in the destination is not overwritten, and the .part file is
        // skipped. A marker is left in the source, and the source licence stays.
        Assert.Contains("copied 2 file(s)", Rebrand.MigrateData(from, to));
        Assert.Equal("licence", File.ReadAllText(Path.Combine(to, "fennora.license")));
        Assert.True(File.Exists(Path.Combine(to, "Outbox", "job.json")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "credits.json")));
        Assert.False(File.Exists(Path.Combine(to, "half.part")));
        Assert.True(File.Exists(Path.Combine(from, Rebrand.Marker)));
        Assert.True(File.Exists(Path.Combine(from, "capturebooth.license")));

        // With the marker present, a second run copies nothing and returns empty even though a
        // copied file is gone. A missing source also returns empty.
        File.Delete(Path.Combine(to, "fennora.license"));
        Assert.Equal("", Rebrand.MigrateData(from, to));
        Assert.False(File.Exists(Path.Combine(to, "fennora.license")));
        Assert.Equal("", Rebrand.MigrateData(Path.Combine(root, "none"), to));
    }
}
