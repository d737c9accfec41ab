using System;
using System.Collections.Generic;
using System.Linq;
using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

/// <summary>
/// Schraffur: erste Kontur außen, weitere Konturen sind Inseln (bleiben frei).
/// </summary>
public sealed class HatchEnt : Entity
{
    public List<HatchLoop> Loops { get; set; } = new List<HatchLoop>();
    /// <summary>„SOLID“ oder ein Name aus <see cref="HatchPatterns"/>.</summary>
    public string Pattern { get; set; } = "ANSI31";
    public double Scale { get; set; } = 1.0;
    /// <summary>Musterdrehung in Grad.</summary>
    public double Angle { get; set; }
    public bool IsSolid => string.Equals(Pattern, "SOLID", StringComparison.OrdinalIgnoreCase);
    public override string Kind => "Schraffur";

    protected override void DeepCopy()
    {
        Loops = Loops.Select(l => l.Clone()).ToList();
    }

    public override IEnumerable<Prim> Prims() => Loops.SelectMany(l => l.AsPoly().Prims());

    public override void Transform(Affine m)
    {
        foreach (HatchLoop l in Loops)
        {
            for (int i = 0; i < l.Pts.Count; i++) l.Pts[i] = m.Apply(l.Pts[i]);
            // Mirroring flips the turning sense of every arc segment.
            if (m.Mirrors) for (int i = 0; i < l.Bulges.Count; i++) l.Bulges[i] = -l.Bulges[i];
        }
        // The pattern turns and scales with the hatch.
        Angle = Geo.Deg(Geo.Norm(Geo.Rad(Angle) + m.ApplyVector(new V2(1, 0)).Angle));
        Scale *= m.Scale;
    }

    /// <summary>0 inside the outer loop and outside its islands, so a click into the fill picks the hatch.</summary>
    public override double Distance(V2 p)
    {
        var polys = Polygons();
        return polys.Count > 0 && PrimMath.InPolygon(polys[0], p) && !polys.Skip(1).Any(q => PrimMath.InPolygon(q, p)) ? 0 : base.Distance(p);
    }

    /// <summary>The loops flattened to polygons; loops with fewer than three points are left out.</summary>
    List<List<V2>> Polygons() => Loops.Select(l => l.Flatten()).Where(p => p.Count >= 3).ToList();

    /// <summary>Die Knoten aller Konturen nacheinander.</summary>
    public override List<V2> Grips() => Loops.SelectMany(l => l.Pts).ToList();

    public override void MoveGrip(int i, V2 p)
    {
        foreach (HatchLoop l in Loops)
        {
            if (i >= 0 && i < l.Pts.Count) { l.Pts[i] = p; return; }
            i -= l.Pts.Count;
        }
    }

    /// <summary>Fläche der Außenkontur abzüglich der Inseln.</summary>
    public double Area() => Loops.Count == 0 ? 0
        : Math.Max(0, Loops[0].AsPoly().Area() - Loops.Skip(1).Sum(l => l.AsPoly().Area()));

    /// <summary>
    /// Musterlinien, auf die Konturen zugeschnitten (gerade-ungerade: Inseln bleiben frei).
    /// Die Scharen liegen weltfest, Linie k einer Schar im Abstand Shift + k·Spacing vom Ursprung.
    /// </summary>
    public List<SegP> PatternLines()
    {
        var res = new List<SegP>();
        if (IsSolid) return res;
        var polys = Polygons();
        if (polys.Count == 0) return res;
        double sc = Scale > 0 ? Scale : 1.0;
        foreach (var f in HatchPatterns.Find(Pattern).Families)
        {
            double step = f.Spacing * sc;
            if (step <= 0) continue;
            V2 d = V2.Polar(Geo.Rad(f.AngleDeg + Angle)), n = d.Perp;
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var poly in polys)
                foreach (V2 q in poly) { lo = Math.Min(lo, q.Dot(n)); hi = Math.Max(hi, q.Dot(n)); }
            double shift = f.Shift * sc;
            var ts = new List<double>();
            for (double k = Math.Ceiling((lo - shift) / step); shift + k * step <= hi; k++)
            {
                double o = shift + k * step;
                ts.Clear();
                foreach (var poly in polys)
                    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                    {
                        double da = poly[j].Dot(n) - o, db = poly[i].Dot(n) - o;
                        // Half-open test: a vertex on the line counts once, edges along it never.
                        if ((da > 0) == (db > 0)) continue;
                        V2 x = poly[j] + (poly[i] - poly[j]) * (da / (da - db));
                        ts.Add(x.Dot(d));
                    }
                ts.Sort();
                for (int i = 0; i + 1 < ts.Count; i += 2)
                    if (ts[i + 1] - ts[i] > 1e-9)
                        res.Add(new SegP(n * o + d * ts[i], n * o + d * ts[i + 1]));
            }
        }
        return res;
    }
}
