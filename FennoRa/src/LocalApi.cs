/*
 * Serves a small token-protected HTTP API from a background thread. Start checks the settings,
 * binds an HttpListener to loopback or to every host name on the configured port, then loops on
 * GetContext and passes each request to Handle with settings read fresh. Handle checks the Bearer
 * token before anything else, forwards POST bodies for /mcp to Mcp.HandleHttp, and answers GET
 * /api/v1/status and /api/v1/stats with JSON built from the event log, outbox and credits. Stop
 * ends the listener, which also ends the request loop, and clears the static field so Start can
 * run again.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;

namespace FennoRa;

/// <summary>
/// The optional local API: /api/v1/status, /api/v1/stats and /mcp, behind a Bearer
/// token. Bound to this PC, or to the network when LAN access is on.
/// </summary>
internal static class LocalApi
{
    private static System.Net.HttpListener? listener;
    /// <summary>
    /// Human-readable state for display: "Off", the listening description, or the reason the
    /// listener failed to start.
    /// </summary>
    public static string Status { get; private set; } = "Off";

    public static void Start(Func<Settings> settings, string role)
    {
        var s = settings();
        // Does nothing when a listener already runs, the API is off, or the trimmed token is
        // shorter than 16 characters.
        if (listener != null || !s.ApiEnabled || s.ApiToken.Trim().Length < 16) return;

        var http = new System.Net.HttpListener();
        // "+" accepts any host name on the port, which is what LAN access needs; the other prefix
        // accepts only loopback requests.
        http.Prefixes.Add(s.ApiLan ? $"http://+:{s.ApiPort}/" : $"http://127.0.0.1:{s.ApiPort}/");
        try { http.Start(); }
        catch (HttpListenerException e)
        {
            Status = s.ApiLan
                ? $"Not started: {e.Message} (network access needs the URL reservation shown below)"
                : $"Not started: {e.Message} (the other FennoRa window may be serving it)";
            Program.Log($"api: {Status}");
            return;
        }

        // Kept only after Start succeeds, so a failed attempt leaves listener null and Start can
        // be tried again.
        listener = http;
        Status = $"Listening on {(s.ApiLan ? "the network" : "this PC")}, port {s.ApiPort} ({role})";
        Program.Log($"api: {Status}");
        var thread = new Thread(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Stop closes the listener, which ends the loop and the
                // thread.
                try { ctx = http.GetContext(); }
                catch (Exception) { break; }
                // Settings are read again for each request, so a changed token or output folder
                // applies without a restart.
                try { Handle(ctx, settings(), role); }
                catch (Exception e)
                {
                    Program.Log($"api: {e.Message}");
                    // A request whose handler threw is aborted instead of being left open; the
                    // loop then carries on with the next one.
                    try { ctx.Response.Abort(); }
                    catch (Exception) { /* ignore */ }
                }
            }
        }) { IsBackground = true, Name = "Local API" };
        thread.Start();
    }

    public static void Stop()
    {
        try { listener?.Stop(); }
        catch (Exception) { /* ignore */ }
        listener = null;
        Status = "Off";
    }

    private static void Handle(HttpListenerContext ctx, Settings s, string role)
    {
        var res = ctx.Response;
        // Writes one JSON body and closes the response, so each path below must call it once and
        // then return.
        void Json(int code, object body)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            res.StatusCode = code;
            res.ContentType = "application/json";
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        // The header must start with "Bearer " in exactly that case; a missing header becomes an
        // empty token, which never matches.
        var header = ctx.Request.Headers["Authorization"] ?? "";
        var presented = Encoding.UTF8.GetBytes(header.StartsWith("Bearer ")
            ? header[7..].Trim() : "");
        var expected = Encoding.UTF8.GetBytes(s.ApiToken.Trim());
        // Both tokens are compared as UTF-8 bytes in fixed time; a configured token shorter than
        // 16 bytes rejects every request.
        if (expected.Length < 16 || !CryptographicOperations.FixedTimeEquals(presented, expected))
        {
            Json(401, new { error = "A valid token is needed: Authorization: Bearer <token>" });
            return;
        }
        // A trailing slash is trimmed, so "/api/v1/stats/" routes the same as "/api/v1/stats".
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');

        if (path == "/mcp")
        {
            if (ctx.Request.HttpMethod != "POST")
            {
                res.AddHeader("Allow", "POST");
                Json(405, new { error = "POST a JSON-RPC message (MCP Streamable HTTP)" });
                return;
            }
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var response = Mcp.HandleHttp(s, body);
            // When the handler returns no reply, the request is answered with 202 and an empty
            // body.
            if (response == null)
            {
                res.StatusCode = 202;
                res.Close();
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(response);
            res.StatusCode = 200;
            res.ContentType = "application/json";
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
            return;
        }

        // Everything apart from /mcp is read-only; any method other than GET is refused before the
        // event log is read.
        if (ctx.Request.HttpMethod != "GET")
        {
            Json(405, new { error = "Read-only: GET only" });
            return;
        }
        var lines = EventLog.Read(s.OutputDir);
        switch (path)
        {
            case "/api/v1/status":
            {
                // Today's counts use only log lines whose date equals the PC's current date.
                var today = EventLog.Build(lines.Where(l => l.T.Date == DateTime.Today).ToList());
                var box = Outbox.All();
                var credits = Credits.Last();
                Json(200, new
                {
                    app = "FennoRa",
                    version = Program.Version,
                    role,
                    @event = s.EventName,
                    time = DateTimeOffset.Now.ToString("o"),
                    today = new { sessions = today.Sessions, prints = today.Prints, shares = today.Shares.Sum(x => x.Count) },
                    outbox = new { waiting = box.Count(j => j.Status == OutboxStatus.Waiting),
                                   held = box.Count(j => j.Status == OutboxStatus.Held),
                                   needsFix = box.Count(j => j.Status == OutboxStatus.NeedsFix),
                                   failed = box.Count(j => j.Status == OutboxStatus.Failed) },
                    lastRenderWithAi = credits == null ? null : new
                    { imagesCreated = credits.Ai, creditsUsed = credits.Text, at = credits.At.ToString("s") },
                });
                break;
            }
            case "/api/v1/stats":
            {
                DateTime day = default;
                var dayText = ctx.Request.QueryString["day"];
                // No day parameter means the whole log; a day that doesn't parse exactly as
                // yyyy-MM-dd gets a 400 and no report.
                if (dayText != null && !DateTime.TryParseExact(dayText, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out day))
                { Json(400, new { error = "day must be yyyy-MM-dd" }); return; }

                // With a valid day, only log lines dated that day are counted.
                var report = EventLog.Build(dayText == null
                    ? lines : lines.Where(l => l.T.Date == day.Date).ToList());
                Json(200, new
                {
                    period = dayText ?? "all",
                    sessions = report.Sessions,
                    modes = Pairs(report.Modes),
                    hours = Pairs(report.Hours),
                    prints = report.Prints,
                    copies = report.Copies,
                    printProblems = report.PrintProblems,
                    shares = Pairs(report.Shares),
                    delivered = report.Delivered,
                    failed = report.Failed,
                    undone = report.Undone,
                    qrCodes = report.QrCodes,
                    aiStyles = Pairs(report.AiStyles),
                    aiApproved = report.AiApproved,
                    aiRejected = report.AiRejected,
                    backgrounds = Pairs(report.Backgrounds),
                    filters = Pairs(report.Filters),
                    forms = report.Forms,
                    optIns = report.OptIns,
                    formsSkipped = report.FormsSkipped,
                });
                break;
            }
            default:
                // Unknown paths get a 404 that names the two supported routes.
                Json(404, new { error = "Not found. Try /api/v1/status or /api/v1/stats?day=yyyy-MM-dd" });
                break;
        }
    }

    /// <summary>Turns a tuple list into name/count objects.</summary>
    private static object Pairs(List<(string, int)> x) =>
        x.Select(p => new { name = p.Item1, count = p.Item2 }).ToArray();

    /// <summary>Long random token for the user to paste.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
