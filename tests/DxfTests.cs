/*
 * Round-trips drawings through DXF save and load, and feeds hand-built ASCII and binary DXF
 * streams to the loader. Sample builds one drawing that covers settings, a custom line type, layer
 * flags, a dimension style and each entity kind, spread over four layers. The round-trip test
 * compares it field by field, and compares geometry through Shape and SameShape. Other tests read
 * the saved text as group-code pairs and cover the R12 and headerless paths, binary input, error
 * messages, saving through a temporary file, and the conversion of foreign entity types.
 */
using System.Text;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using Xunit;

namespace VectorSlate.Tests;

/// <summary>DXF save and open through DxfIO (issue 3), on the netDxf stand-in in stubs/netDxf.</summary>
public class DxfTests
{
    static V2 P(double x, double y) => new(x, y);

    /// <summary>
    /// Loads from a new stream over the saved bytes, so reading starts at position 0 and does not
    /// depend on the written stream.
    /// </summary>
    static DxfLoadResult RoundTrip(Drawing d)
    {
        var ms = new MemoryStream();
        DxfIO.Save(d, ms);
        return DxfIO.Load(new MemoryStream(ms.ToArray()));
    }

    /// <summary>ASCII DXF from whitespace-separated code/value tokens.</summary>
    static MemoryStream Ascii(string groups) =>
        new(Encoding.ASCII.GetBytes(string.Join("\n", groups.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) + "\n"));

    /// <summary>Binary DXF: 2-byte group codes (R13 and later) or 1-byte ones (R12).</summary>
    static MemoryStream Binary(bool wide, params (int Code, object Value)[] groups)
    {
        // First comes the binary sentinel. Then each group is written as its code in 2 or 1 bytes,
        // a double as 8 raw bytes, or a string as ASCII followed by a zero byte.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x1a\0"));
        foreach (var (c, v) in groups)
        {
            if (wide) w.Write((short)c); else w.Write((byte)c);
            if (v is double x) w.Write(x);
            else { w.Write(Encoding.ASCII.GetBytes((string)v)); w.Write((byte)0); }
        }
        // Copied into a new stream so the loader starts reading at position 0.
        return new MemoryStream(ms.ToArray());
    }

    /// <summary>Sample points of an entity's primitives, order-free, for geometry comparison.</summary>
    static List<V2> Shape(Entity e) => e.Prims()
        .SelectMany(p => new[] { p.PointAt(0), p.PointAt(0.5), p.PointAt(1) })
        .OrderBy(q => Math.Round(q.X, 6)).ThenBy(q => Math.Round(q.Y, 6)).ToList();

    /// <summary>
    /// Both entities must give the same number of samples, and after sorting each pair of samples
    /// must agree within 1e-9.
    /// </summary>
    static void SameShape(Entity a, Entity b)
    {
        List<V2> sa = Shape(a), sb = Shape(b);
        Assert.True(sa.Count == sb.Count, $"{a.Kind}: {sa.Count} vs {sb.Count}");
        for (int i = 0; i < sa.Count; i++)
            Assert.True(sa[i].Near(sb[i], 1e-9), $"{a.Kind}: {sa[i]} vs {sb[i]}");
    }

    static Drawing Sample()
    {
        var d = new Drawing { Units = DrawUnits.Centimeters, LtScale = 2.5, TextHeight = 5, CurrentLayer = "Gesperrt" };
        // Negative values are gaps and 0 is a dot: dash 5, gap, dot, gap.
        d.CustomLineTypes["MYDASH"] = [5, -2.5, 0, -2.5];
        d.Layers.AddRange(
        [
            new Layer { Name = "Kontur", Color = CadColor.Aci(1), LineType = "DASHED", LineWeight = 0.5 },
            new Layer { Name = "Farbe", Color = CadColor.FromRgb(0x12, 0x34, 0x56), Visible = false, Plot = false },
            new Layer { Name = "Gesperrt", Color = CadColor.Aci(5), LineType = "MYDASH", Locked = true, LineWeight = 0.13 },
        ]);
        d.Dim = new DimStyle { TextHeight = 3.5, ArrowSize = 3, ExtOffset = 1, ExtExtend = 2, TextGap = 0.8, Precision = 3, DecimalSeparator = '.', SuppressTrailingZeros = false, Scale = 2 };
        // The list holds six dimensions (linear, rotated linear, aligned, radius, diameter and
        // angular). It also holds bulged polylines, among them a half circle of bulge 1, an
        // elliptical arc limited by T0 and T1, and a hatch loop that is a full circle.
        var es = new List<Entity>
        {
            new LineEnt(P(1, 2), P(30, 4)) { Color = CadColor.Aci(3), LineType = "HIDDEN", LineWeight = 0.35 },
            new CircleEnt(P(5, 5), 3) { Color = CadColor.FromRgb(200, 100, 50) },
            new ArcEnt(P(10, 10), 4, 0.3, 2.5),
            new PolyEnt { Pts = [P(0, 0), P(10, 0), P(10, 10), P(0, 10)], Bulges = [0, 0.5, 0, -0.3], Closed = true },
            new PolyEnt { Pts = [P(0, 0), P(4, 1), P(8, 0)], Bulges = [1, 0, 0] },
            new EllipseEnt { C = P(20, 20), Major = P(6, 2), Ratio = 0.4 },
            new EllipseEnt { C = P(-5, 3), Major = P(0, 4), Ratio = 0.5, T0 = 0.4, T1 = 4.0 },
            new PointEnt(P(7, -3)),
            new DimEnt { Type = DimKind.Linear, P1 = P(0, 0), P2 = P(10, 3), Loc = P(5, 8), TextOverride = "L=<>" },
            new DimEnt { Type = DimKind.Linear, P1 = P(0, 0), P2 = P(10, 3), Rotation = 0.3, Loc = P(2, -6), TextOverride = "<> mm" },
            new DimEnt { Type = DimKind.Aligned, P1 = P(0, 0), P2 = P(10, 5), Loc = P(3, 9), TextOverride = "A" },
            new DimEnt { Type = DimKind.Radius, P1 = P(50, 50), P2 = P(53, 54), Loc = P(56, 58), TextOverride = "R<>" },
            new DimEnt { Type = DimKind.Diameter, P1 = P(50, 50), P2 = P(47, 46), Loc = P(48.5, 48), TextOverride = "D<>" },
            // Loc picks the outer 270° arc, which starts on the leg P3.
            new DimEnt { Type = DimKind.Angular, P1 = P(0, 0), P2 = P(10, 0), P3 = P(0, 20), Loc = P(-25, -25), TextOverride = "<>°" },
            new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = [P(0, 0), P(5, 0), P(5, 5)], Bulges = [0, 0, 0] } } },
            new HatchEnt
            {
                Pattern = "ANSI31", Scale = 2, Angle = 15, Color = CadColor.Aci(2),
                Loops = { new HatchLoop { Pts = [P(0, 0), P(20, 0), P(20, 20), P(0, 20)], Bulges = [0, 0, 0, 0] },
                          new HatchLoop { Pts = [P(5, 5), P(15, 5), P(15, 15)], Bulges = [0, 0.4, 0] } }
            },
            // A circle: two points whose bulges close the loop.
            new HatchEnt { Pattern = "SOLID", Loops = { new HatchLoop { Pts = [P(30, 0), P(40, 0)], Bulges = [1, 1] } } },
        };
        // Alignments 0 to 2 are used for both texts. The second text spans two lines and holds
        // braces and a backslash that must survive the save.
        for (int a = 0; a < 3; a++)
        {
            es.Add(new TextEnt { Value = "Einzeilig ä", P = P(a, 30), Height = 2.5, Rotation = 0.5, Align = (TextAlign)a });
            es.Add(new TextEnt { Value = "Zeile {1}\nZweite \\ Zeile", P = P(a, 40), Height = 3, Rotation = 5.9, Align = (TextAlign)a });
        }
        string[] layers = ["Kontur", "0", "Farbe", "Gesperrt"];
        // Cycling through four layers puts entities on the hidden layer and the locked layer too.
        // AddKeepLayer returns the added entity, whose layer is then set.
        for (int i = 0; i < es.Count; i++) d.AddKeepLayer(es[i]).Layer = layers[i % layers.Length];
        return d;
    }

    [Fact]
    public void Save_then_open_keeps_every_entity_layer_and_setting()
    {
        var d = Sample();
        var r = RoundTrip(d);
        var g = r.Drawing;
        // This is the loader's name for the R2000 format that Save writes; with nothing skipped,
        // every entity round-trips.
        Assert.Equal("AutoCad2000", r.Version);
        Assert.Equal(0, r.Skipped);
        Assert.Equal((DrawUnits.Centimeters, 2.5, 5.0, "Gesperrt"), (g.Units, g.LtScale, g.TextHeight, g.CurrentLayer));
        Assert.Equal((3.5, 3.0, 1.0, 2.0, 0.8, 3, '.', false, 2.0),
            (g.Dim.TextHeight, g.Dim.ArrowSize, g.Dim.ExtOffset, g.Dim.ExtExtend, g.Dim.TextGap, g.Dim.Precision, g.Dim.DecimalSeparator, g.Dim.SuppressTrailingZeros, g.Dim.Scale));
        Assert.Equal(new[] { 5, -2.5, 0, -2.5 }, g.CustomLineTypes["MYDASH"]);
        foreach (var l in d.Layers)
        {
            var l2 = g.FindLayer(l.Name);
            Assert.NotNull(l2);
            Assert.Equal((l.Color, l.LineType, l.LineWeight, l.Visible, l.Locked, l.Plot), (l2.Color, l2.LineType, l2.LineWeight, l2.Visible, l2.Locked, l2.Plot));
        }
        // Entity order is kept, so entities are compared pairwise by index.
        Assert.Equal(d.Entities.Count, g.Entities.Count);
        for (int i = 0; i < d.Entities.Count; i++)
        {
            Entity a = d.Entities[i], b = g.Entities[i];
            Assert.Equal(a.GetType(), b.GetType());
            Assert.Equal((a.Layer, a.Color, a.LineType, a.LineWeight), (b.Layer, b.Color, b.LineType, b.LineWeight));
            SameShape(a, b);
            switch (a)
            {
                case TextEnt t:
                    var t2 = (TextEnt)b;
                    Assert.Equal((t.Value, t.Align, t.Height), (t2.Value, t2.Align, t2.Height));
                    // The loaded rotation is compared with Geo.Norm of the original rather than
                    // with the raw 5.9.
                    Assert.True(t.P.Near(t2.P, 1e-9) && Math.Abs(Geo.Norm(t.Rotation) - t2.Rotation) < 1e-9);
                    break;
                case DimEnt m:
                    var m2 = (DimEnt)b;
                    Assert.Equal((m.Type, m.TextOverride), (m2.Type, m2.TextOverride));
                    Assert.Equal(m.Measurement, m2.Measurement, 9);
                    break;
                case HatchEnt h:
                    var h2 = (HatchEnt)b;
                    Assert.Equal((h.Pattern, h.Scale, h.Angle, h.Loops.Count), (h2.Pattern, h2.Scale, h2.Angle, h2.Loops.Count));
                    break;
            }
        }
    }

    [Fact]
    public void Saved_file_is_ascii_R2000_with_unique_handles_and_dimension_blocks()
    {
        var ms = new MemoryStream();
        DxfIO.Save(Sample(), ms);
        // ASCII DXF alternates a code line and a value line. Codes may be padded, hence the Trim.
        var lines = Encoding.ASCII.GetString(ms.ToArray()).Split("\r\n");
        var pairs = Enumerable.Range(0, lines.Length / 2).Select(i => (Code: lines[2 * i].Trim(), Value: lines[2 * i + 1])).ToList();
        // AC1015 is the R2000 version code, and ä must appear as the \U+00E4 escape.
        Assert.Contains(("1", "AC1015"), pairs);
        Assert.Contains(("1", "Einzeilig \\U+00E4"), pairs);
        // Codes 5 and 105 carry handles, and no handle may repeat.
        var handles = pairs.Where(p => p.Code is "5" or "105").Select(p => p.Value).ToList();
        Assert.Equal(handles.Count, handles.Distinct().Count());
        // Every dimension names its block *D<n>, and each such block holds the dimension's lines.
        var dimBlocks = pairs.Where((p, i) => p.Code == "2" && p.Value.StartsWith("*D") && pairs[i - 1].Code == "100" && pairs[i - 1].Value == "AcDbDimension").ToList();
        // One named block for each of the sample's six dimensions.
        Assert.Equal(6, dimBlocks.Count);
        foreach (var (_, name) in dimBlocks)
        {
            // Finds the block definition with that name and its ENDBLK, then requires a LINE or
            // ARC and a SOLID between them.
            int at = Enumerable.Range(1, pairs.Count - 1).First(i => pairs[i] == ("2", name) && pairs[i - 1] == ("100", "AcDbBlockBegin"));
            int end = pairs.FindIndex(at, p => p == ("0", "ENDBLK"));
            Assert.Contains(pairs.GetRange(at, end - at), p => p == ("0", "LINE") || p == ("0", "ARC"));
            Assert.Contains(pairs.GetRange(at, end - at), p => p == ("0", "SOLID"));
        }
        Assert.Contains(("2", "OBJECTS"), pairs);
    }

    [Fact]
    public void R12_and_unknown_versions_go_through_the_legacy_reader()
    {
        // Block B has base point (10,0) and one line from (10,0) to (20,0). The entities are a
        // line, an insert of B at (0,10), and a 3DFACE that is not converted.
        const string body = "0 SECTION 2 BLOCKS 0 BLOCK 8 0 2 B 70 0 10 10 20 0 0 LINE 8 0 10 10 20 0 11 20 21 0 0 ENDBLK 0 ENDSEC " +
            "0 SECTION 2 ENTITIES 0 LINE 8 0 10 0 20 0 11 5 21 5 0 INSERT 8 0 2 B 10 0 20 10 0 3DFACE 8 0 0 ENDSEC 0 EOF";
        // The same body is loaded once with an R12 header and once with no header at all.
        var r12 = DxfIO.Load(Ascii("0 SECTION 2 HEADER 9 $ACADVER 1 AC1009 0 ENDSEC " + body));
        Assert.Equal("AutoCad12", r12.Version);
        var unknown = DxfIO.Load(Ascii(body));
        Assert.Equal("unbekannt", unknown.Version);
        foreach (var r in new[] { r12, unknown })
        {
            Assert.Equal(2, r.Drawing.Entities.Count);
            Assert.True(Assert.IsType<LineEnt>(r.Drawing.Entities[0]).B.Near(P(5, 5)));
            // The block's base point (10,0) lands on the insertion point (0,10).
            var ins = Assert.IsType<LineEnt>(r.Drawing.Entities[1]);
            // The insert shifts the block line by (0,10) − (10,0) = (−10,10), so (10,0)→(0,10) and
            // (20,0)→(10,10).
            Assert.True(ins.A.Near(P(0, 10)) && ins.B.Near(P(10, 10)), $"{ins.A} {ins.B}");
            // The legacy reader's own note, without the netDxf path's examples.
            Assert.Equal(new[] { "1 Element(e) wurden übersprungen." }, r.Notes);
        }
    }

    [Fact]
    public void Binary_dxf_is_read_or_refused_with_a_message()
    {
        (int, object)[] header(string v) => [(0, "SECTION"), (2, "HEADER"), (9, "$ACADVER"), (1, v), (0, "ENDSEC")];
        (int, object)[] line = [(0, "SECTION"), (2, "ENTITIES"), (0, "LINE"), (8, "0"), (10, 1.5), (20, 2.0), (11, 7.0), (21, 8.0), (0, "ENDSEC"), (0, "EOF")];
        // R2000 binary with 2-byte codes loads like ASCII.
        var ok = DxfIO.Load(Binary(true, [.. header("AC1015"), .. line]));
        var l = Assert.IsType<LineEnt>(Assert.Single(ok.Drawing.Entities));
        Assert.True(l.A.Near(P(1.5, 2)) && l.B.Near(P(7, 8)));

        // R12 binary with 1-byte codes is refused with exactly this message.
        var old = Assert.Throws<InvalidDataException>(() => DxfIO.Load(Binary(false, [.. header("AC1009"), .. line])));
        Assert.Equal("Binäres DXF dieser Version wird nicht unterstützt – bitte als ASCII-DXF speichern.", old.Message);
        var bytes = Binary(true, [.. header("AC1015"), .. line]).ToArray();
        // Cutting the last 20 bytes breaks a value, and the error carries the read-failure prefix.
        var cut = Assert.Throws<InvalidDataException>(() => DxfIO.Load(new MemoryStream(bytes[..^20])));
        Assert.StartsWith("Die DXF-Datei konnte nicht gelesen werden: ", cut.Message);

        // Text with no DXF groups gets its own message.
        var none = Assert.Throws<InvalidDataException>(() => DxfIO.Load(new MemoryStream(Encoding.ASCII.GetBytes("keine Zeichnung"))));
        Assert.Equal("Keine DXF-Daten gefunden.", none.Message);
    }

    [Fact]
    public void Save_to_path_replaces_the_file_only_after_a_complete_write()
    {
        var dir = Directory.CreateTempSubdirectory("vsdxf");
        try
        {
            var path = Path.Combine(dir.FullName, "a.dxf");
            File.WriteAllText(path, "alt");
            var d = Sample();
            // The temporary file cannot be created: the save fails and the old file stays.
            Directory.CreateDirectory(path + ".tmp");
            Assert.ThrowsAny<Exception>(() => DxfIO.Save(d, path));
            Assert.Equal("alt", File.ReadAllText(path));
            Directory.Delete(path + ".tmp");
            // After a successful save the temporary file is gone and the target holds the full
            // drawing.
            DxfIO.Save(d, path);
            Assert.False(File.Exists(path + ".tmp"));
            Assert.Equal(d.Entities.Count, DxfIO.Load(path).Drawing.Entities.Count);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Foreign_entities_spline_insert_polyline3d_solid_leader_and_edge_hatch_load()
    {
        // The tokens are split on whitespace, so the line breaks here only aid reading.
        var r = DxfIO.Load(Ascii("""
            0 SECTION 2 HEADER 9 $ACADVER 1 AC1015 0 ENDSEC
            0 SECTION 2 BLOCKS
            0 BLOCK 8 0 2 B 70 0 10 1 20 1 30 0
            0 LINE 8 0 10 1 20 1 11 3 21 1
            0 CIRCLE 8 0 62 3 10 2 20 2 40 1
            0 ENDBLK 8 0
            0 ENDSEC
            0 SECTION 2 ENTITIES
            0 SPLINE 8 S 70 8 71 2 72 6 73 3 40 0 40 0 40 0 40 1 40 1 40 1 10 0 20 0 10 5 20 10 10 10 20 0
            0 INSERT 8 Ins 2 B 10 10 20 10 41 2 42 2 50 90
            0 POLYLINE 8 P 66 1 70 8 10 0 20 0 30 0
            0 VERTEX 8 P 10 0 20 0 30 0 70 32
            0 VERTEX 8 P 10 1 20 2 30 3 70 32
            0 VERTEX 8 P 10 4 20 5 30 6 70 32
            0 SEQEND 8 P
            0 SOLID 8 F 10 0 20 0 11 4 21 0 12 0 22 3 13 4 23 3
            0 LEADER 8 L 3 Standard 71 1 76 3 10 0 20 0 10 10 20 0 10 10 20 5
            0 HATCH 8 H 10 0 20 0 30 0 2 SOLID 70 1 71 0 91 1
            92 1 93 4 72 1 10 0 20 0 11 10 21 0 72 2 10 10 20 5 40 5 50 270 51 90 73 1
            72 1 10 10 20 10 11 0 21 10 72 1 10 0 20 10 11 0 21 0 97 0
            75 0 76 1 98 0
            0 INSERT 8 0 62 1 2 B 10 0 20 0
            0 ENDSEC 0 EOF
            """));
        Assert.Equal("AutoCad2000", r.Version);
        var es = r.Drawing.Entities;
        // Degree 2, knots 0 0 0 1 1 1 and three control points make one quadratic Bézier, which is
        // loaded as a sampled polyline.
        var spline = Assert.IsType<PolyEnt>(es[0]);
        Assert.True(spline.Pts[0].Near(P(0, 0)) && spline.Pts[^1].Near(P(10, 0)));
        // The quadratic Bézier (0,0) (5,10) (10,0) is y = 2x − x²/5.
        Assert.All(spline.Pts, q => Assert.Equal(2 * q.X - q.X * q.X / 5, q.Y, 9));

        // The insert is at (10,10) with scale 2, rotation 90° and base (1,1). The block line
        // (1,1)→(3,1) is (0,0)→(2,0) relative to the base, (0,0)→(4,0) after scaling, (0,0)→(0,4)
        // after rotation, and (10,10)→(10,14) after the move.
        var ln = Assert.IsType<LineEnt>(es[1]);
        Assert.True(ln.A.Near(P(10, 10)) && ln.B.Near(P(10, 14)), $"{ln.A} {ln.B}");
        // The circle at (2,2) with radius 1 maps the same way to (8,12) with radius 2. Block
        // content on layer 0 takes the insert's layer.
        var ci = Assert.IsType<CircleEnt>(es[2]);
        Assert.True(ci.C.Near(P(8, 12)) && Math.Abs(ci.R - 2) < 1e-9 && ci.Layer == "Ins");

        // Flag 8 marks a 3D polyline, and the vertex Z values are dropped.
        var p3 = Assert.IsType<PolyEnt>(es[3]);
        Assert.Equal(new[] { P(0, 0), P(1, 2), P(4, 5) }, p3.Pts);
        // A SOLID lists (0,3) before (4,3), and the loop stores the corners in outline order.
        var solid = Assert.IsType<HatchEnt>(es[4]);
        Assert.Equal(new[] { P(0, 0), P(4, 0), P(4, 3), P(0, 3) }, solid.Loops[0].Pts);
        Assert.Equal(new[] { P(0, 0), P(10, 0), P(10, 5) }, Assert.IsType<PolyEnt>(es[5]).Pts);
        Assert.True(Assert.IsType<HatchEnt>(es[6]).IsSolid);

        // The boundary runs as a line, then an arc centred at (10,5) with radius 5 from 270° to
        // 90° counter-clockwise, then two lines. The half-circle arc becomes the segment
        // (10,0)→(10,10) with bulge tan(180°/4) = 1.
        var hatch = Assert.IsType<HatchEnt>(es[7]);
        var loop = Assert.Single(hatch.Loops);
        Assert.Equal(4, loop.Pts.Count);
        Assert.True(loop.Pts[1].Near(P(10, 0)) && loop.Pts[2].Near(P(10, 10)));
        Assert.Equal(1, loop.Bulges[1], 9);
        // Block content of an insert on layer 0 keeps its own colour; a ByLayer one takes the insert's.
        Assert.Equal((CadColor.Aci(1), CadColor.Aci(3)), (es[8].Color, es[9].Color));
        // The final insert adds es[8] and es[9], making ten entities in all.
        Assert.Equal(10, es.Count);
    }
}
