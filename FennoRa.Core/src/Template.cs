using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoRa;

/// <summary>An element of the template (z-order = list order). Kind: png/text = a fixed image or
/// text; slot = a place for a photo. X..H in canvas pixels. Rot in degrees.
/// PrintTemplate.Slots falls back to the usual strip if the template has no slots.</summary>
public class TemplateElement
{
    public string Kind { get; set; } = "slot";
    public string Path { get; set; } = "";
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double Rot { get; set; }
}

/// <summary>A sheet template to print / share a composition on a canvas in
/// pixels (<see cref="Width"/>x<see cref="Height"/>). If <see cref="Elements"/> has slots,
/// they are kept (in their own order); if not, the usual strip is worked out.
/// Empty strings = default: no background / no overlay.</summary>
public class PrintTemplate
{
    public int Width { get; set; } = 1200;
    public int Height { get; set; } = 1800;
    public string Background { get; set; } = "";
    public string Overlay { get; set; } = "";

    /// <summary>Elements in z-order (the last one is on top). No slots = the usual strip.</summary>
    public List<TemplateElement> Elements { get; set; } = new();

    /// <summary>Slots (in px) for <paramref name="photoCount"/> photos: the template's own
    /// if it has them, or a vertical strip.</summary>
    public List<TemplateElement> Slots(int photoCount)
    {
        var tslots = Elements.Where(e => e.Kind == "slot").ToList();
        // Template slots are returned as they are, whatever photoCount is. The count only sizes
        // the fallback strip.
        if (tslots.Count > 0) return tslots;
        // A photoCount of zero or less still gives one slot that fills the sheet.
        var strips = Math.Max(1, photoCount);
        // The margin is 3% of the shorter side. For 1200x1800, m = 36 px.
        double m = 0.03 * Math.Min(Width, Height);
        // Example: 1200x1800 with 3 photos gives stripH = (1800 - 4*36) / 3 = 552 px, and every
        // slot is 1128 px wide.
        double stripH = (Height - (strips + 1) * m) / strips;
        return Enumerable.Range(0, strips).Select(i => new TemplateElement
            { X = m, Y = m + i * (stripH + m), W = Width - 2 * m, H = stripH }).ToList();
    }

    static TemplateElement Slot(double x, double y, double w, double h) =>
        new() { X = x, Y = y, W = w, H = h };

    static TemplateElement Caption(double x, double y, double w, double h) =>
        new() { Kind = "text", X = x, Y = y, W = w, H = h, Text = "CAPTURE·ME" };

    /// <summary>Factory templates by mode: 0 = landscape with one photo, 1 = portrait with
    /// four photos and a caption, any other = a strip with four photos and a caption.</summary>
    public static PrintTemplate Default(int mode) => mode switch
    {
        0 => new PrintTemplate { Width = 1800, Height = 1200,
            Elements = { Slot(60, 60, 1680, 1080) } },
        1 => new PrintTemplate { Width = 1200, Height = 1800,
            Elements = { Slot(40, 40, 540, 740), Slot(620, 40, 540, 740),
                Slot(40, 820, 540, 740), Slot(620, 820, 540, 740),
                Caption(40, 1610, 1120, 150) } },
        _ => new PrintTemplate { Width = 600, Height = 1800,
            Elements = { Slot(30, 30, 540, 360), Slot(30, 420, 540, 360),
                Slot(30, 810, 540, 360), Slot(30, 1200, 540, 360),
                Caption(30, 1610, 540, 150) } },
    };
}
