/*
 * Three interactive editing tools built on the Tool prompt cycle. Begin issues an Ask, and the
 * input overrides react to picks, points, numbers, keywords or Enter. FilletTool takes two lines
 * and commits their trimmed endpoints plus an arc or cut segment. BreakTool replaces one entity
 * with the pieces from Modify.Break, and PasteTool inserts translated clones and selects them.
 * Every document change goes through Ed.Commit under a named step.
 */
using System.Collections.Generic;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools;

/// <summary>
/// Eckenverrundung (Fillet) bzw. Eckenfasung (Chamfer): erst die erste Linie, dann die
/// zweite wählen – gefahrlos rückgängig machbar. Radius/Abstände stehen im Editor und
/// sind per Tastatur änderbar.
/// </summary>
public sealed class FilletTool : Tool
{
    private readonly bool _chamfer;
    private LineEnt? _first;
    /// <summary>
    /// The pick point on the first line is kept so that it can be passed to Modify together with
    /// the second pick point.
    /// </summary>
    private V2 _firstAt;
    /// <summary>
    /// In chamfer mode this is 1 while the first distance is being asked and 2 for the second;
    /// fillet mode never reads it.
    /// </summary>
    private int _askStep;

    public FilletTool(bool chamfer) { _chamfer = chamfer; }
    public override string Title => _chamfer ? "Fasen" : "Abrunden";

    public override void Begin() => AskFirst();

    private void AskFirst()
    {
        _first = null;
        Ask(_chamfer
                ? $"Erste Linie wählen (Abstände {CoordInput.Fmt(Ed.ChamferA)} / {CoordInput.Fmt(Ed.ChamferB)})"
                : "Erste Linie wählen (Radius " + CoordInput.Fmt(Ed.FilletRadius) + ")",
            InputKind.Pick, _chamfer ? "Abstand" : "Radius");
    }

    /// <summary>
    /// The line already chosen cannot be picked again as the second one, and locked entities are
    /// excluded.
    /// </summary>
    public override bool CanPick(Entity e) => e is LineEnt && e != _first && !Doc.IsLocked(e);

    /// <summary>
    /// Any keyword switches to value entry, whatever k is, and shows the current value as the
    /// default.
    /// </summary>
    public override void OnKeyword(string k)
    {
        _askStep = 1;
        Ask(_chamfer ? "Erster Fasenabstand" : "Radius", InputKind.Number);
        Default = CoordInput.Fmt(_chamfer ? Ed.ChamferA : Ed.FilletRadius);
    }

    public override void OnNumber(double v)
    {
        // Numbers typed while a pick is expected are ignored.
        if (Expect != InputKind.Number) return;
        if (v < 0) { Ed.Say("Der Wert darf nicht negativ sein.", true); return; }
        if (!_chamfer)
        {
            Ed.FilletRadius = v;
            AskFirst();
            return;
        }
        if (_askStep == 1)
        {
            Ed.ChamferA = v;
            _askStep = 2;
            Ask("Zweiter Fasenabstand", InputKind.Number);
            Default = CoordInput.Fmt(Ed.ChamferB);
        }
        else
        {
            Ed.ChamferB = v;
            AskFirst();
        }
    }

    public override void OnEnter()
    {
        // Enter accepts the displayed default when it parses; e.g. a shown radius of 5 calls
        // OnNumber(5). In pick mode, Enter ends the tool.
        if (Expect == InputKind.Number && Default != null && CoordInput.TryField(Default, out var v))
            OnNumber(v);
        else Done = true;
    }

    public override void OnPick(Entity e, V2 at)
    {
        if (e is not LineEnt line) return;
        if (_first is null)
        {
            _first = line;
            _firstAt = at;
            Ask("Zweite Linie wählen", InputKind.Pick);
            return;
        }

        LineEnt a = _first, b = line;
        string? msg;
        if (_chamfer)
        {
            var r = Modify.Chamfer(a, _firstAt, b, at, Ed.ChamferA, Ed.ChamferB, out msg);
            // The line endpoints are overwritten only inside the committed action. A null result
            // leaves the drawing unchanged, and only msg is reported.
            if (r is { } t)
                Ed.Commit("Fasen", () =>
                {
                    a.A = t.l1.A; a.B = t.l1.B;
                    b.A = t.l2.A; b.B = t.l2.B;
                    if (t.cut is { } c) Doc.AddKeepLayer(c);
                });
        }
        else
        {
            var r = Modify.Fillet(a, _firstAt, b, at, Ed.FilletRadius, out msg);
            if (r is { } t)
                Ed.Commit("Abrunden", () =>
                {
                    a.A = t.l1.A; a.B = t.l1.B;
                    b.A = t.l2.A; b.B = t.l2.B;
                    if (t.arc is { } arc) Doc.AddKeepLayer(arc);
                });
        }
        // Any message from Modify is shown as an error. The tool then starts over at the first
        // line, so several corners can be handled in one run.
        if (msg != null) Ed.Say(msg, true);
        AskFirst();
    }
}

/// <summary>Brechen: Punkt 1 = das angeklickte Objekt, Punkt 2 = anzugeben oder
/// „Teilen".</summary>
public sealed class BreakTool : Tool
{
    private Entity? _e;
    private V2 _p1;

    public override string Title => "Brechen";
    public override void Begin()
        => Ask("Objekt am ersten Bruchpunkt anklicken", InputKind.Pick);

    public override bool CanPick(Entity e)
        => (e is LineEnt || e is ArcEnt || e is CircleEnt || e is PolyEnt) && !Doc.IsLocked(e);

    public override void OnPick(Entity e, V2 at)
    {
        _e = e;
        // When the entity forms a chain, the first point is moved onto it through ParamOf and
        // PointAt; otherwise the raw click point is kept.
        _p1 = Chain.From(e) is { } ch ? ch.PointAt(ch.ParamOf(at)) : at;
        Base = _p1;
        Ask("Zweiten Bruchpunkt angeben", InputKind.Point, "Teilen");
    }

    public override void OnKeyword(string k)
    {
        // "Teilen" passes the first point as both break points, splitting at a single spot; for a
        // circle Break returns null and the message below is shown.
        if (k == "Teilen") OnPoint(_p1); // ohne zweiten Punkt trennen
    }

    public override void OnPoint(V2 p)
    {
        if (_e is null) return;
        var e = _e;
        var parts = Modify.Break(e, _p1, p);
        if (parts is null)
        {
            Ed.Say("Ein Kreis lässt sich nicht an nur einem Punkt teilen.", true);
            return;
        }
        Ed.Commit("Brechen", () =>
        {
            // The pieces go in at the original index, so they keep the removed entity's place in
            // the drawing order.
            int i = Doc.Entities.IndexOf(e);
            Doc.Entities.RemoveAt(i);
            Doc.Entities.InsertRange(i, parts);
        });
        Done = true;
    }
}

/// <summary>
/// EINFÜGEN: fügt die vorgemerkten Objekte wieder ein; die linke untere Ecke ihrer
/// Umgrenzung liegt danach am angegebenen Einfügepunkt.
/// </summary>
public sealed class PasteTool : Tool
{
    private readonly List<Entity> _items;
    private readonly V2 _ref;

    public PasteTool(List<Entity> items)
    {
        _items = items;
        var b = Box.Empty;
        foreach (var e in items) b = b.Union(e.Bounds());
        // The reference is the lower-left corner of the combined bounds, or the origin when the
        // bounds are empty. Example: items spanning (10,20)–(50,60) placed at (0,0) are shifted by
        // (-10,-20).
        _ref = b.IsEmpty ? V2.Zero : b.Min;
    }

    public override string Title => "Einfügen";
    public override void Begin() => Ask("Einfügepunkt angeben (linke untere Ecke)", InputKind.Point);

    public override void OnPoint(V2 p)
    {
        var m = Affine.Translate(p - _ref);
        // The clones are built before the commit, so the same instances that are added are then
        // selected.
        var copies = _items.Select(e => { var c = e.Clone(); c.Transform(m); return c; }).ToList();
        Ed.Commit("Einfügen", () =>
        {
            foreach (var c in copies) Doc.AddKeepLayer(c);
        });
        Ed.Selection.Clear();
        foreach (var c in copies) Ed.Selection.Add(c);
        Ed.NotifySelection();
        Done = true;
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        var m = Affine.Translate(cursor - _ref);
        // Each preview update clones at most the first 2000 items, while the final paste uses all
        // of them.
        pv.Entities.AddRange(_items.Take(2000).Select(e => { var c = e.Clone(); c.Transform(m); return c; }));
    }
}
