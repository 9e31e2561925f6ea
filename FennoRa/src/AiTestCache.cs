using System.Security.Cryptography;
using System.Text;

namespace FennoRa;

/// <summary>
/// Test renders on AI FX › Styles, kept by what made them, so pressing Render again on the same
/// style and photo shows the earlier result instead of paying for another one.
/// </summary>
internal static class AiTestCache
{
    /// <summary>
    /// The file an identical test render is kept in: model, size, prompt, look, pose, face swap,
    /// ratio, references, overlay and the photo (its path and when it last changed).
    /// </summary>
    public static string PathFor(Settings s, AiStyle style, string photo)
    {
        string what = string.Join("\n", s.AiModel, s.AiImageSize, style.FullPrompt(), style.Styled, style.KeepPose, style.FaceSwap,
            style.AspectRatio, string.Join("|", style.References), style.Overlay, Path.GetFullPath(photo), File.GetLastWriteTimeUtc(photo).Ticks);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(what)))[..16];
        return Path.Combine(Path.GetTempPath(), "fennora_ai_cache", hash + ".jpg");
    }

    /// <summary>Keeps a finished test render under its cache path. A copy that fails only costs the next render.</summary>
    public static void Keep(string outPath, string cachePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            File.Copy(outPath, cachePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Program.Log("ai test cache: " + e.Message);
        }
    }
}
