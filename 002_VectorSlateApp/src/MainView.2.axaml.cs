/*
 * Builds the properties panel for the editor's current selection: with no visible selection it
 * shows a document summary and usage hint, otherwise editors for layer, color, line type and line
 * weight plus kind-specific fields. Every editor handler funnels edits through Change, which
 * commits them to unlocked entities as one undo step while _updatingUi is set, then refreshes the
 * layer UI and queues a full rebuild of the panel. The combo builders keep their underlying value
 * lists in Tag, and LineTypeOf and WeightOf map the selected index back through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VectorSlate.App.Tools;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using Material.Icons;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    /// <summary>Linientyp‑Auswahl als Namensliste, wahlweise mit „ByLayer“.</summary>
    ComboBox LineTypeCombo(string current, bool allowByLayer)
    {
        // Each item pairs the stored value with its display title, ordered as the optional ByLayer
        // entry, then built-in types, then the document's custom types.
        var items = new List<(string Value, string Title)>();
        if (allowByLayer) items.Add(("ByLayer", "VonLayer"));
        items.AddRange(LineTypes.All.Select(d => (d.Name, d.Title)));
        items.AddRange(Doc.CustomLineTypes.Keys.Select(k => (k, k)));
        // An unknown current name, compared case-insensitively, is appended as its own title so
        // the combo can still show it instead of silently selecting something else.
        if (!items.Any(i => string.Equals(i.Item1, current, StringComparison.OrdinalIgnoreCase)))
            items.Add((current, current));

        var cb = new ComboBox { ItemsSource = items.Select(i => i.Title).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // The combo only displays titles, so the full list rides in Tag for LineTypeOf to recover
        // the value by index.
        cb.Tag = items;
        cb.SelectedIndex = Math.Max(0, items.FindIndex(i => string.Equals(i.Item1, current, StringComparison.OrdinalIgnoreCase)));
        return cb;
    }

    /// <summary>
    /// A SelectedIndex of −1 falls back to the first entry instead of throwing.
    /// </summary>
    static string LineTypeOf(ComboBox cb) => ((List<(string Value, string Title)>)cb.Tag)[Math.Max(0, cb.SelectedIndex)].Value;

    /// <summary>Liniensärken‑Auswahl; −1 steht für „vom Layer“.</summary>
    static ComboBox WeightCombo(double current, bool allowByLayer)
    {
        var weights = new List<double>();
        // Index 0 is always the −1 sentinel; its label depends on allowByLayer.
        weights.Add(-1);
        weights.AddRange(LineTypes.Weights);
        var cb = new ComboBox
        {
            ItemsSource = weights.Select(w => w < 0 ? (allowByLayer ? "VonLayer" : "Vorgabe (0,25 mm)") : WeightText(w)).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Tag = weights
        };
        // An exact match is accepted within 1e-6 to tolerate floating-point noise.
        var i = weights.FindIndex(w => Math.Abs(w - current) < 1e-6);
        // Otherwise the nearest weight wins; the tuples compare distance first, then index, so
        // ties pick the lower index. With weights −1, 0.25, 0.35 and current 0.3, distances 1.3,
        // 0.05, 0.05 select index 1.
        if (i < 0) i = weights.Select((w, n) => (Math.Abs(w - current), n)).Min().n;
        cb.SelectedIndex = i;
        return cb;
    }

    static double WeightOf(ComboBox cb) => ((List<double>)cb.Tag)[Math.Max(0, cb.SelectedIndex)];

    /// <summary>
    /// The panel is rebuilt from scratch rather than updated in place, so every control and handler
    /// is recreated.
    /// </summary>
    void RefreshProperties()
    {
        _props.Children.Clear();
        BuildProperties(_props);
    }

    static TextBlock Caption(string t)
    {
        var tb = new TextBlock { Text = t };
        tb.Classes.Add("label");
        // The negative bottom margin tucks the caption against the control below it.
        tb.Margin = new Thickness(0, 6, 0, -2);
        return tb;
    }

    void BuildProperties(Panel host)
    {
        // Hidden entities are dropped, so a selection containing only hidden objects shows the
        // empty-state summary.
        var sel = _ed.Selection.Where(Doc.IsVisible).ToList(); // nur sichtbare Objekte
        if (sel.Count == 0)
        {
            host.Children.Add(new TextBlock { Text = "Keine Auswahl", FontWeight = FontWeight.SemiBold });
            // Groups entities by Kind and lists the six largest groups, most frequent first.
            var layerInfo = string.Join("\n", Doc.Entities.GroupBy(e => e.Kind)
                .OrderByDescending(g => g.Count()).Take(6)
                .Select(g => $"{g.Count()} × {g.Key}"));
            host.Children.Add(new TextBlock
            {
                Text = $"{Doc.Entities.Count} Objekte auf {Doc.Layers.Count} Layern"
                       + (Doc.Entities.Count > 0 ? "\n" + layerInfo : ""),
                Classes = { "dim" },
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            // An empty extents box suppresses the size line.
            var box = Doc.Extents(true);
            if (!box.IsEmpty)
                host.Children.Add(new TextBlock
                {
                    Text = $"Ausdehnung {CoordInput.Fmt(box.Width, 2)} × {CoordInput.Fmt(box.Height, 2)}",
                    Classes = { "mute" },
                    FontSize = 12
                });
            host.Children.Add(new TextBlock
            {
                Text = "Klicken wählt Objekte, ein Fenster von links nach rechts wählt alles darin, von rechts nach links alles, was es berührt. Umschalt+Klick nimmt aus der Auswahl.",
                Classes = { "mute" },
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 0)
            });
            return;
        }

        var kinds = sel.Select(e => e.Kind).Distinct().ToList();
        host.Children.Add(new TextBlock
        {
            Text = sel.Count == 1 ? sel[0].Kind : $"{sel.Count} Objekte",
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        });
        if (sel.Count > 1)
            host.Children.Add(new TextBlock { Text = string.Join(", ", kinds), Classes = { "dim" }, FontSize = 12, TextWrapping = TextWrapping.Wrap });

        // ---- Layer ----
        host.Children.Add(Caption("LAYER"));
        var layers = new ComboBox
        {
            ItemsSource = Doc.Layers.Select(l => l.Name).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var firstLayer = sel[0].Layer;
        // The layer is preselected only when all selected entities share it; otherwise the index
        // is −1 and the combo stays blank.
        layers.SelectedIndex = sel.All(e => e.Layer == firstLayer)
            ? Doc.Layers.FindIndex(l => l.Name == firstLayer) : -1;
        layers.SelectionChanged += (_, _) =>
        {
            // The −1 check keeps a blank combo from writing a layer.
            if (_updatingUi || layers.SelectedIndex < 0) return;
            var name = Doc.Layers[layers.SelectedIndex].Name;
            Change("Layer ändern", sel, e => e.Layer = name);
        };
        host.Children.Add(layers);

        // ---- Farbe ----
        host.Children.Add(Caption("FARBE"));
        // The first entity's color seeds the picker even when the colors differ.
        var col = sel[0].Color;
        var sameColor = sel.All(e => e.Color == col);
        var colBtn = new Button
        {
            Content = sameColor ? ColorItem(col) : new TextBlock { Text = "verschieden" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        colBtn.Click += async (_, _) =>
        {
            var c = await PickColorAsync(col, allowByLayer: true);
            // A null result from the picker leaves the entities untouched.
            if (c is { } cc) Change("Farbe ändern", sel, e => e.Color = cc);
        };
        host.Children.Add(colBtn);

        // ---- Linientyp ----
        host.Children.Add(Caption("LINIENTYP"));
        // Unlike the layer combo, line type and weight preselect the first entity's value even for
        // mixed selections.
        var lt = LineTypeCombo(sel[0].LineType, allowByLayer: true);
        lt.SelectionChanged += (_, _) =>
        {
            // Ignores selection events raised while a commit is in progress.
            if (_updatingUi) return;
            var v = LineTypeOf(lt); Change("Linientyp ändern", sel, e => e.LineType = v);
        };
        host.Children.Add(lt);

        host.Children.Add(Caption("LINIENSTÄRKE"));
        var lw = WeightCombo(sel[0].LineWeight, allowByLayer: true);
        lw.SelectionChanged += (_, _) =>
        {
            if (_updatingUi) return;
            var v = WeightOf(lw); Change("Linienstärke ändern", sel, e => e.LineWeight = v);
        };
        host.Children.Add(lw);

        // ---- Geometrie & Typspezifisches ----
        if (sel.Count == 1)
        {
            // Only a single selection gets per-kind geometry fields.
            GeometryFields(host, sel[0]);                  // Geometriefelder je Objekttyp
        }
        else if (sel.All(e => e is TextEnt))
        {
            host.Children.Add(Caption("TEXTHÖHE"));
            // For an all-text selection the first text's height is shown and only positive values
            // are accepted; the result is applied to every selected text.
            host.Children.Add(NumberField(((TextEnt)sel[0]).Height, v => v > 0,
                v => Change("Texthöhe", sel, e => ((TextEnt)e).Height = v)));
        }
    }

    /// <summary>Änderung als Versions‑Schritt.</summary>
    void Change(string label, List<Entity> items, Action<Entity> change)
    {
        // Locked entities are skipped; if none remain, nothing is committed and no refresh
        // happens.
        var editable = _ed.Unlocked(items); if (editable.Count == 0) return;
        // The flag is cleared in finally so a throwing commit cannot leave handlers permanently
        // muted.
        _updatingUi = true;
        try { _ed.Commit(label, () => { foreach (var e in editable) change(e); }); }
        finally { _updatingUi = false; }
        RefreshLayerUi();
        // The rebuild is posted instead of run inline so the control whose event triggered the
        // change is not torn down mid-handler.
        Later(RefreshProperties);
    }

    static void Later(Action a) => Dispatcher.UIThread.Post(a);

    /// <summary>Zahlenfeld, das nur gültige Werte übernimmt (bei ungültigem Inhalt den alten zurückspielen).</summary>
    TextBox NumberField(double value, Func<double, bool> valid, Action<double> apply, int decimals = 4)
    {
        // value is captured by Try and updated after each apply, so it always holds the last
        // accepted number.
        var tb = new TextBox { Text = CoordInput.Fmt(value, decimals), HorizontalContentAlignment = HorizontalAlignment.Right };
        void Try()
        {
            // Unparsable or invalid input reverts, e.g. "-2" in the text-height field fails v > 0
            // and the old height is shown again.
            if (CoordInput.TryField(tb.Text, out var v) && valid(v))
            {
                // Differences below 1e-9 are treated as unchanged, avoiding an empty undo step.
                if (Math.Abs(v - value) > 1e-9) { apply(v); value = v; }
                // The field remembers what it applied, so losing focus after Enter changes nothing.
                tb.Text = CoordInput.Fmt(value, decimals);         // normalisieren
            }
            else tb.Text = CoordInput.Fmt(value, decimals);        // zurück zum Alten
        }
        // Enter is marked handled so it does not bubble further.
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Try(); e.Handled = true; } };
        // Leaving the field also commits, so typed values are not lost without Enter.
        tb.LostFocus += (_, _) => Try();
        return tb;
    }

    Control Pair(string a, Control ca, string b, Control cb)
    {
        // Columns are first label, first field, a 10-pixel gap, second label, second field.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,10,Auto,*") };
        g.Children.Add(new TextBlock { Text = a, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Classes = { "dim" } });
        Grid.SetColumn(ca, 1); g.Children.Add(ca);
        var lb = new TextBlock { Text = b, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Classes = { "dim" } };
        Grid.SetColumn(lb, 3); g.Children.Add(lb);
        Grid.SetColumn(cb, 4); g.Children.Add(cb);
        return g;
    }

    Control PointFields(string caption, V2 p, Action<V2> set)
    {
        var col = new StackPanel { Spacing = 4 };
        col.Children.Add(Caption(caption));
        // Each field rebuilds the point from the coordinates captured when the fields were
        // created, replacing only its own axis.
        col.Children.Add(Pair("X", NumberField(p.X, _ => true, v => set(new V2(v, p.Y)), 4),
                               "Y", NumberField(p.Y, _ => true, v => set(new V2(p.X, v)), 4)));
        return col;
    }

    static Control Info(string label, string value)
    {
        // The label fills the row and the monospace value sits right-aligned in the auto column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 1) };
        row.Children.Add(new TextBlock { Text = label, Classes = { "dim" }, FontSize = 12 });
        var v = new TextBlock { Text = value, FontSize = 12, FontFamily = new FontFamily("monospace") };
        Grid.SetColumn(v, 1); row.Children.Add(v);
        return row;
    }
}
