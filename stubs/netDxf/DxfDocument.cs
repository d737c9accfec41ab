// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf
{
    public readonly record struct Vector2(double X, double Y);

    public readonly record struct Vector3(double X, double Y, double Z);

    /// <summary>AutoCAD colour index (0 = ByBlock, 256 = ByLayer) or, with UseTrueColor, an RGB colour.</summary>
    public sealed class AciColor
    {
        public AciColor(short index) { Index = index; }

        /// <summary>A true colour; group 62 then carries index 7 for readers without group 420.</summary>
        public AciColor(byte r, byte g, byte b) { R = r; G = g; B = b; Index = 7; UseTrueColor = true; }

        public static AciColor ByLayer => new(256);
        internal static AciColor ByBlock => new(0);
        public short Index { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public bool UseTrueColor { get; set; }
        public bool IsByLayer => !UseTrueColor && Index == 256;
        public bool IsByBlock => !UseTrueColor && Index == 0;
    }

    /// <summary>DXF group 370 values; W25 is 0.25 mm.</summary>
    public enum Lineweight
    {
        ByLayer = -1, ByBlock = -2, Default = -3,
        W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30, W35 = 35,
        W40 = 40, W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106,
        W120 = 120, W140 = 140, W158 = 158, W200 = 200, W211 = 211
    }

    /// <summary>A drawing; Save always writes AutoCAD 2000 (AC1015), the version DxfIO asks for.</summary>
    public sealed class DxfDocument
    {
        public DxfDocument(DxfVersion version)
        {
            Layers.Add(new Layer("0"));
            Linetypes.Add(Linetype.ByLayer);
            Linetypes.Add(Linetype.ByBlock);
            Linetypes.Add(Linetype.Continuous);
            TextStyles.Add(TextStyle.Standard);
            DimensionStyles.Add(new DimensionStyle("Standard"));
        }

        /// <summary>Save writes an anonymous block *D&lt;n&gt; with the picture of each dimension.</summary>
        public bool BuildDimensionBlocks { get; set; }

        public HeaderVariables DrawingVariables { get; } = new();
        public TableCollection<Linetype> Linetypes { get; } = new(l => l.Name);
        public TableCollection<Layer> Layers { get; } = new(l => l.Name);
        public TableCollection<TextStyle> TextStyles { get; } = new(s => s.Name);
        public TableCollection<DimensionStyle> DimensionStyles { get; } = new(s => s.Name);
        public EntityCollection Entities { get; } = new();

        /// <summary>Writes an ASCII DXF (AC1015); false if the stream could not be written.</summary>
        public bool Save(Stream stream)
        {
            try
            {
                DxfWriter.Write(this, stream);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Reads an ASCII or binary DXF of R2000 or later.</summary>
        public static DxfDocument Load(Stream stream) => DxfReader.Read(stream);

        /// <summary>The version from $ACADVER (Unknown when missing or not listed); binary tells a
        /// binary DXF by its sentinel.</summary>
        public static DxfVersion CheckDxfFileVersion(Stream stream, out bool isBinary) => DxfReader.CheckVersion(stream, out isBinary);
    }

    /// <summary>2D vector arithmetic for the stand-in's geometry; angles in radians unless named Deg.</summary>
    internal static class Vec
    {
        public static Vector3 To3(this Vector2 v) => new(v.X, v.Y, 0);
        public static Vector2 To2(this Vector3 v) => new(v.X, v.Y);
        public static Vector2 Plus(this Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 Minus(this Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 Times(this Vector2 a, double s) => new(a.X * s, a.Y * s);
        public static double Dot(this Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
        public static double Length(this Vector2 a) => Math.Sqrt(a.Dot(a));
        public static Vector2 Perp(this Vector2 a) => new(-a.Y, a.X);
        public static Vector2 Unit(this Vector2 a) => a.Length() < 1e-15 ? new Vector2(1, 0) : a.Times(1 / a.Length());
        public static double Angle(this Vector2 a) => Math.Atan2(a.Y, a.X);
        public static Vector2 Polar(double angle, double length) => new(Math.Cos(angle) * length, Math.Sin(angle) * length);
        public static double Rad(double deg) => deg * Math.PI / 180;
        public static double Deg(double rad) => rad * 180 / Math.PI;
        /// <summary>Counterclockwise sweep from one angle to another, 0 ≤ result &lt; 2π.</summary>
        public static double Ccw(double from, double to)
        {
            double d = (to - from) % (2 * Math.PI);
            return d < 0 ? d + 2 * Math.PI : d;
        }
    }
}

namespace netDxf.Header
{
    /// <summary>Ordered by release; Unknown sorts first.</summary>
    public enum DxfVersion { Unknown, AutoCad12, AutoCad13, AutoCad14, AutoCad2000, AutoCad2004, AutoCad2007, AutoCad2010, AutoCad2013, AutoCad2018 }

    public sealed class HeaderVariables
    {
        public netDxf.Units.DrawingUnits InsUnits { get; set; } = netDxf.Units.DrawingUnits.Unitless;
        public double LtScale { get; set; } = 1.0;
        public double TextSize { get; set; } = 2.5;
        public bool LwDisplay { get; set; }
        public netDxf.Units.LinearUnitType LUnits { get; set; } = netDxf.Units.LinearUnitType.Decimal;
        public string LastSavedBy { get; set; } = "";
        public string CLayer { get; set; } = "0";
    }
}

namespace netDxf.Units
{
    /// <summary>$INSUNITS values.</summary>
    public enum DrawingUnits { Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    /// <summary>$LUNITS values.</summary>
    public enum LinearUnitType { Decimal = 2 }
}

namespace netDxf.Objects
{
    /// <summary>A symbol table: names are unique regardless of case.</summary>
    public sealed class TableCollection<T> : IEnumerable<T> where T : class
    {
        readonly List<T> items = new();
        readonly Func<T, string> name;

        internal TableCollection(Func<T, string> name) { this.name = name; }

        /// <summary>Adds the item, or returns the entry that already has its name.</summary>
        public T Add(T item)
        {
            var old = this[name(item)];
            if (old != null) return old;
            items.Add(item);
            return item;
        }

        /// <summary>The entry of that name, or null.</summary>
        public T this[string key] => items.FirstOrDefault(i => string.Equals(name(i), key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The model space entities.</summary>
    public sealed class EntityCollection
    {
        readonly List<EntityObject> all = new();
        public void Add(EntityObject entity) => all.Add(entity);
        public IEnumerable<EntityObject> All => all;
        public IEnumerable<Dimension> Dimensions => all.OfType<Dimension>();
    }
}
