using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace FennoRa;

/// <summary>
/// Talk to the FennoRa portal for AI renders and SMS (v2.37).
///
/// FennoRa holds the provider keys and a cap of images per licence, so the booth software
/// makes no call to the AI provider or SMS API itself. The user never sees any of that: a prompt and
/// some photos go up, an image or "sent" comes back.
/// </summary>
internal static class Portal
{
    /// <summary>The portal's address with no trailing slash. It must be https; UrlProblem enforces that.</summary>
    public static string Base(Settings s) => s.PortalUrl.Trim().TrimEnd('/');

    /// <summary>
    /// Why the portal address isn't usable, or null if it is. https is required everywhere except
    /// a portal running on this same machine, which is how the test tools run.
    /// </summary>
    private static string? UrlProblem(Settings s)
    {
        var b = Base(s);
        // Any https address is accepted. The http forms below pass only for a portal on this
        // machine.
        if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        if (b.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)
         || b.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)) return null;   // a portal on this machine
        return "The FennoRa portal address must start with https://";
    }

    /// <summary>Every request carries this booth's key. It is what the portal matches against the licence.</summary>
    private static HttpClient Client(Settings s, TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        // The version is sent without a leading 'V', e.g. "V2.49" becomes "FennoRa/2.49".
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"FennoRa/{Program.Version.TrimStart('V')}");
        // With no key the request goes out without Authorization. Render and Sms refuse before
        // this point, but Release does not.
        if (s.BoothKey.Trim() != "")
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", s.BoothKey.Trim());
        return http;
    }

    /// <summary>
    /// A job id that is the same every time the booth retries the same job. The portal spends a credit
    /// once per id, so a retry after a dropped connection does not spend another.
    ///
    /// Built from the parts the caller passes, hashed, behind a cleaned-up prefix.
    /// </summary>
    public static string JobId(string prefix, params string[] parts)
    {
        // The job id must depend only on the parts, so a retry of the same job repeats it exactly.
        // Parts are joined with "|", hashed with SHA-256, and the first 16 hex digits are kept in
        // lower case. For example, prefix "ai render!" gives "airender-" followed by 16 hex
        // digits.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).Substring(0, 16).ToLowerInvariant();
        // Only ASCII letters, digits, '-', '.' and '_' survive, so the id is safe in JSON and in
        // logs. A prefix with none of these leaves just "-" and the hash.
        var safe = new string(prefix.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
        // The prefix is capped at 60 characters, so an id is never longer than 77 (60 + 1 + 16).
        return (safe.Length > 60 ? safe.Substring(0, 60) : safe) + "-" + h;
    }

    /// <summary>
    /// Ask FennoRa to turn one or more photos into an image. <paramref name="image"/> is the picture (null
    /// on failure). Returns null on success, else the sentence to show.
    /// </summary>
    public static string? Render(Settings s, string jobId, string prompt, IEnumerable<byte[]> jpegs, string ratio, out byte[]? image)
    {
        // Cleared first, so every early return and every caught failure leaves image null.
        image = null;
        var urlProblem = UrlProblem(s);
        if (urlProblem != null) return urlProblem;
        // This is checked before any network call, so a booth with no key gets a clear instruction
        // instead of a portal refusal.
        if (s.BoothKey.Trim() == "") return "Add this booth's key on Licence › FennoRa account first.";
        try
        {
            using var http = Client(s, TimeSpan.FromMinutes(4));   // an image can take over a minute end to end

            var body = new
            {
                job_id = jobId,
                prompt,
                images = jpegs.Select(Convert.ToBase64String).ToArray(),   // every photo, in order
                ratio,
                quality = s.AiImageSize,
                model = s.AiModel.Trim()
            };
            // This blocks the calling thread until the portal answers or the 4-minute timeout
            // ends.
            using var resp = http.PostAsJsonAsync($"{Base(s)}/api/v1/ai/render", body).Result;
            var text = resp.Content.ReadAsStringAsync().Result;

            if (!resp.IsSuccessStatusCode)
                return Problem(resp, text);

            var doc = System.Text.Json.JsonDocument.Parse(text).RootElement;
            var b64 = doc.GetProperty("image").GetString() ?? "";
            image = Convert.FromBase64String(b64);
            var credits = doc.GetProperty("credits");
            Program.Log($"portal: AI render {jobId} charged {Int(doc, "charged")}, {Int(credits, "ai")} AI credits left");
            // The balance the portal returns with the render is stored, so the cached credits
            // follow every charge.
            FennoRa.Credits.Save(Int(credits, "ai"), Int(credits, "text"));
            return null;
        }
        catch (Exception ex)
        {
            Program.Log("portal ai: " + ex.Message);
            // .Result wraps failures in AggregateException, so the inner exception carries the
            // real cause worth showing.
            return "Couldn't reach FennoRa: " + (ex.InnerException ?? ex).Message;
        }
    }

    /// <summary>Send the print-page text to one number. Returns null on success, else the sentence to show.</summary>
    public static string? Sms(Settings s, string jobId, string to, string text)
    {
        var urlProblem = UrlProblem(s);
        if (urlProblem != null) return urlProblem;
        if (s.BoothKey.Trim() == "") return "Add this booth's key on Licence › FennoRa account first.";
        try
        {
            using var http = Client(s, TimeSpan.FromSeconds(30));
            var body = new { job_id = jobId, to, text };
            using var resp = http.PostAsJsonAsync($"{Base(s)}/api/v1/sms/send", body).Result;
            var reply = resp.Content.ReadAsStringAsync().Result;
            return resp.IsSuccessStatusCode ? null : Problem(resp, reply);
        }
        catch (Exception ex)
        {
            Program.Log("portal sms: " + ex.Message);
            return "Couldn't reach FennoRa: " + (ex.InnerException ?? ex).Message;
        }
    }

    /// <summary>What is left on the booth's balance (v2.49). A message if it can't see it; the screen says so.</summary>
    public static (int ai, int text, string? message) Credits(Settings s)
    {
        var urlProblem = UrlProblem(s);
        if (urlProblem != null) return (0, 0, urlProblem);
        if (s.BoothKey.Trim() == "") return (0, 0, "Enter this booth's key first.");
        try
        {
            using var http = Client(s, TimeSpan.FromSeconds(15));
            using var resp = http.GetAsync($"{Base(s)}/api/v1/credits").Result;
            var text = resp.Content.ReadAsStringAsync().Result;
            // On any failure the counts are 0. Callers must read the message to tell this apart
            // from a real zero balance.
            if (!resp.IsSuccessStatusCode) return (0, 0, Problem(resp, text));
            var credits = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("credits");
            // Keep the last answer too, so the booth still knows what it has when it can't ask.
            FennoRa.Credits.Save(Int(credits, "ai"), Int(credits, "text"));
            return (Int(credits, "ai"), Int(credits, "text"), null);
        }
        catch (Exception ex) { return (0, 0, "Couldn't reach FennoRa: " + (ex.InnerException ?? ex).Message); }
    }

    /// <summary>
    /// Whether the portal still has this booth's licence as yours.
    ///
    /// True: it is yours, so carry on. False: the portal has moved it to another booth, so the booth
    /// must stop using it. Null: it could not be checked (no licence, no network, an old portal), so
    /// the booth gets on with what it has.
    /// </summary>
    public static bool? LicenceActive(Settings s, License lic, string machineId)
    {
        if (!lic.Ok || lic.Id == "" || UrlProblem(s) is not null) return null;
        try
        {
            // This check sends no booth key or User-Agent. It relies only on the licence id and
            // machine in the query string.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var resp = http.GetAsync($"{Base(s)}/api/v1/licence/status?id={Uri.EscapeDataString(lic.Id)}&machine={Uri.EscapeDataString(machineId)}").Result;
            // Any non-success status is read as "can't tell", not as "moved".
            if (!resp.IsSuccessStatusCode) return null;   // an old portal that does not know this route
            var doc = System.Text.Json.JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result).RootElement;
            // An answer needs "success": true and a boolean "active". Anything else counts as
            // unknown, never as moved.
            return doc.TryGetProperty("success", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True
                   && doc.TryGetProperty("active", out var a)
                   && a.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? a.GetBoolean()
                    : null;
        }
        catch (Exception ex) { Program.Log("portal licence check: " + ex.Message); return null; }
    }

    /// <summary>
    /// Stop using this booth's licence if the portal says it has been moved. Returns true if it
    /// was, so the caller moves on to another licence in the folder (or to the trial, or a stop).
    ///
    /// The licence file is renamed, not deleted. Only the portal can say the licence has been moved.
    /// </summary>
    public static bool RetireIfReleased(Settings s, License lic, string machineId)
    {
        // Only an explicit "moved" answer retires the licence. Null (unknown) is treated like
        // true, so a network fault never stops the booth.
        if (LicenceActive(s, lic, machineId) != false) return false;
        var file = License.PathInUse(s.LicensePath);
        try
        {
            // The timestamp suffix keeps each set-aside file distinct. Overwrite only matters if
            // two moves fall in the same second.
            if (File.Exists(file)) File.Move(file, file + $".released-{DateTime.Now:yyyyMMddHHmmss}", overwrite: true);
            Program.Log($"licence: the portal says this licence was moved to another booth; set aside {file}");
            return true;
        }
        catch (Exception ex)
        {
            // Cannot move it: keep running on it for now, and try again at the next start.
            Program.Log("licence: couldn't set aside a released licence: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ask the portal to free this booth's licence so it can be used at another booth.
    ///
    /// A licence with an id goes to the licence release route; one without goes to the older
    /// delicense route with the licence key. Returns null on success, else the sentence to show.
    /// </summary>
    public static string? Release(Settings s, License lic, string machineId)
    {
        var urlProblem = UrlProblem(s);
        if (urlProblem != null) return urlProblem;
        try
        {
            using var http = Client(s, TimeSpan.FromSeconds(20));
            // Added only for release, on top of the bearer key set by Client.
            http.DefaultRequestHeaders.Add("X-Requested-With", "FennoRa");   // a booth is not the portal's browser
            // Licences with an id use the release route. Those without one fall back to the older
            // route, which takes the licence key from lic.Machine.
            using var resp = lic.Id != ""
                ? http.PostAsJsonAsync($"{Base(s)}/api/v1/licence/release", new { id = lic.Id, machine = machineId }).Result
                : http.PostAsJsonAsync($"{Base(s)}/api/delicense.php", new { key = lic.Machine, code = machineId }).Result;
            var text = resp.Content.ReadAsStringAsync().Result;
            return resp.IsSuccessStatusCode ? null : Problem(resp, text);
        }
        catch (Exception ex) { return "Network error: " + (ex.InnerException ?? ex).Message; }
    }

    /// <summary>
    /// A missing or non-integer field reads as 0, so an incomplete reply shows zero credits instead
    /// of throwing.
    /// </summary>
    private static int Int(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>An honest sentence when the portal refuses. Its own message first, then the code.</summary>
    private static string Problem(HttpResponseMessage resp, string body)
    {
        // The log keeps at most the first 300 characters of the body, so a large error page
        // doesn't flood it.
        Program.Log($"portal: HTTP {(int)resp.StatusCode}: {(body.Length > 300 ? body[..300] : body)}");
        try
        {
            var e = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // The portal's own message is preferred only when it is a non-empty string. An empty
            // one falls through to the status code.
            if (e.TryGetProperty("message", out var msg) && msg.GetString() is { Length: > 0 } m) return m;
        }
        catch (System.Text.Json.JsonException) { }
        return $"FennoRa server: HTTP {(int)resp.StatusCode}";
    }
}
