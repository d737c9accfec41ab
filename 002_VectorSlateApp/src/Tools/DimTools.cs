/*
 * Builds linear and aligned dimensions from three user inputs and adds them to the drawing. The
 * null/set state of _p1 and _p2 decides which prompt is active and how the next point is used.
 * OnPick can fill both points at once from a picked line. Make is shared by preview, the live text
 * and the final commit, so all three show the same dimension.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools;

/// <summary>
/// Puts a new dimension on the layer named "Bemaßung" when that layer exists, is visible and is
/// unlocked.
/// </summary>
internal static class DimLayer
{
    public static void Add(Editor ed, DimEnt d)
    {
        var lay = ed.Doc.FindLayer("Bemaßung");
        // A missing, hidden or locked layer fails this pattern, and the entity goes through the
        // normal Doc.Add instead.
        if (lay is { Visible: true, Locked: false })
        {
            d.Layer = lay.Name;
            ed.Doc.AddKeepLayer(d);
        }
        else
            ed.Doc.Add(d);
    }
}

/// <summary>Lineare Bemaßung und ausgerichtete Bemaßung. Ablauf: Ursprung der ersten
/// Hilfslinie, Ursprung der zweiten, Lage der Maßlinie; anstelle der Punkteingabe darf auch
/// eine Linie gewählt werden - deren Endpunkte sind dann die beiden Ursprünge.</summary>
public sealed class LinearDimTool(bool aligned) : Tool
{
    public override string Title => _aligned ? "Bemaßung ausgerichtet" : "Bemaßung linear";
    private readonly bool _aligned = aligned;
    private V2? _p1, _p2;
    private double? _fixedRotation; // null = automatisch

    public override void Begin() => Ask("Ursprung der ersten Hilfslinie angeben (Eingabe = Objekt wählen)",
        InputKind.Point);

    public override bool CanPick(Entity e) => e is LineEnt or PolyEnt;

    /// <summary>
    /// Enter while still waiting for the first point switches to picking a line; Enter at any later
    /// prompt ends the tool without creating a dimension.
    /// </summary>
    public override void OnEnter()
    {
        if (_p1 is null && Expect == InputKind.Point)
            Ask("Linie wählen", InputKind.Pick);
        else
            Done = true;
    }

    /// <summary>
    /// For a polyline, the straight segment nearest the click is used and arcs are skipped; if
    /// there is none, nothing changes and the prompt stays.
    /// </summary>
    public override void OnPick(Entity e, V2 at)
    {
        Prim? s = e switch
        {
            LineEnt l => new SegP(l.A, l.B),
            PolyEnt p => p.Prims().OfType<SegP>().OrderBy(s => PrimMath.Distance(s, at)).FirstOrDefault(),
            _ => null,
        };
        if (s is null) return;
        _p1 = s.Start; _p2 = s.End; Base = (_p1.Value + _p2.Value) / 2;
        AskLocation();
    }

    private void AskLocation()
    {
        if (_aligned)
            Ask("Position der Maßlinie angeben", InputKind.Point);
        else
            Ask("Position der Maßlinie angeben", InputKind.Point,
                "Horizontal", "Vertikal", "Gedreht");
    }

    public override void OnKeyword(string k)
    {
        switch (k)
        {
            // Horizontal and Vertikal fix the angle at 0 and π/2 and ask for the location again
            // with the keywords offered.
            case "Horizontal": _fixedRotation = 0; break;
            case "Vertikal": _fixedRotation = Math.PI / 2; break;
            case "Gedreht":
                // Returns without AskLocation so the next input is read as the angle.
                Ask("Winkel der Maßlinie (Grad)", InputKind.Number);
                return;
        }
        AskLocation();
    }

    public override void OnNumber(double v)
    {
        // A number only counts as the angle after "Gedreht"; degrees become radians, e.g. 30 gives
        // about 0.5236.
        if (Expect == InputKind.Number) { _fixedRotation = Geo.Rad(v); AskLocation(); return; }
        base.OnNumber(v);
    }

    public override void OnPoint(V2 p)
    {
        if (_p1 is null) { _p1 = p; Base = p; Ask("Ursprung der zweiten Hilfslinie angeben", InputKind.Point); return; }
        if (_p2 is null)
        {
            // A second point on top of the first is ignored, which avoids a zero-length dimension.
            if (p.Near(_p1.Value)) return;
            _p2 = p; Base = (_p1.Value + p) / 2;
            AskLocation();
            return;
        }
        var d = Make(p);
        Ed.Commit(Title, () => DimLayer.Add(Ed, d));
        Done = true;
    }

    /// <summary>
    /// With points (0,0) and (10,5): loc (5,8) lies inside the x range and gives 0 (horizontal);
    /// loc (15,2) lies outside x but inside y and gives π/2 (vertical); loc (15,8) gives 0 unless
    /// both points share one x.
    /// </summary>
    private double AutoRotation(V2 loc)
    {
        if (_fixedRotation is { } r) return r;
        // Der Text liegt außerhalb des x-Bereichs, sein Maß aber quer dazu - dann senkrecht
        var (a, b) = (_p1!.Value, _p2!.Value);
        double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X);
        double minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
        bool left = loc.X < minX || loc.X > maxX;
        bool within = loc.Y >= minY && loc.Y <= maxY;
        if (left && within) return Math.PI / 2;
        if (left && Math.Abs(b.X - a.X) < 1e-9) return Math.PI / 2;
        return 0;
    }

    /// <summary>
    /// Aligned dimensions always get Rotation 0, so fixed or automatic angles only apply to linear
    /// ones.
    /// </summary>
    private DimEnt Make(V2 loc) => new()
    {
        Type = _aligned ? DimKind.Aligned : DimKind.Linear,
        P1 = _p1!.Value, P2 = _p2!.Value, Loc = loc,
        Rotation = _aligned ? 0 : AutoRotation(loc),
    };

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        // Before the second point, only a guide line from the first point to the cursor is shown.
        if (_p1 is { } a && _p2 is null) pv.Guides.Add((a, cursor));
        if (_p1 is not null && _p2 is not null) pv.Entities.Add(Make(cursor));
    }

    /// <summary>
    /// Once both points are set, shows the measured text in the drawing's dimension style instead
    /// of the default read-out.
    /// </summary>
    public override string Dynamic(V2 cursor) =>
        _p1 is null || _p2 is null ? base.Dynamic(cursor) : Make(cursor).DisplayText(Doc.Dim);
}
