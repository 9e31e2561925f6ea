/*
 * Declares the contracts the core codes against for cameras, printing, payment, audio and video
 * playback, image processing, green-screen keying, motion clips, sharing and outbox delivery,
 * event logging and the drawing surface. No method bodies appear here, so each call's results and
 * side effects come wholly from the implementation supplied. Shared data types such as Frame,
 * PrintTemplate and GalleryPost carry the work between them.
 */
using System.Collections.Generic;

namespace FennoRa;

public interface IAudioPlayer
{
    void Play(string path);
}

public interface ICamera
{
    bool Open();
    void Close();
    bool IsOpen { get; }
    /// <summary>
    /// A grabbed Frame is the input type taken by IGreenScreen.Live and Key, IImaging.Encode and,
    /// as a list, IMotion.Build.
    /// </summary>
    Frame GrabFrame();
}

public interface IDslrCamera
{
    bool Connect();
    bool IsConnected { get; }
    bool CaptureToFile(string outPath);
}

public interface IEvents
{
    /// <summary>
    /// Props may be left out, in which case null is passed.
    /// </summary>
    void Emit(string sessionId, string name, object props = null);
}

public interface IGreenScreen
{
    IReadOnlyList<string> Backgrounds { get; }
    Frame Live(Frame camera, string background, bool mirrored);
    Frame Key(Frame camera, string background);
    bool KeyFile(string photo, string background, string outPath);
}

public interface IImaging
{
    bool Encode(Frame img, string outPath);
    /// <summary>
    /// The template's Slots method yields its own slot elements or, when it has none, an evenly
    /// spaced vertical strip sized by photo count. Filter defaults to an empty string.
    /// </summary>
    bool Compose(PrintTemplate template, IReadOnlyList<string> photos, string outPath, string filter = "");
    bool Thumbnail(string photo, string filter, int px, string outPath);
    bool MakeQr(string text, string outPath);
    (int, int)? ImageSize(string path);
    bool Annotate(string photo, IReadOnlyList<Mark> marks, string outPath);
}

public interface IMotion
{
    MotionResult Build(IReadOnlyList<Frame> frames, bool boomerang, int playMs, int videoLoops, string dir);
}

public interface IOutbox
{
    string GalleryLink(GalleryPost post);
    void Publish(GalleryPost post);
    string Send(GalleryPost post, string channel, string to, string message = "", int holdSeconds = 0);
    bool Cancel(string sessionId, string messageId);
    void Ai(GalleryPost post, string style, bool print = false);
    bool IsPublished(string sessionId);
    bool PhoneSendsPaused(int perHour);
}

public interface IPaymentProvider
{
    bool Begin(int amountCents);
}

public interface IPrinter
{
    IReadOnlyList<string> ListPrinters();
    PrintResult Print(string imagePath, int copies, string printerName, int rotateDegrees = 0);
}

public interface IRenderSurface
{
    void DrawBackground(string path);
    void DrawFrame(Frame img, float x, float y, float w, float h, bool mirror);
    void DrawImageFile(string path, float x, float y, float w, float h);
    void DrawVideo(float x, float y, float w, float h);
    bool DrawClip(string path, float x, float y, float w, float h);
    void DrawRect(float x, float y, float w, float h, uint rgba);
    /// <summary>
    /// rNorm is the radius as a share of the screen's shorter side; the other draw calls take
    /// separate width and height.
    /// </summary>
    void DrawDisc(float x, float y, float rNorm, uint rgba);
    /// <summary>
    /// The colour is a packed uint, as in DrawRect; the default sets every byte to its maximum.
    /// </summary>
    void DrawText(string text, float x, float y, float sizePx, uint rgba = 0xFFFFFFFF);
    void DrawTextBlock(string text, float x, float y, float w, float sizePx);
    void DrawCountdown(int seconds);
    float Aspect { get; }
    bool PointerDown { get; }
    (float X, float Y) PointerPos { get; }
}

public interface ISharing
{
    bool Email(string to, string imagePath);
    bool Sms(string to, string text);
    bool WhatsApp(string to, string imagePath);
    string Upload(string imagePath);
    string Publish(GalleryPost post);
}

public interface IVideoPlayer
{
    void Open(string path);
    void Close();
    bool IsOpen { get; }
    double PositionMs { get; }
    int Loops { get; }
}
