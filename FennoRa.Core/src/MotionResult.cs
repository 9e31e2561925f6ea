using System.Collections.Generic;
using System.Linq;

namespace FennoRa
{
    /// <summary>
	/// What a moment comes out as: the frames, and the GIF and video made from them where
	/// there are any.
	/// </summary>
	public sealed record MotionResult(
		List<string> Frames,
		string? Gif, string? Video);
}
