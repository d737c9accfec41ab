/*
 * Offset, trim and extend tools that work on one picked entity at a time and repeat until Enter.
 * Offset first takes a distance, which is kept on the editor as Ed.OffsetDistance, and then loops
 * through pick, side point and commit. The side point decides through Modify.Offset where the copy
 * lands, and the preview makes the same call with the cursor. Trim and extend compute a
 * replacement from the picked entity, the other visible geometry as edges and the pick point, then
 * splice it in at the old position.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools;

public sealed class OffsetTool : Tool
{
    private Entity? _src;

    public override string Title => "Versetzen";

    public override void Begin()
    {
        Ask("Abstand angeben", InputKind.Number);
        // The last used distance is offered as the default, so pressing Enter at this prompt
        // reuses it.
        Default = CoordInput.Fmt(Ed.OffsetDistance, 3);
    }

    public override void OnNumber(double v)
    {
        if (Expect != InputKind.Number) { base.OnNumber(v); return; }
        // A distance of zero or less is refused, and the distance prompt stays.
        if (v <= 0) { Ed.Say("Der Abstand muss größer als 0 sein.", true); return; }
        Ed.OffsetDistance = v;
        Ask("Objekt zum Versetzen wählen (Eingabe = fertig)", InputKind.Pick);
    }

    public override void OnEnter()
    {
        if (Expect == InputKind.Number) Ask("Objekt zum Versetzen wählen (Eingabe = fertig)", InputKind.Pick);
        else Done = true;
    }

    public override bool CanPick(Entity e)
        => (e is LineEnt or CircleEnt or ArcEnt or PolyEnt or EllipseEnt) && !Doc.IsLocked(e);

    public override void OnPick(Entity e, V2 at)
    {
        _src = e;
        Ask("Seite angeben", InputKind.Point);
    }

    public override void OnPoint(V2 p)
    {
        if (_src is null) return;
        var off = Modify.Offset(_src, Ed.OffsetDistance, p);
        if (off is null) Ed.Say("Dieses Objekt lässt sich so nicht versetzen.", true);
        else Ed.Commit("Versetzen", () => Doc.AddKeepLayer(off));
        // The source is cleared whether the offset succeeded or not, so a later point without a
        // new pick does nothing.
        _src = null;
        Ask("Objekt zum Versetzen wählen (Eingabe = fertig)", InputKind.Pick);
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        if (_src is null) return;
        var off = Modify.Offset(_src, Ed.OffsetDistance, cursor);
        if (off is not null) pv.Entities.Add(off);
    }
}

public sealed class TrimTool : Tool
{
    private readonly bool _extend;
    public TrimTool(bool extend) => _extend = extend;
    public override string Title => _extend ? "Dehnen" : "Stutzen";

    public override void Begin()
        => Ask(_extend ? "Zu dehnendes Objekt anklicken (nahe dem Ende, Eingabe = fertig)"
                       : "Zu stutzendes Stück anklicken (Eingabe = fertig)", InputKind.Pick);

    public override bool CanPick(Entity e)
        => (e is LineEnt or ArcEnt or CircleEnt or PolyEnt) && !Doc.IsLocked(e);

    /// <summary>
    /// The edges exclude the target itself, hidden entities, text, dimensions and hatches.
    /// </summary>
    private IEnumerable<Entity> Edges(Entity target)
        => Doc.Entities.Where(e => Doc.IsVisible(e) && e != target
                                   && e is not (TextEnt or DimEnt or HatchEnt));

    public override void OnPick(Entity e, V2 at)
    {
        if (_extend)
        {
            var ext = Modify.Extend(e, Edges(e), at);
            if (ext is null) { Ed.Say("Keine Grenzkante in dieser Richtung.", true); return; }
            Ed.Commit("Dehnen", () => Replace(e, new List<Entity> { ext }));
        }
        else
        {
            var parts = Modify.Trim(e, Edges(e), at);
            if (parts is null) { Ed.Say("Keine Schnittkante – zum Entfernen „Löschen“ verwenden.", true); return; }
            Ed.Commit("Stutzen", () => Replace(e, parts));
        }
    }

    private void Replace(Entity old, List<Entity> parts)
    {
        // Splicing at the old index keeps the drawing order. If the entity is no longer in the
        // list, nothing changes.
        int i = Doc.Entities.IndexOf(old);
        if (i < 0) return;
        Doc.Entities.RemoveAt(i);
        Doc.Entities.InsertRange(i, parts);
    }
}
