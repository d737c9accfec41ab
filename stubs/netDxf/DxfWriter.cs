// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
using System.Globalization;
using System.Text;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf;

/// <summary>Writes ASCII DXF AC1015: HEADER, TABLES, BLOCKS, ENTITIES, OBJECTS, with unique hex handles.</summary>
internal sealed class DxfWriter
{
    readonly DxfDocument doc;
    readonly StringBuilder sb = new();
    readonly Dictionary<object, string> handles = new(ReferenceEqualityComparer.Instance);
    int next = 0x20;

    DxfWriter(DxfDocument doc) { this.doc = doc; }

    internal static void Write(DxfDocument doc, Stream stream)
    {
        var w = new DxfWriter(doc);
        var model = new Block("*Model_Space");
        var blocks = new List<Block> { model, new Block("*Paper_Space") };
        int n = 1;
        foreach (var d in doc.Entities.Dimensions)
        {
            var picture = Picture(d);
            if (!doc.BuildDimensionBlocks) continue;
            d.Block = new Block("*D" + n++);
            d.Block.Entities.AddRange(picture);
            blocks.Add(d.Block);
        }
        w.WriteTables(blocks);
        w.Section("BLOCKS", () =>
        {
            foreach (var b in blocks)
            {
                w.W(0, "BLOCK"); w.W(5, w.H()); w.W(330, w.H(b)); w.W(100, "AcDbEntity"); w.W(8, "0"); w.W(100, "AcDbBlockBegin");
                w.W(2, b.Name); w.W(70, b.Name.StartsWith("*D") ? 1 : 0); w.W(10, b.Origin); w.W(3, b.Name); w.W(1, "");
                foreach (var e in b.Entities) w.WriteEntity(e, w.H(b));
                w.W(0, "ENDBLK"); w.W(5, w.H()); w.W(330, w.H(b)); w.W(100, "AcDbEntity"); w.W(8, "0"); w.W(100, "AcDbBlockEnd");
            }
        });
        w.Section("ENTITIES", () => { foreach (var e in doc.Entities.All) w.WriteEntity(e, w.H(model)); });
        w.Section("OBJECTS", () =>
        {
            string root = w.H(), group = w.H();
            w.W(0, "DICTIONARY"); w.W(5, root); w.W(330, "0"); w.W(100, "AcDbDictionary"); w.W(281, 1); w.W(3, "ACAD_GROUP"); w.W(350, group);
            w.W(0, "DICTIONARY"); w.W(5, group); w.W(330, root); w.W(100, "AcDbDictionary"); w.W(281, 1);
        });
        w.W(0, "EOF");
        // The header comes last to learn $HANDSEED, the next free handle, and is put in front.
        var body = w.sb.ToString();
        w.sb.Clear();
        var hv = doc.DrawingVariables;
        // This stub writes only these few header variables, whereas netDxf writes the full set of
        // drawing variables held by the document.
        w.Section("HEADER", () =>
        {
            w.Var("$ACADVER", 1, "AC1015");
            w.Var("$DWGCODEPAGE", 3, "ANSI_1252");
            w.Var("$HANDSEED", 5, w.next.ToString("X"));
            w.Var("$INSUNITS", 70, (int)hv.InsUnits);
            w.Var("$LUNITS", 70, (int)hv.LUnits);
            w.Var("$LTSCALE", 40, hv.LtScale);
            w.Var("$TEXTSIZE", 40, hv.TextSize);
            w.Var("$LWDISPLAY", 290, hv.LwDisplay ? 1 : 0);
            w.Var("$CLAYER", 8, hv.CLayer ?? "0");
            w.Var("$LASTSAVEDBY", 1, hv.LastSavedBy ?? "");
        });
        var bytes = Encoding.ASCII.GetBytes(w.sb + body);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    // ---- group writing ----------------------------------------------------------------

    string H() => (next++).ToString("X");
    string H(object o) => handles.TryGetValue(o, out var h) ? h : handles[o] = H();

    /// <summary>Characters beyond ASCII are written as \U+XXXX, as AC1015 files do.</summary>
    void W(int code, string value)
    {
        sb.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        foreach (char ch in value ?? "")
            if (ch < 128) sb.Append(ch); else sb.Append("\\U+").Append(((int)ch).ToString("X4"));
        sb.Append("\r\n");
    }
    void W(int code, double value) => W(code, value.ToString("R", CultureInfo.InvariantCulture));
    void W(int code, int value) => W(code, value.ToString(CultureInfo.InvariantCulture));
    void W(int code, Vector2 p) { W(code, p.X); W(code + 10, p.Y); W(code + 20, 0.0); }
    void W(int code, Vector3 p) { W(code, p.X); W(code + 10, p.Y); W(code + 20, p.Z); }
    void Var(string name, int code, string value) { W(9, name); W(code, value); }
    void Var(string name, int code, int value) { W(9, name); W(code, value); }
    void Var(string name, int code, double value) { W(9, name); W(code, value); }

    void Section(string name, Action body)
    {
        W(0, "SECTION"); W(2, name);
        body();
        W(0, "ENDSEC");
    }

    // ---- tables -----------------------------------------------------------------------

    void WriteTables(List<Block> blocks)
    {
        Section("TABLES", () =>
        {
            Table("LTYPE", doc.Linetypes.ToList(), (t, lt) =>
            {
                Record("LTYPE", t, "AcDbLinetypeTableRecord", lt.Name, lt);
                W(3, lt.Description); W(72, 65); W(73, lt.Segments.Count); W(40, lt.Segments.Sum(s => Math.Abs(s.Length)));
                foreach (var s in lt.Segments) { W(49, s.Length); W(74, 0); }
            });
            Table("LAYER", doc.Layers.ToList(), (t, l) =>
            {
                Record("LAYER", t, "AcDbLayerTableRecord", l.Name, l, (l.IsFrozen ? 1 : 0) | (l.IsLocked ? 4 : 0));
                int ci = l.Color.Index is > 0 and < 256 ? l.Color.Index : 7;
                W(62, l.IsVisible ? ci : -ci);
                if (l.Color.UseTrueColor) W(420, Rgb(l.Color));
                W(6, l.Linetype == null || l.Linetype.IsByLayer || l.Linetype.IsByBlock ? "Continuous" : l.Linetype.Name);
                W(290, l.Plot ? 1 : 0);
                W(370, (int)l.Lineweight);
            });
            Table("STYLE", doc.TextStyles.ToList(), (t, s) =>
            {
                Record("STYLE", t, "AcDbTextStyleTableRecord", s.Name, s);
                // Height, width factor, oblique angle and last height are fixed values in this
                // stub, while netDxf writes the text style's own Height, WidthFactor and
                // ObliqueAngle.
                W(40, 0.0); W(41, 1.0); W(50, 0.0); W(71, 0); W(42, 2.5); W(3, s.Font); W(4, "");
            });
            Table("DIMSTYLE", doc.DimensionStyles.ToList(), (t, s) =>
            {
                Record("DIMSTYLE", t, "AcDbDimStyleTableRecord", s.Name, s);
                // Only these dimension style variables are written here; netDxf writes many more
                // of a DimensionStyle's settings, such as line and arrow blocks, colors and
                // tolerances.
                W(40, s.DimScaleOverall); W(41, s.ArrowSize); W(42, s.ExtLineOffset); W(44, s.ExtLineExtend);
                W(78, s.SuppressLinearTrailingZeros ? 8 : 0); W(79, s.SuppressAngularTrailingZeros ? 2 : 0);
                W(140, s.TextHeight); W(147, s.TextOffset); W(179, s.AngularPrecision); W(271, s.LengthPrecision); W(278, s.DecimalSeparator);
                var ts = doc.TextStyles[s.TextStyle?.Name ?? ""];
                if (ts != null) W(340, H(ts));
            });
            Table("BLOCK_RECORD", blocks, (t, b) => Record("BLOCK_RECORD", t, "AcDbBlockTableRecord", b.Name, b));
        });
    }

    void Table<T>(string name, List<T> items, Action<string, T> entry)
    {
        string t = H();
        W(0, "TABLE"); W(2, name); W(5, t); W(330, "0"); W(100, "AcDbSymbolTable"); W(70, items.Count);
        if (name == "DIMSTYLE") { W(100, "AcDbDimStyleTable"); W(71, 0); }
        foreach (var i in items) entry(t, i);
        W(0, "ENDTAB");
    }

    void Record(string type, string table, string subclass, string name, object o, int flags = 0)
    {
        // DIMSTYLE records carry their handle in group 105.
        W(0, type); W(type == "DIMSTYLE" ? 105 : 5, H(o)); W(330, table);
        W(100, "AcDbSymbolTableRecord"); W(100, subclass); W(2, name); W(70, flags);
    }

    static int Rgb(AciColor c) => (c.R << 16) | (c.G << 8) | c.B;

    // ---- entities ---------------------------------------------------------------------

    static readonly (int H, int V)[] Justify =
        [(0, 3), (1, 3), (2, 3), (0, 2), (1, 2), (2, 2), (0, 1), (1, 1), (2, 1), (0, 0), (1, 0), (2, 0), (3, 0), (4, 0), (5, 0)];

    void WriteEntity(EntityObject e, string owner)
    {
        string type = e switch
        {
            Line => "LINE", Circle => "CIRCLE", Arc => "ARC", Polyline2D => "LWPOLYLINE", Ellipse => "ELLIPSE", Point => "POINT",
            Text => "TEXT", MText => "MTEXT", Solid => "SOLID", Hatch => "HATCH",
            LinearDimension or AlignedDimension or RadialDimension or DiametricDimension or Angular3PointDimension => "DIMENSION",
            _ => null
        };
        // Entities of any type not named in the switch above are skipped silently in this stub,
        // while netDxf writes its other entity types too, such as Insert, Spline and
        // LwPolyline-based 3D polylines.
        if (type == null) return;
        e.Handle = H(e);
        W(0, type); W(5, e.Handle); W(330, owner); W(100, "AcDbEntity"); W(8, e.Layer?.Name ?? "0");
        if (e.Linetype != null && !e.Linetype.IsByLayer) W(6, e.Linetype.Name);
        if (e.Color != null && !e.Color.IsByLayer) W(62, e.Color.Index);
        if (e.Color is { UseTrueColor: true }) W(420, Rgb(e.Color));
        W(370, (int)e.Lineweight);
        switch (e)
        {
            case Line l:
                W(100, "AcDbLine"); W(10, l.StartPoint); W(11, l.EndPoint);
                break;
            case Circle c:
                W(100, "AcDbCircle"); W(10, c.Center); W(40, c.Radius);
                break;
            case Arc a:
                W(100, "AcDbCircle"); W(10, a.Center); W(40, a.Radius); W(100, "AcDbArc"); W(50, a.StartAngle); W(51, a.EndAngle);
                break;
            case Polyline2D p:
                // This stub writes no elevation, thickness, constant width or per-vertex widths,
                // which netDxf writes for a 2D polyline.
                W(100, "AcDbPolyline"); W(90, p.Vertexes.Count); W(70, p.IsClosed ? 1 : 0);
                foreach (var v in p.Vertexes)
                {
                    W(10, v.Position.X); W(20, v.Position.Y);
                    if (v.Bulge != 0) W(42, v.Bulge);
                }
                break;
            case Ellipse el:
            {
                // Groups 41/42 are parameters (eccentric angles); the end lies beyond the start.
                double t0 = 0, t1 = 2 * Math.PI;
                if (!el.IsFullEllipse)
                {
                    t0 = Vec.Ccw(0, el.ParamOf(el.StartAngle));
                    t1 = t0 + Vec.Ccw(t0, el.ParamOf(el.EndAngle));
                }
                W(100, "AcDbEllipse"); W(10, el.Center); W(11, Vec.Polar(Vec.Rad(el.Rotation), el.MajorAxis / 2));
                W(40, el.MinorAxis / el.MajorAxis); W(41, t0); W(42, t1);
                break;
            }
            case Point pt:
                W(100, "AcDbPoint"); W(10, pt.Position);
                break;
            case Text t:
            {
                var (h, v) = Justify[(int)t.Alignment];
                W(100, "AcDbText"); W(10, t.Position); W(40, t.Height); W(1, t.Value); W(50, t.Rotation); W(7, t.Style?.Name ?? "Standard");
                W(72, h);
                if (t.Alignment != TextAlignment.BaselineLeft) W(11, t.Position);
                W(100, "AcDbText"); W(73, v);
                break;
            }
            case MText m:
            {
                W(100, "AcDbMText"); W(10, m.Position); W(40, m.Height); W(41, m.RectangleWidth); W(71, (int)m.AttachmentPoint); W(72, 1);
                // Chunks of 250 characters: group 3 for all but the last, which is group 1.
                var s = m.Value ?? "";
                for (; s.Length > 250; s = s[250..]) W(3, s[..250]);
                W(1, s);
                W(7, m.Style?.Name ?? "Standard"); W(11, Vec.Polar(Vec.Rad(m.Rotation), 1)); W(73, 1); W(44, m.LineSpacingFactor);
                break;
            }
            case Solid so:
                W(100, "AcDbTrace"); W(10, so.FirstVertex); W(11, so.SecondVertex); W(12, so.ThirdVertex); W(13, so.FourthVertex);
                break;
            case Dimension d:
                WriteDim(d);
                break;
            case Hatch h:
                WriteHatch(h);
                break;
        }
    }

    void WriteDim(Dimension d)
    {
        var (kind, def, manual) = d switch
        {
            LinearDimension l => (0, l.DimLinePosition, false),
            AlignedDimension a => (1, a.DimLinePosition, false),
            DiametricDimension di => (3, di.CenterPoint.Times(2).Minus(di.ReferencePoint), di.TextPositionManuallySet),
            RadialDimension r => (4, r.CenterPoint, r.TextPositionManuallySet),
            Angular3PointDimension an => (5, an.ArcDefinitionPoint, false),
            _ => (6, default(Vector2), false)
        };
        W(100, "AcDbDimension");
        if (d.Block != null) W(2, d.Block.Name);
        W(10, def); W(11, d.TextMiddle); W(70, kind | 32 | (manual ? 128 : 0));
        if (!string.IsNullOrEmpty(d.UserText)) W(1, d.UserText);
        W(3, d.Style?.Name ?? "Standard");
        switch (d)
        {
            case LinearDimension l:
                W(100, "AcDbAlignedDimension"); W(13, l.FirstReferencePoint); W(14, l.SecondReferencePoint); W(50, l.Rotation); W(100, "AcDbRotatedDimension");
                break;
            case AlignedDimension a:
                W(100, "AcDbAlignedDimension"); W(13, a.FirstReferencePoint); W(14, a.SecondReferencePoint);
                break;
            case DiametricDimension di:
                W(100, "AcDbDiametricDimension"); W(15, di.ReferencePoint); W(40, 0.0);
                break;
            case RadialDimension r:
                W(100, "AcDbRadialDimension"); W(15, r.ReferencePoint); W(40, 0.0);
                break;
            case Angular3PointDimension an:
                W(100, "AcDb3PointAngularDimension"); W(13, an.StartPoint); W(14, an.EndPoint); W(15, an.CenterPoint);
                break;
        }
    }

    void WriteHatch(Hatch h)
    {
        var p = h.Pattern;
        bool solid = p.Fill == HatchFillType.SolidFill;
        // Each path is written as a polyline path from its Polyline2D edge.
        var loops = h.BoundaryPaths.Select(b => b.Edges.Select(e => e.ConvertTo()).OfType<Polyline2D>().FirstOrDefault()).Where(l => l != null).ToList();
        // Elevation and normal are fixed in this stub, while netDxf writes the hatch's own
        // Elevation and Normal.
        W(100, "AcDbHatch"); W(10, new Vector3(0, 0, 0)); W(210, new Vector3(0, 0, 1));
        W(2, p.Name); W(70, solid ? 1 : 0); W(71, h.Associative ? 1 : 0); W(91, loops.Count);
        foreach (var l in loops)
        {
            bool bulges = l.Vertexes.Any(v => v.Bulge != 0);
            W(92, 2); W(72, bulges ? 1 : 0); W(73, 1); W(93, l.Vertexes.Count);
            foreach (var v in l.Vertexes)
            {
                W(10, v.Position.X); W(20, v.Position.Y);
                if (bulges) W(42, v.Bulge);
            }
            W(97, 0);
        }
        W(75, 0); W(76, 1);
        if (!solid)
        {
            // Pattern lines are stored as drawn: turned by the hatch angle and scaled; the offset
            // (shift along the line, spacing across it) is turned into world coordinates.
            double s = p.Scale, rot = Vec.Rad(p.Angle);
            W(52, p.Angle); W(41, s); W(77, 0); W(78, p.LineDefinitions.Count);
            foreach (var ld in p.LineDefinitions)
            {
                double ang = ld.Angle + p.Angle;
                var o = Turn(ld.Origin, rot).Times(s);
                var d = Turn(ld.Delta, Vec.Rad(ang)).Times(s);
                // Group 79 is always zero here, so no dash items are written for a pattern line;
                // netDxf writes each line definition's dash pattern.
                W(53, ang); W(43, o.X); W(44, o.Y); W(45, d.X); W(46, d.Y); W(79, 0);
            }
        }
        W(98, 0);
    }

    static Vector2 Turn(Vector2 v, double a) => new(v.X * Math.Cos(a) - v.Y * Math.Sin(a), v.X * Math.Sin(a) + v.Y * Math.Cos(a));

    // ---- dimension pictures -----------------------------------------------------------

    /// <summary>The lines, arrowheads (SOLID) and text (MTEXT) of a dimension, drawn with its
    /// style; also sets the text middle written as group 11.</summary>
    static List<EntityObject> Picture(Dimension d)
    {
        var st = d.Style ?? new DimensionStyle("Standard");
        double sc = st.DimScaleOverall > 0 ? st.DimScaleOverall : 1, asz = st.ArrowSize * sc, exo = st.ExtLineOffset * sc,
               exe = st.ExtLineExtend * sc, th = st.TextHeight * sc, gap = st.TextOffset * sc;
        var g = new List<EntityObject>();
        T Pen<T>(T e) where T : EntityObject { e.Color = AciColor.ByBlock; e.Linetype = Linetype.ByBlock; e.Lineweight = Lineweight.ByBlock; g.Add(e); return e; }
        void Ln(Vector2 a, Vector2 b) => Pen(new Line(a, b));
        void Arrow(Vector2 tip, Vector2 dir)
        {
            var u = dir.Unit();
            Vector2 b = tip.Minus(u.Times(asz)), w = u.Perp().Times(asz / 6);
            Pen(new Solid(tip, b.Plus(w), b.Minus(w), b.Minus(w)));
        }
        void Ext(Vector2 from, Vector2 foot)
        {
            var dd = foot.Minus(from);
            if (dd.Length() <= exo) return;
            var u = dd.Unit();
            Ln(from.Plus(u.Times(exo)), foot.Plus(u.Times(exe)));
        }
        void Label(string text, Vector2 at, double ang)
        {
            d.TextMiddle = at;
            if (text.Length > 0) Pen(new MText(at, th, 0, st.TextStyle) { AttachmentPoint = MTextAttachmentPoint.MiddleCenter, Rotation = Vec.Deg(ang), Value = text });
        }
        // Text above a line through 'at', turned to read from below or from the right.
        void Along(string text, Vector2 at, double ang)
        {
            ang = Math.IEEERemainder(ang, 2 * Math.PI);
            if (ang > Math.PI / 2 + 1e-9) ang -= Math.PI;
            else if (ang <= -Math.PI / 2 + 1e-9) ang += Math.PI;
            Label(text, at.Plus(Vec.Polar(ang, 1).Perp().Times(gap + th / 2)), ang);
        }
        string Num(double v, int prec, bool suppress)
        {
            var s = v.ToString("F" + Math.Clamp(prec, 0, 8), CultureInfo.InvariantCulture);
            if (suppress && s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
            return s.Replace(".", st.DecimalSeparator.ToString());
        }
        // "<>" in the override stands for the measurement; a single space hides the text.
        string Txt(string measured) => d.UserText is null or "" or "<>" ? measured : d.UserText == " " ? "" : d.UserText.Replace("<>", measured);

        switch (d)
        {
            case LinearDimension or AlignedDimension:
            {
                Vector2 p1, p2, pos, dir;
                if (d is LinearDimension l) { p1 = l.FirstReferencePoint; p2 = l.SecondReferencePoint; pos = l.DimLinePosition; dir = Vec.Polar(Vec.Rad(l.Rotation), 1); }
                else { var a = (AlignedDimension)d; p1 = a.FirstReferencePoint; p2 = a.SecondReferencePoint; pos = a.DimLinePosition; dir = p2.Minus(p1).Unit(); }
                var n = dir.Perp();
                Vector2 d1 = p1.Plus(n.Times(pos.Minus(p1).Dot(n))), d2 = p2.Plus(n.Times(pos.Minus(p2).Dot(n)));
                Ext(p1, d1); Ext(p2, d2); Ln(d1, d2);
                var u = d2.Minus(d1).Length() < 1e-12 ? dir : d2.Minus(d1).Unit();
                Arrow(d1, u.Times(-1)); Arrow(d2, u);
                Along(Txt(Num(Math.Abs(p2.Minus(p1).Dot(dir)), st.LengthPrecision, st.SuppressLinearTrailingZeros)), d1.Plus(d2).Times(0.5), dir.Angle());
                break;
            }
            case CircleDimension cd:
            {
                bool dia = d is DiametricDimension;
                var (c, rp, t) = (cd.CenterPoint, cd.ReferencePoint, cd.TextReferencePoint);
                double rad = rp.Minus(c).Length();
                var u = rp.Minus(c).Unit();
                bool outside = t.Minus(c).Length() > rad + 1e-9;
                if (dia) { var o = c.Minus(u.Times(rad)); Ln(o, rp); Arrow(o, u.Times(-1)); }
                else if (!outside) Ln(c, rp);
                if (outside) Ln(rp, t);
                // Inside, the arrow points onto the circle; from outside it points back to the centre.
                Arrow(rp, outside ? u.Times(-1) : u);
                Label(Txt((dia ? "%%c" : "R") + Num(dia ? 2 * rad : rad, st.LengthPrecision, st.SuppressLinearTrailingZeros)), t, 0);
                break;
            }
            case Angular3PointDimension an:
            {
                var c = an.CenterPoint;
                double r = an.ArcDefinitionPoint.Minus(c).Length(), a0 = an.StartPoint.Minus(c).Angle(), a1 = an.EndPoint.Minus(c).Angle(),
                       am = an.ArcDefinitionPoint.Minus(c).Angle(), s0 = a0, sw = Vec.Ccw(a0, a1);
                // The arc point picks the angle: from start to end, or the one from end to start.
                if (Vec.Ccw(a0, am) > sw) { s0 = a1; sw = Vec.Ccw(a1, a0); }
                Pen(new Arc(c, r, Vec.Deg(s0), Vec.Deg(s0 + sw)));
                foreach (var q in new[] { an.StartPoint, an.EndPoint })
                {
                    var dq = q.Minus(c);
                    if (dq.Length() > 1e-12 && r > dq.Length() + exo) Ln(q.Plus(dq.Unit().Times(exo)), c.Plus(dq.Unit().Times(r + exe)));
                }
                Arrow(c.Plus(Vec.Polar(s0, r)), Vec.Polar(s0 - Math.PI / 2, 1));
                Arrow(c.Plus(Vec.Polar(s0 + sw, r)), Vec.Polar(s0 + sw + Math.PI / 2, 1));
                double mid = s0 + sw / 2;
                Along(Txt(Num(Vec.Deg(sw), st.AngularPrecision, st.SuppressAngularTrailingZeros) + "%%d"), c.Plus(Vec.Polar(mid, r)), mid + Math.PI / 2);
                break;
            }
        }
        return g;
    }
}
