using System;
using System.Globalization;
using System.IO;
using SkiaSharp;
using VectorSlate.App.Render;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Services;

/// <summary>Einstellungen eines Plots (PDF/PNG): Papier, Maßstab, Bereich und Schriftfeld.</summary>
public sealed class PlotOptions
{
    public string Paper { get; set; } = "A4";
    public bool Landscape { get; set; } = true;
    /// <summary>"Einpassen" or "1:N" / "N:1"; drawing units count as millimetres.</summary>
    public string Scale { get; set; } = "Einpassen";
    public bool Monochrome { get; set; }
    public bool TitleBlock { get; set; } = true;
    public string Title { get; set; } = "";
    public string Number { get; set; } = "";
    public string Author { get; set; } = "";
    public string Company { get; set; } = "";
    public int Dpi { get; set; } = 200;
    /// <summary>World area to plot; null plots the whole drawing.</summary>
    public Box? Area { get; set; }
}

/// <summary>Plottet eine Zeichnung auf ein Blatt: PDF als Vektor, PNG als Bild.</summary>
public static class Plot
{
    /// <summary>A paper size in mm, portrait.</summary>
    public sealed record PaperSize(string Name, double Width, double Height);

    public static readonly PaperSize[] Papers =
    {
        new("A4", 210, 297), new("A3", 297, 420), new("A2", 420, 594),
        new("A1", 594, 841), new("A0", 841, 1189), new("Letter", 215.9, 279.4),
    };

    public static readonly string[] Scales =
        { "Einpassen", "1:1", "1:2", "1:5", "1:10", "1:20", "1:50", "1:100", "1:200", "1:500", "1:1000", "2:1", "5:1", "10:1" };

    const double TbW = 180, TbH = 24;          // ISO 7200 title block, mm
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static byte[] Pdf(Drawing d, PlotOptions o)
    {
        var (w, h) = Sheet(o);
        const double k = 72 / 25.4;            // PDF points per mm
        using var ms = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(ms))
        {
            Draw(doc.BeginPage((float)(w * k), (float)(h * k)), d, o, w, h, k);
            doc.EndPage();
            doc.Close();
        }
        return ms.ToArray();
    }

    public static byte[] Png(Drawing d, PlotOptions o)
    {
        var (w, h) = Sheet(o);
        double k = o.Dpi / 25.4;               // pixels per mm
        using var surface = SKSurface.Create(new SKImageInfo((int)Math.Round(w * k), (int)Math.Round(h * k)));
        Draw(surface.Canvas, d, o, w, h, k);
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Sheet size in mm in the chosen orientation; an unknown paper name gives A4.</summary>
    static (double W, double H) Sheet(PlotOptions o)
    {
        var p = Array.Find(Papers, x => x.Name == o.Paper) ?? Papers[0];
        return o.Landscape ? (p.Height, p.Width) : (p.Width, p.Height);
    }

    /// <summary>"1:N" gives 1/N, "N:1" gives N; anything else (Einpassen) gives null = fit.</summary>
    static double? ParseScale(string s)
    {
        var parts = s.Split(':');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
            && a > 0 && b > 0) return a / b;
        return null;
    }

    /// <summary>Draws the sheet (w × h mm) onto c, which has k device units per mm.</summary>
    static void Draw(SKCanvas c, Drawing d, PlotOptions o, double w, double h, double k)
    {
        c.Clear(SKColors.White);
        // ISO 5457: 20 mm binding margin left, 10 mm elsewhere; without a frame 10 mm all round.
        double fl = o.TitleBlock ? 20 : 10, ft = 10, fr = w - 10, fb = h - 10;
        // Drawing area: inside the frame, above the title block band.
        double al = fl + 5, at = ft + 5, ar = fr - 5, ab = o.TitleBlock ? fb - TbH - 5 : fb - 5;

        var ext = o.Area ?? d.Extents(true);
        if (ext.IsEmpty) ext = new Box(0, 0, 100, 100);
        double s = ParseScale(o.Scale) ?? Math.Min((ar - al) / ext.Width, (ab - at) / ext.Height);
        if (double.IsInfinity(s)) s = 1;       // a single point
        var xf = new ViewXf(s * k, (al + ar) / 2 * k - ext.Center.X * s * k, (at + ab) / 2 * k + ext.Center.Y * s * k);

        using var p = new SkiaPainter(c);
        c.Save();
        var clip = Box.FromPoints(xf.W(new V2(al * k, at * k)), xf.W(new V2(ar * k, ab * k)));
        // A given area (the current view) clips as well: the intersection of both.
        if (o.Area is Box a) clip = new Box(Math.Max(clip.MinX, a.MinX), Math.Max(clip.MinY, a.MinY), Math.Min(clip.MaxX, a.MaxX), Math.Min(clip.MaxY, a.MaxY));
        var dc = Box.FromPoints(xf.D(clip.Min), xf.D(clip.Max));
        c.ClipRect(new SKRect((float)dc.MinX, (float)dc.MinY, (float)dc.MaxX, (float)dc.MaxY));
        SceneWalker.Draw(d, p, xf, clip, new SceneOptions
        {
            Paper = true, PlotOnly = true, Monochrome = o.Monochrome,
            WeightPerMm = k, MinWeight = 0.13 * k,   // lineweights in mm on paper
        });
        c.Restore();
        if (!o.TitleBlock) return;

        const uint black = 0xFF000000;
        void Rect(double l, double t, double r, double b, double lw) => p.Stroke(new Prim[]
        {
            new SegP(new V2(l * k, t * k), new V2(r * k, t * k)), new SegP(new V2(r * k, t * k), new V2(r * k, b * k)),
            new SegP(new V2(r * k, b * k), new V2(l * k, b * k)), new SegP(new V2(l * k, b * k), new V2(l * k, t * k)),
        }, black, lw * k, null, true);
        void Cell(double x, double y, double cw, string label, string value)
        {
            Rect(x, y, x + cw, y + TbH / 3, 0.35);
            p.Text(label, new V2((x + 1.5) * k, (y + 2.5) * k), 1.8 / CadFonts.CapRatio * k, 0, TextAlign.Left, black);
            p.Text(value, new V2((x + 1.5) * k, (y + 7) * k), 3.5 / CadFonts.CapRatio * k, 0, TextAlign.Left, black);
        }

        Rect(fl, ft, fr, fb, 0.7);
        // Title block in the bottom right corner: three rows of 8 mm.
        double x0 = fr - TbW, y0 = fb - TbH, rh = TbH / 3;
        string scale = ParseScale(o.Scale) is not null ? o.Scale
            : s >= 1 ? s.ToString("0.##", De) + ":1" : "1:" + (1 / s).ToString("0.##", De);
        Cell(x0, y0, 110, "Firma", o.Company);
        Cell(x0 + 110, y0, 70, "Gezeichnet", o.Author);
        Cell(x0, y0 + rh, 110, "Benennung", o.Title);
        Cell(x0 + 110, y0 + rh, 35, "Datum", DateTime.Now.ToString("dd.MM.yyyy", De));
        Cell(x0 + 145, y0 + rh, 35, "Maßstab", scale);
        Cell(x0, y0 + 2 * rh, 110, "Zeichnungsnummer", o.Number);
        Cell(x0 + 110, y0 + 2 * rh, 70, "Format", o.Paper);
        Rect(x0, y0, fr, fb, 0.7);
    }
}
