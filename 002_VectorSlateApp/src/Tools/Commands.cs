/*
 * Holds the table of every command the editor knows, each with its internal id, German title,
 * toolbox icon, typed aliases, group, tooltip and an optional factory that builds the Tool which
 * carries out the command. Find resolves what a user typed to an entry by alias or title, and Get
 * looks an entry up by its fixed id. Both searches walk the same list from the front, so the order
 * of All also decides which entry wins a match.
 */
using Material.Icons;

namespace VectorSlate.App.Tools;

/// <summary>Definition eines Befehls: Name, Icon, Kurzformen, Tipp und Tool-Fabrik.
/// Die Reihenfolge ist die Reihenfolge der Buttons in der Toolbox.</summary>
public sealed record CommandDef(
    string Id, string Title, MaterialIconKind Icon, string[] Aliases,
    Func<Tool>? Factory, string Group, string Tip);

/// <summary>
/// Static, read-only registry; nothing here changes after type initialization.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Each Factory lambda builds a new Tool on every call, so no state carries over between runs
    /// of a command. Several commands share one tool class and differ only by its argument:
    /// MoveTool for move/copy, TrimTool for trim/extend, FilletTool for fillet/chamfer,
    /// LinearDimTool and RadialDimTool for their two variants, MeasureTool for distance, area and
    /// id. Every entry in the Ansicht and Datei groups has a null Factory and creates no Tool here.
    /// </summary>
    public static readonly IReadOnlyList<CommandDef> All = new CommandDef[]
    {
        // Zeichnen
        new("line", "Linie", MaterialIconKind.VectorLine, ["L", "LINIE", "LINE"],
            () => new LineTool(), "Zeichnen", "Linienzug aus einzelnen Linien (L)"),
        new("pline", "Polylinie", MaterialIconKind.VectorPolyline, ["PL", "PLINIE", "PLINE"],
            () => new PolylineTool(), "Zeichnen", "Zusammenhängende Linien und Bögen (PL)"),
        new("rect", "Rechteck", MaterialIconKind.VectorRectangle, ["REC", "RECHTECK", "RECTANG"],
            () => new RectTool(), "Zeichnen", "Rechteck aus zwei Ecken, optional abgerundet (REC)"),
        new("polygon", "Polygon", MaterialIconKind.VectorPolygon, ["POL", "POLYGON"],
            () => new PolygonTool(), "Zeichnen", "Regelmäßiges Vieleck (POL)"),
        new("circle", "Kreis", MaterialIconKind.VectorCircle, ["C", "K", "KREIS", "CIRCLE"],
            () => new CircleTool(), "Zeichnen", "Kreis über Mittelpunkt und Radius, 2 oder 3 Punkte (C)"),
        new("arc", "Bogen", MaterialIconKind.VectorCurve, ["A", "B", "BOGEN", "ARC"],
            () => new ArcTool(), "Zeichnen", "Bogen durch 3 Punkte oder um einen Mittelpunkt (A)"),
        new("ellipse", "Ellipse", MaterialIconKind.VectorEllipse, ["EL", "ELLIPSE"],
            () => new EllipseTool(), "Zeichnen", "Ellipse über Mittelpunkt und Achsen (EL)"),
        new("point", "Punkt", MaterialIconKind.VectorPoint, ["PO", "PUNKT", "POINT"],
            () => new PointTool(), "Zeichnen", "Punkt setzen (PO)"),
        new("text", "Text", MaterialIconKind.FormatText, ["T", "TX", "TEXT", "MTEXT", "DT"],
            () => new TextTool(null), "Beschriften", "Text einfügen (T)"),
        new("hatch", "Schraffur", MaterialIconKind.TextureBox, ["H", "SCHRAFF", "HATCH", "SCH"],
            () => new HatchTool(), "Beschriften", "Geschlossene Fläche schraffieren oder füllen (H)"),
        // Ändern
        new("move", "Schieben", MaterialIconKind.CursorMove, ["M", "S", "SCHIEBEN", "VERSCHIEBEN", "MOVE"],
            () => new MoveTool(false), "Ändern", "Objekte verschieben (M)"),
        new("copy", "Kopieren", MaterialIconKind.ContentCopy, ["CO", "CP", "KOPIEREN", "COPY"],
            () => new MoveTool(true), "Ändern", "Objekte kopieren, auch mehrfach (CO)"),
        new("rotate", "Drehen", MaterialIconKind.Rotate3d, ["RO", "DREHEN", "ROTATE"],
            () => new RotateTool(), "Ändern", "Objekte um einen Punkt drehen (RO)"),
        new("scale", "Skalieren", MaterialIconKind.Resize, ["SC", "SKALIEREN", "VARIA", "SCALE"],
            () => new ScaleTool(), "Ändern", "Objekte vergrößern oder verkleinern (SC)"),
        new("mirror", "Spiegeln", MaterialIconKind.FlipHorizontal, ["MI", "SP", "SPIEGELN", "MIRROR"],
            () => new MirrorTool(), "Ändern", "Objekte an einer Achse spiegeln (MI)"),
        new("offset", "Versetzen", MaterialIconKind.VectorDifference, ["O", "VERSETZ", "VERSETZEN", "OFFSET"],
            () => new OffsetTool(), "Ändern", "Parallele im Abstand (O)"),
        new("trim", "Stutzen", MaterialIconKind.ScissorsCutting, ["TR", "ST", "STUTZEN", "TRIM"],
            () => new TrimTool(false), "Ändern", "Überstehende Stücke an Schnittkanten entfernen (TR)"),
        new("extend", "Dehnen", MaterialIconKind.ArrowExpandRight, ["EX", "DEHNEN", "EXTEND"],
            () => new TrimTool(true), "Ändern", "Bis zur nächsten Kante verlängern (EX)"),
        new("fillet", "Abrunden", MaterialIconKind.VectorRadius, ["F", "ABRUNDEN", "FILLET"],
            () => new FilletTool(false), "Ändern", "Ecke zweier Linien abrunden, Radius 0 = Ecke bilden (F)"),
        new("chamfer", "Fasen", MaterialIconKind.VectorSquareEdit, ["CHA", "FA", "FASE", "FASEN", "CHAMFER"],
            () => new FilletTool(true), "Ändern", "Ecke zweier Linien abschrägen (CHA)"),
        new("break", "Brechen", MaterialIconKind.ContentCut, ["BR", "BRUCH", "BRECHEN", "BREAK"],
            () => new BreakTool(), "Ändern", "Stück aus einem Objekt herausnehmen oder teilen (BR)"),
        new("join", "Verbinden", MaterialIconKind.VectorPolylineEdit, ["J", "VERBINDEN", "JOIN", "PEDIT"],
            () => new JoinTool(), "Ändern", "Linien und Bögen zu einer Polylinie verbinden (J)"),
        new("explode", "Auflösen", MaterialIconKind.VectorArrangeAbove, ["X", "URSPRUNG", "AUFLÖSEN", "EXPLODE"],
            () => new ExplodeTool(), "Ändern", "Polylinien, Bemaßungen, Schraffuren in Einzelteile zerlegen (X)"),
        new("array", "Anordnung", MaterialIconKind.ViewGrid, ["AR", "REIHE", "ARRAY"],
            () => new ArrayTool(), "Ändern", "Rechteckige oder polare Anordnung (AR)"),
        new("erase", "Löschen", MaterialIconKind.EraserVariant, ["E", "LÖ", "LÖSCHEN", "ERASE", "DEL"],
            () => new EraseTool(), "Ändern", "Objekte löschen (E, Entf)"),
        // Bemaßen
        new("dimlinear", "Linear", MaterialIconKind.ArrowExpandHorizontal, ["DLI", "BEMLINEAR", "DIMLINEAR", "BL"],
            () => new LinearDimTool(false), "Bemaßen", "Waagrechte oder senkrechte Bemaßung (DLI)"),
        new("dimaligned", "Ausgerichtet", MaterialIconKind.RulerSquare, ["DAL", "BEMAUSG", "DIMALIGNED"],
            () => new LinearDimTool(true), "Bemaßen", "Bemaßung parallel zur Strecke (DAL)"),
        new("dimradius", "Radius", MaterialIconKind.Radius, ["DRA", "BEMRADIUS", "DIMRADIUS"],
            () => new RadialDimTool(false), "Bemaßen", "Radius eines Kreises oder Bogens (DRA)"),
        new("dimdiameter", "Durchmesser", MaterialIconKind.Diameter, ["DDI", "BEMDURCHM", "DIMDIAMETER"],
            () => new RadialDimTool(true), "Bemaßen", "Durchmesser eines Kreises (DDI)"),
        new("dimangular", "Winkel", MaterialIconKind.AngleAcute, ["DAN", "BEMWINKEL", "DIMANGULAR"],
            () => new AngularDimTool(), "Bemaßen", "Winkel zwischen zwei Linien (DAN)"),
        // Messen
        new("dist", "Abstand", MaterialIconKind.Ruler, ["DI", "ABST", "DIST"],
            () => new MeasureTool(MeasureTool.Kind.Distance), "Messen", "Abstand und Winkel zwischen zwei Punkten (DI)"),
        new("area", "Fläche", MaterialIconKind.SquareOutline, ["AA", "FLÄCHE", "AREA"],
            () => new MeasureTool(MeasureTool.Kind.Area), "Messen", "Fläche und Umfang (AA)"),
        new("id", "Koordinaten", MaterialIconKind.CrosshairsGps, ["ID"],
            () => new MeasureTool(MeasureTool.Kind.Id), "Messen", "Koordinaten eines Punkts (ID)"),
        // Ansicht
        new("zoomext", "Alles zeigen", MaterialIconKind.FitToScreen, ["ZE", "ZG", "ZOOMGRENZEN"],
            null, "Ansicht", "Ganze Zeichnung zeigen (ZE, Doppelklick mittlere Taste)"),
        new("zoomwin", "Zoom Fenster", MaterialIconKind.MagnifyPlusOutline, ["ZW", "ZF"],
            null, "Ansicht", "Bereich aufziehen und vergrößern (ZW)"),
        new("layers", "Layer", MaterialIconKind.Layers, ["LA", "LAYER"],
            null, "Ansicht", "Layer verwalten (LA)"),
        // Datei
        new("undo", "Rückgängig", MaterialIconKind.Undo, ["U", "UNDO", "Z"],
            null, "Datei", "Letzten Schritt rückgängig machen (Strg+Z)"),
        new("redo", "Wiederherstellen", MaterialIconKind.Redo, ["REDO", "WH"],
            null, "Datei", "Rückgängig gemachten Schritt wiederholen (Strg+Y)"),
        new("selectall", "Alles wählen", MaterialIconKind.SelectAll, ["AW", "ALL"],
            null, "Datei", "Alle Objekte wählen (Strg+A)"),
        new("export", "Exportieren", MaterialIconKind.FileExport, ["PLOT", "DRUCK", "EXPORT", "PDF"],
            null, "Datei", "Als PDF, SVG oder PNG ausgeben (Strg+P)"),
        new("settings", "Zeichnung", MaterialIconKind.Tune, ["EINST", "UNITS", "EINHEITEN", "BEMSTIL", "DIMSTYLE"],
            null, "Datei", "Einheiten, Raster, Bemaßungsstil"),
    };

    /// <summary>
    /// Returns the first entry whose aliases or title equal the trimmed input, ignoring case; an
    /// empty or blank input, or one with no match, gives null. Example: " pl " trims to "pl", which
    /// matches alias "PL", so the polyline entry is returned. The text must not be null, since Trim
    /// is called on it directly.
    /// </summary>
    public static CommandDef? Find(string text)
    {
        // Only outer whitespace is removed, so titles with inner spaces such as "Alles zeigen"
        // still match through the title comparison.
        var t = text.Trim();
        // Without this, an input of only spaces would be trimmed to "" and compared against every
        // alias for nothing.
        if (t.Length == 0) return null;
        // Alias and title are tested per entry, so an earlier entry beats a later one even if the
        // later one matches by alias. OrdinalIgnoreCase also folds umlauts, so "lö" matches "LÖ".
        return All.FirstOrDefault(c =>
            c.Aliases.Any(a => string.Equals(a, t, StringComparison.OrdinalIgnoreCase))
            || string.Equals(c.Title, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares ids exactly and case-sensitively; an unknown id makes First throw
    /// InvalidOperationException, so callers must pass an id that is in All.
    /// </summary>
    public static CommandDef Get(string id) => All.First(c => c.Id == id);
}
