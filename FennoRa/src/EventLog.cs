/*
 * Keeps an append-only JSON Lines log of booth events and turns it into report figures. Emit and
 * Write add one line per event and then pass the same event to Webhooks. Read loads the lines
 * back, dropping any it cannot parse. Build turns them into the Report that Csv exports, and
 * Summarise turns the same lines into the shorter Stats. Every property value is compared as text
 * through Str, so what an event name and its props mean is fixed only by the string tests in Build
 * and Summarise.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FennoRa;

// The audit trail behind every number on the Reports screen. One line per thing that happened,
// written as the booth moves: a session began, a copy was printed, something went wrong.
// events.jsonl sits in the outputs folder.
internal sealed class EventLog : IEvents
{
	/// <summary>
	/// Called on every Emit rather than stored once, so a changed OutputDir takes effect from the
	/// next event.
	/// </summary>
	private readonly Func<Settings> settings;

	public EventLog(Func<Settings> settings) { this.settings = settings; }

	public void Emit(string sessionId, string name, object props = null)
		=> EventLog.Write(settings().OutputDir, sessionId, name, props);

	public static string FileIn(string folder) => Path.Combine(folder, "events.jsonl");

	public static void Write(string folder, string sessionId, string name, object props = null)
	{
		// The property is written as "event" (the @ only escapes the keyword), and t is local time
		// in the sortable "s" form, which Read later gives to DateTime.Parse.
		String line = JsonSerializer.Serialize(new { t = DateTime.Now.ToString("s"), session = sessionId, @event = name, props }) + "\n";
		// The lock serializes writers inside this process only. Up to four attempts are made: an
		// IOException on the first three waits 15 ms and retries, and on the fourth it falls to
		// the general catch and is only logged.
		lock (gate)
			for(int tries = 0; tries < 4; ++tries)
			{
				try
				{
					// Recreates the outputs folder if it is missing, so the first event after a
					// folder change still lands.
					Directory.CreateDirectory(folder);
					using FileStream file = new FileStream(FileIn(folder), FileMode.Append, FileAccess.Write, FileShare.Read);
					// If an interrupted write left no final newline, keep this event as its own
					// valid JSON line instead of concatenating it to the previous fragment.
					Boolean lineBreakNeeded = file.Length > 0 && LastByte(FileIn(folder)) != '\n';
					// Example: if the file ends in a broken fragment, the bytes become "\n" plus
					// the line, and the fragment stays as its own unparseable line, which Read
					// skips.
					Byte[] bytes = Encoding.UTF8.GetBytes((lineBreakNeeded ? "\n" : "") + line);
					file.Write(bytes, 0, bytes.Length);
					// Runs only after the bytes are written, so webhooks see only events that
					// reached the file.
					Webhooks.Event(folder, sessionId, name, props);
					return;
				}
				catch(IOException) when(tries < 3) { Thread.Sleep(15); }
				catch(Exception error) { Program.Log("events: " + error.Message); return; }
			}
	}

	/// <summary>
	/// Static, so all instances and direct callers of Write share it.
	/// </summary>
	private static readonly Object gate = new Object();

	/// <summary>
	/// Opens a second handle on the file that the append stream is holding; FileShare.ReadWrite
	/// here and FileShare.Read on the writer let both be open together.
	/// </summary>
	private static Int32 LastByte(String path)
	{
		using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		// An empty file counts as ending in a newline, so no separator is added.
		if(stream.Length == 0) return '\n';
		stream.Seek(-1, SeekOrigin.End);
		return stream.ReadByte();
	}

	// An unreadable or corrupt line is skipped rather than failing the whole read.
	public static List<Line> Read(String folder)
	{
		List<Line> lines = [];
		// A missing log yields an empty list, which Build and Summarise turn into all-zero
		// figures.
		if(!File.Exists(FileIn(folder))) return lines;
		String[] raw;
		// A file locked or unreadable at this moment gives an empty result rather than an error.
		try { raw = File.ReadAllLines(FileIn(folder)); }
		catch(IOException) { return lines; }
		foreach(String text in raw)
			try
			{
				// Blank lines, broken fragments and lines missing t, session or event all throw
				// here or on the next line and are dropped by the empty catch.
				JsonElement record = JsonDocument.Parse(text).RootElement;
				// Clone makes props independent of the parsed document. A line with no props keeps
				// a default element, which Str and OptedIn treat as having no values.
				lines.Add(new Line(DateTime.Parse(record.GetProperty("t").GetString()), record.GetProperty("session").GetString() ?? "", record.GetProperty("event").GetString() ?? "", record.TryGetProperty("props", out JsonElement props) ? props.Clone() : default));
			}
			catch(Exception) { }
		return lines;
	}

	/// <summary>
	/// Props may be an object, null or default; only an object yields values.
	/// </summary>
	public sealed record Line(DateTime T, String Session, String Event, JsonElement Props);

	// Everything the owner sees on the report, side by side; Csv() below exports it.
	public sealed record Report(Int32 Sessions, List<(String Mode, Int32 Count)> Modes, List<(String Hour, Int32 Count)> Hours, Int32 Prints, Int32 Copies, Int32 PrintProblems, List<(String Who, Int32 Count)> Shares, Int32 Delivered, Int32 Failed, Int32 Undone, Int32 QrCodes, List<(String AI, Int32 Count)> AiStyles, Int32 AiApproved, Int32 AiRejected, List<(String Background, Int32 Count)> Backgrounds, List<(String Filter, Int32 Count)> Filters, Int32 Forms, Int32 OptIns, Int32 FormsSkipped);

	// One row per number, under its section heading.
	public static String Csv(Report r, String title)
	{
		StringBuilder sb = new StringBuilder();
		// Text cells go through GuestData.Cell, while counts are written with invariant digits so
		// they do not depend on the machine's culture.
		void Row(String section, String item, Int32 count) => sb.AppendLine(GuestData.Cell(section) + "," + GuestData.Cell(item) + "," + count.ToString(CultureInfo.InvariantCulture));
		sb.AppendLine(GuestData.Cell(title));
		sb.AppendLine("\"Section\",\"Item\",\"Count\"");
		Row("Sessions", "Total", r.Sessions);
		foreach((String mode, Int32 n) in r.Modes) Row("Sessions by mode", mode, n);
		foreach((String hour, Int32 n) in r.Hours) Row("Sessions by hour", hour, n);
		Row("Prints", "Prints", r.Prints);
		Row("Prints", "Copies", r.Copies);
		Row("Prints", "Printer problems", r.PrintProblems);
		foreach((String who, Int32 n) in r.Shares) Row("Shared by", who, n);
		Row("Delivery", "Delivered", r.Delivered);
		Row("Delivery", "Failed", r.Failed);
		Row("Delivery", "Undone by guest", r.Undone);
		Row("QR codes", "Shown", r.QrCodes);
		foreach((String ai, Int32 n) in r.AiStyles) Row("AI styles sent", ai, n);
		Row("AI approval", "Approved", r.AiApproved);
		Row("AI approval", "Rejected", r.AiRejected);
		foreach((String background, Int32 n) in r.Backgrounds) Row("Green screen backgrounds", background, n);
		foreach((String filter, Int32 n) in r.Filters) Row("Filters", filter, n);
		Row("Guest form", "Completed", r.Forms);
		Row("Guest form", "Opted in", r.OptIns);
		Row("Guest form", "Skipped", r.FormsSkipped);
		return sb.ToString();
	}

	public static Report Build(IReadOnlyList<Line> lines)
	{
		List<Line> visits = lines.Where(l => l.Event == "SessionStarted").ToList();
		List<Line> sentOn = lines.Where(l => l.Event is "EmailSent" or "WhatsAppSent" or "SMSSent").ToList();
		// A queued value of JSON true reads as "True" through Str, the same as the string "True".
		// Hours lists only hours that had sessions, in ascending order, e.g. 9 and 14 give "09:00"
		// and "14:00". Copies that are not a whole number add 0. AI styles are counted from the
		// send events, not from the AI events.
		return new Report(visits.Count, Tally(visits.Select(l => Str(l, "mode") == "" ? "Other" : Str(l, "mode"))), visits.GroupBy(l => l.T.Hour).OrderBy(g => g.Key).Select(g => ($"{g.Key:00}:00", g.Count())).ToList(),
			lines.Count(l => l.Event == "PrintResult" && Str(l, "queued") == "True"), lines.Where(l => l.Event == "CopiesConfirmed").Sum(l => Int32.TryParse(Str(l, "copies"), out Int32 n) ? n : 0), lines.Count(l => l.Event == "PrintResult" && Str(l, "problem") != ""), Tally(sentOn.Select(l => l.Event == "EmailSent" ? "Email" : l.Event == "SMSSent" ? "Text" : "WhatsApp")), lines.Count(l => l.Event == "SendDelivered"), lines.Count(l => l.Event == "SendFailed"), lines.Count(l => l.Event == "SendUndone"), lines.Count(l => l.Event == "QRGenerated"), Tally(sentOn.Select(l => Str(l, "style"))), lines.Count(l => l.Event == "AiApproved"), lines.Count(l => l.Event == "AiRejected"), Tally(lines.Where(l => l.Event == "BackgroundSelected").Select(l => Str(l, "background"))), Tally(lines.Where(l => l.Event == "ContinueClicked").Select(l => Str(l, "filter")).Where(f => f != "" && f != "Colour")), lines.Count(l => l.Event == "FormCompleted"), lines.Count(l => l.Event == "FormCompleted" && OptedIn(l)), lines.Count(l => l.Event == "FormSkipped"));
	}

	/// <summary>
	/// TopFilter is null when no filter other than Colour was chosen. AvgResultSeconds is 0 when
	/// there is nothing to average.
	/// </summary>
	public sealed record Stats(Int32 Sessions, Dictionary<String, Int32> Modes, Int32 Prints, Int32 Copies, Int32 PrintProblems, Dictionary<String, Int32> Sends, Int32 Undone, (String Name, Int32 Count)? TopFilter, Double AvgResultSeconds, Int32 Delivered, Int32 Failed);

	public static Stats Summarise(IReadOnlyList<Line> lines)
	{
		// An empty mode is counted as "Other" before grouping, together with a mode named "Other".
		Dictionary<String, Int32> modes = lines.Where(l => l.Event == "SessionStarted").GroupBy(l => Str(l, "mode") is "" ? "Other" : Str(l, "mode")).ToDictionary(g => g.Key, g => g.Count());

		// Uses the same text test as Build, so Prints agrees between the two summaries.
		List<Line> printed = lines.Where(l => l.Event == "PrintResult" && Str(l, "queued") == "True").ToList();
		Int32 copies = lines.Where(l => l.Event == "CopiesConfirmed").Sum(l => Int32.TryParse(Str(l, "copies"), out Int32 n) ? n : 0);
		Int32 problems = lines.Count(l => l.Event == "PrintResult" && Str(l, "problem") != "");

		// Starting all three channels at zero means the screen shows every channel even when it
		// was never used.
		Dictionary<String, Int32> sends = new()
		{ ["Email"] = 0, ["WhatsApp"] = 0, ["Text"] = 0 };
		foreach(Line line in lines)
			if(line.Event is "EmailSent" or "WhatsAppSent" or "SMSSent")
				sends[line.Event == "EmailSent" ? "Email" : line.Event == "SMSSent" ? "Text" : "WhatsApp"]++;

		(String Name, Int32 Count)? topFilter = lines.Where(l => l.Event == "ContinueClicked" && Str(l, "filter") is { Length: > 0 } f && f != "Colour").GroupBy(l => Str(l, "filter")).OrderByDescending(g => g.Count()).Select(g => ((String Name, Int32 Count)?)(g.Key, g.Count())).FirstOrDefault();

		// Seconds from the result first being shown to Done, per session.
		Dictionary<String, DateTime> shown = lines.Where(l => l.Event == "ResultShown").GroupBy(l => l.Session).ToDictionary(g => g.Key, g => g.First().T);
		// Every DoneClicked in a session is timed against its first ResultShown. For example,
		// shown at 10:00:00 and done at 10:00:45 gives 45, and a Done logged before the result is
		// dropped as negative.
		List<Double> doneSeconds = lines.Where(l => l.Event == "DoneClicked" && shown.ContainsKey(l.Session)).Select(l => (l.T - shown[l.Session]).TotalSeconds).Where(s => s >= 0).ToList();

		// The session total counts every SessionStarted line, so it equals the sum of the mode
		// counts.
		return new Stats(lines.Count(l => l.Event == "SessionStarted"), modes, printed.Count, copies, problems, sends, lines.Count(l => l.Event == "SendUndone"), topFilter, doneSeconds.Count > 0 ? doneSeconds.Average() : 0, lines.Count(l => l.Event == "SendDelivered"), lines.Count(l => l.Event == "SendFailed"));
	}

	/// <summary>
	/// Empty keys are dropped and the rest are ordered by count, with ties kept in first-seen
	/// order. For example, "a", "b", "b", "" gives b 2 then a 1.
	/// </summary>
	internal static List<(String Name, Int32 Count)> Tally(IEnumerable<String> keys) => keys.Where(k => k != "").GroupBy(k => k).Select(g => (g.Key, Count: g.Count())).OrderByDescending(x => x.Count).ToList();

	/// <summary>
	/// Counts as opted in when any tick box in the answers array is JSON true, e.g. [false, true] is yes
	/// and ["true"] is not.
	/// </summary>
	internal static Boolean OptedIn(Line l) => l.Props.ValueKind == JsonValueKind.Object && l.Props.TryGetProperty("answers", out JsonElement flags) && flags.ValueKind == JsonValueKind.Array && flags.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.True);

	// Values are read as text whatever they were written as ("450" and 450 are the same fact).
	internal static String Str(Line l, String name) => l.Props.ValueKind == JsonValueKind.Object && l.Props.TryGetProperty(name, out JsonElement e) ? e.ToString() : "";
}
