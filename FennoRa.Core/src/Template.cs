using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoRa;

/// <summary>Un elemento de la plantilla (z-orden = lista). Kind: png/text = imagen o
/// texto fijos; slot = casillero para foto. X..H en píxeles del lienzo. Rot en grados.
/// PrintTemplate.Slots cae a la cinta de siempre si la plantilla no trae slots.</summary>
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

/// <summary>Plantilla de hoja para imprimir / compartir una composición sobre un lienzo en
/// píxeles (<see cref="Width"/>x<see cref="Height"/>). Si <see cref="Elements"/> trae slots,
/// se respetan (en el orden que traigan); si no, se calcula la cinta de siempre.
/// Strings vacíos = default: sin fondo / sin overlay.</summary>
public class PrintTemplate
{
    public int Width { get; set; } = 1200;
    public int Height { get; set; } = 1800;
    public string Background { get; set; } = "";
    public string Overlay { get; set; } = "";

    /// <summary>Elementos en orden de z (el último queda arriba). Sin slots = cinta de siempre.</summary>
    public List<TemplateElement> Elements { get; set; } = new();

    /// <summary>Slots (en px) para <paramref name="photoCount"/> fotos: los de la plantilla
    /// si los trae, o una cinta vertical.</summary>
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

    /// <summary>Plantillas de fábrica por modo: 0 = horizontal con una foto, 1 = vertical con
    /// cuatro fotos y pie, cualquier otro = tira con cuatro fotos y pie.</summary>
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
