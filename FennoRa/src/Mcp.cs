/*
 * Answers JSON-RPC requests from an MCP client, either one per line from a text stream or one per
 * HTTP body, and both paths go through the same handler, which dispatches on the method name.
 * Messages without an id get no reply, and input that fails to parse gets a -32700 error with a
 * null id. A tool call looks up the fixed tool table, runs that tool's delegate with the settings
 * and the arguments object, and wraps the returned object as indented JSON text. The tools read
 * the event log, the outbox and the credit record, and shape counts into anonymous objects.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FennoRa;

// An MCP server for the booth: JSON-RPC over stdin/stdout (one message per
// line), or JSON-RPC over HTTP. Read-only facts only: status, event statistics,
// stuck messages. It never returns guest contact details and has no tool that
// changes anything.
internal static class Mcp
{
    /// <summary>
    /// Order matters: the first entry is the newest and is the fallback in initialize when the
    /// client asks for a version that is not listed.
    /// </summary>
    static readonly string[] Versions = { "2025-06-18", "2025-03-26", "2024-11-05" };

    /// <summary>
    /// The array order is the order shown by tools/list. tools/call matches names exactly and
    /// case-sensitively, and each Run delegate always gets a non-null arguments object.
    /// </summary>
    static readonly Tool[] Tools =
    {
        new("booth_status", "This booth right now: app version, event name, today's sessions, prints and shares, the outbox (waiting / held for approval / needs a fix / failed) and the FennoRa credit balance.",
            NoArgs(), (s, _) => Status(s)),
        new("event_stats", "Event statistics from the booth's event log for one day or all days: sessions by mode, busiest hours, prints and copies, shares by channel, delivery, QR codes, AI styles sent, AI approvals, green screen backgrounds, filters and guest form completions / opt-ins. Counts only.",
            DayArg(), (s, a) => Stats(s, a)),
        new("list_days", "The days that have sessions in the event log, newest first, with the session count for each.",
            NoArgs(), (s, _) => Days(s)),
        new("outbox_problems", "Guests' messages and AI photos that are stuck: waiting for approval, needing a contact fixed, or failed, with the reason (contact details removed).",
            NoArgs(), (s, _) => Problems(s)),
    };

    public static int Serve(Settings s, TextReader input, TextWriter output)
    {
        Program.Log("mcp: started");
        // Reads until the stream ends, taking one request per line.
        for (var line = input.ReadLine(); line is not null; line = input.ReadLine())
        {
            // Lines that are empty or only whitespace are skipped with no reply, not answered as
            // parse errors.
            if (line.Trim() == "") continue;
            JsonNode? reply;
            // Valid JSON that is not an object (an array, a bare value or null) gets the same parse
            // error as broken JSON, with a null id.
            try { reply = Handle(s, JsonNode.Parse(line) as JsonObject ?? throw new JsonException("Not a JSON object")); }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            { reply = Error(null, -32700, "Parse error"); }
            if (reply is null) continue;                 // a notification, nothing comes back
            // ToJsonString writes compact JSON with no line breaks, so each reply stays on one
            // line to match the line framing. The flush lets the client read the reply before the
            // next request arrives.
            output.WriteLine(reply.ToJsonString());
            output.Flush();
        }
        Program.Log("mcp: stopped");
        // Returns 0 once the input reaches its end.
        return 0;
    }

    // The same server over HTTP. Same tools, same JSON-RPC: no sessions, no
    // streaming, just one POST, one answer. Null for a notification.
    public static string? HandleHttp(Settings s, string body)
    {
        // Follows the same parse rules as Serve, so an empty body also gets the parse error. A
        // notification comes back as null through the null-conditional call.
        try { return Handle(s, JsonNode.Parse(body) as JsonObject ?? throw new JsonException("Not a JSON object"))?.ToJsonString(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        { return Error(null, -32700, "Parse error").ToJsonString(); }
    }

    // The reply for one JSON-RPC request, or null for a notification.
    static JsonObject? Handle(Settings s, JsonObject msg)
    {
        // The id is cloned because a JsonNode can belong to only one parent, and putting the
        // original into the reply while msg still holds it would throw. An id that is JSON null
        // counts as missing, so that message is treated as a notification.
        var id = msg["id"]?.DeepClone();
        // A method that is not a string makes GetValue throw InvalidOperationException, which the
        // callers turn into a parse error. This happens before the id check, so even a
        // notification like that gets a reply.
        var method = msg["method"]?.GetValue<string>() ?? "";
        if (id == null) return null;   // a notification (client said e.g. "initialized"): nothing back

        // When params is missing or is not an object, an empty object is used, so later lookups
        // just give null.
        var p = msg["params"] as JsonObject ?? new JsonObject();
        switch (method)
        {
            case "initialize":
                // Begin with the client's own version if we know it, else our newest.
                var asked = p["protocolVersion"]?.GetValue<string>() ?? "";
                // The client's version is echoed back only if it is listed, and any other value
                // gets the first entry. The server version is Program.Version with any leading 'V'
                // characters trimmed off.
                return Result(id, new()
                {
                    ["protocolVersion"] = Versions.Contains(asked) ? asked : Versions[0],
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject
                    {
                        ["name"] = "fennora",
                        ["version"] = Program.Version.TrimStart('V'),
                    },
                    ["instructions"] = "Read-only facts about this photo booth: status, event statistics and stuck messages. No guest contact details are ever returned.",
                });

            case "ping":
                // ping answers with an empty result object.
                return Result(id, new());

            case "tools/list":
                return Result(id, new()
                {
                    ["tools"] = new JsonArray(Tools.Select(t => (JsonNode)new JsonObject
                    {
                        // Each schema is deep-cloned because the stored schema would otherwise
                        // take this reply as its parent, and a second tools/list would then throw.
                        // Every tool is marked with readOnlyHint.
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["inputSchema"] = t.Schema.DeepClone(),
                        ["annotations"] = new JsonObject { ["readOnlyHint"] = true },
                    }).ToArray()),
                });

            case "tools/call":
            {
                // This line is outside the try below, so a non-string name passes out of Handle as
                // InvalidOperationException and the callers answer it as a parse error.
                var name = p["name"]?.GetValue<string>() ?? "";
                var tool = Tools.FirstOrDefault(t => t.Name == name);
                // An unknown tool is a JSON-RPC error, not a tool result with isError.
                if (tool == null) return Error(id, -32602, "Unknown tool: " + name);
                try
                {
                    // Arguments that are missing or not an object become an empty object, which
                    // makes "day" read as left out.
                    var data = tool.Run(s, p["arguments"] as JsonObject ?? new JsonObject());
                    // The tool's object is serialized as indented JSON and sent back as a single
                    // text content item.
                    return Result(id, new()
                    {
                        ["content"] = new JsonArray(new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }),
                        }),
                    });
                }
                // An argument of the wrong JSON type (a number for "day") is a tool error as well.
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                {
                    // A failing tool still produces a JSON-RPC result, flagged with isError and
                    // carrying the exception message as text. Exception types other than these two
                    // pass out of Handle.
                    return Result(id, new()
                    {
                        ["isError"] = true,
                        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = e.Message }),
                    });
                }
            }

            default:
                // Any method not handled above gets -32601 with the method name included.
                return Error(id, -32601, "Method not found: " + method);
        }
    }

    /// <summary>
    /// The id may be null, and a null id is written out as JSON null.
    /// </summary>
    static JsonObject Result(JsonNode? id, JsonObject result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["result"] = result,
    };

    /// <summary>
    /// Parse errors pass a null id here because no request id could be read.
    /// </summary>
    static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    record Tool(string Name, string Description, JsonObject Schema, Func<Settings, JsonObject, object?> Run);

    /// <summary>
    /// The schema for tools that take no arguments: an object with no properties.
    /// </summary>
    static JsonObject NoArgs() => new() { ["type"] = "object", ["properties"] = new JsonObject() };

    /// <summary>
    /// "day" is not marked as required, so leaving it out is valid and means every day.
    /// </summary>
    static JsonObject DayArg() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["day"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "A day as yyyy-MM-dd, \"today\", or leave out for every day",
            },
        },
    };

    // Name / count pairs as plain objects for the JSON answer.
    internal static object Counts(List<(string, int)> x) =>
        x.Select(p => new { name = p.Item1, count = p.Item2 }).ToArray();

    static object Status(Settings s)
    {
        // Keeps only the log entries whose timestamp falls on today's local date, then builds the
        // summary from them.
        var today = EventLog.Build(
            EventLog.Read(s.OutputDir).Where(l => l.T.Date == DateTime.Today).ToList());
        // Each outbox status is counted separately, and statuses other than these four are not
        // shown.
        var jobs = Outbox.All();
        var credits = Credits.Last();
        // Shares are summed across all channels into one number. If there is no credit record,
        // credits is null.
        return new
        {
            booth = "FennoRa",
            version = Program.Version,
            eventName = s.EventName,
            now = DateTime.Now.ToString("ddd d MMM yyyy HH:mm"),
            today = new { sessions = today.Sessions, prints = today.Prints, shares = today.Shares.Sum(x => x.Count) },
            outbox = new
            {
                waiting = jobs.Count(j => j.Status == OutboxStatus.Waiting),
                waitingForApproval = jobs.Count(j => j.Status == OutboxStatus.Held),
                needsFix = jobs.Count(j => j.Status == OutboxStatus.NeedsFix),
                failed = jobs.Count(j => j.Status == OutboxStatus.Failed),
            },
            credits = credits == null ? null : new
            {
                balance = credits.Ai,
                summary = credits.Text,
                photos = credits.Ai / Credits.PerPhoto(s),
                asOf = credits.At.ToString("ddd HH:mm"),
            },
            turnedOn = new { ai = s.AiReady, aiModeration = s.AiModeration, greenScreen = s.GreenScreen, form = s.FormEnabled, printing = s.PrintingEnabled },
        };
    }

    static object Stats(Settings s, JsonObject args)
    {
        // A missing day, "" and "all" all mean every day, and "today" means the local date.
        // Anything else must match yyyy-MM-dd exactly, so a date written without leading zeros
        // throws ArgumentException, which reaches the client as an isError result.
        DateTime? day = args["day"]?.GetValue<string>() switch
        {
            null or "" or "all" => null,
            "today" => DateTime.Today,
            var raw => DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                              System.Globalization.DateTimeStyles.None, out var d)
                ? d
                : throw new ArgumentException("day must be yyyy-MM-dd, \"today\" or left out"),
        };
        var all = EventLog.Read(s.OutputDir);
        // Only the date parts are compared, so every entry from that day counts whatever its time.
        var inDay = day == null ? all : all.Where(l => l.T.Date == day.Value.Date).ToList();
        var r = EventLog.Build(inDay);
        // The period is the day as yyyy-MM-dd, or "all days".
        return new
        {
            period = day?.ToString("yyyy-MM-dd") ?? "all days",
            sessions = r.Sessions,
            modes = Counts(r.Modes),
            hours = Counts(r.Hours),
            prints = r.Prints,
            copies = r.Copies,
            printProblems = r.PrintProblems,
            shares = Counts(r.Shares),
            delivered = r.Delivered,
            failed = r.Failed,
            undone = r.Undone,
            qrCodes = r.QrCodes,
            aiStyles = Counts(r.AiStyles),
            aiApproved = r.AiApproved,
            aiRejected = r.AiRejected,
            backgrounds = Counts(r.Backgrounds),
            filters = Counts(r.Filters),
            forms = new { completions = r.Forms, optIns = r.OptIns, skipped = r.FormsSkipped },
        };
    }

    /// <summary>
    /// Only SessionStarted entries are counted, grouped by calendar date with the newest first. The
    /// day name is formatted in the current culture.
    /// </summary>
    static object Days(Settings s) =>
        EventLog.Read(s.OutputDir)
            .Where(l => l.Event == "SessionStarted")
            .GroupBy(l => l.T.Date)
            .OrderByDescending(g => g.Key)
            .Select(g => new { date = g.Key.ToString("yyyy-MM-dd"), day = g.Key.ToString("dddd"), sessions = g.Count() })
            .ToArray();

    /// <summary>
    /// Waiting jobs are left out. The default arm of the status switch only ever sees Failed,
    /// because of the filter above it.
    /// </summary>
    static object Problems(Settings s) =>
        Outbox.All()
            .Where(j => j.Status is OutboxStatus.NeedsFix or OutboxStatus.Failed or OutboxStatus.Held)
            .OrderByDescending(j => j.Created)
            .Select(j => new
            {
                id = j.Id,
                when = j.Created.ToString("ddd d MMM HH:mm"),
                status = j.Status switch { OutboxStatus.NeedsFix => "needs a contact fixed", OutboxStatus.Held => "waiting for approval", _ => "failed" },
                aiStyle = j.AiStyle == "" ? null : j.AiStyle,                 // our word for the look, never the photo or the prompt
                reason = Outbox.Scrub(j.Error),
                messages = j.Messages.Where(m => !m.Sent).Select(m => new { channel = m.Channel, reason = Outbox.Scrub(m.Error) }).ToArray(),
            })
            .ToArray();
}
