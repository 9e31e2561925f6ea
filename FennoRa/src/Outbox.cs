using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FennoRa;

/// <summary>
/// Keeps one job file per session for what the guest asked for – the gallery page, an AI photo, its
/// print and the messages – and retries it in the background until it has gone out, also after a
/// restart. A named mutex makes sure only one process does the sending.
/// </summary>
internal static class Outbox
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private static readonly AutoResetEvent wake = new(false);
    private static readonly object gate = new();
    private static volatile bool retryNow;

    /// <summary>Prints the AI copies.</summary>
    internal static IPrinter Printer { get; set; } = new WpfPrinter();

    /// <summary>Where the job files go. <c>%ProgramData%\FennoRa\Outbox</c> in production.</summary>
    public static string Dir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoRa", "Outbox");

    private static string FileOf(string id) => Path.Combine(Dir, id + ".json");

    /// <summary>
    /// Reads, changes and saves a job under the outbox lock, so two callers never overwrite each
    /// other. Creates the job for <paramref name="post"/> when it doesn't exist yet. Returns what was
    /// saved, or null when there was no job and no way to create one.
    /// </summary>
    internal static OutboxJob? Update(string id, Action<OutboxJob> change, GalleryPost? post = null)
    {
        lock (gate)
        {
            var job = Load(id);
            if (job is null)
            {
                // Without a post there are no session files to build a job from, so the call does
                // nothing. Nor does it when the job's file is there but can't be read just now: a
                // fresh job saved over it would lose its messages and progress.
                if (post is null || File.Exists(FileOf(id)))
                    return null;
                job = new OutboxJob
                {
                    Id = id,
                    SessionDir = post.SessionDir,
                    Image = post.Image,
                    Gif = post.Gif,
                    Video = post.Video,
                    NextTry = DateTime.Now
                };
            }
            // The job is saved even when change left it unchanged, so the file always reflects the
            // last call.
            change(job);
            Save(job);
            return job;
        }
    }

    /// <summary>
    /// The guest asked to be published. This makes sure a copy waits to publish and wakes the worker
    /// so it happens now when it can. Call after the photo has been saved; publishing reads the files
    /// from <see cref="OutboxJob.SessionDir"/>.
    /// </summary>
    public static void Publish(GalleryPost post)
    {
        Update(post.SessionId, j =>
        {
            // Only while no AI style is chosen: otherwise the raw shot would replace the AI photo.
            if (j.AiStyle == "") j.Image = post.Image;
            j.Gif = post.Gif; j.Video = post.Video; j.WantsPage = true;
            if (!j.Published) j.Rearm();
        }, post);
        wake.Set();
    }

    /// <summary>
    /// Someone asked for an AI photo. The worker renders and frames it once; asking for a different
    /// style or photo starts it over.
    /// </summary>
    public static void Ai(GalleryPost post, string style, bool print = false)
    {
        Update(post.SessionId, j =>
        {
            // A new style or photo clears the render, print and approval flags, so the new AI
            // photo goes through every step again. Calling again with the same style and photo
            // keeps the progress made so far.
            if (j.AiStyle != style || j.AiSource != post.Image)
            {
                j.AiStyle = style;
                j.AiSource = post.Image;
                j.Image = "";
                j.Rendered = false;
                j.AiPrinted = false;
                j.Approved = false;
            }
            // The OR makes a print request sticky. A later call without print does not cancel one
            // already asked for.
            j.AiPrint |= print;
            j.Rearm();
        }, post);
        wake.Set();
    }

    /// <summary>
    /// Queues one delivery for a session (Text, Email or WhatsApp) and returns its id. The worker
    /// sends it, not before <paramref name="holdSeconds"/> have passed when given.
    /// </summary>
    public static string Send(GalleryPost post, string channel, string to, string message = "", int holdSeconds = 0)
    {
        var msg = new OutboxMessage
        {
            Channel = channel, To = to, Message = message, Queued = DateTime.Now,
            HoldUntil = holdSeconds > 0 ? DateTime.Now.AddSeconds(holdSeconds) : null
        };
        Update(post.SessionId, j =>
        {
            j.Messages.Add(msg);
            // Texts include the page link, so asking for a Text also asks for the page.
            if (channel == "Text") j.WantsPage = true;
            j.Rearm();
        }, post);
        wake.Set();
        return msg.Id;
    }

    /// <summary>
    /// The contact turned out to be wrong and the attendant said so. Put the right one in and let the
    /// delivery go. Null when it was put right; otherwise the reason, and the old contact is left
    /// where it was.
    /// </summary>
    public static string? ChangeContact(string jobId, string messageId, string newTo, string countryCode)
    {
        string? error = null;
        var job = Update(jobId, j =>
        {
            var m = j.Messages.FirstOrDefault(x => x.Id == messageId);
            if (m is null) { error = "That message is no longer in the outbox."; return; }
            if (m.Sent) { error = "Already sent."; return; }
            // A rejected contact returns before anything changes, so the old contact and its block
            // stay as they were.
            error = Contact.Check(m.Channel, newTo, countryCode, out var norm, out _);
            if (error != null) return;
            m.To = norm;
            m.Blocked = false; m.Error = "";
            j.Rearm();
        });
        // A job deleted meanwhile (cleaned up or rejected) ran no change at all.
        if (job is null) error = "That message is no longer in the outbox.";
        if (error == null) wake.Set();
        return error;
    }

    /// <summary>
    /// An extra recipient for a photo already made. Goes into the same outbox as the guest's own
    /// message, so it is retried like any other delivery. Null when it was added, otherwise the reason.
    /// </summary>
    public static string? AddRecipient(string jobId, string channel, string to, string message, string countryCode)
    {
        string? error = Contact.Check(channel, to, countryCode, out var norm, out _);
        if (error != null) return error;
        var job = Update(jobId, j =>
        {
            j.Messages.Add(new OutboxMessage { Channel = channel, To = norm, Message = message, Queued = DateTime.Now });
            if (channel == "Text") j.WantsPage = true;
            j.Rearm();
        });
        if (job is null) return "That photo is no longer in the outbox.";
        wake.Set();
        return null;
    }

    /// <summary>Takes a recipient off a photo that hasn't been sent yet. Returns whether it was there.</summary>
    public static bool RemoveMessage(string jobId, string messageId)
    {
        var removed = false;
        // Sent messages are excluded, so a delivery that has gone out can't be removed.
        Update(jobId, j => removed = j.Messages.RemoveAll(m => m.Id == messageId && !m.Sent) > 0);
        return removed;
    }

    /// <summary>
    /// Sets an unfinished delivery off again now. A message that can't be fixed by waiting (a bad
    /// number or address) keeps its error: trying the same contact again would fail again.
    /// </summary>
    public static void Retry(OutboxJob j)
    {
        Update(j.Id, job =>
        {
            foreach (var m in job.Messages.Where(m => !m.Sent))
                m.Error = m.Blocked ? m.Error : "";
            job.Rearm();
        });
        wake.Set();
    }

    /// <summary>
    /// Puts every backed-off delivery in the outbox onto the next tick, so a retry or a freshly
    /// connected network happens now instead of at the next scheduled time.
    /// </summary>
    public static void RetryAllNow()
    {
        retryNow = true;
        wake.Set();
    }

    /// <summary>Someone passed the AI photo, so the held deliveries may go out.</summary>
    public static void Approve(OutboxJob j)
    {
        var updated = Update(j.Id, job => { job.Approved = true; job.Rearm(); });
        if (updated != null) Event(updated, "AiApproved", new { updated.AiStyle });
        wake.Set();
    }

    /// <summary>
    /// An attendant threw a rendered AI photo away. The render and its framed copy go with it, and so
    /// does the job.
    /// </summary>
    public static void Reject(OutboxJob j)
    {
        // The event is written first, because it needs the job's session folder.
        Event(j, "AiRejected", new { j.AiStyle });
        var styleSlug = Gallery.Slug(j.AiStyle);
        foreach (var file in new[] { $"ai_{styleSlug}.jpg", $"ai_framed_{styleSlug}.jpg" })
        {
            // File.Delete doesn't throw for a file that isn't there, so a render that never
            // finished is not an error.
            try { File.Delete(Path.Combine(j.SessionDir, file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Program.Log("outbox: reject " + e.Message); }
        }
        Delete(j);
        Program.Log("outbox: " + j.Id + " AI photo rejected");
    }

    public static void Delete(OutboxJob j)
    {
        lock (gate)
        {
            try { File.Delete(FileOf(j.Id)); }
            catch (IOException e) { Program.Log("outbox: delete " + e.Message); }
        }
    }

    public static List<OutboxJob> All()
    {
        var jobs = new List<OutboxJob>();
        if (!Directory.Exists(Dir)) return jobs;
        foreach (var f in Directory.GetFiles(Dir, "*.json"))
            try { if (JsonSerializer.Deserialize<OutboxJob>(Read(f), Json) is { } job) jobs.Add(job); }
            catch (Exception e) { Program.Log("outbox: unreadable " + f + ": " + e.Message); }
        // Newest first for display; Tick re-sorts to oldest first for sending.
        return jobs.OrderByDescending(j => j.Created).ToList();
    }

    public static bool IsPublished(string id) => Load(id)?.Published == true;

    // A night of photos can turn into a few hundred texts, and every message the booth sends costs
    // money. So there is a ceiling on how many phone messages go out per hour, and a way to lift it
    // for a while.
    public static int PhoneSendsLastHour()
    {
        var since = DateTime.Now.AddHours(-1);
        // This counts Text and WhatsApp messages queued in the last hour, whether sent or not. The
        // ceiling therefore also covers messages that are still waiting.
        return All().Sum(j => j.Messages.Count(m => m.Channel != "Email" && m.Queued > since));
    }

    private static string LiftFile => Path.Combine(Dir, "limits_lifted_until.txt");

    /// <summary>The moment the attendant lifted the limit until, or null when it is still on.</summary>
    public static DateTime? LiftedUntil
    {
        get
        {
            try
            {
                // The file holds the round-trip ("o") format written by the setter. A lift time
                // that has already passed reads as null, so an expired lift turns the limit back
                // on without anything deleting the file.
                return File.Exists(LiftFile) &&
                       DateTime.TryParse(File.ReadAllText(LiftFile), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) &&
                       d > DateTime.Now ? d : null;
            }
            catch (IOException) { return null; }
        }
        set
        {
            Directory.CreateDirectory(Dir);
            if (value is null)
                try { File.Delete(LiftFile); }
                catch (IOException) { }
            else File.WriteAllText(LiftFile, value.Value.ToString("o"));
        }
    }

    /// <summary>
    /// A perHour of zero or less means there is no ceiling. An active lift also overrides the
    /// ceiling.
    /// </summary>
    public static bool PhoneSendsPaused(int perHour) =>
        perHour > 0 && LiftedUntil is null && PhoneSendsLastHour() >= perHour;

    private static OutboxJob? Load(string id)
    {
        try { return File.Exists(FileOf(id)) ? JsonSerializer.Deserialize<OutboxJob>(Read(FileOf(id)), Json) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A job file's text, read with FileShare.Delete, so a Save that moves the new file over it
    /// meanwhile still succeeds.
    /// </summary>
    private static string Read(string file)
    {
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete));
        return reader.ReadToEnd();
    }

    private static void Save(OutboxJob j)
    {
        Directory.CreateDirectory(Dir);
        var file = FileOf(j.Id);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(j, Json));
        // The job is written to a .tmp file and then moved over the real one. A concurrent Load or
        // All therefore sees either the old or the new JSON, never a half-written file.
        File.Move(tmp, file, true);   // someone can be reading the job while a delivery writes it back
    }

    // --- the worker -------------------------------------------------------

    private static bool started;

    public static void Start(Func<Settings> settings)
    {
        // Start runs the worker once; later calls return without starting a second thread.
        if (started) return;
        started = true;
        // A network that comes back should not have to wait out its own backoff.
        NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) RetryAllNow(); };
        NetworkChange.NetworkAddressChanged += (_, _) => RetryAllNow();
        var t = new Thread(() => Loop(settings)) { IsBackground = true, Name = "Outbox" };
        // The worker runs as STA because framing and printing use WPF imaging, which needs a
        // single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private static void Loop(Func<Settings> settings)
    {
        // The Local\ prefix scopes the name to the current login session, so only booth processes
        // in the same session exclude each other.
        using var only = new Mutex(false, @"Local\FennoRa.Outbox");
        var held = false;
        var cleaned = DateTime.MinValue;
        var checkedCredits = DateTime.MinValue;
        while (true)
        {
            // A zero timeout makes the mutex a non-blocking test, so the loop never stalls while
            // another process is sending. An abandoned mutex means its last holder died without
            // releasing it; the wait still hands ownership to this thread, so that counts as held.
            // Once held, the mutex is kept until the thread ends.
            if (!held) try { held = only.WaitOne(0); } catch (AbandonedMutexException) { held = true; }
            if (held)
            {
                try
                {
                    var s = settings();
                    // Hourly housekeeping: old outbox jobs, guest data past its keep days, expired
                    // gallery pages.
                    if (DateTime.Now - cleaned > TimeSpan.FromHours(1))
                    {
                        Clean(s.AiKeepDays);
                        GuestData.DeleteOlderThan(s, s.PhotoKeepDays, DateTime.Now);
                        Gallery.RemoveExpired(s, DateTime.Now);
                        cleaned = DateTime.Now;
                    }
                    // And the kit's own credit balances, so a prepaid kit can't run dry unnoticed.
                    if (DateTime.Now - checkedCredits > TimeSpan.FromMinutes(5))
                    {
                        Credits.Check(s);
                        checkedCredits = DateTime.Now;
                    }
                    // The flag is read and cleared before Tick runs. A RetryAllNow that arrives
                    // during the tick sets it again and is honoured on the next pass instead of
                    // being lost.
                    var retry = retryNow;
                    retryNow = false;
                    Tick(s, DateTime.Now, retry);
                }
                catch (Exception e) { Program.Log("outbox: " + e); }
            }
            // The worker sleeps for at most 5 seconds, and any call that sets wake cuts that
            // short. Backoff is still enforced through NextTry inside Tick.
            wake.WaitOne(5000);
        }
    }

    internal static void Tick(Settings s, DateTime now, bool ignoreBackoff = false, string? only = null)
    {
        // Only ids are snapshotted, oldest job first. Each job is reloaded below because a UI call
        // may have changed or deleted it since All read it.
        foreach (var id in All()
                     .Where(j => (j.Status == OutboxStatus.Waiting && (ignoreBackoff || j.NextTry <= now)
                                  || j.Status == OutboxStatus.Held && !s.AiModeration)   // derived from the approval, not timed
                                 && (only is null || j.Id == only))
                     .OrderBy(j => j.Created).Select(j => j.Id).ToList())
        {
            var job = Load(id);
            if (job is null) continue;

            // Approval can be switched off while photos from before are still held. Nobody is going
            // to approve those any more, so they go out as approved.
            if (job.Status == OutboxStatus.Held)
                job = Update(id, j => { j.Approved = true; j.Rearm(); }) ?? job;
            string? problem = null;
            TimeSpan wait = TimeSpan.Zero;

            // the copy the guest gets back is the chosen style
            if (job.AiStyle != "" && !job.Rendered)
            {
                var style = s.AiStyles.FirstOrDefault(x => x.Name == job.AiStyle);
                var err = style is null ? "The AI style \"" + job.AiStyle + "\" no longer exists."
                        : !File.Exists(job.AiSource) ? "The photo to render is missing." : null;
                // A missing style or source photo can't be fixed by waiting, so the job goes
                // straight to Failed instead of backing off.
                if (err != null) { Update(id, j => { j.Status = OutboxStatus.Failed; j.Error = err; }); continue; }

                var render = Path.Combine(job.SessionDir, "ai_" + Gallery.Slug(job.AiStyle) + ".jpg");
                var ratio = AiRender.SlotRatio(s.Templates[Settings.AiTemplate]);
                // The job id includes the source file's write time and the slot ratio. A retouched
                // photo or a changed layout therefore gets a new id instead of reusing an earlier
                // render for the same style and file.
                var jobId = Portal.JobId(job.Id, job.AiStyle, job.AiSource, File.GetLastWriteTimeUtc(job.AiSource).Ticks.ToString(), ratio);
                var renderErr = AiRender.Run(s, style!, job.AiSource, render, jobId, ratio);
                if (renderErr != null)
                {
                    Update(id, j => j.Fail("AI render: " + renderErr, now));
                    Program.Log("outbox: " + id + " AI render failed: " + renderErr);
                    continue;
                }

                var framed = Framed(s, render, job.AiStyle, job.SessionDir);
                job = Update(id, j =>
                {
                    // The render took time, and in the meantime Ai may have switched style or
                    // source. The result is stored only if the job still asks for exactly what was
                    // rendered; otherwise Rendered stays false and the new request renders on a
                    // later tick.
                    if (j.AiSource == job.AiSource && j.AiStyle == job.AiStyle)
                    {
                        j.Image = framed;
                        j.Rendered = true;
                    }
                }) ?? job;
                Program.Log($"outbox: {id} AI rendered ({job.AiStyle})");
                // Stop here when another style was requested during the render; that request is
                // handled on a later tick.
                if (!job.Rendered) continue;   // someone asked for another style while this one was running
            }

            // with moderation on, an AI photo waits until someone looks at it
            if (job.AiStyle != "" && job.Rendered && s.AiModeration && !job.Approved)
            {
                Update(id, j => { j.Status = OutboxStatus.Held; j.Error = "Waiting for your approval (AI FX › Approve)"; });
                Program.Log("outbox: " + id + " AI photo held for approval");
                continue;
            }

            // The AI copy is printed here, once. Without printing or AI auto-print the print is dropped.
            if (job.Rendered && job.AiPrint && !job.AiPrinted)
            {
                // The print request is cleared rather than retried, so turning printing off
                // doesn't leave the job pending forever.
                if (!s.PrintingEnabled || !s.AiAutoPrint)
                    job = Update(id, j => j.AiPrint = false) ?? job;
                else
                {
                    var err = PrintAi(s, job);
                    // A print failure leaves AiPrinted false, which keeps the job pending; the
                    // final step then reschedules it with this problem as the error.
                    if (err != null) problem = "Print: " + err;   // retry on the next tick
                    else job = Update(id, j => j.AiPrinted = true) ?? job;
                }
            }

            if (job.WantsPage && !job.Published)
            {
                var link = Gallery.Publish(s, job.Post, out var err);
                if (link is null) problem = "Gallery: " + err;
                else
                {
                    job = Update(id, j => { j.Published = true; j.Link = link; }) ?? job;
                    Program.Log("outbox: " + id + " page published");
                    Event(job, "GalleryPublished", new { Link = link });
                }
            }

            // Texts carry the link to the page, so Text waits for it; the rest go whenever the
            // network allows it.
            var net = new NetSharing(s);
            foreach (var m in job.Messages.Where(m => !m.Sent && !m.Blocked).ToList())
            {
                if (m.HoldUntil is { } hold && hold > now) continue;   // coalescing window
                // Check the contact again right before sending; a bad one is blocked until someone fixes it.
                var invalid = Contact.Check(m.Channel, m.To, s.WhatsAppCountryCode, out var to, out _);
                // The change is applied only if To still matches what was checked. If
                // ChangeContact replaced the contact in the meantime, the new one is not blocked
                // by the verdict on the old one.
                if (invalid != null) { Update(id, j => { var x = j.Messages.FirstOrDefault(x => x.Id == m.Id); if (x != null && x.To == m.To) { x.Blocked = true; x.Error = invalid; } }); continue; }
                // Text bodies carry the gallery link, so a Text is never sent before the page is
                // published. It also waits when no page was ever requested.
                if (m.Channel == "Text" && !job.Published)
                {
                    problem ??= job.WantsPage ? "Text waits for the gallery page" : "Text needs the gallery (Sharing › Gallery)";
                    continue;
                }
                // A GIF too big to attach goes out as the photo plus the page link, so the email
                // waits for the page when one was asked for.
                var huge = job.Gif != "" && File.Exists(job.Gif) && new FileInfo(job.Gif).Length > net.MaxEmailAttachment;
                // Example: a GIF larger than MaxEmailAttachment is swapped for the photo plus the
                // link. If a page was asked for but isn't up yet, the email would go out without
                // its link, so it waits.
                if (m.Channel == "Email" && huge && job.WantsPage && !job.Published)
                {
                    problem ??= "Email waits for the gallery page (the GIF is too big to attach)";
                    continue;
                }
                string? err;
                if (m.Channel == "Email")
                {
                    // The GIF is attached only when it exists and fits; otherwise the still image
                    // is sent. The link is added only once the page is published.
                    var mailed = net.SendEmailDetailed(to, job.Gif != "" && File.Exists(job.Gif) && !huge ? job.Gif : job.Image, job.Published ? job.Link : "");
                    err = mailed.Error;
                    if (mailed.RetryAfter is { } after && after > wait) wait = after;
                    // A rejected address is blocked rather than retried, because the same address
                    // would fail again until someone edits it.
                    if (mailed.BadAddress)
                    {
                        Update(id, j => { var x = j.Messages.FirstOrDefault(x => x.Id == m.Id); if (x != null && x.To == m.To) { x.Blocked = true; x.Error = err; } });
                        continue;
                    }
                }
                else
                {
                    err = m.Channel == "WhatsApp"
                        ? net.SendWhatsApp(to, job.Video != "" ? job.Video : job.Image)
                        : SmsProviders.Send(s, to, WithLink(m.Message, job.Link), Portal.JobId(job.Id, m.Id, to, WithLink(m.Message, job.Link)));
                }
                // This records the outcome against the message only while its contact is
                // unchanged, so a contact edited mid-send keeps its cleared state and is tried
                // again.
                Update(id, j => { var x = j.Messages.FirstOrDefault(x => x.Id == m.Id); if (x != null && x.To == m.To) { x.Error = err ?? ""; if (err is null) { x.Sent = true; x.SentAt = DateTime.Now; } } });
                if (err is null) { Program.Log($"outbox: {id} {m.Channel.ToLowerInvariant()} sent"); Event(job, "SendDelivered", new { m.Channel, Tries = job.Attempts + 1 }); }
                else problem ??= m.Channel + ": " + err;
            }

            // One place decides what the job is now. Messages still in their coalescing window keep
            // the job waiting until the earliest of them is due.
            var updated = Update(id, j =>
            {
                // Messages still in their coalescing window neither count as pending nor fail the
                // job. They only bring NextTry forward, as the next comment shows.
                var holds = j.Messages.Where(m => !m.Sent && !m.Blocked && m.HoldUntil > now).Select(m => m.HoldUntil!.Value).ToList();
                var pending = j.WantsPage && !j.Published
                              || j.AiPrint && !j.AiPrinted
                              || j.Messages.Any(m => !m.Sent && !m.Blocked && !(m.HoldUntil > now));
                if (pending) j.Fail(problem ?? "Waiting to send", now);
                else if (holds.Count > 0) { j.Status = OutboxStatus.Waiting; j.Error = ""; }
                else if (j.Messages.Any(m => m.Blocked)) { j.Status = OutboxStatus.NeedsFix; j.Error = "Check the contact details"; }
                else { j.Status = OutboxStatus.Done; j.Error = ""; j.Attempts = 0; }
                // Example: the job is pending with NextTry at 12:10, and a held message is due at
                // 12:05. NextTry becomes 12:05 so the held message isn't delayed by the backoff.
                // With nothing pending, the earliest hold always sets NextTry.
                if (holds.Count > 0 && (!pending || holds.Min() < j.NextTry)) j.NextTry = holds.Min();
                // A provider's RetryAfter can push the next try later than the backoff Fail chose,
                // but never earlier. For example, a failure at 12:00 with a 10-minute RetryAfter
                // and a backoff to 12:02 gives 12:10.
                if (pending && j.Status == OutboxStatus.Waiting && now + wait > j.NextTry) j.NextTry = now + wait;
            });
            if (updated is { Status: OutboxStatus.Failed })
                foreach (var m in updated.Messages.Where(m => !m.Sent))
                    Event(updated, "SendFailed", new { m.Channel, Error = Scrub(updated.Error) });
        }
    }

    /// <summary>
    /// The AI render put into the AI layout (template 3), saved as a JPEG in the session folder. When
    /// the layout can't be drawn, the plain render is returned instead.
    /// </summary>
    internal static string Framed(Settings s, string render, string style, string sessionDir)
    {
        var png = Path.Combine(sessionDir, "ai_framed_" + Gallery.Slug(style) + ".png");
        var jpg = Path.ChangeExtension(png, ".jpg");
        try
        {
            // The PNG is only an intermediate file; it is removed once the JPEG has been written.
            if (!new WpfImaging().Compose(s.Templates[Settings.AiTemplate], new[] { render }, png, ""))
                return render;
            File.WriteAllBytes(jpg, Platform.OnSta(() => Platform.Jpeg(png, 0)));
            File.Delete(png);
            return jpg;
        }
        catch (Exception e)
        {
            Program.Log("outbox: AI layout failed, sending the plain render: " + e.Message);
            return render;
        }
    }

    /// <summary>
    /// Prints the AI copy once with print profile 3. Returns the problem text when nothing reached
    /// the printer, null when the print was queued.
    /// </summary>
    private static string? PrintAi(Settings s, OutboxJob job)
    {
        var profile = s.PrintProfiles[Settings.AiTemplate];
        // The two flags add up. Example: Rotate90 and Reverse together give 270 degrees. An empty
        // profile printer falls back to the default printer.
        var r = Printer.Print(job.Image, 1, profile.Printer != "" ? profile.Printer : s.PrinterName,
            (profile.Rotate90 ? 90 : 0) + (profile.Reverse ? 180 : 0));
        Event(job, "PrintResult", new { queued = r.Queued, problem = r.Problem, Ai = true });
        if (!r.Queued)
            return r.Problem ?? "it didn't reach the printer";
        Program.Log("outbox: " + job.Id + " AI print queued" + (r.Problem != null ? " (" + r.Problem + ")" : ""));
        return null;
    }

    private static void Event(OutboxJob job, string name, object? props)
    {
        // Events go to the parent of the session folder, and a job with no parent folder is not
        // logged.
        var folder = Path.GetDirectoryName(job.SessionDir);
        if (folder?.Length > 0) EventLog.Write(folder, job.Id, name, props);
    }

    /// <summary>
    /// Takes email addresses and phone numbers out of an error text before it goes into the event log.
    /// </summary>
    internal static string Scrub(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\S+@\S+|\+?\d[\d ()-]{6,}\d", "…");

    private static string WithLink(string message, string link)
    {
        var m = message.Replace("{link}", link);
        return m.Contains(link) ? m : (m + " " + link).Trim();
    }

    private static void Clean(int keepDays)
    {
        // Only finished jobs and held AI photos are removed; anything still waiting stays until it
        // has gone out.
        foreach (var j in All().Where(j => j.Status is OutboxStatus.Done or OutboxStatus.Held && j.Created < DateTime.Now.AddDays(-Math.Max(1, keepDays))))
            Delete(j);
    }
}
