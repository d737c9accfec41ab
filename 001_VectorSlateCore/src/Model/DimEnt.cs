using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

/// <summary>Bemaßung (Linear, Aligned, Radius, Durchmesser, Winkel) – assoziativ, den Wert rechnet
/// der Kern neu ausgehend von den Punkten.</summary>
public sealed class DimEnt : Entity
{
    /// <summary>Die aktuell gültige Bemaßungs-Variable, mit der die Bemaßungen dargestellt werden.</summary>
    public static DimStyle CurrentStyle { get; set; } = new();
    public DimKind Type    { get; set; }
    public V2 P1 { get; set; }
    public V2 P2 { get; set; }
    public V2 P3 { get; set; }     // Scheitel (Winkel)
    public V2 Loc { get; set; }    // Maßlinienposition (Winkel: Bogenseite)
    public double Rotation { get; set; }
    /// <summary>Bemaßungstext: "" = Wert, sonst erscheint "<>" im Text als der Maßtext
    /// (R<>, <>°, Ø<> …) bzw. der Text wird direkt verwendet.</summary>
    public string TextOverride { get; set; } = "";

    public override string Kind => Type switch
    {
        DimKind.Linear   => "Bemaßung linear", DimKind.Aligned => "Bemaßung ausgerichtet",
        DimKind.Radius   => "Bemaßung Radius", DimKind.Diameter => "Bemaßung Durchmesser",
        _                => "Bemaßung Winkel" };

    /// <summary>Reiner Messwert: Länge für Linear/Aligned·Radius/Durchmesser, Winkel in Grad.
    /// Gleichbleibend, egal wie das Maßbild gerade skaliert ist.</summary>
    public double Measurement => Type switch
    {
        DimKind.Linear   => System.Math.Abs((P2 - P1).Dot(V2.Polar(Rotation, 1))),
        DimKind.Aligned  => P1.DistanceTo(P2),
        DimKind.Radius   => P1.DistanceTo(P2),
        DimKind.Diameter => 2 * P1.DistanceTo(P2),
        _                => Geo.Deg(AngularArc().Sweep)
    };

    /// <summary>Der am Maßbild stehende Text – entweder der formatierte Messwert oder die eigene
    /// Beschriftung aus <see cref="TextOverride"/>, in der "&lt;&gt;" als die Maßzahl gilt.</summary>
    public string DisplayText(DimStyle st)
    {
        string value = Type switch
        {
            DimKind.Radius   => "R" + st.Format(Measurement),
            DimKind.Diameter => "Ø" + st.Format(Measurement),
            DimKind.Angular  => st.Format(Measurement) + "°",
            _                => st.Format(Measurement)
        };
        return string.IsNullOrEmpty(TextOverride) ? value :
            TextOverride.Contains("<>") ? TextOverride.Replace("<>", value) : TextOverride;
    }

    /// <summary>Winkelmaß als der von der Messlinie gewählte Bogen.</summary>
    public ArcP AngularArc()
    {
        // Angles of both legs and of Loc, all measured from the vertex P1.
        double a0 = (P2 - P1).Angle, a1 = (P3 - P1).Angle, am = (Loc - P1).Angle;
        // The radius comes from the distance between Loc and the vertex. It is floored at 1e-9 so
        // that a Loc on the vertex still gives a non-zero arc.
        double R = System.Math.Max(1e-9, Loc.DistanceTo(P1)); 
        double cw01 = Geo.CcwDelta(a0, a1);
        // If Loc's direction lies within the sweep from leg P2 to leg P3, that arc is dimensioned.
        if (Geo.CcwDelta(a0, am) <= cw01) return new ArcP(P1, R, a0, cw01);
        double cw10 = Geo.CcwDelta(a1, a0);
        // Otherwise the complementary arc from leg P3 back to leg P2 is tried. Loc therefore
        // chooses between, say, 60° and 300°.
        if (Geo.CcwDelta(a1, am) <= cw10) return new ArcP(P1, R, a1, cw10);
        return new ArcP(P1, R, a0, cw01);                   // Fallback
    }

    protected override void DeepCopy()
    {
    }

    /// <summary>Die Bemaßung in Zeichnungswert zerlegt – Linien, Dreiecke, Text –: einheitlicher Kern
    /// der Zeichenroutine und der DXF-Ausgabe.</summary>
    public DimGraphics Build(DimStyle st)
    {
        var g = new DimGraphics();
        // Maßstab vervielfacht alle Abmessungen gemeinsam
        double s = st.Scale <= 0 ? 1 : st.Scale;
        double th = st.TextHeight * s, asz = st.ArrowSize * s, exo = st.ExtOffset * s,
               exe = st.ExtExtend * s, tg = st.TextGap * s;
        g.TextHeight = th;
        g.Text = DisplayText(st);
        // The text width is needed before layout because it decides whether the arrows fit inside.
        double tw = TextEnt.Measure(g.Text, th);
        switch (Type)
        {
            case DimKind.Linear:
            case DimKind.Aligned:
            {
                V2 dir = Type == DimKind.Aligned ? (P2 - P1).Normalized() : V2.Polar(Rotation, 1);
                V2 n = dir.Perp;
                // d1 and d2 are P1 and P2 moved along the normal onto the line through Loc. For
                // example, P1 (0,0), P2 (10,0), Loc (5,8) and Rotation 0 give d1 (0,8) and d2
                // (10,8).
                V2 d1 = P1 + n * (Loc - P1).Dot(n), d2 = P2 + n * (Loc - P2).Dot(n);
                Extension(g, P1, d1, exo, exe); Extension(g, P2, d2, exo, exe);
                double gap = d1.DistanceTo(d2);
                // When the feet coincide, u falls back to dir so there is no division by zero.
                V2 u = gap < 1e-12 ? dir : (d2 - d1) / gap;
                // The arrows go inside only if the gap holds two arrow lengths plus 30% of the
                // text width. With asz 2.5 and tw 10 that needs at least 8.
                if (gap >= 2 * asz + tw * 0.3)
                {
                    g.Lines.Add(new SegP(d1, d2));
                    g.Arrows.Add(Arrow(d1, -u, asz)); g.Arrows.Add(Arrow(d2, u, asz));
                }
                else                                        // zu eng: Pfeile nach außen, Bügel
                {
                    // The line runs two arrow lengths past each foot so the outward arrows have a
                    // tail.
                    g.Lines.Add(new SegP(d1 - u * (asz * 2), d2 + u * (asz * 2)));
                    g.Arrows.Add(Arrow(d1, u, asz)); g.Arrows.Add(Arrow(d2, -u, asz));
                }
                // The text stays centred between the feet even in the narrow layout.
                PlaceAlongLine(g, (d1 + d2) / 2, u, tg);
                break;
            }
            case DimKind.Radius:
            case DimKind.Diameter:
            {
                V2 c = P1;
                double r = P1.DistanceTo(P2);
                V2 vo = Loc - c;
                // Points toward Loc, or toward P2 when Loc sits on the centre.
                V2 u = vo.LengthSq < 1e-18 ? (P2 - c).Normalized() : vo.Normalized();
                // p is the circle point on Loc's side, and opp is diametrically opposite.
                V2 p = c + u * r, opp = c - u * r;
                if (vo.Length > r + 1e-9)                   // Text außerhalb: Ableger
                {
                    // The horizontal landing is one text height plus two gaps long.
                    double leg = th + tg * 2;
                    // Linkslage: Führungslinie nach links und der Text steht über ihr links an,
                    // spiegelbildlich zur Rechtslage
                    V2 side = u.X >= 0 ? new(1, 0) : new(-1, 0);
                    if (Type == DimKind.Diameter)
                    {
                        g.Lines.Add(new SegP(opp, Loc));
                        g.Arrows.Add(Arrow(opp, -u, asz));
                    }
                    else g.Lines.Add(new SegP(p, Loc));
                    // The arrow sits on the circle and points back toward the centre.
                    g.Arrows.Add(Arrow(p, -u, asz));
                    g.Lines.Add(new SegP(Loc, Loc + side * leg));
                    // The text is horizontal, centred over the landing and raised by the gap.
                    g.TextPos = Loc + side * (leg / 2) + new V2(0, tg);
                    g.TextAngle = 0;
                }
                else
                {
                    if (Type == DimKind.Diameter)
                    {
                        g.Lines.Add(new SegP(opp, p));
                        g.Arrows.Add(Arrow(opp, -u, asz));
                    }
                    else g.Lines.Add(new SegP(c, p));
                    // Inside the circle the arrow points outward onto the circle.
                    g.Arrows.Add(Arrow(p, u, asz));
                    PlaceAlongLine(g, Loc, u, tg);
                }
                break;
            }
            case DimKind.Angular:
            {
                var arc = AngularArc();
                V2 a0 = arc.Start, a1 = arc.End;
                ExtensionRadial(g, P1, P2, arc.R, exo, exe);
                ExtensionRadial(g, P1, P3, arc.R, exo, exe);
                g.Lines.Add(arc);
                g.Arrows.Add(Arrow(a0, -arc.Tangent(0), asz));      // Pfeile nach außen
                g.Arrows.Add(Arrow(a1, arc.Tangent(1), asz));
                V2 m = arc.PointAt(0.5), tan = arc.Tangent(0.5);
                PlaceAlongLine(g, m, tan, tg);   // Zahl über der Bogenmitte
                break;
            }
        }
        return g;
    }

    private static void Extension(DimGraphics g, V2 origin, V2 dimPoint, double exo, double exe)
    {
        V2 dd = dimPoint - origin;
        double dlen = dd.Length;
        if (dlen < 1e-9) return;
        V2 u = dd / dlen;
        // No extension line is drawn when the foot lies within the offset gap of the point.
        if (dlen <= exo) return;                    // Bezugspunkt liegt auf der Maßlinie
        g.Lines.Add(new SegP(origin + u * exo, dimPoint + u * exe));
    }

    /// <summary>Hilfslinie eines Winkels: vom Schenkelpunkt bis über den Bogen hinaus (Länge r + exe
    /// ab dem Scheitel). <paramref name="legPoint"/> gibt die Richtung des jeweiligen Schenkels.</summary>
    private static void ExtensionRadial(DimGraphics g, V2 vertex, V2 legPoint, double r, double exo, double exe)
    {
        V2 dd = legPoint - vertex;
        double dlen = dd.Length;
        if (dlen < 1e-9) return;
        V2 u = dd / dlen;
        // No extension is drawn when the arc already reaches the leg. Otherwise, with leg 10, exo
        // 1, r 20 and exe 2, the line runs from 11 to 22 from the vertex.
        if (r <= dlen + exo) return;                // Bogen liegt auf dem Schenkel
        g.Lines.Add(new SegP(legPoint + u * exo, vertex + u * (r + exe)));
    }

    /// <summary>Zahl mittig über der Maßlinie; eine Richtung nach links gekippt wird um 180°
    /// gedreht, sodass der Text immer lesbar von unten (bzw. von rechts) kommt.</summary>
    private static void PlaceAlongLine(DimGraphics g, V2 at, V2 dir, double gap)
    {
        double ang = dir.Angle;
        // Folds the angle into (-90°, 90°]: 135° becomes -45°, and -90° becomes 90°.
        if (ang > System.Math.PI / 2 + 1e-9) ang -= System.Math.PI;
        else if (ang <= -System.Math.PI / 2 + 1e-9) ang += System.Math.PI;
        // The offset is taken from the folded angle, so opposite directions place the text on the
        // same side.
        V2 n = V2.Polar(ang, 1).Perp;               // Offset immer nach oben von der Linie weg
        g.TextAngle = ang;
        g.TextPos = at + n * gap;
    }

    public static V2[] Arrow(V2 tip, V2 dir, double size)
    {
        // Returns a triangle made of the tip and two base corners, one size behind the tip and
        // size/3 wide. Size 3 gives a base 1 wide.
        V2 u = dir.Normalized(), baseP = tip - u * size;
        V2 w = u.Perp * (size / 6), half = w;
        return [tip, baseP + w, baseP - half];
    }

    public override System.Collections.Generic.IEnumerable<Prim> Prims()
    {
        // Uses the static CurrentStyle, so the outline follows whichever style is current rather
        // than a drawing's Dim.
        var g = Build(CurrentStyle);
        foreach (var l in g.Lines) yield return l;
        foreach (var t in g.Arrows)
        {
            yield return new SegP(t[0], t[1]);
            yield return new SegP(t[1], t[2]);
            yield return new SegP(t[2], t[0]);
        }
        // Textrahmen als vier Kanten
        double w = TextEnt.Measure(g.Text, g.TextHeight);
        var du = V2.Polar(g.TextAngle, 1); var dn = du.Perp;
        // TextPos is the bottom centre of the text, so the box extends half the width to each side
        // and one height along dn.
        var o = g.TextPos - du * (w / 2);
        var box = new[] { o, o + du * w, o + du * w + dn * g.TextHeight, o + dn * g.TextHeight };
        for (int i = 0; i < 4; i++) yield return new SegP(box[i], box[(i + 1) % 4]);
    }

    public override void Transform(Affine m)
    {
        // Das Maßbild folgt den Punkten und dreht sich mit. Sein Winkel wird aus dem
        // transformierten Richtungsvektor gewonnen.
        var dirv = m.ApplyVector(V2.Polar(Rotation, 1));
        P1 = m.Apply(P1); P2 = m.Apply(P2); P3 = m.Apply(P3); Loc = m.Apply(Loc);
        Rotation = dirv.Angle;
        // Mirroring reverses the turning sense. Swapping the legs keeps Loc inside the
        // counterclockwise sweep from P2 to P3.
        if (m.Mirrors && Type == DimKind.Angular) // Spiegelung kippt den Winkelsinn
            (P2, P3) = (P3, P2);
    }

    public override System.Collections.Generic.IEnumerable<SnapPoint> Snaps()
    {
        yield return new SnapPoint(P1, SnapKind.Node);
        if (Type is not (DimKind.Radius or DimKind.Diameter)) yield return new SnapPoint(P2, SnapKind.Node);
        yield return new SnapPoint(Loc, SnapKind.Node);
    }

    /// <summary>
    /// The list order defines the grip index i used by MoveGrip.
    /// </summary>
    public override System.Collections.Generic.List<V2> Grips() => Type switch
    {
        DimKind.Radius or DimKind.Diameter => [P1, Loc],
        DimKind.Angular                    => [P1, P2, P3, Loc],
        _                              => [P1, P2, Loc]
    };

    public override void MoveGrip(int i, V2 p)
    {
        switch (Type)
        {
            case DimKind.Radius or DimKind.Diameter:
                if (i == 0)                               // Mittelpunkt zieht die Bemaßung mit
                {
                    var dd = p - P1;
                    P1 = p; P2 += dd; Loc += dd;
                }
                else { Loc = p; double r = P1.DistanceTo(P2); P2 = P1 + (p - P1).Normalized() * r; }
                break;
            case DimKind.Angular:
                if (i == 0) P1 = p; else if (i == 1) P2 = p; else if (i == 2) P3 = p; else Loc = p;
                break;
            default:
                // Any index of 2 or higher moves Loc.
                if (i == 0) P1 = p; else if (i == 1) P2 = p; else Loc = p;
                break;
        }
    }
}
