// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Units;

namespace netDxf;

/// <summary>Reads ASCII and binary DXF into a DxfDocument.</summary>
internal sealed class DxfReader
{
    static readonly byte[] Sentinel = Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x1a\0");

    readonly DxfDocument doc = new(DxfVersion.AutoCad2000);
    readonly Dictionary<string, Block> blocks = new(StringComparer.OrdinalIgnoreCase);
    readonly List<(Insert, string)> inserts = new();
    readonly List<(Dimension, string)> dimensions = new();
    DxfVersion version;

    // ---- version check and group pairs ------------------------------------------------

    internal static DxfVersion CheckVersion(Stream stream, out bool binary)
    {
        var data = ReadAll(stream);
        binary = IsBinary(data);
        // Whatever cannot be read as DXF groups has no known version.
        try { return VersionOf(Pairs(data, binary, Encoding.Latin1)); }
        catch (Exception) { return DxfVersion.Unknown; }
    }

    static byte[] ReadAll(Stream s)
    {
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    static bool IsBinary(byte[] d) => d.Length >= Sentinel.Length && d.AsSpan(0, Sentinel.Length).SequenceEqual(Sentinel);

    /// <summary>$ACADVER of the HEADER section.</summary>
    static DxfVersion VersionOf(IEnumerable<(int Code, string Value)> pairs)
    {
        bool next = false;
        foreach (var (c, v) in pairs)
        {
            if (next)
                return v.Trim() switch
                {
                    "AC1009" => DxfVersion.AutoCad12, "AC1012" => DxfVersion.AutoCad13, "AC1014" => DxfVersion.AutoCad14,
                    "AC1015" => DxfVersion.AutoCad2000, "AC1018" => DxfVersion.AutoCad2004, "AC1021" => DxfVersion.AutoCad2007,
                    "AC1024" => DxfVersion.AutoCad2010, "AC1027" => DxfVersion.AutoCad2013, "AC1032" => DxfVersion.AutoCad2018,
                    _ => DxfVersion.Unknown
                };
            if (c == 9 && v.Trim() == "$ACADVER") next = true;
            else if (c == 0 && v.Trim() == "ENDSEC") break;
        }
        return DxfVersion.Unknown;
    }

    static IEnumerable<(int Code, string Value)> Pairs(byte[] data, bool binary, Encoding enc) =>
        binary ? BinaryPairs(data, enc) : AsciiPairs(enc.GetString(data));

    static IEnumerable<(int, string)> AsciiPairs(string text)
    {
        var lines = text.Split('\n');
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            var c = lines[i].Trim();
            if (!int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new InvalidDataException($"Zeile {i + 1}: \"{c}\" ist kein DXF-Gruppencode.");
            var v = lines[i + 1].TrimEnd('\r');
            yield return (code, v);
            if (code == 0 && v.Trim() == "EOF") yield break;
        }
    }

    /// <summary>Binary groups: 2-byte codes (1 byte with escape 255 before R13), values typed by
    /// code range, converted to their ASCII spelling.</summary>
    static IEnumerable<(int, string)> BinaryPairs(byte[] d, Encoding enc)
    {
        int p = Sentinel.Length;
        bool wide = d.Length > p + 1 && d[p + 1] == 0;
        void Need(int n)
        {
            if (p + n > d.Length) throw new InvalidDataException("Binäres DXF endet mitten in einem Gruppenpaar.");
        }
        while (p < d.Length)
        {
            int code;
            Need(wide ? 2 : 1);
            if (wide) { code = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p)); p += 2; }
            else if ((code = d[p++]) == 255) { Need(2); code = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p)); p += 2; }
            string v;
            switch (code)
            {
                case >= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1010 and <= 1059:
                    Need(8); v = BinaryPrimitives.ReadDoubleLittleEndian(d.AsSpan(p)).ToString("R", CultureInfo.InvariantCulture); p += 8; break;
                case >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 279 or >= 370 and <= 389 or >= 400 and <= 409 or >= 1060 and <= 1070:
                    Need(2); v = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p)).ToString(CultureInfo.InvariantCulture); p += 2; break;
                case >= 90 and <= 99 or >= 420 and <= 429 or >= 440 and <= 459 or 1071:
                    Need(4); v = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p)).ToString(CultureInfo.InvariantCulture); p += 4; break;
                case >= 160 and <= 169:
                    Need(8); v = BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(p)).ToString(CultureInfo.InvariantCulture); p += 8; break;
                case >= 280 and <= 299:
                    Need(1); v = d[p++].ToString(CultureInfo.InvariantCulture); break;
                case >= 310 and <= 319 or 1004:
                    Need(1); int len = d[p++]; Need(len); v = Convert.ToHexString(d, p, len); p += len; break;
                default:
                    int end = Array.IndexOf(d, (byte)0, p);
                    if (end < 0) throw new InvalidDataException("Binäres DXF endet mitten in einem Text.");
                    v = enc.GetString(d, p, end - p); p = end + 1; break;
            }
            yield return (code, v);
            if (code == 0 && v == "EOF") yield break;
        }
    }

    // ---- document -----------------------------------------------------------------------

    internal static DxfDocument Read(Stream stream)
    {
        // Files of any $ACADVER are read here, including R12 and older or Unknown, whereas the
        // netDxf library does not load drawings older than AutoCAD 2000.
        var data = ReadAll(stream);
        bool binary = IsBinary(data);
        // Up to AC1018 strings are in the code page (ANSI_1252) with \U+XXXX for other characters; later UTF-8.
        var r = new DxfReader { version = VersionOf(Pairs(data, binary, Encoding.Latin1)) };
        var enc = r.version >= DxfVersion.AutoCad2007 ? Encoding.UTF8 : CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        var pairs = Pairs(data, binary, enc).Select(x => (x.Code, x.Code == 0 ? x.Value.Trim()
            : x.Value.Contains("\\U+") ? Unicode.Replace(x.Value, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()) : x.Value)).ToList();
        for (int i = 0; i + 1 < pairs.Count; i++)
        {
            if (pairs[i] != (0, "SECTION") || pairs[i + 1].Item1 != 2) continue;
            string name = pairs[i + 1].Item2.Trim();
            int start = i + 2, end = start;
            while (end < pairs.Count && pairs[end] != (0, "ENDSEC")) end++;
            var sec = pairs.GetRange(start, end - start);
            switch (name)
            {
                case "HEADER": r.ReadHeader(sec); break;
                case "TABLES": r.ReadTables(Records(sec)); break;
                case "BLOCKS": r.ReadBlocks(Records(sec)); break;
                case "ENTITIES": r.ReadEntities(Records(sec)); break;
            }
            i = end;
        }
        foreach (var (ins, name) in r.inserts) ins.Block = r.blocks.GetValueOrDefault(name);
        foreach (var (dim, name) in r.dimensions) dim.Block = r.blocks.GetValueOrDefault(name);
        return r.doc;
    }

    static readonly Regex Unicode = new(@"\\U\+([0-9A-Fa-f]{4})");

    /// <summary>One record: the groups from a group 0 to the next.</summary>
    sealed class Rec
    {
        public Rec(string type) { Type = type; }
        public string Type { get; }
        public List<(int C, string V)> P { get; } = new();
        public bool Has(int c) => P.Exists(x => x.C == c);
        public string S(int c, string def = "") { foreach (var x in P) if (x.C == c) return x.V; return def; }
        public double D(int c, double def = 0) => S(c, null) is { } s ? Num(s) : def;
        public int I(int c, int def = 0) => S(c, null) is { } s ? Int(s) : def;
        public Vector2 V2(int c) => new(D(c), D(c + 10));
        public Vector3 V3(int c) => new(D(c), D(c + 10), D(c + 20));
        public IEnumerable<string> All(int c) => P.Where(x => x.C == c).Select(x => x.V);

        /// <summary>Repeated points: each group c starts one, c+10 and c+20 fill it.</summary>
        public List<Vector3> Pts(int c)
        {
            var l = new List<Vector3>();
            foreach (var (k, v) in P)
            {
                if (k == c) l.Add(new Vector3(Num(v), 0, 0));
                else if (l.Count > 0 && k == c + 10) l[^1] = l[^1] with { Y = Num(v) };
                else if (l.Count > 0 && k == c + 20) l[^1] = l[^1] with { Z = Num(v) };
            }
            return l;
        }
    }

    static double Num(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    static int Int(string s) => int.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);

    static List<Rec> Records(List<(int, string)> sec)
    {
        var res = new List<Rec>();
        foreach (var (c, v) in sec)
        {
            if (c == 0) res.Add(new Rec(v));
            else if (res.Count > 0) res[^1].P.Add((c, v));
        }
        return res;
    }

    /// <summary>
    /// Only seven header variables are taken; the rest of the HEADER section is ignored, whereas
    /// netDxf reads the full section into its drawing variables.
    /// </summary>
    void ReadHeader(List<(int C, string V)> sec)
    {
        var vars = new Dictionary<string, Rec>();
        Rec cur = null;
        foreach (var (c, v) in sec)
        {
            if (c == 9) vars[v.Trim()] = cur = new Rec(v.Trim());
            else cur?.P.Add((c, v));
        }
        var first = (string name) => vars.TryGetValue(name, out var r) && r.P.Count > 0 ? r.P[0].V : null;
        var hv = doc.DrawingVariables;
        if (first("$INSUNITS") is { } u) hv.InsUnits = (DrawingUnits)Int(u);
        if (first("$LUNITS") is { } lu) hv.LUnits = (LinearUnitType)Int(lu);
        if (first("$LTSCALE") is { } lt) hv.LtScale = Num(lt);
        if (first("$TEXTSIZE") is { } ts) hv.TextSize = Num(ts);
        if (first("$LWDISPLAY") is { } lw) hv.LwDisplay = Int(lw) != 0;
        if (first("$CLAYER") is { } cl) hv.CLayer = cl;
        if (first("$LASTSAVEDBY") is { } by) hv.LastSavedBy = by;
    }

    void ReadTables(List<Rec> recs)
    {
        foreach (var r in recs)
        {
            var name = r.S(2);
            switch (r.Type)
            {
                case "LTYPE":
                    doc.Linetypes.Add(new Linetype(name, r.All(49).Select(v => new LinetypeSimpleSegment(Num(v))), r.S(3)));
                    break;
                case "LAYER":
                {
                    var l = doc.Layers.Add(new Layer(name));
                    int f = r.I(70), ci = r.I(62, 7);
                    // A negative colour number means the layer is off.
                    l.IsVisible = ci >= 0;
                    l.Color = Color(r, Math.Abs(ci));
                    l.IsFrozen = (f & 1) != 0;
                    l.IsLocked = (f & 4) != 0;
                    l.Linetype = Lt(r.S(6, "Continuous"));
                    l.Plot = r.I(290, 1) != 0;
                    l.Lineweight = Lw(r.I(370, -3), Lineweight.Default);
                    break;
                }
                case "STYLE":
                    if (name.Length > 0) doc.TextStyles.Add(new TextStyle(name, r.S(3)));
                    break;
                case "DIMSTYLE":
                {
                    var s = doc.DimensionStyles.Add(new DimensionStyle(name));
                    s.DimScaleOverall = r.D(40, s.DimScaleOverall);
                    s.ArrowSize = r.D(41, s.ArrowSize);
                    s.ExtLineOffset = r.D(42, s.ExtLineOffset);
                    s.ExtLineExtend = r.D(44, s.ExtLineExtend);
                    s.TextHeight = r.D(140, s.TextHeight);
                    s.TextOffset = r.D(147, s.TextOffset);
                    s.LengthPrecision = (short)r.I(271, s.LengthPrecision);
                    s.AngularPrecision = (short)r.I(179, s.AngularPrecision);
                    s.DecimalSeparator = (char)r.I(278, s.DecimalSeparator);
                    s.SuppressLinearTrailingZeros = (r.I(78, s.SuppressLinearTrailingZeros ? 8 : 0) & 8) != 0;
                    s.SuppressAngularTrailingZeros = (r.I(79, s.SuppressAngularTrailingZeros ? 2 : 0) & 2) != 0;
                    break;
                }
            }
        }
    }

    void ReadBlocks(List<Rec> recs)
    {
        Block cur = null;
        for (int i = 0; i < recs.Count; i++)
        {
            var r = recs[i];
            if (r.Type == "BLOCK") blocks[r.S(2)] = cur = new Block(r.S(2)) { Origin = r.V3(10) };
            else if (r.Type == "ENDBLK") cur = null;
            else if (ReadEntity(recs, ref i) is { } e) cur?.Entities.Add(e);
        }
    }

    void ReadEntities(List<Rec> recs)
    {
        for (int i = 0; i < recs.Count; i++)
        {
            // Paper space entities (group 67 = 1) are not part of the drawing.
            bool paper = recs[i].I(67) == 1;
            // Paper space entities are dropped in this stub, whereas netDxf keeps them in the
            // document's paper space layout.
            if (ReadEntity(recs, ref i) is { } e && !paper) doc.Entities.Add(e);
        }
    }

    AciColor Color(Rec r, int index)
    {
        if (!r.Has(420)) return new AciColor((short)index);
        int v = r.I(420);
        return new AciColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    Linetype Lt(string name) => doc.Linetypes[name] ?? new Linetype(name, [], "");

    static Lineweight Lw(int v, Lineweight fallback) => Enum.IsDefined(typeof(Lineweight), v) ? (Lineweight)v : fallback;

    /// <summary>The entity of record i; POLYLINE and INSERT also take their VERTEX/ATTRIB records and SEQEND.</summary>
    EntityObject ReadEntity(List<Rec> recs, ref int i)
    {
        var r = recs[i];
        EntityObject e;
        switch (r.Type)
        {
            case "LINE": e = new Line(r.V2(10), r.V2(11)); break;
            case "CIRCLE": e = new Circle(r.V2(10), r.D(40)); break;
            case "ARC": e = new Arc(r.V2(10), r.D(40), r.D(50), r.D(51)); break;
            case "POINT": e = new Point(r.V2(10)); break;
            case "LWPOLYLINE":
            {
                var vs = new List<(double X, double Y, double B)>();
                foreach (var (c, v) in r.P)
                {
                    if (c == 10) vs.Add((Num(v), 0, 0));
                    else if (vs.Count > 0 && c == 20) vs[^1] = vs[^1] with { Y = Num(v) };
                    else if (vs.Count > 0 && c == 42) vs[^1] = vs[^1] with { B = Num(v) };
                }
                e = new Polyline2D(vs.Select(v => new Polyline2DVertex(new Vector2(v.X, v.Y), v.B)), (r.I(70) & 1) != 0);
                break;
            }
            case "POLYLINE":
            {
                var vs = new List<Rec>();
                while (i + 1 < recs.Count && recs[i + 1].Type == "VERTEX") vs.Add(recs[++i]);
                if (i + 1 < recs.Count && recs[i + 1].Type == "SEQEND") i++;
                // Spline frame control points (vertex flag 16) are not on the curve.
                vs.RemoveAll(v => (v.I(70) & 16) != 0);
                int f = r.I(70);
                if ((f & 8) != 0) e = new Polyline3D(vs.Select(v => v.V3(10)), (f & 1) != 0);
                else if ((f & (16 | 64)) == 0) e = new Polyline2D(vs.Select(v => new Polyline2DVertex(v.V2(10), v.D(42))), (f & 1) != 0);
                else e = new UnknownEntity();
                break;
            }
            case "ELLIPSE":
            {
                var mj = r.V2(11);
                double a = mj.Length(), t0 = r.D(41), t1 = r.D(42, 2 * Math.PI);
                var el = new Ellipse(r.V2(10), 2 * a, 2 * a * r.D(40, 1)) { Rotation = Vec.Deg(mj.Angle()) };
                if (!FullTurn(t1 - t0)) { el.StartAngle = el.AngleOf(t0); el.EndAngle = el.AngleOf(t1); }
                e = el;
                break;
            }
            case "SPLINE":
                e = new Spline(r.I(71, 3), r.Pts(10).ToArray(), r.All(41).Select(Num).ToArray(), r.All(40).Select(Num).ToArray(),
                    r.Pts(11).ToArray(), (r.I(70) & 1) != 0);
                break;
            case "TEXT":
            {
                int h = r.I(72), v = r.I(73);
                var al = h is >= 3 and <= 5 ? TextAlignment.Aligned + (h - 3) : h is >= 0 and <= 2 && v is >= 0 and <= 3 ? (TextAlignment)((3 - v) * 3 + h) : TextAlignment.BaselineLeft;
                Vector2 p10 = r.V2(10), p11 = r.Has(11) ? r.V2(11) : p10;
                var pos = al == TextAlignment.BaselineLeft ? p10 : al is TextAlignment.Aligned or TextAlignment.Fit ? p10.Plus(p11).Times(0.5) : p11;
                e = new Text(r.S(1), pos, r.D(40), Style(r)) { Rotation = r.D(50), Alignment = al };
                break;
            }
            case "MTEXT":
                e = new MText(r.V2(10), r.D(40), r.D(41), Style(r))
                {
                    // The direction vector (group 11) wins over the angle (group 50, degrees).
                    Rotation = r.Has(11) ? Vec.Deg(Vec.Ccw(0, r.V2(11).Angle())) : r.D(50),
                    AttachmentPoint = (MTextAttachmentPoint)Math.Clamp(r.I(71, 1), 1, 9),
                    LineSpacingFactor = r.D(44, 1),
                    Value = string.Concat(r.All(3)) + r.S(1)
                };
                break;
            case "DIMENSION": e = ReadDim(r); break;
            case "HATCH": e = ReadHatch(r); break;
            case "SOLID":
            case "TRACE":
            {
                Vector2 a = r.V2(10), b = r.V2(11), c = r.V2(12), d = r.Has(13) ? r.V2(13) : c;
                e = r.Type == "SOLID" ? new Solid(a, b, c, d) : new Trace(a, b, c, d);
                break;
            }
            case "LEADER": e = new Leader(r.Pts(10), doc.DimensionStyles[r.S(3, "Standard")]); break;
            case "INSERT":
            {
                var ins = new Insert { Position = r.V3(10), Scale = new Vector3(r.D(41, 1), r.D(42, 1), r.D(43, 1)), Rotation = r.D(50) };
                inserts.Add((ins, r.S(2)));
                // ATTRIB records that follow an INSERT are skipped, so the insert gets no
                // attributes, whereas netDxf reads them into the insert's attribute list.
                if (r.I(66) == 1)
                {
                    while (i + 1 < recs.Count && recs[i + 1].Type == "ATTRIB") i++;
                    if (i + 1 < recs.Count && recs[i + 1].Type == "SEQEND") i++;
                }
                e = ins;
                break;
            }
            // Entity types not handled above become an UnknownEntity, which still gets the common
            // properties below; netDxf leaves unsupported entity types out of the document
            // instead.
            default: e = new UnknownEntity(); break;
        }
        e.Handle = r.S(5, null);
        e.Layer = doc.Layers.Add(new Layer(r.S(8, "0")));
        e.Color = Color(r, r.I(62, 256));
        e.Linetype = Lt(r.S(6, "ByLayer"));
        e.Lineweight = Lw(r.I(370, -1), Lineweight.ByLayer);
        return e;
    }

    static bool FullTurn(double sweep) => Math.Abs(sweep) < 1e-10 || Math.Abs(Math.Abs(sweep) - 2 * Math.PI) < 1e-10;

    TextStyle Style(Rec r) => doc.TextStyles[r.S(7, "Standard")] ?? TextStyle.Standard;

    Dimension ReadDim(Rec r)
    {
        int t = r.I(70);
        bool manual = (t & 128) != 0;
        Dimension d = (t & 7) switch
        {
            0 => new LinearDimension { FirstReferencePoint = r.V2(13), SecondReferencePoint = r.V2(14), Rotation = r.D(50), DimLinePosition = r.V2(10) },
            1 => new AlignedDimension { FirstReferencePoint = r.V2(13), SecondReferencePoint = r.V2(14), DimLinePosition = r.V2(10) },
            2 => new Angular2LineDimension { StartFirstLine = r.V2(13), EndFirstLine = r.V2(14), StartSecondLine = r.V2(15), EndSecondLine = r.V2(10), ArcDefinitionPoint = r.V2(16) },
            // Diameter: 15 and 10 are opposite points on the circle.
            3 => new DiametricDimension { ReferencePoint = r.V2(15), CenterPoint = r.V2(10).Plus(r.V2(15)).Times(0.5), TextReferencePoint = r.V2(11), TextPositionManuallySet = manual },
            4 => new RadialDimension { CenterPoint = r.V2(10), ReferencePoint = r.V2(15), TextReferencePoint = r.V2(11), TextPositionManuallySet = manual },
            5 => new Angular3PointDimension { StartPoint = r.V2(13), EndPoint = r.V2(14), CenterPoint = r.V2(15), ArcDefinitionPoint = r.V2(10) },
            _ => new Dimension()
        };
        d.UserText = r.S(1);
        d.Style = doc.DimensionStyles[r.S(3, "Standard")];
        d.TextMiddle = r.V2(11);
        dimensions.Add((d, r.S(2)));
        return d;
    }

    Hatch ReadHatch(Rec r)
    {
        // Only the pattern name, scale and angle are taken, and the pattern's line definitions are
        // not read, whereas netDxf rebuilds them from the hatch record.
        var pattern = r.I(70) == 1 ? HatchPattern.Solid : new HatchPattern(r.S(2), [], "") { Scale = r.D(41, 1), Angle = r.D(52) };
        var p = r.P;
        int k = p.FindIndex(x => x.C == 91) + 1;
        // The boundary groups are read in order; an absent optional group gives its default.
        double N(int code, double def = 0) => k > 0 && k < p.Count && p[k].C == code ? Num(p[k++].V) : def;
        Vector2 Pt(int code) => new(N(code), N(code + 10));
        var paths = new List<HatchBoundaryPath>();
        int count = k > 0 ? Int(p[k - 1].V) : 0;
        for (int n = 0; n < count; n++)
        {
            int flags = (int)N(92);
            var edges = new List<EntityObject>();
            if ((flags & 2) != 0)
            {
                bool bulge = N(72) != 0;
                N(73);
                int nv = (int)N(93);
                var vs = new List<Polyline2DVertex>();
                for (int j = 0; j < nv; j++) vs.Add(new Polyline2DVertex(Pt(10), bulge ? N(42) : 0));
                edges.Add(new Polyline2D(vs, true));
            }
            else
            {
                int ne = (int)N(93);
                for (int j = 0; j < ne; j++)
                {
                    switch ((int)N(72))
                    {
                        case 1:
                            edges.Add(new Line(Pt(10), Pt(11)));
                            break;
                        case 2:
                        {
                            Vector2 c = Pt(10);
                            double rad = N(40), s = N(50), e = N(51);
                            // A clockwise edge has its angles mirrored.
                            if (N(73, 1) == 0) (s, e) = (360 - e, 360 - s);
                            edges.Add(Math.Abs(e - s) >= 360 - 1e-9 ? new Circle(c, rad) : new Arc(c, rad, s, e));
                            break;
                        }
                        case 3:
                        {
                            Vector2 c = Pt(10), mj = Pt(11);
                            double ratio = N(40), t0 = Vec.Rad(N(50)), t1 = Vec.Rad(N(51));
                            if (N(73, 1) == 0) (t0, t1) = (-t1, -t0);
                            var el = new Ellipse(c, 2 * mj.Length(), 2 * mj.Length() * ratio) { Rotation = Vec.Deg(mj.Angle()) };
                            if (!FullTurn(t1 - t0)) { el.StartAngle = el.AngleOf(t0); el.EndAngle = el.AngleOf(t1); }
                            edges.Add(el);
                            break;
                        }
                        case 4:
                        {
                            int deg = (int)N(94);
                            N(73);
                            bool periodic = N(74) != 0;
                            int nk = (int)N(95), nc = (int)N(96);
                            var knots = Enumerable.Range(0, nk).Select(_ => N(40)).ToArray();
                            var ctrl = new List<Vector3>();
                            var w = new List<double>();
                            for (int q = 0; q < nc; q++) { ctrl.Add(Pt(10).To3()); w.Add(N(42, 1)); }
                            // Fit data (group 97) exists in spline edges from AutoCAD 2010 on.
                            int nf = version >= DxfVersion.AutoCad2010 ? (int)N(97) : 0;
                            var fit = Enumerable.Range(0, nf).Select(_ => Pt(11).To3()).ToArray();
                            Pt(12); Pt(13);
                            edges.Add(new Spline(deg, ctrl.ToArray(), w.ToArray(), knots, fit, periodic));
                            break;
                        }
                    }
                }
            }
            int sources = (int)N(97);
            for (int q = 0; q < sources && k < p.Count && p[k].C == 330; q++) k++;
            paths.Add(new HatchBoundaryPath(edges));
        }
        return new Hatch(pattern, paths, r.I(71) != 0);
    }
}
