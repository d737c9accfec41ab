/*
 * Draws the model's line and arc primitives, filled loops, polygons, text and dots through an
 * Avalonia DrawingContext. Stroke and Fill turn primitive lists into StreamGeometry, and both
 * share FullCircle for whole circles. Pens and brushes come from two per-instance dictionaries, so
 * a colour or width drawn again reuses the same object. The caches live as long as the painter,
 * which holds the context it was constructed with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// <summary>
/// Avalonia 渲染后端。
/// Pen/Brush 缓存：字典按 `(color,width,dash)` 缓存 Pen，按颜色缓存 Brush。
/// DashStyle 用 **归一化比例 `v/width`** 表达。
/// </summary>
public sealed class AvaloniaPainter : IPainter
{
    private readonly DrawingContext _dc;
    private readonly Dictionary<(uint, double, string), IPen> _pens = new();
    private readonly Dictionary<uint, ImmutableSolidColorBrush> _brushes = new();

    public AvaloniaPainter(DrawingContext dc) => _dc = dc;

    private static Color C(uint argb) => Color.FromUInt32(argb);

    public ImmutableSolidColorBrush Brush(uint argb)
    {
        if (!_brushes.TryGetValue(argb, out var b)) _brushes[argb] = b = new ImmutableSolidColorBrush(C(argb));
        return b;
    }

    /// <summary>
    /// Pen + DashStyle 归一化（dash 以线宽为单位）。
    /// 缓存键 (argb, width, dashKey)。
    /// </summary>
    private IPen Pen(uint argb, double width, double[]? dash)
    {
        // Pens are keyed by colour, by width rounded to two decimals and by dash values written
        // with at most two decimals, so widths 1.001 and 1.004 share whichever pen was built
        // first.
        var key = (argb, Math.Round(width, 2), dash is null ? "" : string.Join(",", dash.Select(d => d.ToString("0.##", CultureInfo.InvariantCulture))));
        if (_pens.TryGetValue(key, out var p)) return p;
        ImmutableDashStyle? ds = null;
        if (dash is not null)
            ds = new ImmutableDashStyle(dash.Select(v => Math.Max(v, 0.6) / width), 0);
        // Dashed pens get flat caps and solid pens get round caps; joins are always round, with
        // miter limit 10.
        p = new ImmutablePen(Brush(argb), width, ds, dash is not null ? PenLineCap.Flat : PenLineCap.Round,
                             PenLineJoin.Round, 10);
        _pens[key] = p;
        return p;
    }

    /// <summary>
    /// Adds a whole circle to a figure that must already be positioned at ca.Start, as two
    /// half-sweep arcs through PointAt(0.5), because an arc ending where it starts does not define
    /// an ellipse; each half spans at most π, so the large-arc flag stays false.
    /// </summary>
    static void FullCircle(StreamGeometryContext ctx, ArcP ca)
    {
        // 整圆：分两段半圆 start→mid→end.
        var m = ca.PointAt(0.5);
        ctx.ArcTo(new Avalonia.Point(m.X, m.Y), new Size(ca.R, ca.R), 0, false,
            ca.Sweep > 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
        ctx.ArcTo(new Avalonia.Point(ca.End.X, ca.End.Y), new Size(ca.R, ca.R), 0, false,
            ca.Sweep > 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
    }

    /// <summary>
    /// Builds an unfilled StreamGeometry from the primitives in order; a primitive starting more
    /// than 0.01 from the previous end begins a new figure, so one list can yield several figures.
    /// </summary>
    public static StreamGeometry Geometry(IReadOnlyList<Prim> path, bool closed)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        V2? cur = null;
        bool open = false;
        // 与上一段终点近重合(<0.01)时续接当前 figure，不重新 BeginFigure.
        bool Near(V2 a, V2 b) => a.Near(b, 0.01);
        foreach (var pr in path)
        {
            if (cur is null || !Near(cur.Value, pr.Start))
            {
                if (open) ctx.EndFigure(false);
                ctx.BeginFigure(new Avalonia.Point(pr.Start.X, pr.Start.Y), false);
                open = true;
            }
            if (pr is ArcP ca)
            {
                // Arcs with R·|Sweep| below 0.5 (R 2, sweep 0.2 gives 0.4) or radius above 1e6
                // become a LineTo; others use ArcTo with the large-arc flag when |Sweep| exceeds
                // π, and Clockwise for positive sweep.
                if (ca.IsFull) FullCircle(ctx, ca);
                else if (ca.R * Math.Abs(ca.Sweep) < 0.5 || ca.R > 1e6)
                {
                    // 几近直线：直画比 ArcTo 数值精度更稳
                    ctx.LineTo(new Avalonia.Point(ca.End.X, ca.End.Y));
                }
                else ctx.ArcTo(new Avalonia.Point(ca.End.X, ca.End.Y), new Size(ca.R, ca.R), 0,
                    Math.Abs(ca.Sweep) > Math.PI,
                    ca.Sweep > 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
            }
            else ctx.LineTo(new Avalonia.Point(pr.End.X, pr.End.Y));
            // cur holds the last end point so the next primitive can be tested for continuity.
            cur = pr.End;
        }
        // Only the last figure can close, and only when closed is requested and the path's last
        // end lies within 0.01 of its first start; earlier figures always end open.
        if (open) ctx.EndFigure(closed && path.Count > 0 && path[^1].End.Near(path[0].Start, 0.01));
        return g;
    }

    public void Stroke(IReadOnlyList<Prim> path, uint argb, double width, double[]? dash, bool closed = false)
    {
        // An empty path draws nothing and creates no pen.
        if (path.Count == 0) return;
        _dc.DrawGeometry(null, Pen(argb, width, dash), Geometry(path, closed));
    }

    public void Fill(IReadOnlyList<IReadOnlyList<Prim>> loops, uint argb)
    {
        // 所有环放入同一 geometry，按 EvenOdd 填充，孔环自然镂空
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.SetFillRule(FillRule.EvenOdd);
            foreach (var loop in loops)
            {
                if (loop.Count == 0) continue;
                // Each non-empty loop becomes one filled figure from its first start and is always
                // closed, whether or not its ends meet; later primitives are not checked for gaps
                // and simply continue from the previous end.
                ctx.BeginFigure(new Avalonia.Point(loop[0].Start.X, loop[0].Start.Y), true);
                foreach (var pr in loop)
                {
                    // Arcs shorter than 0.5 units are drawn as a straight edge to their end point;
                    // a full circle goes through the point at half its sweep.
                    if (pr is ArcP fc && fc.IsFull) FullCircle(ctx, fc);
                    else if (pr is ArcP ca && ca.R * Math.Abs(ca.Sweep) >= 0.5)
                        ctx.ArcTo(new Avalonia.Point(ca.End.X, ca.End.Y), new Size(ca.R, ca.R), 0,
                            Math.Abs(ca.Sweep) > Math.PI,
                            ca.Sweep > 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                    else ctx.LineTo(new Avalonia.Point(pr.End.X, pr.End.Y));
                }
                ctx.EndFigure(true);
            }
        }
        _dc.DrawGeometry(Brush(argb), null, g);
    }

    public void FillPolygon(IReadOnlyList<V2> pts, uint argb)
    {
        // Fewer than three points enclose no area, so nothing is drawn.
        if (pts.Count < 3) return;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Avalonia.Point(pts[0].X, pts[0].Y), true);
            for (int i = 1; i < pts.Count; i++) ctx.LineTo(new Avalonia.Point(pts[i].X, pts[i].Y));
            ctx.EndFigure(true);
        }
        _dc.DrawGeometry(Brush(argb), null, g);
    }

    public void Text(string text, V2 anchor, double emSize, double angle, TextAlign align, uint argb)
    {
        // 极端缩放下文字 em 可达千 mm，光栅化代价极高：em>4000 跳过。
        if (emSize > 4000) return;
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                   CadFonts.Typeface, emSize, Brush(argb));
        // Width includes trailing whitespace, so right and centre alignment count trailing spaces.
        double w = ft.WidthIncludingTrailingWhitespace;
        // 画在 anchor 处（朝向 +angle），按对齐方式水平偏移，纵向以 baseline 为锚点.
        var m = Matrix.CreateTranslation(align switch
        {
            TextAlign.Center => -w / 2,
            TextAlign.Right  => -w,
            _                => 0,
        }, -ft.Baseline) * Matrix.CreateRotation(angle) * Matrix.CreateTranslation(anchor.X, anchor.Y);
        // Avalonia multiplies matrices left to right, so glyphs are first shifted by the alignment
        // offset (−20 for a centred string 40 wide) and raised by the baseline, then rotated by
        // angle, then moved to anchor; disposing the pushed state restores the transform.
        using var _ = _dc.PushTransform(m);
        _dc.DrawText(ft, new Avalonia.Point(0, 0));
    }

    /// <summary>
    /// Draws a filled circle with no outline.
    /// </summary>
    public void Dot(V2 p, double radius, uint argb) => _dc.DrawEllipse(Brush(argb), null, new Avalonia.Point(p.X, p.Y), radius, radius);
}
