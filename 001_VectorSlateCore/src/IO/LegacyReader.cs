/*
 * Reads an ASCII DXF byte buffer into a Drawing and reports how many entities it could not use.
 * The text is split into (group code, value) pairs, then each SECTION…ENDSEC range is handed to
 * the header, layer-table, block-collection or entity handlers. Block definitions are kept as raw
 * pair lists and are only expanded when an INSERT or DIMENSION names them, recursing through
 * AddEntity with a composed transform. Old-style POLYLINE/VERTEX/SEQEND sequences are built across
 * several AddEntity calls through the static _poly field, which Read resets before parsing.
 */
using System.Globalization;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.IO;

/// <summary>
/// Einfacher Lesemodus für ASCII-DXF: Header-Variablen, Layertabelle, Blöcke samt INSERT
/// sowie LINE/CIRCLE/ARC/POINT/TEXT/LWPOLYLINE/POLYLINE/ELLIPSE/SOLID.
/// </summary>
internal static class LegacyReader
{
    public static DxfLoadResult Read(byte[] data, string version)
    {
        // Decoding must happen before splitting because lines are cut at '\n' and the '\r' of CRLF
        // files is stripped later.
        string raw = Decode(data);
        List<Pair> pairs = [];
        string[] lines = raw.Split('\n');
        // Code and value lines alternate, so the index normally advances by two; a non-numeric
        // code line shifts the pairing by one line and the scan resynchronises on the next integer
        // line.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                i--;  // keine Kodezeile: nur um eine Zeile weiterrücken
                continue;
            }
            pairs.Add(new Pair(code, lines[i + 1].TrimEnd('\r').Trim()));
        }
        if (pairs.Count == 0)
        {
            throw new InvalidDataException("Keine DXF-Daten gefunden.");
        }

        Drawing d = new();
        _poly = null;
        int skipped = 0;
        Dictionary<string, List<List<Pair>>> blocks = new(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < pairs.Count; k++)
        {
            // Only a code-0 "SECTION" directly followed by a code-2 name opens a section; pairs
            // outside sections are ignored.
            if (pairs[k].Code != 0 || pairs[k].Value != "SECTION" || k + 1 >= pairs.Count
                || pairs[k + 1].Code != 2)
            {
                continue;
            }
            string name = pairs[k + 1].Value;
            int start = k + 2, end = start;
            // Without a matching ENDSEC the section extends to the last pair.
            while (end < pairs.Count && !(pairs[end].Code == 0 && pairs[end].Value == "ENDSEC"))
            {
                end++;
            }
            // The section excludes both the SECTION/name pairs and the ENDSEC pair.
            List<Pair> section = pairs.GetRange(start, Math.Max(0, end - start));
            switch (name)
            {
                case "HEADER": Header(section, d); break;
                case "TABLES": Tables(section, d); break;
                case "BLOCKS": Blocks(section, blocks); break;
                case "ENTITIES":
                    foreach (List<Pair> e in Split(section))
                    {
                        // Top-level entities start with the identity transform, no parent INSERT
                        // and depth 0; each call returns how many entities it skipped.
                        skipped += AddEntity(e, d, blocks, Affine.Identity, null, 0);
                    }
                    break;
            }
            // Setting k to the ENDSEC index lets the loop increment step past it, so sections are
            // never scanned twice.
            k = end;
        }

        List<string> warnings = [];
        if (skipped > 0)
        {
            warnings.Add($"{skipped} Element(e) wurden übersprungen.");
        }
        return new DxfLoadResult(d, skipped, version, warnings);
    }

    private readonly record struct Pair(int Code, string Value);

    private static string Decode(byte[] data)
    {
        // UTF-8 is tried strictly so that invalid byte sequences throw instead of becoming
        // replacement characters.
        System.Text.UTF8Encoding strict = new(false, throwOnInvalidBytes: true);
        try
        {
            return strict.GetString(data);
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback cannot fail.
            return System.Text.Encoding.Latin1.GetString(data);
        }
    }

    /// <summary>
    /// Groups a flat pair list into records, each starting at a code-0 pair; pairs before the first
    /// code 0 are dropped because cur is still null.
    /// </summary>
    private static List<List<Pair>> Split(List<Pair> section)
    {
        List<List<Pair>> entities = [];
        List<Pair>? cur = null;
        foreach (Pair p in section)
        {
            if (p.Code == 0)
            {
                cur = [p];
                entities.Add(cur);
            }
            else
            {
                cur?.Add(p);
            }
        }
        return entities;
    }

    /// <summary>
    /// Returns the first pair with the given code that parses as an invariant-culture number,
    /// otherwise def; later duplicates of the code are ignored.
    /// </summary>
    private static double Num(List<Pair> e, int code, double def = 0)
    {
        foreach (Pair p in e)
        {
            if (p.Code == code && double.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
            {
                return dv;
            }
        }
        return def;
    }

    private static string Str(List<Pair> e, int code, string def = "")
    {
        foreach (Pair p in e)
        {
            if (p.Code == code)
            {
                return p.Value;
            }
        }
        return def;
    }

    private static void Header(List<Pair> s, Drawing d)
    {
        // A code-9 pair names a variable and the following pair is taken as its single value.
        for (int i = 0; i + 1 < s.Count; i++)
        {
            if (s[i].Code != 9)
            {
                continue;
            }
            Pair v = s[i + 1];
            switch (s[i].Value)
            {
                case "$LTSCALE":
                    if (double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double ls) && ls > 0)
                    {
                        d.LtScale = ls;
                    }
                    break;
                case "$TEXTSIZE":
                    if (double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double ht) && ht > 0)
                    {
                        d.TextHeight = ht;
                    }
                    break;
                case "$INSUNITS":
                    if (!int.TryParse(v.Value, out int u))
                    {
                        break;
                    }
                    // Unlisted unit codes fall back to millimetres, so 4 and also 3 or 7 all give
                    // DrawUnits.Millimeters.
                    d.Units = u switch { 0 => DrawUnits.Unitless, 1 => DrawUnits.Inches, 2 => DrawUnits.Feet,
                        5 => DrawUnits.Centimeters, 6 => DrawUnits.Meters, _ => DrawUnits.Millimeters };
                    break;
                case "$CLAYER":
                    d.CurrentLayer = v.Value;
                    break;
            }
        }
    }

    private static void Tables(List<Pair> s, Drawing d)
    {
        foreach (List<Pair> e in Split(s))
        {
            if (e[0].Value != "LAYER")
            {
                continue;
            }
            string n = Str(e, 2);
            if (n.Length == 0)
            {
                continue;
            }
            // A negative ACI colour marks a switched-off layer: -3 gives colour 3 and Visible
            // false, while 0 or a missing code 62 gives colour 7.
            int col = (int)Num(e, 62, 7);
            int flags = (int)Num(e, 70);
            Layer l = d.GetLayer(n);
            l.Color = CadColor.Aci(Math.Abs(col) is >= 1 and <= 255 ? Math.Abs(col) : 7);
            // Flag bit 1 hides the layer as well, and bit 4 locks it.
            l.Visible = col >= 0 && (flags & 1) == 0;
            l.Locked = (flags & 4) != 0;
            string lt = Str(e, 6, "Continuous");
            // Unknown line-type names are replaced by Continuous.
            l.LineType = LineTypes.Find(lt)?.Name ?? "Continuous";
        }
        // Keeps the current layer pointing at an existing layer, falling back to "0" when $CLAYER
        // named a layer absent from the table.
        if (d.FindLayer(d.CurrentLayer) == null)
        {
            d.CurrentLayer = "0";
        }
    }

    /// <summary>
    /// Collects each block's records under its name, case-insensitively; a later block with the
    /// same name replaces the earlier one, and records outside BLOCK…ENDBLK are dropped.
    /// </summary>
    private static void Blocks(List<Pair> s, Dictionary<string, List<List<Pair>>> blocks)
    {
        List<List<Pair>>? cur = null;
        foreach (List<Pair> e in Split(s))
        {
            if (e[0].Value == "BLOCK")
            {
                // The BLOCK entry leads the list: INSERT takes its base point (10/20).
                cur = [e];
                blocks[Str(e, 2)] = cur;
            }
            else if (e[0].Value == "ENDBLK")
            {
                cur = null;
            }
            else
            {
                cur?.Add(e);
            }
        }
    }

    /// <summary>
    /// Polyline under construction between a POLYLINE record and its SEQEND.
    /// </summary>
    private static PolyEnt? _poly;

    /// <summary>
    /// Converts one record into zero or more drawing entities transformed by m, and returns the
    /// number of records skipped, summed over any expanded block.
    /// </summary>
    private static int AddEntity(List<Pair> e, Drawing d, Dictionary<string, List<List<Pair>>> blocks,
        Affine m, List<Pair>? parentInsert, int depth)
    {
        V2 Pt(int cx, int cy) => new(Num(e, cx), Num(e, cy));
        string type = e[0].Value;
        Entity? ent = null;
        switch (type)
        {
            case "LINE":
                ent = new LineEnt(Pt(10, 20), Pt(11, 21));
                break;
            case "CIRCLE":
                ent = new CircleEnt(Pt(10, 20), Num(e, 40));
                break;
            case "ARC":
                ent = new ArcEnt(Pt(10, 20), Num(e, 40), Geo.Norm(Geo.Rad(Num(e, 50))), Geo.Norm(Geo.Rad(Num(e, 51))));
                break;
            case "POINT":
                ent = new PointEnt(Pt(10, 20));
                break;
            case "TEXT":
            {
                int ha = (int)Num(e, 72);
                // The second alignment point (11/21) is used only for centre, right or middle
                // alignment and only when code 11 is present; for ha = 2 with code 11 the text is
                // right-aligned at (11,21), otherwise it sits at (10,20).
                bool aligned = ha is 1 or 2 or 4 && e.Any(p => p.Code == 11);
                TextEnt t = new() { Value = Str(e, 1), Height = Num(e, 40, 2.5), Rotation = Geo.Rad(Num(e, 50)),
                    P = aligned ? Pt(11, 21) : Pt(10, 20),
                    Align = ha switch { 1 or 4 => TextAlign.Center, 2 => TextAlign.Right, _ => TextAlign.Left } };
                // Empty text is dropped without counting as skipped.
                if (t.Value.Length > 0)
                {
                    ent = t;
                }
                break;
            }
            case "LWPOLYLINE":
            {
                PolyEnt p = new() { Closed = ((int)Num(e, 70) & 1) != 0 };
                // Each code 10 starts a new vertex with Y = 0 and bulge 0; the following 20 and 42
                // fill in that vertex's Y and bulge.
                foreach (Pair pair in e)
                {
                    if (pair.Code == 10)
                    {
                        p.Pts.Add(new V2(double.Parse(pair.Value, CultureInfo.InvariantCulture), 0));
                        p.Bulges.Add(0);
                    }
                    else if (pair.Code == 20 && p.Pts.Count > 0)
                    {
                        p.Pts[^1] = p.Pts[^1] with { Y = double.Parse(pair.Value, CultureInfo.InvariantCulture) };
                    }
                    else if (pair.Code == 42 && p.Bulges.Count > 0)
                    {
                        p.Bulges[^1] = double.Parse(pair.Value, CultureInfo.InvariantCulture);
                    }
                }
                if (p.Pts.Count >= 2)
                {
                    ent = p;
                }
                break;
            }
            case "POLYLINE":
                // Style is taken from the POLYLINE record itself because the vertices carry no
                // layer or colour of their own.
                _poly = new PolyEnt { Closed = ((int)Num(e, 70) & 1) != 0 };
                Style(_poly, e, parentInsert);
                return 0;
            case "VERTEX":
                // Flag 16 marks a spline frame control point, which is not part of the drawn
                // outline.
                if (_poly != null && ((int)Num(e, 70) & 16) == 0)
                {
                    _poly.Pts.Add(Pt(10, 20));
                    _poly.Bulges.Add(Num(e, 42));
                }
                return 0;
            case "SEQEND":
                // Polylines with fewer than two vertices are discarded without being counted as
                // skipped.
                if (_poly != null && _poly.Pts.Count >= 2)
                {
                    _poly.Transform(m);
                    d.AddKeepLayer(_poly);
                }
                _poly = null;
                return 0;
            case "ELLIPSE":
                ent = new EllipseEnt { C = Pt(10, 20), Major = Pt(11, 21), Ratio = Num(e, 40, 1),
                    T0 = Num(e, 41), T1 = Num(e, 42, 2 * Math.PI) };
                break;
            case "SOLID":
            case "TRACE":
            {
                // DXF stores the last two SOLID corners in crossed order, so 13/23 is placed
                // before 12/22 to get an outline in walking order.
                List<V2> pts = [Pt(10, 20), Pt(11, 21), Pt(13, 23), Pt(12, 22)];
                // Equal third and fourth corners mean a triangle, and the duplicate is removed so
                // the loop has three points.
                if (pts[2].Near(pts[3], 1e-12))
                {
                    pts.RemoveAt(2);
                }
                ent = new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = pts, Bulges = pts.Select(_ => 0.0).ToList() } } };
                break;
            }
            case "INSERT":
            {
                string name = Str(e, 2);
                // Unknown block names and nesting deeper than eight levels each count as one
                // skipped entity, which also ends self-referencing blocks.
                if (depth > 8 || !blocks.TryGetValue(name, out List<List<Pair>>? bdef))
                {
                    return 1;
                }
                double sx = Num(e, 41, 1), sy = Num(e, 42, 1), rot = Geo.Rad(Num(e, 50));
                V2 ins = Pt(10, 20);
                // A zero X scale becomes 1, and a zero Y scale takes the X scale, so sx = 2, sy =
                // 0 gives uniform scale 2; a missing code 42 still defaults to 1.
                Affine ia = Affine.Translate(ins).After(Affine.Rotate(V2.Zero, rot)
                    .After(new(Math.Abs(sx) > 1e-12 ? sx : 1, 0, 0, Math.Abs(sy) > 1e-12 ? sy : (Math.Abs(sx) > 1e-12 ? sx : 1), 0, 0)));
                // Block contents are shifted by the negative of the block's base point from its
                // leading BLOCK record, then combined with the insert transform and the parent
                // matrix m.
                Affine child = m.After(ia).After(Affine.Translate(-new V2(Num(bdef[0], 10), Num(bdef[0], 20))));
                int n = 0;
                foreach (List<Pair> be in bdef)
                {
                    n += AddEntity(be, d, blocks, child, e, depth + 1);
                }
                return n;
            }
            case "DIMENSION":
            {
                string name = Str(e, 2);
                if (depth > 8 || !blocks.TryGetValue(name, out List<List<Pair>>? bdef))
                {
                    return 1;
                }
                int n = 0;
                foreach (List<Pair> be in bdef)
                {
                    // Dimension blocks are expanded with the parent matrix unchanged, with no
                    // insertion point, scale or rotation applied.
                    n += AddEntity(be, d, blocks, m, e, depth + 1);
                }
                return n;
            }
            // Structural and attribute records are passed over without counting as skipped, while
            // any other unknown type counts as one.
            case "ENDSEC":
            case "BLOCK":
            case "ATTRIB":
            case "ATTDEF":
            case "SECTION":
                return 0;
            default:
                return 1;
        }
        if (ent == null)
        {
            return 0;
        }
        Style(ent, e, parentInsert);
        ent.Transform(m);
        d.AddKeepLayer(ent);
        return 0;
    }

    private static void Style(Entity ent, List<Pair> e, List<Pair>? parentInsert)
    {
        ent.Layer = Str(e, 8, "0");
        int c = (int)Num(e, 62, 256);
        // Colour 256 (the default) and 0 both fall outside 1–255 and become ByLayer.
        ent.Color = c is >= 1 and <= 255 ? CadColor.Aci(c) : CadColor.ByLayer;
        string lt = Str(e, 6, "ByLayer");
        // ByBlock is treated as ByLayer, and unknown names become Continuous.
        ent.LineType = string.Equals(lt, "BYLAYER", StringComparison.OrdinalIgnoreCase)
            || string.Equals(lt, "BYBLOCK", StringComparison.OrdinalIgnoreCase)
            ? "ByLayer" : (LineTypes.Find(lt)?.Name ?? "Continuous");
        // Entities drawn on layer 0 inside a block take the INSERT's layer, and, if their colour
        // is ByLayer, the INSERT's explicit ACI colour.
        if (parentInsert != null && ent.Layer == "0")
        {
            ent.Layer = Str(parentInsert, 8, "0");
            int pc = (int)Num(parentInsert, 62, 256);
            if (ent.Color.IsByLayer && pc is >= 1 and <= 255)
            {
                ent.Color = CadColor.Aci(pc);
            }
        }
    }
}
