using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

/// <summary>Bemaßungs-Stilparameter (Texthoehe, Pfeil, Ueberstaende, Abstaende).</summary>
public sealed class DimStyle
{
    public double TextHeight { get; set; } = 2.5;
    public double ArrowSize { get; set; } = 2.5;
    public double ExtOffset { get; set; } = 0.625; // Versatz der Hilfslinie vom Messpunkt
    public double ExtExtend { get; set; } = 1.25;  // Ueberstand ueber die Masslinie
    public double TextGap { get; set; } = 0.625;   // Abstand Text zur Masslinie
    public int Precision { get; set; } = 2;        // Nachkommastellen
    public bool SuppressTrailingZeros { get; set; } = true;
    public char DecimalSeparator { get; set; } = ',';
    public double Scale { get; set; } = 1.0;       // global skaliert alles

    /// <summary>
    /// Every member is a value type, so the copy shares nothing with the original.
    /// </summary>
    public DimStyle Clone() => (DimStyle)MemberwiseClone();

    public string Format(double value)
    {
        // Precision is clamped to 0..8, and invariant culture guarantees '.' for the trimming
        // below.
        string s = value.ToString("F" + Math.Clamp(Precision, 0, 8),
            System.Globalization.CultureInfo.InvariantCulture);
        // Trimming only happens after a point, so "100" keeps its zeros; 12.50 becomes "12.5" and
        // 3.00 becomes "3".
        if (SuppressTrailingZeros && s.Contains('.'))
            s = s.TrimEnd('0').TrimEnd('.');
        // A tiny negative such as -0.001 trims to "-0", which is shown as "0".
        if (s == "-0") s = "0";
        return s.Replace('.', DecimalSeparator);
    }
}

/// <summary>Zeichenanweisungen einer Bemaßung: Linien, Pfeilspitzen und Text
/// mit gesondertem Ankerpunkt.</summary>
public sealed class DimGraphics
{
    public List<Prim> Lines { get; } = new();            // Mass-/Hilfslinien
    /// <summary>
    /// Each arrowhead is a filled triangle of 3 points.
    /// </summary>
    public List<V2[]> Arrows { get; } = new();           // gefuellte Pfeilspitzen (je 3 Punkte)
    public string Text = "";
    public V2 TextPos;
    public double TextAngle;
    public double TextHeight;
}
