namespace FennoRa;

/// <summary>One mutable screen region: where it sits, how large it is, what image
/// it shows, whether it is on.</summary>
public class ScreenRegion
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// A new region starts on and at zero size unless coordinates are given.
    /// </summary>
    public bool On { get; set; } = true;
    /// <summary>An image or filter name; "" keeps the region's built-in picture.</summary>
    public string File { get; set; } = "";

    public ScreenRegion() { }
    public ScreenRegion(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
}
