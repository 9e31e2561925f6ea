/*
 * Counts how much space a text takes and sends it through the SMS service named in the settings.
 * Send routes the "credits" service to the portal and builds each other service's request on a
 * short-lived HttpClient, reducing the reply to null or an error message for the operator. The
 * entries in All describe each service for display, and Find looks one up by id for the error
 * prefix. The helpers build Basic auth headers, form bodies and escaped XML, and pull readable
 * text out of error bodies.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRa;

/// <summary>How each supported SMS service sends a text. Every call returns an error message for
/// the operator, or null when the service accepted it.</summary>
internal static class SmsProviders
{
    /// <summary>The GSM 7-bit alphabet. Extended characters take two units; any other character
    /// means the text goes as UCS-2, 70 characters a segment instead of 160.</summary>
    const string Gsm = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    const string GsmExtended = "^{}\\[~]|€";

    /// <summary>Length and segments a text uses.</summary>
    /// <returns>The length in units, the segments, and the first character outside the GSM alphabet, if any.</returns>
    public static (int Length, int Segments, char? NonGsm) Segments(string text)
    {
        // bad stays -1 when every character is in one of the two alphabets; the loop stops at the
        // first character outside them, and only that one is reported.
        var bad = -1;
        for (var i = 0; i < text.Length && bad < 0; i++)
            if (!Gsm.Contains(text[i]) && !GsmExtended.Contains(text[i])) bad = i;
        if (bad >= 0)
        {
            var n = text.Length;
            // UCS-2 fits 70 characters in one segment, or 67 per segment once split, and (n + 66)
            // / 67 rounds up: 71 gives 137 / 67 = 2, 134 gives 2, 135 gives 3. n counts UTF-16
            // code units, so a character outside the basic plane counts as two.
            return (n, n <= 70 ? 1 : (n + 66) / 67, text[bad]);
        }

        // Each extended character costs an escape unit plus itself, so "a[b" is 4 units.
        var units = text.Sum(c => GsmExtended.Contains(c) ? 2 : 1);
        // GSM fits 160 units in one segment, or 153 per segment once split: 161 units gives 313 /
        // 153 = 2, 306 gives 2, 307 gives 3.
        return (units, units <= 160 ? 1 : (units + 152) / 153, null);
    }

    /// <summary>Who sends texts and the small print: where they work, what each field is, a link to
    /// where the key lives.</summary>
    public sealed record Provider(string Id, string Name, string Region, string? Account,
        string? Key, string? Extra, string Sender, string Help);

    /// <summary>Every supported service, in the order they are shown.</summary>
    public static readonly Provider[] All =
    {
        new("credits", "FennoRa credits", "UK mobiles, no provider account needed", null, null, null,
            "",
            "buy text credits in the FennoRa portal, then add this booth's key on Licence › FennoRa account. 1 credit per text (2 for a long one)."),
        new("esendex", "Esendex", "UK", "Username (email)", "Password or API token", "Account reference (EX…)",
            "Your Esendex number, or a sender name of up to 11 letters",
            "esendex.co.uk › Settings › API: use your login and the account reference."),
        new("textmagic", "TextMagic", "UK / worldwide", "Username", "API key", null,
            "A TextMagic number or sender name (optional)",
            "textmagic.com › Services › API › Add new API key."),
        new("clicksend", "ClickSend", "UK / Australia / worldwide", "Username", "API key", null,
            "A dedicated number or a sender name of up to 11 letters",
            "dashboard.clicksend.com › Developers › API credentials."),
        new("twilio", "Twilio", "Worldwide", "Account SID", "Auth token", null,
            "A Twilio number (+447…) or, in the UK, a sender name of up to 11 letters",
            "console.twilio.com › Account info: Account SID and Auth token."),
        new("vonage", "Vonage (Nexmo)", "Worldwide", "API key", "API secret", null,
            "A Vonage number or a sender name of up to 11 letters",
            "dashboard.nexmo.com › API settings."),
        new("plivo", "Plivo", "Worldwide", "Auth ID", "Auth token", null,
            "A Plivo number or a sender ID",
            "console.plivo.com › Overview: Auth ID and Auth token."),
        new("sinch", "Sinch", "Worldwide", "Service plan ID", "API token", "Region (eu or us)",
            "A Sinch number or a sender name",
            "dashboard.sinch.com › SMS › APIs: service plan ID and API token."),
        new("http", "Another provider (web address)", "Any", "Username (optional, {account})",
            "Key (optional, {key})", "Web address with {to}, {text}, {from}",
            "Sender name or number, if the provider needs one ({from})",
            "Any provider that sends a text when a web address is opened, e.g. https://api.example.com/send?key={key}&to={to}&from={from}&text={text}")
    };

    /// <summary>
    /// Null for an unknown id; Send then leaves the name out of its error prefix.
    /// </summary>
    public static Provider? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>Sends one text.</summary>
    public static string? Send(Settings s, string to, string text, string? jobId = null)
    {
        // Returns before any network call when the settings are not ready.
        if (!s.SmsReady) return "Choose a text message provider and fill in its details first.";

        // Without a jobId, each call makes a fresh "test" job id from a new Guid, so two such
        // calls never share one.
        if (s.SmsProvider == "credits")
            return Portal.Sms(s, jobId ?? Portal.JobId("test", Guid.NewGuid().ToString()), to, text);

        // Values are trimmed so stray spaces from the settings form do not reach headers, URLs or
        // bodies.
        var account = s.SmsAccount.Trim();
        var key = s.SmsKey.Trim();
        var sender = s.SmsSender.Trim();
        var extra = s.SmsExtra.Trim();
        try
        {
            // One client per text, disposed at the end of the call; headers set on it affect no
            // other request. Each request blocks on .Result and gives up after 20 seconds.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            HttpResponseMessage r;
            switch (s.SmsProvider)
            {
                // ClickSend and Twilio get "+" put before to; every other service receives the
                // number as given.
                case "clicksend":
                    Basic(http, account, key);
                    r = http.PostAsync("https://rest.clicksend.com/v3/sms/send", JsonContent.Create(new
                    {
                        messages = new[] { new { source = "fennora", from = sender, to = "+" + to, body = text } }
                    })).Result;
                    // A 2xx reply can still refuse the text, so the status of the first message
                    // decides. A reply without these properties throws, and the catch below
                    // returns that message.
                    if (r.IsSuccessStatusCode)
                    {
                        var data = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("data")
                            .GetProperty("messages")[0];
                        var status = data.GetProperty("status").GetString() ?? "";
                        return status == "SUCCESS" ? null : "ClickSend: " + status;
                    }
                    // Only a non-success status gets here, and it goes to the shared error
                    // handling.
                    break;

                case "textmagic":
                    http.DefaultRequestHeaders.Add("X-TM-Username", account);
                    http.DefaultRequestHeaders.Add("X-TM-Key", key);
                    var fields = new List<(string, string)> { ("text", text), ("phones", to) };
                    // from is left out when no sender is set, so TextMagic's own default applies.
                    if (sender != "") fields.Add(("from", sender));
                    // The list is spread into the params array that Form takes.
                    r = http.PostAsync("https://rest.textmagic.com/api/v2/messages", Form([.. fields])).Result;
                    break;

                case "twilio":
                    Basic(http, account, key);
                    // The account goes into the URL path, so it is escaped.
                    r = http.PostAsync($"https://api.twilio.com/2010-04-01/Accounts/{Uri.EscapeDataString(account)}/Messages.json",
                        Form(("To", "+" + to), ("From", sender), ("Body", text))).Result;
                    break;

                case "vonage":  // sms.send: https://developer.vonage.com/en/api/sms
                {
                    // Vonage takes its credentials in the form body rather than a header, and an
                    // empty sender becomes "PhotoBooth".
                    r = http.PostAsync("https://rest.nexmo.com/sms/json", Form(("api_key", account),
                        ("api_secret", key), ("from", sender == "" ? "PhotoBooth" : sender), ("to", to), ("text", text))).Result;
                    // A non-success status goes to the shared error handling; a success is judged
                    // by the message status below.
                    if (!r.IsSuccessStatusCode) break;
                    var msg = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement
                        .GetProperty("messages")[0];
                    var status = msg.GetProperty("status").GetString();
                    // Status "0" means accepted. Otherwise the service's error-text is returned,
                    // or "Not sent" when it has none.
                    return status == "0" ? null : msg.TryGetProperty("error-text", out var e) ? e.GetString() : "Not sent";
                }

                case "plivo":
                    Basic(http, account, key);
                    r = http.PostAsync($"https://api.plivo.com/v1/Account/{Uri.EscapeDataString(account)}/Message/",
                        JsonContent.Create(new { src = sender, dst = to, text })).Result;
                    break;

                case "sinch":
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    // us uses a separate endpoint, the rest use the eu one
                    var host = extra.Equals("us", StringComparison.OrdinalIgnoreCase) ? "us" : "eu";
                    // The account (service plan ID) sits in the path, so it is escaped; any region
                    // other than "us" uses the eu host.
                    r = http.PostAsync($"https://{host}.sms.api.sinch.com/xms/v1/{Uri.EscapeDataString(account)}/batches",
                        JsonContent.Create(new { from = sender, to = new[] { to }, body = text })).Result;
                    break;

                case "esendex":
                    Basic(http, account, key);
                    // Every value goes through X so characters like < or & cannot break the XML.
                    // The from element is left out when the sender is empty.
                    var xml = $"<?xml version='1.0' encoding='UTF-8'?><messages><accountreference>{X(extra)}</accountreference>" +
                        $"<message>{(sender != "" ? "<from>" + X(sender) + "</from>" : "")}<to>{X(to)}</to><body>{X(text)}</body></message></messages>";
                    r = http.PostAsync("https://api.esendex.com/v1.0/messagedispatcher",
                        new StringContent(xml, Encoding.UTF8, "application/xml")).Result;
                    break;

                case "http":
                    // The template comes from the Extra field. Uri.EscapeDataString
                    // percent-encodes braces, so a substituted value cannot create a placeholder
                    // that a later Replace would fill.
                    var url = extra.Replace("{to}", Uri.EscapeDataString(to)).Replace("{text}", Uri.EscapeDataString(text))
                        .Replace("{from}", Uri.EscapeDataString(sender)).Replace("{key}", Uri.EscapeDataString(key))
                        .Replace("{account}", Uri.EscapeDataString(account));
                    // The scheme is checked after substitution, and only an http or https address
                    // is requested.
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        return "The web address must start with https://";
                    r = http.GetAsync(url).Result;
                    break;

                default:
                    return "Unknown text message provider.";
            }

            // Any 2xx status counts as sent for the services without their own check above.
            if (r.IsSuccessStatusCode) return null;
            var body = r.Content.ReadAsStringAsync().Result;
            // The log keeps the status code and at most 600 characters of the body.
            Program.Log($"sms {s.SmsProvider}: HTTP {(int)r.StatusCode}: {(body.Length > 600 ? body[..600] : body)}");
            // The display name goes first, then the service's own words, or for example "HTTP 401"
            // when there are none.
            return Find(s.SmsProvider)?.Name + ": " + (ErrorText(body) ?? "HTTP " + (int)r.StatusCode);
        }
        catch (Exception ex)
        {
            Program.Log("sms: " + ex.Message);
            // .Result wraps failures such as a timeout in an AggregateException, so the inner
            // message is the useful one.
            return (ex.InnerException ?? ex).Message;
        }
    }

    // ---------------- helpers ----------------

    static void Basic(HttpClient http, string user, string pass) =>
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));

    /// <summary>
    /// Pairs keep their order, and a key may appear more than once.
    /// </summary>
    static FormUrlEncodedContent Form(params (string k, string v)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.k, f.v)));

    /// <summary>
    /// Replaces &lt;, &gt;, &amp;, " and ' with XML entities; the ?? turns a null result into an
    /// empty string.
    /// </summary>
    static string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    /// <summary>The service's own words from an error body: a JSON message field, or else the body
    /// with its tags stripped, at most 160 characters. Null when there is nothing to show.</summary>
    static string? ErrorText(string body)
    {
        try
        {
            // A body that is not JSON throws JsonException, and the catch sends it to the
            // plain-text path.
            var root = JsonDocument.Parse(body).RootElement;
            // The names are tried in this order and the first one present wins; only an object
            // root is searched. A value that is not a string comes back as its raw JSON, so
            // {"error":{"code":1}} gives {"code":1}.
            foreach (var name in new[] { "message", "error_message", "error", "detail", "text", "response_msg" })
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v))
                    return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        }
        catch (JsonException) { }

        // JSON with none of the names also lands here and is shown as text. Tags become spaces,
        // and the whitespace inside is not collapsed.
        var plain = Regex.Replace(body, "<[^>]+>", " ").Trim();
        if (plain == "") return null;
        // The cut counts UTF-16 code units.
        return plain.Length <= 160 ? plain : plain[..160];
    }
}
