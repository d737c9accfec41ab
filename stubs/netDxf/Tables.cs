// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
using netDxf.Entities;

namespace netDxf.Tables
{
    public sealed class LinetypeSimpleSegment
    {
        /// <summary>Positive = dash, negative = gap, 0 = dot (DXF group 49).</summary>
        public LinetypeSimpleSegment(double length) { Length = length; }
        public double Length { get; }
    }

    public sealed class Linetype
    {
        /// <summary>
        /// Like the Layer here, the name is not checked, where netDxf rejects an empty or otherwise
        /// invalid linetype name with ArgumentException.
        /// </summary>
        public Linetype(string name, IEnumerable<LinetypeSimpleSegment> segments, string description)
        {
            Name = name;
            Segments = segments.ToList();
            Description = description;
        }

        public static Linetype ByLayer => new("ByLayer", [], "");
        public static Linetype Continuous => new("Continuous", [], "Solid line");
        internal static Linetype ByBlock => new("ByBlock", [], "");

        public string Name { get; }
        public List<LinetypeSimpleSegment> Segments { get; }
        internal string Description { get; }
        public bool IsByLayer => string.Equals(Name, "ByLayer", StringComparison.OrdinalIgnoreCase);
        public bool IsByBlock => string.Equals(Name, "ByBlock", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class Layer
    {
        /// <summary>
        /// The name is taken as given, even empty or null; netDxf's Layer throws ArgumentException
        /// for an empty name or one holding characters such as \ &lt; &gt; / ? " : ; * | , = `.
        /// </summary>
        public Layer(string name) { Name = name; }
        public string Name { get; }
        public AciColor Color { get; set; } = new(7);
        public Linetype Linetype { get; set; } = Linetype.Continuous;
        public Lineweight Lineweight { get; set; } = Lineweight.Default;
        /// <summary>Written as a negative colour number when off.</summary>
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
        public bool Plot { get; set; } = true;
    }

    public sealed class TextStyle
    {
        public TextStyle(string name, string font) { Name = name; Font = font; }
        internal static TextStyle Standard => new("Standard", "txt");
        internal string Name { get; }
        internal string Font { get; }
    }

    /// <summary>The DIMSTYLE variables VectorSlate uses; a new style has the DXF defaults.</summary>
    public sealed class DimensionStyle
    {
        internal DimensionStyle(string name) { Name = name; }

        /// <summary>ISO-25: 2.5 text and arrows, 2 decimals, decimal comma, trailing zeros suppressed.</summary>
        public static DimensionStyle Iso25 => new("ISO-25")
        {
            ArrowSize = 2.5, ExtLineOffset = 0.625, ExtLineExtend = 1.25, TextHeight = 2.5, TextOffset = 0.625,
            LengthPrecision = 2, DecimalSeparator = ',', SuppressLinearTrailingZeros = true
        };

        public DimensionStyle Clone(string name)
        {
            var c = (DimensionStyle)MemberwiseClone();
            c.Name = name;
            return c;
        }

        public string Name { get; private set; }
        public TextStyle TextStyle { get; set; } = TextStyle.Standard;
        public double DimScaleOverall { get; set; } = 1.0;         // DIMSCALE 40
        public double ArrowSize { get; set; } = 0.18;              // DIMASZ 41
        public double ExtLineOffset { get; set; } = 0.0625;        // DIMEXO 42
        public double ExtLineExtend { get; set; } = 0.18;          // DIMEXE 44
        public double TextHeight { get; set; } = 0.18;             // DIMTXT 140
        public double TextOffset { get; set; } = 0.09;             // DIMGAP 147
        public short LengthPrecision { get; set; } = 4;            // DIMDEC 271
        public short AngularPrecision { get; set; }                // DIMADEC 179
        public char DecimalSeparator { get; set; } = '.';          // DIMDSEP 278
        public bool SuppressLinearTrailingZeros { get; set; }      // DIMZIN 78, bit 8
        public bool SuppressAngularTrailingZeros { get; set; }     // DIMAZIN 79, bit 2
    }
}

namespace netDxf.Blocks
{
    public sealed class Block
    {
        internal Block(string name) { Name = name; }
        internal string Name { get; }
        internal Vector3 Origin { get; set; }
        public List<EntityObject> Entities { get; } = new();
    }
}
