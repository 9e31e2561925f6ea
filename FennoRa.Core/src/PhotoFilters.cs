namespace FennoRa;

/// <summary>The photo filters the operator may put forward. Colour is offered first
/// so the photo can be left as it is.</summary>
public static class PhotoFilters
{
    public const string Colour = "Colour";
    /// <summary>Every photo filter the module knows.</summary>
    public static readonly string[] All =
        { "Greyscale", "Sepia", "Black & White", "Vintage", "Sketch" };

    /// <summary>The options to take the operator through: Colour first when anything
    /// to choose from remains.</summary>
    public static List<string> Offered(Settings s)
    {
        var filters = new[] { "print/Preview - Filter 1", "print/Preview - Filter 2", "print/Preview - Filter 3" }
            // Only what we ship is claimed: filter regions naming other effects
            // keep their template area but get no button.
            .Select(s.Region).Where(r => r.On && All.Contains(r.File)).Select(r => r.File).Distinct().ToList();
        // With no filter region on, nothing is offered at all, not even Colour on its own.
        return filters.Count > 0 ? filters.Prepend(Colour).ToList() : filters;
    }

    // Rounds and clamps to a byte.
    static byte B(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
    /// <summary>
    /// Rec. 601 luma of a BGRA pixel.
    /// Pixels are BGRA: i is blue, i+1 green, i+2 red, and alpha at i+3 is never changed.
    /// </summary>
    static double Luma(byte[] p, int i) => 0.299 * p[i + 2] + 0.587 * p[i + 1] + 0.114 * p[i];

    /// <summary>
    /// px is expected to hold w*h*4 bytes. An unknown filter name, Colour included, leaves the
    /// pixels as they are.
    /// </summary>
    public static void Apply(string filter, byte[] px, int w, int h)
    {
        switch (filter)
        {
            case "Greyscale":
                for (var i = 0; i < px.Length; i += 4) px[i] = px[i + 1] = px[i + 2] = B(Luma(px, i));
                break;

            case "Sepia":
                for (var i = 0; i < px.Length; i += 4)
                {
                    var r = px[i + 2]; var g = px[i + 1]; var b = px[i];
                    px[i + 2] = B(0.393 * r + 0.769 * g + 0.189 * b);
                    px[i + 1] = B(0.349 * r + 0.686 * g + 0.168 * b);
                    px[i] = B(0.272 * r + 0.534 * g + 0.131 * b);
                }
                break;

            case "Black & White":
                // Contrast is stretched about mid-grey by 1.6, so luma 200 becomes 243 and luma 50
                // becomes 3.
                for (var i = 0; i < px.Length; i += 4) px[i] = px[i + 1] = px[i + 2] = B((Luma(px, i) - 128) * 1.6 + 128);
                break;

            case "Vintage":
                // Warm tint with a vignette.
                var cx = (w - 1) / 2.0; var cy = (h - 1) / 2.0; var max = Math.Max(1, cx * cx + cy * cy);
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                    {
                        double v = 1 - 0.35 * (((x - cx) * (x - cx) + (y - cy) * (y - cy)) / max);
                        var i = (y * w + x) * 4;
                        // Red is lifted by 12 and blue lowered by 8 before scaling, and the +20
                        // lifts the blacks.
                        px[i + 2] = B((20 + 0.9 * Math.Min(255, px[i + 2] + 12)) * v);
                        px[i + 1] = B((20 + 0.9 * px[i + 1]) * v);
                        px[i] = B((20 + 0.9 * Math.Max(0, px[i] - 8)) * v);
                    }
                break;

            case "Sketch": // Sobel edges, negative
                var lum = new double[w * h];
                // Edge pixels repeat their nearest neighbour instead of reading outside the image.
                double L(int x, int y) => lum[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
                // Luma is taken into a copy first, because the loop below overwrites the pixels
                // its neighbours still need.
                for (var i = 0; i < lum.Length; i++) lum[i] = Luma(px, i * 4);
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                    {
                        var gx = L(x + 1, y - 1) + 2 * L(x + 1, y) + L(x + 1, y + 1)
                               - L(x - 1, y - 1) - 2 * L(x - 1, y) - L(x - 1, y + 1);
                        var gy = L(x - 1, y + 1) + 2 * L(x, y + 1) + L(x + 1, y + 1)
                               - L(x - 1, y - 1) - 2 * L(x, y - 1) - L(x + 1, y - 1);
                        var i = (y * w + x) * 4;
                        // A flat area stays white at 255, and strong edges go toward black.
                        px[i + 2] = px[i + 1] = px[i] = B(255 - Math.Sqrt(gx * gx + gy * gy) * 0.8);
                    }
                break;
        }
    }
}
