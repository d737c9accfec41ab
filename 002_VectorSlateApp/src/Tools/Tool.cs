/*
 * Base class of the interactive tools. A tool states what it needs through Ask, which sets Prompt,
 * Expect and Keywords and clears Default, and the matching On handler then receives the input.
 * Setting Done ends the tool. Attach must run before Begin or any handler, because Ed is only set
 * there.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools;

/// <summary>Grundlage aller interaktiven Werkzeuge.</summary>
public abstract class Tool
{
    public abstract string Title { get; }

    protected Editor Ed { get; private set; } = null!;
    protected Drawing Doc => Ed.Doc;

    public InputKind Expect { get; protected set; }
    public V2? Base { get; protected set; }
    public string? Default { get; protected set; }
    public bool Done { get; protected set; }
    public string Prompt { get; protected set; } = "";
    public IReadOnlyList<string> Keywords { get; protected set; } = Array.Empty<string>();

    internal void Attach(Editor ed) => Ed = ed;

    public virtual void Begin() { }
    public virtual void OnPoint(V2 p) { }

    /// <summary>Zahl als Abstand vom Basispunkt in Richtung des Cursors.</summary>
    public virtual void OnNumber(double v)
    {
        // At a point prompt with a base point, a number becomes the point at that distance toward
        // the cursor: base (0,0), cursor (3,4) and 10 give (6,8). When the cursor sits on the
        // base, the direction falls back to +x.
        if (Expect == InputKind.Point && Base is { } b)
        {
            var dir = Ed.Cursor - b;
            if (dir.Length < 1e-12) dir = new V2(1, 0);
            var p = b + dir.Normalized() * v;
            Ed.LastPoint = p;
            OnPoint(p);
            return;
        }
        Ed.Say("Bitte einen Punkt angeben.", true);
    }

    public virtual void OnKeyword(string k) { }
    public virtual void OnPick(Entity e, V2 at) { }
    public virtual void OnSelectionDone() { }
    public virtual void OnEnter() => Done = true;
    public virtual void Cancel() => Done = true;
    public virtual void BuildPreview(Preview pv, V2 cursor) { }
    public virtual bool CanPick(Entity e) => true;

    /// <summary>
    /// Shows the length and angle from the base point: base (0,0) and cursor (3,4) give 5 and about
    /// 53.1°.
    /// </summary>
    public virtual string? Dynamic(V2 cursor)
    {
        if (Base is not { } b || Expect != InputKind.Point) return null;
        var d = cursor - b;
        return CoordInput.Fmt(d.Length, 2) + "  ∠ " + CoordInput.Fmt(Geo.Deg(Geo.Norm(d.Angle)), 1) + "°";
    }

    protected void Ask(string prompt, InputKind kind, params string[] keywords)
    {
        Prompt = prompt;
        Expect = kind;
        Keywords = keywords;
        // Default is cleared here, so callers must set it after Ask.
        Default = null;
    }

    public string FullPrompt
    {
        get
        {
            // Builds, for example, "Anzahl Zeilen <2>:" or "Drehwinkel angeben (Grad) oder
            // [Kopie]:".
            string s = Prompt;
            if (Keywords.Count > 0) s += " oder [" + string.Join("/", Keywords) + "]";
            if (Default is not null) s += " <" + Default + ">";
            return s + ":";
        }
    }

    protected T Add<T>(T e) where T : Entity => Doc.Add(e);
}
