using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FennoRa;

/// <summary>
/// The internet leg: FTP first if it's on, then your own server (one HTTP POST of the photo,
/// the reply being the preview page's URL, for the QR code) if one was given; otherwise the
/// FTP link. Both off: no link. Never throws: use offline is safe.
/// </summary>
sealed class NetSharing(Settings settings) : ISharing
{
    readonly Settings s = settings;

    // The upload name carries the session folder, so sessions never overwrite each other's photo.
    public string? Upload(string imagePath)
    {
        // Example: "…/session12/photo3.jpg" becomes "session12_photo3.jpg".
        string name = Path.GetFileName(Path.GetDirectoryName(imagePath)!) + "_" + Path.GetFileName(imagePath);

        // FTP failures are only logged, so the HTTP upload and the link that follows still go
        // ahead.
        if (s.FtpEnabled && s.FtpServer != "")
            Ftp(imagePath, name);

        if (s.UploadUrl != "" && s.SharingEnabled)
            try
            {
                // The call blocks on .Result, with a 20-second cap so a dead server can't hang the
                // caller.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var content = new MultipartFormDataContent();
                content.Add(new ByteArrayContent(File.ReadAllBytes(imagePath)), "file", Path.GetFileName(imagePath));
                using var resp = http.PostAsync(s.UploadUrl, content).Result;
                if (!resp.IsSuccessStatusCode) { Program.Log($"upload: HTTP {(int)resp.StatusCode}"); return null; }
                // The reply is the preview page URL, possibly as plain text or inside quotes/JSON.
                string body = resp.Content.ReadAsStringAsync().Result;
                int start = body.IndexOf("http", StringComparison.Ordinal);
                // If the body has no "http" in it, the posted URL itself is used as the link.
                if (start < 0) return s.UploadUrl;               // a bare token was accepted: use the URL we posted to
                int end = body.IndexOfAny(['"', '\'', '\\', ' ', '\t', '\r', '\n'], start);
                return end < 0 ? body[start..] : body[start..end];
            }
            catch (Exception ex) { Program.Log("upload: " + ex.Message); return null; }

        // With FTP, the link is the public base URL plus the uploaded name.
        return s.FtpEnabled && s.SharingBaseUrl != "" ? s.SharingBaseUrl.TrimEnd('/') + "/" + name : null;
    }

    public bool Email(string to, string imagePath) => SendEmail(to, imagePath) == null;

    /// <summary>
    /// The Microsoft path gets a much smaller cap than plain SMTP.
    /// </summary>
    public long MaxEmailAttachment => s.SmtpAuth == "Microsoft" ? MicrosoftMail.MaxAttachmentBytes
                                                                : OutboxJob.MaxAttachmentBytes;   // well under typical limits

    /// <summary>The error message, or null when the email went.</summary>
    public string? SendEmail(string to, string imagePath, string link = "")
        => SendEmailDetailed(to, imagePath, link).Error;

    public MicrosoftMail.SendResult SendEmailDetailed(string to, string imagePath, string link = "")
    {
        // The boolean and final null in the result take the same values on both non-Microsoft
        // paths.
        if (!s.EmailReady) return new("Email isn't set up (Sharing › Email).", false, null);
        string body = link == "" ? s.EmailBody : s.EmailBody + "\n\nYour photos online: " + link;
        string send;
        try { send = Platform.FitForEmail(imagePath, MaxEmailAttachment); }
        catch (Exception ex)
        {
            Program.Log("email: couldn't resize the photo: " + ex.Message);
            send = imagePath;   // fall back to the original; the provider's error then names the real problem
        }
        if (s.SmtpAuth == "Microsoft")
        {
            var detailed = MicrosoftMail.Send(s, to, s.EmailSubject, body, send);
            if (detailed.Error != null) Program.Log("email: " + detailed.Error);
            return detailed;
        }
        return new(SendEmailSmtp(to, send, body), false, null);
    }

    // SMTP straight from the computer (Gmail, Outlook, Yahoo, your ISP's).
    string? SendEmailSmtp(string to, string imagePath, string body)
    {
        try
        {
            using var msg = new System.Net.Mail.MailMessage(s.SmtpFrom, to);
            msg.Subject = s.EmailSubject;
            msg.Body = body;
            if (imagePath != "") msg.Attachments.Add(new System.Net.Mail.Attachment(imagePath));
            using var client = new System.Net.Mail.SmtpClient(s.SmtpHost, s.SmtpPort)
            {
                EnableSsl = s.SmtpSsl,
                Timeout = 15000,
            };
            if (s.SmtpUser != "") client.Credentials = new System.Net.NetworkCredential(s.SmtpUser, s.SmtpPassword);
            client.Send(msg);
            return null;
        }
        catch (Exception ex)
        {
            // SmtpException says what's wrong ("authentication failed"); the SSL detail is underneath
            Program.Log("email: " + ex.Message);
            // The inner exception's message is preferred, since that is where the TLS or socket
            // cause sits.
            return (ex.InnerException ?? ex).Message;
        }
    }

    void Ftp(string path, string name)
    {
        try
        {
            var host = Gallery.Host(s.FtpServer);
            string dir = s.FtpPath.Trim('/');
            var req = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(dir == "" ? $"ftp://{host}/{name}" : $"ftp://{host}/{dir}/{name}");
            req.Method = System.Net.WebRequestMethods.Ftp.UploadFile;
            req.Credentials = new System.Net.NetworkCredential(s.FtpUser, s.FtpPassword);
            req.EnableSsl = s.FtpSsl;
            using (var stream = req.GetRequestStream()) stream.Write(File.ReadAllBytes(path));
            using var _ = req.GetResponse();
        }
        catch (Exception ex) { Program.Log("ftp: " + ex.Message); }
    }

    public bool WhatsApp(string to, string imagePath) => SendWhatsApp(to, imagePath) == null;

    /// <summary>Errors are Meta's own error.message, readable on the tablet as they happen.</summary>
    public string? SendWhatsApp(string to, string imagePath)
    {
        // The photo template is always required, even when sending a video.
        if (s.WhatsAppPhoneNumberId == "" || s.WhatsAppToken == "" || s.WhatsAppTemplate == "")
            return "Fill in the phone number ID, access token and template name first.";
        bool video = imagePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);
        string template = video ? s.WhatsAppVideoTemplate.Trim() : s.WhatsAppTemplate.Trim();
        string mime = video ? "video/mp4" : "image/jpeg";
        if (template == "") return "Fill in the video template name (WhatsApp page) to send GIFs and boomerangs.";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", s.WhatsAppToken.Trim());
            // Photos are always re-encoded as JPEG to match the image/jpeg type. Videos are sent
            // unchanged.
            var file = new ByteArrayContent(video ? File.ReadAllBytes(imagePath) : Platform.Jpeg(imagePath, 0));
            file.Headers.ContentType = new MediaTypeHeaderValue(mime);
            using var form = new MultipartFormDataContent
            {
                { new StringContent("whatsapp"), "messaging_product" },
                { new StringContent(mime), "type" },
            };
            form.Add(file, "file", video ? "video.mp4" : "photo.jpg");
            string graph = "https://graph.facebook.com/v21.0/" + s.WhatsAppPhoneNumberId.Trim();
            // This is a two-step send: the media upload returns an id, and the template message
            // then references that id in its header.
            using var upload = http.PostAsync(graph + "/media", form).Result;
            string uploadBody = upload.Content.ReadAsStringAsync().Result;
            if (!upload.IsSuccessStatusCode) return MetaError("upload", uploadBody);
            string? mediaId = JsonDocument.Parse(uploadBody).RootElement.GetProperty("id").GetString();

            object header = video
                ? new { type = "video", video = new { id = mediaId } }
                : new { type = "image", image = new { id = mediaId } };
            var message = new
            {
                messaging_product = "whatsapp",
                to,
                type = "template",
                template = new
                {
                    name = template,
                    language = new { code = s.WhatsAppLanguage.Trim() },
                    components = new object[] { new { type = "header", parameters = new object[] { header } } },
                },
            };
            using var sent = http.PostAsync(graph + "/messages", JsonContent.Create(message)).Result;
            return sent.IsSuccessStatusCode ? null : MetaError("send", sent.Content.ReadAsStringAsync().Result);
        }
        catch (Exception ex)
        {
            Program.Log("whatsapp: " + ex.Message);
            return ex.InnerException?.Message ?? ex.Message;
        }
    }

    static string MetaError(string step, string body)
    {
        Program.Log("whatsapp " + step + ": " + body);
        // Falls back to the raw body when it isn't Meta's error JSON.
        try { return JsonDocument.Parse(body).RootElement.GetProperty("error").GetProperty("message").GetString() ?? body; }
        catch { return body; }
    }

    public bool Sms(string to, string text) => SmsProviders.Send(s, to, text) == null;
    public string? Publish(GalleryPost post) => Gallery.Publish(s, post);
}
