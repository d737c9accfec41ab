using System.Collections.Generic;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Render;

/// Superficie di disegno primitiva: tratti, riempimenti, testo e punti in
/// coordinate del mondo.
public interface IPainter
{
    /// <summary>
    /// Colours are packed ARGB with alpha in the top byte; paths stay open unless closed is set.
    /// </summary>
    void Stroke(IReadOnlyList<Prim> path, uint argb, double width, double[]? dash = null, bool closed = false);
    void Fill(IReadOnlyList<IReadOnlyList<Prim>> loops, uint argb);
    void FillPolygon(IReadOnlyList<V2> pts, uint argb);
    void Text(string text, V2 anchor, double emSize, double angle, TextAlign align, uint argb);
    void Dot(V2 p, double radius, uint argb);
}
