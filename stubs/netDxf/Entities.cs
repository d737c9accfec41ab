// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities;

public abstract class EntityObject
{
    public Layer Layer { get; set; } = new("0");
    public AciColor Color { get; set; } = AciColor.ByLayer;
    public Linetype Linetype { get; set; } = Linetype.ByLayer;
    public Lineweight Lineweight { get; set; } = Lineweight.ByLayer;
    /// <summary>The hex handle read from group 5.</summary>
    public string Handle { get; internal set; }

    /// <summary>A copy mapped by m (for Insert.Explode); null where the kind cannot be mapped.</summary>
    internal virtual EntityObject Transformed(Xf m) => null;

    internal T Head<T>(T e) where T : EntityObject
    {
        e.Layer = Layer; e.Color = Color; e.Linetype = Linetype; e.Lineweight = Lineweight;
        return e;
    }
}

/// <summary>An entity kind this stand-in does not read (image, solid body, viewport ...).</summary>
internal sealed class UnknownEntity : EntityObject { }

public sealed class Line : EntityObject
{
    public Line(Vector2 startPoint, Vector2 endPoint) { StartPoint = startPoint.To3(); EndPoint = endPoint.To3(); }
    public Vector3 StartPoint { get; internal set; }
    public Vector3 EndPoint { get; internal set; }
    internal override EntityObject Transformed(Xf m) => Head(new Line(m.Apply(StartPoint.To2()), m.Apply(EndPoint.To2())));
}

public sealed class Circle : EntityObject
{
    public Circle(Vector2 center, double radius) { Center = center.To3(); Radius = radius; }
    public Vector3 Center { get; internal set; }
    public double Radius { get; }
    internal override EntityObject Transformed(Xf m) => Head(m.Similar
        ? new Circle(m.Apply(Center.To2()), Radius * m.Scale)
        : (EntityObject)Ellipse.Mapped(m, Center.To2(), new Vector2(Radius, 0), 1, 0, 0, true));
}

public sealed class Arc : EntityObject
{
    /// <summary>Angles in degrees, counterclockwise from start to end.</summary>
    public Arc(Vector2 center, double radius, double startAngle, double endAngle)
    {
        Center = center.To3(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
    }
    public Vector3 Center { get; internal set; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }

    internal override EntityObject Transformed(Xf m)
    {
        var c = Center.To2();
        double a0 = Vec.Rad(StartAngle), a1 = Vec.Rad(EndAngle);
        if (!m.Similar)
            return Head(Ellipse.Mapped(m, c, new Vector2(Radius, 0), 1, a0, a0 + Vec.Ccw(a0, a1), false));
        var c2 = m.Apply(c);
        double s = m.Apply(c.Plus(Vec.Polar(a0, Radius))).Minus(c2).Angle(), e = m.Apply(c.Plus(Vec.Polar(a1, Radius))).Minus(c2).Angle();
        // A mirror turns the arc round, so its end becomes the counterclockwise start.
        if (m.Det < 0) (s, e) = (e, s);
        return Head(new Arc(c2, Radius * m.Scale, Vec.Deg(s), Vec.Deg(e)));
    }
}

public sealed class Polyline2DVertex
{
    public Polyline2DVertex(Vector2 position, double bulge) { Position = position; Bulge = bulge; }
    public Vector2 Position { get; }
    /// <summary>tan(sweep / 4) of the arc to the next vertex; negative = clockwise.</summary>
    public double Bulge { get; }
}

/// <summary>LWPOLYLINE, or a 2D POLYLINE when read.</summary>
public sealed class Polyline2D : EntityObject
{
    public Polyline2D(IEnumerable<Polyline2DVertex> vertexes, bool isClosed) { Vertexes = vertexes.ToList(); IsClosed = isClosed; }
    public List<Polyline2DVertex> Vertexes { get; }
    public bool IsClosed { get; }
    internal override EntityObject Transformed(Xf m) =>
        Head(new Polyline2D(Vertexes.Select(v => new Polyline2DVertex(m.Apply(v.Position), m.Det < 0 ? -v.Bulge : v.Bulge)), IsClosed));
}

public sealed class Polyline3D : EntityObject
{
    internal Polyline3D(IEnumerable<Vector3> vertexes, bool isClosed) { Vertexes = vertexes.ToList(); IsClosed = isClosed; }
    public List<Vector3> Vertexes { get; }
    public bool IsClosed { get; }
    internal override EntityObject Transformed(Xf m) => Head(new Polyline3D(Vertexes.Select(m.Apply), IsClosed));
}

public sealed class Ellipse : EntityObject
{
    /// <summary>Axes are full lengths (twice the semi-axes).</summary>
    public Ellipse(Vector2 center, double majorAxis, double minorAxis) { Center = center.To3(); MajorAxis = majorAxis; MinorAxis = minorAxis; }
    public Vector3 Center { get; internal set; }
    public double MajorAxis { get; }
    public double MinorAxis { get; }
    /// <summary>Direction of the major axis, degrees.</summary>
    public double Rotation { get; set; }
    /// <summary>Polar angles (degrees) of the arc ends, measured from the major axis.</summary>
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = 360;
    public bool IsFullEllipse => Math.Abs(Math.IEEERemainder(EndAngle - StartAngle, 360)) < 1e-10;

    /// <summary>Parameter (eccentric angle, radians) of the point at a polar angle (degrees).</summary>
    internal double ParamOf(double angle) => Math.Atan2(MajorAxis * Math.Sin(Vec.Rad(angle)), MinorAxis * Math.Cos(Vec.Rad(angle)));
    internal double AngleOf(double param) => Vec.Deg(Math.Atan2(MinorAxis * Math.Sin(param), MajorAxis * Math.Cos(param)));

    /// <summary>Points relative to the centre, in the unrotated frame (major axis along x): the
    /// closed outline without a repeated point, or the arc with both ends.</summary>
    public List<Vector2> PolygonalVertexes(int precision)
    {
        double t0 = 0, span = 2 * Math.PI;
        int n = Math.Max(precision, 2), div = n;
        if (!IsFullEllipse)
        {
            t0 = ParamOf(StartAngle);
            span = Vec.Ccw(t0, ParamOf(EndAngle));
            div = n - 1;
        }
        return Enumerable.Range(0, n).Select(i => t0 + span * i / div)
            .Select(t => new Vector2(MajorAxis / 2 * Math.Cos(t), MinorAxis / 2 * Math.Sin(t))).ToList();
    }

    internal override EntityObject Transformed(Xf m)
    {
        double t0 = ParamOf(StartAngle);
        return Head(Mapped(m, Center.To2(), Vec.Polar(Vec.Rad(Rotation), MajorAxis / 2), MinorAxis / MajorAxis,
            t0, t0 + Vec.Ccw(t0, ParamOf(EndAngle)), IsFullEllipse));
    }

    /// <summary>The ellipse c + major·cos t + ratio·perp(major)·sin t, t0..t1, mapped by m: the
    /// conjugate diameters are turned back into principal axes.</summary>
    internal static Ellipse Mapped(Xf m, Vector2 c, Vector2 major, double ratio, double t0, double t1, bool full)
    {
        Vector2 u = m.Vec(major), v = m.Vec(major.Perp().Times(ratio));
        double ts = 0.5 * Math.Atan2(2 * u.Dot(v), u.Dot(u) - v.Dot(v));
        Vector2 a = u.Times(Math.Cos(ts)).Plus(v.Times(Math.Sin(ts))), b = v.Times(Math.Cos(ts)).Minus(u.Times(Math.Sin(ts)));
        t0 -= ts; t1 -= ts;
        // Mirrored: the minor axis points clockwise from the major one, so the parameter runs backwards.
        if (a.X * b.Y - a.Y * b.X < 0) (t0, t1) = (-t1, -t0);
        var e = new Ellipse(m.Apply(c), 2 * a.Length(), 2 * b.Length()) { Rotation = Vec.Deg(a.Angle()) };
        if (!full) { e.StartAngle = e.AngleOf(t0); e.EndAngle = e.AngleOf(t1); }
        return e;
    }
}

public sealed class Spline : EntityObject
{
    internal Spline(int degree, Vector3[] controlPoints, double[] weights, double[] knots, Vector3[] fitPoints, bool isClosed)
    {
        Degree = degree; ControlPoints = controlPoints; Weights = weights; Knots = knots; FitPoints = fitPoints; IsClosed = isClosed;
    }
    internal int Degree { get; }
    public Vector3[] ControlPoints { get; }
    internal double[] Weights { get; }
    internal double[] Knots { get; }
    internal Vector3[] FitPoints { get; }
    public bool IsClosed { get; }

    /// <summary>precision points of the NURBS curve over its whole knot range (de Boor); without
    /// control points the fit points themselves.</summary>
    public List<Vector3> PolygonalVertexes(int precision)
    {
        int n = ControlPoints.Length, p = Degree;
        if (n == 0) return FitPoints.ToList();
        if (p < 1 || n <= p) return ControlPoints.ToList();
        // Missing or miscounted knots: a clamped uniform vector.
        var k = Knots.Length == n + p + 1 ? Knots
            : Enumerable.Range(0, n + p + 1).Select(i => (double)Math.Clamp(i - p, 0, n - p)).ToArray();
        var w = Weights.Length == n ? Weights : Enumerable.Repeat(1.0, n).ToArray();
        double u0 = k[p], u1 = k[n];
        int count = Math.Max(precision, 2);
        var res = new List<Vector3>(count);
        var d = new double[p + 1, 4];
        for (int s = 0; s < count; s++)
        {
            double u = u0 + (u1 - u0) * s / (count - 1);
            int span = p;
            while (span < n - 1 && u >= k[span + 1]) span++;
            for (int j = 0; j <= p; j++)
            {
                var q = ControlPoints[span - p + j];
                double wj = w[span - p + j];
                d[j, 0] = q.X * wj; d[j, 1] = q.Y * wj; d[j, 2] = q.Z * wj; d[j, 3] = wj;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = span - p + j;
                    double den = k[i + p + 1 - r] - k[i], al = den == 0 ? 0 : (u - k[i]) / den;
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - al) * d[j - 1, c] + al * d[j, c];
                }
            res.Add(new Vector3(d[p, 0] / d[p, 3], d[p, 1] / d[p, 3], d[p, 2] / d[p, 3]));
        }
        return res;
    }

    internal override EntityObject Transformed(Xf m) =>
        Head(new Spline(Degree, ControlPoints.Select(m.Apply).ToArray(), Weights, Knots, FitPoints.Select(m.Apply).ToArray(), IsClosed));
}

public sealed class Point : EntityObject
{
    public Point(Vector2 position) { Position = position.To3(); }
    public Vector3 Position { get; internal set; }
    internal override EntityObject Transformed(Xf m) => Head(new Point(m.Apply(Position.To2())));
}

/// <summary>TEXT justification (groups 72/73); the Top ones come first.</summary>
public enum TextAlignment
{
    TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
    BaselineLeft, BaselineCenter, BaselineRight, Aligned, Middle, Fit
}

public sealed class Text : EntityObject
{
    public Text(string text, Vector2 position, double height, TextStyle style) { Value = text; Position = position.To3(); Height = height; Style = style; }
    public string Value { get; }
    /// <summary>The point the alignment refers to: the first alignment point for BaselineLeft, the
    /// second one otherwise, the middle of both for Aligned and Fit.</summary>
    public Vector3 Position { get; internal set; }
    public double Height { get; internal set; }
    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }
    public TextAlignment Alignment { get; set; } = TextAlignment.BaselineLeft;
    internal TextStyle Style { get; }
    internal override EntityObject Transformed(Xf m) =>
        Head(new Text(Value, m.Apply(Position.To2()), Height * m.Scale, Style) { Rotation = m.Angle(Rotation), Alignment = Alignment });
}

/// <summary>MTEXT group 71.</summary>
public enum MTextAttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

public sealed class MText : EntityObject
{
    public MText(Vector2 position, double height, double rectangleWidth, TextStyle style)
    {
        Position = position.To3(); Height = height; RectangleWidth = rectangleWidth; Style = style;
    }
    public Vector3 Position { get; internal set; }
    public double Height { get; internal set; }
    internal double RectangleWidth { get; }
    internal TextStyle Style { get; }
    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }
    public MTextAttachmentPoint AttachmentPoint { get; set; } = MTextAttachmentPoint.TopLeft;
    public double LineSpacingFactor { get; set; } = 1.0;
    /// <summary>The text with MText codes (\P paragraph, \\ \{ \} escapes, formatting).</summary>
    public string Value { get; set; } = "";

    /// <summary>The text without formatting: \P becomes a line break, escapes their character,
    /// stacked fractions a/b; other codes and grouping braces are dropped.</summary>
    public string PlainText()
    {
        var s = Value ?? "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch is '{' or '}') continue;
            if (ch != '\\' || i + 1 == s.Length) { sb.Append(ch); continue; }
            char k = s[++i];
            if (k == 'P') sb.Append('\n');
            else if (k == '~') sb.Append(' ');
            else if (k is '\\' or '{' or '}') sb.Append(k);
            else if ("ACcFfHQTWpS".Contains(k))
            {
                // These codes run to the next ';'; of them only the stacked text \S is kept.
                int end = s.IndexOf(';', i);
                if (end < 0) end = s.Length;
                if (k == 'S') sb.Append(s[(i + 1)..end].Replace('^', '/').Replace('#', '/'));
                i = end;
            }
        }
        return sb.ToString();
    }

    internal override EntityObject Transformed(Xf m) =>
        Head(new MText(m.Apply(Position.To2()), Height * m.Scale, RectangleWidth * m.Scale, Style)
        { Rotation = m.Angle(Rotation), AttachmentPoint = AttachmentPoint, LineSpacingFactor = LineSpacingFactor, Value = Value });
}

/// <summary>A dimension; this base class stands for the kinds without a class of their own (ordinate).</summary>
public class Dimension : EntityObject
{
    internal Dimension() { }
    /// <summary>Text override: "" or "&lt;&gt;" = the measurement.</summary>
    public string UserText { get; set; } = "";
    /// <summary>The block holding the dimension's picture.</summary>
    public Block Block { get; internal set; }
    public DimensionStyle Style { get; internal set; }
    /// <summary>Middle of the dimension text (group 11) as read.</summary>
    internal Vector2 TextMiddle { get; set; }

    internal virtual void Map(Xf m) { TextMiddle = m.Apply(TextMiddle); }
    internal override EntityObject Transformed(Xf m)
    {
        var c = (Dimension)MemberwiseClone();
        c.Map(m);
        return c;
    }
}

public sealed class LinearDimension : Dimension
{
    internal LinearDimension() { }
    /// <summary>Rotation in degrees; offset is the distance of the dimension line from the
    /// midpoint of both points, along the normal of the rotation.</summary>
    public LinearDimension(Vector2 firstPoint, Vector2 secondPoint, double offset, double rotation, DimensionStyle style)
    {
        FirstReferencePoint = firstPoint; SecondReferencePoint = secondPoint; Rotation = rotation; Style = style;
        SetDimensionLinePosition(firstPoint.Plus(secondPoint).Times(0.5).Plus(Normal.Times(offset)));
    }
    public Vector2 FirstReferencePoint { get; internal set; }
    public Vector2 SecondReferencePoint { get; internal set; }
    public double Rotation { get; internal set; }
    /// <summary>Where the dimension line meets the second extension line (group 10).</summary>
    public Vector2 DimLinePosition { get; internal set; }
    Vector2 Normal => Vec.Polar(Vec.Rad(Rotation), 1).Perp();

    /// <summary>Moves the dimension line through the point.</summary>
    public void SetDimensionLinePosition(Vector2 point) =>
        DimLinePosition = SecondReferencePoint.Plus(Normal.Times(point.Minus(SecondReferencePoint).Dot(Normal)));

    internal override void Map(Xf m)
    {
        base.Map(m);
        FirstReferencePoint = m.Apply(FirstReferencePoint); SecondReferencePoint = m.Apply(SecondReferencePoint);
        DimLinePosition = m.Apply(DimLinePosition); Rotation = m.Angle(Rotation);
    }
}

public sealed class AlignedDimension : Dimension
{
    internal AlignedDimension() { }
    /// <summary>offset: distance of the dimension line from the measured points, to the left of first → second.</summary>
    public AlignedDimension(Vector2 firstPoint, Vector2 secondPoint, double offset, DimensionStyle style)
    {
        FirstReferencePoint = firstPoint; SecondReferencePoint = secondPoint; Style = style;
        SetDimensionLinePosition(secondPoint.Plus(Normal.Times(offset)));
    }
    public Vector2 FirstReferencePoint { get; internal set; }
    public Vector2 SecondReferencePoint { get; internal set; }
    /// <summary>Where the dimension line meets the second extension line (group 10).</summary>
    public Vector2 DimLinePosition { get; internal set; }
    Vector2 Normal => SecondReferencePoint.Minus(FirstReferencePoint).Unit().Perp();

    public void SetDimensionLinePosition(Vector2 point) =>
        DimLinePosition = SecondReferencePoint.Plus(Normal.Times(point.Minus(SecondReferencePoint).Dot(Normal)));

    internal override void Map(Xf m)
    {
        base.Map(m);
        FirstReferencePoint = m.Apply(FirstReferencePoint); SecondReferencePoint = m.Apply(SecondReferencePoint); DimLinePosition = m.Apply(DimLinePosition);
    }
}

/// <summary>Radius or diameter dimension: centre, a point on the circle and the text position.</summary>
public abstract class CircleDimension : Dimension
{
    public Vector2 CenterPoint { get; internal set; }
    /// <summary>The point on the circle; a diameter's dimension line runs on to the opposite point.</summary>
    public Vector2 ReferencePoint { get; internal set; }
    /// <summary>Middle of the text (group 11).</summary>
    public Vector2 TextReferencePoint { get; set; }
    public bool TextPositionManuallySet { get; set; }
    /// <summary>The dimension line runs to the point, where the text sits.</summary>
    public void SetDimensionLinePosition(Vector2 point) => TextReferencePoint = point;

    internal void Set(Vector2 centerPoint, Vector2 referencePoint, DimensionStyle style)
    {
        CenterPoint = centerPoint; ReferencePoint = referencePoint; TextReferencePoint = referencePoint; Style = style;
    }

    internal override void Map(Xf m)
    {
        base.Map(m);
        CenterPoint = m.Apply(CenterPoint); ReferencePoint = m.Apply(ReferencePoint); TextReferencePoint = m.Apply(TextReferencePoint);
    }
}

public sealed class RadialDimension : CircleDimension
{
    internal RadialDimension() { }
    public RadialDimension(Vector2 centerPoint, Vector2 referencePoint, DimensionStyle style) => Set(centerPoint, referencePoint, style);
}

public sealed class DiametricDimension : CircleDimension
{
    internal DiametricDimension() { }
    public DiametricDimension(Vector2 centerPoint, Vector2 referencePoint, DimensionStyle style) => Set(centerPoint, referencePoint, style);
}

public sealed class Angular3PointDimension : Dimension
{
    internal Angular3PointDimension() { }
    /// <summary>Measures counterclockwise from startPoint to endPoint; the arc has radius offset.</summary>
    public Angular3PointDimension(Vector2 centerPoint, Vector2 startPoint, Vector2 endPoint, double offset, DimensionStyle style)
    {
        CenterPoint = centerPoint; StartPoint = startPoint; EndPoint = endPoint; Style = style;
        double a0 = startPoint.Minus(centerPoint).Angle();
        SetDimensionLinePosition(centerPoint.Plus(Vec.Polar(a0 + Vec.Ccw(a0, endPoint.Minus(centerPoint).Angle()) / 2, offset)));
    }
    public Vector2 CenterPoint { get; internal set; }
    public Vector2 StartPoint { get; internal set; }
    public Vector2 EndPoint { get; internal set; }
    /// <summary>A point on the dimension arc; it picks the angle that is measured.</summary>
    public Vector2 ArcDefinitionPoint { get; internal set; }
    public void SetDimensionLinePosition(Vector2 point) => ArcDefinitionPoint = point;

    internal override void Map(Xf m)
    {
        base.Map(m);
        CenterPoint = m.Apply(CenterPoint); StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); ArcDefinitionPoint = m.Apply(ArcDefinitionPoint);
        if (m.Det < 0) (StartPoint, EndPoint) = (EndPoint, StartPoint);
    }
}

/// <summary>Angle between two lines (read only).</summary>
public sealed class Angular2LineDimension : Dimension
{
    internal Angular2LineDimension() { }
    public Vector2 StartFirstLine { get; internal set; }
    public Vector2 EndFirstLine { get; internal set; }
    public Vector2 StartSecondLine { get; internal set; }
    public Vector2 EndSecondLine { get; internal set; }
    public Vector2 ArcDefinitionPoint { get; internal set; }

    /// <summary>Where the two lines cross (the start of the first line if they are parallel).</summary>
    public Vector2 CenterPoint
    {
        get
        {
            Vector2 d1 = EndFirstLine.Minus(StartFirstLine), d2 = EndSecondLine.Minus(StartSecondLine);
            double den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) < 1e-12) return StartFirstLine;
            var w = StartSecondLine.Minus(StartFirstLine);
            return StartFirstLine.Plus(d1.Times((w.X * d2.Y - w.Y * d2.X) / den));
        }
    }

    internal override void Map(Xf m)
    {
        base.Map(m);
        StartFirstLine = m.Apply(StartFirstLine); EndFirstLine = m.Apply(EndFirstLine);
        StartSecondLine = m.Apply(StartSecondLine); EndSecondLine = m.Apply(EndSecondLine); ArcDefinitionPoint = m.Apply(ArcDefinitionPoint);
    }
}

public enum HatchFillType { PatternFill, SolidFill }

/// <summary>One line family of a pattern, unscaled and unrotated by the hatch: Delta is (shift
/// along the line, spacing across it).</summary>
public sealed class HatchPatternLineDefinition
{
    public double Angle { get; set; }
    public Vector2 Origin { get; set; }
    public Vector2 Delta { get; set; }
}

public sealed class HatchPattern
{
    public HatchPattern(string name, IEnumerable<HatchPatternLineDefinition> lineDefinitions, string description)
    {
        Name = name; LineDefinitions = lineDefinitions.ToList(); Description = description;
    }
    public static HatchPattern Solid => new("SOLID", [], "Solid fill") { Fill = HatchFillType.SolidFill };
    public string Name { get; }
    internal List<HatchPatternLineDefinition> LineDefinitions { get; }
    internal string Description { get; }
    public HatchFillType Fill { get; internal set; } = HatchFillType.PatternFill;
    public double Scale { get; set; } = 1.0;
    /// <summary>Degrees.</summary>
    public double Angle { get; set; }
}

public sealed class HatchBoundaryPath
{
    /// <summary>Written as a polyline path: pass one closed Polyline2D.</summary>
    public HatchBoundaryPath(IEnumerable<EntityObject> edges) { Edges = edges.Select(e => new Edge(e)).ToList(); }
    public List<Edge> Edges { get; }

    public sealed class Edge
    {
        readonly EntityObject entity;
        internal Edge(EntityObject entity) { this.entity = entity; }
        /// <summary>The edge as an entity: Line, Arc, Circle (full arc), Ellipse, Spline, or the
        /// Polyline2D of a polyline path.</summary>
        public EntityObject ConvertTo() => entity;
    }
}

public sealed class Hatch : EntityObject
{
    public Hatch(HatchPattern pattern, IEnumerable<HatchBoundaryPath> paths, bool associative)
    {
        Pattern = pattern; BoundaryPaths = paths.ToList(); Associative = associative;
    }
    public HatchPattern Pattern { get; }
    public List<HatchBoundaryPath> BoundaryPaths { get; }
    internal bool Associative { get; }

    internal override EntityObject Transformed(Xf m)
    {
        var p = new HatchPattern(Pattern.Name, Pattern.LineDefinitions, Pattern.Description)
        { Fill = Pattern.Fill, Scale = Pattern.Scale * m.Scale, Angle = m.Angle(Pattern.Angle) };
        return Head(new Hatch(p, BoundaryPaths.Select(b => new HatchBoundaryPath(b.Edges.Select(e => e.ConvertTo().Transformed(m)).Where(e => e != null))), Associative));
    }
}

/// <summary>SOLID: corners in the order 1, 2, 4, 3 around the outline.</summary>
public sealed class Solid : EntityObject
{
    internal Solid(Vector2 first, Vector2 second, Vector2 third, Vector2 fourth) { FirstVertex = first; SecondVertex = second; ThirdVertex = third; FourthVertex = fourth; }
    public Vector2 FirstVertex { get; }
    public Vector2 SecondVertex { get; }
    public Vector2 ThirdVertex { get; }
    public Vector2 FourthVertex { get; }
    internal override EntityObject Transformed(Xf m) => Head(new Solid(m.Apply(FirstVertex), m.Apply(SecondVertex), m.Apply(ThirdVertex), m.Apply(FourthVertex)));
}

public sealed class Trace : EntityObject
{
    internal Trace(Vector2 first, Vector2 second, Vector2 third, Vector2 fourth) { FirstVertex = first; SecondVertex = second; ThirdVertex = third; FourthVertex = fourth; }
    public Vector2 FirstVertex { get; }
    public Vector2 SecondVertex { get; }
    public Vector2 ThirdVertex { get; }
    public Vector2 FourthVertex { get; }
    internal override EntityObject Transformed(Xf m) => Head(new Trace(m.Apply(FirstVertex), m.Apply(SecondVertex), m.Apply(ThirdVertex), m.Apply(FourthVertex)));
}

/// <summary>LEADER: the first vertex carries the arrowhead.</summary>
public sealed class Leader : EntityObject
{
    internal Leader(IEnumerable<Vector3> vertexes, DimensionStyle style) { Vertexes = vertexes.ToList(); Style = style; }
    public List<Vector3> Vertexes { get; }
    public DimensionStyle Style { get; }
    internal override EntityObject Transformed(Xf m) => Head(new Leader(Vertexes.Select(m.Apply), Style));
}

/// <summary>A block reference.</summary>
public sealed class Insert : EntityObject
{
    internal Insert() { }
    internal Block Block { get; set; }
    internal Vector3 Position { get; set; }
    internal Vector3 Scale { get; set; } = new(1, 1, 1);
    /// <summary>Degrees.</summary>
    internal double Rotation { get; set; }

    /// <summary>The block's entities moved to the insertion point: scaled, rotated, shifted by
    /// the block's base point; nested inserts come back as inserts.</summary>
    public List<EntityObject> Explode()
    {
        double r = Vec.Rad(Rotation), c = Math.Cos(r), s = Math.Sin(r);
        double a = c * Scale.X, b = -s * Scale.Y, cc = s * Scale.X, d = c * Scale.Y;
        var o = Block.Origin;
        var m = new Xf(a, b, cc, d, Position.X - (a * o.X + b * o.Y), Position.Y - (cc * o.X + d * o.Y));
        return Block.Entities.Select(e => e.Transformed(m)).Where(e => e != null).ToList();
    }

    internal override EntityObject Transformed(Xf m)
    {
        Vector2 ux = m.Vec(Vec.Polar(Vec.Rad(Rotation), 1)), uy = m.Vec(Vec.Polar(Vec.Rad(Rotation + 90), 1));
        return Head(new Insert
        {
            Block = Block, Position = m.Apply(Position), Rotation = Vec.Deg(ux.Angle()),
            Scale = new Vector3(Scale.X * ux.Length(), Scale.Y * uy.Length() * Math.Sign(m.Det), Scale.Z)
        });
    }
}

/// <summary>The 2D affine map x' = A·x + B·y + Tx, y' = C·x + D·y + Ty.</summary>
internal readonly record struct Xf(double A, double B, double C, double D, double Tx, double Ty)
{
    public Vector2 Apply(Vector2 p) => new(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty);
    public Vector3 Apply(Vector3 p) => new(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty, p.Z);
    public Vector2 Vec(Vector2 v) => new(A * v.X + B * v.Y, C * v.X + D * v.Y);
    public double Det => A * D - B * C;
    public double Scale => Math.Sqrt(Math.Abs(Det));
    /// <summary>No shear and equal scale on both axes: circles stay circles.</summary>
    public bool Similar
    {
        get
        {
            double xx = A * A + C * C;
            return Math.Abs(A * B + C * D) <= 1e-9 * xx && Math.Abs(xx - (B * B + D * D)) <= 1e-9 * xx;
        }
    }
    /// <summary>The direction of an angle (degrees) after the map.</summary>
    public double Angle(double deg) => netDxf.Vec.Deg(Vec(netDxf.Vec.Polar(netDxf.Vec.Rad(deg), 1)).Angle());
}
