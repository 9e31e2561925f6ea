using System;
using System.Collections.Generic;

namespace FennoRa
{
	/// <summary>
	/// The services the fennora reaches for. The flow knows nothing about who answers
	/// each one, so the same flow code runs against the phone, the DSLR and the printer.
	/// </summary>
	public sealed class Services
	{
		/// <summary>
		/// Each field starts null and must be set before the flow uses it. null! only silences the
		/// compiler and does not supply a value.
		/// </summary>
		public IGreenScreen GreenScreen = null!;
		/// <summary>
		/// Takes a string and returns true when no credits remain for it.
		/// </summary>
		public Func<string, bool> OutOfCredits = null!;
		public Func<IReadOnlyList<string>> Stickers = null!;
		public IOutbox Outbox = null!;
		public IEvents Events = null!;
		public IMotion Motion = null!;
		public ICamera Camera = null!;
		public IDslrCamera Dslr = null!;
		public IPrinter Printer = null!;
		public ISharing Sharing = null!;
		public IImaging Imaging = null!;
		public IVideoPlayer Video = null!;
		public IAudioPlayer Audio = null!;
		public IPaymentProvider Payment = null!;
	}
}
