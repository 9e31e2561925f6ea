using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FennoRa;

/// <summary>
/// The Windows pieces every part shares: pictures in and out, WPF work on an STA thread, media
/// paths, the webcams and this PC's id.
/// </summary>
internal static class Platform
{
    /// <summary>
    /// The picture at path (resolved as <see cref="Resolve"/> does), read in full and frozen so any
    /// thread may draw it and the file is free to be rewritten. Null for no path, a missing file or
    /// one that can't be decoded; it never throws.
    /// </summary>
    public static BitmapImage? LoadBitmap(string? path)
    {
        var full = Resolve(path);
        if (full == null) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            // The engine writes new pictures under old names, so WPF's cache by address must not answer.
            b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            b.UriSource = new Uri(full);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Writes the bitmap as a PNG, replacing any file at path.</summary>
    public static void SavePng(BitmapSource bmp, string path)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(path);
        png.Save(f);
    }

    /// <summary>
    /// The full path of an existing file: the path as given, then a saved "…/imports/Book/file"
    /// path under the media pack, then the path inside the media pack, then inside assets.
    /// Null when none exists (a filter name such as "Sepia" is no file).
    /// </summary>
    public static string? Resolve(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var p in new[] { path, Media.Repoint(path), Path.Combine(Media.Root, path), Path.Combine("assets", path) })
            if (File.Exists(p)) return Path.GetFullPath(p);
        return null;
    }

    /// <summary>
    /// Runs WPF work on an STA thread and waits for its result, rethrowing its exception. Already on
    /// an STA thread it runs inline, so work may nest.
    /// </summary>
    public static T OnSta<T>(Func<T> work) =>
        Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? work() : AiRender.Sta(work).GetAwaiter().GetResult();

    /// <summary>The picture as JPEG bytes, shrunk so its long side is at most maxSide (0 keeps its size).</summary>
    public static byte[] Jpeg(string path, int maxSide) => OnSta(() =>
    {
        BitmapSource src = LoadBitmap(path) ?? throw new IOException("Can't read the picture " + Path.GetFileName(path));
        return EncodeJpeg(Shrunk(src, maxSide));
    });

    /// <summary>The bitmap encoded as JPEG bytes.</summary>
    public static byte[] EncodeJpeg(BitmapSource bmp, int quality = 90)
    {
        var jpeg = new JpegBitmapEncoder { QualityLevel = quality };
        jpeg.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        jpeg.Save(ms);
        return ms.ToArray();
    }

    private static BitmapSource Shrunk(BitmapSource src, double maxSide)
    {
        double scale = maxSide > 0 ? maxSide / Math.Max(src.PixelWidth, src.PixelHeight) : 1;
        return scale < 1 ? new TransformedBitmap(src, new ScaleTransform(scale, scale)) : src;
    }

    /// <summary>The names of the video capture devices (webcams), in Windows's order.</summary>
    public static List<string> ListWebcams()
    {
        try
        {
            var devices = Windows.Devices.Enumeration.DeviceInformation
                .FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture).AsTask().GetAwaiter().GetResult();
            return devices.Select(d => d.Name).ToList();
        }
        catch (Exception e) { Program.Log("webcams: " + e.Message); return []; }
    }

    /// <summary>A camera frame as a frozen bitmap. Its alpha is ignored: cameras may leave it 0.</summary>
    public static BitmapSource ToBitmap(Frame f)
    {
        var bmp = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgr32, null, f.Bgra, f.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// This PC's id, as a licence names its machine: Windows's MachineGuid. Never empty, so a
    /// machine-bound licence is always compared.
    /// </summary>
    public static string MachineId()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string is { Length: > 0 } id ? id : Environment.MachineName;
    }

    /// <summary>
    /// The picture itself when it is at most maxBytes; otherwise a new JPEG in <see cref="Paths.Temp"/>
    /// at most 2400 px on its long side and at most maxBytes, which the caller deletes.
    /// </summary>
    public static string FitForEmail(string path, long maxBytes)
    {
        if (new FileInfo(path).Length <= maxBytes) return path;
        return OnSta(() =>
        {
            BitmapSource src = LoadBitmap(path) ?? throw new IOException("Can't read the picture " + Path.GetFileName(path));
            double side = Math.Min(2400, Math.Max(src.PixelWidth, src.PixelHeight));
            // Lower the quality first, then the size, until it fits.
            for (int quality = 90; ; )
            {
                var bytes = EncodeJpeg(Shrunk(src, side), quality);
                if (bytes.Length <= maxBytes || side < 300)
                {
                    var file = Path.Combine(Paths.Temp, $"{Path.GetFileNameWithoutExtension(path)}_email_{DateTime.Now.Ticks}.jpg");
                    File.WriteAllBytes(file, bytes);
                    return file;
                }
                if (quality > 60) quality -= 15; else side *= 0.8;
            }
        });
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ExtractIcon(nint instance, string file, int index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>The program's own icon, or null when the exe carries none.</summary>
    public static ImageSource? AppIcon()
    {
        try
        {
            // ExtractIcon gives 0 for no icon and 1 for a file that holds none.
            nint icon = ExtractIcon(0, Environment.ProcessPath ?? "", 0);
            if (icon is 0 or 1) return null;
            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bmp.Freeze();
                return bmp;
            }
            finally { DestroyIcon(icon); }
        }
        catch (Exception) { return null; }
    }

    /// <summary>Unpacks the ZIP into dir; throws when it can't.</summary>
    public static void ExtractZip(string zip, string dir) => ZipFile.ExtractToDirectory(zip, dir, overwriteFiles: true);
}
