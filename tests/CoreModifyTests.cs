/*
 * Tests Modify's geometric edits: trim, extend, offset, fillet, chamfer, break, join and explode.
 * T holds the point helpers shared by every test class in this namespace. Each test uses small
 * entities on round coordinates so the expected results can be traced by hand. Operations that
 * cannot apply return null, and fillet and chamfer also report a message through an out parameter.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using Xunit;

namespace VectorSlate.Tests;

/// <summary>
/// Near fails with both points in the message. Its default tolerance is 1e-6, and callers pass a
/// looser one for rounded literals.
/// </summary>
static class T
{
    public static void Near(V2 expected, V2 actual, double tol = 1e-6) =>
        Assert.True(expected.Near(actual, tol), $"expected {expected}, got {actual}");
    public static V2 P(double x, double y) => new(x, y);
}

public class CoreModifyTests
{
    static LineEnt L(double ax, double ay, double bx, double by) => new(T.P(ax, ay), T.P(bx, by));

    [Fact]
    public void Trim_line_removes_piece_around_pick_and_needs_a_crossing()
    {
        var target = L(0, 0, 10, 0);
        // The vertical line at x = 5 cuts the line. Picking at x = 8 removes the part from 5 to 10
        // and keeps 0 to 5. A parallel line at y = 3 never crosses it, so the trim returns null.
        var res = Modify.Trim(target, [L(5, -5, 5, 5)], T.P(8, 0));
        var line = Assert.IsType<LineEnt>(Assert.Single(res));
        T.Near(T.P(0, 0), line.A); T.Near(T.P(5, 0), line.B);
        Assert.Null(Modify.Trim(target, [L(0, 3, 10, 3)], T.P(8, 0)));
    }

    [Fact]
    public void Trim_circle_keeps_the_far_half()
    {
        // The x-axis cuts the circle at (-5,0) and (5,0). Picking the top removes the upper half,
        // leaving an arc from (-5,0) through (0,-5) to (5,0).
        var res = Modify.Trim(new CircleEnt(T.P(0, 0), 5), [L(-10, 0, 10, 0)], T.P(0, 5));
        var arc = Assert.IsType<ArcEnt>(Assert.Single(res));
        T.Near(T.P(-5, 0), arc.StartPoint); T.Near(T.P(5, 0), arc.EndPoint);
        T.Near(T.P(0, -5), arc.Prim.PointAt(0.5));
    }

    [Fact]
    public void Extend_line_to_boundary_or_null()
    {
        // Picking at x = 4 is nearer end B, so B is moved to the boundary at x = 10. A boundary
        // parallel to the line gives null.
        var r = Assert.IsType<LineEnt>(Modify.Extend(L(0, 0, 5, 0), [L(10, -5, 10, 5)], T.P(4, 0)));
        T.Near(T.P(0, 0), r.A); T.Near(T.P(10, 0), r.B);
        Assert.Null(Modify.Extend(L(0, 0, 5, 0), [L(0, 2, 10, 2)], T.P(4, 0)));
    }

    /// <summary>
    /// The offset of 2 goes to the side of the picked point: picking y = 3 gives y = 2, and picking
    /// y = -1 gives y = -2.
    /// </summary>
    [Theory]
    [InlineData(3, 2)]
    [InlineData(-1, -2)]
    public void Offset_line_to_picked_side(double sideY, double expectY)
    {
        var r = Assert.IsType<LineEnt>(Modify.Offset(L(0, 0, 10, 0), 2, T.P(5, sideY)));
        T.Near(T.P(0, expectY), r.A); T.Near(T.P(10, expectY), r.B);
    }

    [Theory]
    [InlineData(1, 3)]
    [InlineData(9, 7)]
    public void Offset_circle_and_arc_inside_shrinks_outside_grows(double sideX, double r)
    {
        // Radius 5 offset by 2 shrinks to 3 when picked inside at 1 and grows to 7 when picked
        // outside at 9. Offsetting inward by 6 would leave a negative radius, so it returns null.
        Assert.Equal(r, Assert.IsType<CircleEnt>(Modify.Offset(new CircleEnt(T.P(0, 0), 5), 2, T.P(sideX, 0))).R, 9);
        Assert.Equal(r, Assert.IsType<ArcEnt>(Modify.Offset(new ArcEnt(T.P(0, 0), 5, 0, Math.PI), 2, T.P(0, sideX))).R, 9);
        Assert.Null(Modify.Offset(new CircleEnt(T.P(0, 0), 5), 6, T.P(1, 0)));
    }

    [Fact]
    public void Offset_polyline_joins_the_corner()
    {
        // Offset by 1 toward the inside of the corner, the segments move to y = 1 and x = 9 and
        // are joined at their intersection (9,1).
        var p = new PolyEnt([T.P(0, 0), T.P(10, 0), T.P(10, 10)], false);
        var r = Assert.IsType<PolyEnt>(Modify.Offset(p, 1, T.P(5, 1)));
        Assert.Equal(3, r.Pts.Count);
        T.Near(T.P(0, 1), r.Pts[0]); T.Near(T.P(9, 1), r.Pts[1]); T.Near(T.P(9, 10), r.Pts[2]);
    }

    [Fact]
    public void Fillet_trims_lines_and_adds_tangent_arc()
    {
        // The lines meet at the origin. A radius of 2 puts the centre at (2,2) with tangent points
        // (2,0) and (0,2), and each line keeps the side holding its pick point.
        var t = Modify.Fillet(L(0, 0, 10, 0), T.P(5, 0), L(0, 0, 0, 10), T.P(0, 5), 2, out var err)!.Value;
        Assert.Null(err);
        T.Near(T.P(10, 0), t.l1.A); T.Near(T.P(2, 0), t.l1.B);
        T.Near(T.P(0, 2), t.l2.A); T.Near(T.P(0, 10), t.l2.B);
        T.Near(T.P(2, 2), t.arc!.C); Assert.Equal(2, t.arc.R, 9);
        Assert.Equal(Math.PI / 2, t.arc.Sweep, 9);
    }

    [Fact]
    public void Fillet_radius_zero_makes_corner_and_errors_are_reported()
    {
        // With radius 0, lines that stop short of the corner are extended to meet at (0,0), and no
        // arc is made.
        var t = Modify.Fillet(L(1, 0, 10, 0), T.P(5, 0), L(0, 1, 0, 10), T.P(0, 5), 0, out _)!.Value;
        Assert.Null(t.arc);
        T.Near(T.P(0, 0), t.l1.B); T.Near(T.P(0, 0), t.l2.A);
        Assert.Null(Modify.Fillet(L(0, 0, 10, 0), T.P(5, 0), L(0, 1, 10, 1), T.P(5, 1), 1, out var e1));
        Assert.Equal("Die Linien sind parallel.", e1);
        // A radius of 50 would need tangent points 50 from the corner, beyond the 10-long lines.
        Assert.Null(Modify.Fillet(L(0, 0, 10, 0), T.P(5, 0), L(0, 0, 0, 10), T.P(0, 5), 50, out var e2));
        Assert.Equal("Der Radius ist zu groß für diese Linien.", e2);
    }

    [Fact]
    public void Chamfer_cuts_corner()
    {
        // Cuts 2 along the first line and 3 along the second, and joins those points with a line.
        // A distance of 20 exceeds the 10-long line, so the call returns null and sets a message.
        var t = Modify.Chamfer(L(0, 0, 10, 0), T.P(5, 0), L(0, 0, 0, 10), T.P(0, 5), 2, 3, out _)!.Value;
        T.Near(T.P(2, 0), t.l1.B); T.Near(T.P(0, 3), t.l2.A);
        T.Near(T.P(2, 0), t.cut!.A); T.Near(T.P(0, 3), t.cut.B);
        Assert.Null(Modify.Chamfer(L(0, 0, 10, 0), T.P(5, 0), L(0, 0, 0, 10), T.P(0, 5), 20, 2, out var e));
        Assert.NotNull(e);
    }

    [Fact]
    public void Break_line_and_circle()
    {
        // The break points may come in either order. The part from 3 to 6 is removed, leaving two
        // lines. On the circle, the quarter from (5,0) counterclockwise to (0,5) is removed,
        // leaving a 1.5π arc from (0,5) to (5,0).
        var res = Modify.Break(L(0, 0, 10, 0), T.P(6, 0), T.P(3, 0));
        Assert.Equal(2, res.Count);
        T.Near(T.P(3, 0), ((LineEnt)res[0]).B); T.Near(T.P(6, 0), ((LineEnt)res[1]).A);
        var arc = Assert.IsType<ArcEnt>(Assert.Single(Modify.Break(new CircleEnt(T.P(0, 0), 5), T.P(5, 0), T.P(0, 5))));
        T.Near(T.P(0, 5), arc.StartPoint); T.Near(T.P(5, 0), arc.EndPoint);
        Assert.Equal(1.5 * Math.PI, arc.Sweep, 9);
    }

    [Fact]
    public void Join_chains_touching_pieces_or_returns_null()
    {
        // The second line is reversed so the chain runs (0,0), (5,0), (5,5). Three lines back to
        // the start close into a loop. A gap from 5 to 6 gives null.
        var pl = Modify.Join([L(0, 0, 5, 0), L(5, 5, 5, 0)]);
        Assert.NotNull(pl);
        Assert.False(pl.Closed);
        Assert.Equal(3, pl.Pts.Count);
        T.Near(T.P(5, 5), pl.Pts[2]);
        Assert.True(Modify.Join([L(0, 0, 5, 0), L(5, 0, 0, 5), L(0, 5, 0, 0)]).Closed);
        Assert.Null(Modify.Join([L(0, 0, 5, 0), L(6, 0, 9, 0)]));
    }

    [Fact]
    public void Explode_polyline_into_line_and_arc()
    {
        // Bulge 1 makes a half circle on the 10-long second segment, so the arc's radius is 5.
        // Every piece keeps the layer, and a plain line cannot be exploded, which gives null.
        var p = new PolyEnt([T.P(0, 0), T.P(10, 0), T.P(10, 10)], false) { Bulges = [0, 1, 0], Layer = "X" };
        var res = Modify.Explode(p, new DimStyle());
        Assert.IsType<LineEnt>(res[0]);
        var arc = Assert.IsType<ArcEnt>(res[1]);
        Assert.Equal(5, arc.R, 9);
        Assert.All(res, e => Assert.Equal("X", e.Layer));
        Assert.Null(Modify.Explode(new LineEnt(), new DimStyle()));
    }

    [Fact]
    public void Explode_dimension_hatch_and_ellipse()
    {
        // A linear dimension explodes into its three lines, two solid hatches for the arrowheads,
        // and one text holding the measurement.
        var dim = new DimEnt { Type = DimKind.Linear, P1 = T.P(0, 0), P2 = T.P(20, 0), Loc = T.P(10, 8) };
        var d = Modify.Explode(dim, new DimStyle());
        Assert.Equal(3, d.OfType<LineEnt>().Count());
        Assert.Equal(2, d.OfType<HatchEnt>().Count(h => h.IsSolid));
        Assert.Equal("20", Assert.Single(d.OfType<TextEnt>()).Value);

        var loop = new HatchLoop { Pts = [T.P(0, -5), T.P(100, -5), T.P(100, 95), T.P(0, 95)] };
        // A solid hatch becomes its outline polyline. A pattern hatch becomes one line per pattern
        // line.
        Assert.IsType<PolyEnt>(Assert.Single(Modify.Explode(new HatchEnt { Pattern = "SOLID", Loops = { loop } }, new DimStyle())));
        var h = new HatchEnt { Pattern = "LINE", Loops = { loop } };
        var lines = Modify.Explode(h, new DimStyle());
        Assert.Equal(h.PatternLines().Count, lines.Count);
        Assert.All(lines, e => Assert.IsType<LineEnt>(e));

        // An ellipse with semi-axes 10 and 5 becomes a closed polyline with one bulge per point.
        // Its area comes to 50π when rounded to whole units.
        var el = Assert.IsType<PolyEnt>(Assert.Single(Modify.Explode(new EllipseEnt { Major = T.P(10, 0), Ratio = 0.5 }, new DimStyle())));
        Assert.True(el.Closed);
        Assert.Equal(el.Pts.Count, el.Bulges.Count);
        Assert.Equal(Math.PI * 50, el.Area(), 0);
    }
}
