using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>
    /// The Gallery page's "where it goes" line and its test publish, over the controls GalleryPage builds. Returns the test
    /// publish for the page's button.
    /// </summary>
    Action GalleryPublishTest(TextBlock where, Button test, TextBlock result, TextBlock link)
    {
        // Says, as plainly as we can say it, where a guest's page will go up and where it'll
        // open from.
        void Where()
        {
            // Skipped while the text is hidden, so it only updates when Where is called while
            // visible.
            if (!where.IsVisible) return;
            var f = settings.FtpServer.Trim();
            var name = Gallery.Slug(settings.EventName);
            where.Text = f == ""
                ? "Set the FTP server (or a folder) on the FTP page first; pages are published there."
                : $"Each guest's page goes to {(Gallery.IsFolder(f) ? "the folder " : "ftp://")}{f.TrimEnd('/', '\\')}/{settings.FtpPath.Trim().Trim('/', '\\')}{(settings.FtpPath.Trim() == "" ? "" : "/")}{name}/… " +
                  $"and opens at {(settings.SharingBaseUrl.Trim() == "" ? "(web address)" : settings.SharingBaseUrl.Trim().TrimEnd('/'))}/{name}/…";
        }

        // --- publish a test page, to open on a phone ---
        async void PublishTest()
        {
            test.IsEnabled = false;
            result.Text = "Publishing…";
            link.Inlines.Clear();
            var dir = Path.Combine(Path.GetTempPath(), "fennora_gallery_test");
            var img = Path.Combine(dir, "photo.png");
            Directory.CreateDirectory(dir);
            // Settings are captured before the background work so it uses the values as they were
            // at the click.
            var s = settings;
            // Making the image and uploading run off the UI thread; the code after the await runs
            // back on it.
            var (pageUrl, message) = await Task.Run(() =>
            {
                new WpfImaging().MakeQr("FennoRa gallery test", img);
                return (Gallery.Publish(s, new GalleryPost(dir, "test", img, "", ""), out var err), err);
            });
            // A null page address means publishing failed, and the message says why.
            if (pageUrl == null)
            {
                result.Text = "Not published: " + message;
            }
            else
            {
                result.Text = "Published. Open it on your phone to check it:";
                var open = new Hyperlink(new Run(pageUrl)) { NavigateUri = new Uri(pageUrl) };
                // UseShellExecute hands the address to the system's default browser.
                open.RequestNavigate += (_, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                link.Inlines.Add(open);
            }
            test.IsEnabled = true;
        }
        // The line is filled now and again each time the page is shown.
        Where();
        refreshers.Add(Where);
        return PublishTest;
    }
}
