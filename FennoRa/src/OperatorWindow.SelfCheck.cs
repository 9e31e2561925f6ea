using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FennoRa;

internal sealed partial class OperatorWindow : Window
{
    /// <summary>Shoots every page in order, checks the helpers behind the pages and logs the outcome, then closes.</summary>
    private async Task SelfTestAsync()
    {
        // Counts every page shot across all groups; it numbers the file names and is reported as
        // the page total at the end.
        int index = 0;
        for (int g = 0; g < groups.Length; g++)
        {
            for (int p = 0; p < groups[g].Pages.Length; p++)
            {
                // navIndexMap maps navigation rows to groups, so a group without a row
                // gives -1 and the current navigation selection is left as it is.
                int navIndex = navIndexMap.IndexOf(g);
                if (navIndex >= 0) nav.SelectedIndex = navIndex;
                // The pill index follows the page order within the group, so the pills must list
                // pages in the same order as Pages.
                pills.SelectedIndex = p;
                // The wait gives animations and timed demos time to reach a visible state before
                // the frame is captured.
                await Task.Delay(1200); // let the timed demos run
                var doc = (FrameworkElement)Content;
                // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
                // window's laid-out size.
                var bmp = new RenderTargetBitmap((int)doc.ActualWidth, (int)doc.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(doc);
                // Spaces are stripped from group and page names so file names stay single tokens,
                // and the two-digit index keeps them sorted in shooting order.
                Platform.SavePng(bmp, $"operator_{index++:00}_{groups[g].Name.Replace(" ", "")}_{groups[g].Pages[p].Name.Replace(" ", "")}.png");
            }
        }
        // The Compliment picker's list, shot on its own.
        if (cache.TryGetValue("Workflow/2", out var editor) && editor is WorkflowEditor we
            && we.TestPicker("Compliment") is { } popup)
        {
            // The popup is closed before its child is taken, so the list is not rendered inside a
            // live popup window.
            popup.IsOpen = false;
            // A visual can have only one parent, so the list must be detached from the popup
            // before it can be laid out and rendered on its own.
            var list = (FrameworkElement)popup.Child; // taken out of the popup so the shot is the list itself
            popup.Child = null;
            // The width is fixed and the height is unbounded, so the list takes its full natural
            // height and the shot shows every entry rather than a scrolled part.
            list.Measure(new Size(430, double.PositiveInfinity));
            list.Arrange(new Rect(list.DesiredSize));
            list.UpdateLayout();
            await Task.Delay(300);
            var shot = new RenderTargetBitmap((int)list.ActualWidth, (int)list.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            shot.Render(list);
            Platform.SavePng(shot, "operator_picker_compliment.png");
        }

        // The AI styles editor, scrolled down.
        Navigate("AI FX", "Styles");
        // The pause lets the styles page build its content before the scroll viewer is looked up.
        await Task.Delay(800);
        if (host.Content is ScrollViewer content)
        {
            // The offset is in device-independent units and is clamped by the scroll viewer when
            // the content is shorter.
            content.ScrollToVerticalOffset(560);
            await Task.Delay(500);
            var window = (FrameworkElement)Content;
            var stylesShot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            stylesShot.Render(window);
            Platform.SavePng(stylesShot, "operator_ai_styles_editor.png");
        }

        // Swapping a button's clip from one set to another.
        var numbered = ButtonAnimations.SetChange("single_shot_07_neon_flicker.mp4", "single_shot_03_gold.mp4");
        // The expected tuples below show the differing middle part of each name and the shared
        // extension, including when the case differs.
        var prefixed = ButtonAnimations.SetChange("vintage_single_shot.mp4", "Neon_single_shot.mp4");
        // Identical old and new names are expected to give null, meaning there is no swap to make.
        var same = ButtonAnimations.SetChange("single_shot_neon.mp4", "single_shot_neon.mp4");
        bool swapped = numbered is ("07_neon_flicker", "03_gold", ".mp4") && prefixed is ("vintage", "Neon", ".mp4") && same == null;
        Program.Log($"operator selftest: button set swap {numbered} / {prefixed} / {(same == null ? "none" : same.ToString())} {(swapped ? "ok" : "FAIL")}");

        // Which theme each button's clip belongs to, by its file name.
        bool themed = ButtonAnimations.ThemeOf("selection/Single Shot", "single_shot_10_glitch.mp4") == "10_glitch"
            && ButtonAnimations.ThemeOf("selection/Single Shot", "Neon_Single_Shot.mp4") == "neon"
            && ButtonAnimations.ThemeOf("result/Print Button", "touch_to_print_07_neon_flicker.mp4") == "07_neon_flicker"
            && ButtonAnimations.ThemeOf("selection/Selection Flash", "vintage_make_a_selection.mp4") == "vintage"
            && ButtonAnimations.ThemeOf("review/Header", "choose_your_filter_01_fade_pulse.mp4") == null
            && ButtonAnimations.ThemeOf("review/Header", "neon_how_does_it_look.mp4") == "neon"
            && ButtonAnimations.ThemeOf("result/Header", "vintage_here_you_go.mp4") == "vintage"
            && ButtonAnimations.ThemeOf("print/Flash - Header", "choose_your_filter_01_fade_pulse.mp4") == "01_fade_pulse"
            && ButtonAnimations.ThemeOf("print/Flash - Cancel", "corporate_cancel.mp4") == "corporate"
            && ButtonAnimations.ThemeOf("result/Done Button", "chalkboard_done.mp4") == "chalkboard"
            && ButtonAnimations.ThemeOf("selection/Multi Shot", "single_shot_10_glitch.mp4") == null
            && ButtonAnimations.ThemeLabel("07_neon_flicker") == "Neon flicker (07)"
            && ButtonAnimations.ThemeLabel("chalkboard") == "Chalkboard";
        Program.Log($"operator selftest: button themes from file names {(themed ? "ok" : "FAIL")}");

        // The email sign-in store. Exercised in a scratch file so the booth's own store and settings stay untouched.
        var token = string.Join('.', B64Url("{\"alg\":\"none\"}"),
            B64Url("{\"preferred_username\":\"booth@example.com\"}"), null!);
        // The process ID in the name keeps two concurrent self-test runs from sharing one scratch
        // store.
        var scratch = Path.Combine(Path.GetTempPath(), $"fennora_oauth_selftest_{Environment.ProcessId}.json");
        MicrosoftMail.UseStoreFile(scratch);
        var probe = new Settings { SmtpOAuthClientId = "11111111-2222-3333-4444-555555555555", SmtpOAuthTenant = "common" };
        bool none = MicrosoftMail.SignedInAs(probe) == "";
        // A store entry is written by hand for the same client ID and tenant, so SignedInAs should
        // report the stored account without any real sign-in.
        File.WriteAllText(scratch, $"{{\"ClientId\":\"{probe.SmtpOAuthClientId}\",\"Tenant\":\"common\",\"Account\":\"booth@example.com\",\"RefreshTokenEnc\":\"x\",\"Scope\":\"{MicrosoftMail.Scope}\"}}");
        bool stored = MicrosoftMail.SignedInAs(probe) == "booth@example.com";
        // The stored entry belongs to the old client ID, so it must no longer count as signed in.
        probe.SmtpOAuthClientId = "99999999-2222-3333-4444-555555555555"; // another app registration: sign in again
        bool changedApp = MicrosoftMail.SignedInAs(probe) == "";
        MicrosoftMail.SignOut();
        // The check expects SignOut to delete the scratch store file. The token's account is read
        // from its unsigned payload's preferred_username claim.
        bool oauthOk = MicrosoftMail.Account(token) == "booth@example.com" && none && stored && changedApp && !File.Exists(scratch);
        Program.Log($"operator selftest: email OAuth2 sign-in store {(oauthOk ? "ok" : "FAIL")}");

        // Email through Microsoft Graph: the send address for the own and a shared mailbox, and how refusals are classified.
        bool sendsViaGraph = MicrosoftMail.SendUrl("booth@example.com", "booth@example.com").EndsWith("/me/sendMail")
            && MicrosoftMail.SendUrl("photos@example.com", "booth@example.com") == "https://graph.microsoft.com/v1.0/users/photos%40example.com/sendMail";
        // A refused sender is expected to be a plain error: it has no retry time and does not mark
        // the address as bad.
        var refusedSender = MicrosoftMail.Classify(403, "ErrorSendAsDenied", "", null, "photos@example.com");
        var refusedAddress = MicrosoftMail.Classify(400, "ErrorInvalidRecipients", "bad address", null, "");
        // A 429 is expected to keep the server's 30-second Retry-After. The 503 case with no
        // header is expected to fall back to 60 seconds.
        var throttled = MicrosoftMail.Classify(429, "ApplicationThrottled", "", TimeSpan.FromSeconds(30), "");
        bool refusalsRead = refusedSender.Error != null && !refusedSender.BadAddress && refusedSender.RetryAfter == null
            && refusedAddress.BadAddress && refusedAddress.Error != null && refusedAddress.RetryAfter == null
            && throttled.RetryAfter == TimeSpan.FromSeconds(30) && !throttled.BadAddress
            && MicrosoftMail.Classify(503, "", "", null, "").RetryAfter == TimeSpan.FromSeconds(60);

        // A large photo is shrunk to fit the email budget.
        bool fits;
        var original = Path.Combine(Path.GetTempPath(), $"fennora_email_selftest_{Environment.ProcessId}.png");
        string sent = "";
        try
        {
            // 3000x2000 noise barely compresses, so the PNG is far over the budget.
            var raw = new byte[3000 * 2000 * 4];
            // The fixed seed makes the noise, and so the starting file size, the same on every
            // run.
            new Random(5).NextBytes(raw);
            var bmp = BitmapSource.Create(3000, 2000, 96, 96, PixelFormats.Bgra32, null, raw, 3000 * 4);
            var png = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bmp) } };
            using (var stream = File.Create(original)) png.Save(stream);
            // The result must be a new file, no larger than 2,800,000 bytes, with its longest side
            // at most 2400 pixels.
            sent = Platform.FitForEmail(original, MicrosoftMail.MaxAttachmentBytes);
            var result = Platform.LoadBitmap(sent);
            fits = sent != original && new FileInfo(sent).Length <= MicrosoftMail.MaxAttachmentBytes
                && result is not null && Math.Max(result.PixelWidth, result.PixelHeight) <= 2400;
            Program.Log($"operator selftest: email photo {new FileInfo(original).Length / 1048576.0:0.0} MB {bmp.PixelWidth}x{bmp.PixelHeight} -> {new FileInfo(sent).Length / 1048576.0:0.00} MB {result?.PixelWidth}x{result?.PixelHeight}");
        }
        catch (Exception e) { fits = false; Program.Log($"operator selftest: email resize threw {e.Message}"); }
        finally { foreach (var path in new[] { original, sent }) try { if (path != "") File.Delete(path); } catch (IOException) { } }
        Program.Log($"operator selftest: email via Graph (mailbox, refusals, resizing) {(sendsViaGraph && refusalsRead && fits ? "ok" : $"FAIL url {sendsViaGraph} classify {refusalsRead} resize {fits}")}");

        // Upgrading kept layouts to the taller header defaults.
        var missed = new Dictionary<string, ScreenRegion> { ["review/Header"] = new(0, 8, 1536, 80), ["result/Header"] = new(0, 30, 1536, 70) };
        // This is a portrait layout: the width and height are passed swapped below.
        var old = new Dictionary<string, ScreenRegion> { ["result/Header"] = new(0, 40, 864, 90) };
        // Only review/Header is expected to change, from 80 to 92, while result/Header at 70 is
        // left alone, so the count is 1.
        int upgraded = ScreenLayouts.UpgradeDefaults(missed, ScreenLayouts.Width, ScreenLayouts.Height);
        // In the portrait layout the old 90-high result header is expected to rise to 124.
        int updatedOld = ScreenLayouts.UpgradeDefaults(old, ScreenLayouts.Height, ScreenLayouts.Width);
        bool tallDefaults = upgraded == 1 && missed["review/Header"].H == 92 && missed["result/Header"].H == 70
            && updatedOld == 1 && old["result/Header"].H == 124;
        Program.Log($"operator selftest: taller header defaults {(tallDefaults ? "ok" : "FAIL")}");

        // The button animations page, then the Neon theme applied and seen on every screen.
        Navigate("Screen Layout", "Button Animations");
        await Task.Delay(1500);
        var buttonsPage = (FrameworkElement)Content;
        var buttonsShot = new RenderTargetBitmap((int)buttonsPage.ActualWidth, (int)buttonsPage.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        buttonsShot.Render(buttonsPage);
        Platform.SavePng(buttonsShot, "operator_button_animations.png");
        if (cache.TryGetValue("Screen Layout/0", out var animationsEditor) && animationsEditor is ButtonAnimations page
            && page.TestApplyTheme("neon") is { } neon)
        {
            Program.Log($"operator selftest: Neon theme on {neon} buttons and headers");
            // The four-second waits give the newly themed video clips time to open before the
            // snapshot and the clip count.
            await Task.Delay(4000);
            Snap("operator_button_animations_neon.png");
            Program.Log($"operator selftest: button animations page clips {ClipsOpened()}");

            // Animation Screens is skipped, so only the canvas screens are shot with the theme
            // applied.
            foreach (var name in ScreenLayout.Screens.Select(s => s.Name).Where(s => s != "Animation Screens"))
            {
                Navigate("Screen Layout", name);
                await Task.Delay(4000);
                Snap($"operator_screen_{name.Replace(" ", "")}_neon.png");
                Program.Log($"operator selftest: {name} canvas clips {ClipsOpened()}");
            }
        }

        // Importing the same licence again or a file that is not a licence leaves the installed one in place.
        if (testImportLicence != null)
        {
            var licencePath = License.PathInUse(settings.LicensePath);
            // When no licence is installed, success means that none appears after the imports.
            var before = File.Exists(licencePath) ? File.ReadAllBytes(licencePath) : null;
            var junk = Path.Combine(Path.GetTempPath(), "fennora_selftest_junk.license");
            File.WriteAllText(junk, "operator=nobody\nsig=AAAA");
            // The installed default licence is re-imported as the repeat case. It is skipped when
            // the file does not exist.
            if (File.Exists(License.DefaultPath)) testImportLicence(License.DefaultPath);
            testImportLicence(junk);
            // The bytes are compared, so any rewrite that changes the content counts as a failure.
            bool kept = before == null ? !File.Exists(licencePath) : File.ReadAllBytes(licencePath).AsSpan().SequenceEqual(before);
            Program.Log($"operator selftest: licence import keeps the installed licence on a repeat or bad file {(kept ? "ok" : "FAIL")}; badge '{badgeText.Text}'");
            File.Delete(junk);
        }

        // The playlist order by session, the import folders and the setup steps.
        {
            var state = new WorkflowState { Playlist = { "a", "b", "c" } };
            // This logs which playlist file each of sessions 1 to 5 gets from the three entries,
            // showing how sessions wrap around a short playlist.
            Program.Log("operator selftest: playlist by session 1-5 = " + string.Join(",", Enumerable.Range(1, 5).Select(state.FileForSession)));
            var import = string.Join(", ", Media.All.Select(m => $"{m.Name}={Media.Files(m.Name).Count}"));
            Program.Log($"operator selftest: import folders {import}");

            Program.Log("operator selftest: setup steps " + string.Join(", ", SetupSteps().Select(s => $"{s.Title}={(s.Done() ? "done" : s.Optional ? "optional" : "to do")}")));
        }

        // The Setup and Stats pages, as pictures.
        foreach (var (group, shot) in new[] { ("Setup", "admin_setup.png"), ("Stats", "admin_stats.png") })
        {
            Navigate("Home", group);
            // Forcing layout here gives the new view real sizes without waiting; a view that is
            // still 0 wide is skipped.
            UpdateLayout();
            if (host.Content is FrameworkElement view && view.ActualWidth > 0)
            {
                // The height is capped at 1600 pixels so a long page does not produce an oversized
                // bitmap.
                var bmp = new RenderTargetBitmap((int)view.ActualWidth, (int)Math.Min(view.ActualHeight, 1600), 96, 96, PixelFormats.Pbgra32);
                bmp.Render(view);
                Platform.SavePng(bmp, shot);
            }
        }

        // The settings survive a save and load.
        settings.Save("selftest_settings.json");
        var restored = Settings.Load("selftest_settings.json");
        // This reads the second mode workflow, so the settings must hold at least two.
        Program.Log($"operator selftest: {index} pages; round-trip steps {settings.ModeWorkflows[1].States.Count}->{restored.ModeWorkflows[1].States.Count}, " +
                    $"shortcuts {restored.Shortcuts.Count}, printProfiles {restored.PrintProfiles.Length}");
        Close();
    }

    /// <summary>With --operator-selftest the self-test starts once the window has first been drawn.</summary>
    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (Program.OperatorSelfTest) await SelfTestAsync();
    }

    /// <summary>Saves the whole window as a PNG in the working folder.</summary>
    private void Snap(string file)
    {
        var window = (FrameworkElement)Content;
        var shot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        shot.Render(window);
        Platform.SavePng(shot, file);
    }

    /// <summary>How many of the clips on the page on show have opened, e.g. "5 of 6 opened".</summary>
    private string ClipsOpened()
    {
        var clips = new List<MediaElement>();
        void Find(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is MediaElement clip) clips.Add(clip);
                Find(child);
            }
        }
        if (host.Content is DependencyObject page) Find(page);
        // A clip has a picture size only once its file has opened.
        return $"{clips.Count(c => c.NaturalVideoWidth > 0)} of {clips.Count} opened";
    }

    /// <summary>Base64url without padding (as in a JSON web token) of a string's UTF-8 bytes.</summary>
    private static string B64Url(string text) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
