/*
 * An immutable axis-aligned rectangle. Union and Add grow it from Empty by boxes or points. Width,
 * Height, Intersects and Contains treat an empty box (Min greater than Max on either axis) as
 * having no size and no area.
 */
using System;

namespace VectorSlate.Core.Geometry;

/// <summary>Achsparalleles Rechteck in Zeichnungseinheiten; Empty hat Min &gt; Max.</summary>
public readonly record struct Box(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Min is greater than Max, so IsEmpty holds, and Union returns the other box; Empty.Add(p)
    /// thus gives a zero-size box at p.
    /// </summary>
    public static readonly Box Empty = new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

    public static Box FromPoints(V2 a, V2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    public bool IsEmpty => MinX > MaxX || MinY > MaxY;
    public double Width => IsEmpty ? 0 : MaxX - MinX;
    public double Height => IsEmpty ? 0 : MaxY - MinY;
    public V2 Min => new(MinX, MinY);
    public V2 Max => new(MaxX, MaxY);
    public V2 Center => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);

    public Box Union(Box b) => IsEmpty ? b : b.IsEmpty ? this
        : new(Math.Min(MinX, b.MinX), Math.Min(MinY, b.MinY), Math.Max(MaxX, b.MaxX), Math.Max(MaxY, b.MaxY));
    public Box Add(V2 p) => Union(new Box(p.X, p.Y, p.X, p.Y));
    public Box Inflate(double d) => IsEmpty ? this : new(MinX - d, MinY - d, MaxX + d, MaxY + d);
    /// <summary>
    /// The comparisons are inclusive, so boxes sharing only an edge or corner intersect; an empty
    /// box never intersects.
    /// </summary>
    public bool Intersects(Box b) => !IsEmpty && !b.IsEmpty && MinX <= b.MaxX && b.MinX <= MaxX && MinY <= b.MaxY && b.MinY <= MaxY;
    /// <summary>
    /// No IsEmpty check is needed: with Min greater than Max, no point passes both bounds.
    /// </summary>
    public bool Contains(V2 p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
    public bool Contains(Box b) => !b.IsEmpty && b.MinX >= MinX && b.MaxX <= MaxX && b.MinY >= MinY && b.MaxY <= MaxY;

    /// <summary>Ecken gegen den Uhrzeigersinn ab (MinX, MinY).</summary>
    public V2[] Corners() => new[] { new V2(MinX, MinY), new V2(MaxX, MinY), new V2(MaxX, MaxY), new V2(MinX, MaxY) };
}
