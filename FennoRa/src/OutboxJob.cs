using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FennoRa;

/// <summary>One message in the delivery outbox. Sent is set after success so it is not delivered twice.</summary>
public class OutboxMessage
{
    /// <summary>A stable ID so the sender can claim this exact delivery.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// The default channel is Text, so a message is sent as text unless another channel is set.
    /// </summary>
    public string Channel { get; set; } = "Text";
    /// <summary>Where the message goes: the phone number, or the email address for an email send.</summary>
    public string To { get; set; } = "";
    /// <summary>The text the operator typed. Empty for the standard message.</summary>
    public string Message { get; set; } = "";
    /// <summary>
    /// This is checked before sending, so a message that has already been delivered is not
    /// delivered a second time.
    /// </summary>
    public bool Sent { get; set; }
    /// <summary>The moment the send was confirmed. Null when unsent.</summary>
    public DateTime? SentAt { get; set; }
    /// <summary>Set when the message could not be delivered and someone needs to act.</summary>
    public bool Blocked { get; set; }
    /// <summary>The reason given, so the maintainer knows what to fix.</summary>
    public string Error { get; set; } = "";
    /// <summary>Nothing to send before this time. Null means send now.</summary>
    public DateTime? HoldUntil { get; set; }
    /// <summary>When the sender first reached this message.</summary>
    public DateTime? Queued { get; set; }
}

/// <summary>One session's sharing job: its files, its messages and its retry state.</summary>
public class OutboxJob
{
    /// <summary>How many failed tries before the job is given up.</summary>
    public const int MaxAttempts = 70;
    /// <summary>Nothing larger is sent as an attachment.</summary>
    public const long MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>
    /// This is built fresh on each read from the stored paths. JsonIgnore keeps it out of the saved
    /// file, since it can always be rebuilt.
    /// </summary>
    [JsonIgnore] public GalleryPost Post => new(SessionDir, Id, Image, Gif, Video);

    /// <summary>
    /// The ID ties the job to a session: services look jobs up by session ID.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// The local clock is used, matching the DateTime.Now that Rearm uses for NextTry.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    public string SessionDir { get; set; } = "";
    public string Image { get; set; } = "";
    public string Gif { get; set; } = "";
    public string Video { get; set; } = "";
    /// <summary>Set once the AI picture has been rendered, so it is not rendered twice.</summary>
    public bool Rendered { get; set; }
    /// <summary>The job asks for the AI picture to be printed.</summary>
    public bool AiPrint { get; set; }
    /// <summary>The AI picture has been printed.</summary>
    public bool AiPrinted { get; set; }
    /// <summary>The AI photo has been approved.</summary>
    public bool Approved { get; set; }
    public bool WantsPage { get; set; }
    /// <summary>The gallery page for this job has been published.</summary>
    public bool Published { get; set; }
    public List<OutboxMessage> Messages { get; set; } = [];
    /// <summary>The AI style to apply. Empty means the gallery's default.</summary>
    public string AiStyle { get; set; } = "";
    /// <summary>Which photo the AI render starts from: empty is the taken one.</summary>
    public string AiSource { get; set; } = "";
    /// <summary>
    /// Fail moves the status to Waiting, or to Failed once attempts run out. Rearm moves it back to
    /// Waiting.
    /// </summary>
    public OutboxStatus Status { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// A Waiting job is not due before this time.
    /// </summary>
    public DateTime NextTry { get; set; }
    public string Error { get; set; } = "";
    public string Link { get; set; } = "";

    /// <summary>
    /// Each call counts one attempt. At MaxAttempts (70) the job stops as Failed and gets no next
    /// try.
    /// </summary>
    public void Fail(string why, DateTime now)
    {
        Error = why;
        if (++Attempts >= MaxAttempts)
        {
            Status = OutboxStatus.Failed;
            return;
        }
        Status = OutboxStatus.Waiting;
        // The wait is 30 s × 2^(attempts−1), capped at 600 s: 30, 60, 120, 240, 480, then 600 from
        // the sixth failure on. The exponent cap of 10 keeps Math.Pow small.
        NextTry = now + TimeSpan.FromSeconds(Math.Min(600, 30 * Math.Pow(2, Math.Min(Attempts - 1, 10))));
    }

    /// <summary>Put an old send back in the line: a fresh run of attempts, and a try straight away.</summary>
    public void Rearm()
    {
        var now = DateTime.Now;
        Status = OutboxStatus.Waiting;
        // Resetting Attempts gives the job the full 70 tries again.
        Attempts = 0;
        Error = "";
        // A NextTry of now makes the job due on the next pass.
        NextTry = now;
    }
}

/// <summary>The booth's door into the delivery code, built from the settings that are current when the work runs.</summary>
internal sealed class OutboxService(Func<Settings> settings) : IOutbox
{
    /// <summary>
    /// settings() is called on every use, so later changes to the settings apply without rebuilding
    /// the service.
    /// </summary>
    public string GalleryLink(GalleryPost post) => Gallery.LinkFor(settings(), post);
    public void Publish(GalleryPost post) => Outbox.Publish(post);
    public string Send(GalleryPost post, string channel, string to, string message = "", int holdSeconds = 0)
        => Outbox.Send(post, channel, to, message, holdSeconds);
    /// <summary>
    /// The result is the outbox's answer, whether the message was found and removed.
    /// </summary>
    public bool Cancel(string sessionId, string messageId) => Outbox.RemoveMessage(sessionId, messageId);
    public void Ai(GalleryPost post, string style, bool print = false) => Outbox.Ai(post, style, print);
    public bool IsPublished(string sessionId) => Outbox.IsPublished(sessionId);
    public bool PhoneSendsPaused(int perHour) => Outbox.PhoneSendsPaused(perHour);
}
