/*
 * Tests for the delivery outbox. A booth-side OutboxService or Outbox.Send queues a job for each
 * session, and Outbox.Tick, given an explicit time, tries whatever is due. Driving Tick with
 * chosen times checks undo holds, back-off, blocked contacts, the hourly phone ceiling and AI jobs
 * whose style is gone. Email goes to a local SMTP receiver or to a free port nobody answers. The
 * last test publishes a gallery page to a local FTP receiver and locks its pages file.
 */
namespace FennoRa.Tests;

/// <summary>The delivery outbox: what the booth queues through OutboxService, as the worker's Tick sends it; and the gallery page it publishes.</summary>
public class DeliveryTests
{
    /// <summary>
    /// Points the settings at a plain, non-SSL SMTP server on localhost at the given port.
    /// </summary>
    static Settings Email(Settings s, int port)
    {
        s.SmtpHost = "127.0.0.1"; s.SmtpPort = port; s.SmtpSsl = false; s.SmtpFrom = "booth@example.com";
        return s;
    }

    /// <summary>
    /// Finds the one outbox job whose id is the post's session id.
    /// </summary>
    static OutboxJob Job(GalleryPost post) => Outbox.All().Single(j => j.Id == post.SessionId);

    [Fact]
    public void Outbox_DeliversAQueuedEmailWithThePhotoAttached()
    {
        using var smtp = new SmtpReceiver();
        var s = Email(Sandbox.New(), smtp.Port);
        byte[] photo = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var post = Sandbox.Session(s, DateTime.Now, photo);
        // The booth holds an email five seconds for its undo, then the worker sends it.
        new OutboxService(() => s).Send(post, "Email", "guest@example.com", "", 5);
        // Ticking six seconds later clears the five-second undo hold, so the email is sent.
        Outbox.Tick(s, DateTime.Now.AddSeconds(6));

        // Waits up to ten seconds for the receiver. The attachment's base64 is compared with line
        // breaks removed because mail wraps long lines.
        string mail = smtp.Message.Wait(TimeSpan.FromSeconds(10)) ? smtp.Message.Result : "";
        Assert.Contains("photo.jpg", mail);
        Assert.Contains(Convert.ToBase64String(photo), mail.Replace("\r", "").Replace("\n", ""));
        var job = Job(post);
        Assert.Equal(OutboxStatus.Done, job.Status);
        Assert.True(job.Messages.Single().Sent);
        Assert.Contains(EventLog.Read(s.OutputDir), l => l.Event == "SendDelivered" && EventLog.Str(l, "Channel") == "Email");
    }

    [Fact]
    public void Outbox_ABadContactWaitsForAFix_AndAFixedOneGoesBackInLine()
    {
        var s = Sandbox.New();
        var post = Sandbox.Session(s, DateTime.Now);
        string id = Outbox.Send(post, "Email", "guest@example");
        // A contact that fails the check blocks its message and marks the job NeedsFix.
        Outbox.Tick(s, DateTime.Now);
        var job = Job(post);
        Assert.Equal(OutboxStatus.NeedsFix, job.Status);
        Assert.True(job.Messages.Single().Blocked);

        // An invalid replacement returns an error and keeps the old address. A valid one is
        // trimmed and lowercased, unblocked and put back in line.
        Assert.NotNull(Outbox.ChangeContact(post.SessionId, id, "still wrong", "44"));
        Assert.Equal("guest@example", Job(post).Messages.Single().To);
        Assert.Null(Outbox.ChangeContact(post.SessionId, id, " Guest@Example.com ", "44"));
        job = Job(post);
        Assert.Equal((OutboxStatus.Waiting, false), (job.Status, job.Messages.Single().Blocked));
    }

    [Fact]
    public void Outbox_AFailedSendBacksOff_ThenGivesUp()
    {
        // Nothing listens on the free port, so every send fails.
        var s = Email(Sandbox.New(), Sandbox.FreePort());   // nothing answers there
        var post = Sandbox.Session(s, DateTime.Now);
        Outbox.Send(post, "Email", "guest@example.com");
        var t0 = DateTime.Now;
        Outbox.Tick(s, t0);
        var job = Job(post);
        // The first failure retries after 30 s, and a tick before then tries nothing. The second
        // failure waits 60 s from its own try, from t0+31 to t0+91.
        Assert.Equal((OutboxStatus.Waiting, 1, t0.AddSeconds(30)), (job.Status, job.Attempts, job.NextTry));
        Outbox.Tick(s, t0.AddSeconds(29));
        Assert.Equal(1, Job(post).Attempts);
        Outbox.Tick(s, t0.AddSeconds(31));
        job = Job(post);
        Assert.Equal((2, t0.AddSeconds(91)), (job.Attempts, job.NextTry));

        // One attempt short of the maximum, the next failure gives up, marks the job Failed and
        // logs SendFailed.
        Outbox.Update(post.SessionId, j => j.Attempts = OutboxJob.MaxAttempts - 1);
        Outbox.Tick(s, t0.AddHours(1));
        Assert.Equal(OutboxStatus.Failed, Job(post).Status);
        Assert.Contains(EventLog.Read(s.OutputDir), l => l.Event == "SendFailed" && EventLog.Str(l, "Channel") == "Email");
    }

    [Fact]
    public void Outbox_AnUndoneSendNeverGoes_AndATextWaitsForTheGalleryPage()
    {
        var s = Email(Sandbox.New(), Sandbox.FreePort());
        var post = Sandbox.Session(s, DateTime.Now);
        var booth = new OutboxService(() => s);
        string email = booth.Send(post, "Email", "guest@example.com", "", 5);
        Outbox.Tick(s, DateTime.Now);
        // Held for the undo: not tried, so no attempt counts against it.
        var job = Job(post);
        // A held message is not tried, so it has no attempt and no error.
        Assert.Equal((OutboxStatus.Waiting, 0, ""), (job.Status, job.Attempts, job.Messages.Single().Error));
        // Cancel drops the message, and the emptied job reports Done.
        Assert.True(booth.Cancel(post.SessionId, email));
        Outbox.Tick(s, DateTime.Now.AddSeconds(6));
        job = Job(post);
        Assert.Equal((OutboxStatus.Done, 0), (job.Status, job.Messages.Count));

        // A text with {link} in its body waits for the gallery page. With no gallery set up, the
        // job error starts with Gallery: and the message is not tried.
        booth.Send(post, "Text", "07700 900123", "Your photos: {link}");
        Outbox.Tick(s, DateTime.Now);
        job = Job(post);
        Assert.Equal(OutboxStatus.Waiting, job.Status);
        Assert.Equal((false, ""), (job.Messages.Single().Sent, job.Messages.Single().Error));   // not tried without its link
        Assert.StartsWith("Gallery:", job.Error);
    }

    [Fact]
    public void Outbox_PhoneSendsPauseAtTheHourlyCeilingUnlessLifted()
    {
        var s = Sandbox.New();
        var post = Sandbox.Session(s, DateTime.Now);
        Outbox.Send(post, "Text", "07700 900123");
        Outbox.Send(post, "WhatsApp", "07700 900124");
        Outbox.Send(post, "Email", "guest@example.com");
        // Two phone messages are queued. A ceiling of 2 pauses phone sends, 3 does not, and 0 does
        // not pause them.
        Assert.Equal((true, false, false), (Outbox.PhoneSendsPaused(2), Outbox.PhoneSendsPaused(3), Outbox.PhoneSendsPaused(0)));
        // A future LiftedUntil overrides the ceiling; a past one does not.
        Outbox.LiftedUntil = DateTime.Now.AddHours(1);
        Assert.False(Outbox.PhoneSendsPaused(2));
        Outbox.LiftedUntil = DateTime.Now.AddHours(-1);
        Assert.True(Outbox.PhoneSendsPaused(2));
    }

    [Fact]
    public void Outbox_AnAiJobWithAStyleThatIsGoneFails()
    {
        var s = Sandbox.New();
        var post = Sandbox.Session(s, DateTime.Now);
        // An AI job that names a missing style fails the whole job, so its email is never sent.
        Outbox.Ai(post, "No such style");
        Outbox.Send(post, "Email", "guest@example.com");
        Outbox.Tick(s, DateTime.Now);
        var job = Job(post);
        Assert.Equal(OutboxStatus.Failed, job.Status);
        Assert.Contains("no longer exists", job.Error);
        Assert.False(job.Messages.Single().Sent);
    }

    [Fact]
    public void Gallery_PublishesAVideoOnlySession_AndNeverSavesOverALockedPagesList()
    {
        using var ftp = new FtpReceiver();
        var s = Sandbox.New();
        (s.GalleryEnabled, s.SharingBaseUrl, s.FtpServer, s.EventName) = (true, "https://photos.example.com", ftp.Server, "Our wedding");
        // Builds a session that has only an MP4 and points the post at a GIF that does not exist.
        GalleryPost VideoOnly(DateTime taken)
        {
            string dir = Path.GetDirectoryName(Sandbox.Session(s, taken).Image)!;
            File.WriteAllBytes(Path.Combine(dir, "animation.mp4"), [4, 5, 6]);
            // The GIF was never written.
            return new GalleryPost(dir, Path.GetFileName(dir), "", Path.Combine(dir, "animation.gif"), Path.Combine(dir, "animation.mp4"));
        }
        var first = VideoOnly(new DateTime(2026, 12, 13, 18, 0, 0));
        string? link = Gallery.Publish(s, first, out string? error);
        Assert.Null(error);
        // The link is the base URL, then the event name as a lowercase hyphenated folder, then the
        // session id with a suffix.
        Assert.StartsWith("https://photos.example.com/our-wedding/20261213_180000-", link);
        Assert.Equal(new byte[] { 4, 5, 6 }, ftp.Files.Single(f => f.Key.EndsWith("/animation.mp4")).Value);
        Assert.Contains(ftp.Files.Keys, k => k.EndsWith("/index.html"));
        // Records the page folder so the test can check later that the list is unchanged.
        string folder = Gallery.Pages().Single().Folder;

        // While the pages list is locked the publish fails, and the list keeps its page.
        using (new FileStream(Gallery.PagesFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Null(Gallery.Publish(s, VideoOnly(new DateTime(2026, 12, 13, 19, 0, 0)), out error));
        // While the pages file is held open exclusively, Publish returns null with an error, and
        // the saved list still holds only the first page.
        Assert.NotNull(error);
        Assert.Equal(folder, Gallery.Pages().Single().Folder);
    }
}
