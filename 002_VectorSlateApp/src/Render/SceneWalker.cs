using System;
using System.Collections.Generic;
using System.Linq;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// <summary>Walks the drawing and emits vector primitives onto an <see cref="IPainter"/>
/// — pure ACAD semantics, no backend knowledge.</summary>
public static class SceneWalker
{
    /// <summary>
    /// Sets static DimEnt state that stays set after this returns.
    /// </summary>
    public static void Draw(Drawing d, IPainter p, ViewXf xf, Box clip, SceneOptions o)
    {
        // dimensions read the drawing's dimstyle through the ambient setting
        DimEnt.CurrentStyle = d.Dim;
        // passes: hatches first, then everything else, so fills never cover
        // linework; within each pass: entity order
        for (int pass = 0; pass < 2; pass++)
            foreach (var e in d.Entities)
            {
                bool wantFill = pass == 0;
                if ((e is HatchEnt) != wantFill) continue;
                var lay = d.FindLayer(e.Layer);
                // Entities whose layer is not found are drawn.
                if (lay is not null && !lay.Visible) continue;
                if (o.PlotOnly && lay is not null && !lay.Plot) continue;
                Box eb;
                // An entity whose bounds throw is skipped, not drawn.
                try { eb = e.Bounds(); } catch { continue; }
                // Empty bounds are never culled.
                if (!eb.IsEmpty && !eb.Intersects(clip)) continue;
                uint? col = null; double extraW = 0;
                // Selection wins over hover when an entity is both.
                if (o.Selected is not null && o.Selected.Contains(e)) { col = o.SelectColor; extraW = 1; }
                else if (ReferenceEquals(o.Hover, e)) { col = o.HoverColor; extraW = 1; }
                // hover/selection light up as a wide translucent glow *under* the
                // geometry, which is then drawn in the highlight colour
                if (col is not null)
                    DrawEntity(d, e, p, xf, o, (col.Value & 0xFFFFFF) | 0x40000000, extraW + 5, glow: true);
                DrawEntity(d, e, p, xf, o, col, extraW);
            }
    }

    /// <summary>Resolved display colour (ARGB) for an entity.</summary>
    public static uint ColorOf(Drawing d, Entity e, SceneOptions o)
    {
        if (o.Monochrome) return o.Paper ? 0xFF000000u : o.ForeColor;
        var c = d.ColorOf(e);
        if (o.Paper) return 0xFF000000u | (uint)PaperReadable(c.ForPaper());
        // Paper mode has already returned, so ACI 7 maps to ForeColor only on screen.
        if (c.Kind == 1 && c.Index == 7) return o.ForeColor; // ACI7 == white/black, like ACAD
        return 0xFF000000u | (uint)c.ToRgb();
    }

    /// <summary>Keeps a colour legible on white paper: colours brighter than the
    /// luminance cap are scaled down to it, darker ones pass unchanged.</summary>
    public static int PaperReadable(int rgb)
    {
        int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
        double lum = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
        const double cap = 0.55; // ~140/255: relative luminance stays legible on white
        if (lum <= cap) return rgb;
        double k = cap / lum;
        // All channels scale by the same factor, so the hue is kept. Example: yellow (255,255,0)
        // has lum 0.928, k 0.593, and becomes (151,151,0).
        return ((int)(r * k) << 16) | ((int)(g * k) << 8) | (int)(b * k);
    }

    /// <summary>Screen width for an entity's lineweight.</summary>
    public static double WidthOf(Drawing d, Entity e, SceneOptions o)
    {
        if (!o.ShowLineweights) return o.MinWeight;
        return Math.Max(o.MinWeight, d.WeightOf(e) * o.WeightPerMm);
    }

    /// <summary>Dash pattern (screen px) for an entity, or null = solid.</summary>
    public static double[]? Dash(Drawing d, Entity e, ViewXf xf)
    {
        var raw = d.PatternOf(d.LineTypeOf(e));
        if (raw.Length == 0) return null;
        // An LtScale of zero or below counts as 1.
        double s = xf.Scale * (d.LtScale > 0 ? d.LtScale : 1);
        // Example: a pattern summing 0.5 units at scale 2 covers 1 px, so it draws solid.
        if (raw.Sum(v => Math.Abs(v)) * s < 4) return null; // too small to show dashes
        // Odd-length patterns are repeated once so the array is even and the on/off alternation
        // stays the same on every repeat, e.g. 3 entries become 6. Signs are dropped; the position
        // alone decides dash or gap. Zero entries become 0.01 px so dots still draw.
        var arr = new double[raw.Length % 2 == 0 ? raw.Length : raw.Length * 2];
        for (int i = 0; i < arr.Length; i++)
            arr[i] = Math.Max(Math.Abs(raw[i % raw.Length]) * s, 0.01);
        return arr;
    }

    /// <summary>Emit one entity; optional colour/extra-width/glow overrides are used by
    /// the hover highlight pass.</summary>
    public static void DrawEntity(Drawing d, Entity e, IPainter p, ViewXf xf,
        SceneOptions o, uint? colorOverride = null, double extraWidth = 0, bool glow = false)
    {
        uint col = colorOverride ?? ColorOf(d, e, o);
        double w = WidthOf(d, e, o) + extraWidth;
        switch (e)
        {
            case TextEnt t:
                // Text has no glow; highlighted text only changes colour.
                if (!glow) DrawText(p, xf, t.P, t.Value, t.Height, t.Rotation, t.Align, col);
                break;
            case DimEnt d2: // drawn native (AcDbDimension), not from .Prims()
                var g = d2.Build(d.Dim);
                // Dimension lines use 60% of the width, never below MinWeight; the glow uses the
                // full width.
                double dw = glow ? w : Math.Max(o.MinWeight, w * 0.6);
                foreach (var pr in g.Lines) p.Stroke(new[] { xf.D(pr) }, col, dw);
                if (!glow)
                {
                    foreach (var tri in g.Arrows) p.FillPolygon(tri.Select(xf.D).ToArray(), col);
                    DrawText(p, xf, g.TextPos, g.Text, g.TextHeight, g.TextAngle, TextAlign.Center, col);
                }
                break;
            case HatchEnt h:
                //   solid         → filled loop polygons
                //   pattern       → the fill as individual straight segments,
                //                   stroked in batches
                if (h.IsSolid)
                {
                    var loops = h.Loops.Select(l => (IReadOnlyList<Prim>)l.AsPoly().Prims().Select(xf.D).ToList()).ToList();
                    // The glow outlines the loops instead of filling, and break leaves the switch.
                    if (glow) { foreach (var lp in loops) p.Stroke(lp, col, w, null, true); break; }
                    p.Fill(loops, col);
                }
                else
                {
                    var segs = h.PatternLines();
                    // pattern lines are fine-geometry; never render thinner than the
                    // floor, but never thicker than ~1-2px so the fill reads as hatch
                    double pw = glow ? w : Math.Max(o.MinWeight * 0.8, Math.Min(w, o.MinWeight + extraWidth));
                    var batch = new System.Collections.Generic.List<Prim>(256);
                    foreach (var s0 in segs)
                    {
                        batch.Add(xf.D(s0));
                        // A fresh list is allocated rather than cleared, so a list already passed
                        // to Stroke is never changed afterwards.
                        if (batch.Count < 256) continue;
                        p.Stroke(batch, col, pw);
                        batch = new(256);
                    }
                    // Flush the last partial batch.
                    if (batch.Count > 0) p.Stroke(batch, col, pw);
                }
                break;
            case PointEnt pt:
                var sp = xf.D(pt.P);
                var pwp = Math.Max(1.5, w);
                p.Dot(sp, pwp, col);
                // The 10 px cross is for screen only; paper and the glow get just the dot.
                if (!glow && !o.Paper)
                    p.Stroke(new Prim[]
                    {
                        new SegP(sp + new V2(-5, 0), sp + new V2(5, 0)),
                        new SegP(sp + new V2(0, -5), sp + new V2(0, 5)),
                    }, col, 1);
                break;
            default:
                var prims = e.Prims().Select(xf.D).ToList();
                // && binds tighter than ||: a polyline only when Closed, any circle, and an
                // ellipse only when full.
                bool closed = e is PolyEnt pe && pe.Closed || e is CircleEnt
                           || e is EllipseEnt el && el.IsFull;
                // The glow is always solid.
                p.Stroke(prims, col, w, glow ? null : Dash(d, e, xf), closed);
                break;
        }
    }

    public static void DrawText(IPainter p, ViewXf xf, V2 pos, string value,
        double height, double rotation, TextAlign align, uint col)
    {
        // text below ~2.5px on screen is replaced by a bar
        double scr = height * xf.Scale / CadFonts.CapRatio;
        // Stripping CR makes CRLF split like LF. Empty lines draw nothing but still take their
        // line slot.
        var lines = value.Replace("\r", "").Split('\n');
        var dir = V2.Polar(rotation, 1);
        var up = -dir.Perp; // screen-down offset per line in doc space
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            var pss = pos + up * (i * height * 1.6);
            if (scr < 2.5)
            {
                // too small to read as text: ACAD substitutes a dash for tiny text
                // instead of a legibility soup of clipped glyphs — short bar at
                // half cap-height on the text baseline direction
                double len = CadFonts.MeasureWorld(lines[i], height);
                // Alignments other than Center and Right start the bar at the insertion point.
                double off = align switch { TextAlign.Center => -len / 2, TextAlign.Right => -len, _ => 0 };
                var a0 = pss + dir * off + dir.Perp * (height / 2);
                p.Stroke(new Prim[] { xf.D(new SegP(a0, a0 + dir * len)) },
                    col & 0x80FFFFFFu, Math.Max(1, height * xf.Scale * 0.6));
            }
            else
                p.Text(lines[i], xf.D(pss), scr, -rotation, align, col);
        }
    }

    /// <summary>ACAD OSNAP marker geometry.</summary>
    public static void SnapMarker(IPainter p, V2 c, SnapKind kind, uint col, double r = 6)
    {
        V2 P(double x, double y) => c + new V2(x, y);
        var w = 2.0;
        switch (kind)
        {
            case SnapKind.Endpoint: p.Stroke(Poly(P(-r,-r), P(r,-r), P(r,r), P(-r,r)), col, w, null, true); break;
            case SnapKind.Midpoint: p.Stroke(Poly(P(0,-r*1.1), P(r,r*0.8), P(-r,r*0.8)), col, w, null, true); break;
            case SnapKind.Center: p.Stroke(new Prim[] { new ArcP(c, r, 0, Math.PI * 2) }, col, w, null, true); break;
            case SnapKind.Node: p.Stroke(Poly(P(0,-r), P(r,0), P(0,r), P(-r,0)), col, w, null, true); break;
            case SnapKind.Quadrant: p.Stroke(new Prim[] { new SegP(P(-r,-r), P(r,r)), new SegP(P(-r,r), P(r,-r)) }, col, w); break;
            case SnapKind.Intersection:
                p.Stroke(new Prim[] { new SegP(P(-r,-r), P(-r,r)), new SegP(P(-r,r), P(r,r)),
                    new SegP(P(-r,0), P(0,0)), new SegP(P(0,0), P(0,r)) }, col, w);
                break;
            case SnapKind.Apparent:
                p.Stroke(new Prim[] { new ArcP(c, r*0.75, 0, Math.PI*2) }, col, w, null, true);
                p.Stroke(new Prim[] { new SegP(P(-r,-r*0.75), P(r,-r*0.75)) }, col, w);
                break;
            case SnapKind.Extension:
                p.Stroke(new Prim[] { new SegP(P(-r,-r), P(r,-r)), new SegP(P(r,-r), P(-r,r)),
                    new SegP(P(-r,r), P(r,r)), new SegP(P(r,r), P(-r,-r)) }, col, w);
                break;
            case SnapKind.Perpendicular:
                p.Stroke(new Prim[] { new ArcP(c, r, 0, Math.PI*2) }, col, w, null, true);
                p.Stroke(new Prim[] { new SegP(P(-r*0.7,-r*0.7), P(r*0.7,r*0.7)), new SegP(P(-r*0.7,r*0.7), P(r*0.7,-r*0.7)) }, col, w);
                break;
            case SnapKind.Tangent:
                p.Stroke(Poly(P(-r,-r), P(0,-r), P(0,0), P(r,0), P(r,r), P(-r,r)), col, w, null, true);
                break;
            case SnapKind.Nearest:
                // Nearest is open and thinner than the other markers.
                p.Stroke(new Prim[] { new SegP(P(-r,0), P(r,0)), new SegP(P(0,-r), P(0,r)) }, col, 1.5);
                break;
        }
    }

    private static Prim[] Poly(params V2[] pts)
    {
        var segs = new Prim[pts.Length];
        // The last point joins back to the first, so n points give n segments.
        for (int i = 0; i < pts.Length; i++) segs[i] = new SegP(pts[i], pts[(i + 1) % pts.Length]);
        return segs;
    }
}
