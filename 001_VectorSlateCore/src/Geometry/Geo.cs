using System;

namespace VectorSlate.Core.Geometry;

/// <summary>Small geometric helpers shared by the primitives.</summary>
public static class Geo
{
    public const double Eps = 1e-9;
    public const double TwoPi = Math.PI * 2.0;

    /// <summary>Normalizes angle into [0, 2pi).</summary>
    public static double Norm(double a)
    {
        // C# % keeps the sign of the dividend, so negative angles need +TwoPi. The last check
        // catches rounding when a tiny negative plus TwoPi equals TwoPi.
        a %= TwoPi;
        if (a < 0) a += TwoPi;
        if (a >= TwoPi) a -= TwoPi;
        return a;
    }

    public static double Deg(double rad) => rad * 180.0 / Math.PI;
    public static double Rad(double deg) => deg * Math.PI / 180.0;

    /// <summary>CCW delta [0, 2pi) from angle `from` to `to`.</summary>
    public static double CcwDelta(double from, double to) => Norm(to - from);

    /// <summary>
    /// True if angle lies within an arc; returns normalized offset t in [0,1]
    /// from start angle along the arc. Honors signed sweep (negative = CW).
    /// </summary>
    public static bool OnArc(double angle, double a0, double sweep, out double t, double tolAngle = Eps)
    {
        // For a clockwise sweep the offset is measured backwards, so off always grows along the
        // arc direction.
        double off = sweep >= 0 ? Norm(angle - a0) : Norm(a0 - angle);
        double abs = Math.Abs(sweep);
        // For a full circle every angle is on the arc, and t is the fraction of a turn from a0.
        if (abs >= TwoPi - 1e-12)
        {
            t = off / TwoPi;
            return true;
        }
        if (off <= abs + tolAngle)
        {
            t = Math.Min(1.0, off / abs);
            return true;
        }
        // An angle slightly before the start wraps to nearly 2π, so it is pulled back to t = 0.
        if (off >= TwoPi - tolAngle) // just before the start angle, within tolerance
        {
            t = 0.0;
            return true;
        }
        t = 0;
        return false;
    }

    /// <summary>DXF bulge value for an arc segment (positive = CCW).</summary>
    public static double BulgeFromSweep(double sweep) => Math.Tan(sweep / 4.0);

    /// <summary>Sweep angle (radians) encoded by a DXF bulge value.</summary>
    public static double SweepFromBulge(double bulge) => 4.0 * Math.Atan(bulge);

    /// <summary>Center and radius of the arc connecting a→b with the given bulge.</summary>
    public static (V2 Center, double Radius) BulgeArc(V2 a, V2 b, double bulge)
    {
        var chord = b - a;
        var d = chord.Length;
        var sweep = SweepFromBulge(bulge);
        // r = d / (2·sin(|sweep|/2)). A bulge of 1 means a half circle: r = d/2 and h = 0, so the
        // centre is the chord midpoint. A zero bulge is a straight segment with no finite radius.
        var r = d / (2.0 * Math.Sin(Math.Abs(sweep) / 2.0));
        var mid = (a + b) / 2.0;
        var h = r * Math.Cos(Math.Abs(sweep) / 2.0);
        var dir = chord.Perp.Normalized();
        // Past a half turn the cosine makes h negative, which already puts the centre across the chord.
        return (mid + dir * (h * Math.Sign(bulge)), r);
    }

    /// <summary>Circle through three points. Returns false if collinear.</summary>
    public static bool Circle3(V2 a, V2 b, V2 c, out V2 center, out double radius)
    {
        // d is twice the signed area of triangle abc times two. It is zero exactly when the points
        // are collinear.
        double d = 2.0 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12)
        {
            center = default;
            radius = 0;
            return false;
        }
        double la = a.LengthSq, lb = b.LengthSq, lc = c.LengthSq;
        center = new V2(
            (la * (b.Y - c.Y) + lb * (c.Y - a.Y) + lc * (a.Y - b.Y)) / d,
            (la * (c.X - b.X) + lb * (a.X - c.X) + lc * (b.X - a.X)) / d);
        radius = center.DistanceTo(a);
        return true;
    }

    /// <summary>Parametric intersection: p+t*u = q+s*v. Returns false if parallel.</summary>
    public static bool LineLine(V2 p, V2 u, V2 q, V2 v, out V2 x, out double t, out double s)
    {
        double cross = u.Cross(v);
        // The parallel test scales with the vector lengths, so it does not depend on drawing size.
        if (Math.Abs(cross) < 1e-12 * Math.Max(1, u.Length * v.Length))
        {
            x = default;
            t = s = 0;
            return false;
        }
        var d = q - p;
        // t and s are fractions of u and v. When u and v are full segment vectors, [0,1] means
        // within the segment.
        t = d.Cross(v) / cross;
        s = d.Cross(u) / cross;
        x = p + u * t;
        return true;
    }
}
