/*
 * Tools that change a set of chosen entities. They take the unlocked part of the current
 * selection, or ask for a selection first, and then each subclass gathers its points, numbers or
 * keywords through Proceed and the On handlers. Changes go through Apply or Ed.Commit, and Finish
 * clears the selection and ends the tool. Move, rotate, scale and mirror build an Affine map from
 * the given points and either transform the originals or add transformed clones. Previews draw
 * clones under the map for the current cursor, so the originals stay untouched until the commit.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools;

/// <summary>Gemeinsame Grundlage der Auswahl-Änderungs-Werkzeuge.</summary>
public abstract class SelectionTool : Tool
{
    /// <summary>
    /// Filled from the selection only through Ed.Unlocked. This is the list that Proceed, Apply and
    /// the previews work on.
    /// </summary>
    protected List<Entity> Items { get; private set; } = new();
    protected abstract void Proceed();

    /// <summary>
    /// With a preselection the tool skips selection input and goes straight to Proceed. Otherwise
    /// it asks for a selection and continues in OnSelectionDone, which applies the same unlocked
    /// filter.
    /// </summary>
    public override void Begin()
    {
        if (Ed.Selection.Count > 0)
        {
            Items = Ed.Unlocked(Ed.Selection);
            if (Items.Count == 0) { Ed.Say("Die gewählten Objekte liegen auf gesperrten Layern.", true); Done = true; }
            else Proceed();
        }
        else Ask("Objekte wählen (Eingabe = fertig)", InputKind.Select);
    }

    public override void OnSelectionDone()
    {
        Items = Ed.Unlocked(Ed.Selection);
        if (Items.Count == 0) { Ed.Say("Keine Objekte gewählt.", true); Done = true; }
        else Proceed();
    }

    /// <summary>
    /// Clearing and notifying the selection here means a finished tool leaves nothing selected,
    /// whether it moved the originals or added copies.
    /// </summary>
    protected void Finish()
    {
        Ed.Selection.Clear();
        Ed.NotifySelection();
        Done = true;
    }

    /// <summary>Kopien der Objekte unter einer Abbildung (Grundlage der Vorschau).</summary>
    protected IEnumerable<Entity> Transformed(Affine m)
        => Items.Select(e => { var c = e.Clone(); c.Transform(m); return c; });

    /// <summary>
    /// With copy set, the originals stay and transformed clones are added through AddKeepLayer.
    /// Without it, each item is transformed in place. Both cases run inside one Commit under the
    /// given label.
    /// </summary>
    protected void Apply(string label, Affine m, bool copy)
        => Ed.Commit(label, () =>
        {
            if (copy) foreach (var c in Transformed(m)) Doc.AddKeepLayer(c);
            else foreach (var e in Items) e.Transform(m);
        });
}

// ---------------------------------------------------------------------------
//  Verschieben / Kopieren
// ---------------------------------------------------------------------------

public sealed class MoveTool : SelectionTool
{
    private readonly bool _copy;
    /// <summary>
    /// Null until the first point is given. Whether it is set is what switches OnPoint from taking
    /// the base point to taking target points.
    /// </summary>
    private V2? _base;

    public MoveTool(bool copy) => _copy = copy;
    public override string Title => _copy ? "Kopieren" : "Verschieben";

    protected override void Proceed() => Ask("Basispunkt angeben", InputKind.Point);

    public override void OnPoint(V2 p)
    {
        if (_base is null)
        {
            _base = p;
            // Setting Base also drives the inherited OnNumber and Dynamic, so a typed number
            // becomes a distance from this point toward the cursor.
            Base = p;
            Ask(_copy ? "Zielpunkt angeben (Eingabe = fertig)" : "Zielpunkt angeben", InputKind.Point);
            return;
        }
        // The displacement is target minus base: base (10,10) and target (30,15) translate by
        // (20,5). In copy mode the base is kept, so each further target adds another copy measured
        // from the same base.
        Apply(Title, Affine.Translate(p - _base.Value), _copy);
        if (!_copy) Finish();
        else Ed.Say("Kopie eingefügt – weiteren Zielpunkt angeben oder Eingabe.");
    }

    public override void OnEnter()
    {
        // In copy mode after a base point, Enter ends the tool normally and clears the selection.
        // In every other case, including before any base point, it stops without changes.
        if (_copy && _base is not null) Finish();
        else Done = true;
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        if (_base is not { } b) return;
        pv.Entities.AddRange(Transformed(Affine.Translate(cursor - b)));
    }
}

// ---------------------------------------------------------------------------
//  Drehen
// ---------------------------------------------------------------------------

public sealed class RotateTool : SelectionTool
{
    private V2? _c;
    /// <summary>
    /// Toggled by the Kopie keyword at the angle prompt. It decides whether Apply adds clones or
    /// rotates the originals in place.
    /// </summary>
    private bool _copy;

    public override string Title => "Drehen";

    protected override void Proceed() => Ask("Drehpunkt angeben", InputKind.Point);

    public override void OnPoint(V2 p)
    {
        if (_c is null)
        {
            _c = p;
            Base = p;
            Ask("Drehwinkel angeben (Grad)", InputKind.Point, "Kopie");
            return;
        }
        // A point on the centre gives no direction, so it is ignored rather than taken as angle
        // zero.
        if (p.Near(_c.Value)) return;
        // The angle is the direction from the centre to the point: centre (0,0) and point (0,5)
        // give a quarter turn.
        Rotate((p - _c.Value).Angle);
    }

    public override void OnNumber(double v)
    {
        // Once the centre exists, a typed number is taken as the angle in degrees and passed
        // through Geo.Rad. Before that, the inherited handler runs, and with no Base it asks for a
        // point.
        if (_c is not null) Rotate(Geo.Rad(v));
        else base.OnNumber(v);
    }

    public override void OnKeyword(string k)
    {
        if (k == "Kopie") { _copy = !_copy; Ed.Say(_copy ? "Kopiermodus an." : "Kopiermodus aus."); }
    }

    private void Rotate(double ang)
    {
        Apply("Drehen", Affine.Rotate(_c!.Value, ang), _copy);
        Finish();
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        if (_c is not { } c || cursor.Near(c)) return;
        pv.Entities.AddRange(Transformed(Affine.Rotate(c, (cursor - c).Angle)));
    }

    /// <summary>
    /// Shows the cursor's direction from the centre in normalized degrees, which matches the angle
    /// a click would apply.
    /// </summary>
    public override string? Dynamic(V2 cursor)
        => _c is { } c ? CoordInput.Fmt(Geo.Deg(Geo.Norm((cursor - c).Angle)), 1) + "°" : null;
}

// ---------------------------------------------------------------------------
//  Skalieren
// ---------------------------------------------------------------------------

public sealed class ScaleTool : SelectionTool
{
    private V2? _c;
    private bool _copy;
    /// <summary>
    /// Set only through the Bezug branch. When it is present, a clicked distance or a typed new
    /// length is divided by it to get the factor.
    /// </summary>
    private double? _refLen;

    public override string Title => "Skalieren";

    protected override void Proceed() => Ask("Basispunkt angeben", InputKind.Point);

    public override void OnPoint(V2 p)
    {
        if (_c is null)
        {
            _c = p;
            Base = p;
            Ask("Skalierfaktor angeben (Zahl) oder Punkt im Abstand 1", InputKind.Point, "Kopie", "Bezug");
            return;
        }
        // Without a reference length, the distance itself is the factor, hence the prompt for a
        // point at distance 1. With a reference of 3, a point 6 away scales by 2.
        double d = p.DistanceTo(_c.Value);
        if (d < 1e-12) return;
        Scale(_refLen is { } r ? d / r : d);
    }

    public override void OnNumber(double v)
    {
        if (_c is null) { base.OnNumber(v); return; }
        // Expect is Number only after Bezug was chosen. The first number is the reference length
        // and the second is the new length, so 4 and then 10 scale by 2.5.
        if (Expect == InputKind.Number)
        {
            if (_refLen is null)
            {
                // A zero or negative reference length is rejected like a factor, and asked again.
                if (v <= 1e-12) { Ed.Say("Die Bezugslänge muss größer als 0 sein.", true); return; }
                _refLen = v; Ask("Neue Länge angeben", InputKind.Number);
            }
            else Scale(v / _refLen.Value);
            return;
        }
        // At the point prompt a typed number is used directly as the factor, not as a distance
        // from the base as in Tool.OnNumber.
        Scale(v);
    }

    /// <summary>
    /// Bezug switches to number input. Kopie only toggles the mode and leaves the current prompt as
    /// it is.
    /// </summary>
    public override void OnKeyword(string k)
    {
        if (k == "Kopie") { _copy = !_copy; Ed.Say(_copy ? "Kopiermodus an." : "Kopiermodus aus."); }
        else if (k == "Bezug") Ask("Bezugslänge angeben", InputKind.Number);
    }

    private void Scale(double f)
    {
        // Zero and negative factors are refused, and the tool stays at its prompt so another value
        // can be given.
        if (f <= 1e-12) { Ed.Say("Der Faktor muss größer als 0 sein.", true); return; }
        Apply("Skalieren", Affine.ScaleAbout(_c!.Value, f), _copy);
        Finish();
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        // The cursor-distance preview only makes sense for point input, so it is hidden while
        // reference lengths are being typed.
        if (_c is not { } c || Expect != InputKind.Point) return;
        double f = cursor.DistanceTo(c);
        if (f > 1e-9) pv.Entities.AddRange(Transformed(Affine.ScaleAbout(c, f)));
    }

    public override string? Dynamic(V2 cursor)
        => _c is { } c ? "Faktor " + CoordInput.Fmt(cursor.DistanceTo(c), 3) : null;
}

// ---------------------------------------------------------------------------
//  Spiegeln
// ---------------------------------------------------------------------------

public sealed class MirrorTool : SelectionTool
{
    private V2? _a, _b;

    public override string Title => "Spiegeln";

    protected override void Proceed() => Ask("Ersten Punkt der Spiegelachse angeben", InputKind.Point);

    public override void OnPoint(V2 p)
    {
        if (_a is null)
        {
            _a = p;
            Base = p;
            Ask("Zweiten Punkt der Spiegelachse angeben", InputKind.Point);
            return;
        }
        // A second point on top of the first gives no axis and is ignored. Once both points exist,
        // further points are ignored too.
        if (_b is null && !p.Near(_a.Value))
        {
            _b = p;
            Ask("Quellobjekte löschen?", InputKind.None, "Ja", "Nein");
            // Default is set after Ask because Ask resets it.
            Default = "Nein";
        }
    }

    /// <summary>
    /// Only Ja removes the sources by mirroring them in place. Any other keyword keeps the sources
    /// and adds mirrored copies.
    /// </summary>
    public override void OnKeyword(string k) => Make(k != "Ja");

    /// <summary>
    /// Once the axis is complete, Enter takes the default Nein and keeps the sources. Before that,
    /// it ends the tool without changes.
    /// </summary>
    public override void OnEnter() { if (_b is not null) Make(true); else Done = true; }

    private void Make(bool copy)
    {
        if (_a is not { } a || _b is not { } b) return;
        Apply("Spiegeln", Affine.Mirror(a, b), copy);
        Finish();
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        if (_a is not { } a) return;
        // Until the second point is fixed, the cursor stands in for it, so the axis follows the
        // mouse. The axis is also drawn as a guide.
        var b = _b ?? cursor;
        if (a.Near(b)) return;
        pv.Entities.AddRange(Transformed(Affine.Mirror(a, b)));
        pv.Guides.Add((a, b));
    }
}

// ---------------------------------------------------------------------------
//  Löschen / Auflösen / Verbinden / Anordnung
// ---------------------------------------------------------------------------

public sealed class EraseTool : SelectionTool
{
    public override string Title => "Löschen";

    protected override void Proceed()
    {
        // Captured in a local so the committed action works on this list rather than reading Items
        // again when it runs.
        var items = Items;
        Ed.Commit("Löschen", () => { foreach (var e in items) Doc.Entities.Remove(e); });
        Ed.Say($"{items.Count} Objekt(e) gelöscht.");
        Finish();
    }
}

public sealed class ExplodeTool : SelectionTool
{
    public override string Title => "Auflösen";

    protected override void Proceed()
    {
        int n = 0;
        var items = Items;
        Ed.Commit("Auflösen", () =>
        {
            foreach (var e in items)
            {
                // A null result means the entity cannot be exploded, and it is left alone.
                // Otherwise its parts replace it at the same index, which keeps the drawing order.
                var parts = Modify.Explode(e, Doc.Dim);
                if (parts is null) continue;
                int i = Doc.Entities.IndexOf(e);
                Doc.Entities.RemoveAt(i);
                Doc.Entities.InsertRange(i, parts);
                n++;
            }
        });
        // n is counted inside the committed action and read after Commit returns. If it is zero,
        // Ed.History.Drop is called before the error message.
        if (n == 0) {
            Ed.History.Drop();
            Ed.Say("Nichts aufzulösen (Polylinien, Bemaßungen, Schraffuren, Ellipsen).", true);
        }
        else Ed.Say($"{n} Objekt(e) aufgelöst.");
        Finish();
    }
}

public sealed class JoinTool : SelectionTool
{
    public override string Title => "Verbinden";

    protected override void Proceed()
    {
        // Modify.Join returns one polyline or null, and the document is changed only when it
        // succeeds.
        var p = Modify.Join(Items);
        if (p is null)
        {
            Ed.Say("Verbinden nicht möglich: Linien, Bögen und offene Polylinien müssen Ende an Ende liegen.", true);
            Finish();
            return;
        }
        var items = Items;
        Ed.Commit("Verbinden", () =>
        {
            // Einfügeposition: das erste beteiligte Element
            int at = items.Select(e => Doc.Entities.IndexOf(e)).Where(x => x >= 0).DefaultIfEmpty(Doc.Entities.Count).Min();
            // Every removed item lies at or after index at, so the removals never shift it: items
            // at 3 and 7 leave the polyline at index 3. If no item was found, at is the old count,
            // which exceeds the new count, hence the Math.Min.
            foreach (var e in items) Doc.Entities.Remove(e);
            Doc.Entities.Insert(Math.Min(at, Doc.Entities.Count), p);
        });
        Ed.Say($"{items.Count} Objekte zu einer {(p.Closed ? "geschlossenen " : "")}Polylinie verbunden.");
        Finish();
    }
}

public sealed class ArrayTool : SelectionTool
{
    /// <summary>
    /// Upper limit on generated copies. Larger results are refused after they are generated and
    /// before anything is committed.
    /// </summary>
    private const int MaxArrayCopies = 20000;
    /// <summary>
    /// Limits only the preview entities. The committed array is not cut.
    /// </summary>
    private const int PreviewCap = 2000;

    private bool _polar;
    private int _rows = 2, _cols = 3, _count = 6;
    private double _dy = 20, _dx = 20, _fill = 360;
    private V2 _center;
    /// <summary>
    /// Zero means the array type has not been chosen yet.
    /// </summary>
    private int _step; // rechteckig: 1=Zeilen 2=Spalten 3=Zeilenabstand 4=Spaltenabstand; polar: 2=Anzahl 3=Winkel

    public override string Title => "Anordnung";

    protected override void Proceed()
    {
        Ask("Art der Anordnung", InputKind.None, "Rechteckig", "Polar");
        Default = "Rechteckig";
    }

    public override void OnKeyword(string k)
    {
        // Any keyword other than Polar selects a rectangular array.
        _polar = k == "Polar";
        _step = 1;
        if (_polar) Ask("Mittelpunkt der Anordnung angeben", InputKind.Point);
        else { Ask("Anzahl Zeilen", InputKind.Number); Default = _rows.ToString(); }
    }

    public override void OnEnter()
    {
        // At the type prompt, Enter takes Rechteckig. At a number prompt, it passes the shown
        // default to OnNumber as if it had been typed, so each step can be confirmed with Enter.
        if (_step == 0) { OnKeyword("Rechteckig"); return; }
        if (Expect == InputKind.Number && Default is { } d && CoordInput.TryField(d, out double v)) OnNumber(v);
        else Done = true;
    }

    public override void OnPoint(V2 p)
    {
        if (_polar && _step == 1)
        {
            _center = p;
            _step = 2;
            Ask("Anzahl der Exemplare (mit Original)", InputKind.Number);
            Default = _count.ToString();
        }
    }

    public override void OnNumber(double v)
    {
        if (Expect != InputKind.Number) { base.OnNumber(v); return; }
        if (_polar)
        {
            // The copy count is rounded and clamped to 2..1000, so 1 becomes 2 and 2.6 becomes 3.
            // The fill angle that follows is used as given.
            if (_step == 2) { _count = Math.Clamp((int)Math.Round(v), 2, 1000); _step = 3; Ask("Auszufüllender Winkel (Grad)", InputKind.Number); Default = CoordInput.Fmt(_fill, 3); }
            else { _fill = v; Make(); }
            return;
        }
        switch (_step)
        {
            // Rows and columns are rounded and clamped to 1..1000, so 0.4 becomes 1. The spacings
            // are taken unchanged.
            case 1: _rows = Math.Clamp((int)Math.Round(v), 1, 1000); _step = 2; Ask("Anzahl Spalten", InputKind.Number); Default = _cols.ToString(); break;
            case 2: _cols = Math.Clamp((int)Math.Round(v), 1, 1000); _step = 3; Ask("Zeilenabstand", InputKind.Number); Default = CoordInput.Fmt(_dy, 3); break;
            case 3: _dy = v; _step = 4; Ask("Spaltenabstand", InputKind.Number); Default = CoordInput.Fmt(_dx, 3); break;
            default: _dx = v; Make(); break;
        }
    }

    private void Make()
    {
        var copies = _polar
            ? Shapes.ArrayPolar(Items, _center, _count, _fill)
            : Shapes.ArrayRect(Items, _rows, _cols, _dx, _dy);
        // When the limit is exceeded, the tool ends without Finish, so nothing is added and the
        // selection stays.
        if (copies.Count > MaxArrayCopies) { Ed.Say("Zu viele Kopien (höchstens 20 000).", true); Done = true; return; }
        Ed.Commit("Anordnung", () => { foreach (var c in copies) Doc.AddKeepLayer(c); });
        Ed.Say($"{copies.Count} Kopien erstellt.");
        Finish();
    }

    public override void BuildPreview(Preview pv, V2 cursor)
    {
        // The rectangular preview appears from the column spacing prompt on, once rows, columns
        // and row spacing are known. The polar preview appears from the count prompt on, once the
        // centre is fixed.
        if (!_polar && _step >= 4) pv.Entities.AddRange(Shapes.ArrayRect(Items, _rows, _cols, _dx, _dy).Take(PreviewCap));
        if (_polar && _step >= 2) pv.Entities.AddRange(Shapes.ArrayPolar(Items, _center, _count, _fill).Take(PreviewCap));
    }
}
