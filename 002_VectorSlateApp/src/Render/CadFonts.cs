using System;
using Avalonia.Media;
using Avalonia.Platform;
using SkiaSharp;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// <summary>
/// Die eine Zeichnungsschrift (Inter aus Avalonia.Fonts.Inter) für Bildschirm (Avalonia),
/// Export (SkiaSharp) und die Textrahmen im Modell. CAD-Texthöhe = Versalhöhe.
/// </summary>
public static class CadFonts
{
    public static Typeface Typeface { get; } = new("fonts:Inter#Inter");
    public static SKTypeface SkTypeface { get; private set; } = SKTypeface.Default;
    /// <summary>Versalhöhe / Schriftgröße (em).</summary>
    public static double CapRatio { get; private set; } = 0.7;

    public static void Initialize()
    {
        try
        {
            // The same file Avalonia registers as fonts:Inter; without it Skia's default font is
            // kept. The standard loader reads it also in batch export, where no Avalonia
            // application (and so no registered AssetLoader) exists.
            using var stream = new StandardAssetLoader().Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf"));
            SkTypeface = SKTypeface.FromStream(stream) ?? SKTypeface.Default;
        }
        catch { }
        using var font = new SKFont(SkTypeface, 100);
        if (font.Metrics.CapHeight > 0) CapRatio = font.Metrics.CapHeight / 100.0;
        // Text boxes in the model (selection, snapping, dimension gaps) measure with this font.
        TextEnt.Measure = MeasureWorld;
    }

    /// <summary>Breite einer Zeile in Zeichnungseinheiten bei Versalhöhe <paramref name="height"/>.</summary>
    public static double MeasureWorld(string text, double height)
    {
        using var font = new SKFont(SkTypeface, 100);
        return font.MeasureText(text) / 100.0 * (height / CapRatio);
    }
}
