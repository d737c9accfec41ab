/*
 * Builds the property and layer panels of the main view. Each editor field routes its edit through
 * Mutate or LayerChange, so a change becomes one labelled, undoable step on the document or layer.
 * The layer UI keeps a current-layer combo box and a list of layer rows in step with Doc.Layers.
 * RefreshLayerUi rebuilds both after every layer change, and a _updatingUi flag stops its own
 * programmatic combo updates from being taken as user picks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Neo.Ui;
using VectorSlate.Core;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using VectorSlate.App.Tools;
using Ops = VectorSlate.Core.Ops;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    // ------------------------------------------------------------ properties
    void GeometryFields(Panel host, Entity e)
    {
        var one = new List<Entity> { e };
        // Chooses editor fields by the entity's runtime type; types not matched here add nothing
        // to host. Every edit passes the single-element list one to Mutate together with a German
        // undo label.
        switch (e)
        {
            case LineEnt ln:
                host.Children.Add(PointFields("STARTPUNKT", ln.A, v => Mutate("Startpunkt", one, _ => ln.A = v)));
                host.Children.Add(PointFields("ENDPUNKT", ln.B, v => Mutate("Endpunkt", one, _ => ln.B = v)));
                host.Children.Add(Caption("LÄNGE / WINKEL"));
                host.Children.Add(Pair("L", NumberField(ln.Length, v => v > 0, v =>
                {
                    // The target end point is computed before Mutate, from the current start and
                    // angle, so only the length changes. Example: A=(0,0), angle 0, length 10,
                    // entering 5 gives B=(5,0).
                    var far = ln.A + V2.Polar(ln.Angle, v);
                    Mutate("Länge", one, _ => ln.B = far);
                }), "∠", NumberField(Geo.Deg(Geo.Norm(ln.Angle)), _ => true, v =>
                {
                    // The entered angle is in degrees and is converted to radians while the
                    // current length is kept. The field itself shows the normalised angle.
                    var far = ln.A + V2.Polar(Geo.Rad(v), ln.Length);
                    Mutate("Winkel", one, _ => ln.B = far);
                }, 3)));
                host.Children.Add(Info("ΔX / ΔY",
                    Ops.CoordInput.Fmt(ln.B.X - ln.A.X, 3) + " / " + Ops.CoordInput.Fmt(ln.B.Y - ln.A.Y, 3)));
                break;
            case CircleEnt c:
                host.Children.Add(PointFields("MITTELPUNKT", c.C,
                    v => Mutate("Mittelpunkt", one, _ => c.C = v)));
                host.Children.Add(Caption("RADIUS / DURCHMESSER"));
                host.Children.Add(Pair("R", NumberField(c.R, v => v > 0,
                    v => Mutate("Radius", one, _ => c.R = v)), "Ø", NumberField(c.R * 2, v => v > 0,
                    v => Mutate("Durchmesser", one, _ => c.R = v / 2))));
                host.Children.Add(Info("Umfang", Ops.CoordInput.Fmt(2 * Math.PI * c.R, 4)));
                host.Children.Add(Info("Fläche", Ops.CoordInput.Fmt(Math.PI * c.R * c.R, 4)));
                break;
            case ArcEnt a:
                host.Children.Add(PointFields("MITTELPUNKT", a.C,
                    v => Mutate("Mittelpunkt", one, _ => a.C = v)));
                host.Children.Add(Caption("RADIUS"));
                host.Children.Add(NumberField(a.R, v => v > 0,
                    v => Mutate("Radius", one, _ => a.R = v)));
                host.Children.Add(Caption("STARTWINKEL / ENDWINKEL"));
                // Arc angles are shown in degrees but stored in radians. The validators accept any
                // value.
                host.Children.Add(Pair("∠1", NumberField(Geo.Deg(a.Start), _ => true,
                    v => Mutate("Startwinkel", one, _ => a.Start = Geo.Rad(v)), 3),
                    "∠2", NumberField(Geo.Deg(a.End), _ => true,
                    v => Mutate("Endwinkel", one, _ => a.End = Geo.Rad(v)), 3)));
                host.Children.Add(Info("Bogenwinkel", Ops.CoordInput.Fmt(Geo.Deg(a.Sweep), 3) + "°"));
                // The arc length multiplies the sweep by the radius, which is only correct because
                // the sweep is held in radians.
                host.Children.Add(Info("Bogenlänge", Ops.CoordInput.Fmt(a.Sweep * a.R, 4)));
                break;
            case PolyEnt p:
                host.Children.Add(Info("Eckpunkte", p.Pts.Count.ToString()));
                host.Children.Add(Info("Länge", Ops.CoordInput.Fmt(p.Length, 4)));
                // Area is shown only for closed polylines.
                if (p.Closed) host.Children.Add(Info("Fläche", Ops.CoordInput.Fmt(p.Area(), 4)));
                var closed = new CheckBox { Content = "Geschlossen", IsChecked = p.Closed };
                // The label is chosen from the state before the toggle, so unchecking a closed
                // polyline records "Offen".
                closed.Click += (_, _) => Mutate(p.Closed ? "Offen" : "Geschlossen", one,
                    _ => p.Closed = closed.IsChecked == true);
                host.Children.Add(closed);
                break;
            case EllipseEnt el:
                host.Children.Add(PointFields("MITTELPUNKT", el.C,
                    v => Mutate("Mittelpunkt", one, _ => el.C = v)));
                host.Children.Add(Caption("HALBACHSEN"));
                host.Children.Add(Pair("a", NumberField(el.Major.Length, v => v > 0,
                    v => Mutate("Halbachse a", one, _ => el.Major = el.Major * (v / el.Major.Length))),
                    "b", NumberField(el.Major.Length * el.Ratio, v => v > 0,
                    v => Mutate("Halbachse b", one, _ => el.Ratio = v / el.Major.Length))));
                break;
            case TextEnt t:
            {
                host.Children.Add(Caption("INHALT"));
                TextBox tb = new() { Text = t.Value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                    MinHeight = 60 };
                // Text is committed only when focus leaves and the content differs, and a null
                // Text is stored as an empty string.
                tb.LostFocus += (_, _) => { if (tb.Text != t.Value)
                    Mutate("Text", one, _ => t.Value = tb.Text ?? ""); };
                host.Children.Add(tb);
                host.Children.Add(Caption("HÖHE / DREHUNG"));
                host.Children.Add(Pair("H", NumberField(t.Height, v => v > 0,
                    v => Mutate("Texthöhe", one, _ => t.Height = v)), "∠", NumberField(Geo.Deg(t.Rotation),
                    _ => true, v => Mutate("Drehung", one, _ => t.Rotation = Geo.Rad(v)), 2)));
                // The index is cast to and from TextAlign, so the item order must match the enum
                // order. SelectedIndex is set before the handler is attached, so building the
                // combo records no edit.
                ComboBox align = new() { ItemsSource = new[] { "Links", "Zentriert", "Rechts" },
                    SelectedIndex = (int)t.Align, HorizontalAlignment = HorizontalAlignment.Stretch };
                align.SelectionChanged += (_, _) =>
                    Mutate("Ausrichtung", one, _ => t.Align = (TextAlign)align.SelectedIndex);
                host.Children.Add(Caption("AUSRICHTUNG"));
                host.Children.Add(align);
                host.Children.Add(PointFields("EINFÜGEPUNKT", t.P,
                    v => Mutate("Einfügepunkt", one, _ => t.P = v)));
                break;
            }
            case DimEnt d:
                host.Children.Add(Info("Messwert", d.DisplayText(Doc.Dim)));
                host.Children.Add(Caption("EIGENER TEXT (<> = MESSWERT)"));
                TextBox dtb = new() { Text = d.TextOverride, Watermark = "z. B. <> H7 oder 4× <>" };
                // Mutate receives a one-element collection expression, which has the same effect
                // as one.
                dtb.LostFocus += (_, _) => { if (dtb.Text != d.TextOverride)
                    Mutate("Bemaßungstext", [d], _ => d.TextOverride = dtb.Text ?? ""); };
                // Enter is marked handled and calls Commit instead of inserting a line break.
                dtb.KeyDown += (_, k) => { if (k.Key == Key.Enter) { k.Handled = true; Commit(); } };
                host.Children.Add(dtb);
                break;
            case HatchEnt hatch:
            {
                host.Children.Add(Caption("MUSTER"));
                List<HatchPatterns.Def> pats = [.. HatchPatterns.All];
                ComboBox combo = new() { ItemsSource = pats.Select(x => x.Title).ToList(),
                    SelectedIndex = Math.Max(0, pats.FindIndex(x => x.Name == hatch.Pattern)),
                    HorizontalAlignment = HorizontalAlignment.Stretch };
                combo.SelectionChanged += (_, _) => Mutate("Schraffurmuster", [hatch], _ =>
                    InstallPattern(hatch, pats[combo.SelectedIndex]));
                host.Children.Add(combo);
                host.Children.Add(Caption("MASSSTAB / WINKEL"));
                host.Children.Add(Pair("×", NumberField(hatch.Scale, v => v > 0,
                    v => Mutate("Maßstab", [hatch], _ => hatch.Scale = v)), "∠", NumberField(hatch.Angle,
                    _ => true, v => Mutate("Winkel", [hatch], _ => hatch.Angle = v), 2)));
                host.Children.Add(Info("Fläche", Ops.CoordInput.Fmt(hatch.Area(), 4)));
                break;
            }
            case PointEnt pt:
                host.Children.Add(PointFields("POSITION", pt.P,
                    v => Mutate("Punkt verschieben", one, _ => pt.P = v)));
                break;
        }
    }

    /// <summary>Bearbeitet die Auswahl als eine lange Palette im Dialog.</summary>
    async Task PropertiesDialogAsync()
    {
        // With an empty selection the user only gets a toast and no dialog opens.
        if (_ed.Selection.Count == 0)
        {
            Dialogs.Toast("Zuerst Objekte antippen.");
            return;
        }
        StackPanel panel = new() { Spacing = 8 };
        BuildProperties(panel);
        // The panel sits in a ScrollViewer capped at 520 px high, so long palettes scroll. The
        // dialog has a single "Fertig" button.
        await Dialogs.ShowAsync("Eigenschaften", new ScrollViewer { Content = panel, MaxHeight = 520 },
            ["Fertig"], width: 520, icon: MaterialIconKind.TuneVariant);
    }

    // ------------------------------------------------------------ layers
    void RefreshLayerUi()
    {
        // While this flag is set, OnLayerComboChanged ignores the selection events raised by the
        // ItemsSource and SelectedIndex assignments below. The finally block clears it even if an
        // assignment throws.
        _updatingUi = true;
        try
        {
            var names = Doc.Layers.Select(l => l.Name).ToList();
            _layerCombo.ItemsSource = names;
            // If the current layer name is not in the list, IndexOf gives -1 and the combo shows
            // no selection.
            _layerCombo.SelectedIndex = names.IndexOf(Doc.CurrentLayer);
            _layerSwatch.Content = Swatch(Doc.Current.Color, 14);
            // Detaching before attaching keeps exactly one handler subscribed, however often this
            // method runs.
            _layerCombo.SelectionChanged -= OnLayerComboChanged;
            _layerCombo.SelectionChanged += OnLayerComboChanged;
            ToolTip.SetTip(_layerCombo, "Aktueller Layer – neue Objekte kommen hierauf");
        }
        finally { _updatingUi = false; }

        // Rows are rebuilt from scratch, so each row's captured layer and current-layer highlight
        // stay fresh.
        _layers.Children.Clear();
        foreach (var l in Doc.Layers) _layers.Children.Add(LayerRow(l, false));
        // In compact mode the prompt bar is refreshed only when _ed.Active is null and nothing is
        // selected.
        if (_compact && _ed.Active == null && _ed.Selection.Count == 0) RefreshPromptBar();
    }

    void OnLayerComboChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Rejects programmatic changes and out-of-range indices, including -1 for no selection.
        if (_updatingUi || _layerCombo.SelectedIndex < 0 || _layerCombo.SelectedIndex >= Doc.Layers.Count)
            return;
        SetCurrentLayer(Doc.Layers[_layerCombo.SelectedIndex].Name);
    }

    void SetCurrentLayer(string name)
    {
        // The early return also keeps a re-pick of the same layer from posting a message and
        // rebuilding the UI.
        if (Doc.CurrentLayer == name) return;          // nichts geändert
        Doc.CurrentLayer = name;
        Say($"Aktueller Layer: {name}");
        RefreshLayerUi();
    }

    Control LayerRow(Layer l, bool compact)
    {
        bool current = l.Name == Doc.CurrentLayer;
        // Columns hold visibility, lock, colour, the stretching name column and edit.
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(6, 0),
        };

        Button vis = SmallTool(l.Visible ? MaterialIconKind.EyeOutline : MaterialIconKind.EyeOffOutline,
            l.Visible ? "Sichtbar – ausblenden" : "Ausgeblendet – einblenden", () =>
                LayerChange("Layer sichtbar", () =>
                {
                    l.Visible = !l.Visible;
                    // Hiding a layer drops its entities from the selection inside the same undo
                    // step, so hidden objects cannot stay selected.
                    if (!l.Visible) _ed.Selection.RemoveWhere(e => e.Layer == l.Name);
                }));
        if (!l.Visible) vis.Opacity = 0.5;
        row.Children.Add(vis);

        Button lck = SmallTool(l.Locked ? MaterialIconKind.Lock : MaterialIconKind.LockOpenOutline,
            l.Locked ? "Gesperrt – entsperren" : "Sperren (nicht änderbar)", () =>
                LayerChange("Layer sperren", () =>
                {
                    l.Locked = !l.Locked;
                    // Locking likewise deselects the layer's entities so they cannot be edited
                    // while locked.
                    if (l.Locked) _ed.Selection.RemoveWhere(e => e.Layer == l.Name);
                }));
        if (!l.Locked) lck.Opacity = 0.55;
        Grid.SetColumn(lck, 1);
        row.Children.Add(lck);

        // Farbe ändern – direkt am Dot.
        Button color = new() { Content = Swatch(l.Color, 16), Padding = new Thickness(5),
            Background = Brushes.Transparent };
        ToolTip.SetTip(color, "Layerfarbe");
        color.Click += async (_, _) =>
        {
            var c = await PickColorAsync(l.Color, false);
            // A null result means the picker was cancelled, and then no step is recorded.
            if (c != null) LayerChange("Layerfarbe", () => l.Color = (CadColor)c);
        };
        Grid.SetColumn(color, 2);
        row.Children.Add(color);

        Button nameBtn = new() { HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent, Padding = new Thickness(6, 3) };
        StackPanel text = new();
        TextBlock name = new() { Text = l.Name,
            FontWeight = current ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis };
        if (current) name.Bind(TextBlock.ForegroundProperty,
            name.GetResourceObservable("Accent"));
        text.Children.Add(name);
        text.Children.Add(new TextBlock { Text = LineTypes.Title(l.LineType) + " · " +
            (l.LineWeight < 0 ? "0,25 mm" : WeightText(l.LineWeight)) + (l.Plot ? "" : " · nicht plotten"),
            FontSize = 10.5, Classes = { "mute" } });
        nameBtn.Content = text;
        ToolTip.SetTip(nameBtn, current ? "Aktueller Layer" : "Als aktuellen Layer setzen");
        nameBtn.Click += (_, _) => SetCurrentLayer(l.Name);
        Grid.SetColumn(nameBtn, 3);
        row.Children.Add(nameBtn);

        Button edit = SmallTool(MaterialIconKind.Pencil, "Layer bearbeiten", () => EditLayerAsync(l));
        Grid.SetColumn(edit, 4);
        row.Children.Add(edit);
        // compact only raises the row height; RefreshLayerUi always passes false.
        if (compact) row.MinHeight = 44;
        return row;
    }

    /// <summary>Layer-Eigenschaft ändern wie jede Änderung – als eigener, rückgängiger Schritt.</summary>
    void LayerChange(string label, Action a)
    {
        // Commit runs the action as one labelled step. NotifySelection follows because the action
        // may have removed selected entities, and the rebuild shows the new layer state.
        _ed.Commit(label, a);
        _ed.NotifySelection();
        RefreshLayerUi();
    }

    async Task NewLayerAsync()
    {
        int n = Doc.Layers.Count;
        string name;
        // Proposes Layer{n} starting at the layer count and counts up until the name is unused.
        // Example: with layers "0" and "Layer1" the first try is Layer2.
        do { name = $"Layer{n++}"; } while (Doc.FindLayer(name) != null);
        // The validator trims before checking for duplicates and returns an error text, or null
        // when the name is acceptable.
        string? v = await Dialogs.InputAsync("Neuer Layer", "Name des Layers", name,
            v => string.IsNullOrWhiteSpace(v) ? "Bitte einen Namen eingeben."
                : Doc.FindLayer(v.Trim()) != null ? "Diesen Layer gibt es schon." : null);
        // A null result means the dialog was cancelled.
        if (v == null) return;
        // The current layer is captured before the change, so the new layer inherits its colour.
        var src = Doc.Current;
        LayerChange("Neuer Layer", () =>
        {
            Doc.Layers.Add(new Layer { Name = v.Trim(), Color = src.Color,
                LineType = "Continuous", LineWeight = -1 });
            // Making the new layer current inside the same step lets one undo remove the layer and
            // restore the previous current layer.
            Doc.CurrentLayer = v.Trim();
        });
    }
}
