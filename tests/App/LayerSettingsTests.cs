/*
 * Drives layers, the properties panel, drawing and dimension settings, drawing aids, themes,
 * company branding, the help and About dialogs, and the compact layout through a started MainView.
 * Controls are found by their visible label or tooltip. Dialogs are reached through the view's
 * DialogHost, and model changes are read back from the editor's document. Many tests make a
 * change, check it, then undo and check that the old state returns. Tests that change the shared
 * AppSettings or Platform.Current restore them in finally blocks, since the settings are saved to
 * disk.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Neo.Ui;
using VectorSlate.App;
using VectorSlate.App.Services;
using VectorSlate.App.Views;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using Drawing = VectorSlate.Core.Model.Drawing;

namespace VectorSlate.Tests.App;

/// <summary>Layers, properties, settings, themes, help, About and the compact layout (issue 8).</summary>
public class LayerSettingsTests
{
    // ---- helpers: controls are found by their label or tooltip; dialogs through the view's DialogHost ----
    static DialogHost Host(MainView v) => Ui.Field<DialogHost>(v, "Dialogs");
    /// <summary>
    /// The last child that takes hit tests is treated as the open dialog; children with hit testing
    /// off are skipped.
    /// </summary>
    static Control Top(MainView v) => Host(v).Children.Last(c => c.IsHitTestVisible);
    /// <summary>
    /// The dialog title is recognised as the text block with font size 17. With no dialog open the
    /// result is "", which tests use to see that a dialog has closed.
    /// </summary>
    static string TopTitle(MainView v) => Host(v).HasOpenDialog ? All<TextBlock>(Top(v)).First(t => t.FontSize == 17).Text! : "";
    static IEnumerable<T> All<T>(Control c) => c.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Button labels come in three shapes: a plain string, a TextBlock, or a control whose first
    /// descendant TextBlock holds the text. Anything else gives "".
    /// </summary>
    static string Label(Button b) => b.Content as string ?? (b.Content as TextBlock)?.Text
        ?? (b.Content as Control)?.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
    /// <summary>
    /// Takes the first button matching the label or, for icon buttons, the tooltip; it throws when
    /// none matches.
    /// </summary>
    static Button Btn(Control root, string text) => All<Button>(root).First(b => Label(b) == text || ToolTip.GetTip(b) as string == text);
    // Button.OnClick is what a pointer or key press runs: Click handlers, Command, toggling.
    static void Click(Button b) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(b, null); Ui.Pump(); }
    static void Click(Control root, string text) => Click(Btn(root, text));
    static void Mouse(Window w, Control c) // a real pointer click in the middle of the control
    {
        // The control's centre is translated into window coordinates; Value throws if
        // TranslatePoint returns null.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        // Move, down and up go through the window's input path, so hit testing and focus change as
        // they would with a mouse.
        w.MouseMove(p); w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left); Ui.Pump();
    }
    static void Accept(MainView v) { Host(v).AcceptTop(); Ui.Pump(); }
    static void Cancel(MainView v) { Host(v).CancelTop(); Ui.Pump(); }
    static VectorSlate.App.Tools.Editor Ed(MainView v) => Ui.Ed(v);
    static Drawing Doc(MainView v) => Ed(v).Doc;
    static Layer L(MainView v, string name) => Doc(v).FindLayer(name)!;
    static void Undo(MainView v) { Ed(v).Undo(); Ui.Pump(); }
    static void Select(MainView v, params Entity[] es)
    {
        // The selection is replaced as a whole, and NotifySelection lets the view rebuild panels
        // such as properties for it.
        Ed(v).Selection.Clear(); Ed(v).Selection.UnionWith(es); Ed(v).NotifySelection(); Ui.Pump();
    }
    /// <summary>
    /// The entity is added straight to the document, and NotifyChanged lets the view pick it up.
    /// The same instance is returned for later checks.
    /// </summary>
    static T Add<T>(MainView v, T e) where T : Entity { Doc(v).Add(e); Ed(v).NotifyChanged(); Ui.Pump(); return e; }
    /// <summary>Types into a field and commits it with Enter.</summary>
    static void Enter(Window w, TextBox tb, string text)
    {
        // The text is set after focusing, and Enter commits it the way a finished user edit would.
        tb.Focus(); tb.Text = text; w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None); Ui.Pump();
    }
    static List<TextBox> Boxes(Control c) => All<TextBox>(c).ToList();
    static TextBox Box(MainView v, int i) => Boxes(Top(v))[i];
    static void Edit(MainView v, string layer) => Click(LayerRow(v, layer), "Layer bearbeiten");
    /// <summary>
    /// A row is found by a TextBlock whose text is exactly the layer name.
    /// </summary>
    static Control LayerRow(MainView v, string name) =>
        Ui.Field<StackPanel>(v, "_layers").Children.First(r => All<TextBlock>(r).Any(t => t.Text == name));
    /// <summary>
    /// The Datei tab is opened first so the backstage panel with its rows exists before one is
    /// clicked.
    /// </summary>
    static void Backstage(MainView v, string row) { Click(Ui.Field<StackPanel>(v, "_tabStrip"), "Datei"); Click(Ui.Field<Panel>(v, "_backstage"), row); }
    static void Ribbon(MainView v, string tab, string button)
    { Click(Ui.Field<StackPanel>(v, "_tabStrip"), tab); Click((Control)Ui.Field<ContentControl>(v, "_ribbonHost").Content!, button); }
    static AppSettings S => VectorSlateApp.Settings;
    /// <summary>
    /// Reads the solid background of the first panel in the root grid, which follows the active
    /// palette.
    /// </summary>
    static Color Bg0(MainView v) => ((ISolidColorBrush)((Panel)Ui.Field<Grid>(v, "_root").Children[0]).Background!).Color;
    /// <summary>
    /// Stops early once the condition holds and does not fail on timeout.
    /// </summary>
    static void Wait(Func<bool> done) { for (var i = 0; i < 400 && !done(); i++) Ui.Pump(); }

    // ---------------------------------------------------------------- jobs

    [AvaloniaFact]
    public void Side_panel_layer_visibility_lock_and_colour_each_one_undo_step()
    {
        // Hiding or locking a layer also drops the selection of objects on it. One undo restores
        // visibility.
        var (w, v) = Ui.Start();
        var line = Add(v, new LineEnt(new V2(0, 0), new V2(10, 0)));
        Select(v, line);
        // This button's tooltip names its current state and action, so after locking the row is
        // searched by the new "Gesperrt – entsperren" text.
        Mouse(w, Btn(LayerRow(v, "Kontur"), "Sichtbar – ausblenden"));
        Assert.True(!L(v, "Kontur").Visible && Ed(v).Selection.Count == 0);
        Undo(v);
        Assert.True(L(v, "Kontur").Visible);

        Select(v, Doc(v).Entities[0]);
        Click(LayerRow(v, "Kontur"), "Sperren (nicht änderbar)");
        Assert.True(L(v, "Kontur").Locked && Ed(v).Selection.Count == 0);
        Click(LayerRow(v, "Kontur"), "Gesperrt – entsperren");
        Assert.False(L(v, "Kontur").Locked);

        // The layer colour picker has no "VonLayer" swatch, and clicking a swatch applies the
        // colour and closes the picker at once.
        Mouse(w, Btn(LayerRow(v, "Kontur"), "Layerfarbe"));
        Assert.Equal("Farbe", TopTitle(v));
        Assert.DoesNotContain(All<Button>(Top(v)), b => ToolTip.GetTip(b) as string == "VonLayer");
        Mouse(w, Btn(Top(v), CadColor.Aci(5).Describe())); // a swatch closes the picker
        Assert.Equal(CadColor.Aci(5), L(v, "Kontur").Color);
        Click(LayerRow(v, "Kontur"), "Layerfarbe");
        // A hex code typed into the picker's box is applied on accept. One undo returns to the
        // earlier swatch colour, ACI 5.
        Box(v, 0).Text = "#FF8000";
        Accept(v);
        Assert.Equal(CadColor.FromRgb(0xFF8000), L(v, "Kontur").Color);
        Undo(v);
        Assert.Equal(CadColor.Aci(5), L(v, "Kontur").Color);
    }

    [AvaloniaFact]
    public void Side_panel_sets_current_edits_deletes_and_creates_layers()
    {
        var (_, v) = Ui.Start();
        // Both the row button and the layer combo set the current layer.
        Click(LayerRow(v, "Text"), "Als aktuellen Layer setzen");
        Assert.Equal("Text", Doc(v).CurrentLayer);
        // The combo follows the document's layer order, so a layer's list index is its combo
        // index.
        Ui.Field<ComboBox>(v, "_layerCombo").SelectedIndex = Doc(v).Layers.FindIndex(l => l.Name == "Bemaßung");
        Ui.Pump();
        Assert.Equal("Bemaßung", Doc(v).CurrentLayer);

        // The line is placed on Kontur so the rename below has an object to carry along.
        Doc(v).AddKeepLayer(new LineEnt(new V2(0, 0), new V2(10, 0)) { Layer = "Kontur" });
        Edit(v, "Kontur");
        Assert.Equal("Layer „Kontur“", TopTitle(v));
        Box(v, 0).Text = "Wand";
        // The line-type combo follows LineTypes.All, so DASHED is picked by its position there.
        // The only checkbox is the plot flag.
        All<ComboBox>(Top(v)).First().SelectedIndex = LineTypes.All.ToList().FindIndex(d => d.Name == "DASHED");
        All<CheckBox>(Top(v)).Single().IsChecked = false;
        Accept(v);
        var wand = L(v, "Wand");
        // The lineweight stays 0.5 and plot is off. The object moved to Wand, and the old name no
        // longer exists.
        Assert.Equal(("DASHED", 0.5, false), (wand.LineType, wand.LineWeight, wand.Plot));
        Assert.Equal(("Wand", null), (Doc(v).Entities[^1].Layer, Doc(v).FindLayer("Kontur"))); // objects follow

        // Layer "0": the name stays, there is no delete, and its default lineweight survives an edit.
        Edit(v, "0");
        // For layer "0" the name box is disabled and there is no delete button. Its lineweight of
        // -1 must still be -1 after accepting.
        Assert.False(Box(v, 0).IsEnabled);
        Assert.DoesNotContain(All<Button>(Top(v)), b => Label(b) == "Löschen");
        Accept(v);
        Assert.Equal(-1, L(v, "0").LineWeight);

        // Delete asks first when objects lie on the layer; declining keeps everything.
        Edit(v, "Wand");
        // "Löschen" opens a confirmation over the editor, and "Abbrechen" there keeps the layer.
        Click(Top(v), "Löschen");
        Assert.Equal("Layer löschen?", TopTitle(v));
        Click(Top(v), "Abbrechen");
        Assert.NotNull(Doc(v).FindLayer("Wand"));
        Edit(v, "Wand");
        Click(Top(v), "Löschen");
        // Accepting the confirmation deletes the layer together with its one object, and a single
        // undo brings both back.
        Accept(v);
        Assert.True(Doc(v).FindLayer("Wand") == null && Doc(v).Entities.Count == 0);
        Undo(v);
        Assert.True(Doc(v).FindLayer("Wand") != null && Doc(v).Entities.Count == 1);

        // New layer: a free name is proposed, empty and existing names are refused.
        Click(v, "Neuer Layer");
        Assert.Equal("Layer8", Box(v, 0).Text);
        // A blank name is refused, and so is "wand", which differs from the existing Wand only in
        // case. Each refusal keeps the dialog open.
        foreach (var bad in new[] { " ", "wand" }) { Box(v, 0).Text = bad; Accept(v); Assert.Equal("Neuer Layer", TopTitle(v)); }
        Box(v, 0).Text = "Neu";
        Accept(v);
        // The new layer becomes current and takes the colour of Bemaßung, the layer that was
        // current before.
        Assert.Equal(("Neu", L(v, "Bemaßung").Color), (Doc(v).CurrentLayer, L(v, "Neu").Color));
        Undo(v);
        Assert.Null(Doc(v).FindLayer("Neu"));
    }

    [AvaloniaFact]
    public void Layer_dialog_lists_sets_current_creates_and_opens_the_editor()
    {
        var (w, v) = Ui.Start();
        // The layer dialog opens from the side panel button and from the LA command.
        Click(v, "Layer verwalten");
        Assert.Equal("Layer", TopTitle(v));
        Cancel(v);
        Ui.Type(w, v, "LA");
        Assert.Equal("Layer", TopTitle(v));
        // List rows show line type and lineweight joined by a middle dot, with a decimal comma.
        Assert.Contains(All<TextBlock>(Top(v)), t => t.Text == "Mittellinie  ·  0,25 mm");
        Click(Top(v), "Text");
        Assert.Equal("Text", Doc(v).CurrentLayer);
        // The current layer's row is highlighted with the palette's Bg2 colour.
        Assert.Equal(Palette.Current.Bg2, ((ISolidColorBrush)Btn(Top(v), "Text").Background!).Color);

        // Visibility from the list is one undo step.
        Click(((DockPanel)Btn(Top(v), "Text").Parent!).Children.OfType<Button>().First());
        Assert.False(L(v, "Text").Visible);
        Undo(v);
        Assert.True(L(v, "Text").Visible);

        Click(Top(v), "Neuer Layer");
        // The dialog proposes LAYER9, and after accepting, the new layer shows in the list at
        // once.
        Assert.Equal("LAYER9", Box(v, 0).Text);
        Accept(v);
        Assert.True(Doc(v).FindLayer("LAYER9") != null && All<Button>(Top(v)).Any(b => Label(b) == "LAYER9"));
        // A row's label button opens the layer editor over the list. Cancelling returns to the
        // list, and "Fertig" closes it.
        Click(All<Button>(Top(v)).First(b => Label(b).StartsWith("Verdeckt  ·")));
        Assert.Equal("Layer „Verdeckt“", TopTitle(v));
        Cancel(v);
        Click(Top(v), "Fertig");
        Assert.False(Host(v).HasOpenDialog);
    }

    [AvaloniaFact]
    public void Keys_reach_the_program_after_the_clicked_control_is_rebuilt()
    {
        // After a click whose control is rebuilt, keys must still reach the program. Ctrl+Z undoes
        // the hide, and after Datei and Escape, typing L with Enter starts the line tool.
        var (w, v) = Ui.Start();
        Mouse(w, Btn(LayerRow(v, "Kontur"), "Sichtbar – ausblenden"));
        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control); Ui.Pump();
        Assert.True(L(v, "Kontur").Visible);
        Mouse(w, Btn(Ui.Field<StackPanel>(v, "_tabStrip"), "Datei"));
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None); Ui.Pump();
        w.KeyTextInput("L"); w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None); Ui.Pump();
        Assert.IsType<VectorSlate.App.Tools.LineTool>(Ed(v).Active);
    }

    [AvaloniaFact]
    public void Properties_value_applied_with_Enter_stays_when_the_focus_moves_on()
    {
        var (w, v) = Ui.Start();
        var line = Add(v, new LineEnt(new V2(0, 0), new V2(10.123456, 0)));
        Select(v, line);
        // Box 4 is the length. After Enter with 50 and a focus move to the canvas, the end point
        // is (50, 0), and undo returns the exact old end point.
        Enter(w, Boxes(Ui.Field<StackPanel>(v, "_props"))[4], "50");
        Ui.Field<CadCanvas>(v, "Canvas").Focus(); Ui.Pump();
        Assert.Equal(new V2(50, 0), line.B);
        Undo(v);
        Assert.Equal(new V2(10.123456, 0), ((LineEnt)Doc(v).Entities[0]).B);
    }

    [AvaloniaFact]
    public void Colour_picker_offers_only_ACI_colours_up_to_hue_240()
    {
        var (w, v) = Ui.Start();
        Click(LayerRow(v, "Kontur"), "Layerfarbe");
        // Swatches are told apart from other buttons by tooltips that start with "Farbe ".
        var tips = All<Button>(Top(v)).Select(b => ToolTip.GetTip(b) as string).Where(t => t?.StartsWith("Farbe ") == true).ToList();
        // After the quick colours 8, 9, 30, 40, 150 and 210 the hue row runs 10 … 240.
        Assert.Equal(Enumerable.Range(1, 24).Select(i => CadColor.Aci(i * 10).Describe()), tips.Skip(6));
        // The last swatch is the top of the hue row, ACI 240.
        Mouse(w, Btn(Top(v), tips[^1]!));
        Assert.Equal(CadColor.Aci(240), L(v, "Kontur").Color);
    }

    [AvaloniaFact]
    public void Properties_panel_changes_any_selection_and_one_line_geometry()
    {
        var (w, v) = Ui.Start();
        var props = Ui.Field<StackPanel>(v, "_props");
        var line = Add(v, new LineEnt(new V2(0, 0), new V2(10, 0)));
        Select(v, line);
        // Combo boxes in the panel: 0 is layer, 1 is line type, 2 is lineweight.
        void Pick(int combo, int index) { All<ComboBox>(props).ElementAt(combo).SelectedIndex = index; Ui.Pump(); }
        Pick(0, Doc(v).Layers.FindIndex(l => l.Name == "Text"));
        Pick(1, 3); // ByLayer, Continuous, DASHED, HIDDEN
        // The lineweight list has one entry ahead of LineTypes.Weights, hence + 1.
        Pick(2, LineTypes.Weights.ToList().IndexOf(0.5) + 1);
        Assert.Equal(("Text", "HIDDEN", 0.5), (line.Layer, line.LineType, line.LineWeight));
        // The first button in the panel opens the colour picker, and "VonLayer" there sets the
        // colour to ByLayer.
        Click(All<Button>(props).First()); // colour
        Click(Top(v), "VonLayer");
        Assert.True(line.Color.IsByLayer);
        Click(All<Button>(props).First());
        Click(Top(v), CadColor.Aci(3).Describe());
        Assert.Equal(CadColor.Aci(3), line.Color);

        Enter(w, Boxes(props)[4], "20"); // length
        Assert.Equal(new V2(20, 0), line.B);
        // An angle of 90 turns the line of length 20 from (0, 0) upwards, so it ends near (0, 20).
        Enter(w, Boxes(props)[5], "90"); // angle
        Assert.True(line.B.Near(new V2(0, 20)));
        foreach (var bad in new[] { "abc", "", "-2", "0" }) // invalid: put back, nothing applied
        {
            Enter(w, Boxes(props)[4], bad);
            // After each refused entry the box shows 20 again.
            Assert.Equal("20", Boxes(props)[4].Text);
        }
        Assert.True(line.B.Near(new V2(0, 20)));
        // One undo steps back over the angle only, leaving the line at length 20 along X.
        Undo(v);
        Assert.Equal(new V2(20, 0), ((LineEnt)Doc(v).Entities[0]).B);

        // Several texts share one height field.
        var t1 = Add(v, new TextEnt { Value = "A", Height = 2.5 });
        var t2 = Add(v, new TextEnt { Value = "B", Height = 5 });
        Select(v, t1, t2);
        // With two texts selected the panel shows a single box, the shared height, and 7 sets
        // both.
        Enter(w, Boxes(props).Single(), "7");
        Assert.Equal((7.0, 7.0), (t1.Height, t2.Height));
    }

    /// <summary>
    /// Rows of kind, field and value. A field of 0 or more indexes the single-line text boxes, -1
    /// is the first box (for a polyline, its only checkbox), and -2 is the last combo box.
    /// </summary>
    public static TheoryData<string, int, string> Geometry => new()
    {
        { "circle", 3, "20" }, { "arc", 4, "180" }, { "ellipse", 3, "1" }, { "text", -1, "Neu" }, { "text", 1, "30" },
        { "text", 2, "4" }, { "text", -2, "" }, { "dim", 0, "<> H7" }, { "hatch", 0, "2" }, { "hatch", -2, "" },
        { "point", 1, "9" }, { "pline", -1, "" },
    };

    /// <summary>
    /// Reduces an entity to the values a geometry field can change, joined by "|", so before and
    /// after compare as strings. The hatch pattern enters through its hash code, and other kinds
    /// give "".
    /// </summary>
    static string State(Entity e) => string.Join("|", e switch
    {
        CircleEnt c => [c.R], ArcEnt a => [a.R, a.Start, a.End], EllipseEnt el => [el.Major.Length, el.Ratio],
        TextEnt t => [t.Height, t.Rotation, t.P.X, t.Value.Length, (int)t.Align], DimEnt d => [d.TextOverride.Length],
        HatchEnt h => [h.Scale, h.Angle, h.Pattern.GetHashCode()], PointEnt p => [p.P.Y], PolyEnt p => [p.Closed ? 1 : 0], _ => new double[0],
    });

    [AvaloniaTheory, MemberData(nameof(Geometry))]
    public void Properties_geometry_field_applies_as_one_undo_step(string kind, int field, string value)
    {
        var (w, v) = Ui.Start();
        // A 10 by 10 square serves as the hatch loop and as the polyline outline.
        var sq = new List<V2> { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };
        Entity e = kind switch
        {
            "circle" => new CircleEnt { C = new V2(0, 0), R = 5 },
            "arc" => new ArcEnt { C = new V2(0, 0), R = 5, Start = 0, End = Math.PI / 2 },
            "ellipse" => new EllipseEnt { C = new V2(0, 0), Major = new V2(4, 0), Ratio = 0.5 },
            "text" => new TextEnt { Value = "A", Height = 2.5 },
            "dim" => new DimEnt { Type = DimKind.Aligned, P1 = new V2(0, 0), P2 = new V2(12.5, 0), Loc = new V2(6, 5) },
            "hatch" => new HatchEnt { Loops = { new HatchLoop { Pts = sq } } },
            "point" => new PointEnt { P = new V2(1, 1) },
            _ => new PolyEnt { Pts = sq },
        };
        Add(v, e);
        Select(v, e);
        var props = Ui.Field<StackPanel>(v, "_props");
        var before = State(e);
        if (kind == "pline") Click(All<CheckBox>(props).Single());
        else if (field == -2) { var c = All<ComboBox>(props).Last(); c.SelectedIndex = c.SelectedIndex == 0 ? 2 : 0; Ui.Pump(); } // alignment, pattern
        else if (field < 0)
        { // the text content is taken when the box loses the focus
            // The text content is taken only on focus loss, so focus moves to the canvas after
            // setting it.
            Boxes(props)[0].Focus(); Boxes(props)[0].Text = value;
            Ui.Field<CadCanvas>(v, "Canvas").Focus(); Ui.Pump();
        }
        else Enter(w, Boxes(props).Where(b => !b.AcceptsReturn).ElementAt(field), value);
        Assert.NotEqual(before, State(e));
        // "<> H7" keeps the measured 12.5 in place of <> and appends H7, shown with a decimal
        // comma.
        if (kind == "dim") Assert.Equal("12,5 H7", ((DimEnt)e).DisplayText(Doc(v).Dim));
        // The area of the 10 by 10 square, 100, is shown in the panel.
        if (kind == "hatch") Assert.Contains(All<TextBlock>(props), t => t.Text == "100"); // area
        Undo(v);
        // Undo must restore the exact earlier state of the single entity in the document.
        Assert.Equal(before, State(Doc(v).Entities.Single()));
    }

    [AvaloniaFact]
    public void Drawing_and_dimension_style_settings_validate_and_redraw_dimensions()
    {
        var (w, v) = Ui.Start();
        var dim = Add(v, new DimEnt { Type = DimKind.Aligned, P1 = new V2(0, 0), P2 = new V2(12.5, 0), Loc = new V2(6, 5) });
        Backstage(v, "Zeichnung und Bemaßungsstil");
        Assert.Equal("Zeichnung", TopTitle(v));
        var f = Boxes(Top(v)); // LTSCALE, text, dim text, arrow, ext offset, extend, gap, scale
        // A dimension text height of 0 is refused.
        f[2].Text = "0";
        Accept(v);
        Assert.Equal("Zeichnung", TopTitle(v)); // a bad value keeps the dialog open
        var values = new[] { "2", "5", "3,5", "4", "1", "2", "1,5", "10" };
        for (var i = 0; i < 8; i++) f[i].Text = values[i];
        // The first combo is units (index 2, meters), and the last is precision (index 3, three
        // decimals).
        All<ComboBox>(Top(v)).First().SelectedIndex = 2; All<ComboBox>(Top(v)).Last().SelectedIndex = 3; // Meter, 0,000
        foreach (var c in All<CheckBox>(Top(v))) c.IsChecked = false; // trailing zeros kept, decimal point
        Accept(v);
        var d = Doc(v).Dim;
        Assert.Equal((DrawUnits.Meters, 2.0, 5.0), (Doc(v).Units, Doc(v).LtScale, Doc(v).TextHeight));
        Assert.Equal((3.5, 4.0, 1.0, 2.0, 1.5, 10.0), (d.TextHeight, d.ArrowSize, d.ExtOffset, d.ExtExtend, d.TextGap, d.Scale));
        // With three decimals, trailing zeros kept and a decimal point, 12.5 is shown as 12.500.
        Assert.Equal("12.500", dim.DisplayText(d));
        // Rendering a frame makes the canvas draw, after which DimEnt.CurrentStyle is the
        // document's new style object.
        w.CaptureRenderedFrame();
        Assert.Same(d, DimEnt.CurrentStyle); // the canvas draws the dimensions with the new style

        // The dimension-style dialog opens from the ribbon and the drawing dialog from EINST.
        // Cancelling both leaves the accepted text height of 3.5.
        Ribbon(v, "Bemaßung", "Bemaßungsstil");
        Assert.Equal("Bemaßungsstil", TopTitle(v));
        Cancel(v);
        Ui.Type(w, v, "EINST");
        Assert.Equal("Zeichnung", TopTitle(v));
        Cancel(v);
        Assert.Equal(3.5, Doc(v).Dim.TextHeight);
    }

    [AvaloniaTheory]
    [InlineData(0, "0"), InlineData(1, "-1"), InlineData(2, "x"), InlineData(3, "0"), InlineData(4, "a"), InlineData(7, "0")]
    public void Drawing_settings_refuse_bad_values(int field, string bad)
    {
        var (w, v) = Ui.Start();
        Ui.Type(w, v, "EINST");
        // A bad value keeps the dialog open. A valid one then lets accept close it, leaving the
        // title "". Fields 4 to 6 accept 0, and the others are given 1.
        Box(v, field).Text = bad;
        Accept(v);
        Assert.Equal("Zeichnung", TopTitle(v));
        Box(v, field).Text = field is >= 4 and <= 6 ? "0" : "1"; // offset, extend and gap may be zero
        Accept(v);
        Assert.Equal("", TopTitle(v));
    }

    [AvaloniaFact]
    public void Drawing_aids_settings_are_kept_and_used_by_the_canvas()
    {
        var (_, v) = Ui.Start();
        try
        {
            Click(v, "Objektfang-Arten und Polarwinkel");
            Assert.Equal("Zeichenhilfen", TopTitle(v));
            All<CheckBox>(Top(v)).First(c => (string?)c.Content == "Endpunkt").IsChecked = false;
            All<CheckBox>(Top(v)).First(c => (string?)c.Content == "Nächster").IsChecked = true;
            All<ComboBox>(Top(v)).Single().SelectedIndex = 5; // 45°
            // The snap spacing is typed with a decimal comma.
            Box(v, 0).Text = "20"; Box(v, 1).Text = "2,5";
            Accept(v);
            var canvas = Ui.Field<CadCanvas>(v, "Canvas");
            // SnapModes is a flags value: the expected value is 831 with Endpoint cleared and
            // Nearest set. 831 is also the value written back at the end.
            var modes = (SnapModes)(831 & ~(int)SnapModes.Endpoint | (int)SnapModes.Nearest);
            Assert.Equal((modes, 45.0), (canvas.SnapModes, canvas.PolarStep));
            Assert.Equal((20.0, 2.5), (Doc(v).GridSpacing, Doc(v).SnapSpacing));
            // AppSettings.Load rereads the saved file, so this checks that the choices were
            // written, not only applied.
            var saved = AppSettings.Load();
            Assert.Equal(((int)modes, 45.0), (saved.SnapModes, saved.PolarStep));
            // A bad spacing keeps the old one.
            Click(v, "Objektfang-Arten und Polarwinkel");
            // A negative grid and a non-numeric snap are both refused, keeping 20 and 2.5.
            Box(v, 0).Text = "-5"; Box(v, 1).Text = "x";
            Accept(v);
            Assert.Equal((20.0, 2.5), (Doc(v).GridSpacing, Doc(v).SnapSpacing));
        }
        finally { S.SnapModes = 831; S.PolarStep = 15; S.Save(); }
    }

    [AvaloniaFact]
    public void Settings_dialog_and_surface_theme_are_applied_and_kept()
    {
        var (_, v) = Ui.Start();
        try
        {
            Backstage(v, "Einstellungen");
            var ui = All<ComboBox>(Top(v)).Single();
            Assert.Equal(new[] { "Neon (futuristisch)", "Dunkel (schlicht)" }, ui.ItemsSource!.Cast<string>());
            ui.SelectedIndex = 1;
            Box(v, 0).Text = "Anna Muster"; Box(v, 1).Text = "Muster AG";
            // The only checkbox is the update check on startup.
            All<CheckBox>(Top(v)).Single().IsChecked = true;
            Accept(v);
            Assert.Equal((Palette.Dark, Palette.Dark.Bg0), (Palette.Current, Bg0(v))); // the view is rebuilt in it
            var saved = AppSettings.Load();
            Assert.Equal(("Dark", "Anna Muster", "Muster AG", true), (saved.Theme, saved.AuthorName, saved.CompanyName, saved.CheckUpdatesOnStartup));

            // The Oberfläche dialog applies the clicked theme at once and saves it.
            Ribbon(v, "Ansicht", "Oberfläche");
            Assert.Equal("Oberfläche", TopTitle(v));
            Click(Top(v), "Neon (futuristisch)");
            Assert.Equal((Palette.Neon, Palette.Neon.Bg0, "Neon"), (Palette.Current, Bg0(v), AppSettings.Load().Theme));
        }
        finally { S.Theme = ""; S.AuthorName = S.CompanyName = ""; S.CheckUpdatesOnStartup = false; S.Save(); VectorSlateApp.ApplyTheme(); }
    }

    [AvaloniaTheory]
    [InlineData("Neon", "Neon"), InlineData("Dark", "Dark"), InlineData("", "Neon"), InlineData("Firma", "Neon"), InlineData("dark", "Neon")]
    public void Effective_theme_without_company_palette(string theme, string expected)
    {
        // Only the exact names Neon and Dark are used. Empty, "Firma" without a company palette,
        // and lower-case "dark" all fall back to Neon.
        var old = S.Theme;
        S.Theme = theme;
        try { Assert.Equal(expected, VectorSlateApp.EffectiveTheme); }
        finally { S.Theme = old; }
    }

    /// <summary>
    /// Records the URL instead of opening it, so the About link can be checked.
    /// </summary>
    sealed class RecordingPlatform : DesktopPlatform
    {
        public string? Url;
        public override void OpenUrl(string url) => Url = url;
    }

    [AvaloniaFact]
    public void Company_branding_shows_palette_and_name_and_About_links_and_checks()
    {
        var (_, v) = Ui.Start();
        // Branding is read from a company folder next to the test binaries: company.json, and
        // theme.zip holding theme.json.
        var dir = Path.Combine(AppContext.BaseDirectory, "company");
        var linux = Platform.Current;
        var platform = new RecordingPlatform();
        try
        {
            Directory.CreateDirectory(dir);
            // The feed points at a closed local port: the update check fails without the network.
            File.WriteAllText(Path.Combine(dir, "company.json"), "{\"id\": \"acme\", \"feed\": \"https://127.0.0.1:9/\"}");
            using (var zip = ZipFile.Open(Path.Combine(dir, "theme.zip"), ZipArchiveMode.Create))
            using (var t = new StreamWriter(zip.CreateEntry("theme.json").Open()))
                t.Write("{\"version\": 2, \"companyId\": \"acme\", \"companyName\": \"Acme GmbH\", \"colors\": {\"AccentColor\": \"#FF6A00\"}}");
            // The folder is loaded first. Platform.Current is swapped afterwards, so the About
            // text shows the recording platform's data directory.
            CompanyBranding.Initialize();
            Platform.Current = platform;
            // With a company palette and no theme chosen, the effective theme is "Firma", and an
            // explicit Dark wins over it.
            Assert.Equal("Firma", VectorSlateApp.EffectiveTheme); // no theme chosen yet
            S.Theme = "Dark";
            Assert.Equal("Dark", VectorSlateApp.EffectiveTheme);

            Ribbon(v, "Ansicht", "Oberfläche");
            Click(Top(v), "Firmen-Design (Acme GmbH)");
            // The company accent; missing keys fall back to Neon.
            Assert.Equal(("Firma", Color.Parse("#FF6A00"), Palette.Neon.Bg0), (S.Theme, Palette.Current.Accent, Bg0(v)));

            Backstage(v, "Über VectorSlate");
            Assert.Equal("Über VectorSlate", TopTitle(v));
            var texts = All<TextBlock>(Top(v)).Select(x => x.Text).ToList();
            Assert.Contains("Für Acme GmbH · Gebaut von GalvoVel", texts);
            Assert.Contains($"Version {UpdateService.DisplayVersion} · Linux", texts);
            Assert.Contains(texts, x => x != null && x.Contains(platform.DataDirectory));
            Click(Top(v), "galvovel.example");
            Assert.Equal("https://galvovel.example", platform.Url);
            // The update check runs against the unreachable feed. Wait pumps until a message
            // titled VectorSlate appears with the failure text.
            Click(Top(v), "Nach Updates suchen");
            Wait(() => TopTitle(v) == "VectorSlate");
            Assert.Contains(All<TextBlock>(Top(v)), x => x.Text!.StartsWith("Die Update-Prüfung ist fehlgeschlagen"));
            Accept(v);
        }
        finally
        {
            Platform.Current = linux;
            Directory.Delete(dir, true);
            // CompanyBranding's static properties are reset through reflection, so later tests run
            // without a company.
            foreach (var (name, value) in new (string, object?)[] { ("CompanyId", ""), ("Feed", ""), ("Theme", null) })
                typeof(CompanyBranding).GetProperty(name)!.SetValue(null, value);
            S.Theme = ""; S.Save(); VectorSlateApp.ApplyTheme();
        }
    }

    [AvaloniaFact]
    public void Commands_help_lists_every_command_with_its_keys()
    {
        var (_, v) = Ui.Start();
        Backstage(v, "Befehle und Tastenkürzel");
        Assert.Equal("Befehle und Tastenkürzel", TopTitle(v));
        var texts = All<TextBlock>(Top(v)).Select(t => t.Text).ToList();
        // Every command with a Factory must be listed by its title. Aliases and description appear
        // as lines such as "L, LINIE, LINE – …".
        foreach (var c in VectorSlate.App.Tools.Commands.All.Where(c => c.Factory != null))
            Assert.Contains(c.Title, texts);
        Assert.Contains(texts, t => t != null && t.StartsWith("L, LINIE, LINE – "));
        Assert.Contains("EINGABE", texts);
        Accept(v);
    }

    [AvaloniaFact]
    public void View_ribbon_toggles_side_panel_and_command_line_and_keeps_them()
    {
        var (_, v) = Ui.Start();
        var props = Ui.Field<StackPanel>(v, "_props");
        var cmd = Ui.Field<TextBox>(v, "_cmd");
        try
        {
            // Two rounds: the first toggles hide the side panel and the command line, and the
            // second shows them again. Attachment to a top level tells whether a control is on
            // screen, and the saved settings must agree each time.
            foreach (var on in new[] { false, true })
            {
                Ribbon(v, "Ansicht", "Seitenleiste");
                Ribbon(v, "Ansicht", "Befehlszeile");
                var saved = AppSettings.Load();
                Assert.Equal((on, on, on, on), (TopLevel.GetTopLevel(props) != null, TopLevel.GetTopLevel(cmd) != null, saved.ShowSidePanel, saved.ShowCommandLine));
            }
        }
        finally { S.ShowSidePanel = S.ShowCommandLine = true; S.Save(); }
    }

    [AvaloniaFact]
    public void Compact_layout_runs_tools_and_shows_prompt_selection_and_aid_bars()
    {
        // At width 500 the view uses the compact layout, with a category strip, a tool row and a
        // prompt bar.
        var (w, v) = Ui.Start(width: 500);
        Assert.True(Ui.Field<bool>(v, "_compact"));
        var (strip, row) = (Ui.Field<StackPanel>(v, "_catStrip"), Ui.Field<ContentControl>(v, "_toolRow"));
        // The prompt bar's content changes with the state, so it is fetched anew on each use.
        Control Bar() => (Control)Ui.Field<ContentControl>(v, "_promptHost").Content!;

        Mouse(w, Btn(strip, "Ändern"));
        Assert.Contains(All<Button>(row), b => Label(b) == "Schieben");
        Click(strip, "Zeichnen");
        Mouse(w, Btn(row, "Linie"));
        Assert.Equal("Linie", Ed(v).Active?.Title);
        // The bar shows the tool title with its prompt, and points are typed into its single box.
        Assert.Contains(All<TextBlock>(Bar()), t => t.Text == "Linie: " + Ed(v).Active!.FullPrompt);
        Enter(w, Boxes(Bar()).Single(), "0,0");
        Enter(w, Boxes(Bar()).Single(), "10,0");
        Assert.Contains(All<Button>(Bar()), b => Label(b) == "Zurück"); // the tool's keywords
        // "Eingabe / Fertig" ends the line tool after the one segment from (0, 0) to (10, 0).
        Click(Bar(), "Eingabe / Fertig");
        var line = (LineEnt)Doc(v).Entities.Single();
        Assert.Equal((null, new V2(10, 0)), (Ed(v).Active, line.B));
        Click(row, "Kreis");
        Click(Bar(), "Abbrechen");
        Assert.Null(Ed(v).Active);

        // With a selection: the selection bar's tools and the properties dialog.
        Assert.False(Btn(v, "Eigenschaften der Auswahl").IsEnabled);
        Select(v, line);
        Assert.True(Btn(v, "Eigenschaften der Auswahl").IsEnabled);
        Assert.Contains(All<TextBlock>(Bar()), t => t.Text == "1 gewählt");
        Click(Bar(), "Eigenschaften");
        Assert.Equal("Eigenschaften", TopTitle(v));
        // Box 2 of the properties dialog is the end point X, so 5 moves the end to (5, 0).
        Enter(w, Box(v, 2), "5"); // end point X
        Assert.Equal(new V2(5, 0), line.B);
        Click(Top(v), "Fertig");
        Click(Bar(), "Auswahl aufheben");
        Assert.Empty(Ed(v).Selection);
        Select(v, line);
        Click(Bar(), "Löschen"); // acts on the selection at once
        Assert.Empty(Doc(v).Entities);

        // Otherwise: the aid chips and the layer button.
        var was = Ui.Field<CadCanvas>(v, "Canvas").OsnapOn;
        Click(All<ToggleButton>(Bar()).First(t => (string?)t.Content == "Objektfang"));
        Assert.NotEqual(was, Ui.Field<CadCanvas>(v, "Canvas").OsnapOn);
        // Both the bar's button named after the current layer and the header's Layer button open
        // the layer dialog.
        foreach (var layerButton in new[] { Btn(Bar(), Doc(v).CurrentLayer), Btn(v, "Layer") })
        {
            Click(layerButton);
            Assert.Equal("Layer", TopTitle(v));
            Click(Top(v), "Fertig");
        }
        // Widening to 1400 leaves the compact layout, and the command line is attached again.
        w.Width = 1400; Ui.Pump(); // wide again
        Assert.False(Ui.Field<bool>(v, "_compact"));
        Assert.NotNull(TopLevel.GetTopLevel(Ui.Field<TextBox>(v, "_cmd")));
    }

    [AvaloniaTheory]
    [InlineData("0", 0, 0), InlineData("256", 0, 0), InlineData("#12345", 0, 0), InlineData("#GGGGGG", 0, 0), InlineData("rot", 0, 0),
     InlineData("", 0, 0), InlineData("34", 1, 34), InlineData("#00ff80", 2, 0x00FF80)]
    public void Colour_picker_takes_index_or_hex_and_ignores_wrong_entries(string text, int kind, int value)
    {
        // Invalid entries (0 and 256, a short or non-hex code, a word, an empty box) leave the
        // colour unchanged. "34" becomes ACI 34, and "#00ff80" becomes RGB 0x00FF80.
        var (_, v) = Ui.Start();
        var old = L(v, "Text").Color;
        Click(LayerRow(v, "Text"), "Layerfarbe");
        Boxes(Top(v)).Single().Text = text;
        Accept(v);
        Assert.Equal(kind == 0 ? old : kind == 1 ? CadColor.Aci(value) : CadColor.FromRgb(value), L(v, "Text").Color);
    }

    [AvaloniaTheory]
    [InlineData(""), InlineData("  "), InlineData("text"), InlineData("Kontur")]
    public void Layer_editor_refuses_empty_or_taken_names(string name)
    {
        var (_, v) = Ui.Start();
        // An empty or blank name, "text" (taken when case is ignored) and the existing Kontur are
        // all refused. A case-only rename to SCHRAFFUR is accepted and leaves exactly one layer
        // with that name.
        Edit(v, "Schraffur");
        Box(v, 0).Text = name;
        Accept(v);
        Assert.Equal("Layer „Schraffur“", TopTitle(v));
        Box(v, 0).Text = "SCHRAFFUR"; // a case-only rename is fine
        Accept(v);
        Assert.Equal(("", "SCHRAFFUR"), (TopTitle(v), Doc(v).Layers.Single(l => l.Name.ToUpperInvariant() == "SCHRAFFUR").Name));
    }
}
