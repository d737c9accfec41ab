using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.Ops;

/// <summary>Formen- und Array-Erzeugung (pure Geometrie).</summary>
public static class Shapes
{
    /// <summary>Rechteck aus zwei Ecken (geschlossene Polyline), Ecken-Reihenfolge egal.</summary>
    public static PolyEnt Rect(V2 a, V2 b) => new PolyEnt(
        [a, new V2(b.X, a.Y), b, new V2(a.X, b.Y)], true);

    /// <summary>Regelmäßiges n-Eck. <paramref name="inscribed"/>: der Punkt ist eine Ecke
    /// (Umkreisradius), sonst eine Kantenmitte (Inkreisradius).</summary>
    public static PolyEnt Polygon(V2 center, int n, V2 vertex, bool inscribed)
    {
        // Values below 3 become a triangle and values above 1024 are capped, so n=2 gives 3
        // vertices.
        n = Math.Clamp(n, 3, 1024);
        double r = vertex.DistanceTo(center), a0 = (vertex - center).Angle;
        // The given point is an edge midpoint here, so the circumradius is r/cos(π/n) and the
        // first vertex is turned half a step (a hexagon with r=10 gets 11.547).
        if (!inscribed) { r /= Math.Cos(Math.PI / n); a0 += Math.PI / n; }
        return new PolyEnt(Enumerable.Range(0, n)
            .Select(i => center + V2.Polar(a0 + i * Math.PI * 2 / n, r)), true);
    }

    /// <summary>Rundes Rechteck (Polyline mit Bögen an den Ecken, r begrenzt).</summary>
    public static PolyEnt RoundedRect(V2 a, V2 b, double r)
    {
        var box = Box.FromPoints(a, b);
        // The radius is capped at half the shorter side so opposite corner arcs cannot overlap; a
        // 10×4 box with r=5 uses r=2.
        r = Math.Min(r, Math.Min(box.Width, box.Height) / 2);
        // A zero or negative radius falls back to a plain rectangle.
        if (r <= 1e-9) return Rect(box.Min, box.Max);
        double bq = Geo.BulgeFromSweep(Math.PI / 2);
        var p = new PolyEnt { Closed = true };
        // Points and bulges stay index-parallel; a bulge applies to the segment that starts at its
        // point.
        void Add(V2 v,double bulge) { p.Pts.Add(v); p.Bulges.Add(bulge); }
        Add(new V2(box.MinX + r, box.MinY), 0);
        // The vertices run counterclockwise from the bottom edge, and each bq vertex starts a
        // corner arc, so all four corners bend the same way with one bulge sign.
        Add(new V2(box.MaxX - r, box.MinY), bq);
        Add(new V2(box.MaxX, box.MinY + r), 0);
        Add(new V2(box.MaxX, box.MaxY - r), bq);
        Add(new V2(box.MaxX - r, box.MaxY), 0);
        Add(new V2(box.MinX + r, box.MaxY), bq);
        Add(new V2(box.MinX, box.MaxY - r), 0);
        Add(new V2(box.MinX, box.MinY + r), bq);
        return p;
    }

    /// <summary>Rechteckarray: rows x cols, Spalten nach +X, Zeilen nach +Y.
    /// Das Original (row0,col0) bleibt aussen vor.</summary>
    public static List<Entity> ArrayRect(IEnumerable<Entity> src, int rows, int cols,
        double dx, double dy)
    {
        var res = new List<Entity>();
        // The source is materialised once because it is walked again for every cell.
        var list = src.ToList();
        // Row or column counts below 1 are treated as 1, so a 1×1 array returns an empty list.
        for (int r = 0; r < Math.Max(1, rows); r++)
            for (int c = 0; c < Math.Max(1, cols); c++)
            {
                // The original cell is skipped, giving rows*cols-1 copies of each entity.
                if (r == 0 && c == 0) continue;
                foreach (var e in list)
                {
                    var ce = e.Clone();
                    ce.Transform(Affine.Translate(new V2(c * dx, r * dy)));
                    res.Add(ce);
                }
            }
        return res;
    }

    /// <summary>Polararray um einen Mittelpunkt; <paramref name="fillDeg"/>
    /// ±360 = Vollkreis (letzte Kopie nicht doppelt), sonst inklusive.</summary>
    public static List<Entity> ArrayPolar(IEnumerable<Entity> src, V2 center,
        int count, double fillDeg, bool rotateItems = true)
    {
        var res = new List<Entity>();
        var list = src.ToList();
        // At least one copy is always made.
        count = Math.Max(2, count);
        bool full = Math.Abs(Math.Abs(fillDeg) - 360) < 1e-9;
        // A full circle divides by count so the last copy does not land on the original; a partial
        // fill divides by count-1 so the last copy sits at its end (count 4: 90° for 360, 60° for
        // 180).
        double step = Geo.Rad(fillDeg) / (full ? count : count - 1);
        // k=0 would be the original.
        for (int k = 1; k < count; k++)
            foreach (var e in list)
            {
                var ce = e.Clone();
                double a = step * k;
                if (rotateItems) ce.Transform(Affine.Rotate(center, a));
                else
                {
                    // Mitte der Umgrenzung auf dem Kreis, Formdrehung unverändert
                    var bb = ce.Bounds().Center;
                    ce.Transform(Affine.Translate(bb.RotateAround(center, a) - bb));
                }
                res.Add(ce);
            }
        return res;
    }
}
