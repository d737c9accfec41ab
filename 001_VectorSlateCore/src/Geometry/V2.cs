/*
 * Immutable 2D point and vector value used throughout the geometry code: arithmetic operators, dot
 * and cross products, rotation, tolerant comparison and a culture-independent text form.
 */
using System;
using System.Globalization;

namespace VectorSlate.Core.Geometry;

/// <summary>Immutable 2D vector / point in drawing units.</summary>
public readonly record struct V2(double X, double Y)
{
    public static readonly V2 Zero = new(0, 0);

    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);
    public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);
    public static V2 operator *(double s, V2 a) => new(a.X * s, a.Y * s);
    public static V2 operator /(V2 a, double s) => new(a.X / s, a.Y / s);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double LengthSq => X * X + Y * Y;
    /// <summary>
    /// Atan2 gives values in (−π, π]; Geo.OnArc normalizes such angles itself.
    /// </summary>
    public double Angle => Math.Atan2(Y, X);

    /// <summary>
    /// A near-zero vector returns unit (1,0) rather than dividing by almost nothing, so callers get
    /// a direction instead of NaN.
    /// </summary>
    public V2 Normalized() { var l = Length; return l < 1e-15 ? new V2(1, 0) : new V2(X / l, Y / l); }
    public V2 Perp => new(-Y, X); // 90deg counterclockwise
    public double Dot(V2 b) => X * b.X + Y * b.Y;
    /// <summary>
    /// The z component of the 3D cross product, positive when b lies counterclockwise of this; e.g.
    /// (1,0)×(0,1) = 1.
    /// </summary>
    public double Cross(V2 b) => X * b.Y - Y * b.X;
    public double DistanceTo(V2 b) => (this - b).Length;

    public V2 Rotate(double angle)
    {
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new V2(X * c - Y * s, X * s + Y * c);
    }
    public V2 RotateAround(V2 center, double angle) => center + (this - center).Rotate(angle);

    public static V2 Polar(double angle, double length = 1) => new(Math.Cos(angle) * length, Math.Sin(angle) * length);
    public static V2 Lerp(V2 a, V2 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Each axis is compared separately, giving a square tolerance rather than a Euclidean
    /// distance.
    /// </summary>
    public bool Near(V2 b, double tol = 1e-9) => Math.Abs(X - b.X) <= tol && Math.Abs(Y - b.Y) <= tol;
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator on every locale, with at most
    /// four decimals.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.####}, {Y:0.####})");
}
