using System;

namespace VectorSlate.Core.Model;

/// <summary>
/// Farbe eines Objekts oder Layers. Kind 1 = ACI-Index (Index), 2 = Echtfarbe (Rgb als 0xRRGGBB),
/// sonst VonLayer.
/// </summary>
public readonly record struct CadColor(int Kind, int Index, int Rgb)
{
    public static readonly CadColor ByLayer = default;

    public static CadColor Aci(int index) => new(1, index, 0);
    public static CadColor FromRgb(int rgb) => new(2, 0, rgb & 0xFFFFFF);
    public static CadColor FromRgb(byte r, byte g, byte b) => FromRgb((r << 16) | (g << 8) | b);

    public bool IsByLayer => Kind != 1 && Kind != 2;

    /// <summary>Bildschirmfarbe 0xRRGGBB; ein ACI-Index wird über die Standardpalette aufgelöst,
    /// VonLayer ergibt Weiß.</summary>
    public int ToRgb() => Kind == 2 ? Rgb : AciRgb(Kind == 1 ? Index : 7);

    /// <summary>Farbe auf weißem Papier: ACI 7 (Weiß/Schwarz) und VonLayer drucken schwarz.</summary>
    public int ForPaper() => IsByLayer || (Kind == 1 && Index == 7) ? 0 : ToRgb();

    private static readonly string[] Names = { "", "Rot", "Gelb", "Grün", "Cyan", "Blau", "Magenta", "Weiß" };

    /// <summary>Bezeichnung für Menüs: „VonLayer“, „Rot“, „Farbe 34“, „#RRGGBB“.</summary>
    public string Describe() => Kind switch
    {
        1 => Index is >= 1 and <= 7 ? Names[Index] : $"Farbe {Index}",
        2 => $"#{Rgb:X6}",
        _ => "VonLayer",
    };

    /// <summary>AutoCAD-Standardpalette: 1–9 Grundfarben, 10–249 je 24 Farbtöne in
    /// fünf Helligkeiten, voll (gerade) und halb gesättigt (ungerade), 250–255 Graustufen.</summary>
    public static int AciRgb(int i)
    {
        switch (i)
        {
            case 1: return 0xFF0000;
            case 2: return 0xFFFF00;
            case 3: return 0x00FF00;
            case 4: return 0x00FFFF;
            case 5: return 0x0000FF;
            case 6: return 0xFF00FF;
            case 8: return 0x808080;
            case 9: return 0xC0C0C0;
            case >= 250 and <= 255: return new[] { 0x333333, 0x505050, 0x696969, 0x828282, 0xBEBEBE, 0xFFFFFF }[i - 250];
            case < 10 or > 255: return 0xFFFFFF;
        }
        int hue = (i - 10) / 10, sub = i % 10;
        double v = new[] { 255.0, 204, 153, 127, 76 }[sub / 2], lo = sub % 2 == 0 ? 0 : 0.5;
        double f = hue % 4 / 4.0;
        // Farbtonkreis in 15°-Schritten, vier Schritte je 60°-Sektor (HSV).
        (double r, double g, double b) = (hue / 4) switch
        {
            0 => (1.0, f, 0.0), 1 => (1 - f, 1, 0), 2 => (0, 1, f),
            3 => (0, 1 - f, 1), 4 => (f, 0, 1), _ => (1, 0, 1 - f),
        };
        int C(double c) => (int)Math.Floor(v * (lo + (1 - lo) * c));
        return (C(r) << 16) | (C(g) << 8) | C(b);
    }
}
