/*
 * Exercises plot export and batch export. PDF output is checked through its MediaBox and its
 * inflated content streams, where a " l" operator reveals a drawn straight line. PNG output is
 * checked by pixel size and by the width of the non-white pixels. Together the tests cover paper
 * size, scale, limiting output to a view area and the exit codes of the command-line batch export.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using VectorSlate.App.Services;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using Xunit;

namespace VectorSlate.Tests.App;

public class PlotTests
{
    static Drawing Line()
    {
        var d = new Drawing();
        d.Entities.Add(new LineEnt(new V2(0, 0), new V2(100, 50)));
        return d;
    }

    // All content streams of a PDF, inflated.
    static string Content(byte[] pdf)
    {
        var sb = new StringBuilder();
        string s = Encoding.Latin1.GetString(pdf);
        // "endstream\n" also contains "stream\n", so every match is visited and the guard below
        // drops those that are the tail of "endstream".
        for (int i = s.IndexOf("stream\n"); i >= 0; i = s.IndexOf("stream\n", i + 1))
        {
            if (i >= 3 && s.Substring(i - 3, 3) == "end") continue;
            // Adding 7 skips "stream" and its newline, so a is the first data byte and b - a is
            // the stream length.
            int a = i + 7, b = s.IndexOf("endstream", a);
            try
            {
                // Streams that are not valid zlib data throw InvalidDataException and are skipped,
                // so only deflate-compressed streams reach the result.
                using var z = new ZLibStream(new MemoryStream(pdf, a, b - a), CompressionMode.Decompress);
                sb.Append(new StreamReader(z, Encoding.Latin1).ReadToEnd());
            }
            catch (InvalidDataException) { }
        }
        return sb.ToString();
    }

    [Fact]
    public void Pdf_PageHasPaperSizeAndHoldsTheLines()
    {
        var pdf = Plot.Pdf(Line(), new PlotOptions { Paper = "A3", Landscape = true, TitleBlock = false });
        var m = Regex.Match(Encoding.Latin1.GetString(pdf), @"/MediaBox\s*\[0 0 ([\d.]+) ([\d.]+)\]");
        Assert.True(m.Success);
        // A3 landscape is 420 x 297 mm. Dividing by 25.4 and multiplying by 72 gives points, for
        // example 420 mm becomes 1190.55 pt, compared at zero decimal places.
        Assert.Equal(420 / 25.4 * 72, double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
        Assert.Equal(297 / 25.4 * 72, double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
        // An empty drawing must yield no lineto, so the match in the first PDF comes from the
        // entity and not from anything else on the page.
        Assert.Matches(@" l\s", Content(pdf));
        var empty = Plot.Pdf(new Drawing(), new PlotOptions { Paper = "A3", TitleBlock = false });
        Assert.DoesNotMatch(@" l\s", Content(empty));
    }

    static SKBitmap Png(Drawing d, string scale, bool landscape = true)
        => SKBitmap.Decode(Plot.Png(d, new PlotOptions { Landscape = landscape, Scale = scale, Dpi = 50, TitleBlock = false }));

    // Width in pixels of the non-white pixels' bounding box.
    static int InkWidth(SKBitmap b)
    {
        int min = int.MaxValue, max = -1;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
                if (b.GetPixel(x, y).Red < 200) { min = Math.Min(min, x); max = Math.Max(max, x); }
        return max - min + 1;
    }

    [Fact]
    public void Png_HasPaperTimesDpiPixels()
    {
        using var b = Png(Line(), "Einpassen", landscape: false);
        // PaperOptions leaves Paper unset here, and the expected size matches 210 x 297 mm at 50
        // dpi: 210 / 25.4 * 50 = 413.4 rounds to 413, and 297 mm gives 584.6, which rounds to 585.
        Assert.Equal((413, 585), (b.Width, b.Height));
    }

    [Fact]
    public void Scale_SetsTheDrawingSizeOnTheSheet()
    {
        // The line spans 100 drawing units in x, so 1:10 should give 10 mm and 2:1 should give 200
        // mm. The ranges allow for stroke width and rounding to whole pixels.
        using var fit = Png(Line(), "Einpassen");
        using var ten = Png(Line(), "1:10");
        using var two = Png(Line(), "2:1");
        Assert.InRange(InkWidth(ten), 18, 23);                // 10 mm at 50 dpi = 19.7 px
        Assert.InRange(InkWidth(two), 392, 398);              // 200 mm = 393.7 px
        Assert.InRange(InkWidth(fit), 520, 530);              // fitted to 267 mm = 525.6 px
    }

    [Fact]
    public void Current_view_area_plots_only_what_is_in_it()
    {
        var d = new Drawing();
        d.Entities.Add(new CircleEnt(new V2(0, 0), 10));
        d.Entities.Add(new LineEnt(new V2(50, -10), new V2(50, 10)));    // on the sheet, beside the view
        var view = new Box(-15, -15, 15, 15);
        PlotOptions O(Box? area) => new() { Landscape = true, Scale = "1:1", Dpi = 50, TitleBlock = false, Area = area };
        // The whole drawing spans x from -10, the circle's left edge, to 50, the line, which is 60
        // mm at 1:1.
        using var whole = SKBitmap.Decode(Plot.Png(d, O(null)));
        using var part = SKBitmap.Decode(Plot.Png(d, O(view)));
        Assert.InRange(InkWidth(whole), 115, 121);           // 60 mm at 50 dpi = 118 px
        Assert.InRange(InkWidth(part), 37, 42);              // the circle alone: 20 mm = 39.4 px
        // Only the line entity is drawn as a plain move followed by a lineto. Its absence from the
        // view-area PDF shows that the line outside the view box is left out of the content.
        const string straight = @" m\s+[\d.]+ [\d.]+ l\s";                // a move straight followed by a line
        Assert.Matches(straight, Content(Plot.Pdf(d, O(null))));
        Assert.DoesNotMatch(straight, Content(Plot.Pdf(d, O(view))));
    }

    [Fact]
    public void BatchExport_ExitCodes()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string dxf = Path.Combine(dir, "in.dxf"), pdf = Path.Combine(dir, "out.pdf");
        // A minimal ASCII DXF holding a header section and a single LINE from (0,0) to (100,50) on
        // layer 0.
        File.WriteAllText(dxf, "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1009\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n"
            + "0\nLINE\n8\n0\n10\n0\n20\n0\n11\n100\n21\n50\n0\nENDSEC\n0\nEOF\n");
        // Expected exit codes are 0 on success, 2 when the output path is missing, and 1 when the
        // input file does not exist, for both --pdf and --svg.
        Assert.Equal(0, BatchExport.Run(["--pdf", dxf, pdf, "--massstab=1:10"]));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        Assert.Equal(2, BatchExport.Run(["--pdf", dxf]));
        Assert.Equal(1, BatchExport.Run(["--pdf", Path.Combine(dir, "none.dxf"), pdf]));
        Assert.Equal(1, BatchExport.Run(["--svg", Path.Combine(dir, "none.dxf"), Path.Combine(dir, "o.svg")]));
    }
}
