/*
 * Defines the editable objects of a 2D drawing: lines, circles, arcs, bulged polylines, ellipses,
 * points, text and hatch boundary loops. Each entity breaks itself down through Prims() into
 * segment and arc primitives. The base class derives bounds, hit distance, box tests and default
 * snap points from those primitives, so subclasses mainly supply geometry, an affine Transform and
 * grip handling. Grips() returns handle positions in a fixed order, and MoveGrip(index, p) reads
 * the index against that same order, so the two must change together. Under mirroring, arcs,
 * bulges, ellipse parameters and text alignment are adjusted so that orientation stays consistent.
 */
using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

/// <summary>Basisklasse aller Zeichnungsobjekte.</summary>
public abstract class Entity
{
    public string Layer { get; set; } = "0";
    public CadColor Color { get; set; } = CadColor.ByLayer;
    public string LineType { get; set; } = "ByLayer";
    /// <summary>Strichstärke in mm; -1 = ByLayer.</summary>
    public double LineWeight { get; set; } = -1;

    /// <summary>Kurzname für Listen und Diagnose („Linie“, „Polylinie“).</summary>
    public abstract string Kind { get; }
    /// <summary>Grafische Bestandteile – einheitliche Grundlage für Darstellung, Punktsuche
    /// und Bemaßung.</summary>
    public abstract IEnumerable<Prim> Prims();
    /// <summary>Wendet eine 2D-Affinität an (Verschieben, Drehen, Skalieren, Spiegeln).</summary>
    public abstract void Transform(Affine m);
    /// <summary>
    /// The position of each handle in this list gives its index, and MoveGrip in the same subclass
    /// interprets that index.
    /// </summary>
    public abstract List<V2> Grips();
    public abstract void MoveGrip(int index, V2 p);

    /// <summary>Tiefe Kopie des Objekts.</summary>
    public Entity Clone()
    {
        // MemberwiseClone copies fields shallowly, so reference-typed members such as lists would
        // still be shared with the original until DeepCopy replaces them.
        Entity c = (Entity)MemberwiseClone();
        c.DeepCopy();
        return c;
    }
    /// <summary>listen-haltige Objekte in typgleicher Neuanlage nachbilden.</summary>
    protected virtual void DeepCopy()
    {
    }
    /// <summary>Layer, Farbe, Linientyp und Strichstärke von <paramref name="src"/> übernehmen.</summary>
    public T WithStyleOf<T>(Entity src) where T : Entity
    {
        Layer = src.Layer; Color = src.Color; LineType = src.LineType; LineWeight = src.LineWeight;
        // The cast succeeds only when this object really is a T; otherwise it throws
        // InvalidCastException.
        return (T)this;
    }
    /// <summary>Vereinigung der Bounding-Boxen aller Primitive.</summary>
    public virtual Box Bounds()
    {
        // If there are no primitives, the loop never runs and Box.Empty is returned unchanged.
        Box b = Box.Empty;
        foreach (Prim p in Prims())
            b = b.Union(p.Bounds());
        return b;
    }
    /// <summary>Kleinster Abstand zu den Primitiven.</summary>
    public virtual double Distance(V2 p)
    {
        // With no primitives the result stays positive infinity, so such an entity never wins a
        // nearest-object search.
        double d = double.PositiveInfinity;
        foreach (Prim s in Prims()) d = Math.Min(d, PrimMath.Distance(s, p));
        return d;
    }
    /// <summary>Liegt das Objekt vollständig in der Box <paramref name="box"/>?</summary>
    public virtual bool InsideBox(Box box) => box.Contains(Bounds());
    /// <summary>Berührt das Objekt die Box <paramref name="box"/>?</summary>
    public virtual bool TouchesBox(Box box) => Prims().Any(p => PrimMath.PrimTouchesBox(p, box));
    /// <summary>Fangpunkte; Standard sind End- und Mittelpunkte der Primitive.</summary>
    public virtual IEnumerable<SnapPoint> Snaps()
    {
        // Each primitive yields both of its endpoints and its midpoint at parameter 0.5, so
        // primitives that share an end produce duplicate endpoint snaps.
        foreach (Prim p in Prims())
        {
            yield return new SnapPoint(p.Start, SnapKind.Endpoint);
            yield return new SnapPoint(p.End, SnapKind.Endpoint);
            yield return new SnapPoint(p.PointAt(0.5), SnapKind.Midpoint);
        }
    }
}

/// <summary>Lets callers write <c>e.WithStyleOf(src)</c>: T is inferred from the receiver.</summary>
public static class EntityStyleExtensions
{
    public static T WithStyleOf<T>(this T e, Entity src) where T : Entity => e.WithStyleOf<T>(src);
}

// ---------------------------------------------------------------------------
//  Linie
// ---------------------------------------------------------------------------
public sealed class LineEnt : Entity
{
    public LineEnt() { }
    public LineEnt(V2 a, V2 b) { A = a; B = b; }
    public V2 A { get; set; }
    public V2 B { get; set; }
    public override string Kind => "Linie";
    /// <summary>Länge der Linie.</summary>
    public double Length => A.DistanceTo(B);
    /// <summary>Winkel der Linie [Rad].</summary>
    public double Angle => (B - A).Angle;
    public override IEnumerable<Prim> Prims()
    {
        yield return new SegP(A, B);
    }
    public override void Transform(Affine m)
    {
        A = m.Apply(A);
        B = m.Apply(B);
    }
    /// <summary>
    /// Grip order: 0 is A, 1 is the midpoint, 2 is B.
    /// </summary>
    public override List<V2> Grips() => new List<V2> { A, (A + B) / 2, B };
    public override void MoveGrip(int i, V2 p)
    {
        if (i == 0)
        {
            A = p;
        }
        else if (i == 2)
        {
            B = p;
        }
        else
        {
            // Any index other than 0 or 2 shifts the whole line so that its midpoint lands on p;
            // for example, A=(0,0), B=(4,0) and p=(2,3) give d=(0,3), so A becomes (0,3) and B
            // becomes (4,3).
            V2 d = p - (A + B) / 2;
            A += d; B += d;
        }
    }
}

// ---------------------------------------------------------------------------
//  Kreis
// ---------------------------------------------------------------------------
public sealed class CircleEnt : Entity
{
    public CircleEnt() { }
    public CircleEnt(V2 c, double r) { C = c; R = r; }
    public V2 C { get; set; }
    public double R { get; set; }
    public override string Kind => "Kreis";
    public override IEnumerable<Prim> Prims()
    {
        // The full circle is a single arc primitive starting at angle 0 and sweeping 2π, so the
        // base Bounds, Distance and box tests handle it through arc math.
        yield return new ArcP(C, R, 0, Math.PI * 2);
    }
    public override void Transform(Affine m)
    {
        C = m.Apply(C);
        R *= m.Scale;   // gleichförmige Skalierung vorausgesetzt
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(C, SnapKind.Center);
        for (int q = 0; q < 4; q++)
            yield return new SnapPoint(C + V2.Polar(q * Math.PI / 2, R), SnapKind.Quadrant);
    }
    /// <summary>
    /// Grip order: the centre, then the quadrant points east, north, west and south; MoveGrip
    /// treats all four the same way.
    /// </summary>
    public override List<V2> Grips() => new List<V2> { C, C + new V2(R, 0), C + new V2(0, R), C - new V2(R, 0), C - new V2(0, R) };
    public override void MoveGrip(int i, V2 p)
    {
        // Index 0 moves the centre; any other index sets the radius to the distance from p to the
        // centre, with a floor of 1e-6 so the circle never collapses to zero.
        if (i == 0)
        {
            C = p;
        }
    else R = Math.Max(1e-6, p.DistanceTo(C));
    }
}

// ---------------------------------------------------------------------------
//  Bogen (DXF-Winkelkonvention, CCW)
// ---------------------------------------------------------------------------
public sealed class ArcEnt : Entity
{
    public ArcEnt() { }
    public ArcEnt(V2 c, double r, double start, double end) { C = c; R = r; Start = start; End = end; }
    /// <summary>Bogen aus einem Bogen-Primitiv, in CCW-Richtung gebracht.</summary>
    public static ArcEnt FromPrim(ArcP a)
    {
        // The primitive is converted to CCW first, because ArcEnt stores start and end angles that
        // are read counter-clockwise.
        ArcP ccw = a.Ccw();
        return new ArcEnt(ccw.C, ccw.R, ccw.A0, ccw.A0 + ccw.Sweep);
    }
    public V2 C { get; set; }
    public double R { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public override string Kind => "Bogen";
    /// <summary>
    /// A normalized difference below 1e-12 means the start and end angles coincide, and this is
    /// read as a full circle rather than an empty arc.
    /// </summary>
    public double Sweep => Geo.Norm(End - Start) is var w && w < 1e-12 ? Math.PI * 2 : w;
    public V2 StartPoint => C + V2.Polar(Start, R);
    public V2 EndPoint => C + V2.Polar(End, R);
    /// <summary>
    /// A new primitive is built on each access from the current fields and the derived Sweep.
    /// </summary>
    public ArcP Prim => new ArcP(C, R, Start, Sweep);
    public override IEnumerable<Prim> Prims()
    {
        yield return Prim;
    }
    public override void Transform(Affine m)
    {
        // Bei Spiegelung kehrt sich der Umlaufsinn um; Start- und Endwinkel werden
        // daher getauscht, damit der Bogen gegen den Uhrzeigersinn verläuft.
        double a = m.ApplyVector(V2.Polar(Start, 1)).Angle;
        // Angles are taken from transformed unit direction vectors, not from transformed
        // endpoints.
        double b = m.ApplyVector(V2.Polar(End, 1)).Angle;
        C = m.Apply(C);
        R *= m.Scale;
        if (m.Mirrors)
        {
            (a, b) = (b, a);
        }

        Start = Geo.Norm(a);
        End = Geo.Norm(b);
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(StartPoint, SnapKind.Endpoint);
        yield return new SnapPoint(EndPoint, SnapKind.Endpoint);
        yield return new SnapPoint(Prim.PointAt(0.5), SnapKind.Midpoint);
        yield return new SnapPoint(C, SnapKind.Center);
        // A quadrant point is offered only if its angle falls inside the arc's span, as checked by
        // Geo.OnArc.
        for (int q = 0; q < 4; q++)
            if (Geo.OnArc(q * Math.PI / 2, Start, Sweep, out _))
                yield return new SnapPoint(C + V2.Polar(q * Math.PI / 2, R), SnapKind.Quadrant);
    }
    /// <summary>
    /// Grip order: 0 is the centre, 1 the start point, 2 the midpoint and 3 the end point.
    /// </summary>
    public override List<V2> Grips() => new List<V2> { C, StartPoint, Prim.PointAt(0.5), EndPoint };
    public override void MoveGrip(int i, V2 p)
    {
        switch (i)
        {
            case 0:
                C = p; break;
            case 1:
                // End grips change only the angle: the centre and radius are kept, so the dragged
                // point is effectively projected onto the circle along the ray from the centre.
                Start = Geo.Norm((p - C).Angle);
                break;
            case 3:
                End = Geo.Norm((p - C).Angle);
                break;
            default:
                // The midpoint grip (or any unlisted index) refits the arc through the current
                // endpoints and p; when ArcThrough returns null, the arc is left unchanged.
                if (ArcThrough(StartPoint, p, EndPoint) is ArcEnt a)
                {
                    C = a.C;
                    R = a.R;
                    Start = a.Start;
                    End = a.End;
                }

                break;
        }
    }

    /// <summary>Bogen durch drei Punkte in CCW-Richtung.</summary>
    public static ArcEnt ArcThrough(V2 a, V2 m, V2 b)
    {
        // When Geo.Circle3 reports that no circle exists, null is returned, which callers must
        // check.
        if (!Geo.Circle3(a, m, b, out V2 c, out double r))
        {
            return null;
        }

        double a0 = (a - c).Angle;
        // The arc runs from a to b if m is reached before b going counter-clockwise from a, and
        // from b to a otherwise, so the result passes through m. For example, a at 0 and b at π/2
        // with m at π/4 gives Start 0 and End π/2, while m at π gives Start π/2 and End 0.
        if (Geo.CcwDelta(a0, (m - c).Angle) <= Geo.CcwDelta(a0, (b - c).Angle))
        {
            return new ArcEnt(c, r, Geo.Norm((a - c).Angle), Geo.Norm((b - c).Angle));
        }

        return new ArcEnt(c, r, Geo.Norm((b - c).Angle), Geo.Norm((a - c).Angle));
    }
}

// ---------------------------------------------------------------------------
//  Polylinie (LWPolyline) mit Buckligkeit
// ---------------------------------------------------------------------------
public sealed class PolyEnt : Entity
{
    public PolyEnt() { }
    public PolyEnt(IEnumerable<V2> pts, bool closed)
    {
        // Every point gets a zero bulge, so a new polyline is made entirely of straight segments.
        Pts = pts.ToList(); Bulges = Enumerable.Repeat(0.0, Pts.Count).ToList(); Closed = closed;
    }
    public List<V2> Pts { get; set; } = new List<V2>();
    /// <summary>Buckligkeit je Knoten; b != 0 rechnet den NACHFOLGENDEN Abschnitt
    /// von Knoten i als Bogen.</summary>
    public List<double> Bulges { get; set; } = new List<double>();
    public bool Closed { get; set; }
    public override string Kind => "Polylinie";
    /// <summary>
    /// Both lists are replaced so that a clone and its original never share storage.
    /// </summary>
    protected override void DeepCopy()
    {
        Pts = new List<V2>(Pts);
        Bulges = new List<double>(Bulges);
    }
    /// <summary>
    /// A bulge list shorter than the point list is allowed; missing entries count as straight.
    /// </summary>
    public double BulgeAt(int i) => i < Bulges.Count ? Bulges[i] : 0;
    /// <summary>
    /// An open polyline has n−1 segments and a closed one has n, because the last point connects
    /// back to the first; fewer than two points give none.
    /// </summary>
    public int SegmentCount => Pts.Count < 2 ? 0 : (Closed ? Pts.Count : Pts.Count - 1);
    public Prim Segment(int i)
    {
        // The modulo wraps the closing segment of a closed polyline back to Pts[0].
        V2 a = Pts[i], b = Pts[(i + 1) % Pts.Count];
        double bg = BulgeAt(i);
        // A near-zero bulge or coincident endpoints yield a straight segment, which avoids
        // building a degenerate arc.
        if (Math.Abs(bg) < 1e-12 || a.Near(b, 1e-12))
        {
            return new SegP(a, b);
        }

        var (c, r) = Geo.BulgeArc(a, b, bg);
        // The arc starts at the angle of a seen from the centre, and its signed sweep is derived
        // from the bulge.
        return new ArcP(c, r, (a - c).Angle, Geo.SweepFromBulge(bg));
    }
    public override IEnumerable<Prim> Prims()
    {
        for (int i = 0; i < SegmentCount; i++)
            yield return Segment(i);
    }
    public override void Transform(Affine m)
    {
        for (int i = 0; i < Pts.Count; i++)
        {
            Pts[i] = m.Apply(Pts[i]);
        }

        // Mirroring reverses the turning direction of every arc, so each bulge changes sign while
        // the points themselves are only mapped.
        if (m.Mirrors)
        {
            for (int i = 0; i < Bulges.Count; i++)
            {
                Bulges[i] = -Bulges[i];
            }
        }
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        foreach (V2 p in Pts)
            yield return new SnapPoint(p, SnapKind.Endpoint);
        // Each segment adds its midpoint snap, and arc segments also add their centre.
        foreach (Prim s in Prims())
        {
            yield return new SnapPoint(s.PointAt(0.5), SnapKind.Midpoint);
            if (s is ArcP a)
                yield return new SnapPoint(a.C, SnapKind.Center);
        }
    }
    /// <summary>
    /// The grips are a copy of the vertices, and each bulge stays attached to its index, so
    /// dragging a vertex reshapes the arcs next to it.
    /// </summary>
    public override List<V2> Grips() => new List<V2>(Pts);
    public override void MoveGrip(int i, V2 p)
    {
        // Out-of-range indexes are ignored rather than throwing.
        if (i >= 0 && i < Pts.Count)
        {
            Pts[i] = p;
        }
    }

    /// <summary>Polylinienlänge inkl. Bogenabschnitten.</summary>
    public double Length => Prims().Sum(p => p.Length);
    /// <summary>Polygonfläche (nur geschlossen sinnvoll), mit Bogenanteilen.</summary>
    public double Area()
    {
        // Open polylines, and those with fewer than two points, report zero area.
        if (!Closed || Pts.Count < 2)
        {
            return 0;
        }

        // The signed polygon area of the vertices is corrected per arc segment by the
        // circular-segment area, which is signed by the sweep direction; the final absolute value
        // makes the result independent of vertex order.
        double a = PrimMath.SignedArea(Pts);
        for (int i = 0; i < SegmentCount; i++)
        {
            if (Segment(i) is ArcP arc)
            {
                double th = Math.Abs(arc.Sweep);
                // Example: a semicircular segment with R=1 has θ=π, which adds 1·1/2·(π−0)=π/2
                // with the sign of the sweep.
                a += Math.Sign(arc.Sweep) * arc.R * arc.R / 2 * (th - Math.Sin(th));
            }
        }

        return Math.Abs(a);
    }
}

// ---------------------------------------------------------------------------
//  Ellipse: Mittelpunkt + Großachsen-Vektor + Radiusverhältnis,
//  Start-/Endparameter je nachdem, ob eine Vollellipse vorliegt oder eine Ellipsenkurve.
// ---------------------------------------------------------------------------
public sealed class EllipseEnt : Entity
{
    public EllipseEnt() { }
    public V2 C { get; set; }
    /// <summary>Großachsen-Endpunkt relativ zu C (Richtung + Länge der Großhalbachse).</summary>
    public V2 Major { get; set; }
    /// <summary>
    /// This ratio scales the minor half-axis relative to the length of Major.
    /// </summary>
    public double Ratio { get; set; } = 0.5;
    /// <summary>Startparameter der Ellipsenkurve.</summary>
    public double T0 { get; set; }
    /// <summary>
    /// The default range of 0 to 2π makes a new ellipse a full one.
    /// </summary>
    public double T1 { get; set; } = Math.PI * 2;
    /// <summary>
    /// The ellipse counts as full when its parameter range reaches 2π within a tolerance of 1e-9.
    /// </summary>
    public bool IsFull => Math.Abs(T1 - T0) >= Math.PI * 2 - 1e-9;
    public override string Kind => "Ellipse";
    public V2 Minor => Major.Perp * Ratio;

    /// <summary>
    /// At t=0 this gives C+Major, and at t=π/2 it gives C+Minor.
    /// </summary>
    public V2 PointAt(double t) => C + Major * Math.Cos(t) + Minor * Math.Sin(t);

    /// <summary>Überstrichener Parameterbereich von T0 nach T1.</summary>
    public double Span => IsFull ? Math.PI * 2 : Geo.Norm(T1 - T0) is var s && s < 1e-12 ? Math.PI * 2 : s;

    public override IEnumerable<Prim> Prims()
    {
        // The curve is approximated by straight segments, about one per π/48 of parameter and
        // never fewer than 16; a full ellipse gets 96 and a half ellipse 48.
        int n = Math.Max(16, (int)Math.Ceiling(Span / (Math.PI / 48)));
        V2 q = PointAt(T0);
        for (int i = 1; i <= n; i++)
        {
            V2 p = PointAt(T0 + Span * i / n);
            yield return new SegP(q, p);
            q = p;
        }
    }
    public override void Transform(Affine m)
    {
        C = m.Apply(C);
        // Only the axis vector is transformed; Ratio is kept, so the minor axis follows from the
        // new Major.
        Major = m.ApplyVector(Major);
        // For partial curves, the range is negated and swapped so that T0 to T1 still describes
        // the same mirrored arc; full ellipses need no change.
        if (m.Mirrors && !IsFull)
        {
            (T0, T1) = (Geo.Norm(-T1), Geo.Norm(-T0));   // Durchlaufsinn kippt
        }
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(C, SnapKind.Center);
        for (int q = 0; q < 4; q++)                      // Achsen-Endpunkte
        {
            double t = q * Math.PI / 2;
            if (IsFull || Geo.OnArc(t, T0, Span, out _)) // Kurve: nur der tatsächlich überstrichene Bereich
            {
                yield return new SnapPoint(PointAt(t), SnapKind.Quadrant);
            }
        }
        if (!IsFull)
        {
            // End snaps exist only for a partial curve.
            yield return new SnapPoint(PointAt(T0), SnapKind.Endpoint);
            yield return new SnapPoint(PointAt(T0 + Span), SnapKind.Endpoint);
        }
    }
    /// <summary>
    /// Grip order: the centre, the major end, the minor end, the opposite major end and the
    /// opposite minor end.
    /// </summary>
    public override List<V2> Grips() => new List<V2> { C, C + Major, C + Minor, C - Major, C - Minor };
    public override void MoveGrip(int i, V2 p)
    {
        switch (i)
        {
            case 0: C = p; break;
            case 1:
            case 3:
                // The absolute minor half-length is recorded before Major changes and is then
                // preserved. For example, a major length of 4 with Ratio 0.5 gives a minor of 2;
                // dragging the major to length 8 makes Ratio 0.25. A near-zero Major keeps the old
                // ratio.
                double halfMinor = Minor.Length;
                Major = i == 1 ? p - C : C - p;
                Ratio = Major.Length < 1e-9 ? Ratio : halfMinor / Major.Length;
                break;
            default:
                // The minor grips set the ratio to p's distance from the major axis line divided
                // by the major length; for example, length 4 and an offset of 1 give 0.25. The
                // floors keep the ratio positive and avoid division by zero.
                Ratio = Math.Max(1e-6, Math.Abs((p - C).Dot(Major.Perp.Normalized())) / Math.Max(1e-9, Major.Length));
                break;
        }
    }
}

// ---------------------------------------------------------------------------
//  Punkt und Text
// ---------------------------------------------------------------------------
public sealed class PointEnt : Entity
{
    public PointEnt() { }
    public PointEnt(V2 p) { P = p; }
    public V2 P { get; set; }
    public override string Kind => "Punkt";
    public override IEnumerable<Prim> Prims()
    {
        // A zero-length segment lets the base bounds, distance and box tests treat the point like
        // any other geometry.
        yield return new SegP(P, P);
    }
    public override void Transform(Affine m)
    {
        P = m.Apply(P);
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(P, SnapKind.Node);
    }
    public override List<V2> Grips() => new List<V2> { P };
    public override void MoveGrip(int i, V2 p)
    {
        // The index is ignored, since the point has only one grip.
        P = p;
    }
}

/// <summary>Text mit vereinfachter Schriftgeometrie.</summary>
public sealed class TextEnt : Entity
{
    /// <summary>Breite einer Zeile bei gegebener Zeichenhöhe.</summary>
    public static Func<string, double, double> Measure { get; set; } = (s, h) => s.Length * h * 0.68;
    /// <summary>
    /// This constant matches the factor in the default Measure, but Measure can be replaced
    /// independently of it.
    /// </summary>
    public const double CharWidth = 0.68;
    public const double LineSpacing = 1.6;
    public V2 P { get; set; }
    public string Value { get; set; } = "";
    public double Height { get; set; } = 2.5;
    public double Rotation { get; set; }
    public TextAlign Align { get; set; }
    public TextEnt() { }
    public override string Kind => "Text";
    /// <summary>
    /// Carriage returns are dropped before splitting on line feeds, so CRLF and LF text both split
    /// the same way; an empty Value gives one empty line.
    /// </summary>
    public string[] Lines => Value.Replace("\r", "").Split('\n');
    public (double, double, double, double) LocalBox()
    {
        string[] l = Lines;
        // Split always returns at least one element, so Max never sees an empty sequence.
        double w = l.Max(t => Measure(t, Height));
        // The alignment shifts the box left: by half the width for Center and by the full width
        // for Right.
        double x = Align == TextAlign.Center ? -w / 2 : Align == TextAlign.Right ? -w : 0;
        // The box reaches one Height above the insertion point, and below it by the line spacing
        // per extra line plus a quarter-height descent; two lines at Height 2.5 give y1 = −2.5·1.6
        // − 0.625 = −4.625.
        double y0 = Height, y1 = -(l.Length - 1) * Height * LineSpacing - Height * .25;
        return (x, y1, x + w, y0);
    }
    public V2[] Outline()
    {
        var (x0, y0, x1, y1) = LocalBox();
        V2[] o = new[] { new V2(x0, y0), new V2(x1, y0), new V2(x1, y1), new V2(x0, y1) };
        for (int i = 0; i < 4; i++)
        {
            // Each local corner is rotated by Rotation about the origin and then offset by the
            // insertion point P.
            o[i] = P + o[i].Rotate(Rotation);
        }

        return o;
    }
    public override IEnumerable<Prim> Prims()
    {
        V2[] o = Outline();
        for (int i = 0; i < 4; i++)
            yield return new SegP(o[i], o[(i + 1) % 4]);
    }
    public override double Distance(V2 p)
    {
        // Points inside the rotated outline count as distance 0, so picking anywhere on the text
        // hits it, not only near its border.
        return PrimMath.InPolygon(Outline(), p) ? 0 : base.Distance(p);
    }
    public override void Transform(Affine m)
    {
        // The rotation is recomputed from the transformed unit direction of the text baseline.
        V2 ax = m.ApplyVector(V2.Polar(Rotation, 1));
        P = m.Apply(P);
        Height *= m.Scale;
        if (m.Mirrors)
        {
            // Under mirroring, the direction is reversed so the text still reads forwards, and
            // Left and Right alignment are swapped below.
            ax = -ax;
        }

        Rotation = Geo.Norm(ax.Angle);
        if (m.Mirrors)
        {
            // Center and any other alignment values stay unchanged.
            Align = Align == TextAlign.Left ? TextAlign.Right : Align == TextAlign.Right ? TextAlign.Left : Align;
        }
    }
    public override IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(P, SnapKind.Insertion);
    }
    public override List<V2> Grips() => new List<V2> { P };
    public override void MoveGrip(int i, V2 p)
    {
        P = p;
    }
}

/// <summary>
/// Eine Schraffur-Randkontur (HATCH) aus Knotenpunkten und Aufwölbungen.
/// </summary>
public sealed class HatchLoop
{
    public List<V2> Pts { get; set; } = new List<V2>();
    /// <summary>Aufwölbung je Knoten eines Kreisbogensatzes; 0 oder Liste kürzer = gerade.</summary>
    public List<double> Bulges { get; set; } = new List<double>();

    /// <summary>
    /// Both lists are copied so the clone can be edited independently.
    /// </summary>
    public HatchLoop Clone() => new HatchLoop
    {
        Pts = new List<V2>(Pts),
        Bulges = new List<double>(Bulges),
    };

    /// <summary>Randkontur als geschlossene Polylinie (für Flächenlage, Schraffur, Messung).</summary>
    public PolyEnt AsPoly() => new PolyEnt { Pts = new List<V2>(Pts), Bulges = new List<double>(Bulges), Closed = true };

    /// <summary>Polylinige Rasterisierung der Randkontur; der Rückkehrpunkt wird abgeschnitten.</summary>
    public List<V2> Flatten()
    {
        // The loop is converted to a closed polyline and flattened; a final point equal to the
        // first within 1e-9 is removed, so each vertex appears only once.
        List<V2> p = new List<V2>(PrimMath.Flatten(AsPoly().Prims(), Math.PI / 48));
        if (p.Count > 1 && p[0].Near(p[p.Count - 1], 1e-9))
        {
            p.RemoveAt(p.Count - 1);
        }

        return p;
    }
}
