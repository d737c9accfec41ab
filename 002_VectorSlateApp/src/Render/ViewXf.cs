/*
 * Maps points and primitives from world to device space with Y flipped, maps device points back,
 * and builds views centred on a world point. SceneOptions carries the flags and colours for one
 * render pass.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// <summary>world ↔ device 视口变换：d.x = T.x + s·w.x, d.y = T.y − s·w.y（Y 翻转）。</summary>
public readonly record struct ViewXf(double Scale, double Tx, double Ty)
{
    public V2 D(V2 w) => new(w.X * Scale + Tx, -w.Y * Scale + Ty);
    /// <summary>
    /// Inverse of D; Scale must be nonzero.
    /// </summary>
    public V2 W(V2 d) => new((d.X - Tx) / Scale, -(d.Y - Ty) / Scale);

    /// <summary>把世界空间段/弧映到屏幕度量：Y 翻转后角度取反。</summary>
    public Prim D(Prim p)
    {
        if (p is SegP s) return new SegP(D(s.A), D(s.B));
        // The Y flip mirrors arcs, so start angle and sweep are negated while the radius is
        // scaled.
        if (p is ArcP a) return new ArcP(D(a.C), a.R * Scale, -a.A0, -a.Sweep);
        return p; // 其它类型原样返回
    }

    /// <summary>
    /// The device corners (0,0) and (width,height) are mapped back, giving the world area the
    /// viewport shows.
    /// </summary>
    public Box WorldBox(double width, double height)
        => Box.FromPoints(W(new V2(0, 0)), W(new V2(width, height)));

    /// <summary>使世界点 center 落在视口中心像素.</summary>
    public static ViewXf Centered(V2 center, double scale, double w, double h)
        => new(scale, w / 2 - center.X * scale, h / 2 + center.Y * scale);
}

/// <summary>渲染选项：显示 vs 出图语义（display≠print）.</summary>
public sealed class SceneOptions
{
    public bool Paper { get; init; }
    public bool Monochrome { get; init; }
    public bool PlotOnly { get; init; }
    public bool ShowLineweights { get; init; } = true;
    public double WeightPerMm { get; init; } = 3.2;
    public double MinWeight { get; init; } = 1;
    public uint ForeColor { get; init; } = 0xFFE6EDF7;
    public uint SelectColor { get; init; } = 0xFF00E5FF;
    public uint HoverColor { get; init; } = 0xFF7C4DFF;
    public System.Collections.Generic.IReadOnlySet<Entity>? Selected { get; init; }
    public Entity? Hover { get; init; }
}
