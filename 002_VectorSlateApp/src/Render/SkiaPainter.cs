/*
 * Draws the same primitives, loops, polygons, text and dots directly onto a SkiaSharp canvas. Path
 * converts primitive lists into SKPath for both Stroke and Fill. Paints are created per call and
 * disposed on return, except one text paint that Text retunes on each call and Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// <summary>SkiaSharp 直绘后端。</summary>
public sealed class SkiaPainter : IPainter, IDisposable
{
    private readonly SKCanvas _c;
    private readonly SKPaint _text;
    /// <summary>
    /// _text belongs to this painter; every Text call overwrites its TextSize and Color.
    /// </summary>
    public SkiaPainter(SKCanvas c) { _c = c; _text = new SKPaint { Typeface = CadFonts.SkTypeface, TextSize = 12, IsAntialias = true, SubpixelText = true }; }
    public void Dispose() => _text.Dispose();

    private static SKColor C(uint argb) => new(argb);

    /// <summary>
    /// A start more than 0.0001 from the previous end begins a new contour; SKPath.ArcTo takes
    /// degrees and the oval bounding centre C with radius R, and a whole circle is added as two
    /// half sweeps, the second starting at A0 + Sweep/2.
    /// </summary>
    public static SKPath Path(IReadOnlyList<Prim> path, bool closed)
    {
        var p = new SKPath();
        V2? cur = null;
        foreach (var pr in path)
        {
            if (cur is null || !cur.Value.Near(pr.Start, 0.0001))
                p.MoveTo((float)pr.Start.X, (float)pr.Start.Y);
            if (pr is ArcP a)
            {
                var oval = new SKRect((float)(a.C.X - a.R), (float)(a.C.Y - a.R), (float)(a.C.X + a.R), (float)(a.C.Y + a.R));
                if (a.IsFull)
                {
                    p.ArcTo(oval, (float)Geo.Deg(a.A0), (float)Geo.Deg(a.Sweep / 2), false);
                    p.ArcTo(oval, (float)Geo.Deg(a.A0 + a.Sweep / 2), (float)Geo.Deg(a.Sweep / 2), false);
                }
                else p.ArcTo(oval, (float)Geo.Deg(a.A0), (float)Geo.Deg(a.Sweep), false);
            }
            else p.LineTo((float)pr.End.X, (float)pr.End.Y);
            cur = pr.End;
        }
        // Only the last contour can close, when its ends meet within 0.0001.
        if (closed && path.Count > 0 && path[^1].End.Near(path[0].Start, 0.0001)) p.Close();
        return p;
    }

    public void Stroke(IReadOnlyList<Prim> path, uint argb, double width, double[]? dash, bool closed = false)
    {
        if (path.Count == 0) return;
        using var paint = new SKPaint { Color = C(argb), StrokeWidth = (float)width, IsStroke = true, IsAntialias = true,
                                        StrokeCap = dash is not null ? SKStrokeCap.Butt : SKStrokeCap.Round,
                                        StrokeJoin = SKStrokeJoin.Round };
        if (dash is not null)
            paint.PathEffect = SKPathEffect.CreateDash(dash.Select(v => (float)Math.Max(v, width)).ToArray(), 0);
        using var p = Path(path, closed);
        _c.DrawPath(p, paint);
    }

    public void Fill(IReadOnlyList<IReadOnlyList<Prim>> loops, uint argb)
    {
        using var paint = new SKPaint { Color = C(argb), IsStroke = false, IsAntialias = true };
        using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        foreach (var loop in loops)
        {
            // Each loop is closed only if its ends meet; the combined EvenOdd path turns nested
            // loops into holes.
            using var p = Path(loop, true);
            path.AddPath(p);
        }
        _c.DrawPath(path, paint);
    }

    public void FillPolygon(IReadOnlyList<V2> pts, uint argb)
    {
        if (pts.Count < 3) return;
        using var paint = new SKPaint { Color = C(argb), IsStroke = false, IsAntialias = true };
        using var p = new SKPath();
        p.MoveTo((float)pts[0].X, (float)pts[0].Y);
        for (int i = 1; i < pts.Count; i++) p.LineTo((float)pts[i].X, (float)pts[i].Y);
        p.Close();
        _c.DrawPath(p, paint);
    }

    public void Text(string text, V2 anchor, double emSize, double angle, TextAlign align, uint argb)
    {
        _text.TextSize = (float)emSize; _text.Color = C(argb);
        float w = _text.MeasureText(text);
        float dx = align switch { TextAlign.Center => -w / 2, TextAlign.Right => -w, _ => 0 };
        _c.Save();
        _c.Translate((float)anchor.X, (float)anchor.Y);
        _c.RotateRadians((float)angle);
        // Skia draws text with its baseline at y, so after the translate and rotate the baseline
        // sits on anchor; Restore undoes both.
        _c.DrawText(text, dx, 0, _text);
        _c.Restore();
    }

    public void Dot(V2 p, double radius, uint argb)
    {
        using var paint = new SKPaint { Color = C(argb), IsAntialias = true };
        _c.DrawCircle((float)p.X, (float)p.Y, (float)radius, paint);
    }
}
