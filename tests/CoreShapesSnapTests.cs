/*
 * Tests shape generators and the snap engine against geometry worked out by hand. The shape tests
 * check rectangles, regular polygons, rounded rectangles and rectangular and polar arrays by area,
 * vertex radius and copy position. Scene builds a new drawing on every call, so a test that hides
 * a layer changes no other test. Each Find call uses an aperture of 1 around the cursor. Grid,
 * ortho and polar tracking are checked as plain point functions.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using Xunit;

namespace VectorSlate.Tests;

public class CoreShapesTests
{
    [Fact]
    public void Rect_and_polygon()
    {
        // The corners come top-right first, and the 4 by 2 rectangle still has area 8, so corner
        // order does not matter.
        var r = Shapes.Rect(T.P(4, 2), T.P(0, 0));
        Assert.True(r.Closed);
        Assert.Equal(8, r.Area(), 9);
        // With the flag true, (10,0) is a vertex: all six vertices lie at radius 10, and the first
        // one is that point.
        var ins = Shapes.Polygon(T.P(0, 0), 6, T.P(10, 0), true);
        Assert.Equal(6, ins.Pts.Count);
        Assert.All(ins.Pts, p => Assert.Equal(10, p.Length, 9));
        T.Near(T.P(10, 0), ins.Pts[0]);
        // With the flag false, (10,0) marks an edge midpoint, so the vertices lie at 10 / cos 30°
        // ≈ 11.547.
        var cir = Shapes.Polygon(T.P(0, 0), 6, T.P(10, 0), false);
        Assert.All(cir.Pts, p => Assert.Equal(11.547, p.Length, 3));
        Assert.Equal(3, Shapes.Polygon(T.P(0, 0), 2, T.P(1, 0), true).Pts.Count);
    }

    [Fact]
    public void RoundedRect_caps_radius_and_rounds_corners()
    {
        // The radius 5 is capped at half the short side, which is 2. The area is 40 − 4·4 + 4π =
        // 24 + 4π, and the eight points are two tangent points per corner.
        var p = Shapes.RoundedRect(T.P(0, 0), T.P(10, 4), 5);
        Assert.Equal(8, p.Pts.Count);
        Assert.Equal(24 + 4 * Math.PI, p.Area(), 9);
        Assert.Equal(4, Shapes.RoundedRect(T.P(0, 0), T.P(10, 4), 0).Pts.Count);
    }

    [Fact]
    public void ArrayRect_copies_all_cells_but_the_original()
    {
        // 2 × 3 cells minus the original cell gives 5 copies. The last copy is offset by 2 × 10 in
        // x and 1 × 5 in y, which puts it at (21,6).
        var res = Shapes.ArrayRect([new PointEnt(T.P(1, 1))], 2, 3, 10, 5);
        Assert.Equal(5, res.Count);
        T.Near(T.P(21, 6), ((PointEnt)res[^1]).P);
        Assert.Empty(Shapes.ArrayRect([new PointEnt(T.P(1, 1))], 1, 1, 10, 5));
    }

    [Theory]
    [InlineData(4, 360, 0, 10, 0, -10)]  // 90° steps, the last copy stops short of the original
    [InlineData(3, 180, 0, 10, -10, 0)]  // 90° steps, the last copy sits on the end
    public void ArrayPolar_full_and_partial(int count, double fill, double x1, double y1, double xn, double yn)
    {
        // A full 360° is split into count steps, so 4 gives 90° steps. A partial 180° with 3 is
        // split into count − 1 steps, so the copies reach its end. Angles run counter-clockwise.
        var res = Shapes.ArrayPolar([new PointEnt(T.P(10, 0))], T.P(0, 0), count, fill);
        Assert.Equal(count - 1, res.Count);
        T.Near(T.P(x1, y1), ((PointEnt)res[0]).P);
        T.Near(T.P(xn, yn), ((PointEnt)res[^1]).P);
    }
}

public class CoreSnapTests
{
    /// <summary>
    /// Two lines cross at (7,0); the circle at (30,0) with radius 5 has its top quadrant at (30,5).
    /// </summary>
    static Drawing Scene()
    {
        var d = new Drawing();
        d.Entities.AddRange(new Entity[]
        {
            new LineEnt(T.P(0, 0), T.P(10, 0)), new LineEnt(T.P(7, -2), T.P(7, 8)),
            new CircleEnt(T.P(30, 0), 5), new PointEnt(T.P(50, 0)), new TextEnt { P = T.P(60, 0), Value = "A" },
        });
        return d;
    }

    [Theory]
    [InlineData(SnapModes.Endpoint, 0.3, 0.2, SnapKind.Endpoint, 0, 0)]
    [InlineData(SnapModes.Midpoint, 5.2, 0.3, SnapKind.Midpoint, 5, 0)]
    [InlineData(SnapModes.Center, 30.5, 0.5, SnapKind.Center, 30, 0)]
    [InlineData(SnapModes.Quadrant, 30.3, 5.2, SnapKind.Quadrant, 30, 5)]
    [InlineData(SnapModes.Intersection, 7.3, 0.3, SnapKind.Intersection, 7, 0)]
    [InlineData(SnapModes.Nearest, 2.3, 0.4, SnapKind.Nearest, 2.3, 0)]
    [InlineData(SnapModes.Node, 50.2, 0.1, SnapKind.Node, 50, 0)]
    [InlineData(SnapModes.Insertion, 60.2, 0.2, SnapKind.Insertion, 60, 0)]
    [InlineData(SnapModes.Default, 7.3, 0.3, SnapKind.Intersection, 7, 0)]  // crossing beats the nearby midpoint
    public void Find_each_kind(SnapModes modes, double cx, double cy, SnapKind kind, double x, double y)
    {
        var s = SnapEngine.Find(Scene(), T.P(cx, cy), 1, modes);
        Assert.NotNull(s);
        Assert.Equal(kind, s.Value.Kind);
        T.Near(T.P(x, y), s.Value.P, 1e-3);
    }

    [Fact]
    public void Find_perpendicular_and_tangent_from_reference()
    {
        // The foot of the perpendicular from (12,4) onto the vertical line x = 7 is (7,4).
        var p = SnapEngine.Find(Scene(), T.P(7.2, 4.1), 1, SnapModes.Perpendicular, T.P(12, 4))!.Value;
        Assert.Equal(SnapKind.Perpendicular, p.Kind); T.Near(T.P(7, 4), p.P);
        // (40,0) is 10 from the centre, so the tangent touches where cos θ = 5/10, giving θ = 60°.
        // The cursor above the axis picks the upper tangent point.
        var t = SnapEngine.Find(Scene(), T.P(32.6, 4.2), 1, SnapModes.Tangent, T.P(40, 0))!.Value;
        Assert.Equal(SnapKind.Tangent, t.Kind); T.Near(T.P(32.5, 5 * Math.Sin(Math.PI / 3)), t.P);
    }

    [Fact]
    public void Find_nothing_out_of_range_or_without_modes()
    {
        Assert.Null(SnapEngine.Find(Scene(), T.P(20, 20), 1, SnapModes.Default));
        Assert.Null(SnapEngine.Find(Scene(), T.P(0.1, 0), 1, SnapModes.None));
        var d = Scene();
        Assert.Null(SnapEngine.Find(d, T.P(0.1, 0), 1, SnapModes.Endpoint, exclude: [d.Entities[0]]));
        // Hiding the first layer, which holds the scene's entities, removes them as snap
        // candidates.
        d.Layers[0].Visible = false;
        Assert.Null(SnapEngine.Find(d, T.P(0.1, 0), 1, SnapModes.Endpoint));
        Assert.Equal(831, (int)SnapModes.Default);
    }

    [Fact]
    public void Grid_ortho_polar()
    {
        // Each coordinate rounds to the nearest multiple of 5: 12.4 → 10 and −7.6 → −10. A spacing
        // of 0 leaves the point unchanged.
        T.Near(T.P(10, -10), SnapEngine.Grid(T.P(12.4, -7.6), 5));
        T.Near(T.P(12.4, -7.6), SnapEngine.Grid(T.P(12.4, -7.6), 0));
        // The larger offset decides the axis: (5,2) keeps x and (1,4) keeps y.
        T.Near(T.P(5, 0), SnapEngine.Ortho(T.P(0, 0), T.P(5, 2)));
        T.Near(T.P(0, 4), SnapEngine.Ortho(T.P(0, 0), T.P(1, 4)));
        // 47° is within the 5° tolerance of the 15° multiple 45°, so the result is the projection
        // onto that ray, with length 10 cos 2°. 52° is 7° from 45° and 8° from 60°, so it gives
        // null.
        var v = SnapEngine.Polar(T.P(0, 0), V2.Polar(Geo.Rad(47), 10), 15, 5, out double ang);
        Assert.Equal(45, ang, 9);
        T.Near(V2.Polar(Geo.Rad(45), 10 * Math.Cos(Geo.Rad(2))), v!.Value);
        Assert.Null(SnapEngine.Polar(T.P(0, 0), V2.Polar(Geo.Rad(52), 10), 15, 5, out _));
    }
}
