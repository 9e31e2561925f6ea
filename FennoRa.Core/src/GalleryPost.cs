using System.Text.Json;
using System.Text.Json.Serialization;

namespace FennoRa
{
    /// <summary>
	/// One session posted to the booth's gallery: its folder, its id, and the picture, GIF and
	/// video made in it.
	/// </summary>
	public sealed record GalleryPost(string SessionDir, string SessionId,
		string Image, string Gif, string Video);

}
