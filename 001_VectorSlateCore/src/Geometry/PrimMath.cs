/*
 * Geometric queries over primitives. Intersect dispatches on the segment/arc pair, solves the
 * infinite line or full circle with Geo.LineLine, LineCircle or CircleCircle, and keeps only the
 * hits inside each primitive's parameter range or angular span. Flatten turns a chain of
 * primitives into polyline points, which SignedArea and InPolygon treat as an implicitly closed
 * polygon. PrimTouchesBox uses a bounds reject, then endpoint containment, then Intersect against
 * the four box edges.
 */
using System.Collections.Generic;
using System.Linq;

namespace VectorSlate.Core.Geometry;

/// <summary>Intersections, point-line ops and flattening helpers for primitives.</summary>
public static class PrimMath
{
    // ----- Intersection ---------------------------------------------------

    public static List<V2> Intersect(Prim a, Prim b, double tol = Geo.Eps)
    {
        var res = new List<V2>();
        // Only segment and arc pairings are handled; any other pairing falls through and yields an
        // empty list.
        switch (a, b)
        {
            case (SegP sa, SegP sb):
                // t and sv are fractions along each segment from its A end, so both must lie in
                // [0,1], widened by tol, for the crossing to be on both pieces.
                if (Geo.LineLine(sa.A, sa.B - sa.A, sb.A, sb.B - sb.A, out var p, out var t, out var sv) &&
                    t >= -tol && t <= 1 + tol && sv >= -tol && sv <= 1 + tol) res.Add(p);
                break;
            case (SegP s, ArcP ar):
                // LineCircle works on the infinite line, so a hit is kept only if its parameter
                // lies on the segment and its angle around the centre falls within the arc's
                // sweep.
                foreach (var (pt, t1) in LineCircle(s.A, s.B - s.A, ar.C, ar.R))
                    if (t1 >= -tol && t1 <= 1 + tol && Geo.OnArc((pt - ar.C).Angle, ar.A0, ar.Sweep, out _, AngleTol(ar.R, tol)))
                        res.Add(pt);
                break;
            case (ArcP ar, SegP s):
                // Swapping the operands reuses the segment-arc case, so either order gives the
                // same points.
                return Intersect(s, ar, tol);
            case (ArcP a1, ArcP a2):
                foreach (var pt in CircleCircle(a1.C, a1.R, a2.C, a2.R))
                    if (Geo.OnArc((pt - a1.C).Angle, a1.A0, a1.Sweep, out _, AngleTol(a1.R, tol))
                        && Geo.OnArc((pt - a2.C).Angle, a2.A0, a2.Sweep, out _, AngleTol(a2.R, tol)))
                        res.Add(pt);
                break;
        }
        return res;
    }

    /// <summary>
    /// Turns a distance tolerance into an angle via arc length = r·angle, floored at Geo.Eps; e.g.
    /// tol 0.01 on r 10 gives 0.001 rad, and a near-zero radius is clamped to avoid dividing by
    /// zero.
    /// </summary>
    private static double AngleTol(double r, double tol) => System.Math.Max(Geo.Eps, tol / System.Math.Max(r, Geo.Eps));

    /// <summary>Intersection of line p+t·u (t∈R) with a circle; yields (point, t).</summary>
    public static IEnumerable<(V2 Pt, double T)> LineCircle(V2 p, V2 u, V2 c, double r)
    {
        var A = u.LengthSq;
        if (A < 1e-24) yield break; // degenerate line
        var pc = p - c;
        // Substituting p + t·u into |x − c|² = r² gives A·t² + B·t + C = 0 with these
        // coefficients.
        var B = 2 * pc.Dot(u);
        var C = pc.LengthSq - r * r;
        var disc = B * B - 4 * A * C;
        if (disc < -1e-12 * System.Math.Max(1, B * B)) yield break;
        // A discriminant within a relative tolerance of zero counts as tangency and yields one
        // point instead of two nearly equal ones.
        if (System.Math.Abs(disc) <= 1e-12 * System.Math.Max(1, B * B))
        {
            var t = -B / (2 * A);
            yield return (p + u * t, t);
            yield break;
        }
        var sq = System.Math.Sqrt(disc);
        // A and sq are both positive, so t1 < t2 and hits come out in order along u.
        var t1 = (-B - sq) / (2 * A);
        var t2 = (-B + sq) / (2 * A);
        yield return (p + u * t1, t1);
        yield return (p + u * t2, t2);
    }

    /// <summary>Circle-circle intersection points (0,1 or 2).</summary>
    public static List<V2> CircleCircle(V2 c1, double r1, V2 c2, double r2)
    {
        var res = new List<V2>();
        var d = c1.DistanceTo(c2);
        // Concentric circles, including identical ones, and circles too far apart or nested inside
        // each other yield nothing.
        if (d < 1e-12 || d > r1 + r2 + Geo.Eps || d < System.Math.Abs(r1 - r2) - Geo.Eps) return res;
        // a is the distance from c1 to the common chord along the centre line; e.g. c1 (0,0) r1 5
        // and c2 (8,0) r2 5 give a 4, h 3 and points (4,3) and (4,−3).
        var a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        var h2 = r1 * r1 - a * a;
        var mid = c1 + (c2 - c1) * (a / d);
        if (h2 <= 1e-14 * System.Math.Max(1, r1 * r1)) { res.Add(mid); return res; }
        var h = System.Math.Sqrt(h2);
        var perp = (c2 - c1).Perp / d;
        res.Add(mid + perp * h);
        res.Add(mid - perp * h);
        return res;
    }

    /// <summary>Projection of p onto the infinite line AB.</summary>
    public static V2 ProjectOnLine(V2 p, V2 a, V2 b)
    {
        var u = b - a;
        var l2 = u.LengthSq;
        if (l2 < 1e-24) return a;
        return a + u * ((p - a).Dot(u) / l2);
    }

    public static double Distance(Prim prim, V2 p) => prim.Closest(p).Pt.DistanceTo(p);

    /// <summary>
    /// Flattens primitives into a polyline point list using arc tessellation.
    /// </summary>
    public static IEnumerable<V2> Flatten(IEnumerable<Prim> prims, double maxAngle = System.Math.PI / 36)
    {
        bool first = true;
        foreach (var pr in prims)
        {
            // Only the first Start is emitted, so the result is a continuous polyline only if each
            // primitive begins at the previous one's End.
            if (first) { yield return pr.Start; first = false; }
            if (pr is ArcP ar)
            {
                // Splits the sweep into chunks of at most maxAngle, with at least 2; a quarter
                // turn at the default 5° gives 18. i starts at 1 because the start point was
                // already emitted.
                int steps = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(ar.Sweep) / maxAngle));
                for (int i = 1; i <= steps; i++) yield return ar.PointAt(i / (double)steps);
            }
            else
            {
                yield return pr.End;
            }
        }
    }

    /// <summary>Signed area of a polygon (shoelace), ccw positive.</summary>
    public static double SignedArea(IReadOnlyList<V2> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            // The modulo closes the polygon back to the first point; a ccw unit square
            // (0,0),(1,0),(1,1),(0,1) sums crosses 0+1+1+0 for area 1.
            var q = pts[(i + 1) % pts.Count];
            a += p.Cross(q);
        }
        return a / 2;
    }

    /// <summary>Ray casting point-in-polygon.</summary>
    public static bool InPolygon(IReadOnlyList<V2> poly, V2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            // Even-odd count of edges crossing a rightward horizontal ray from p; the straddle
            // test guarantees a.Y ≠ b.Y, so the division is defined.
            if (((a.Y > p.Y) != (b.Y > p.Y)) &&
                (p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>True if primitive touches the rectangle (for marquee selection).</summary>
    public static bool PrimTouchesBox(Prim prim, Box box)
    {
        if (!prim.Bounds().Intersects(box)) return false;
        if (box.Contains(prim.Start) || box.Contains(prim.End)) return true;
        // With no endpoint inside, any crossing of a box edge counts; a full circle crossing no
        // edge may still lie wholly inside, which testing one of its points decides.
        var corners = box.Corners();
        for (int i = 0; i < 4; i++)
            if (Intersect(prim, new SegP(corners[i], corners[(i + 1) % 4])).Count > 0) return true;
        // circle fully inside?
        if (prim is ArcP ar && ar.IsFull && box.Contains(ar.C + new V2(ar.R, 0))) return true;
        return false;
    }
}
