using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FennoRa;

/// <summary>Lets the operator know about booth moments as they happen, by posting them to the
/// operator's webhook address.
///
/// A receiver that is down or slow must not hold up the caller, so the moments are queued here
/// and posted by one background thread.</summary>
internal static class Webhooks
{
    private static Func<Settings>? settings;

    public static void Start(Func<Settings> s)
    {
        // Only the first call sets the settings and starts the worker, so there's never more than
        // one posting thread.
        if (settings is not null)
            return;
        settings = s;
        new Thread(Worker) { IsBackground = true, Name = "Webhooks" }.Start();
    }

    /// <summary>Why a saved address isn't one we'll call; null when the address is fine. Only
    /// https is accepted, or plain http to this machine.</summary>
    public static string? UrlProblem(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return "That isn't a web address.";
        if (uri.Scheme == Uri.UriSchemeHttps)
            return null;
        // Plain http is allowed only to a loopback host, for a receiver on this machine.
        if (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
            return "The webhook address must start with https://";
        return null;
    }

    /// <summary>Queue <paramref name="props"/> to go to the operator's webhook, if one is set.</summary>
    public static void Event(string folder, string sessionId, string name, object? props)
    {
        var s = settings?.Invoke();
        // With no usable address the event is dropped here, not queued.
        if (s is null || s.WebhookUrl.Trim() == "" || UrlProblem(s.WebhookUrl) is not null)
            return;
        JsonElement? answers = null;
        if (name == "FormCompleted" && s.WebhookFormAnswers)
        {
            // The answers are read from the session's form.json.
            try
            {
                var file = Path.Combine(folder, sessionId, "form.json");
                if (File.Exists(file))
                {
                    using var form = JsonDocument.Parse(File.ReadAllText(file));
                    answers = form.RootElement.GetProperty("answers").Clone();
                }
            }
            catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException)
            {
                Program.Log("webhook: form answers: " + e.Message);
            }
        }
        // The body is built now, so its time, settings and id reflect the moment, not when it's
        // posted.
        queue.Add((s.WebhookUrl.Trim(), s.WebhookSecret, name, Body(s, name, sessionId, props, answers)));
    }

    private static string Body(Settings s, string name, string sessionId, object? props, object? answers)
        => JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString("N"),                // the same on every retry of this body
            @event = name,
            session = sessionId,
            at = DateTimeOffset.Now.ToString("o"),
            eventName = s.EventName,
            product = "FennoRa",
            version = Program.Version,
            data = props,
            answers,
        });

    /// <summary>The value placed in <c>X-FennoRa-Signature</c>: the body, HMAC-SHA256 with the
    /// shared secret, lower-case hex, with a <c>sha256=</c> prefix.</summary>
    public static string Signature(string secret, string body)
        => "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

    /// <summary>
    /// Unbounded: while the worker sleeps through retries, new events wait behind it in order.
    /// </summary>
    private static readonly BlockingCollection<(string Url, string Secret, string Event, string Body)> queue = [];

    /// <summary>Wait between tries when a receiver can't be reached. Settable so a test isn't made
    /// to wait for the real schedule.</summary>
    public static TimeSpan[] RetryDelays { get; set; } = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    /// <summary>POST once. Returns null if it landed, otherwise what went wrong.</summary>
    private static string? Post(string url, string secret, string name, string body)
    {
        try
        {
            // The ten-second timeout limits each try, so a hung receiver costs at most about ten
            // seconds plus the retry delay.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // The event name is also sent as a header, so a receiver can route without
            // parsing the body.
            req.Headers.Add("X-FennoRa-Event", name);
            // An empty secret sends no signature header at all.
            if (secret != "")
                req.Headers.Add("X-FennoRa-Signature", Signature(secret, body));
            req.Headers.UserAgent.ParseAdd("FennoRa/" + Program.Version.TrimStart('V'));
            using var resp = client.Send(req);
            return resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode}";
        }
        catch (Exception e)
        {
            // Uses the inner exception's message where there is one, which usually says why the
            // connection failed.
            return (e.InnerException ?? e).Message;
        }
    }

    private static void Worker()
    {
        foreach (var (url, secret, name, body) in queue.GetConsumingEnumerable())
        {
            var error = Post(url, secret, name, body);
            // A receiver that is briefly unreachable misses the moment unless we try again:
            // one retry after each of the delays, then give it up and log it.
            for (var i = 0; error is not null && i < RetryDelays.Length; i++)
            {
                Thread.Sleep(RetryDelays[i]);
                error = Post(url, secret, name, body);
            }
            if (error is not null)
                Program.Log($"webhook: {name} not delivered after {RetryDelays.Length + 1} tries: {error}");
        }
    }

    /// <summary>Test the configured webhook and return any problem, or null if it reached the
    /// receiver. Bypasses the queue so an admin sees the result of their test sending — and uses
    /// the saved secret, which is what a receiver will check against.</summary>
    public static string? Test(Settings s)
        => UrlProblem(s.WebhookUrl) ?? Post(s.WebhookUrl.Trim(), s.WebhookSecret, "Test", Body(s, "Test", "test", new { message = "Hello from FennoRa" }, null));
}
