using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FennoRa;

/// <summary>
/// Restyles an already-composed print with Google's image model (Nano Banana). The print goes
/// in as a reference image along with an optional scene, and the reply is used as the new print:
/// its face is swapped in by the service's own reference handling, so this path has no face
/// tooling of its own.
/// Direct mode posts to Google with a BYOK key. Credits mode (AiUseCredits) sends the photo,
/// prompt and references through the portal, which holds the key and meters each render:
/// that is what makes the renders a sellable package.
/// </summary>
internal static class AiRender
{
    /// <summary>The image models offered in the picker. The id is passed through verbatim.</summary>
    public static readonly string[] Models = ["gemini-nano-banana-2.1", "gemini-3.1-flash-image", "gemini-3-pro-image", "gemini-3.1-flash-lite-image"];
    public static readonly string[] Ratios = ["1:1", "2:3", "3:2", "3:4", "4:3", "4:5", "5:4", "9:16", "16:9", "21:9"];
    public static readonly string[] Sizes = ["1K", "2K", "4K"];

    /// <summary>
    /// Renders one styled print into outPath. The photo, the style's scene references and its
    /// prompt go to the model. null on success, otherwise the message to show the photographer.
    /// </summary>
    public static string Run(Settings s, AiStyle style, string photo, string outPath, string? jobId = null, string? ratio = null)
    {
        if (style.FaceSwap)
        {
            // A face swap may have an empty prompt, but it needs at least one reference that still
            // resolves to a file.
            if (!style.References.Any(r => Platform.Resolve(r) != null))
                return "The face swap \"" + style.Name + "\" has no scene image: add one under Reference images.";
        }
        else if (style.Prompt.Trim() == "")
        {
            return "The style \"" + style.Name + "\" has no prompt.";
        }
        ratio ??= style.AspectRatio;
        if (s.AiUseCredits)
        {
            // Renders without a caller-supplied job are filed under "test" with a fresh GUID, so
            // no two of them share an id.
            jobId ??= Portal.JobId("test", Guid.NewGuid().ToString());
            return RunOnCredits(s, style, photo, outPath, jobId, ratio);
        }
        if (s.AiApiKey.Trim() == "") return "Enter your Google AI API key on the AI FX page first.";
        try
        {
            // The prompt goes first, then the print, then the scenes. This matches the order sent
            // through the portal.
            var parts = new List<object> { new { type = "text", text = style.FullPrompt() }, Image(photo) };
            // Take runs before Resolve, so a missing reference uses up one of the four places
            // rather than letting a fifth one in. The credits path does the same.
            foreach (string r in style.References.Take(AiStyle.MaxReferences))
            {
                string? p = Platform.Resolve(r);
                if (p != null) parts.Add(Image(p));
            }
            var body = new
            {
                model = s.AiModel.Trim(),
                input = parts,
                generation_config = new
                {
                    response_modality = "image",
                    aspect_ratio = ratio,
                    image_size = s.AiImageSize,
                    mime_type = "image/jpeg",
                },
            };
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://generativelanguage.googleapis.com/v1beta/interactions")
                { Content = JsonContent.Create(body) };
            req.Headers.Add("x-goog-api-key", s.AiApiKey.Trim());
            using var resp = client.Send(req);
            string json = resp.Content.ReadAsStringAsync().Result;
            if (!resp.IsSuccessStatusCode) return GoogleError(json, (int)resp.StatusCode);
            var (data, text) = FindImage(JsonDocument.Parse(json).RootElement);
            if (data == null)
            {
                // The reply is cut to 2000 characters so a large base64 payload does not flood the
                // log.
                Program.Log("ai: no image in reply: " + (json.Length > 2000 ? json[..2000] : json));
                return text != ""
                    ? "No image came back. Google said: " + text.Trim()
                    : "No image came back; Google's safety filters may have blocked this photo or prompt.";
            }
            byte[] jpg = Convert.FromBase64String(data);
            if (style.Overlay != "") jpg = WithOverlay(jpg, style.Overlay);
            File.WriteAllBytes(outPath, jpg);
            return null;
        }
        catch (Exception ex)
        {
            Program.Log("ai: " + ex);
            // The inner exception's message is shown when there is one, since it usually holds the
            // concrete cause.
            return ex.InnerException?.Message ?? ex.Message;
        }
    }

    /// <summary>Credits mode: the request goes through the portal, which holds the Google key and
    /// meters each render against the user's package. A sold-out key comes back as an error for
    /// them to top up.</summary>
    private static string RunOnCredits(Settings s, AiStyle style, string photo, string outPath, string jobId, string ratio)
    {
        try
        {
            // The print and the scene references go in at 2048px to trim the upload.
            var ordered = new List<byte[]> { Platform.Jpeg(photo, 2048) };
            foreach (string r in style.References.Take(AiStyle.MaxReferences))
            {
                string? p = Platform.Resolve(r);
                if (p != null) ordered.Add(Platform.Jpeg(p, 2048));
            }
            string? err = Portal.Render(s, jobId, style.FullPrompt(), ordered, ratio, out byte[] jpg);
            if (err != null) return err;
            // The overlay is stamped after the portal returns, so it never goes through the
            // metered render.
            if (style.Overlay != "") jpg = WithOverlay(jpg, style.Overlay);
            File.WriteAllBytes(outPath, jpg);
            return null;
        }
        catch (Exception ex)
        {
            Program.Log("ai (credits): " + ex);
            return ex.InnerException?.Message ?? ex.Message;
        }
    }

    /// <summary>The nearest of the picker's ratios to a template slot's own shape, so the render
    /// matches the space it will be pasted into.</summary>
    public static string SlotRatio(PrintTemplate tpl)
    {
        var slot = tpl.Slots(1)[0];
        // A slot turned by about 90 degrees takes the photo with its sides swapped.
        double a = Math.Abs(slot.Rot % 180);
        bool turned = a > 45 && a < 135;
        // Max(1, ...) stops a zero-sized slot from dividing by zero.
        double want = turned ? slot.H / Math.Max(1, slot.W) : slot.W / Math.Max(1, slot.H);
        // Ratios are compared on a log scale, so 2:1 and 1:2 sit equally far from a square. A
        // 600x400 slot at Rot 0 wants 1.5 and picks "3:2". The same slot at Rot 90 wants 400/600 ≈
        // 0.667 and picks "2:3".
        return Ratios.MinBy(r => { string[] p = r.Split(':'); return Math.Abs(Math.Log(double.Parse(p[0]) / double.Parse(p[1]) / want)); })!;
    }

    private static object Image(string path) => new { type = "image", mime_type = "image/jpeg", data = Convert.ToBase64String(Platform.Jpeg(path, 2048)) };

    private struct Found { public string? img; public StringBuilder text; }

    internal static (string? image, string text) FindImage(JsonElement root)
    {
        // A reply with a top-level output_image block: {"output_image":{"data":"..."}}
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("output_image", out var oi)
            && oi.ValueKind == JsonValueKind.Object && oi.TryGetProperty("data", out var od) && od.ValueKind == JsonValueKind.String)
            return (od.GetString(), "");
        var d = new Found { img = null, text = new StringBuilder() };
        // Found is a struct, so it is passed by ref to let the recursion set img on the caller's
        // copy.
        Visit(root, null, ref d);
        return (d.img, d.text.ToString());
    }

    private static void Visit(JsonElement e, string? prop, ref Found d)
    {
        // Never reply with our own prompt or reference images.
        if (prop == "input") return;
        // Array items inherit the array's property name, so an inlineData or input array is judged
        // by the same name as its items.
        if (e.ValueKind == JsonValueKind.Array) { foreach (var x in e.EnumerateArray()) Visit(x, prop, ref d); return; }
        if (e.ValueKind != JsonValueKind.Object) return;
        string? type = e.TryGetProperty("type", out var jt) && jt.ValueKind == JsonValueKind.String ? jt.GetString() : null;
        // Accept explicit image steps and generateContent's nested inlineData blocks.
        if (e.TryGetProperty("data", out var jd) && jd.ValueKind == JsonValueKind.String
            && (type == "image" || prop == "inlineData" || prop == "inline_data")) d.img = jd.GetString();
        // Collect replies' text parts; on an image block the same member is the raw base64
        // payload, which must not end up in the error message.
        else if (e.TryGetProperty("text", out var jx) && jx.ValueKind == JsonValueKind.String
            && (type == null || type == "text"))
            d.text.Append(jx.GetString()).Append(' ');
        foreach (var p in e.EnumerateObject()) Visit(p.Value, p.Name, ref d);
    }

    private static string GoogleError(string body, int status)
    {
        Program.Log($"ai: HTTP {status}: {body}");
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Some error bodies are a JSON array, in which case only the first entry is read.
            if (root.ValueKind == JsonValueKind.Array) root = root[0];
            // A body that is not JSON or lacks error.message throws and falls back to the bare
            // status code.
            return root.GetProperty("error").GetProperty("message").GetString() ?? body;
        }
        catch { return $"HTTP {status}"; }
    }

    /// <summary>Stamps the style's overlay, stretched to the print's size, over the finished print
    /// as the last step before it prints and emails.</summary>
    private static byte[] WithOverlay(byte[] jpg, string overlay)
    {
        var frame = Platform.LoadBitmap(overlay);
        // An overlay that fails to load leaves the print as it is rather than failing the render.
        if (frame == null) return jpg;
        var img = System.Windows.Media.Imaging.BitmapFrame.Create(new MemoryStream(jpg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        int w = img.PixelWidth, h = img.PixelHeight;
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawImage(img, new Rect(0, 0, w, h));
            // The frame is drawn after the photo so it lies on top, stretched to the print's full
            // pixel size.
            dc.DrawImage(frame, new Rect(0, 0, w, h));
        }
        // At 96 dpi one device-independent unit equals one pixel, so the Rect of w×h covers the
        // bitmap exactly.
        const double dpi = 96;
        var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(v);
        return Platform.EncodeJpeg(bmp);
    }

    /// <summary>
    /// WPF image work (DrawingVisual, RenderTargetBitmap) must run on an STA thread, so this
    /// runs the work on a fresh one.
    /// </summary>
    public static Task<T> Sta<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>();
        // Exceptions end up in the task instead of tearing down the process on an unobserved
        // thread.
        var t = new Thread(() => { try { tcs.SetResult(work()); } catch (Exception ex) { tcs.SetException(ex); } });
        // A background thread does not keep the app alive on exit if a render is still running.
        t.IsBackground = true;
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }
}
