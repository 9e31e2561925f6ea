using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using QRCoder;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    void TabGallery()
    {
        // --- The QR for the guests ---
        // We make it with the Windows picture recipe rather than any of QRCoder's loaders, which
        // would pull in WinForms.
        var url = (TextBox)F("gw_url");
        var frame = (Border)F("gw_qrframe");
        var empty = (TextBlock)F("gw_qrempty");
        var qr = (System.Windows.Controls.Image)F("gw_qr");
        void Draw()
        {
            // A blank or whitespace-only address shows the empty hint instead of a QR, and clears
            // the old image so a stale code is never left on screen.
            bool none = url.Text.Trim() == "";
            frame.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
            empty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
            if (none) { qr.Source = null; return; }
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(url.Text.Trim(), QRCodeGenerator.ECCLevel.M);
            // 8 pixels per module, with the quiet-zone margin that phone scanners expect around
            // the code.
            var png = new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(png);
            // OnLoad decodes the whole PNG during EndInit, so the bitmap no longer needs the
            // stream afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            qr.Source = img;
        }
        // The QR is redrawn on every keystroke; nothing here draws it before the first change.
        url.TextChanged += (_, _) => Draw();

        // Says, as plainly as we can say it, where a guest's page will go up and where it'll
        // open from.
        var where = (TextBlock)F("gw_where");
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
        var test = (Button)F("gw_test");
        var result = (TextBlock)F("gw_testresult");
        var link = (TextBlock)F("gw_testlink");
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
        test.Click += (_, _) => PublishTest();
        Where();
    }
}
