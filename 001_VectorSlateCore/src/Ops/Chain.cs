using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.Ops;

/// <summary>Kette aus Primitiven mit einem Gesamtparameter s ∈ [0;N] über alle.
/// Linie, Bogen, Kreis und Polylinie (ggf. mit Bögen) werden gleich behandelt.</summary>
public sealed class Chain
{
    /// <summary>
    /// Prim i spans s in [i, i+1]. The integer part picks the prim and the fraction is its local
    /// parameter.
    /// </summary>
    public List<Prim> Prims { get; }
    public bool Closed { get; }
    public bool IsCircle { get; }
    public Chain(List<Prim> prims, bool closed, bool isCircle = false) { Prims = prims; Closed = closed; IsCircle = isCircle; }
    public int N => Prims.Count;

    /// <summary>
    /// A circle becomes one full arc from 0 to Tau, marked Closed and IsCircle. A polyline with no
    /// segments gives null.
    /// </summary>
    public static Chain? From(Entity e) => e switch
    {
        LineEnt ln => new Chain(new List<Prim> { new SegP(ln.A, ln.B) }, false),
        ArcEnt ar => new Chain(new List<Prim> { ar.Prim }, false),
        CircleEnt ci => new Chain(new List<Prim> { new ArcP(ci.C, ci.R, 0, Math.Tau) }, true, true),
        PolyEnt pl when pl.SegmentCount > 0 => new Chain(pl.Prims().ToList(), pl.Closed),
        _ => null,
    };

    /// <summary>Gesamtparameter s ∈ [0;N] des zu p nächstgelegenen Punkts der Kette.</summary>
    public double ParamOf(V2 p)
    {
        double best = double.PositiveInfinity, param = 0;
        for (int i = 0; i < N; i++)
        {
            var (pt, si) = Prims[i].Closest(p);
            double d = pt.DistanceTo(p);
            // On a tie the earlier prim keeps the result.
            if (d < best - 1e-12) { best = d; param = i + si; }
        }
        return param;
    }

    public V2 PointAt(double s)
    {
        // Clamping makes s = N map to the last prim at local 1, which is the chain end.
        int i = Math.Clamp((int)Math.Floor(s), 0, N - 1);
        return Prims[i].PointAt(s - i);
    }

    /// <summary>Teilbereich [s0,s1] (nicht umlaufend) als verlustfreie Prims.</summary>
    public List<Prim> Sub(double s0, double s1)
    {
        var list = new List<Prim>();
        for (int i = 0; i < N; i++)
        {
            // Each prim is clipped to its interval. Slivers of 1e-9 or less are skipped, so bounds
            // that touch add no empty pieces.
            double a = Math.Max(s0, i), b = Math.Min(s1, i + 1);
            if (b - a <= 1e-9) continue;
            list.Add(Prims[i].Sub(a - i, b - i));
        }
        return list;
    }

    /// <summary>Teilbereich von s0 über Ende/Anfang bis s1 (s1 &lt; s0 entspricht Umlauf) – verlustfrei.</summary>
    public List<Prim> SubWrap(double s0, double s1)
    {
        // Otherwise the range wraps. For example, N=4, s0=3.5, s1=0.5 gives [3.5;4] plus [0;0.5].
        // When s0 == s1 the result is the whole loop.
        if (s1 > s0 + 1e-12) return Sub(s0, s1);
        var list = Sub(s0, N); list.AddRange(Sub(0, s1)); return list;
    }

    /// <summary>Parameter (über alle Prims) der Schnitte mit angegebenen Primitiven, geordnet+dedupliziert.</summary>
    public List<double> CutParams(IEnumerable<Prim> cutters)
    {
        var ps = new List<double>(); var cs = cutters.ToList();
        for (int i = 0; i < N; i++)
        {
            foreach (var c in cs) foreach (var p in PrimMath.Intersect(Prims[i], c, 1e-7))
                    ps.Add(i + Prims[i].Closest(p).Item2);
            // Selbstschnitte der Kette, ohne die Gelenke an den Kettenpunkten
            for (int j = 0; j < N; j++)
            {
                if (j == i) continue;
                foreach (var p in PrimMath.Intersect(Prims[i], Prims[j], 1e-7))
                {
                    double s = Prims[i].Closest(p).Item2;
                    // A hit at an end of prim i that lies on an end of prim j is the shared vertex
                    // of neighbours, not a crossing.
                    bool ePt = s < 1e-6 || s > 1 - 1e-6;
                    if (ePt && (Prims[j].Start.Near(p, 1e-6) || Prims[j].End.Near(p, 1e-6))) continue; // Gelenk am Kettenpunkt
                    ps.Add(i + s);
                }
            }
        }
        ps.Sort();
        var r = new List<double>();
        // Sorted values within 1e-7 of the last kept one are merged, and the first of each cluster
        // is kept.
        foreach (double p in ps) if (r.Count == 0 || p - r[^1] > 1e-7) r.Add(p);
        return r;
    }

    /// <summary>Erzeugt aus geordneten Prim-Stücken eine Entity (1 → Linie/Bogen; sonst mehrsegmentige Polylinie mit Bögen).</summary>
    public static Entity? ToEntity(List<Prim> prims, Entity? style)
    {
        prims = prims.Where(p => p.Length > 1e-9).ToList();
        if (prims.Count == 0) return null;
        var e = prims.Count == 1 ? (prims[0] is ArcP arc ? ArcEnt.FromPrim(arc) : (Entity)new LineEnt(prims[0].Start, prims[0].End))
                                 : new PolyEnt();
        if (e is PolyEnt pl)
        {
            foreach (var pr in prims)
            {
                // Each vertex holds the bulge of the segment that starts there.
                pl.Pts.Add(pr.Start); pl.Bulges.Add(pr is ArcP ar ? Geo.BulgeFromSweep(ar.Sweep) : 0);
            }
            // Ende trifft Anfang → geschlossene Polylinie
            if (prims[^1].End.Near(prims[0].Start, 1e-7)) pl.Closed = true;
            else
            {
                pl.Pts.Add(prims[^1].End); pl.Bulges.Add(0);
            }
        }
        return e.WithStyleOf(style);
    }
}
