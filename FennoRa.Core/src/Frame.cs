namespace FennoRa
{
	/// <summary>A copy of what the camera is showing, as BGRA pixels.</summary>
	public sealed record Frame(int Width, int Height, byte[] Bgra);

	/// <summary>Whether the printer took the job, and if not, why.</summary>
	public sealed record PrintResult(bool Queued, string? Problem)
	{
		/// <summary>
		/// Queued is always false here, and why is shown as the problem.
		/// </summary>
		public static PrintResult NotQueued(string why) => new(false, why);
	}
}
