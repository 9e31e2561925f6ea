using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The program's services keep their state in static classes (the outbox folder, the webhook worker, the API listener),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoRa.Tests;

/// <summary>A temporary folder for one test, with the outbox, the gallery's page list and the credit balance moved into it.</summary>
static class Sandbox
{
    public static Settings New()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fennora-app-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Outbox.Dir = Path.Combine(dir, "Outbox");
        Gallery.PagesFile = Path.Combine(dir, "gallery_pages.json");
        Credits.FilePath = Path.Combine(dir, "credits.json");
        return new Settings { OutputDir = Path.Combine(dir, "captures") };
    }

    /// <summary>A session folder named as the booth names it, with a photo in it.</summary>
    public static GalleryPost Session(Settings s, DateTime taken, byte[]? photo = null)
    {
        string id = taken.ToString("yyyyMMdd_HHmmss");
        string dir = Directory.CreateDirectory(Path.Combine(s.OutputDir, id)).FullName;
        File.WriteAllBytes(Path.Combine(dir, "photo.jpg"), photo ?? [1, 2, 3]);
        return new GalleryPost(dir, id, Path.Combine(dir, "photo.jpg"), "", "");
    }

    /// <summary>A port on this machine that nothing listens on.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

/// <summary>An SMTP server on 127.0.0.1 that takes one message and keeps what came after DATA.</summary>
sealed class SmtpReceiver : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public Task<string> Message { get; }

    public SmtpReceiver()
    {
        listener.Start();
        Message = Task.Run(Receive);
    }

    async Task<string> Receive()
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var data = new StringBuilder();
        await writer.WriteLineAsync("220 test");
        for (string? line; (line = await reader.ReadLineAsync()) != null && !line.StartsWith("QUIT");)
        {
            if (!line.StartsWith("DATA")) { await writer.WriteLineAsync("250 OK"); continue; }
            await writer.WriteLineAsync("354 Go ahead");
            for (string? body; (body = await reader.ReadLineAsync()) is not (null or ".");) data.AppendLine(body);
            await writer.WriteLineAsync("250 OK");
        }
        await writer.WriteLineAsync("221 Bye");
        return data.ToString();
    }

    public void Dispose() => listener.Stop();
}

/// <summary>An HTTP receiver on 127.0.0.1 that keeps each request and answers with the given status codes in turn, then 200.</summary>
sealed class HttpReceiver : IDisposable
{
    readonly HttpListener listener = new();
    readonly Queue<int> codes;
    readonly BlockingCollection<(NameValueCollection Headers, string Body)> requests = [];
    public string Url { get; } = $"http://127.0.0.1:{Sandbox.FreePort()}/hook/";

    public HttpReceiver(params int[] codes)
    {
        this.codes = new(codes);
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
            requests.Add((ctx.Request.Headers, await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()));
            ctx.Response.StatusCode = codes.Count > 0 ? codes.Dequeue() : 200;
            ctx.Response.Close();
        }
    }

    /// <summary>The next request that came in, waiting up to ten seconds for it.</summary>
    public (NameValueCollection Headers, string Body) Next() =>
        requests.TryTake(out var r, TimeSpan.FromSeconds(10)) ? r : throw new TimeoutException("Nothing reached the receiver.");

    public void Dispose() => listener.Close();
}

/// <summary>An FTP server on 127.0.0.1 that takes any login and keeps each file uploaded to it (passive mode), by its path.</summary>
sealed class FtpReceiver : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public string Server => "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

    public FtpReceiver()
    {
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Session(client));
        }
    }

    async Task Session(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        TcpListener? data = null;
        await writer.WriteLineAsync("220 test");
        for (string? line; (line = await reader.ReadLineAsync()) != null;)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant(), arg = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
            switch (verb)
            {
                case "USER": await writer.WriteLineAsync("331 Password"); break;
                case "PASS": await writer.WriteLineAsync("230 Logged in"); break;
                case "PWD": await writer.WriteLineAsync("257 \"/\""); break;
                case "MKD": await writer.WriteLineAsync($"257 \"{arg}\""); break;
                case "PASV":
                    data = new TcpListener(IPAddress.Loopback, 0);
                    data.Start();
                    int port = ((IPEndPoint)data.LocalEndpoint).Port;
                    await writer.WriteLineAsync($"227 Entering Passive Mode (127,0,0,1,{port / 256},{port % 256})");
                    break;
                case "STOR":
                    await writer.WriteLineAsync("150 Go ahead");
                    using (var upload = await data!.AcceptTcpClientAsync())
                    {
                        var bytes = new MemoryStream();
                        await upload.GetStream().CopyToAsync(bytes);
                        Files[arg] = bytes.ToArray();
                    }
                    data.Stop();
                    await writer.WriteLineAsync("226 Stored");
                    break;
                case "QUIT": await writer.WriteLineAsync("221 Bye"); return;
                default: await writer.WriteLineAsync("200 OK"); break;   // OPTS, TYPE
            }
        }
    }

    public void Dispose() => listener.Stop();
}
