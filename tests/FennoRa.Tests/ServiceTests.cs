/*
 * Runs the webhook worker, the local HTTP API and the MCP server against the loopback fakes and
 * sandbox folders from the helpers, then checks what comes out on the wire. The webhook worker
 * reads its settings through a lambda over the static `hooks` field, so each test swaps that field
 * in and puts a blank one back in `finally` so later events aren't posted to a closed receiver.
 * The API tests start the listener on a free port and stop it in `finally`. The MCP tests feed
 * newline-separated requests through a `StringReader` and parse each output line as one JSON
 * reply.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FennoRa.Tests;

/// <summary>Webhooks, the local HTTP API and the MCP server, started as Program.Main starts them.</summary>
public class ServiceTests
{
    /// <summary>What the webhook worker reads; the worker starts once, so every test hands it the settings through here.</summary>
    static Settings hooks = new();

    /// <summary>
    /// Sets `hooks` before calling Start; the lambda reads the field on every use, so a later test
    /// that replaces `hooks` redirects the same running worker.
    /// </summary>
    static Settings Hooked(string url, string secret)
    {
        var s = Sandbox.New();
        s.WebhookUrl = url; s.WebhookSecret = secret;
        hooks = s;
        Webhooks.Start(() => hooks);
        return s;
    }

    [Fact]
    public void Webhooks_AnEventReachesTheReceiver_SignedWithTheSecret()
    {
        // Created before the settings so its URL exists; `using` closes its listener only after
        // the `finally` has cleared `hooks`.
        using var receiver = new HttpReceiver();
        var s = Hooked(receiver.Url, "s3cret");
        try
        {
            new EventLog(() => s).Emit("20261213_120000", "SessionStarted", new { mode = "Strip" });
            var (headers, body) = receiver.Next();
            // Recomputes the expected header as lowercase hex HMAC-SHA256 of the body bytes
            // exactly as received, keyed with the secret, prefixed "sha256=".
            string signature = "sha256=" + Convert.ToHexString(HMACSHA256.HashData("s3cret"u8.ToArray(), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
            Assert.Equal(signature, headers["X-FennoRa-Signature"]);
            Assert.Equal("SessionStarted", headers["X-FennoRa-Event"]);
            var json = JsonDocument.Parse(body).RootElement;
            Assert.Equal(("20261213_120000", "Strip"), (json.GetProperty("session").GetString(), json.GetProperty("data").GetProperty("mode").GetString()));
        }
        finally { hooks = new(); }
    }

    [Fact]
    public void Webhooks_RetryTheSameBodyAfterAFailure_OnlyToSafeAddresses()
    {
        Assert.NotNull(Webhooks.UrlProblem("http://example.com/hook"));
        Assert.NotNull(Webhooks.UrlProblem("not an address"));
        Assert.Null(Webhooks.UrlProblem("https://example.com/hook"));
        var delays = Webhooks.RetryDelays;
        // A single 20 ms delay makes the retry arrive well inside the ten-second wait of `Next`;
        // the static list is restored in `finally`.
        Webhooks.RetryDelays = [TimeSpan.FromMilliseconds(20)];
        // Answers the first request with 500 and every later one with 200, so exactly one retry is
        // expected.
        using var receiver = new HttpReceiver(500);
        // An empty secret, checked below by the absent signature header.
        var s = Hooked(receiver.Url, "");
        try
        {
            EventLog.Write(s.OutputDir, "20261213_120000", "DoneClicked");
            var first = receiver.Next();
            var again = receiver.Next();
            Assert.Equal(first.Body, again.Body);
            Assert.Null(again.Headers["X-FennoRa-Signature"]);
        }
        finally { hooks = new(); Webhooks.RetryDelays = delays; }
    }

    /// <summary>
    /// The lambda captures `live`, and the API is told "operator" as passed here.
    /// </summary>
    static Settings Api(out string url)
    {
        var s = Sandbox.New();
        s.ApiEnabled = true; s.ApiToken = "0123456789abcdef-token"; s.ApiPort = Sandbox.FreePort();
        url = $"http://127.0.0.1:{s.ApiPort}";
        var live = s;
        LocalApi.Start(() => live, "operator");
        return s;
    }

    /// <summary>
    /// An empty token sends no Authorization header; the synchronous `Send` and `.Result` keep each
    /// call blocking.
    /// </summary>
    static (HttpStatusCode, string) Call(HttpClient http, HttpMethod method, string url, string token, string? body = null)
    {
        using var req = new HttpRequestMessage(method, url);
        if (token != "") req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = http.Send(req);
        return (res.StatusCode, res.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void LocalApi_StatusNeedsTheToken_AndGivesTheBoothsFigures()
    {
        var s = Api(out string url);
        try
        {
            // One session start and one print under session "a" give today's figures 1 and 1; the
            // outbox send below leaves 1 waiting.
            EventLog.Write(s.OutputDir, "a", "SessionStarted", new { mode = "Single Shot" });
            EventLog.Write(s.OutputDir, "a", "PrintResult", new { queued = true, problem = (string?)null });
            Outbox.Send(Sandbox.Session(s, DateTime.Now), "Email", "guest@example.com");
            using var http = new HttpClient();
            // A missing token and a wrong token of the same length are both refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Call(http, HttpMethod.Get, url + "/api/v1/status", "").Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, Call(http, HttpMethod.Get, url + "/api/v1/status", "0123456789abcdef-wrong").Item1);
            var (code, body) = Call(http, HttpMethod.Get, url + "/api/v1/status", s.ApiToken);
            Assert.Equal(HttpStatusCode.OK, code);
            var json = JsonDocument.Parse(body).RootElement;
            Assert.Equal((1, 1), (json.GetProperty("today").GetProperty("sessions").GetInt32(), json.GetProperty("today").GetProperty("prints").GetInt32()));
            Assert.Equal(1, json.GetProperty("outbox").GetProperty("waiting").GetInt32());
        }
        finally { LocalApi.Stop(); }
    }

    [Fact]
    public void LocalApi_RoutesStatsAndMcp_AndRefusesTheRest()
    {
        var s = Api(out string url);
        try
        {
            EventLog.Write(s.OutputDir, "a", "SessionStarted", new { mode = "Strip" });
            using var http = new HttpClient();
            string token = s.ApiToken;
            // The trailing slash still routes to stats, and with no `day` the period is "all".
            var (code, body) = Call(http, HttpMethod.Get, url + "/api/v1/stats/", token);
            var stats = JsonDocument.Parse(body).RootElement;
            Assert.Equal((HttpStatusCode.OK, "all", 1), (code, stats.GetProperty("period").GetString(), stats.GetProperty("sessions").GetInt32()));
            // A day written as dd-MM-yyyy is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(http, HttpMethod.Get, url + "/api/v1/stats?day=13-12-2026", token).Item1);
            Assert.Equal(HttpStatusCode.NotFound, Call(http, HttpMethod.Get, url + "/api/v1/other", token).Item1);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Call(http, HttpMethod.Post, url + "/api/v1/status", token, "{}").Item1);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Call(http, HttpMethod.Get, url + "/mcp", token).Item1);
            (code, body) = Call(http, HttpMethod.Post, url + "/mcp", token, """{"jsonrpc":"2.0","id":7,"method":"ping"}""");
            // The `ping` reply echoes the request id 7.
            Assert.Equal((HttpStatusCode.OK, 7), (code, JsonDocument.Parse(body).RootElement.GetProperty("id").GetInt32()));
            // A notification has no id, so the answer is 202 Accepted with no JSON-RPC reply.
            Assert.Equal(HttpStatusCode.Accepted, Call(http, HttpMethod.Post, url + "/mcp", token, """{"jsonrpc":"2.0","method":"notifications/initialized"}""").Item1);
        }
        finally { LocalApi.Stop(); }
    }

    /// <summary>
    /// `Mcp.Serve` reads until input ends and must return 0; each non-empty output line is parsed
    /// as a separate reply.
    /// </summary>
    static List<JsonElement> Serve(Settings s, params string[] lines)
    {
        var output = new StringWriter();
        Assert.Equal(0, Mcp.Serve(s, new StringReader(string.Join("\n", lines)), output));
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    [Fact]
    public void Mcp_AnswersInitializeAndEventStats()
    {
        var s = Sandbox.New();
        // Two sessions in GIF mode and one email share, so the stats expected below are 2
        // sessions, GIF 2 and Email 1.
        EventLog.Write(s.OutputDir, "a", "SessionStarted", new { mode = "GIF" });
        EventLog.Write(s.OutputDir, "b", "SessionStarted", new { mode = "GIF" });
        EventLog.Write(s.OutputDir, "b", "EmailSent");
        var replies = Serve(s,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"event_stats","arguments":{"day":"today"}}}""");
        // Three requests but two replies, because the notification gets no answer.
        Assert.Equal(2, replies.Count);
        Assert.Equal("2025-03-26", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        // The tool result carries its stats as a JSON string inside `content[0].text`, parsed a
        // second time here.
        var stats = JsonDocument.Parse(replies[1].GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        Assert.Equal(2, stats.GetProperty("sessions").GetInt32());
        Assert.Equal(("GIF", 2), (stats.GetProperty("modes")[0].GetProperty("name").GetString(), stats.GetProperty("modes")[0].GetProperty("count").GetInt32()));
        Assert.Equal(("Email", 1), (stats.GetProperty("shares")[0].GetProperty("name").GetString(), stats.GetProperty("shares")[0].GetProperty("count").GetInt32()));
    }

    [Fact]
    public void Mcp_ParseUnknownAndBadArgumentErrors()
    {
        // The blank line gets no reply, so the five replies map to: "not json" and "[1]" as parse
        // errors (-32700), the unknown tool as invalid params (-32602), the unknown method as
        // method-not-found (-32601), and the bad day as replies[4].
        var replies = Serve(Sandbox.New(),
            "not json", "", "[1]",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"delete_everything"}}""",
            """{"jsonrpc":"2.0","id":4,"method":"resources/list"}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"event_stats","arguments":{"day":"13/12/2026"}}}""");
        Assert.Equal(new[] { -32700, -32700, -32602, -32601 }, replies.Take(4).Select(r => r.GetProperty("error").GetProperty("code").GetInt32()));
        // A parse error has no readable id, so its reply carries a JSON null id.
        Assert.Equal(JsonValueKind.Null, replies[0].GetProperty("id").ValueKind);
        // A bad argument to a known tool is a tool result flagged `isError`, not a JSON-RPC error.
        Assert.True(replies[4].GetProperty("result").GetProperty("isError").GetBoolean());
    }
}
