/*
 * Converts a drawing into an SVG document string. The page is the drawing's extents plus a margin.
 * The X and Y helpers shift world coordinates onto that page and flip Y, and they are passed down
 * to Text and PathData. Each entity on a visible, plotting layer has its colour, weight and
 * linetype resolved, then it is emitted according to its type. Dimensions are built while the
 * drawing's dimension style is installed in the static DimEnt.CurrentStyle, and the previous value
 * is restored afterwards.
 */
using System.Globalization;
using System.Security;
using System.Text;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.IO;

/// <summary>
/// Renders a drawing to SVG. Layers that are hidden or not plotted are skipped.
/// </summary>
public static class SvgExport
{
    public static string ToSvg(Drawing d, bool monochrome = false, double margin = 5.0)
    {
        var ext = d.Extents(true);
        // An empty drawing still gets a 100 by 100 page, so the SVG always has a positive size.
        if (ext.IsEmpty) ext = new Box(0, 0, 100, 100);
        ext = ext.Inflate(margin);

        var ci = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal separator a dot, and at most four decimals are
        // written, e.g. 1/3 becomes "0.3333" and 2.5 becomes "2.5".
        string F(double v) => v.ToString("0.####", ci);
        string X(double x) => F(x - ext.MinX);
        // SVG y grows downward, so the top of the extents maps to 0: with MinY 0 and MaxY 100, y =
        // 20 becomes 80.
        string Y(double y) => F(ext.MaxY - y);

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        // Width and height are given in mm with a viewBox of the same numbers, so one drawing unit
        // is one millimetre.
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{F(ext.Width)}mm\" height=\"{F(ext.Height)}mm\" viewBox=\"0 0 {F(ext.Width)} {F(ext.Height)}\">\n");
        sb.Append("<title>VectorSlate</title>\n<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>\n");
        sb.Append("<g fill=\"none\" stroke-linecap=\"round\" stroke-linejoin=\"round\" font-family=\"Liberation Sans, Arial, sans-serif\">\n");

        var prev = DimEnt.CurrentStyle;
        DimEnt.CurrentStyle = d.Dim;
        // The finally block restores the previous style even if building an entity throws.
        try
        {
            foreach (var e in d.Entities)
            {
                var layer = d.FindLayer(e.Layer);
                // Only a layer that is found and is hidden or non-plotting skips its entity; an
                // entity whose layer lookup yields null is still drawn.
                if (layer is { Visible: false } or { Plot: false }) continue;
                // Monochrome forces colour 0, which X6 pads to "#000000".
                int col = monochrome ? 0 : d.ColorOf(e).ForPaper();
                string cs = $"#{col:X6}";
                double w = d.WeightOf(e);
                var pat = d.PatternOf(d.LineTypeOf(e));
                // Dash lengths are taken as absolute values, scaled by LtScale and floored at
                // 0.05, e.g. pattern {5, -2.5} with LtScale 2 gives "10,5". An empty pattern adds
                // no attribute, so the line is solid.
                string dash = pat.Length == 0 ? "" : " stroke-dasharray=\"" + string.Join(",", pat.Select(v => F(Math.Max(Math.Abs(v) * d.LtScale, 0.05)))) + "\"";
                string style = $"stroke=\"{cs}\" stroke-width=\"{F(Math.Max(w, 0.05))}\"";

                switch (e)
                {
                    case TextEnt t:
                        Text(sb, t.P, t.Value, t.Height, t.Rotation, t.Align, cs, X, Y, F);
                        break;

                    case DimEnt de:
                        var g = de.Build(d.Dim);
                        sb.Append($"<path {style} d=\"{PathData(g.Lines, X, Y, F)}\"/>\n");
                        foreach (var arrow in g.Arrows)
                            sb.Append($"<path fill=\"{cs}\" stroke=\"none\" d=\"M{X(arrow[0].X)},{Y(arrow[0].Y)} L{X(arrow[1].X)},{Y(arrow[1].Y)} L{X(arrow[2].X)},{Y(arrow[2].Y)} Z\"/>\n");
                        Text(sb, g.TextPos, g.Text, g.TextHeight, g.TextAngle, TextAlign.Center, cs, X, Y, F);
                        break;

                    case HatchEnt h:
                        if (h.IsSolid)
                        {
                            // Each loop becomes its own closed subpath, and the even-odd rule
                            // makes nested loops into holes.
                            string solid = string.Join(" ", h.Loops.Select(l => PathData(l.AsPoly().Prims(), X, Y, F) + " Z"));
                            sb.Append($"<path fill=\"{cs}\" fill-rule=\"evenodd\" stroke=\"none\" d=\"{solid}\"/>\n");
                        }
                        else
                        {
                            var hl = h.PatternLines();
                            if (hl.Count > 0)
                                sb.Append($"<path {style} d=\"{PathData(hl, X, Y, F)}\"/>\n");
                        }

                        break;

                    case PointEnt pe:
                        // A point becomes a filled dot whose radius is its line weight, at least
                        // 0.2.
                        sb.Append($"<circle cx=\"{X(pe.P.X)}\" cy=\"{Y(pe.P.Y)}\" r=\"{F(Math.Max(w, 0.2))}\" fill=\"{cs}\" stroke=\"none\"/>\n");
                        break;

                    default:
                        sb.Append($"<path {style}{dash} d=\"{PathData(e.Prims(), X, Y, F)}");
                        // Only these shapes are closed explicitly; other entities end where their
                        // last primitive ends.
                        if (e is PolyEnt { Closed: true } or CircleEnt or EllipseEnt { IsFull: true }) sb.Append(" Z");
                        sb.Append("\"/>\n");
                        break;
                }
            }
        }
        finally { DimEnt.CurrentStyle = prev; }

        sb.Append("</g>\n</svg>\n");
        return sb.ToString();
    }

    static void Text(StringBuilder sb, V2 p, string value, double height, double rotation, TextAlign align,
                     string col, Func<double, string> X, Func<double, string> Y, Func<double, string> F)
    {
        // Height is divided by 0.729 to get font-size, e.g. height 2.5 becomes "3.4294".
        double size = height / 0.729;
        string anchor = align switch { TextAlign.Center => "middle", TextAlign.Right => "end", _ => "start" };
        var lines = value.Replace("\r", "").Split('\n');
        // The Y flip reverses the sense of rotation, so the angle is negated before being written
        // as an SVG rotate.
        double rot = -Geo.Deg(rotation);
        sb.Append($"<text x=\"{X(p.X)}\" y=\"{Y(p.Y)}\" font-size=\"{F(size)}\" fill=\"{col}\" stroke=\"none\" text-anchor=\"{anchor}\" transform=\"rotate({F(rot)} {X(p.X)} {Y(p.Y)})\">");
        for (int n = 0; n < lines.Length; n++)
            sb.Append($"<tspan x=\"{X(p.X)}\" dy=\"{(n == 0 ? "0" : F(height * 1.6))}\">{SecurityElement.Escape(lines[n])}</tspan>");
        sb.Append("</text>\n");
    }

    static string PathData(IEnumerable<Prim> prims, Func<double, string> X, Func<double, string> Y, Func<double, string> F)
    {
        var sb = new StringBuilder();
        V2? cur = null;
        foreach (var pr in prims)
        {
            // A move-to is written only when a primitive does not start near the previous end, so
            // connected primitives form one continuous subpath.
            if (cur == null || !cur.Value.Near(pr.Start)) sb.Append($"M{X(pr.Start.X)},{Y(pr.Start.Y)} ");
            switch (pr)
            {
                // One SVG arc command cannot draw a full circle because its start and end
                // coincide, so the circle is drawn as two half-arcs through the midpoint.
                case ArcP a when a.IsFull:
                    var mid = a.PointAt(0.5);
                    sb.Append($"A{F(a.R)},{F(a.R)} 0 1 {(a.Sweep > 0 ? 0 : 1)} {X(mid.X)},{Y(mid.Y)} ");
                    sb.Append($"A{F(a.R)},{F(a.R)} 0 1 {(a.Sweep > 0 ? 0 : 1)} {X(a.End.X)},{Y(a.End.Y)} ");
                    break;
                case ArcP a:
                    // For example, a sweep of 3π/2 exceeds π and sets the large-arc flag to 1.
                    int large = Math.Abs(a.Sweep) > Math.PI ? 1 : 0;
                    int sweep = a.Sweep > 0 ? 0 : 1;     // SVG y-axis is flipped relative to WCS
                    sb.Append($"A{F(a.R)},{F(a.R)} 0 {large} {sweep} {X(a.End.X)},{Y(a.End.Y)} ");
                    break;
                default:
                    sb.Append($"L{X(pr.End.X)},{Y(pr.End.Y)} ");
                    break;
            }
            cur = pr.End;
        }
        // TrimEnd drops the space left after the last command.
        return sb.ToString().TrimEnd();
    }
}
