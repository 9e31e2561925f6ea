using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FennoRa;

/// <summary>Optional guest gallery: after each capture the photo (and GIF or video) is posted to an
/// FTP/FTPS server or a synced folder for the event's website, next to a small HTML page, and the
/// guest's link points at that page instead of the image itself.</summary>
internal static class Gallery
{
    /// <summary>One page the app has put online, remembered so it can be removed later.</summary>
    public sealed record GalleryPage(string Folder, string Slug, string Event, string Server, string Root,
        string IndexDir, bool EventPage, DateTime Published);

    /// <summary>Uploads a finished session and returns a folder URL for the QR, or null on failure.</summary>
    public static string? Publish(Settings s, GalleryPost post) => Publish(s, post, out _);

    /// <summary>Like Publish, but also says why it failed, so the message can be shown to the
    /// operator.</summary>
    public static string? Publish(Settings s, GalleryPost post, out string? error)
    {
        error = null;
        if (!s.GalleryReady)
        {
            error = "Turn the gallery on and fill in its web address and the FTP server (or folder).";
            return null;
        }
        try
        {
            var slug = Slug(s.EventName);
            var folder = SessionFolder(post);
            // The link ends in '/' so the server serves the page's index.html, and the relative
            // file names inside it resolve into the session folder.
            var link = $"{s.SharingBaseUrl.Trim().TrimEnd('/')}/{slug}/{folder}/";

            var files = new List<(string Path, byte[] Data)>();
            string AddFile(string name, byte[] data)
            {
                files.Add(($"{slug}/{folder}/{name}", data));
                return name;
            }
            var photo = post.Image != "" && File.Exists(post.Image) ? AddFile("photo.jpg", Platform.Jpeg(post.Image, 2400)) : "";
            var gif = post.Gif is { } g && File.Exists(g) ? AddFile(Path.GetFileName(g), File.ReadAllBytes(g)) : "";
            var mp4 = post.Video is { } v && File.Exists(v) ? AddFile(Path.GetFileName(v), File.ReadAllBytes(v)) : "";
            // Thumbnails always come from a still image: the photo when there is one, otherwise
            // the GIF; a session with neither (a video alone) gets none.
            var thumbSrc = photo != "" ? post.Image : gif != "" ? post.Gif : ""; // gallery thumbnails are plain photos
            if (thumbSrc != "") AddFile("thumb.jpg", Platform.Jpeg(thumbSrc, 480));
            var page = SessionPage(s.EventName, link, photo, gif, mp4, s.GalleryEventPage,
                // Only promise a deadline when the gallery really does delete things.
                until: s.GalleryKeepDays <= 0 ? "" : Taken(folder, DateTime.Now).AddDays(s.GalleryKeepDays)
                    .ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB")),
                beacon: StatsBeacon(s.GalleryStatsUrl, post.SessionId));
            AddFile("index.html", Encoding.UTF8.GetBytes(page));
            if (s.GalleryEventPage)
            {
                var list = LoadIndex(s.OutputDir);
                list.Remove(folder);
                list.Insert(0, folder);
                SaveIndex(s.OutputDir, list);
                files.Add(($"{slug}/index.html", Encoding.UTF8.GetBytes(EventPage(s.EventName, list))));
            }

            // Uploads run in list order: media first, then the session page, then the event
            // overview last. That way a page never goes up before the files it links to.
            var send = Target(s);
            foreach (var (path, data) in files) send(path, data);
            // The page is recorded only after every upload succeeded. An exception skips this
            // line, so a half-uploaded session is never tracked for expiry.
            Record(new GalleryPage(folder, slug, s.EventName, s.FtpServer.Trim(),
                s.FtpPath.Trim().Trim('/', '\\'), Path.GetFullPath(s.OutputDir),
                s.GalleryEventPage, DateTime.Now));
            return link;
        }
        catch (Exception e)
        {
            // The inner exception usually carries the server's actual reason, which is more useful
            // to the operator than the wrapper's message.
            error = (e.InnerException ?? e).Message;
            Program.Log("gallery: " + e);
            return null;
        }
    }

    /// <summary>The guest page link for a session, without uploading anything.</summary>
    public static string? LinkFor(Settings s, GalleryPost post) =>
        !s.GalleryReady ? null :
        $"{s.SharingBaseUrl.Trim().TrimEnd('/')}/{Slug(s.EventName)}/{SessionFolder(post)}/";

    /// <summary>Path-safe version of the event name ("Our wedding!" -> "our-wedding").</summary>
    internal static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        // A name with no ASCII letters or digits still needs a path segment, so it becomes
        // "event".
        if (slug == "") return "event";
        // The slug is cut to 60 characters, and any dash the cut leaves at the end is trimmed.
        return slug.Length <= 60 ? slug : slug[..60].TrimEnd('-');
    }

    /// <summary>Stable URL-safe name for a session's guest folder, e.g.
    /// "20260424_184211-k3f9q2mwx7" - sortable by time, still unguessable. Remembered in the
    /// session folder so every page published for the same session (still, GIF, and later
    /// videos) shares one link.</summary>
    private static string SessionFolder(GalleryPost post)
    {
        var file = Path.Combine(post.SessionDir, "gallery.txt");
        if (File.Exists(file))
        {
            var saved = File.ReadAllText(file).Trim();
            if (!string.IsNullOrEmpty(saved)) return saved;
        }
        // Ten draws from a 31-character alphabet give 31^10, about 8.2 × 10^14 possible suffixes.
        // The alphabet leaves out look-alike characters such as i, l, o, 0 and 1. The draws come
        // from RandomNumberGenerator, so the suffix cannot be predicted from the session id.
        var suffix = new string(Enumerable.Range(0, 10).Select(_ =>
            "abcdefghjkmnpqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("abcdefghjkmnpqrstuvwxyz23456789".Length)]).ToArray());
        var name = post.SessionId + "-" + suffix;
        Directory.CreateDirectory(post.SessionDir);
        // The name is written to the session folder before anything is uploaded. Every later
        // publish for the same session reads it back from gallery.txt and reuses the same link.
        File.WriteAllText(file, name);
        return name;
    }

    /// <summary>When the session was taken, read back off its folder name (yyyyMMdd_HHmmss);
    /// anything unparseable counts as the given fallback.</summary>
    internal static DateTime Taken(string folder, DateTime fallback) =>
        folder.Length >= 15 &&
        DateTime.TryParseExact(folder[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t) ? t : fallback;

    /// <summary>Where the app remembers what it has put online, so the retention sweep knows
    /// what is due and a guest's link can be taken back later. On this PC only - the server
    /// keeps nothing of ours.</summary>
    public static string PagesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoRa", "gallery_pages.json");

    private static readonly object pagesGate = new();

    public static List<GalleryPage> Pages(bool toChange = false)
    {
        lock (pagesGate)
        {
            // A missing or unreadable pages file counts as empty rather than stopping a publish or
            // a sweep. Only a file that can't be read just now (locked) throws when the list is
            // read to be changed, so the empty list is never saved over the pages in it.
            try { return File.Exists(PagesFile)
                ? JsonSerializer.Deserialize<List<GalleryPage>>(File.ReadAllText(PagesFile)) ?? new() : new(); }
            catch (Exception e) when (!toChange || e is JsonException) { return new(); }
        }
    }

    private static void SavePages(List<GalleryPage> pages)
    {
        lock (pagesGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PagesFile)!);
            // The file is written to a .tmp file and then moved over the real one. A crash during
            // the write therefore leaves the previous list intact instead of a truncated file.
            File.WriteAllText(PagesFile + ".tmp", JsonSerializer.Serialize(pages));
            File.Move(PagesFile + ".tmp", PagesFile, overwrite: true);
        }
    }

    private static void Record(GalleryPage page)
    {
        var pages = Pages(toChange: true);
        // The existing entry is looked up before it is removed, so that its first Published time
        // can be carried over to the replacement.
        var keep = pages.FirstOrDefault(p => p.Folder == page.Folder && p.Slug == page.Slug);
        pages.RemoveAll(p => p.Folder == page.Folder && p.Slug == page.Slug);
        // Re-publishing (e.g. a video added later) keeps the first upload time, so the
        // expiry date never slips.
        pages.Add(keep is null ? page : page with { Published = keep.Published });
        SavePages(pages);
    }

    /// <summary>Deletes every online page older than GalleryKeepDays and returns the number it
    /// removed; a page that can't be reached is left in the list and retried next time.</summary>
    public static int RemoveExpired(Settings s, DateTime now)
    {
        if (s.GalleryKeepDays <= 0) return 0;
        var removed = 0;
        // A page's age counts from when the session was taken, read from its folder name, and
        // falls back to the recorded upload time only when the name holds no date. With
        // GalleryKeepDays = 30, a session from 18:42:11 on one day is due once `now` passes
        // 18:42:11 thirty days later. Pages that fail to delete stay in the file and come up again
        // on the next sweep.
        foreach (var page in Pages().Where(p => Taken(p.Folder, p.Published).AddDays(s.GalleryKeepDays) < now))
        {
            var error = Delete(s, page);
            if (error is not null) Program.Log($"gallery: couldn't remove {page.Slug}/{page.Folder}: {error}");
            else
            {
                removed++;
                Program.Log($"gallery: removed expired page {page.Slug}/{page.Folder}");
            }
        }
        return removed;
    }

    /// <summary>Takes down the page a guest's link (or a pasted session number) points at -
    /// files, event-index entry, and local record. Returns a message for the dialog, or null
    /// on success.</summary>
    public static string? Remove(Settings s, string linkOrSession)
    {
        var key = linkOrSession.Trim().TrimEnd('/');
        if (key == "") return "Paste the guest's link or session number.";
        // A key matches in three ways: a link ending in "/folder", the exact folder name, or a
        // bare session id followed by the random suffix. For example, "20261125_194212" matches
        // "20261125_194212-k3f9q2mwx7". The trailing '/' was trimmed above, so links pasted
        // with or without it behave the same.
        var hits = Pages().Where(p => key.EndsWith("/" + p.Folder) || p.Folder == key || p.Folder.StartsWith(key + "-")).ToList();
        if (hits.Count == 0) return "No published page matches that. Check the link or the session number (e.g. 20261125_194212).";
        foreach (var page in hits)
        {
            var error = Delete(s, page);
            // This stops at the first page that fails. Pages removed before it stay removed, and
            // their records are already gone from the pages file.
            if (error is not null) return "Couldn't remove it: " + error;
        }
        return null;
    }

    /// <summary>Deletes one published page from wherever it was uploaded. Everything is deleted
    /// before the event index is rewritten, so the public list never points at a hole.</summary>
    internal static string? Delete(Settings s, GalleryPage p)
    {
        try
        {
            var remote = p.Slug + "/" + p.Folder;
            if (IsFolder(p.Server))
            {
                var dir = Path.Combine(p.Server, p.Root, remote.Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            else
            {
                var host = Host(p.Server);
                // An empty root means the page sits directly under the FTP login folder.
                var path = p.Root == "" ? remote : p.Root + "/" + remote;
                // List the folder first; a folder the server reports as unavailable is treated
                // as already removed - removal exists to bring the page down, so there is
                // nothing left in the way.
                var names = new List<string>();
                string? line;
                // A folder the server reports as unavailable leaves `names` empty, and the page
                // still counts as removed.
                try
                {
                    // NLST may return full paths rather than bare names, so only the last path
                    // segment is kept for DELE.
                    using (var resp = Ftp(s, host, path, "NLST").GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream()!))
                        while ((line = reader.ReadLine()) != null)
                            if (line.Trim() != "") names.Add(line.Trim().Split('/').Last());
                }
                catch (WebException e) when (e.Response is FtpWebResponse { StatusCode: FtpStatusCode.ActionNotTakenFileUnavailable }) { /* already gone */ }
                // Files are deleted one by one first, and then the folder is removed, because RMD
                // only succeeds on an empty folder. RMD is skipped when the listing came back
                // empty or unavailable.
                foreach (var name in names) using (Ftp(s, host, path + "/" + name, "DELE").GetResponse()) { }
                if (names.Count > 0) using (Ftp(s, host, path, "RMD").GetResponse()) { }
            }
            // The event index is rewritten only after the files are gone, and only when this
            // folder was actually listed in it. The overview is re-uploaded to the page's own
            // recorded server and root.
            if (p.EventPage)
            {
                var list = LoadIndex(p.IndexDir);
                if (list.Remove(p.Folder))
                {
                    SaveIndex(p.IndexDir, list);
                    Target(s, p.Server, p.Root)(p.Slug + "/index.html",
                        Encoding.UTF8.GetBytes(EventPage(p.Event, list)));
                }
            }
            // The pages file is read again here rather than reused from the caller, so records
            // changed since the caller's snapshot are not lost.
            var rest = Pages(toChange: true);
            rest.RemoveAll(x => x.Folder == p.Folder && x.Slug == p.Slug);
            SavePages(rest);
            return null;
        }
        catch (Exception e) { return (e.InnerException ?? e).Message; }
    }

    /// <summary>Host (and port) part only - the configured path is used separately as the root.</summary>
    internal static string Host(string server) =>
        server.Replace("ftp://", "", StringComparison.OrdinalIgnoreCase)
              .Replace("ftps://", "", StringComparison.OrdinalIgnoreCase)
              .Trim('/');

    /// <summary>Where a page will be published: an absolute path (or \\server\share) is a folder
    /// synced to the website by the host's own tool; anything else is FTP.</summary>
    private static Action<string, byte[]> Target(Settings s) =>
        Target(s, s.FtpServer.Trim(), s.FtpPath.Trim().Trim('/', '\\'));

    /// <summary>The uploader for one specific host and root. Taken as arguments - not read from
    /// Settings - so a page can be removed later even after the admin has pointed the gallery at
    /// a different host.</summary>
    private static Action<string, byte[]> Target(Settings s, string server, string root)
    {
        if (IsFolder(server))
            return (path, data) =>
            {
                var file = Path.Combine(server, root, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, data);
            };
        var host = Host(server);
        // `made` lives as long as this uploader, so each folder prefix gets at most one MKD per
        // publish. With root "www" and path "party/f/photo.jpg", the requests are MKD "www",
        // "www/party" and "www/party/f", followed by STOR "www/party/f/photo.jpg".
        var made = new HashSet<string>();
        return (path, data) =>
        {
            var full = root == "" ? path : root + "/" + path;
            var parts = full.Split('/');
            // The loop stops one short of parts.Length, so the last segment, the file name itself,
            // is never sent as MKD.
            for (var i = 1; i < parts.Length; i++)            // create any missing folders, parents first
            {
                var dir = string.Join('/', parts[..i]);
                if (!made.Add(dir)) continue;
                // MKD errors are ignored. If the folder is really missing, the STOR below fails
                // and reports it.
                try { using var _ = Ftp(s, host, dir, "MKD").GetResponse(); }
                catch (WebException) { /* usually just "already exists" - carry on */ }
            }
            var request = Ftp(s, host, full, "STOR");
            // The data has to be written and the request stream closed before GetResponse, which
            // is what completes the STOR.
            using (var stream = request.GetRequestStream()) stream.Write(data);
            using var response = request.GetResponse();
        };
    }

    /// <summary>True when the configured destination is a folder on the PC (absolute path or
    /// UNC) rather than an FTP server address.</summary>
    internal static bool IsFolder(string server) =>
        server.Length > 2 && (server[1] == ':' || server.StartsWith(@"\\", StringComparison.Ordinal));

    private static FtpWebRequest Ftp(Settings s, string host, string path, string method)
    {
        // The host may carry a port, for example "example.org:2121". The path is relative to the
        // FTP login folder.
        var req = (FtpWebRequest)WebRequest.Create($"ftp://{host}/{path}");
        req.Method = method;
        req.Credentials = new NetworkCredential(s.FtpUser, s.FtpPassword);
        req.EnableSsl = s.FtpSsl;
        req.UsePassive = true;               // what nearly every web host expects
        req.UseBinary = true;
        req.KeepAlive = false;
        // The timeout is in milliseconds, so each FTP request gets 20 seconds.
        req.Timeout = 20_000;
        return req;
    }

    private static string E(string s) => WebUtility.HtmlEncode(s);

    /// <summary>The optional statistics ping: once per browser, an image request to the
    /// statistics address with the session number, marked "scan" when the page was opened from
    /// the QR code and "visit" otherwise. Empty when no http(s) statistics address is configured.</summary>
    internal static string StatsBeacon(string statsUrl, string sessionId)
    {
        var trimmed = statsUrl.Trim();
        if (!trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "";
        var url = JsonSerializer.Serialize($"{trimmed}{(trimmed.Contains('?') ? '&' : '?')}s={Uri.EscapeDataString(sessionId)}&e=");
        // The localStorage key is per session, so one browser is counted once per session. The
        // try/catch keeps the page working where storage access throws.
        return "try{var k='cb-seen-'+" + JsonSerializer.Serialize(sessionId) + ";" +
               "if(!localStorage.getItem(k)){localStorage.setItem(k,'1');var i=new Image();i.referrerPolicy='no-referrer';" +
               $"i.src={url}+(/[?&]from=qr/.test(location.search)?'scan':'visit')}}}}catch(e){{}}";
    }

    internal static string SessionPage(string eventName, string link, string photo, string gif,
        string video, bool eventPage, string until = "", string beacon = "")
    {
        var title = eventName.Trim() == "" ? "Your photos" : eventName.Trim();
        var of = eventName.Trim() == "" ? "" : " from " + eventName.Trim();

        var content = new StringBuilder();
        if (video != "")
            content.Append($"<figure><video src=\"{E(video)}\" autoplay loop muted playsinline " +
                         $"aria-label=\"{E("Your video" + of)}\"{(photo != "" && gif == "" ? " poster=\"" + E(photo) + "\"" : "")}></video></figure>");
        else if (gif != "")
            content.Append($"<figure><picture>" +
                         $"{(photo != "" ? "<source srcset=\"" + E(photo) + "\" media=\"(prefers-reduced-motion: reduce)\">" : "")}" +
                         $"<img src=\"{E(gif)}\" alt=\"{E("Your animation" + of)}\"></picture></figure>" +
                         $"{(photo != "" ? "<p class=\"note reduce\">The animation is paused because your phone is set to reduce motion. Download the GIF to see it.</p>" : "")}");
        if (photo != "")
            content.Append($"<figure><img src=\"{E(photo)}\" alt=\"{E("Your photo" + of)}\">" +
                         $"{(gif != "" || video != "" ? "<figcaption>Your print</figcaption>" : "")}</figure>");

        var buttons = new StringBuilder();
        if (photo != "") buttons.Append($"<a class=\"btn primary\" href=\"{E(photo)}\" download>Download photo</a>");
        if (gif != "") buttons.Append($"<a class=\"btn{(photo == "" ? " primary" : "")}\" href=\"{E(gif)}\" download>Download GIF</a>");
        if (video != "") buttons.Append($"<a class=\"btn\" href=\"{E(video)}\" download>Download video</a>");
        buttons.Append("<button class=\"btn\" id=\"share\" type=\"button\" aria-label=\"Share this page\">Share</button>");

        // og:image needs an absolute URL, so the file name is joined to the page link, which ends
        // in '/'.
        var ogImage = photo != "" ? "<meta property=\"og:image\" content=\"" + E(link + photo) + "\">" : "";
        return $"""
            <!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <meta name="robots" content="noindex,nofollow"><title>{E(title)} · your photos</title>
            <meta property="og:title" content="{E(title)}">{ogImage}<style>{Css}</style></head><body>
            <header><h1>{E(title)}</h1><p>Thanks for visiting the photo booth!</p></header>
            <main>{content}<div class="actions">{buttons}</div>
            {(eventPage ? "<p class=\"more\"><a href=\"../\">See everyone's photos from " + E(title) + "</a></p>" : "")}</main>
            <footer>{(until != "" ? "Your photos are available until " + E(until) + ". Download them to keep them." : "Keep this link to find your photos again.")}</footer>
            <script>{ShareScript}{(beacon != "" ? ";" + beacon : "")}</script>
            </body></html>
            """;
    }

    // Shared by the session pages and the event page, so both keep one design.
    private const string Css =
        ":root{--bg:#F8FAFC;--card:#fff;--line:#E2E8F0;--text:#0F172A;--muted:#475569;--accent:#2563EB}\n" +
        "*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font-family:system-ui,-apple-system,\"Segoe UI\",Roboto,sans-serif}\n" +
        "header{text-align:center;padding:28px 16px 8px}h1{margin:0;font-size:26px}header p{margin:6px 0 0;color:var(--muted)}\n" +
        "main{max-width:760px;margin:0 auto;padding:12px 16px 32px}\n" +
        "figure{margin:0 0 16px;background:var(--card);border:1px solid var(--line);border-radius:16px;padding:10px;box-shadow:0 4px 14px rgba(15,23,42,.06)}\n" +
        "figure img,figure video{display:block;width:100%;height:auto;border-radius:10px}figcaption{color:var(--muted);font-size:14px;padding:8px 4px 2px}\n" +
        ".actions{display:flex;flex-wrap:wrap;gap:10px;justify-content:center;margin:8px 0 20px}\n" +
        ".btn{display:inline-flex;align-items:center;justify-content:center;min-height:48px;padding:0 20px;border-radius:12px;border:1px solid #CBD5E1;background:var(--card);color:var(--text);font:600 16px system-ui,sans-serif;text-decoration:none;cursor:pointer}\n" +
        ".btn.primary{background:var(--accent);border-color:var(--accent);color:#fff}\n" +
        ".more{text-align:center}.more a{color:var(--accent);font-weight:600}\n" +
        "footer{text-align:center;color:var(--muted);font-size:14px;padding:0 16px 28px}\n" +
        ".grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(140px,1fr));gap:10px}\n" +
        ".grid a{display:block;background:var(--card);border:1px solid var(--line);border-radius:12px;overflow:hidden}\n" +
        ".grid img{display:block;width:100%;aspect-ratio:1;object-fit:cover}\n" +
        "a:focus-visible,button:focus-visible,video:focus-visible{outline:3px solid var(--accent);outline-offset:3px}\n" +
        ".note{color:var(--muted);font-size:14px;text-align:center;margin:-8px 0 12px}\n" +
        ".reduce{display:none}@media (prefers-reduced-motion:reduce){.reduce{display:block}}";
    private const string ShareScript =
        "var b=document.getElementById('share');if(navigator.share){b.onclick=function(){navigator.share({title:document.title,url:location.href})}}else{b.remove()};" +
        "if(matchMedia('(prefers-reduced-motion: reduce)').matches){document.querySelectorAll('video').forEach(function(v){v.removeAttribute('autoplay');v.pause();v.controls=true})}";

    private const string IndexFile = "gallery_index.json";

    /// <summary>An event index is a plain JSON array of folder names - always read ALL of it
    /// before writing, so a guest's page can never take down the others.</summary>
    private static List<string> LoadIndex(string dir)
    {
        var file = Path.Combine(dir, IndexFile);
        // Only JSON errors reset the index. An I/O error propagates to the caller.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? new() : new(); }
        catch (JsonException) { return new(); }   // an unreadable index starts over empty
    }

    private static void SaveIndex(string dir, List<string> list)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, IndexFile), JsonSerializer.Serialize(list));
    }

    /// <summary>The event's overview page: one thumbnail card per session, in index order.</summary>
    private static string EventPage(string eventName, List<string> list)
    {
        var title = eventName.Trim() == "" ? "Event photos" : eventName.Trim();
        // The links are relative because this page is served from the slug folder, next to the
        // session folders.
        var cards = string.Concat(list.Select(f =>
            $"<a href=\"{E(f)}/\"><img src=\"{E(f)}/thumb.jpg\" alt=\"{E("Photo booth session" + (TakenLabel(f) is { Length: > 0 } at ? ", " + at : ""))}\" loading=\"lazy\"></a>"));
        return $"""
            <!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <meta name="robots" content="noindex,nofollow"><title>{E(title)}</title><style>{Css}</style></head><body>
            <header><h1>{E(title)}</h1><p>{list.Count} photo booth session{(list.Count == 1 ? "" : "s")}</p></header>
            <main><div class="grid">{cards}</div></main></body></html>
            """;
    }

    /// <summary>"20260424_184211-k3f9q2mwx7" -> "Fri 18:42"; empty when the folder name holds no
    /// date - a blank alt text beats a wrong one.</summary>
    internal static string TakenLabel(string folder) =>
        folder.Length >= 15 &&
        DateTime.TryParseExact(folder[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t) ? t.ToString("ddd HH:mm", CultureInfo.GetCultureInfo("en-GB")) : "";
}
