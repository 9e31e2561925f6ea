using System;

namespace FennoRa
{
	/// <summary>
	/// Green/blue-screen removal done on the photo: the subject is cut and placed on the
	/// chosen backdrop.
	/// </summary>
	public static class ChromaKey
	{
		/// <summary>
		/// These strings are compared with ==, so the screen name passed in must match exactly.
		/// Anything that isn't Blue is treated as green.
		/// </summary>
		public const string Green = "Green";
		public const string Blue  = "Blue";

		/// <summary>How far from the pure screen colour a pixel can be and still count, and the blend
		/// band across the edge. Tolerance is how much colour counts as "screen"; softness is how
		/// gentle the edge is.</summary>
		public static (int Start, int Width) Thresholds(int tolerance, int softness)
			=> (
				Start: (int)(50 - Math.Clamp(tolerance, 0, 100) * 0.45),
				Width: (int)(10 + Math.Clamp(softness, 0, 100) * 0.8));

		/// <summary>
		/// Returns 0 to 255. Width is never below 10, so the division is safe. Example: start 27,
		/// width 50, diff 52 gives 25 * 255 / 50 = 127.
		/// </summary>
		static int Amount(int diff, int start, int width)
			=> diff <= start ? 0 : diff >= start + width ? 255 : (diff - start) * 255 / width;

		/// <summary>
		/// BGRA in, composited BGRA out. The subject keeps its edges and has its spill on the
		/// screen colour cleared; the backdrop shows through the rest.
		/// </summary>
		public static void Composite(byte[] fg, byte[] bg, byte[] output, int pixels,
			string screen, int tolerance, int softness)
		{
			(int start, int width) = Thresholds(tolerance, softness);
			// Input is read as 4 bytes per pixel, so fg, bg and output each need at least pixels *
			// 4 bytes.
			bool blue = screen == Blue;
			int i = 0;
			for (int p = 0; p < pixels; p++, i += 4)
			{
				int b = fg[i], g = fg[i + 1], r = fg[i + 2];
				int key = blue ? b : g;
				int other = blue ? Math.Max(r, g) : Math.Max(r, b);
				// Example: tolerance 50 gives start 27, and softness 50 gives width 50. A pixel
				// whose key channel leads the other channels by 77 or more is fully replaced.
				int screenness = Amount(key - other, start, width);

				// Spill is cleared even where screenness is 0, so a faint tint is still pulled
				// down to the other channels.
				if (key > other)
				{
					// Spill — the bleed onto hair, shoulders and the edge of the subject —
					// takes on the level of what isn't screen.
					if (blue) b = other; else g = other;
				}

				// k is the share of the subject and screenness is the share of the backdrop. The
				// two always sum to 255, so the result stays within a byte.
				int k = 255 - screenness;
				output[i + 0] = (byte)((b * k + bg[i + 0] * screenness) / 255);
				output[i + 1] = (byte)((g * k + bg[i + 1] * screenness) / 255);
				output[i + 2] = (byte)((r * k + bg[i + 2] * screenness) / 255);
				// The output is always opaque; whatever alpha fg had is dropped.
				output[i + 3] = 255;
			}
		}

		/// <summary>How much a given pixel is screen, for showing the effect of the settings.</summary>
		public static int Removed(byte r, byte g, byte b, string screen, int tolerance, int softness)
		{
			(int start, int width) = Thresholds(tolerance, softness);
			// Uses the same Amount scale as Composite, so the preview reads 0 for kept pixels and
			// 255 for fully removed ones.
			int key = screen == Blue ? b : g;
			int other = screen == Blue ? Math.Max(r, g) : Math.Max(r, b);
			return Amount(key - other, start, width);
		}
	}
}
