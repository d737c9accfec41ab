namespace VectorSlate.Core.Model;

/// <summary>Layer mit Vorgaben für Farbe, Linientyp und Strichstärke.</summary>
public sealed class Layer
{
    public string Name { get; set; } = "0";
    public CadColor Color { get; set; } = CadColor.Aci(7);
    public string LineType { get; set; } = LineTypes.Continuous;
    /// <summary>Strichstärke in mm; negativ = keine Angabe.</summary>
    public double LineWeight { get; set; } = -1;
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public bool Plot { get; set; } = true;

    public Layer Clone() => (Layer)MemberwiseClone();
}
