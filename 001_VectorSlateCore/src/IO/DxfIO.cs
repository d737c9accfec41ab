/*
 * Converts between the VectorSlate drawing model and DXF in both directions, using netDxf. Save
 * builds an AutoCAD 2000 DxfDocument in a fixed order: layers first, then one shared Arial text
 * style and one dimension style taken from the drawing settings, then each entity through ToDxf
 * and DimToDxf. Linetypes and layers are created on first use and cached by case-insensitive model
 * name. Load buffers the input and checks its version. Files from AutoCAD 2000 on go through
 * netDxf and FromDocument, and other ASCII files go to LegacyReader. FromDocument maps the header,
 * linetypes, layers and dimension style, then walks the top-level entities through ConvertEntity,
 * which expands block references and unconvertible dimensions up to a depth bound and counts
 * skipped objects in a LoadContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;
using netDxf.Units;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using V2 = VectorSlate.Core.Geometry.V2;
using Vec3 = netDxf.Vector3;
using Vec2 = netDxf.Vector2;
using Drw = VectorSlate.Core.Model.Drawing;
using Ent = VectorSlate.Core.Model.Entity;
using Le = VectorSlate.Core.Model.LineEnt;
using Layer = netDxf.Tables.Layer;

namespace VectorSlate.Core.IO;

public static class DxfIO
{
    /// <summary>Name des gemeinsamen Textstils (Arial).</summary>
    public const string TextStyleName = "VectorSlate";
    /// <summary>
    /// Name of the dimension style written on save; on load a style with this name is preferred
    /// over any other.
    /// </summary>
    public const string DimStyleName = "VectorSlate-ISO";

    // ======================================================================
    //  SAVE
    // ======================================================================

    public static void Save(Drw d, Stream output)
    {
        // AutoCad2000 matches the threshold in Load, so files saved here are read back through
        // netDxf and not through LegacyReader.
        var doc = new DxfDocument(DxfVersion.AutoCad2000) { BuildDimensionBlocks = true };
        var hv = doc.DrawingVariables;
        // Any model unit not listed falls back to millimetres; FromDocument applies the mirror
        // mapping when loading.
        hv.InsUnits = d.Units switch { DrawUnits.Inches => DrawingUnits.Inches, DrawUnits.Feet => DrawingUnits.Feet, DrawUnits.Centimeters => DrawingUnits.Centimeters, DrawUnits.Meters => DrawingUnits.Meters, DrawUnits.Unitless => DrawingUnits.Unitless, _ => DrawingUnits.Millimeters };
        // A line type scale of zero or below is written as 1.0, so the header never holds a
        // non-positive scale.
        hv.LtScale = d.LtScale > 0 ? d.LtScale : 1.0;
        hv.TextSize = d.TextHeight;
        hv.LwDisplay = true;
        hv.LUnits = LinearUnitType.Decimal;
        hv.LastSavedBy = TextStyleName;

        // Seeded with Continuous because Lt returns this entry whenever a named pattern has no
        // segments.
        var lts = new Dictionary<string, Linetype>(StringComparer.OrdinalIgnoreCase) { ["Continuous"] = Linetype.Continuous };
        var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);

        // Resolves a model line type name to a DXF linetype. ByLayer passes straight through;
        // otherwise the cache is tried, then a linetype is built from the drawing's dash pattern.
        // The DXF name is upper-cased while the cache stays keyed by the original name.
        Linetype Lt(string name)
        {
            if (string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase)) return Linetype.ByLayer;
            if (lts.TryGetValue(name, out var v)) return v;
            var pat = d.PatternOf(name);
            if (pat.Length == 0) return lts["Continuous"];
            var lt = new Linetype(name.ToUpperInvariant(), pat.Select(len => new LinetypeSimpleSegment(len)), LineTypes.Find(name)?.Description ?? name);
            // Add returns the instance the document keeps, which is the one cached and assigned to
            // entities.
            lt = doc.Linetypes.Add(lt);
            lts[name] = lt;
            return lt;
        }

        // Creates a default-styled layer for names that entities use but d.Layers does not
        // contain. The cache is keyed by the unsanitised model name.
        Layer Lay(string name)
        {
            if (layers.TryGetValue(name, out var l)) return l;
            l = doc.Layers.Add(new Layer(SafeName(name)));
            layers[name] = l;
            return l;
        }

        foreach (var layer in d.Layers)
        {
            Layer l;
            // Layer "0" is fetched from the document and restyled instead of added, so the
            // document never holds a second layer 0.
            if (layer.Name == "0") l = doc.Layers["0"];
            else
            {
                l = new Layer(SafeName(layer.Name));
                l = doc.Layers.Add(l);
            }
            l.Color = ToAci(layer.Color);
            l.Linetype = Lt(layer.LineType);
            // On layers a negative weight becomes Default; on entities (see the entity loop) it
            // becomes ByLayer.
            l.Lineweight = layer.LineWeight >= 0 ? ToLw(layer.LineWeight) : Lineweight.Default;
            l.IsVisible = layer.Visible;
            l.IsLocked = layer.Locked;
            l.Plot = layer.Plot;
            // Keyed by the model name so Lay finds this layer when entities refer to it by its
            // original spelling.
            layers[layer.Name] = l;
        }
        // The current layer is written only when it is among the saved layers, and in its
        // sanitised form.
        if (layers.ContainsKey(d.CurrentLayer)) hv.CLayer = layers[d.CurrentLayer].Name;

        // One text style is shared by every Text, MText and the dimension style.
        var ts = doc.TextStyles.Add(new TextStyle(TextStyleName, "arial.ttf"));

        // Cloning ISO-25 keeps its values for every setting not overwritten below. Precision is
        // clamped to 0..8, so a model precision of 10 is written as 8 and −1 as 0.
        var ds = (DimensionStyle)DimensionStyle.Iso25.Clone(DimStyleName);
        var dim = d.Dim;
        ds.TextStyle = ts;
        ds.TextHeight = dim.TextHeight;
        ds.ArrowSize = dim.ArrowSize;
        ds.ExtLineOffset = dim.ExtOffset;
        ds.ExtLineExtend = dim.ExtExtend;
        ds.TextOffset = dim.TextGap;
        ds.LengthPrecision = (short)Math.Clamp(dim.Precision, 0, 8);
        ds.AngularPrecision = (short)Math.Clamp(dim.Precision, 0, 8);
        ds.DecimalSeparator = dim.DecimalSeparator;
        ds.SuppressLinearTrailingZeros = dim.SuppressTrailingZeros;
        ds.SuppressAngularTrailingZeros = dim.SuppressTrailingZeros;
        ds.DimScaleOverall = dim.Scale > 0 ? dim.Scale : 1.0;
        ds = doc.DimensionStyles.Add(ds);

        // ToDxf returns null for unsupported or degenerate entities, and these are dropped without
        // notice. Layer, colour, line type and weight are applied after conversion, with negative
        // weights becoming ByLayer.
        foreach (var e in d.Entities)
        {
            var o = ToDxf(e, d, ts, ds);
            if (o == null) continue;
            o.Layer = Lay(e.Layer);
            o.Color = e.Color.IsByLayer ? AciColor.ByLayer : ToAci(e.Color);
            o.Linetype = Lt(e.LineType);
            o.Lineweight = e.LineWeight >= 0 ? ToLw(e.LineWeight) : Lineweight.ByLayer;
            doc.Entities.Add(o);
        }

        // doc.Save reports failure through its return value, which is turned into an IOException
        // here.
        if (!doc.Save(output)) throw new IOException("DXF konnte nicht geschrieben werden.");
    }

    /// <summary>
    /// Writes to path + ".tmp" and moves it over the target only after the stream is closed and
    /// Save returned. If Save throws, the target is left untouched and the .tmp file remains.
    /// </summary>
    public static void Save(Drw d, string path)
    {
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp)) Save(d, fs);
        File.Move(tmp, path, overwrite: true);
    }

    // ----------------------------------------------------------------------

    static Vec2 V(V2 p) => new(p.X, p.Y);
    /// <summary>
    /// Both P overloads take X and Y only; any Z coordinate is dropped.
    /// </summary>
    static V2 P(Vec2 v) => new(v.X, v.Y);
    static V2 P(Vec3 v) => new(v.X, v.Y);

    /// <summary>
    /// Maps one model entity to a netDxf entity. It returns null for polylines under two points,
    /// ellipses with a near-zero major axis, hatches without usable loops and any type not matched.
    /// </summary>
    static EntityObject? ToDxf(Ent e, Drw d, TextStyle ts, DimensionStyle ds)
    {
        switch (e)
        {
            case Le l:
                return new netDxf.Entities.Line(V(l.A), V(l.B));
            case CircleEnt c:
                return new Circle(V(c.C), c.R);
            case ArcEnt a:
                // Model angles pass through Geo.Deg before reaching netDxf, and loading applies
                // Geo.Rad to the same properties.
                return new Arc(V(a.C), a.R, Geo.Deg(a.Start), Geo.Deg(a.End));
            case PolyEnt p:
                if (p.Pts.Count < 2) return null;
                // Each vertex carries its own bulge from BulgeAt(i); the closed flag is passed
                // along.
                return new Polyline2D(p.Pts.Select((q, i) => new Polyline2DVertex(V(q), p.BulgeAt(i))), p.Closed);
            case EllipseEnt el:
            {
                // a is the semi-major length and b = a·Ratio; netDxf takes full axis lengths. For
                // example, Major of length 5 with Ratio 0.4 gives axes 10 and 4.
                var a = el.Major.Length;
                var b = a * el.Ratio;
                if (a < 1e-12) return null;
                var ell = new netDxf.Entities.Ellipse(V(el.C), 2 * a, 2 * b)
                {
                    Rotation = Geo.Deg(Geo.Norm(el.Major.Angle))
                };
                // The model stores parametric angles T0/T1, converted here to the polar angle of
                // the point (a·cos t, b·sin t). For example, a = 2, b = 1, t = 45° gives
                // atan2(0.707, 1.414) ≈ 26.57°.
                if (!el.IsFull)
                {
                    ell.StartAngle = Geo.Deg(Geo.Norm(ParamToAngle(el.T0, a, b)));
                    ell.EndAngle = Geo.Deg(Geo.Norm(ParamToAngle(el.T1, a, b)));
                }
                return ell;
            }
            case PointEnt p:
                return new netDxf.Entities.Point(V(p.P));
            case TextEnt t:
            {
                // A single line becomes a Text entity; several lines become one MText.
                var lines = t.Lines;
                if (lines.Length == 1)
                {
                    var txt = new netDxf.Entities.Text(t.Value, V(t.P), t.Height, ts) { Rotation = Geo.Deg(Geo.Norm(t.Rotation)) };
                    // Single-line text is always baseline-aligned, and any alignment other than
                    // Center or Right maps to left.
                    txt.Alignment = t.Align switch { TextAlign.Center => TextAlignment.BaselineCenter, TextAlign.Right => TextAlignment.BaselineRight, _ => TextAlignment.BaselineLeft };
                    return txt;
                }
                // MText is attached at the top, so the insertion point is moved one Height along
                // p0.Perp. On load, top-attached MText subtracts the same offset, so the position
                // survives a round trip.
                var p0 = V2.Polar(t.Rotation, 1);
                var up = p0.Perp;
                var at = new MText(V(t.P + up * t.Height), t.Height, 0, ts) { Rotation = Geo.Deg(Geo.Norm(t.Rotation)) };
                at.AttachmentPoint = t.Align switch { TextAlign.Center => MTextAttachmentPoint.TopCenter, TextAlign.Right => MTextAttachmentPoint.TopRight, _ => MTextAttachmentPoint.TopLeft };
                at.LineSpacingFactor = 0.96;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < lines.Length; i++)
                {
                    // "\P" is the MText paragraph break. Each line is escaped first so backslashes
                    // and braces in the text are not read as format codes.
                    if (i > 0) sb.Append("\\P");
                    sb.Append(EscapeMText(lines[i]));
                }
                at.Value = sb.ToString();
                return at;
            }
            case DimEnt dim:
                return DimToDxf(dim, ds);
            case HatchEnt h:
            {
                if (h.Loops.Count == 0) return null;
                HatchPattern pattern;
                if (h.IsSolid) pattern = HatchPattern.Solid;
                else
                {
                    // Each pattern family becomes one line definition: its angle, Delta (0,
                    // Spacing) for the distance between parallel lines, and an origin shifted by
                    // Shift across the line direction.
                    var def = HatchPatterns.Find(h.Pattern);
                    var defs = def.Families.Select(f =>
                    {
                        var ld = new HatchPatternLineDefinition { Angle = f.AngleDeg, Delta = new Vec2(0, f.Spacing) };
                        // Familien-Versatz senkrecht zur Schraffurrichtung
                        var off = V2.Polar(Geo.Rad(f.AngleDeg), 1).Perp * f.Shift;
                        ld.Origin = new Vec2(off.X, off.Y);
                        return ld;
                    }).ToList();
                    // A non-positive hatch scale is written as 1.0.
                    pattern = new HatchPattern(def.Name, defs, def.Title) { Scale = h.Scale > 0 ? h.Scale : 1.0, Angle = h.Angle };
                }
                // Boundaries with fewer than three points are dropped unless two bulges close them (a
                // circle), and missing bulges count as 0.
                var paths = h.Loops.Where(l => l.Pts.Count >= 3 || l.Pts.Count == 2 && l.Bulges.Count >= 2 && l.Bulges[0] != 0 && l.Bulges[1] != 0).Select(l => new HatchBoundaryPath(new EntityObject[]
                {
                    new Polyline2D(l.Pts.Select((q, i) => new Polyline2DVertex(V(q), i < l.Bulges.Count ? l.Bulges[i] : 0)), true)
                })).ToList();
                // When every loop was dropped by the filter above, the whole hatch is omitted.
                if (paths.Count == 0) return null;
                // Boundary polylines are passed in directly, with the third argument
                // (associativity) set to false.
                return new Hatch(pattern, paths, false);
            }
        }
        return null;
    }

    /// <summary>Sonderzeichen in MText escapen.</summary>
    static string EscapeMText(string s) =>
        s.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    /// <summary>
    /// Builds the netDxf dimension matching d.Type, then copies any text override. An unmatched
    /// kind returns null.
    /// </summary>
    static EntityObject? DimToDxf(DimEnt d, DimensionStyle ds)
    {
        netDxf.Entities.Dimension? dim = null;
        switch (d.Type)
        {
            case DimKind.Linear:
            {
                // The initial offset is the signed distance from the midpoint of P1–P2 to Loc
                // along the perpendicular of the rotation direction. For example, P1 (0,0), P2
                // (10,0), rotation 0 and Loc 7 units off the midpoint along that perpendicular
                // give an offset of 7. A zero offset is replaced by 1e-6, and
                // SetDimensionLinePosition then places the line at Loc.
                var u = V2.Polar(d.Rotation, 1);
                var perp = u.Perp;
                var mid = (d.P1 + d.P2) / 2;
                double offset = (d.Loc - mid).Dot(perp);
                var ld = new LinearDimension(V(d.P1), V(d.P2), Math.Abs(offset) < 1e-9 ? 1e-6 : offset, Geo.Deg(d.Rotation), ds);
                ld.SetDimensionLinePosition(V(d.Loc));
                dim = ld;
                break;
            }
            case DimKind.Aligned:
            {
                // The offset 1.0 is only a starting value; SetDimensionLinePosition moves the line
                // to Loc.
                var ad = new AlignedDimension(V(d.P1), V(d.P2), 1.0, ds);
                ad.SetDimensionLinePosition(V(d.Loc));
                dim = ad;
                break;
            }
            case DimKind.Radius:
            {
                // P1 is the centre and |P1P2| the radius. The reference point is put on the circle
                // toward Loc, or toward P2 when Loc sits on the centre. For example, centre (0,0),
                // P2 (3,4) and Loc (10,0) give r = 5 and reference (5,0). The text is then pinned
                // to Loc.
                double r = d.P1.DistanceTo(d.P2);
                var u = (d.Loc - d.P1).LengthSq > 1e-18 ? (d.Loc - d.P1).Normalized() : (d.P2 - d.P1).Normalized();
                var rd = new RadialDimension(V(d.P1), V(d.P1 + u * r), ds);
                rd.SetDimensionLinePosition(V(d.Loc));
                rd.TextReferencePoint = V(d.Loc);
                rd.TextPositionManuallySet = true;
                dim = rd;
                break;
            }
            case DimKind.Diameter:
            {
                // Same construction as the radius case: the chord point lies on the circle toward
                // Loc, with the text pinned at Loc.
                double r = d.P1.DistanceTo(d.P2);
                var u = (d.Loc - d.P1).LengthSq > 1e-18 ? (d.Loc - d.P1).Normalized() : (d.P2 - d.P1).Normalized();
                var dimD = new DiametricDimension(V(d.P1), V(d.P1 + u * r), ds);
                dimD.SetDimensionLinePosition(V(d.Loc));
                dimD.TextReferencePoint = V(d.Loc);
                dimD.TextPositionManuallySet = true;
                dim = dimD;
                break;
            }
            case DimKind.Angular:
            {
                var arc = d.AngularArc();
                // The legs are at least 1e-6 long, so both points stay apart from the centre even
                // if P2 or P3 coincide with it.
                // The complementary arc starts on leg P3, so each leg keeps its own length.
                bool rev = arc.A0 != (d.P2 - d.P1).Angle;
                var p2 = d.P1 + V2.Polar(arc.A0, Math.Max(d.P1.DistanceTo(rev ? d.P3 : d.P2), 1e-6));
                var p3 = d.P1 + V2.Polar(arc.A1, Math.Max(d.P1.DistanceTo(rev ? d.P2 : d.P3), 1e-6));
                // arc.R is passed as the arc offset, and SetDimensionLinePosition then moves the
                // arc through Loc.
                var a = new Angular3PointDimension(V(d.P1), V(p2), V(p3), arc.R, ds);
                a.SetDimensionLinePosition(V(d.Loc));
                dim = a;
                break;
            }
        }
        // An empty override leaves netDxf's measured text; on load "<>" is treated as no override.
        if (dim != null && !string.IsNullOrEmpty(d.TextOverride)) dim.UserText = d.TextOverride;
        return dim;
    }

    /// <summary>
    /// Kind 1 writes the ACI index and kind 2 splits the packed 24-bit RGB into bytes, e.g.
    /// 0xFF8000 gives (255, 128, 0). Any other kind becomes ByLayer.
    /// </summary>
    public static AciColor ToAci(CadColor c) => c.Kind switch
    {
        1 => new AciColor((short)c.Index),
        2 => new AciColor((byte)(c.Rgb >> 16), (byte)(c.Rgb >> 8), (byte)c.Rgb) { UseTrueColor = true },
        _ => AciColor.ByLayer
    };

    /// <summary>
    /// ByLayer and ByBlock both become ByLayer in the model, so ByBlock is not kept. True colours
    /// return RGB, and indexes outside 1..255 become ACI 7.
    /// </summary>
    public static CadColor FromAci(AciColor? c)
    {
        if (c == null || c.IsByLayer || c.IsByBlock) return CadColor.ByLayer;
        if (c.UseTrueColor) return CadColor.FromRgb(c.R, c.G, c.B);
        short i = c.Index;
        if (i < 1 || i > 255) return CadColor.Aci(7);
        return CadColor.Aci(c.Index);
    }

    /// <summary>
    /// Picks the Weights entry closest in millimetres, e.g. 0.33 gives W35 (off by 0.02) rather
    /// than W30 (off by 0.03). On a tie the earlier enum value wins, because OrderBy is stable.
    /// </summary>
    public static Lineweight ToLw(double mm) =>
        Weights.OrderBy(w => Math.Abs(w.mm - mm)).First().lw;
    /// <summary>
    /// Reverse of ToLw: "W25" gives 0.25. Names not of the form W plus digits return −1, which the
    /// model treats as an unset weight.
    /// </summary>
    public static double FromLw(Lineweight w)
    {
        var n = w.ToString();
        if (n.StartsWith('W') && int.TryParse(n[1..], out int v)) return v / 100.0;
        return -1;
    }

    /// <summary>
    /// Built once from the enum names: every value named W plus digits, paired with that number
    /// read as hundredths of a millimetre.
    /// </summary>
    static readonly (Lineweight lw, double mm)[] Weights = Enum.GetValues<Lineweight>()
        .Where(w => w.ToString().StartsWith('W'))
        .Select(w => { var n = w.ToString(); return (w, int.Parse(n[1..], System.Globalization.CultureInfo.InvariantCulture) / 100.0); }).ToArray();

    // ======================================================================
    //  LOAD
    // ======================================================================

    public static DxfLoadResult Load(string path)
    {
        // The file stream is closed when Load(Stream) returns, because that overload has already
        // copied it into memory.
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    /// <summary>
    /// Öffnet eine DXF-Datei: Versionen ab AutoCAD 2000 über netDxf, ältere oder
    /// nicht lesbare ASCII-Dateien über den eigenen Lesepfad.
    /// </summary>
    /// <exception cref="InvalidDataException">DXF nicht lesbar (binär / unbekannte Version).</exception>
    public static DxfLoadResult Load(Stream input)
    {
        // The input is buffered because the version check, netDxf, the rotation pre-scan and
        // LegacyReader each read the data from the start.
        var buf = new MemoryStream();
        input.CopyTo(buf);
        buf.Position = 0;
        DxfVersion ver;
        bool binary;
        // If the version check throws, the data counts as unknown ASCII and ends up in
        // LegacyReader.
        try { ver = netDxf.DxfDocument.CheckDxfFileVersion(buf, out binary); }
        catch { ver = DxfVersion.Unknown; binary = false; }
        buf.Position = 0;

        // netDxf liest ab AutoCAD 2000; ältere und unbekannte Versionen über den eigenen Lesepfad.
        if (ver >= DxfVersion.AutoCad2000)
        {
            DxfDocument? doc = null;
            Exception? ex = null;
            try { doc = netDxf.DxfDocument.Load(buf); } catch (Exception e) { ex = e; }
            // The rotation pre-scan reads text lines, so binary files get an empty map.
            if (doc != null) return FromDocument(doc, ver.ToString(), binary ? new Dictionary<string, double>() : RotatedDimensions(buf.ToArray()));
            // Binärdatei, die netDxf nicht lesen kann: mit Fehlermeldung abbrechen.
            if (binary) throw new InvalidDataException("Die DXF-Datei konnte nicht gelesen werden: " + ex?.Message);
            // An ASCII file that netDxf failed to load falls through to LegacyReader with the same
            // bytes, and netDxf's exception is dropped.
            buf.Position = 0;
        }
        if (binary) throw new InvalidDataException("Binäres DXF dieser Version wird nicht unterstützt – bitte als ASCII-DXF speichern.");
        return LegacyReader.Read(buf.ToArray(), ver == DxfVersion.Unknown ? "unbekannt" : ver.ToString());
    }

    /// <summary>
    /// Vorab-Scan der DIMENSION-Einträge: Handle → Drehwinkel (Gruppencode 50)
    /// für gedrehte lineare Maße (Maßtyp 0 in Gruppencode 70).
    /// </summary>
    static Dictionary<string, double> RotatedDimensions(byte[] data)
    {
        // Reads the bytes as Latin-1 lines, taken as group-code/value pairs, and Trim removes the
        // CR of CRLF files. A DIMENSION is recorded only when (flags & 7) == 0, the rotated linear
        // type. For example, flags 32 is kept and flags 33 (aligned) is not.
        var res = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var lines = System.Text.Encoding.Latin1.GetString(data).Split('\n');
        string? handle = null; int flags = -1; double rot = 0; bool inDim = false;
        void Flush()
        {
            if (inDim && handle != null && flags >= 0 && (flags & 7) == 0) res[handle] = rot;
        }
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            // A line that is not an integer code steps the index back by one, so the next pair
            // starts on the following line and the scan can recover from an odd line.
            if (!int.TryParse(lines[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int code)) { i--; continue; }
            var val = lines[i + 1].Trim();
            // Group code 0 starts a new entity, so the previous one is flushed before the state is
            // reset.
            if (code == 0) { Flush(); inDim = val == "DIMENSION"; handle = null; flags = -1; rot = 0; continue; }
            if (!inDim) continue;
            if (code == 5) handle = val;
            else if (code == 70 && int.TryParse(val, out int f)) flags = f;
            else if (code == 50 && double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r)) rot = r;
        }
        // Flushes a DIMENSION that ends the data without a following code 0.
        Flush();
        return res;
    }

    /// <summary>Baut das Zeichenmodell aus einem geladenen DxfDocument.</summary>
    static DxfLoadResult FromDocument(DxfDocument doc, string version, Dictionary<string, double> rotated)
    {
        // The default layers of a new drawing are cleared so only the file's layers remain; layer
        // 0 is re-added at index 0 if the file lacks it.
        var d = new Drw();
        d.Layers.Clear();
        var imported = new List<string>();
        var ctx = new LoadContext { d = d, rotated = rotated, skipped = 0 };

        var hv = doc.DrawingVariables;
        d.LtScale = hv.LtScale > 0 ? hv.LtScale : 1.0;
        // A text size of zero or below falls back to 2.5.
        d.TextHeight = hv.TextSize > 0 ? hv.TextSize : 2.5;
        d.Units = hv.InsUnits switch { DrawingUnits.Inches => DrawUnits.Inches, DrawingUnits.Feet => DrawUnits.Feet, DrawingUnits.Centimeters => DrawUnits.Centimeters, DrawingUnits.Meters => DrawUnits.Meters, DrawingUnits.Unitless => DrawUnits.Unitless, _ => DrawUnits.Millimeters };

        // Only linetypes unknown to the LineTypes catalogue are kept as custom patterns, and only
        // from their simple dash segments. A linetype with no such segments is not stored.
        foreach (var lt in doc.Linetypes)
        {
            if (lt.IsByLayer || lt.IsByBlock || LineTypes.Find(lt.Name) != null) continue;
            var segs = lt.Segments.OfType<LinetypeSimpleSegment>().Select(s => s.Length).ToArray();
            if (segs.Length > 0) d.CustomLineTypes[lt.Name] = segs;
        }
        foreach (var l in doc.Layers)
        {
            var l2 = new VectorSlate.Core.Model.Layer { Name = l.Name };
            var c = FromAci(l.Color);
            // A layer cannot be ByLayer itself, so a ByLayer or ByBlock layer colour becomes ACI
            // 7.
            l2.Color = c.IsByLayer ? CadColor.Aci(7) : c;
            // Missing, ByLayer or ByBlock layer linetypes become Continuous; other names go
            // through NormalizeLt.
            l2.LineType = l.Linetype != null && !l.Linetype.IsByLayer && !l.Linetype.IsByBlock ? NormalizeLt(l.Linetype.Name) : "Continuous";
            l2.LineWeight = FromLw(l.Lineweight);
            // Frozen layers are imported as hidden, because the model has only a visibility flag.
            l2.Visible = l.IsVisible && !l.IsFrozen;
            l2.Locked = l.IsLocked;
            l2.Plot = l.Plot;
            d.Layers.Add(l2);
        }
        if (d.FindLayer("0") == null) d.Layers.Insert(0, new VectorSlate.Core.Model.Layer { Name = "0" });

        // Falls back to layer "0" when CLayer is null or names no imported layer.
        d.CurrentLayer = d.FindLayer(hv.CLayer ?? "0")?.Name ?? "0";

        // Only one dimension style is imported: the one named DimStyleName, else the style of the
        // first dimension that has one, else ISO-25.
        var ds = doc.DimensionStyles.FirstOrDefault(s => s.Name == DimStyleName) ?? doc.Entities.Dimensions.Select(x => x.Style).FirstOrDefault(s => s != null) ?? DimensionStyle.Iso25;
        // Non-positive text height and arrow size become 2.5, any decimal separator other than '.'
        // becomes ',', and a non-positive overall scale becomes 1.0.
        d.Dim = new DimStyle
        {
            TextHeight = ds.TextHeight > 0 ? ds.TextHeight : 2.5,
            ArrowSize = ds.ArrowSize > 0 ? ds.ArrowSize : 2.5,
            ExtOffset = ds.ExtLineOffset,
            ExtExtend = ds.ExtLineExtend,
            TextGap = ds.TextOffset,
            Precision = ds.LengthPrecision,
            DecimalSeparator = ds.DecimalSeparator == '.' ? '.' : ',',
            SuppressTrailingZeros = ds.SuppressLinearTrailingZeros,
            Scale = ds.DimScaleOverall > 0 ? ds.DimScaleOverall : 1.0
        };

        // ToList takes a snapshot of the top-level entities before conversion starts.
        foreach (var top in doc.Entities.All.ToList())
            Import(top, 0, ref ctx);

        // The note about skipped elements is added only when at least one element was skipped.
        if (ctx.skipped > 0) imported.Add($"{ctx.skipped} Element(e) wurden übersprungen (z. B. Bilder, 3D-Körper oder Ansichtsfenster).");
        if (d.Layers.Count == 0) d.Layers.Add(new VectorSlate.Core.Model.Layer { Name = "0" });
        return new DxfLoadResult(d, ctx.skipped, version, imported);
    }

    /// <summary>
    /// Bei unerwarteten Linientyp-Namen (ACAD_ISO15W100 etc.) auf vorhandene, gleichlautende
    /// Muster abbilden, statt sie zu verlieren.
    /// </summary>
    static string NormalizeLt(string name)
    {
        if (string.Equals(name, "CONTINUOUS", StringComparison.OrdinalIgnoreCase)) return "Continuous";
        if (LineTypes.Find(name) != null) return LineTypes.Find(name)!.Name;
        var up = name.ToUpperInvariant();
        if (up.StartsWith("ACAD_ISO02") || up.StartsWith("DASHED")) return "DASHED";
        if (up.StartsWith("ACAD_ISO03") || up.StartsWith("HIDDEN")) return "HIDDEN";
        if (up.StartsWith("ACAD_ISO04") || up.StartsWith("ACAD_ISO08") || up.StartsWith("CENTER")) return "CENTER";
        if (up.StartsWith("ACAD_ISO05") || up.StartsWith("PHANTOM")) return "PHANTOM";
        if (up.StartsWith("ACAD_ISO07") || up.StartsWith("DOT")) return "DOT";
        if (up.StartsWith("ACAD_ISO10") || up.StartsWith("DASHDOT")) return "DASHDOT";
        return name;
    }

    /// <summary>
    /// Maps netDxf dimension types onto DimEnt and returns null for any other type. For two-line
    /// angular dimensions, each leg uses the endpoint of its line that is farther from the centre.
    /// </summary>
    static DimEnt? DimFromDxf(netDxf.Entities.Dimension dim)
    {
        DimEnt? e = dim switch
        {
            LinearDimension l => new DimEnt
            {
                Type = DimKind.Linear,
                P1 = P(l.FirstReferencePoint),
                P2 = P(l.SecondReferencePoint),
                Rotation = Geo.Rad(l.Rotation),
                Loc = P(l.DimLinePosition)
            },
            AlignedDimension a => new DimEnt { Type = DimKind.Aligned, P1 = P(a.FirstReferencePoint), P2 = P(a.SecondReferencePoint), Loc = P(a.DimLinePosition) },
            RadialDimension r => new DimEnt { Type = DimKind.Radius, P1 = P(r.CenterPoint), P2 = P(r.ReferencePoint), Loc = P(r.TextReferencePoint) },
            DiametricDimension di => new DimEnt { Type = DimKind.Diameter, P1 = P(di.CenterPoint), P2 = P(di.ReferencePoint), Loc = P(di.TextReferencePoint) },
            Angular3PointDimension an3 => new DimEnt { Type = DimKind.Angular, P1 = P(an3.CenterPoint), P2 = P(an3.StartPoint), P3 = P(an3.EndPoint), Loc = P(an3.ArcDefinitionPoint) },
            Angular2LineDimension an2 => new DimEnt { Type = DimKind.Angular, P1 = P(an2.CenterPoint), P2 = Far(P(an2.CenterPoint), P(an2.StartFirstLine), P(an2.EndFirstLine)), P3 = Far(P(an2.CenterPoint), P(an2.StartSecondLine), P(an2.EndSecondLine)), Loc = P(an2.ArcDefinitionPoint) },
            _ => null
        };
        if (e == null) return null;
        if (e.Type is DimKind.Radius or DimKind.Diameter)
        {
            // Textposition im Ursprung oder ungültig: auf den Bezugspunkt legen.
            if (e.Loc.Near(V2.Zero, 1e-12) || !e.Loc.IsFinite) e.Loc = e.P2;
        }
        // Benutzerdefinierter Maßtext wird übernommen ("<>" steht für den Messwert).
        if (!string.IsNullOrEmpty(dim.UserText) && dim.UserText != "<>")
            e.TextOverride = dim.UserText;
        return e;
    }

    /// <summary>
    /// Returns a on a tie. For example, c (0,0), a (1,0) and b (3,0) give b.
    /// </summary>
    static V2 Far(V2 c, V2 a, V2 b) => a.DistanceTo(c) >= b.DistanceTo(c) ? a : b;

    static HatchEnt? HatchFromDxf(Hatch h)
    {
        // Solid is detected by fill type or by name. A missing pattern gives ANSI31, and a null
        // pattern or non-positive scale gives scale 1.0.
        var e = new HatchEnt { Pattern = h.Pattern?.Fill == HatchFillType.SolidFill || string.Equals(h.Pattern?.Name, "SOLID", StringComparison.OrdinalIgnoreCase) ? "SOLID" : (h.Pattern?.Name ?? "ANSI31"), Scale = h.Pattern?.Scale > 0 ? h.Pattern.Scale : 1.0, Angle = h.Pattern?.Angle ?? 0 };
        // Pattern names not in HatchPatterns are replaced by ANSI31, so a hatch is still drawn
        // with an unknown pattern.
        if (!e.IsSolid && !HatchPatterns.All.Any(p => string.Equals(p.Name, e.Pattern, StringComparison.OrdinalIgnoreCase)))
            e.Pattern = "ANSI31";

        foreach (var path in h.BoundaryPaths)
        {
            var lp = new HatchLoop();
            // Edges whose ConvertTo throws are dropped, and the rest of the loop is still built.
            var edges = path.Edges.Select(ed => { try { return ed.ConvertTo(); } catch { return null; } }).Where(x => x != null).ToList();
            foreach (var ge in edges!)
            {
                switch (ge)
                {
                    case netDxf.Entities.Polyline2D pl:
                        // Polyline edges are appended vertex by vertex without the joining done by
                        // AppendChain.
                        foreach (var v in pl.Vertexes) { lp.Pts.Add(P(v.Position)); lp.Bulges.Add(v.Bulge); }
                        break;
                    case netDxf.Entities.Line ln:
                        AppendChain(lp, P(ln.StartPoint), P(ln.EndPoint), 0);
                        break;
                    case netDxf.Entities.Arc ar:
                    {
                        // Arc edges go in as a single bulged segment from start to end point. For
                        // example, a 0°→90° arc has a sweep of π/2, turned into a bulge by
                        // Geo.BulgeFromSweep.
                        var s = P(ar.Center) + V2.Polar(Geo.Rad(ar.StartAngle), ar.Radius);
                        var eo = P(ar.Center) + V2.Polar(Geo.Rad(ar.EndAngle), ar.Radius);
                        var sweep = Geo.CcwDelta(Geo.Rad(ar.StartAngle), Geo.Rad(ar.EndAngle));
                        // degenerierte Arcs (s≈e) als ganzen Vollkreis
                        if (sweep < 1e-9) sweep = 2 * Math.PI;
                        // Vollkreis als zwei Halbkreise (Bulge 1) ablegen.
                        if (sweep >= 2 * Math.PI - 1e-9)
                        {
                            // The second half-circle runs from the point opposite the start back
                            // to the start.
                            var mid = P(ar.Center) + V2.Polar(Geo.Rad(ar.StartAngle) + Math.PI, ar.Radius);
                            AppendChain(lp, s, mid, 1);
                            AppendChain(lp, mid, s, 1);
                        }
                        else
                        {
                            AppendChain(lp, s, eo, Geo.BulgeFromSweep(sweep));
                        }
                        break;
                    }
                    case netDxf.Entities.Circle ci:
                    {
                        // A circle edge is split at the points at ±radius on the x axis into two
                        // half-circles with bulge 1.
                        var a = P(ci.Center) + new V2(ci.Radius, 0);
                        var b = P(ci.Center) - new V2(ci.Radius, 0);
                        AppendChain(lp, a, b, 1);
                        AppendChain(lp, b, a, 1);
                        break;
                    }
                    case netDxf.Entities.Ellipse el:
                    {
                        // Ellipse edges are sampled into 64 points that the code treats as local
                        // offsets, rotated by the ellipse rotation and moved to the centre. Spline
                        // edges below are sampled the same way but used as they are; both get
                        // bulge 0.
                        var v = el.PolygonalVertexes(64);
                        foreach (var q in v) { var pt = P(el.Center) + RotateVec(P(q), Geo.Rad(el.Rotation)); lp.Pts.Add(pt); lp.Bulges.Add(0.0); }
                        break;
                    }
                    case netDxf.Entities.Spline sp:
                    {
                        var v = sp.PolygonalVertexes(64);
                        foreach (var q in v) { lp.Pts.Add(P(q)); lp.Bulges.Add(0.0); }
                        break;
                    }
                }
            }
            // Doppelten Schlusspunkt entfernen.
            if (lp.Pts.Count > 2 && lp.Pts[0].Near(lp.Pts[^1], 1e-9))
            {
                lp.Pts.RemoveAt(lp.Pts.Count - 1);
                lp.Bulges.RemoveAt(lp.Bulges.Count - 1);
            }
            // Loops under two points are dropped; a hatch left with no loops returns null.
            if (lp.Pts.Count >= 2) e.Loops.Add(lp);
        }
        return e.Loops.Count > 0 ? e : null;
    }

    /// <summary>
    /// Thin wrapper around V2.Rotate, used for ellipse sampling.
    /// </summary>
    static V2 RotateVec(V2 v, double a) => v.Rotate(a);

    /// <summary>Hängt das Segment a→b mit Bulge an; schließt es an den letzten Punkt an (ggf. umgedreht), entsteht kein doppelter Punkt.</summary>
    static void AppendChain(HatchLoop loop, V2 a, V2 b, double bulge)
    {
        if (loop.Pts.Count > 0)
        {
            var tail = loop.Pts[^1];
            if (b.Near(tail, 1e-6) && !a.Near(tail, 1e-6)) { (a, b) = (b, a); bulge = -bulge; }
            if (a.Near(tail, 1e-6))
            {
                loop.Bulges[^1] = bulge;        // Bulge am Anschlusspunkt setzen, kein Duplikat
                loop.Pts.Add(b);
                loop.Bulges.Add(0);
                return;
            }
        }
        loop.Pts.Add(a);
        loop.Bulges.Add(bulge);
        loop.Pts.Add(b);
        loop.Bulges.Add(0);
    }

    /// <summary>
    /// Replaces each of the characters &lt; &gt; / \ " : ; ? * | = , with '_' and trims the result,
    /// so "A/B:1" becomes "A_B_1". An empty or all-blank name becomes "Layer".
    /// </summary>
    static string SafeName(string n)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in n) sb.Append("<>/\\\":;?*|=,".Contains(ch) ? '_' : ch);
        var s = sb.ToString().Trim();
        return s.Length == 0 ? "Layer" : s;
    }

    /// <summary>
    /// Same lookup as Lt inside Save, with its state kept in a LinetypeContext. a.lts must already
    /// hold a "Continuous" entry for names whose pattern is empty.
    /// </summary>
    static Linetype GetLt(string name, ref LinetypeContext a)
    {
        if (string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase))
            return Linetype.ByLayer;
        if (a.lts.TryGetValue(name, out var v)) return v;
        var pat = a.d.PatternOf(name);
        if (pat.Length == 0) return a.lts["Continuous"];
        var lt = new Linetype(name.ToUpperInvariant(), pat.Select(s => new LinetypeSimpleSegment(s)), LineTypes.Find(name)?.Description ?? name);
        lt = a.doc.Linetypes.Add(lt);
        a.lts[name] = lt;
        return lt;
    }

    /// <summary>
    /// Same lookup as Lay inside Save: the cache is keyed by the raw name, and the layer is added
    /// under its SafeName.
    /// </summary>
    static Layer GetLay(string name, ref LinetypeContext a)
    {
        if (a.layers.TryGetValue(name, out var l)) return l;
        var ly = new Layer(SafeName(name));
        ly = a.doc.Layers.Add(ly);
        a.layers[name] = ly;
        return ly;
    }

    /// <summary>CAD Linientyp-Namen → unser Muster (unbekannte Muster behalten ihren Namen).</summary>
    internal static string NormLt(Linetype? lt) =>
        lt is { IsByLayer: false, IsByBlock: false } ? NormalizeLt(lt.Name) : "ByLayer";

    /// <summary>Layer/Farbe/Strich/Stärke aus dem DXF-EntityObject-Kopf (zentral, alle Importwege/Blöcke);
    /// eigene Farbe, eigener Strich und eigene Stärke des Elements bleiben.</summary>
    internal static void FromDxfHead(Ent e, netDxf.Entities.EntityObject o)
    {
        e.Layer = o.Layer?.Name ?? "0";
        if (e.Color.IsByLayer) e.Color = FromAci(o.Color);
        if (e.LineType == "ByLayer") e.LineType = NormLt(o.Linetype);
        if (e.LineWeight < 0) e.LineWeight = FromLw(o.Lineweight);
    }

    /// <summary>Übernimmt die Kopfdaten nur, wenn das Element noch ohne Layer bzw. auf Layer 0 liegt.</summary>
    internal static Ent ApplyHead(Ent e, netDxf.Entities.EntityObject o)
    {
        // On layer 0 or no layer, all four head values are overwritten, including any colour, line
        // type or weight already set.
        if (string.IsNullOrEmpty(e.Layer) || e.Layer == "0")
        {
            e.Layer = o.Layer?.Name ?? "0";
            e.Color = FromAci(o.Color);
            e.LineType = NormLt(o.Linetype);
            e.LineWeight = FromLw(o.Lineweight);
        }
        return e;
    }

    /// <summary>
    /// Import receives one top-level object; ConvertEntity may yield several elements for it.
    /// </summary>
    static void Import(netDxf.Entities.EntityObject o, int depth, ref LoadContext ctx)
    {
        foreach (var e in ConvertEntity(o, depth, ref ctx.skipped, ref ctx))
        {
            // Elements still on layer 0 after conversion take the head of the top-level object where
            // they have no colour, line type or weight of their own.
            if (e.Layer == "0" || string.IsNullOrEmpty(e.Layer))
                FromDxfHead(e, o);
            ctx.d.AddKeepLayer(e);
        }
    }

    /// <summary>
    /// Eine DXF-Konstruktion (LINE/CIRCLE/.../Maßzahl) zu unseren Einträgen wandeln, ohne Zeichnung/Layer/Undo.
    /// <paramref name="skip"/> zählt, was nicht übernommen wird.
    /// </summary>
    static List<Ent> ConvertEntity(netDxf.Entities.EntityObject o, int depth, ref int skip, ref LoadContext ctx)
    {
        // Returns a list because block references, dimensions converted from their blocks and
        // leaders produce several elements. Each single result in e gets ApplyHead at the end.
        var result = new List<Ent>();
        Ent? e = null;
        switch (o)
        {
            case netDxf.Entities.Line l:
                e = new Le(P(l.StartPoint), P(l.EndPoint));
                break;
            case netDxf.Entities.Circle c:
                e = new CircleEnt(P(c.Center), c.Radius);
                break;
            case netDxf.Entities.Arc a:
                // Arc angles are converted to radians and normalised.
                e = new ArcEnt(P(a.Center), a.Radius, Geo.Norm(Geo.Rad(a.StartAngle)), Geo.Norm(Geo.Rad(a.EndAngle)));
                break;
            case netDxf.Entities.Polyline2D pl:
            {
                var p = new PolyEnt { Closed = pl.IsClosed };
                foreach (var v in pl.Vertexes) { p.Pts.Add(P(v.Position)); p.Bulges.Add(v.Bulge); }
                // Polylines with fewer than two vertices are dropped without being counted as
                // skipped.
                if (p.Pts.Count >= 2) e = p;
                break;
            }
            case netDxf.Entities.Polyline3D p3:
                // 3D polylines lose Z and keep straight segments only.
                e = new PolyEnt(p3.Vertexes.Select(P), p3.IsClosed);
                break;
            case netDxf.Entities.Ellipse el:
            {
                // netDxf axes are full lengths, so they are halved. A zero major axis gives Ratio
                // 1.
                double a = el.MajorAxis / 2, b = el.MinorAxis / 2;
                var ell = new EllipseEnt
                {
                    C = P(el.Center),
                    Major = V2.Polar(Geo.Rad(el.Rotation), a),
                    Ratio = a > 0 ? b / a : 1
                };
                if (!el.IsFullEllipse)
                {
                    // Inverse of ParamToAngle. For example, a = 2, b = 1 and a polar angle of
                    // 26.57° give atan2(0.447, 0.447) = 45°.
                    ell.T0 = Geo.Norm(AngleToParam(Geo.Rad(el.StartAngle), a, b));
                    ell.T1 = Geo.Norm(AngleToParam(Geo.Rad(el.EndAngle), a, b));
                }
                e = ell;
                break;
            }
            case netDxf.Entities.Spline sp:
            {
                // Sampling density is at least 32 points, or 8 per control point, e.g. 10 control
                // points give 80. The closed flag is set only when the samples do not already end
                // on their start, so no zero-length closing segment is added.
                var cds = Math.Max(32, sp.ControlPoints.Length * 8);
                var p3 = sp.PolygonalVertexes(cds).Select(P).ToList();
                if (p3.Count < 2) break;
                e = new PolyEnt(p3, sp.IsClosed && !p3[0].Near(p3[^1], 1e-9));
                break;
            }
            case netDxf.Entities.Point pt:
                e = new PointEnt(P(pt.Position));
                break;
            case netDxf.Entities.Text t:
            {
                // A non-positive height falls back to 2.5.
                var te = new TextEnt { Value = t.Value ?? "", Height = t.Height > 0 ? t.Height : 2.5, Rotation = Geo.Rad(t.Rotation), P = P(t.Position) };
                var up = V2.Polar(te.Rotation, 1);
                var perp = up.Perp;
                switch (t.Alignment)
                {
                    case TextAlignment.TopCenter: case TextAlignment.MiddleCenter: case TextAlignment.BottomCenter:
                    case TextAlignment.BaselineCenter: case TextAlignment.Aligned: case TextAlignment.Middle: case TextAlignment.Fit:
                        te.Align = TextAlign.Center;
                        break;
                    case TextAlignment.TopRight: case TextAlignment.MiddleRight: case TextAlignment.BottomRight:
                    case TextAlignment.BaselineRight:
                        te.Align = TextAlign.Right;
                        break;
                }
                // The model keeps the baseline point, so middle alignments move down by half a
                // height along perp. Any alignment ordered at or before TopRight in the enum moves
                // down by a full height.
                if (t.Alignment is TextAlignment.MiddleLeft or TextAlignment.MiddleCenter or TextAlignment.MiddleRight or TextAlignment.Middle)
                    te.P -= perp * (te.Height / 2);
                else if (t.Alignment <= TextAlignment.TopRight)
                    te.P -= perp * te.Height;
                // Empty text is dropped without being counted as skipped.
                if (te.Value.Length > 0) e = te;
                break;
            }
            case MText mt:
            {
                // PlainText removes MText formatting; blank results are dropped.
                var plain = mt.PlainText();
                if (string.IsNullOrWhiteSpace(plain)) break;
                var te = new TextEnt { Value = plain.Replace("\r\n", "\n"), Height = mt.Height > 0 ? mt.Height : 2.5, Rotation = Geo.Rad(mt.Rotation) };
                var up = V2.Polar(te.Rotation, 1);
                var perp = up.Perp;
                int lineCount = te.Lines.Length;
                // block is the height of the text block: the first line plus 1.6·Height for each
                // further line. For example, Height 2.5 and 3 lines give 10.5.
                double block = te.Height + (lineCount - 1) * te.Height * 1.6;
                var insP = P(mt.Position);
                te.Align = mt.AttachmentPoint switch
                {
                    MTextAttachmentPoint.TopCenter or MTextAttachmentPoint.MiddleCenter or MTextAttachmentPoint.BottomCenter => TextAlign.Center,
                    MTextAttachmentPoint.TopRight or MTextAttachmentPoint.MiddleRight or MTextAttachmentPoint.BottomRight => TextAlign.Right,
                    _ => TextAlign.Left
                };
                // dy moves the attachment point to the first baseline. With Height 2.5 and block
                // 10.5, top gives 2.5, middle gives 2.5 − 5.25 = −2.75 and bottom gives 2.5 − 10.5
                // = −8.
                double dy = mt.AttachmentPoint switch
                {
                    MTextAttachmentPoint.MiddleLeft or MTextAttachmentPoint.MiddleCenter or MTextAttachmentPoint.MiddleRight =>
                        te.Height - block / 2,
                    MTextAttachmentPoint.BottomLeft or MTextAttachmentPoint.BottomCenter or MTextAttachmentPoint.BottomRight =>
                        te.Height - block,
                    _ => te.Height // Top
                };
                te.P = insP - perp * dy;
                e = te;
                break;
            }
            case netDxf.Entities.Dimension dim:
            {
                e = DimFromDxf(dim);
                // Gedrehtes lineares Maß, das als ausgerichtetes gelesen wurde: Drehwinkel aus dem Vorab-Scan.
                if (e is DimEnt dsd && dsd.Type == DimKind.Aligned && dim.Handle != null && ctx.rotated.TryGetValue(dim.Handle, out var rot))
                {
                    dsd.Type = DimKind.Linear;
                    dsd.Rotation = Geo.Rad(rot);
                }
                // Nicht übernehmbare Bemaßung: Geometrie des Maßblocks übernehmen.
                if (e == null)
                {
                    // Expansion stops at depth 8, and a dimension without a block or too deeply
                    // nested counts as skipped.
                    if (dim.Block != null && depth < 8)
                    {
                        foreach (var ge in dim.Block.Entities)
                            result.AddRange(ConvertEntity(ge, depth + 1, ref skip, ref ctx));
                    }
                    else skip++;
                }
                break;
            }
            case Hatch h:
                e = HatchFromDxf(h);
                break;
            case Solid sd:
            {
                // Vertices are taken in the order 1, 2, 4, 3 to walk the quad's outline; TRACE
                // below uses the same order but does not remove a doubled corner.
                var pts = new List<V2> { P(sd.FirstVertex), P(sd.SecondVertex), P(sd.FourthVertex), P(sd.ThirdVertex) };
                // Dreieck (3. und 4. Eckpunkt gleich): doppelten Punkt entfernen.
                if (pts[2].Near(pts[3], 1e-12)) pts.RemoveAt(3);
                e = new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = pts, Bulges = pts.Select(_ => 0.0).ToList() } } };
                break;
            }
            case Trace tr:
            {
                var pts = new List<V2> { P(tr.FirstVertex), P(tr.SecondVertex), P(tr.FourthVertex), P(tr.ThirdVertex) };
                e = new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = pts, Bulges = pts.Select(_ => 0.0).ToList() } } };
                break;
            }
            case Leader ld:
            {
                // e stays null here, so the two leader parts get their head through ApplyHead one
                // by one and not at the end.
                var vs = ld.Vertexes.Select(P).ToList();
                if (vs.Count < 2) break;
                // Leader als offene Polylinie plus gefüllte Pfeilspitze.
                result.Add(ApplyHead(new PolyEnt(vs, false), o));
                var dir = vs[0] - vs[1];
                var u = dir.Normalized();
                // The arrow tip is the first vertex, pointing away from the second. Its size comes
                // from the leader style, or 2.5 without one.
                var tri = DimEnt.Arrow(vs[0], u, ld.Style?.ArrowSize ?? 2.5);
                result.Add(ApplyHead(new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = tri.ToList(), Bulges = { 0, 0, 0 } } } }, o));
                break;
            }
            case netDxf.Entities.Insert ins:
                // Blockreferenz auflösen; Schachtelungstiefe begrenzt.
                if (depth > 8) { skip++; break; }
                try
                {
                    foreach (var be in ins.Explode())
                        foreach (var c in ConvertEntity(be, depth + 1, ref skip, ref ctx))
                        {
                            // Block members on layer 0 in a block on layer 0 take the insert's
                            // layer, and its colour when theirs is ByLayer and the insert's is
                            // not.
                            if (c.Layer == "0" && be.Layer?.Name == "0")
                            {
                                c.Layer = ins.Layer?.Name ?? "0";
                                if (c.Color.IsByLayer && ins.Color is { IsByLayer: false }) c.Color = FromAci(ins.Color);
                            }
                            // If Explode or a nested conversion throws, the elements added so far
                            // remain and one skip is counted.
                            result.Add(c);
                        }
                }
                catch { skip++; }
                break;
            default:
                // Every unmatched entity type counts as one skipped element.
                skip++;
                break;
        }
        // ApplyHead runs before the result is returned, so Import's head fallback only sees
        // elements that are still on layer 0.
        if (e != null) result.Add(ApplyHead(e, o));
        return result;
    }

    /// <summary>
    /// ParamToAngle and AngleToParam are an inverse pair; Math.Max keeps AngleToParam from dividing
    /// by a zero axis.
    /// </summary>
    static double ParamToAngle(double t, double a, double b) => Math.Atan2(b * Math.Sin(t), a * Math.Cos(t));
    static double AngleToParam(double ang, double a, double b) => Math.Atan2(Math.Sin(ang) / Math.Max(b, 1e-12), Math.Cos(ang) / Math.Max(a, 1e-12));

    /// <summary>
    /// Passed by ref through the whole conversion. ConvertEntity's skip parameter is this same
    /// skipped field passed by ref, so increments through either name land here.
    /// </summary>
    private struct LoadContext
    {
        public int skipped;
        public Drw d;
        public Dictionary<string, double> rotated;
    }

    /// <summary>
    /// Holds the caches and target document for GetLt and GetLay; lts and layers play the roles of
    /// the local caches in Save.
    /// </summary>
    private struct LinetypeContext
    {
        public Dictionary<string, Linetype> lts;
        public Drw d;
        public DxfDocument doc;
        public Dictionary<string, Layer> layers;
    }
}
