/*
 * Holds one drawing's layers, entities, dimension style and working settings, and works out each
 * entity's effective color, line type and weight from its own values or from its layer. Layer
 * names are matched case-insensitively throughout. GetLayer, Current and the Add methods create a
 * missing layer on demand. The visibility, lock, color, line type and weight queries fall back to
 * defaults instead of adding a layer. CloneDeep gives a copy whose lists, dimension style and
 * custom line type table are separate from this drawing's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Model;

public sealed class Drawing
{
    /// <summary>Die LTSCALE-Systemvariable: Maßstab aller werkseitigen Strichmuster.</summary>
    public double LtScale { get; set; } = 1.0;

    /// <summary>Ermittelt ein Strichmuster per Name – erst die mitgelieferten Muster, dann die
    /// eigene Tabelle (DASH-Definitionen). Unbekannt ⇒ ununterbrochen.</summary>
    public double[] PatternOf(string name)
    {
        // Built-in line types are checked first, so a DASH entry with the same name as a built-in
        // pattern is never returned.
        var std = LineTypes.Find(name);
        if (std != null) return std.Pattern;
        if (name != null && CustomLineTypes.TryGetValue(name, out var pat)) return pat;
        // An empty pattern means a continuous line; it is also the result for a null name that the
        // built-in lookup does not find.
        return Array.Empty<double>();
    }
    /// <summary>
    /// Layer "0" exists from the start and is where GetLayer sends blank names.
    /// </summary>
    public List<Layer> Layers { get; set; } = [new Layer { Name = "0" }];
    public List<Entity> Entities { get; set; } = new();
    public string CurrentLayer { get; set; } = "0";

    /// <summary>Bemaßungsvariable (DIMVAR) der Zeichnung.</summary>
    public DimStyle Dim { get; set; } = new();

    public DrawUnits Units { get; set; } = DrawUnits.Millimeters;

    /// <summary>Arbeitsvorgabe für die Schrifthöhe der nächsten Beschriftung – je Zeichnung.</summary>
    public double TextHeight { get; set; } = 3.5;
    public double GridSpacing { get; set; } = 10;
    public double SnapSpacing { get; set; } = 5;

    /// <summary>DASH-Strichmuster, per Befehl DASH in der Zeichnung hinterlegt;
    /// <see cref="PatternOf"/> prüft sie nach den standardmäßigen (Schlüssel unbeachtet
    /// der Groß-/Kleinschreibung).</summary>
    public Dictionary<string, double[]> CustomLineTypes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static Drawing CreateDefault()
    {
        // ISO 128 führt die Mittel- und Hilfslinien zu feineren Strichwerten als der
        // Vollkontur.
        var d = new Drawing();
        d.Layers.AddRange(
        [
            new Layer { Name = "Kontur", Color = CadColor.Aci(7), LineWeight = 0.50 },
            new Layer { Name = "Verdeckt", Color = CadColor.Aci(8), LineType = "HIDDEN", LineWeight = 0.25 },
            new Layer { Name = "Mittellinien", Color = CadColor.Aci(1), LineType = "CENTER", LineWeight = 0.25 },
            new Layer { Name = "Bemaßung", Color = CadColor.Aci(4), LineWeight = 0.25 },
            new Layer { Name = "Schraffur", Color = CadColor.Aci(3), LineWeight = 0.18 },
            new Layer { Name = "Text", Color = CadColor.Aci(2), LineWeight = 0.25 },
            new Layer { Name = "Hilfslinien", Color = CadColor.Aci(9), LineWeight = 0.13, Plot = false },
        ]);
        // Entities added afterwards with Add land on "Kontur".
        d.CurrentLayer = "Kontur";
        return d;
    }

    /// <summary>
    /// Returns the first layer whose name matches ignoring case, or null if there is none.
    /// </summary>
    public Layer? FindLayer(string name) => Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    public Layer GetLayer(string name)
    {
        // A null or whitespace name resolves to "0". A layer that is not found is created and
        // appended, so this call can change Layers.
        var l = FindLayer(string.IsNullOrWhiteSpace(name) ? "0" : name);
        if (l != null) return l;
        l = new Layer { Name = string.IsNullOrWhiteSpace(name) ? "0" : name };
        Layers.Add(l);
        return l;
    }

    /// <summary>
    /// Reading this can add a layer when CurrentLayer names one that does not exist.
    /// </summary>
    public Layer Current => GetLayer(CurrentLayer);

    /// <summary>
    /// Entities on a layer that does not exist count as visible and unlocked.
    /// </summary>
    public bool IsVisible(Entity e) => FindLayer(e.Layer)?.Visible ?? true;
    public bool IsLocked(Entity e) => FindLayer(e.Layer)?.Locked ?? false;

    /// <summary>
    /// A ByLayer entity on a missing layer gets ACI 7.
    /// </summary>
    public CadColor ColorOf(Entity e) => e.Color.IsByLayer ? FindLayer(e.Layer)?.Color ?? CadColor.Aci(7) : e.Color;

    public string LineTypeOf(Entity e) =>
        string.Equals(e.LineType, "ByLayer", StringComparison.OrdinalIgnoreCase) ? FindLayer(e.Layer)?.LineType ?? "Continuous" : e.LineType;

    public double WeightOf(Entity e)
    {
        // A negative entity weight means "by layer". An entity at -1 on a layer at 0.50 gets 0.50.
        // If that layer is missing or also negative, the result is 0.25. An entity weight of 0 is
        // kept as 0.
        double w = e.LineWeight >= 0 ? e.LineWeight : (FindLayer(e.Layer)?.LineWeight ?? -1);
        return w >= 0 ? w : 0.25;
    }

    public Box Extents(bool visibleOnly = true)
    {
        // Starting from Box.Empty means an empty drawing, or one where every entity is hidden,
        // returns the empty box.
        Box b = Box.Empty;
        foreach (var e in Entities)
        {
            if (visibleOnly && !IsVisible(e)) continue;
            b = b.Union(e.Bounds());
        }
        return b;
    }

    public T Add<T>(T e) where T : Entity
    {
        // Replaces the entity's own layer with the current one and makes sure that layer exists.
        // Use AddKeepLayer to keep the entity's layer.
        e.Layer = CurrentLayer;
        GetLayer(e.Layer);
        Entities.Add(e);
        return e;
    }

    public T AddKeepLayer<T>(T e) where T : Entity
    {
        GetLayer(e.Layer);
        Entities.Add(e);
        return e;
    }

    public Drawing CloneDeep()
    {
        // MemberwiseClone copies the scalar settings. The reference members are then replaced so
        // that edits to the copy's layers, entities, dimension style or custom line types do not
        // reach this drawing.
        var d = (Drawing)MemberwiseClone();
        d.Layers = Layers.Select(l => l.Clone()).ToList();
        d.Entities = Entities.Select(e => (Entity)e.Clone()).ToList();
        d.Dim = Dim.Clone();
        // The comparer is passed again so lookups in the copy stay case-insensitive.
        d.CustomLineTypes = new Dictionary<string, double[]>(CustomLineTypes,
            StringComparer.OrdinalIgnoreCase);
        return d;
    }
}
