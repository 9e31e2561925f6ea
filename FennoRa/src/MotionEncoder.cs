/*
 * Turns a list of captured frames into motion outputs. Each frame is saved as a numbered JPEG. The
 * frames are then put in play order, optionally forward then back, and encoded into a looping GIF
 * and into an MP4 rendered through the Windows media composition API. Gif.Encode builds the GIF by
 * asking WPF's GifBitmapEncoder for one frame at a time and splicing each frame's palette and
 * compressed data into a single multi-frame file. GIF and MP4 failures are logged and reported as
 * an empty path, while JPEG write failures propagate to the caller.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace FennoRa;

internal sealed class MotionEncoder : IMotion
{
    private const int GifWidth = 640;
    public MotionResult Build(IReadOnlyList<Frame> frames, bool boomerang, int frameMs,
        int videoLoops, string dir)
    {
        var jpgs = new List<string>();
        var bitmaps = new List<BitmapSource>();
        for (int i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            // The stride of Width*4 means f.Bgra must hold four bytes per pixel; Bgr32 ignores the
            // fourth byte.
            var bmp = BitmapSource.Create(f.Width, f.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, f.Bgra, f.Width * 4);
            bmp.Freeze();
            bitmaps.Add(bmp);
            // File names are 1-based with two digits, so i=0 gives motion_01.jpg.
            var p = Path.Combine(dir, $"motion_{i + 1:00}.jpg");
            File.WriteAllBytes(p, Platform.EncodeJpeg(bmp));
            jpgs.Add(p);
        }
        var order = Enumerable.Range(0, frames.Count).ToList();
        if (boomerang)
            order.AddRange(Enumerable.Range(1, Math.Max(0, frames.Count - 2)).Reverse());

        var gifPath = Path.Combine(dir, boomerang ? "boomerang.gif" : "animation.gif");
        try
        {
            File.WriteAllBytes(gifPath, Gif.Encode(order.Select(i => bitmaps[i]).ToList(),
                frameMs, GifWidth));
        }
        catch (Exception ex) { Program.Log("motion gif: " + ex); gifPath = ""; }

        var mp4Path = Path.Combine(dir, boomerang ? "boomerang.mp4" : "animation.mp4");
        try
        {
            // The play order is repeated videoLoops times, at least once. For example, an order of
            // 8 frames with videoLoops 3 gives 24 clips.
            var looped = Enumerable.Repeat(order, Math.Max(1, videoLoops)).SelectMany(o => o).ToList();
            // Blocks the calling thread until rendering finishes.
            var ok = Mp4(looped.Select(i => jpgs[i]).ToList(), frameMs, mp4Path).GetAwaiter().GetResult();
            if (!ok) mp4Path = "";
        }
        catch (Exception ex) { Program.Log("motion mp4: " + ex.Message); mp4Path = ""; }
        return new MotionResult(jpgs, gifPath, mp4Path);
    }

    /// Images (each shown frameMs) rendered to an MP4. Returns false on failure.
    private static async Task<bool> Mp4(List<string> frames, int frameMs, string outPath)
    {
        var composition = new Windows.Media.Editing.MediaComposition();
        // The looped list repeats the same JPEG paths, so each StorageFile is looked up once and
        // then reused.
        var storageFiles = new Dictionary<string, Windows.Storage.StorageFile?>();
        foreach (var p in frames)
        {
            if (!storageFiles.TryGetValue(p, out var sf))
                storageFiles[p] = sf = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(p));
            composition.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromImageFileAsync(sf!,
                TimeSpan.FromMilliseconds(frameMs)));
        }
        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(Path.GetDirectoryName(outPath)!));
        // ReplaceExisting overwrites any earlier output with the same name.
        var f = await folder.CreateFileAsync(Path.GetFileName(outPath), Windows.Storage.CreationCollisionOption.ReplaceExisting);
        var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);
        profile.Video.Bitrate = 3000000;
        profile.Audio = null;
        var reason = await composition.RenderToFileAsync(f,
            Windows.Media.Editing.MediaTrimmingPreference.Fast, profile);
        if (reason != Windows.Media.Transcoding.TranscodeFailureReason.None)
            Program.Log("motion mp4: " + reason);
        return reason == Windows.Media.Transcoding.TranscodeFailureReason.None;
    }
}

/// <summary>Minimal GIF89a writer (<see cref="GifBitmapEncoder"/> yields one frame).
/// Enough to carry per-frame delays + NETSCAPE2.0 looping.</summary>
internal static class Gif
{
    public static byte[] Encode(IList<BitmapSource> frames, int frameMs, int maxWidth)
    {
        if (frames.Count == 0) throw new ArgumentException("no frames");
        // Scaling only ever shrinks, and the size comes from the first frame alone. For example, a
        // width of 1280 with maxWidth 640 gives a scale of 0.5, while narrower frames keep a scale
        // of 1.0.
        double scale = Math.Min(1.0, (double)maxWidth / frames[0].PixelWidth);
        int w = (int)Math.Round(frames[0].PixelWidth * scale), h = (int)Math.Round(frames[0].PixelHeight * scale);
        using var s = new MemoryStream();
        s.Write("GIF89a"u8);
        Short(s, w); Short(s, h);
        // These are the screen descriptor's packed flags, the background index and the aspect
        // byte.
        s.WriteByte(0); s.WriteByte(0); s.WriteByte(0); // no global table
        s.Write(new byte[] { 0x21, 0xFF, 11 }); s.Write("NETSCAPE2.0"u8); s.Write(new byte[] { 3, 1, 0, 0, 0 }); // loop forever
        // The delay is in hundredths of a second with a floor of 2, so 150 ms gives 15 and 10 ms
        // gives 2.
        int delay = Math.Max(2, frameMs / 10); // 10 ms units
        foreach (var frame in frames)
        {
            var src = scale < 1 ? (BitmapSource)new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale)) : frame;
            var enc = new GifBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var single = new MemoryStream();
            enc.Save(single);
            var (palette, paletteBits, data) = Parse(single.ToArray()); // parse after MemoryStream is populated
            // This is a graphic control extension whose flags 0x04 select "do not dispose" with no
            // transparency, followed by the delay, transparent index 0 and a terminator.
            s.Write(new byte[] { 0x21, 0xF9, 4, 0x04 }); Short(s, delay); s.Write(new byte[] { 0, 0 });
            // The image descriptor flags a local color table whose size bits match the parsed
            // palette.
            s.WriteByte(0x2C); Short(s, 0); Short(s, 0); Short(s, w); Short(s, h); s.WriteByte((byte)(0x80 | paletteBits));
            s.Write(palette); s.Write(data);
        }
        s.WriteByte(0x3B);
        return s.ToArray();
    }
    private static void Short(Stream s, int v) { s.WriteByte((byte)(v & 0xFF)); s.WriteByte((byte)(v >> 8)); }
    /// <summary>
    /// Skips the 6-byte header and 7-byte screen descriptor, taking a global table as the palette
    /// unless the first image has a local one. Extensions are skipped, and the data from the LZW
    /// code-size byte through the block terminator is returned.
    /// </summary>
    private static (byte[] palette, int paletteBits, byte[] data) Parse(byte[] g)
    {
        int p = 6;
        byte flags = g[p + 4];
        p += 7;
        byte[] pal = Array.Empty<byte>(); int bits = 0;
        // The table holds 3 << (bits+1) bytes, so bits 7 gives 768 bytes.
        if ((flags & 0x80) != 0) { bits = flags & 7; int n = 3 << (bits + 1); pal = g[p..(p + n)]; p += n; }
        while (p < g.Length)
        {
            byte b = g[p];
            // Skips the introducer and label, then size-prefixed sub-blocks up to the zero
            // terminator.
            if (b == 0x21) { p += 2; while (g[p] != 0) p += g[p] + 1; p++; continue; }
            if (b != 0x2C) throw new InvalidDataException("unexpected GIF block");
            byte f = g[p + 9]; p += 10;
            if ((f & 0x80) != 0) { bits = f & 7; int n = 3 << (bits + 1); pal = g[p..(p + n)]; p += n; }
            int ds = p; p++;
            while (g[p] != 0) p += g[p] + 1;
            return (pal, bits, g[ds..(p + 1)]);
        }
        throw new InvalidDataException("no GIF image");
    }
}
