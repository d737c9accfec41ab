/*
 * Finds the best snap point near the cursor. Find first keeps visible, non-excluded entities whose
 * tol-inflated bounds reach a square window around the cursor. It then tries snap kinds in
 * priority tiers through one shared best-so-far check: primary points, then intersections, then
 * midpoints and quadrants. If none of those hit, it tries perpendicular and tangent points from a
 * reference point, and finally the nearest contour point. Title and ModeOf map snap kinds to
 * display labels and mode flags. Grid, Ortho and Polar are standalone helpers that adjust a point
 * without looking at the drawing.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.Ops;

/// <summary>Objektfang geometrisch: sammelt Referenzpunkte
/// (Endpunkt/Mitte/Zentrum/Knoten), Schnittpunkte aus Primitiven,
/// Lote/Tangenten zum Referenzpunkt und den nächsten Konturpunkt.</summary>
public static class SnapEngine
{
    /// <summary>
    /// Any kind without a case gets an empty label.
    /// </summary>
    public static string Title(SnapKind k) => k switch
    {
        SnapKind.Endpoint => "Endpunkt", SnapKind.Midpoint => "Mittelpunkt",
        SnapKind.Center => "Zentrum", SnapKind.Quadrant => "Quadrant",
        SnapKind.Intersection => "Schnittpunkt", SnapKind.Perpendicular => "Lot",
        SnapKind.Tangent => "Tangente", SnapKind.Nearest => "Nächster",
        SnapKind.Node => "Punkt", SnapKind.Insertion => "Einfügepunkt",
        SnapKind.Grid => "Raster",
        _ => "",
    };

    /// <summary>
    /// Grid has no case here, so it maps to None and any Grid snap reported by an entity is never
    /// accepted by Find.
    /// </summary>
    private static SnapModes ModeOf(SnapKind k) => k switch
    {
        SnapKind.Endpoint => SnapModes.Endpoint, SnapKind.Midpoint => SnapModes.Midpoint,
        SnapKind.Center => SnapModes.Center, SnapKind.Quadrant => SnapModes.Quadrant,
        SnapKind.Intersection => SnapModes.Intersection,
        SnapKind.Perpendicular => SnapModes.Perpendicular, SnapKind.Tangent => SnapModes.Tangent,
        SnapKind.Nearest => SnapModes.Nearest, SnapKind.Node => SnapModes.Node,
        SnapKind.Insertion => SnapModes.Insertion,
        _ => SnapModes.None,
    };

    /// <summary>Bester Fang innerhalb <paramref name="tol"/> (Weltmaß).
    /// <paramref name="from"/>: Referenzpunkt für Lot/Tangente.</summary>
    public static SnapPoint? Find(Drawing d, V2 cursor, double tol, SnapModes modes,
        V2? from = null, IReadOnlyCollection<Entity>? exclude = null)
    {
        // With no modes enabled, the candidate scan is skipped entirely.
        if (modes == SnapModes.None) return null;
        // The square window has side 2·tol and is centred on the cursor; it is reused to filter
        // primitives for intersections.
        var win = new Box(cursor.X - tol, cursor.Y - tol, cursor.X + tol, cursor.Y + tol);
        var cand = new List<Entity>();
        foreach (var e in d.Entities)
        {
            if (!d.IsVisible(e)) continue;
            if (exclude != null && exclude.Contains(e)) continue;
            // Entity bounds are inflated by tol before the test, so shapes whose bounds stop just
            // short of the window still count.
            bool hit = e.Bounds().Inflate(tol).Intersects(win);
            if (!hit && e is CircleEnt or ArcEnt)
                hit = e.Bounds().Inflate(tol).Contains(cursor); // Bogen schneidet den Kasten evtl. nicht
            if (hit) cand.Add(e);
        }
        // No candidates means no snap of any kind, including Nearest.
        if (cand.Count == 0) return null;

        SnapPoint? best = null;
        // bestD starts at tol, so no point farther than tol from the cursor is ever accepted.
        double bestD = tol;
        // A later point replaces the current best only if it is closer by more than 1e-9. Ties
        // therefore keep the earlier point, which is why the order of the tiers below decides
        // which kind wins.
        void Cons(V2 p, SnapKind k, double bias = 0)
        {
            double dd = p.DistanceTo(cursor) + bias;
            if (dd < bestD - 1e-9 || (best == null && dd <= bestD)) { bestD = dd; best = new SnapPoint(p, k); }
        }

        // primäre Fangpunkte aller Kandidaten (Mitte/Quadrant erst später)
        foreach (var e in cand)
            foreach (var s in e.Snaps())
                if (s.Kind is not (SnapKind.Midpoint or SnapKind.Quadrant)
                    && (modes & ModeOf(s.Kind)) != 0)
                    Cons(s.P, s.Kind);

        // schnittpunkte (Primitiv-Paare der Kandidaten, begrenzt)
        if ((modes & SnapModes.Intersection) != 0 && cand.Count <= 400)
        {
            // Only primitives whose inflated bounds touch the window take part, which keeps the
            // pair loop small.
            var pr = new List<Prim>();
            foreach (var e in cand)
            {
                // Text, dimension, hatch and point entities contribute no intersection primitives.
                if (e is TextEnt or DimEnt or HatchEnt or PointEnt) continue;
                foreach (var p in e.Prims())
                    if (p.Bounds().Inflate(tol).Intersects(win)) pr.Add(p);
            }
            // Both indices stop at 300, so at most 300·299/2 = 44,850 primitive pairs are tested.
            for (int i = 0; i < pr.Count && i < 300; i++)
                for (int j = i + 1; j < pr.Count && j < 300; j++)
                    foreach (var x in PrimMath.Intersect(pr[i], pr[j], 1e-9))
                        Cons(x, SnapKind.Intersection);
        }

        // Mitte/Quadrant NACH den Schnittpunkten probieren (AutoCAD-artig – sitzt man ohne
        // diese Regel immer in einer Mitte und die Kreuzung wird nie gefangen)
        foreach (var e in cand)
            foreach (var s in e.Snaps())
                if (s.Kind is SnapKind.Midpoint or SnapKind.Quadrant
                    && (modes & ModeOf(s.Kind)) != 0)
                    Cons(s.P, s.Kind);
        // A hit in any of the first three tiers ends the search, so perpendicular, tangent and
        // nearest snaps are only reached when none of those matched.
        if (best != null) return best;

        // senkrechte/tangentiale Lote zum Referenzpunkt
        if (from is { } fr && (modes & (SnapModes.Perpendicular | SnapModes.Tangent)) != 0)
        {
            foreach (var e in cand)
            {
                if (e is TextEnt or DimEnt or HatchEnt) continue;
                foreach (var p in e.Prims())
                {
                    if ((modes & SnapModes.Perpendicular) != 0 && p is SegP sg)
                    {
                        // This is the foot on the infinite line. It counts only when the segment's
                        // own closest point coincides with it, meaning the foot lies within the
                        // segment.
                        var f = PrimMath.ProjectOnLine(fr, sg.A, sg.B);
                        if (sg.Closest(f).Pt.Near(f, 1e-7)) Cons(f, SnapKind.Perpendicular);
                    }
                    else if ((modes & SnapModes.Perpendicular) != 0 && p is ArcP ag && fr.DistanceTo(ag.C) > 1e-9)
                    {
                        // Both circle points on the line through the centre and the reference
                        // point are offered, the near side (f1) and the far side (f2), each if it
                        // lies on the arc's sweep.
                        var v = fr - ag.C;
                        var f1 = ag.C + v.Normalized() * ag.R;
                        if (ag.IsFull || Geo.OnArc(((f1 - ag.C).Angle), ag.A0, ag.Sweep, out _, 1e-9))
                            Cons(f1, SnapKind.Perpendicular);
                        var f2 = ag.C - v.Normalized() * ag.R;
                        if (ag.IsFull || Geo.OnArc(((f2 - ag.C).Angle), ag.A0, ag.Sweep, out _, 1e-9))
                            Cons(f2, SnapKind.Perpendicular);
                    }
                    if ((modes & SnapModes.Tangent) != 0 && p is ArcP tg)
                    {
                        double dist = fr.DistanceTo(tg.C);
                        if (dist > tg.R + 1e-9)
                        {
                            // The angle between the centre-to-reference direction and each tangent
                            // point is acos(R/dist). For example, R = 5 and dist = 10 give 60°, so
                            // the candidates lie at a0 ± 60°.
                            double off = Math.Acos(tg.R / dist);
                            double a0 = (fr - tg.C).Angle;
                            foreach (double sgn in new[] { a0 + off, a0 - off })
                                if (tg.IsFull || Geo.OnArc(sgn, tg.A0, tg.Sweep, out _, 1e-9))
                                    Cons(tg.C + V2.Polar(sgn, tg.R), SnapKind.Tangent);
                        }
                    }
                }
            }
            // If no perpendicular or tangent point is in range, the search falls through to
            // Nearest.
            if (best != null) return best;
        }

        // Naechster Punkt auf der Kontur
        if ((modes & SnapModes.Nearest) != 0)
            foreach (var e in cand)
            {
                if (e is TextEnt or DimEnt or HatchEnt) continue;
                // Each primitive offers its closest point to the cursor. Cons still enforces the
                // tol limit.
                foreach (var p in e.Prims()) Cons(p.Closest(cursor).Pt, SnapKind.Nearest);
            }
        // The result can still be null when no point lies within tol.
        return best;
    }

    /// <summary>Raster-/Gitterfang.</summary>
    public static V2 Grid(V2 p, double spacing) => spacing <= 0 ? p
        : new V2(Math.Round(p.X / spacing) * spacing, Math.Round(p.Y / spacing) * spacing);

    /// <summary>Orthomodus: Komponente in die dominante Achse zwingen.</summary>
    public static V2 Ortho(V2 basePt, V2 p) => Math.Abs(p.X - basePt.X) >= Math.Abs(p.Y - basePt.Y)
        ? new V2(p.X, basePt.Y) : new V2(basePt.X, p.Y);

    /// <summary>Polarausrichtung auf die naechste Schrittweite.</summary>
    public static V2? Polar(V2 basePt, V2 p, double stepDeg, double tolDeg,
        out double angleDeg)
    {
        var v = p - basePt;
        angleDeg = 0;
        // A zero-length vector or a non-positive step returns null, with angleDeg left at 0.
        if (v.Length < 1e-9 || stepDeg <= 0) return null;
        double deg = Geo.Deg(Geo.Norm(v.Angle));
        // The angle is rounded to the nearest step. For example, step 15 and tol 2 turn 47° into
        // 45°, and the difference of 2 is accepted.
        double best = Math.Round(deg / stepDeg) * stepDeg;
        if (Math.Abs(deg - best) > tolDeg) return null;
        // A result of 360° is reported as 0°.
        angleDeg = best % 360;
        var dir = V2.Polar(Geo.Rad(best), 1);
        // The point is projected onto the snapped direction rather than rotated, so its distance
        // along that ray equals the dot product.
        return basePt + dir * v.Dot(dir);
    }
}
