/*
 * Implements IOutbox with members that only write through Program.Log and return fixed values, so
 * callers run their normal flow without publishing or sending anything.
 */
using System;
using System.IO;

namespace FennoRa {
    // Stub outbox used by --selftest so a session-flow test never publishes nor
    // dials out.
    internal sealed class SelftestOutbox : IOutbox {
        public string GalleryLink(GalleryPost post) => null;
        public void Publish(GalleryPost post) => Program.Log($"selftest: outbox page {post.SessionId}");
        /// <summary>
        /// Ignores to and message; the returned id is always "selftest", which callers may hand
        /// back to Cancel.
        /// </summary>
        public string Send(GalleryPost post, string channel, string to, string message = "", int holdSeconds = 0) {
            Program.Log($"selftest: outbox {channel} queued for {post.SessionId} (held {holdSeconds} s)");
            return "selftest";
        }
        /// <summary>
        /// Reports every cancellation as successful, whatever the id.
        /// </summary>
        public bool Cancel(string sessionId, string messageId) {
            Program.Log($"selftest: outbox message {messageId} cancelled");
            return true;
        }
        public void Ai(GalleryPost post, string style, bool print = false) =>
            Program.Log($"selftest: outbox AI style {style}, photo {Path.GetFileName(post.Image)}, print {print}");
        public bool IsPublished(string sessionId) => false;
        /// <summary>
        /// Ignores perHour; phone sends count as paused only when --phone-paused appears among the
        /// command-line arguments.
        /// </summary>
        public bool PhoneSendsPaused(int perHour) => Array.IndexOf(Environment.GetCommandLineArgs(), "--phone-paused") >= 0;
    }
}
