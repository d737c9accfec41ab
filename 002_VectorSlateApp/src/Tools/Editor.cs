/*
 * Holds one drawing session's state and routes all user input to at most one active tool. Run
 * attaches a tool and starts it. Point, Pick, Enter and the parsed Input line each forward to the
 * tool and then call AfterStep, which drops a finished tool and fires the change events. Edits go
 * through Commit, which snapshots the document into History before changing it; Undo, Redo and
 * SetDocument clear Selection, since it holds entity references. HitTest, selection and clipboard
 * helpers skip hidden entities, and the deleting and selecting paths also skip locked ones.
 */
using System.Collections.Generic;
using System.Linq;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools
{
    /// <summary>
    /// Der Zustand einer Zeichensitzung und die Befehls-Maschinerie: Eingabezeile-
    /// Interpretation, Objektwahl, Auswahl, Loeschen, Kopieren, Rueckgaengig.
    /// Laeuft UI-unabhaengig.
    /// </summary>
    public sealed class Editor
    {
        /// <summary>
        /// Replaced only through SetDocument, which also resets history, selection and the last
        /// point.
        /// </summary>
        public Drawing Doc { get; private set; }
        public History History { get; } = new();
        /// <summary>
        /// Uses reference equality, so two distinct entities that compare equal both stay in the
        /// set.
        /// </summary>
        public HashSet<Entity> Selection { get; } = new(ReferenceEqualityComparer.Instance);
        public Tool? Active { get; private set; }
        public IToolUi? Ui { get; set; }

        /// <summary>Letzter Mauspunkt (für PolyLine-Vorschau etc.).</summary>
        public V2 Cursor { get; set; }
        /// <summary>Letzter bestaetigter Punkt (Bezug für relative Eingabe).</summary>
        public V2? LastPoint { get; set; }
        public bool Dirty { get; set; }

        /// <summary>
        /// Pick radius in world units, used by HitTest when no explicit tolerance is passed.
        /// </summary>
        public double PickTolerance { get; set; } = 1.0;
        public double OffsetDistance { get; set; } = 10;
        public double FilletRadius { get; set; } = 5;
        public double ChamferA { get; set; } = 5;
        public double ChamferB { get; set; } = 5;
        public int PolygonSides { get; set; } = 6;
        public string HatchPattern { get; set; } = "ANSI31";
        public double HatchScale { get; set; } = 1;
        public double HatchAngle { get; set; } = 0;   // wird im Dialog gesetzt
        public List<Entity> Clipboard { get; } = new();

        public event System.Action? Changed;
        public event System.Action? SelectionChanged;
        public event System.Action? ToolChanged;
        public event System.Action<string, bool>? Message;

        /// <summary>
        /// Set by Run only after the factory has returned a tool, so RepeatLast can build a fresh
        /// instance of the last command.
        /// </summary>
        private System.Func<Tool>? _lastFactory;

        public Editor(Drawing d)
        {
            Doc = d;
        }

        // --- Lebenszyklus ---------------------------------------------------

        public void SetDocument(Drawing d)
        {
            // Cancelling first ends the running tool while it still sees the old document; History
            // is cleared because its snapshots belong to that document.
            Cancel();
            Doc = d;
            DimEnt.CurrentStyle = d.Dim;
            History.Clear();
            Selection.Clear();
            LastPoint = null;
            Dirty = false;
            Changed?.Invoke();
            SelectionChanged?.Invoke();
        }

        public void Say(string text, bool error = false) => Message?.Invoke(text, error);
        public void NotifyChanged() => Changed?.Invoke();
        public void NotifySelection() => SelectionChanged?.Invoke();

        /// <summary>Zustand merken, dann die Aenderung ausfuehren.</summary>
        public void Commit(string label, System.Action change)
        {
            // The snapshot is pushed before the change runs, so Undo restores the state as it was
            // before this edit.
            History.Push(Doc, label);
            change();
            Dirty = true;
            Changed?.Invoke();
        }

        public void Undo()
        {
            // While a tool is running, the first Undo only cancels it; a second Undo then reverts
            // the last committed change.
            if (Active != null) { Cancel(); return; }
            var l = History.Undo(Doc);
            if (l == null) { Say("Nichts rückgängig zu machen."); return; }
            // Auswahl mitreinigen – alte Referenzen haengen nach dem Undo in den Luften.
            Selection.Clear();
            Dirty = true;
            Say("Rückgängig: " + l);
            Changed?.Invoke();
            SelectionChanged?.Invoke();
        }

        public void Redo()
        {
            var l = History.Redo(Doc);
            if (l == null) { Say("Nichts zu wiederholen."); return; }
            Selection.Clear();
            Dirty = true;
            Say("Wiederherstellen: " + l);
            Changed?.Invoke();
            SelectionChanged?.Invoke();
        }

        // --- Werkzeug-Lebenszyklus -----------------------------------------

        public void Run(System.Func<Tool> factory)
        {
            // Attach comes before Begin so the tool can reach the editor from its first prompt; a
            // tool that is already Done after Begin is dropped by AfterStep.
            Cancel();
            var t = factory();
            _lastFactory = factory;
            Active = t;
            t.Attach(this);
            Say("Befehl: " + t.Title);
            t.Begin();
            AfterStep();
        }

        public bool RepeatLast()
        {
            if (_lastFactory == null) return false;
            Run(_lastFactory);
            return true;
        }

        public void Cancel()
        {
            if (Active == null) return;
            var t = Active;
            // Active is cleared before t.Cancel(), so a Cancel reached from inside the tool
            // returns at the null check instead of cancelling twice.
            Active = null;
            t.Cancel();
            Say("*Abbruch*");
            ToolChanged?.Invoke();
            Changed?.Invoke();
        }

        public void AfterStep()
        {
            // Fires ToolChanged and Changed even when the tool keeps running, so prompts and
            // previews refresh after every step.
            if (Active is { Done: true }) Active = null;
            ToolChanged?.Invoke();
            Changed?.Invoke();
        }

        // --- Eingaben -------------------------------------------------------

        public void Point(V2 p)
        {
            if (Active == null) return;
            // Stored before the tool sees the point, so the next relative coordinate typed in is
            // measured from it.
            LastPoint = p;
            Active.OnPoint(p);
            AfterStep();
        }

        public void Pick(Entity e, V2 at)
        {
            if (Active == null) return;
            Active.OnPick(e, at);
            AfterStep();
        }

        public void Enter()
        {
            if (Active == null) return;
            // In selection mode Enter finishes the selection instead of being passed on as a plain
            // Enter.
            if (Active.Expect == InputKind.Select) Active.OnSelectionDone();
            else Active.OnEnter();
            AfterStep();
        }

        public void Input(string? text)
        {
            var t = Active;
            if (t == null) return;
            // An empty or blank line behaves exactly like pressing Enter.
            if (string.IsNullOrWhiteSpace(text))
            {
                Enter();
                return;
            }
            // LastPoint is the base for relative coordinates, and the last argument tells the
            // parser that a bare number is expected.
            switch (CoordInput.Parse(text, LastPoint, t.Keywords, t.Expect == InputKind.Number))
            {
                case KeywordInput k:
                    t.OnKeyword(k.Keyword);
                    break;
                case PointInput pi when t.Expect == InputKind.Point:
                    LastPoint = pi.P;
                    t.OnPoint(pi.P);
                    break;
                case PointInput:
                    Say("Hier ist kein Punkt gefragt.", true);
                    break;
                // A number is also passed on while a point is expected; the tool decides what it
                // means.
                case NumberInput n when t.Expect == InputKind.Number || t.Expect == InputKind.Point:
                    t.OnNumber(n.Value);
                    break;
                case NumberInput:
                    Say("Hier ist keine Zahl gefragt.", true);
                    break;
                case ErrorInput er:
                    Say(er.Message, true);
                    break;
            }
            // Runs after error messages too, so the prompt is refreshed even when the input was
            // rejected.
            AfterStep();
        }

        // --- Suchen & Auswählen --------------------------------------------

        public List<Entity> Unlocked(IEnumerable<Entity> items) =>
            items.Where(e => !Doc.IsLocked(e)).ToList();

        /// <summary>Objekt am Punkt; Toleranz in Weltmaß. filter begrenzt die Kandidaten.</summary>
        public Entity? HitTest(V2 p, System.Func<Entity, bool>? filter = null, double? tol = null)
        {
            var t = tol ?? PickTolerance;
            Entity? best = null;
            // The square probe has side 2t around p; t shrinks as closer hits are found, so each
            // later entity must beat the best so far.
            var probe = new Box(p.X - t, p.Y - t, p.X + t, p.Y + t);
            foreach (var e in Doc.Entities)
            {
                if (!Doc.IsVisible(e) || (filter != null && !filter(e))) continue;
                Box b;
                // Entities whose bounds cannot be computed are skipped instead of aborting the
                // whole search.
                try { b = e.Bounds(); } catch { continue; }
                // Cheap bounds test before the exact distance; a hatch whose bounds contain the
                // point still passes, since its fill can lie far from the probe box.
                if (!b.Inflate(t).Intersects(probe) && !(e is HatchEnt && b.Contains(p))) continue;
                var d = e.Distance(p);
                // Inside a hatch counts as 0.99 of the pick tolerance, however far t has shrunk. With
                // a tolerance of 1, a line at 0.5 beats the hatch in either order, so edges win over fills.
                if (e is HatchEnt) d = d <= 0 ? (tol ?? PickTolerance) * 0.99 : d;
                // Because of <=, an equally close entity found later in the list wins.
                if (d <= t) { t = d; best = e; }
            }
            return best;
        }

        public void SelectAll()
        {
            Selection.Clear();
            foreach (var e in Doc.Entities)
                if (Doc.IsVisible(e) && !Doc.IsLocked(e)) Selection.Add(e);
            SelectionChanged?.Invoke();
            Changed?.Invoke();
        }

        public void ClearSelection()
        {
            // Returns without firing events when nothing is selected.
            if (Selection.Count == 0) return;
            Selection.Clear();
            SelectionChanged?.Invoke();
            Changed?.Invoke();
        }

        public void DeleteSelection()
        {
            // Locked entities are kept. With three selected and one locked, two are removed and
            // reported, and the selection is still cleared entirely.
            var items = Unlocked(Selection);
            if (items.Count == 0) return;
            Commit("Löschen", () =>
            {
                foreach (var e in items) Doc.Entities.Remove(e);
            });
            Selection.Clear();
            Say($"{items.Count} Objekt(e) gelöscht.");
            SelectionChanged?.Invoke();
        }

        public void CopyToClipboard(bool cut = false)
        {
            // Hidden entities are skipped, but locked ones are copied; the clipboard keeps its old
            // contents if nothing is left.
            var items = Selection.Where(Doc.IsVisible).ToList();
            if (items.Count == 0) return;
            Clipboard.Clear();
            Clipboard.AddRange(items.Select(e => e.Clone()));
            // Cut deletes through DeleteSelection, so locked entities are copied but stay in the
            // drawing, and the message comes from there.
            if (cut) DeleteSelection();
            else Say($"{items.Count} Objekt(e) kopiert.");
        }
    }
}
