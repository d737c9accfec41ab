/*
 * Tests hatch pattern clipping, area and editing, the pattern table lookup, and the indexed colour
 * palette with its printing and description rules. WithIsland builds a 100×100 outer square from y
 * = -5 to 95 with a 20×20 island from (40,35) to (60,55). The pattern tests and the area test
 * share that one shape.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using Xunit;

namespace VectorSlate.Tests;

public class CoreHatchTests
{
    static HatchLoop Sq(double x0, double y0, double x1, double y1) =>
        new() { Pts = [T.P(x0, y0), T.P(x1, y0), T.P(x1, y1), T.P(x0, y1)] };

    static HatchEnt WithIsland(string pattern = "LINE") => new()
    {
        Pattern = pattern, Scale = 10 / 3.175,   // LINE: horizontal lines 10 apart at y = 0, 10, ...
        Loops = { Sq(0, -5, 100, 95), Sq(40, 35, 60, 55) },
    };

    [Fact]
    public void PatternLines_are_clipped_and_leave_the_island_free()
    {
        // Lines at y = 0, 10, …, 90 give 10 lines across the square. The lines at y = 40 and y =
        // 50 cross the island and are split in two, making 12 pieces. The total length is 10·100 −
        // 2·20 = 960.
        var lines = WithIsland().PatternLines();
        Assert.Equal(12, lines.Count);                         // 10 lines, two of them split by the island
        Assert.Equal(960, lines.Sum(l => l.Length), 6);
        Assert.All(lines, l => Assert.Equal(0, Math.IEEERemainder(l.A.Y, 10), 9));
        Assert.DoesNotContain(lines, l => Box.FromPoints(T.P(40, 35), T.P(60, 55)).Contains(l.PointAt(0.5)));
        // SOLID has no families, so it produces no pattern lines.
        Assert.Empty(WithIsland("SOLID").PatternLines());
    }

    [Fact]
    public void PatternLines_follow_angle_and_families()
    {
        var h = WithIsland();
        // Angle is given in degrees, and 90 turns every line vertical.
        h.Angle = 90;
        Assert.All(h.PatternLines(), l => Assert.Equal(l.A.X, l.B.X, 9));
        // NET has a horizontal and a vertical family.
        var net = WithIsland("NET").PatternLines();
        Assert.Contains(net, l => Math.Abs(l.A.Y - l.B.Y) < 1e-9);
        Assert.Contains(net, l => Math.Abs(l.A.X - l.B.X) < 1e-9);
    }

    [Fact]
    public void Area_is_outer_minus_islands_and_transform_moves_loops()
    {
        var h = WithIsland();
        // The area is the outer 100·100 minus the island's 20·20.
        Assert.Equal(10000 - 400, h.Area(), 9);
        var c = (HatchEnt)h.Clone();
        // Scaling by 2 about the origin quadruples the area and doubles the pattern scale, so the
        // line spacing grows with the shape.
        c.Transform(Affine.ScaleAbout(T.P(0, 0), 2));
        Assert.Equal(4 * 9600, c.Area(), 6);
        Assert.Equal(2 * 10 / 3.175, c.Scale, 9);
        Assert.Equal(9600, h.Area(), 9);                       // the clone shares no loop
        // There are four corner grips per loop, so grip index 4 is the island's first point
        // (40,35), which is moved to (30,35).
        Assert.Equal(8, h.Grips().Count);
        h.MoveGrip(4, T.P(30, 35));
        T.Near(T.P(30, 35), h.Loops[1].Pts[0]);
    }

    [Fact]
    public void Patterns_find_by_name_with_fallback()
    {
        // The lookup accepts a lower-case name. An unknown name falls back to ANSI31, and ANSI37
        // has two families.
        Assert.Empty(HatchPatterns.Find("solid").Families);
        Assert.Equal("ANSI31", HatchPatterns.Find("unbekannt").Name);
        Assert.Equal(2, HatchPatterns.Find("ANSI37").Families.Length);
    }
}

public class CoreColorTests
{
    /// <summary>
    /// The cases cover the fixed colours 1, 5, 7 and 8, several hue and shade steps from 10 upward,
    /// and a grey at 250.
    /// </summary>
    [Theory]
    [InlineData(1, 0xFF0000)]
    [InlineData(5, 0x0000FF)]
    [InlineData(7, 0xFFFFFF)]
    [InlineData(8, 0x808080)]
    [InlineData(10, 0xFF0000)]
    [InlineData(11, 0xFF7F7F)]
    [InlineData(12, 0xCC0000)]
    [InlineData(20, 0xFF3F00)]
    [InlineData(40, 0xFFBF00)]
    [InlineData(140, 0x00BFFF)]
    [InlineData(210, 0xFF00FF)]
    [InlineData(250, 0x333333)]
    public void Aci_palette(int index, int rgb) => Assert.Equal(rgb, CadColor.Aci(index).ToRgb());

    [Fact]
    public void ForPaper_prints_white_and_bylayer_black()
    {
        // White (ACI 7) and ByLayer both print black, 0, on paper. Other indexed colours and true
        // colours keep their RGB.
        Assert.Equal(0, CadColor.Aci(7).ForPaper());
        Assert.Equal(0, CadColor.ByLayer.ForPaper());
        Assert.Equal(0xFF0000, CadColor.Aci(1).ForPaper());
        Assert.Equal(0x123456, CadColor.FromRgb(0x123456).ForPaper());
    }

    [Fact]
    public void Describe_kind_and_equality()
    {
        // ByLayer is described as "VonLayer", a standard index by its name, other indices as
        // "Farbe n", and true colours as hex. FromRgb built from one int or from three bytes gives
        // equal values, with Kind 2.
        Assert.Equal("VonLayer", CadColor.ByLayer.Describe());
        Assert.Equal("Rot", CadColor.Aci(1).Describe());
        Assert.Equal("Farbe 34", CadColor.Aci(34).Describe());
        Assert.Equal("#FF8000", CadColor.FromRgb(255, 128, 0).Describe());
        Assert.Equal(CadColor.FromRgb(0xFF8000), CadColor.FromRgb(255, 128, 0));
        Assert.True(CadColor.ByLayer.IsByLayer);
        Assert.Equal(2, CadColor.FromRgb(1).Kind);
    }
}
