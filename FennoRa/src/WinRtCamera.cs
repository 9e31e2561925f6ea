using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace FennoRa;

/// <summary>
/// The booth's webcam through WinRT: MediaCapture with a MediaFrameReader on the first colour camera.
/// Frames arrive on a worker thread; <see cref="GrabFrame"/> only hands back the latest one, so it never
/// blocks.
/// </summary>
internal sealed class WinRtCamera : ICamera
{
    private MediaCapture? capture;
    private MediaFrameReader? reader;
    // Replaced, never written into, by each new camera frame: the same object until a new one comes,
    // so callers can tell a new frame by reference, and a kept frame is never overwritten.
    private volatile Frame? latest;
    // Counts Open and Close calls, so a start that finishes after Close lets its camera go.
    private int run;
    // After a failed start the camera is not tried again before this, rather than once per frame.
    private DateTime retryAt;

    /// <summary>True from Open until Close, or until starting the camera fails.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Starts the camera in the background; true while it is starting or running.</summary>
    public bool Open()
    {
        if (IsOpen) return true;
        if (DateTime.UtcNow < retryAt) return false;
        IsOpen = true;
        _ = Start(++run);
        return true;
    }

    private async Task Start(int mine)
    {
        try
        {
            var groups = await MediaFrameSourceGroup.FindAllAsync();
            var (group, info) = groups.SelectMany(g => g.SourceInfos.Select(i => (g, i)))
                .FirstOrDefault(p => p.i.SourceKind == MediaFrameSourceKind.Color);
            if (group is null) throw new InvalidOperationException("no camera found");
            var mc = new MediaCapture();
            await mc.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
            if (mine != run) { mc.Dispose(); return; }
            capture = mc;
            var source = mc.FrameSources[info.Id];
            // The largest picture the camera gives at a usable frame rate: the photos are taken from it.
            var format = source.SupportedFormats
                .Where(f => f.FrameRate.Denominator > 0 && f.FrameRate.Numerator / f.FrameRate.Denominator >= 15)
                .OrderByDescending(f => f.VideoFormat.Width * f.VideoFormat.Height).FirstOrDefault();
            if (format is not null) await source.SetFormatAsync(format);
            var fr = await mc.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            if (mine != run) { fr.Dispose(); return; }
            reader = fr;
            fr.FrameArrived += OnFrameArrived;
            var status = await fr.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success) throw new InvalidOperationException(status.ToString());
            Program.Log($"camera: {group.DisplayName} at {source.CurrentFormat.VideoFormat.Width}×{source.CurrentFormat.VideoFormat.Height}");
        }
        catch (Exception ex)
        {
            if (mine != run) return;
            Program.Log("camera: " + ex.Message);
            Close();
            retryAt = DateTime.UtcNow.AddSeconds(3);
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        using var frame = sender.TryAcquireLatestFrame();
        var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap is null) return;
        using var bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyToBuffer(pixels.AsBuffer());
        latest = new Frame(bgra.PixelWidth, bgra.PixelHeight, pixels);
    }

    /// <summary>The latest frame, BGRA top-down; null until the first one arrives.</summary>
    public Frame GrabFrame() => latest!;

    /// <summary>Stops the camera; safe to call again.</summary>
    public void Close()
    {
        run++;
        IsOpen = false;
        latest = null;
        var (fr, mc) = (reader, capture);
        reader = null;
        capture = null;
        if (fr is not null)
        {
            fr.FrameArrived -= OnFrameArrived;
            _ = fr.StopAsync().AsTask().ContinueWith(_ => { fr.Dispose(); mc?.Dispose(); });
        }
        else mc?.Dispose();
    }
}
