/*
 * Tests dimension measurement and text, dimension geometry building, and SVG export of a whole
 * drawing. Dim places P1 at the origin and P3 at (0,10), so each case varies only the kind, the
 * second point, the text location and the rotation. Build's lines, arrows, text position and text
 * angle are checked against coordinates that follow from the default DimStyle. The SVG test fills
 * the default drawing with one entity of each kind and checks the markup, the colours by layer and
 * the layer filtering.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using Xunit;

namespace VectorSlate.Tests;

public class CoreDimTests
{
    static DimEnt Dim(DimKind k, double x2, double y2, double lx, double ly, double rot = 0) =>
        new() { Type = k, P1 = T.P(0, 0), P2 = T.P(x2, y2), P3 = T.P(0, 10), Loc = T.P(lx, ly), Rotation = rot };

    /// <summary>
    /// Linear at rotation 0 measures the x distance 10, and at 90° the y distance 5. Aligned
    /// measures the true length √125 ≈ 11.18, written with a decimal comma. Radius and diameter of
    /// (3,4) are 5 and 10. For angular, a location between the legs toward (10,0) and (0,10) gives
    /// 90°, and one on the opposite side gives 270°.
    /// </summary>
    [Theory]
    [InlineData(DimKind.Linear, 10, 5, 0, 0, 0, "10")]
    [InlineData(DimKind.Linear, 10, 5, 0, 0, 90, "5")]
    [InlineData(DimKind.Aligned, 10, 5, 0, 0, 0, "11,18")]
    [InlineData(DimKind.Radius, 3, 4, 0, 0, 0, "R5")]
    [InlineData(DimKind.Diameter, 3, 4, 0, 0, 0, "Ø10")]
    [InlineData(DimKind.Angular, 10, 0, 5, 5, 0, "90°")]
    [InlineData(DimKind.Angular, 10, 0, -5, -5, 0, "270°")]
    public void Measurement_and_display_text(DimKind k, double x2, double y2, double lx, double ly, double rotDeg, string text)
    {
        var d = Dim(k, x2, y2, lx, ly, Geo.Rad(rotDeg));
        Assert.Equal(text, d.DisplayText(new DimStyle()));
        // "<>" in an override is replaced by the measured text. An override without it replaces
        // the text entirely.
        d.TextOverride = "<> mm";
        Assert.Equal(text + " mm", d.DisplayText(new DimStyle()));
        d.TextOverride = "frei";
        Assert.Equal("frei", d.DisplayText(new DimStyle()));
    }

    [Fact]
    public void Build_linear_inside_and_narrow()
    {
        // A 20-long linear dimension with its line at y = 8 yields the dimension line and two
        // extension lines. Each extension line starts 0.625 off the measured point and ends 1.25
        // past the dimension line, at 9.25.
        var g = Dim(DimKind.Linear, 20, 0, 10, 8).Build(new DimStyle());
        Assert.Equal(3, g.Lines.Count);
        Assert.Contains(g.Lines, l => l is SegP s && s.A.Near(T.P(0, 8)) && s.B.Near(T.P(20, 8)));
        Assert.Contains(g.Lines, l => l is SegP s && s.A.Near(T.P(0, 0.625)) && s.B.Near(T.P(0, 9.25)));
        Assert.Equal(2, g.Arrows.Count);
        T.Near(T.P(0, 8), g.Arrows[0][0]); Assert.True(g.Arrows[0][1].X > 0);   // inside: points outward to the foot
        // The text sits at the middle of the dimension line, 0.625 above it, and is horizontal.
        T.Near(T.P(10, 8.625), g.TextPos); Assert.Equal(0, g.TextAngle, 9);
        // A 3-wide dimension is too narrow for arrows inside. Its line is drawn 5 beyond each end,
        // from -5 to 8, so the arrows can come in from outside.
        var n = Dim(DimKind.Linear, 3, 0, 1.5, 8).Build(new DimStyle());
        Assert.Contains(n.Lines, l => l is SegP s && s.A.Near(T.P(-5, 8)) && s.B.Near(T.P(8, 8)));
        Assert.True(n.Arrows[0][1].X < 0);                                        // narrow: arrows from outside
    }

    [Fact]
    public void Build_radius_outside_and_diameter_inside()
    {
        // A radius of 5 with the location at 10, outside the circle, gives two lines and one arrow
        // at (5,0) on the circle. The text stands 3.75/2 beyond the location in x and 0.625 above
        // it.
        var r = Dim(DimKind.Radius, 5, 0, 10, 0).Build(new DimStyle());
        Assert.Equal(2, r.Lines.Count);
        Assert.Single(r.Arrows);
        T.Near(T.P(5, 0), r.Arrows[0][0]);
        T.Near(T.P(10 + 3.75 / 2, 0.625), r.TextPos);
        // With the location at 2, inside the circle, a diameter draws one line across the full
        // diameter from -5 to 5, with an arrow at each end and the text 0.625 above the location.
        var d = Dim(DimKind.Diameter, 5, 0, 2, 0).Build(new DimStyle());
        var line = Assert.IsType<SegP>(Assert.Single(d.Lines));
        T.Near(T.P(-5, 0), line.A); T.Near(T.P(5, 0), line.B);
        Assert.Equal(2, d.Arrows.Count);
        T.Near(T.P(2, 0.625), d.TextPos);
    }

    [Fact]
    public void Build_angular_arc_with_extensions_when_beyond_legs()
    {
        // h = √50 puts (h,h) on the 45° bisector at distance 10. That gives an arc of radius 10
        // and sweep π/2, text turned to -45°, and text pushed 0.625 outward along the bisector.
        double h = Math.Sqrt(50);
        var g = Dim(DimKind.Angular, 10, 0, h, h).Build(new DimStyle());
        var arc = Assert.IsType<ArcP>(Assert.Single(g.Lines));
        Assert.Equal(10, arc.R, 9); Assert.Equal(Math.PI / 2, arc.Sweep, 9);
        Assert.Equal(2, g.Arrows.Count);
        Assert.Equal(-Math.PI / 4, g.TextAngle, 9);
        T.Near(T.P(h, h) + T.P(0.625, 0.625) / Math.Sqrt(2), g.TextPos);
        // At distance 20 the arc lies past the 10-long legs, so two extension lines are added to
        // the arc, making three lines.
        Assert.Equal(3, Dim(DimKind.Angular, 10, 0, 2 * h, 2 * h).Build(new DimStyle()).Lines.Count);
    }
}

public class CoreSvgTests
{
    [Fact]
    public void ToSvg_writes_every_kind_and_skips_hidden_and_nonplot_layers()
    {
        // The default drawing supplies the layers used below (Mittellinien, Kontur, Schraffur,
        // Hilfslinien) together with their colours and linetypes.
        var d = Drawing.CreateDefault();
        d.Layers.Add(new Layer { Name = "Aus", Visible = false });
        var loop = new HatchLoop { Pts = [T.P(0, 0), T.P(10, 0), T.P(10, 10), T.P(0, 10)] };
        d.Entities.AddRange(new Entity[]
        {
            new LineEnt(T.P(0, 0), T.P(10, 0)) { Layer = "Mittellinien" },
            new CircleEnt(T.P(20, 0), 5) { Layer = "Kontur" },
            new ArcEnt(T.P(40, 0), 5, 0, Math.PI),
            new PolyEnt([T.P(0, 20), T.P(10, 20), T.P(10, 30)], true),
            new EllipseEnt { C = T.P(60, 0), Major = T.P(10, 0) },
            new PointEnt(T.P(80, 0)),
            new TextEnt { P = T.P(0, 40), Value = "Hallo & <Welt>" },
            new DimEnt { Type = DimKind.Linear, P1 = T.P(0, 50), P2 = T.P(20, 50), Loc = T.P(10, 60) },
            new HatchEnt { Pattern = "SOLID", Loops = { loop } },
            new HatchEnt { Pattern = "ANSI31", Layer = "Schraffur", Loops = { loop.Clone() } },
            new TextEnt { P = T.P(0, 70), Value = "VERSTECKT", Layer = "Aus" },
            new TextEnt { P = T.P(0, 80), Value = "HILFE", Layer = "Hilfslinien" },
        });
        string svg = SvgExport.ToSvg(d);
        Assert.StartsWith("<?xml", svg);
        Assert.EndsWith("</svg>\n", svg);
        Assert.Contains("stroke=\"#FF0000\"", svg);                         // Mittellinien: ACI 1
        Assert.Contains("stroke=\"#000000\"", svg);                         // Kontur: ACI 7 prints black
        Assert.Contains("stroke-dasharray", svg);                          // CENTER linetype
        Assert.Contains(" A5,5 ", svg);                                     // arc commands
        Assert.Contains("<circle cx=", svg);                                // point
        Assert.Contains("Hallo &amp; &lt;Welt&gt;", svg);
        Assert.Contains(">20</tspan>", svg);                                // dimension text
        Assert.Contains("fill-rule=\"evenodd\"", svg);                      // solid hatch
        // Splitting on "<text " gives one more piece than there are text elements. Three pieces
        // means only the visible text and the dimension text are written, and the hidden-layer and
        // Hilfslinien texts are not.
        Assert.Equal(2 + 1, svg.Split("<text ").Length);                    // text + dimension text only
        Assert.DoesNotContain("VERSTECKT", svg);
        Assert.DoesNotContain("HILFE", svg);
        Assert.Contains("stroke=\"#00FF00\"", svg);                         // pattern hatch on Schraffur: ACI 3
        // Monochrome export drops the layer colours, so the green of Schraffur disappears.
        Assert.DoesNotContain("#00FF00", SvgExport.ToSvg(d, monochrome: true));
    }
}
