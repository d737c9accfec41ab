/*
 * Defines boundary primitives: a straight segment and a circular arc, both parameterised so that t
 * = 0 is Start and t = 1 is End. PointAt, Tangent, Sub and Closest all share this t, so a
 * parameter returned by Closest can be passed straight to PointAt or Sub. Reversed keeps the same
 * geometry but swaps the direction of travel.
 */
namespace VectorSlate.Core.Geometry;

/// <summary>
/// A 2D boundary primitive. Entities are reduced to these for plotting, editing tools, and
/// boundary detection.
/// </summary>
public abstract record Prim
{
    public abstract V2 Start { get; }
    public abstract V2 End { get; }
    public abstract double Length { get; }
    public abstract V2 PointAt(double t);
    public abstract (V2 Pt, double T) Closest(V2 p);
    public abstract Box Bounds();
    public abstract Prim Reversed();
    /// <summary>Sub-primitive between parameters t0 and t1 (ascending side of point order).</summary>
    public abstract Prim Sub(double t0, double t1);
    public abstract V2 Tangent(double t);
}

/// <summary>Straight segment.</summary>
public sealed record SegP(V2 A, V2 B) : Prim
{
    public override V2 Start => A;
    public override V2 End => B;
    public override double Length => A.DistanceTo(B);
    public override V2 PointAt(double t) => V2.Lerp(A, B, t);
    public override (V2 Pt, double T) Closest(V2 p)
    {
        var d = B - A;
        double len2 = d.LengthSq;
        // A segment whose squared length is below 1e-24 has no direction, so t falls back to 0 and
        // the division is avoided; otherwise the projection is clamped to the segment, e.g.
        // A=(0,0), B=(10,0), p=(15,3) projects to 1.5, which is clamped to 1 and gives B.
        double t = len2 < 1e-24 ? 0 : Math.Clamp((p - A).Dot(d) / len2, 0, 1);
        return (A + d * t, t);
    }
    public override Box Bounds() => Box.FromPoints(A, B);
    public override Prim Reversed() => new SegP(B, A);
    public override Prim Sub(double t0, double t1) => new SegP(PointAt(t0), PointAt(t1));
    /// <summary>
    /// A segment's direction is constant, so t is ignored.
    /// </summary>
    public override V2 Tangent(double t) => (B - A).Normalized();
}

/// <summary>Circular arc, counterclockwise from A0 by Sweep (negative Sweep = clockwise in parameterization).</summary>
public sealed record ArcP(V2 C, double R, double A0, double Sweep) : Prim
{
    public bool IsFull => Math.Abs(Sweep) >= Geo.TwoPi - 1e-12;
    public double A1 => A0 + Sweep;
    public override V2 Start => C + V2.Polar(A0, R);
    public override V2 End => C + V2.Polar(A0 + Sweep, R);
    public override double Length => Math.Abs(Sweep) * R;
    public override V2 PointAt(double t) => C + V2.Polar(A0 + Sweep * t, R);

    public override (V2 Pt, double T) Closest(V2 p)
    {
        var rel = p - C;
        // A query point at the centre is equally close to every point on the circle, so the start
        // angle is used in place of an undefined direction.
        double dir = rel.LengthSq < 1e-24 ? A0 : rel.Angle;
        if (Geo.OnArc(dir, A0, Sweep, out double t))
            return (PointAt(t), t);
        // Outside the arc's angular range the nearer endpoint is returned, and a tie goes to
        // Start.
        return Start.DistanceTo(p) <= End.DistanceTo(p) ? (Start, 0) : (End, 1);
    }

    public override Box Bounds()
    {
        if (IsFull) return new Box(C.X - R, C.Y - R, C.X + R, C.Y + R);
        var box = Box.FromPoints(Start, End);
        // An arc's extremes are its two endpoints plus any of the axis angles 0, 90, 180 and 270
        // degrees that fall inside the sweep. For example, an arc from 45 to 135 degrees adds the
        // top point at 90 degrees.
        for (int q = 0; q < 4; q++)
        {
            double ang = q * Math.PI / 2;
            if (Geo.OnArc(ang, A0, Sweep, out _, tolAngle: 0))   // nominal extremes, not tolerant
                box = box.Add(C + V2.Polar(ang, R));
        }
        return box;
    }

    /// <summary>
    /// Starting at the old end angle with the sweep negated maps old t to new 1 - t.
    /// </summary>
    public override Prim Reversed() => new ArcP(C, R, A0 + Sweep, -Sweep);
    public override Prim Sub(double t0, double t1) => new ArcP(C, R, A0 + Sweep * t0, Sweep * (t1 - t0));

    public override V2 Tangent(double t)
    {
        double ang = A0 + Sweep * t;
        var radial = V2.Polar(ang, 1);
        // Perp of the radial gives the tangent, and it is negated for a negative sweep so the
        // tangent turns with the direction of travel.
        return Sweep >= 0 ? radial.Perp : -radial.Perp;
    }

    /// <summary>This arc but with positive sweep (counterclockwise).</summary>
    public ArcP Ccw() => Sweep >= 0 ? this with { A0 = Geo.Norm(A0) } : new ArcP(C, R, Geo.Norm(A0 + Sweep), -Sweep);
}
