namespace FennoRa
{
	/// <summary>One thing added to the picture before it's taken: where its centre sits as a
	/// fraction of the width and height of the picture, how big it is on that same scale (so it
	/// ends up the same proportion whatever resolution it's printed at), and — for a word, which
	/// has no bitmap to begin with — its colour. A sticker carries which one it is instead.</summary>
	public sealed record Mark(float U, float V, float Size, uint Color = 0, string Sticker = "");
}
