/*
 * Keeps undo and redo stacks of drawing snapshots. Push records the state before a change. Undo
 * and Redo each capture the current state onto the opposite stack, then restore the top entry.
 * Snapshots hold only entities, layers and the current layer name. Both capturing and restoring
 * clone those items, so a stored snapshot never shares objects with the live drawing.
 */
using System.Collections.Generic;
using System.Linq;

namespace VectorSlate.Core.Model;

/// <summary>Undo/Redo mit Momentaufnahmen der Zeichnung – einfach und bei CAD-Dateigrößen schnell genug.</summary>
public sealed class History
{
    /// <summary>
    /// Checked only in Push. Redo appends to the undo stack without trimming it.
    /// </summary>
    public int Limit { get; set; } = 100;
    private readonly List<State> _undo = new(), _redo = new();

    private sealed record State(List<Entity> Entities, List<Layer> Layers, string CurrentLayer, string Label);

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    private static State Capture(Drawing d, string label) =>
        new(d.Entities.Select(e => (Entity)e.Clone()).ToList(),
            d.Layers.Select(l => l.Clone()).ToList(), d.CurrentLayer, label);

    private static void Restore(Drawing d, State s)
    {
        d.Entities = s.Entities.Select(e => (Entity)e.Clone()).ToList();
        d.Layers = s.Layers.Select(l => l.Clone()).ToList();
        d.CurrentLayer = s.CurrentLayer;
    }

    public void Push(Drawing d, string label)
    {
        _undo.Add(Capture(d, label));
        // Removes the oldest entry; with Limit 100, the 101st push drops the first.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        // A new change discards the redo branch.
        _redo.Clear();
    }

    /// <summary>Letzte Aufnahme verwerfen (wenn der Befehl nichts geändert hat).</summary>
    public void Drop() { if (_undo.Count > 0) _undo.RemoveAt(_undo.Count - 1); }

    public string? Undo(Drawing d)
    {
        if (_undo.Count == 0) return null;
        var s = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        // The current state is captured under the popped label before restoring, so Redo can
        // return to it; restoring first would capture the restored state instead.
        _redo.Add(Capture(d, s.Label));
        Restore(d, s);
        return s.Label;
    }

    public string? Redo(Drawing d)
    {
        if (_redo.Count == 0) return null;
        var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(Capture(d, s.Label));
        Restore(d, s);
        return s.Label;
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); }
}
