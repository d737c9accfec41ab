using System;

namespace VectorSlate.Core.Model;

/// <summary>Textausrichtung; die Werte sind zugleich Combo-Indizes.</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>Art einer Fangstelle.</summary>
public enum SnapKind { Endpoint, Midpoint, Center, Quadrant, Intersection, Perpendicular, Tangent, Nearest, Node, Insertion, Grid, Apparent, Extension }

/// <summary>Eingeschaltete Objektfang-Arten (AppSettings speichert sie als int).</summary>
[Flags]
public enum SnapModes
{
    None = 0,
    Endpoint = 1, Midpoint = 2, Center = 4, Quadrant = 8, Intersection = 16,
    Perpendicular = 32, Tangent = 64, Nearest = 128, Node = 256, Insertion = 512,
    /// <summary>831: alle außer Tangente und Nächster.</summary>
    Default = Endpoint | Midpoint | Center | Quadrant | Intersection | Perpendicular | Node | Insertion,
}

public enum DimKind { Linear, Aligned, Radius, Diameter, Angular }

/// <summary>Zeichnungseinheiten; die Werte entsprechen DXF $INSUNITS.</summary>
public enum DrawUnits { Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
