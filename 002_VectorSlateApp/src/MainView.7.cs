/*
 * Layer, drawing-aid, drawing/dimension-style and UI-theme dialogs for the main view, plus static
 * tables for the mobile menu, ribbon tabs, DXF file picking and quick colours. Each dialog builds
 * a StackPanel of controls filled from Doc or _settings and awaits Dialogs.ShowAsync. Only button
 * index 0 writes values back. Document edits go through _ed.Commit or LayerChange as one named
 * step. The layer list subscribes its Rebuild to _ed.Changed only while it is open. mk validates
 * text fields inside the dialogs' validate callbacks, and ml reads them once validation has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App
{
    public sealed partial class MainView : UserControl
    {
        // ---- Layer-Dialog (V1.1.1) -----------------------------------

        private async Task EditLayerAsync(Layer l)
        {
            var body = new StackPanel { Spacing = 8 };
            // Layer "0" cannot be renamed: its name box is disabled, and it gets no delete button
            // further down.
            var name = new TextBox { Text = l.Name, IsEnabled = l.Name != "0" };  // „0" bleibt fest
            body.Children.Add(Caption("NAME")); body.Children.Add(name);
            body.Children.Add(Caption("LINIENTYP"));
            var lt = LineTypeCombo(l.LineType, false); body.Children.Add(lt);
            body.Children.Add(Caption("LINIENSTÄRKE"));
            var lw = WeightCombo(l.LineWeight, false); body.Children.Add(lw);
            var plot = new CheckBox { Content = "Plotten (in PDF/PNG ausgeben)", IsChecked = l.Plot };
            body.Children.Add(plot);
            // Counted once before the dialog opens, by exact name match. The same number feeds the
            // info line and the delete confirmation, so changes made meanwhile are not reflected.
            int used = Doc.Entities.Count(e => e.Layer == l.Name);
            body.Children.Add(new TextBlock { Text = $"{used} Objekt(e) auf diesem Layer.",
                Classes = { "mute" }, FontSize = 12 });

            // Leaving out "Löschen" for layer "0" means the result 2 can never come back for it.
            var buttons = l.Name == "0"
                ? new[] { "Übernehmen", "Abbrechen" }
                : new[] { "Übernehmen", "Abbrechen", "Löschen" };
            // Only "Übernehmen" (index 0) is checked. The trimmed name must be non-empty and
            // either equal the current name ignoring case, or not be found by Doc.FindLayer.
            // Keeping "Wand" passes, and "WAND" for "Wand" passes too, while the name of another
            // existing layer is rejected.
            int r = await Dialogs.ShowAsync($"Layer „{l.Name}“", body, buttons, defaultIndex: 0, cancelIndex: 1,
                validate: i => i != 0 || ((name.Text ?? "").Trim() is var n && n.Length > 0
                              && (string.Equals(n, l.Name, StringComparison.OrdinalIgnoreCase)
                                  || Doc.FindLayer(n) == null)),
                icon: MaterialIconKind.Layers, width: 520);
            if (r == 2)
            {   // löschen
                // An empty layer is deleted without a second question. With objects on it,
                // declining the confirmation aborts the whole delete.
                if (used > 0 && !await Dialogs.ConfirmAsync("Layer löschen?",
                        $"Auf „{l.Name}“ liegen {used} Objekt(e). Sie werden mit gelöscht.", "Löschen", "Abbrechen"))
                    return;
                // Entity removal, layer removal, current-layer fallback and selection cleanup run
                // together as one named "Layer löschen" change.
                LayerChange("Layer löschen", () =>
                {
                    // Runs while l.Name still holds the name being removed, so the match hits
                    // exactly that layer's objects.
                    Doc.Entities.RemoveAll(e => e.Layer == l.Name);
                    Doc.Layers.Remove(l);
                    // Falling back to "0" keeps CurrentLayer from naming a layer that no longer
                    // exists.
                    if (Doc.CurrentLayer == l.Name) Doc.CurrentLayer = "0";
                    // Drops removed objects from the selection so it holds no entities that left
                    // the document.
                    _ed.Selection.RemoveWhere(e => e.Layer == l.Name);
                });
                return;
            }
            // Cancel (1) and any other result leave the layer untouched.
            if (r != 0) return;
            // Control values are read here, outside the change closure, so the closure only works
            // with plain values and the plot checkbox.
            string newName = (name.Text ?? "").Trim();
            string type = LineTypeOf(lt);
            double weight = WeightOf(lw);
            LayerChange("Layer ändern", () =>
            {
                // Ordinal comparison, so a case-only rename such as "Wand" to "WAND" still retags
                // objects and the current layer.
                if (newName != l.Name)
                {   // Umbenennen + Objekte nachziehen
                    // Objects and CurrentLayer are retagged before l.Name changes, because both
                    // comparisons rely on the old name.
                    foreach (var e in Doc.Entities.Where(e => e.Layer == l.Name)) e.Layer = newName;
                    if (Doc.CurrentLayer == l.Name) Doc.CurrentLayer = newName;
                    l.Name = newName;
                }
                // Line type, weight and plot flag are written whether or not the name changed.
                l.LineType = type; l.LineWeight = weight; l.Plot = plot.IsChecked == true;
            });
        }

        private async Task LayerDialogAsync()
        {
            var list = new StackPanel { Spacing = 2 };
            // Clears the list and recreates one row per layer in Doc.Layers order. It runs on
            // open, after picking a layer, after a visibility toggle, after adding a layer and on
            // every _ed.Changed.
            void Rebuild()
            {
                list.Children.Clear();
                foreach (var l in Doc.Layers)
                {
                    // The current layer's row gets the Bg2 background so it stands out.
                    var cur = l.Name == Doc.CurrentLayer;
                    // The line-type and weight text inside the row is its own button that opens
                    // EditLayerAsync for this layer.
                    var admin = new Button { CornerRadius = new CornerRadius(4), Padding = new Thickness(2),
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Command = new RelayCommand(async () => { await EditLayerAsync(l); }) };
                    admin.Content = new TextBlock { Foreground = Palette.Brush("TextMute"),
                        Text = $"{LineTypes.Title(l.LineType)}  ·  {WeightText(l.LineWeight)}" };
                    var row = new DockPanel { Margin = new Thickness(4, 2) };
                    // Clicking the row makes the layer current, then rebuilds so the highlight
                    // moves.
                    var pick = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6, 4),
                        CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(0),
                        Background = cur ? Palette.Brush("Bg2") : Brushes.Transparent,
                        Command = new RelayCommand(() => { SetCurrentLayer(l.Name); Rebuild(); }) };
                    var inner = new DockPanel();
                    // Colour swatch for the layer, drawn from ShowColor(l.Color) at full opacity.
                    var sw = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(ShowColor(l.Color), 1), BorderThickness = new Thickness(1), BorderBrush = Palette.Brush("Line") };
                    // The swatch docks left, then the name. The admin text is added last and takes
                    // the remaining space.
                    DockPanel.SetDock(sw, Dock.Left); inner.Children.Add(sw);
                    inner.Children.Add(new TextBlock { Text = l.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                    inner.Children.Add(admin);
                    pick.Content = inner;
                    // The toggle goes through _ed.Commit so it is recorded like any other edit,
                    // and Rebuild then swaps the eye icon.
                    var vis = SmallTool(l.Visible ? MaterialIconKind.Eye : MaterialIconKind.EyeOff, "Sichtbar (EIN/AUS/FREEZE)",
                        () => { _ed.Commit("Layer-Sichtbarkeit", () => l.Visible = !l.Visible); Rebuild(); });
                    DockPanel.SetDock(vis, Dock.Right);
                    // vis is added before pick so its Dock.Right claims the right edge, and pick
                    // fills what is left.
                    row.Children.Add(vis); row.Children.Add(pick);
                    list.Children.Add(row);
                }
            }
            Rebuild();
            // Keeps the list in step with edits made while the dialog is open. The finally block
            // below unsubscribes it, even if ShowAsync throws.
            _ed.Changed += Rebuild;
            var layout = new DockPanel();
            var add = UiKit.Ghost("Neuer Layer", async () =>
            {
                // The suggestion is the layer count plus one, e.g. "LAYER4" with three layers.
                // That can collide with an existing name and is then rejected below.
                var val = await Dialogs.InputAsync("Neuer Layer", "Layername", "LAYER" + (Doc.Layers.Count + 1));
                if (val == null) return;
                string name = val.Trim();
                // Empty or already existing names are dropped without a message.
                if (name.Length == 0 || Doc.FindLayer(name) != null) return;
                _ed.Commit("Layer anlegen", () => Doc.Layers.Add(new Layer { Name = name, LineType = "Continuous", Color = CadColor.Aci(7), Plot = true }));
                Rebuild();
            });
            add.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(add, Dock.Bottom);
            layout.Children.Add(add);
            layout.Children.Add(new ScrollViewer { Content = list, MaxHeight = 460 });
            try
            {
                // The single "Fertig" button is both default and cancel, so every way of closing
                // ends the same way.
                await Dialogs.ShowAsync("Layer", layout, new[] { "Fertig" }, defaultIndex: 0, cancelIndex: 0,
                    icon: MaterialIconKind.LayersOutline, width: 480);
            }
            finally { _ed.Changed -= Rebuild; }
        }

        // ---- Zeichenhilfen: Fangschalter, Polarwinkel, Raster/Fang ----

        private async Task SnapSettingsAsync()
        {
            var body = new StackPanel { Spacing = 6 };
            body.Children.Add(Caption("OBJEKTFANG"));
            var boxes = new List<(CheckBox box, SnapModes m)>();
            // The settings store the snap flags as an int, and they are cast back to the flags
            // enum here.
            var cur = (SnapModes)_settings.SnapModes;
            foreach (var (m, label) in new[] { (SnapModes.Endpoint, "Endpunkt"), (SnapModes.Midpoint, "Mittelpunkt"),
                    (SnapModes.Center, "Zentrum"), (SnapModes.Quadrant, "Quadrant"), (SnapModes.Intersection, "Schnittpunkt"),
                    (SnapModes.Perpendicular, "Lot"), (SnapModes.Tangent, "Tangente"), (SnapModes.Nearest, "Nächster"),
                    (SnapModes.Node, "Punkt"), (SnapModes.Insertion, "Einfügepunkt (Text)") })
            {
                // A box is ticked when its flag bit is set in the stored mask.
                var cb = new CheckBox { Content = label, IsChecked = (cur & m) != 0 };
                boxes.Add((cb, m));
            }
            // The compact (mobile) layout uses one column, otherwise two.
            var grid = new UniformGrid { Columns = _compact ? 1 : 2 };   // mobil einspaltig
            foreach (var (box, _) in boxes) grid.Children.Add(box);
            body.Children.Add(grid);
            body.Children.Add(Caption("POLARFANG"));
            var step = new ComboBox { ItemsSource = new[] { "5°", "10°", "15°", "22,5°", "30°", "45°", "90°" }, HorizontalAlignment = HorizontalAlignment.Stretch };
            double[] steps = { 5, 10, 15, 22.5, 30, 45, 90 };
            // Exact double lookup: PolarStep 22.5 gives index 3. A value not in the table gives
            // -1, which Max turns into 0 (5°).
            step.SelectedIndex = Math.Max(0, Array.IndexOf(steps, _settings.PolarStep));
            body.Children.Add(step);
            body.Children.Add(Caption("RASTER UND FANG"));
            var grid2 = new TextBox { Text = CoordInput.Fmt(Doc.GridSpacing, 3) };
            var snap = new TextBox { Text = CoordInput.Fmt(Doc.SnapSpacing, 3) };
            body.Children.Add(Pair("Raster", grid2, "Fang", snap));

            // Any result other than "Übernehmen" returns before anything is saved.
            if (await Dialogs.ShowAsync("Zeichenhilfen", body, new[] { "Übernehmen", "Abbrechen" },
                    defaultIndex: 0, cancelIndex: 1, icon: MaterialIconKind.VectorLink, width: 520) != 0) return;
            SnapModes m2 = 0;
            // Rebuilds the mask from the ticked boxes only. With none ticked it is 0.
            foreach (var (box, m) in boxes) if (box.IsChecked == true) m2 |= m;
            _settings.SnapModes = (int)m2;
            // Guards against SelectedIndex -1 when nothing is selected.
            _settings.PolarStep = steps[Math.Max(0, step.SelectedIndex)];
            // Unparsable or non-positive spacings leave the old value in place, and the other
            // field is still applied.
            if (CoordInput.TryField(grid2.Text, out double gs) && gs > 0) Doc.GridSpacing = gs;
            if (CoordInput.TryField(snap.Text, out double ss) && ss > 0) Doc.SnapSpacing = ss;
            // Saved first, then applied to the drawing aids, then the canvas is repainted so the
            // new raster shows.
            _settings.Save();
            ApplyAidsFromSettings();
            Canvas.InvalidateVisual();
        }

        // ---- Zeichen-/Bemaßungseinstellungen (V1.1.1) ----------------

        private async Task DrawingSettingsAsync(bool dimTab)
        {
            // st is the document's dimension style object itself, so the assignments in the commit
            // below change it in place.
            var st = Doc.Dim;
            var body = new StackPanel { Spacing = 6 };
            body.Children.Add(Caption("EINHEITEN"));
            // Parallel to the ComboBox labels: index i of one must name the same unit as index i
            // of the other.
            var units = new[] { DrawUnits.Millimeters, DrawUnits.Centimeters, DrawUnits.Meters, DrawUnits.Inches, DrawUnits.Feet, DrawUnits.Unitless };
            var unitBox = new ComboBox { ItemsSource = new[] { "Millimeter", "Zentimeter", "Meter", "Zoll", "Fuß", "ohne Einheit" },
                SelectedIndex = Math.Max(0, Array.IndexOf(units, Doc.Units)), HorizontalAlignment = HorizontalAlignment.Stretch };
            body.Children.Add(unitBox);
            var lts = new TextBox { Text = CoordInput.Fmt(Doc.LtScale, 4) };
            var th = new TextBox { Text = CoordInput.Fmt(Doc.TextHeight, 3) };
            body.Children.Add(Pair("Linientypfaktor", lts, "Texthöhe", th));
            body.Children.Add(Caption("BEMASSUNGSSTIL (ISO 129 / DIN 406)"));
            var dh = new TextBox { Text = CoordInput.Fmt(st.TextHeight, 3) };
            var da = new TextBox { Text = CoordInput.Fmt(st.ArrowSize, 3) };
            body.Children.Add(Pair("Maßzahlhöhe", dh, "Pfeil", da));
            var exo = new TextBox { Text = CoordInput.Fmt(st.ExtOffset, 3) };
            var exe = new TextBox { Text = CoordInput.Fmt(st.ExtExtend, 3) };
            body.Children.Add(Pair("Hilfslinie Abstand", exo, "Überstand", exe));
            var gap = new TextBox { Text = CoordInput.Fmt(st.TextGap, 3) };
            var scale = new TextBox { Text = CoordInput.Fmt(st.Scale, 3) };
            body.Children.Add(Pair("Textabstand", gap, "Gesamtmaßstab", scale));
            // The selected index equals the number of decimals, with the stored precision clamped
            // to 0..4.
            var prec = new ComboBox { ItemsSource = new[] { "0", "0,0", "0,00", "0,000", "0,0000" },
                SelectedIndex = Math.Clamp(st.Precision, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch };
            body.Children.Add(prec);
            var trim = new CheckBox { Content = "Nachkommanullen weglassen (12,50 → 12,5)", IsChecked = st.SuppressTrailingZeros };
            var comma = new CheckBox { Content = "Dezimalkomma (sonst Punkt)", IsChecked = st.DecimalSeparator == ',' };
            body.Children.Add(trim); body.Children.Add(comma);
            body.Children.Add(new TextBlock { Text = "Tipp: Für Zeichnungen im Maßstab 1:10 den Gesamtmaßstab auf 10 setzen – Text und Pfeile erscheinen dann im Plot in Normgröße.", TextWrapping = TextWrapping.Wrap, Classes = { "mute" }, FontSize = 11.5 });

            // dimTab only changes the title. Line-type factor, text height, dimension text height,
            // arrow size and overall scale must be greater than 0, while offset, extension and
            // text gap only need to parse, so 0 or negatives pass.
            if (await Dialogs.ShowAsync(dimTab ? "Bemaßungsstil" : "Zeichnung", new ScrollViewer { Content = body, MaxHeight = 560 },
                    new[] { "Übernehmen", "Abbrechen" }, defaultIndex: 0, cancelIndex: 1,
                    validate: i => i != 0 || (mk(lts) && mk(th) && mk(dh) && mk(da) && mk(exo, false) && mk(exe, false) && mk(gap, false) && mk(scale)),
                    icon: MaterialIconKind.Ruler, width: 520) != 0) return;
            // All values go in as one "Zeichnungseinstellungen" step. ml can read them directly
            // because validate already required each to parse.
            _ed.Commit("Zeichnungseinstellungen", () =>
            {
                Doc.Units = units[Math.Max(0, unitBox.SelectedIndex)];
                Doc.LtScale = ml(lts); Doc.TextHeight = ml(th);
                st.TextHeight = ml(dh); st.ArrowSize = ml(da);
                st.ExtOffset = ml(exo); st.ExtExtend = ml(exe); st.TextGap = ml(gap); st.Scale = ml(scale);
                // Max keeps an unselected ComboBox (-1) at 0 decimals.
                st.Precision = Math.Max(0, prec.SelectedIndex);
                st.SuppressTrailingZeros = trim.IsChecked == true;
                st.DecimalSeparator = comma.IsChecked == true ? ',' : '.';
            });
        }

        // ---- Oberfläche + Firmenfarben ----

        private async Task ChooseUiThemeAsync()
        {
            var themes = UiThemes();
            // ChooseAsync returns an index into the list passed in, and a negative result is
            // ignored.
            int r = await Dialogs.ChooseAsync("Oberfläche",
                themes.Select(t => (MaterialIconKind.Palette, t.Name, (string?)null)).ToList());
            // Indexes themes directly, so the choice list and UiThemes must keep the same order.
            if (r >= 0) SetUiTheme(themes[r].Key);
        }

        /// <summary>Die wählbaren Oberflächenthemen: Firmendesign (falls eine Firmenpalette vorliegt), Neon, Dunkel.</summary>
        private List<(string Key, string Name)> UiThemes()
        {
            var list = new List<(string, string)>();
            // The company entry appears only when a company palette exists. Its name is appended
            // in parentheses only if non-empty.
            if (CompanyBranding.CompanyPalette() != null)
                list.Add(("Firma", "Firmen-Design" + (CompanyBranding.CompanyName.Length > 0
                    ? " (" + CompanyBranding.CompanyName + ")" : "")));
            list.Add(("Neon", "Neon (futuristisch)"));
            list.Add(("Dark", "Dunkel (schlicht)"));
            return list;
        }

        private void SetUiTheme(string key)
        {
            // The theme is saved before it is applied, and BuildLayout then recreates the controls
            // so they pick up the new brushes.
            _settings.Theme = key;       // Einstellung überlebt den Neustart
            _settings.Save();
            VectorSlateApp.ApplyTheme();
            BuildLayout();               // Oberfläche neu mit der neuen Theme-Farbe aufbauen
        }

        // ---- Mobiles Menü / Ribbon (V1.1.1) ----------------------------

        private sealed partial class ToolUi : IToolUi { private readonly MainView _v; public ToolUi(MainView v) { _v = v; } }
        /// <summary>
        /// Each entry pairs a mobile menu category title with the command verbs listed under it.
        /// </summary>
        private static readonly (string Name, string[] Verbs)[] MobileCats =
        {
            ("Zeichnen", new[] { "line", "pline", "circle", "arc", "rect", "polygon", "ellipse", "point", "text", "hatch" }),
            ("Ändern", new[] { "move", "copy", "rotate", "scale", "mirror", "offset", "trim", "extend", "fillet", "chamfer", "break", "join", "explode", "array", "erase" }),
            ("Bemaßen", new[] { "dimlinear", "dimaligned", "dimradius", "dimdiameter", "dimangular" }),
            ("Messen", new[] { "dist", "area", "id" }) };
        private static readonly string[] TabNames = { "Datei", "Start", "Ändern", "Bemaßung", "Ansicht" };
        /// <summary>
        /// Both pattern casings and several MIME types, including application/octet-stream, let
        /// pickers that filter by pattern or by MIME type offer DXF files.
        /// </summary>
        private static readonly FilePickerFileType DxfType = new("DXF-Zeichnung")
        {
            Patterns = new[] { "*.dxf", "*.DXF" },
            MimeTypes = new[] { "image/vnd.dxf", "application/dxf", "image/x-dxf", "application/x-dxf",
                "application/octet-stream" },
        };
        /// <summary>
        /// ByLayer comes first, followed by fixed ACI palette entries.
        /// </summary>
        private static readonly CadColor[] QuickColors =
        {
            CadColor.ByLayer,
            CadColor.Aci(1), CadColor.Aci(2), CadColor.Aci(3), CadColor.Aci(4), CadColor.Aci(5),
            CadColor.Aci(6), CadColor.Aci(7), CadColor.Aci(8), CadColor.Aci(9), CadColor.Aci(30),
            CadColor.Aci(40), CadColor.Aci(150), CadColor.Aci(210),
        };

        /// <summary>
        /// True when the text parses. With positive set, the value must also be greater than 0;
        /// with positive false, zero and negatives pass.
        /// </summary>
        internal static bool mk(TextBox t, bool positive = true)
            => CoordInput.TryField(t.Text, out double v) && (!positive || v > 0);
        /// <summary>
        /// Ignores whether parsing succeeded and returns whatever TryField left in v, so it is
        /// meant for fields already checked with mk.
        /// </summary>
        internal static double ml(TextBox t) { CoordInput.TryField(t.Text, out double v); return v; }
    }
}
