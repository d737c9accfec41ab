using System;

namespace VectorSlate.Core.Geometry;

/// <summary>
/// Affine 2D transform: p' = A*x + C*y + E ; q' = B*x + D*y + F
/// (standard column-major form used by WPF, Cairo and SVG matrices).
/// </summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    public V2 Apply(V2 p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
    public V2 ApplyVector(V2 v) => new(A * v.X + C * v.Y, B * v.X + D * v.Y);

    public double Det => A * D - B * C;
    /// <summary>
    /// This is the uniform scale factor. For a non-uniform scale of 4 by 1 it gives 2, the
    /// geometric mean.
    /// </summary>
    public double Scale => Math.Sqrt(Math.Abs(Det));
    public bool Mirrors => Det < 0; // reflection — flips arc direction

    /// <summary>Returns this∘first (apply `first`, then this).</summary>
    public Affine After(Affine first) => new(
        A * first.A + C * first.B, B * first.A + D * first.B,
        A * first.C + C * first.D, B * first.C + D * first.D,
        A * first.E + C * first.F + E, B * first.E + D * first.F + F);

    public static Affine Translate(V2 d) => new(1, 0, 0, 1, d.X, d.Y);

    public static Affine Rotate(V2 center, double angle)
    {
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // The translation makes the centre map to itself: E = cx − (c·cx − s·cy).
        return new Affine(c, s, -s, c, center.X - c * center.X + s * center.Y, center.Y - s * center.X - c * center.Y);
    }

    public static Affine ScaleAbout(V2 center, double f) =>
        new(f, 0, 0, f, center.X * (1 - f), center.Y * (1 - f));

    /// <summary>Mirror (flip) across the line through two points.</summary>
    public static Affine Mirror(V2 a, V2 b)
    {
        // If a equals b, Normalized gives (1,0), so the mirror line is horizontal through a.
        var d = (b - a).Normalized();
        // Double-angle form: xx = cos 2θ and yy = sin 2θ of the line direction. For d = (0,1) this
        // gives xx = −1 and yy = 0, which flips X.
        var xx = d.X * d.X - d.Y * d.Y;
        var yy = 2 * d.X * d.Y;
        // Linear part of reflection: [[xx, yy],[yy, -xx]]
        var t = new Affine(xx, yy, yy, -xx, 0, 0);
        // Translate so that point `a` stays fixed.
        var fix = a - t.ApplyVector(a);
        return t with { E = fix.X, F = fix.Y };
    }
}
