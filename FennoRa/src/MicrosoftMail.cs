using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FennoRa;

/// <summary>Microsoft 365 sign-in for Email sharing, by the OAuth device flow: the app shows a
/// short code, the person signs in at the verification page (account, password and 2FA all stay
/// on Microsoft's page), and the app keeps the refresh token and sends as the signed-in user
/// through Graph. <para/>The client id names the app registration; what the app stores is the
/// refresh token, DPAPI-protected on this computer.
///
/// Mail sent from a mailbox other than the signed-in account needs the Send As right on that
/// mailbox.</summary>
internal static class MicrosoftMail
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FennoRa", "email-oauth.json");
    private static readonly object gate = new();
    private static (string Access, DateTime UntilUtc, string ForClient) cached = ("", DateTime.MinValue, "");

    // The permissions asked for: the account, the user's own mail send, and (optionally) send
    // as another mailbox they're allowed to use. Refresh for keeping the sign-in.
    public const string Scope = "User.Read Mail.Send Mail.Send.Shared offline_access openid email";
    public const long MaxAttachmentBytes = 2_800_000;

    public record DeviceCode(string UserCode, string VerificationUri, string Code,
        int IntervalS, int ExpiresS, string Message);

    /// <summary>One send's outcome: Error null on success; BadAddress for a
    /// refusal about the recipient, not worth repeating.</summary>
    public record SendResult(string? Error, bool BadAddress = false, TimeSpan? RetryAfter = null);

    /// <summary>Where the sign-in is remembered (client id, tenant, account, protected token);
    /// set at startup.</summary>
    internal static void UseStoreFile(string path) => StoreFile = path;

    private static string Protect(string s) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.LocalMachine));
    private static string Unprotect(string s) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.LocalMachine));

    private sealed class Store
    {
        public string ClientId { get; set; } = ""; public string Tenant { get; set; } = "";
        public string Account { get; set; } = "";
        public string RefreshTokenEnc { get; set; } = "";
        public string Scope { get; set; } = "";
    }

    private static Store? Load(Settings s)
    {
        try
        {
            if (!File.Exists(StoreFile)) return null;
            Store? st = JsonSerializer.Deserialize<Store>(File.ReadAllText(StoreFile));
            // A different app id or tenant, or a different requested permission set than the
            // stored sign-in would make a refresh that can't work; the sign-in then counts as
            // absent until redone.
            return st is not null && st.RefreshTokenEnc != "" && st.ClientId == s.SmtpOAuthClientId.Trim()
                && st.Tenant == Tenant(s) && st.Scope == Scope ? st : null;
        }
        catch (Exception) { return null; }
    }

    private static void Save(Store st)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
        var tmp = StoreFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(st));
        // Writing to a temporary file and then moving it over the old one means a crash mid-write
        // leaves the previous sign-in file intact rather than a truncated one.
        File.Move(tmp, StoreFile, true);
    }

    private static string Tenant(Settings s)
        => s.SmtpOAuthTenant.Trim() is var t && t != "" ? t : "common";

    private static string Endpoint(Settings s, string what) =>
        "https://login.microsoftonline.com/" + Uri.EscapeDataString(Tenant(s)) + "/oauth2/v2.0/" + what;

    /// <summary>The signed-in account's address, or "" when there's no sign-in.</summary>
    public static string SignedInAs(Settings s) => Load(s)?.Account ?? "";

    public static void SignOut()
    {
        lock (gate)
        {
            cached = ("", DateTime.MinValue, "");
            // A missing file is not an error for File.Delete; a file locked by another process is
            // ignored so sign-out still clears the cached token.
            try { File.Delete(StoreFile); }
            catch (IOException) { }
        }
    }

    private static Dictionary<string, JsonElement> Post(string url, Dictionary<string, string> form)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        using HttpResponseMessage resp = Http.Send(msg);
        string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A sign-in answer, good or bad, is a small JSON object.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body) ?? new();
    }

    private static string Str(Dictionary<string, JsonElement> d, string k) =>
        d.TryGetValue(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
        : d.TryGetValue(k, out JsonElement any) ? any.ToString() : "";

    private static string Reason(Dictionary<string, JsonElement> d)
    {
        string desc = Str(d, "error_description");
        int cut = desc.IndexOfAny(['\r', '\n']);
        // Only the text before the first line break is kept; a break at position zero keeps the
        // whole description.
        string first = cut > 0 ? desc[..cut] : desc;   // the part Microsoft says for a human
        // Falls back to the bare error code, then to a fixed sentence when the answer held
        // neither.
        return first is { Length: > 0 } ? first : Str(d, "error") is { Length: > 0 } e ? e : "no answer from Microsoft";
    }

    /// <summary>Starts the sign-in: returns the short code and where to type it. Polling for the
    /// answer (<see cref="Finish"/>) is a separate, cancellable wait.</summary>
    public static DeviceCode Start(Settings s)
    {
        if (s.SmtpOAuthClientId.Trim() == "")
            throw new InvalidOperationException("Enter the Application (client) ID of your app registration first.");
        Dictionary<string, JsonElement> d = Post(Endpoint(s, "devicecode"), new()
        {
            ["client_id"] = s.SmtpOAuthClientId.Trim(),
            ["scope"] = Scope,
        });
        if (Str(d, "user_code") == "")
        {
            string r = Reason(d);
            // A tenant id that matches nobody here answers with AADSTS50059/50194 (wrong
            // tenant) or AADSTS90002; without a sentence the operator sees red text and has to
            // guess. Name the likelier cause: the Directory (tenant) ID wasn't pasted, or was
            // pasted into the wrong box.
            if (r.Contains("AADSTS50059") || r.Contains("AADSTS50194") || r.Contains("AADSTS90002"))
                r = "Microsoft needs your Directory (tenant) ID: paste it from the app registration's Overview into "
                    + "the field above. (" + r.Split('.')[0] + ")";
            else if (r.Contains("AADSTS700016"))
                r = "Microsoft doesn't know that Application (client) ID in this directory. Check it against the app "
                    + "registration's Overview. (" + r.Split('.')[0] + ")";
            else if (r.Contains("AADSTS7000218"))
                r = "Turn on Allow public client flows in the app registration (Authentication › Advanced settings), "
                    + "then try again.";
            throw new InvalidOperationException(r);
        }
        return new DeviceCode(Str(d, "user_code"), Str(d, "verification_uri"), Str(d, "device_code"),
            int.TryParse(Str(d, "interval"), out int i) ? Math.Max(1, i) : 5,
            int.TryParse(Str(d, "expires_in"), out int e) ? e : 900,
            Str(d, "message"));
    }

    /// <summary>Waits for the person to type the code and returns null on success (the sign-in
    /// is kept) or the reason it failed.</summary>
    public static async Task<string?> Finish(Settings s, DeviceCode code, CancellationToken stop)
    {
        var until = DateTime.UtcNow.AddSeconds(code.ExpiresS);
        int wait = code.IntervalS;
        while (DateTime.UtcNow < until)
        {
            // The wait comes before the first poll, so the token endpoint is never asked sooner
            // than the interval it gave.
            await Task.Delay(TimeSpan.FromSeconds(wait), stop);
            Dictionary<string, JsonElement> d = await Task.Run(() => Post(Endpoint(s, "token"), new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = s.SmtpOAuthClientId.Trim(),
                ["device_code"] = code.Code,
            }), stop);
            switch (Str(d, "error"))
            {
                case "": break;
                // authorization_pending means the person hasn't finished on the verification page
                // yet, so the wait simply repeats.
                case "authorization_pending": continue;
                // On slow_down the polling interval grows by five seconds and stays larger for
                // every later poll of this code.
                case "slow_down": { wait += 5; continue; }
                default: return Reason(d);
            }
            if (Str(d, "refresh_token") == "")
                return "Microsoft didn't return a renewable sign-in (offline_access). " + Reason(d);
            Keep(s, d, Account(Str(d, "id_token")));
            return null;
        }
        return "The sign-in code expired before it was used. Start again.";
    }

    /// <summary>The account's address from the sign-in's own id_token (the claims belong to the
    /// token we just got, over TLS, so nothing is verified beyond reading them).</summary>
    internal static string Account(string idToken)
    {
        try
        {
            // The middle dot-separated segment holds the claims; base64url's '-' and '_' become
            // '+' and '/' for the standard decoder.
            string part = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops its padding; this restores it to a multiple of four, e.g. a
            // 22-character segment gets two '=' and a 24-character one none.
            part += new string('=', (4 - part.Length % 4) % 4);
            using JsonDocument doc = JsonDocument.Parse(Convert.FromBase64String(part));
            foreach (string claim in new[] { "preferred_username", "email", "upn" })
                if (doc.RootElement.TryGetProperty(claim, out JsonElement v)
                    && v.GetString() is { Length: > 0 } a) return a;
        }
        catch (Exception) { }
        return "";
    }

    private static void Keep(Settings s, Dictionary<string, JsonElement> d, string account)
    {
        lock (gate)
        {
            // Load runs under the same lock as the refresh, so the account from the earlier
            // sign-in can be carried over when this answer's id_token gives none.
            Store? old = Load(s);
            // A refresh keeps the account picked at login; only a sign-in sets it.
            var st = new Store
            {
                ClientId = s.SmtpOAuthClientId.Trim(),
                Tenant = Tenant(s),
                Account = account != "" ? account : old?.Account ?? "",
                RefreshTokenEnc = Protect(Str(d, "refresh_token")),
                Scope = Scope,
            };
            Save(st);
            int sec = int.TryParse(Str(d, "expires_in"), out int e) ? e : 3600;
            // The expiry is pulled in by two minutes so a token is never handed out seconds before
            // it lapses mid-send; with expires_in 3600 it is reused for 3480 seconds.
            cached = (Str(d, "access_token"), DateTime.UtcNow.AddSeconds(sec - 120), s.SmtpOAuthClientId.Trim() + "|" + Tenant(s));
        }
    }

    /// <summary>Where mail goes for one recipient: the signed-in mailbox itself, or the
    /// mailbox named in the sender box when it isn't the signed-in account, which needs
    /// Send As on that mailbox, not a different sign-in.</summary>
    internal static string SendUrl(string from, string signedIn)
        => from != "" && !string.Equals(from, signedIn, StringComparison.OrdinalIgnoreCase)
            ? "https://graph.microsoft.com/v1.0/users/" + Uri.EscapeDataString(from) + "/sendMail"
            : "https://graph.microsoft.com/v1.0/me/sendMail";

    /// <summary>How one Graph answer reads: the Send As refusal, a refused address, retry-worthy
    /// busy answers, and the can't-retry errors.</summary>
    internal static SendResult Classify(int status, string code, string message, TimeSpan? retryAfter, string from)
    {
        // Send As refusal comes first because it carries its own wording about a permission that
        // may still be spreading, and it is not marked as a bad address.
        if (code == "ErrorSendAsDenied")
            return new SendResult("Microsoft won't send as " + from + " (yet): the signed-in account needs "
                + "Send As on that mailbox. A new permission takes a few minutes to apply, so this retries.");
        if (code.Contains("InvalidRecipient", StringComparison.OrdinalIgnoreCase))
            return new SendResult("Microsoft refused this address: " + message, BadAddress: true);
        // Busy answers without a positive Retry-After wait sixty seconds.
        if (status == 429 || status == 503 || status == 504 || code is "ApplicationThrottled"
            or "MailboxConcurrency" or "ErrorServerBusy")
            return new SendResult("Microsoft is busy (throttled); trying again shortly.",
                RetryAfter: retryAfter is { } r && r > TimeSpan.Zero ? r : TimeSpan.FromSeconds(60));
        if (status == 401)
            return new SendResult("Microsoft no longer accepts the sign-in: sign in again on Sharing › Email.");
        // The 403 check follows the Send As and recipient checks, so those specific refusals are
        // reported by code before the generic permission message.
        if (status == 403 || code is "ErrorAccessDenied" or "Authorization_RequestDenied")
            return new SendResult("The sign-in can't send mail (missing Mail.Send / Mail.Send.Shared): "
                + "sign out and in again on Sharing › Email and accept the consent screen. " + message);
        if (status == 413 || code is "ErrorMessageSizeExceeded" or "RequestBodyTooLarge")
            return new SendResult("The email was too large for Microsoft.");
        // TrimEnd drops a trailing colon and spaces when Graph sent no message.
        return new SendResult($"Microsoft Graph {status}{(code != "" ? " " + code : "")}: {message}".TrimEnd(' ', ':'));
    }

    private static (string Code, string Message) GraphError(string body)
    {
        try
        {
            using JsonDocument d = JsonDocument.Parse(body);
            if (d.RootElement.TryGetProperty("error", out JsonElement e))
                return (e.TryGetProperty("code", out JsonElement c) ? c.GetString() ?? "" : "",
                        e.TryGetProperty("message", out JsonElement m) ? m.GetString() ?? "" : "");
        }
        catch (JsonException) { }
        // A non-JSON body, or JSON without an error object, is returned as the message, cut to 200
        // characters.
        return ("", body.Length > 200 ? body[..200] : body);
    }

    private static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif",
        ".mp4" => "video/mp4", _ => "application/octet-stream",
    };

    /// <summary>Sends one message through Graph: sendMail with the JSON in the body and the
    /// attachment inline, one call. From a sender box that isn't the signed-in account this
    /// sends as that mailbox via its sendMail endpoint.</summary>
    public static SendResult Send(Settings s, string to, string subject, string body, string attachment)
    {
        string from = s.SmtpFrom.Trim();   // the sender box still holds the address, per send
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? token = AccessToken(s, out string why);
            if (token is null) return new SendResult(why!);
            var message = new Dictionary<string, object>
            {
                ["subject"] = subject,
                ["body"] = new { contentType = "Text", content = body },
                ["toRecipients"] = new[] { new { emailAddress = new { address = to } } },
            };
            // A path that no longer exists sends the mail without an attachment instead of
            // failing.
            if (attachment != "" && File.Exists(attachment))
                message["attachments"] = new[]
                {
                    new Dictionary<string, object?>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = Path.GetFileName(attachment),
                        ["contentType"] = Mime(attachment),
                        ["contentBytes"] = Convert.ToBase64String(File.ReadAllBytes(attachment)),
                    },
                };
            // SignedInAs reloads the store on each attempt, so the route always compares against
            // the account currently remembered.
            using var msg = new HttpRequestMessage(HttpMethod.Post, SendUrl(from, SignedInAs(s)))
            {
                Content = new StringContent(JsonSerializer.Serialize(new { message, saveToSentItems = true }),
                    Encoding.UTF8, "application/json"),
            };
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            HttpResponseMessage resp;
            try { resp = Http.Send(msg); }
            catch (Exception ex) { return new SendResult("Couldn't reach Microsoft: " + ex.Message); }
            using (resp)
            {
                int status = (int)resp.StatusCode;
                // sendMail answers 202 Accepted on success; 200 is also taken as success.
                if (status is 200 or 202) return new SendResult(null);
                (string code, string errorMessage) = GraphError(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // Only the first attempt retries a 401: the cached token is dropped and the loop
                // renews it once; a second 401 falls through to Classify as a lost sign-in.
                if (status == 401 && attempt == 0)   // cached token dead: renew once and retry
                {
                    DropToken(); continue;
                }
                // Retry-After may come as a delay or as a date; a date already past yields a
                // negative span, which Classify replaces with its sixty-second default.
                TimeSpan? retryAfter = resp.Headers.RetryAfter?.Delta
                    ?? (resp.Headers.RetryAfter?.Date is { } d ? d - DateTimeOffset.UtcNow : null);
                return Classify(status, code, errorMessage, retryAfter, from);
            }
        }
        // Reached only after both attempts returned 401 and the first one continued.
        return new SendResult("Microsoft no longer accepts the sign-in: sign in again on Sharing › Email.");
    }

    public static void DropToken() { lock (gate) cached = ("", DateTime.MinValue, ""); }

    /// <summary>Refreshes and returns an access token for mail.send, or the reason there isn't one.</summary>
    public static string? AccessToken(Settings s, out string why)
    {
        why = null!;
        lock (gate)
        {
            string key = s.SmtpOAuthClientId.Trim() + "|" + Tenant(s);
            // The cache is keyed by client id and tenant, so changing either in settings forces a
            // fresh refresh instead of reusing a token issued for the old registration.
            if (cached.ForClient == key && cached.Access != "" && DateTime.UtcNow < cached.UntilUtc)
                return cached.Access;
            Store? st = Load(s);
            if (st is null) { why = "Not signed in to Microsoft (Sharing › Email › Sign in with Microsoft)."; return null; }
            Dictionary<string, JsonElement> d;
            try
            {
                d = Post(Endpoint(s, "token"), new()
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = st.ClientId,
                    ["refresh_token"] = Unprotect(st.RefreshTokenEnc),
                    ["scope"] = Scope,
                });
            }
            catch (Exception ex)
            {
                why = "Couldn't reach Microsoft to renew the sign-in: " + ex.Message;
                return null;
            }
            if (Str(d, "access_token") == "")
            {
                why = "Microsoft refused to renew the sign-in (sign in again on Sharing › Email): " + Reason(d);
                return null;
            }
            // A refresh answer may omit a new refresh token; the stored one is put back into the
            // answer so Keep re-saves it rather than storing an empty protected string.
            if (Str(d, "refresh_token") == "")
                d["refresh_token"] = JsonSerializer.SerializeToElement(Unprotect(st.RefreshTokenEnc));
            Keep(s, d, "");
            return cached.Access;
        }
    }
}
