/*
 * Drives MainView as a user would and checks the outcome after each step: the drawing's entities,
 * the editor's active command and selection, the canvas view, and the saved settings. Each test
 * opens its own window through Ui.Start and acts only through the Cad helpers, which type command
 * lines, send pointer events at world coordinates and press keys. World coordinates go to window
 * pixels through the canvas' current view, so any zoom or pan changes where later clicks land.
 * VectorSlateApp.Settings is one static object that is also written to a file, so its toggles
 * outlast the window that changed them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using VectorSlate.App;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Tests.App;

/// <summary>The input rules the commands rest on, the view and drawing aids, and editing around commands.</summary>
public class CommandInputTests
{
    /// <summary>
    /// Joins every entity's end points as "A-B", separated by spaces, using V2's "(x, y)" text; the
    /// Cast throws InvalidCastException as soon as an entity is not a LineEnt.
    /// </summary>
    static string Lines(MainView v) => string.Join(" ", Cad.Doc(v).Entities.Cast<LineEnt>().Select(l => $"{l.A}-{l.B}"));

    [AvaloniaFact]
    public void Number_is_a_distance_toward_the_cursor()
    {
        var (w, v) = Ui.Start();
        // With the first point at (0,0) and the cursor at (30,0), a bare number is a length along
        // the direction from the last point toward the cursor, so "10" gives the end point (10,0).
        Cad.Type(w, v, "L|0,0");
        Cad.Move(w, v, 30, 0);
        Cad.Type(w, v, "10|");
        Assert.Equal(new V2(10, 0), Assert.IsType<LineEnt>(Assert.Single(Cad.Doc(v).Entities)).B);
    }

    [AvaloniaTheory]
    [InlineData("L|1,5;2|@10<90|@5,0|", "(1.5, 2)-(1.5, 12) (1.5, 12)-(6.5, 12)")]
    [InlineData("L|0,0|10,0|10,10|Zurück|@0,-10|", "(0, 0)-(10, 0) (10, 0)-(10, -10)")]
    [InlineData("L|0,0|10,0|@|X|10,10|", "(0, 0)-(10, 0) (10, 0)-(10, 10)")]
    public void Relative_polar_and_semicolon_input(string script, string lines)
    {
        var (w, v) = Ui.Start();
        Cad.Type(w, v, script);
        // Parentheses are stripped from both strings, so only the numbers and separators are
        // compared.
        Assert.Equal(lines.Replace("(", "").Replace(")", ""), Lines(v).Replace("(", "").Replace(")", ""));
    }

    [AvaloniaFact]
    public void Keywords_from_the_right_click_menu_and_right_click_as_Enter()
    {
        var (w, v) = Ui.Start();
        Cad.Type(w, v, "C");
        // A right-click while the circle command waits opens a menu: two fixed entries, then the
        // command's keywords in the asserted order.
        Cad.Click(w, v, 40, 40, MouseButton.Right);
        var menu = Cad.Menu(w);
        Assert.Equal(new[] { "Eingabe", "Abbrechen", "3P", "2P" }, menu.Items.OfType<MenuItem>().Select(i => (string)i.Header!));
        Cad.Press(Cad.Item(menu, "2P"));
        menu.Close();
        // With 2P the two points are the ends of a diameter, so (0,0) and (10,0) put the centre at
        // (5,0).
        Cad.Type(w, v, "0,0|10,0");
        Assert.Equal(new V2(5, 0), Assert.IsType<CircleEnt>(Assert.Single(Cad.Doc(v).Entities)).C);
        Cad.Type(w, v, "PO|60,60");
        // With an empty command line, a right-click ends the running point command just as Enter
        // does; the circle and the point give two entities.
        Cad.Click(w, v, 40, 40, MouseButton.Right);
        Assert.Null(Ui.Ed(v).Active);
        Assert.Equal(2, Cad.Doc(v).Entities.Count);
    }

    [AvaloniaFact]
    public void Escape_clears_text_then_cancels_and_Enter_repeats_the_last_command()
    {
        var (w, v) = Ui.Start();
        Cad.Type(w, v, "C|0,0");
        Ui.Field<TextBox>(v, "_cmd").Text = "12";
        // The first Escape only clears the typed text and leaves the command running; the second
        // one cancels it and writes the cancel line to the history.
        Cad.Key(w, PhysicalKey.Escape);
        Assert.Equal("", Ui.Field<TextBox>(v, "_cmd").Text);
        Assert.NotNull(Ui.Ed(v).Active);
        Cad.Key(w, PhysicalKey.Escape);
        Assert.Null(Ui.Ed(v).Active);
        Assert.True(Cad.Said(v, "*Abbruch*"));
        // The leading empty line is Enter alone, which starts C again; then centre 5,5 and radius
        // 3.
        Cad.Type(w, v, "|5,5|3");
        Assert.Equal(3, Assert.IsType<CircleEnt>(Assert.Single(Cad.Doc(v).Entities)).R);
        // Space confirms like Enter.
        Cad.Type(w, v, "C");
        Ui.Field<TextBox>(v, "_cmd").Text = "0,0";
        Cad.Key(w, PhysicalKey.Space);
        Ui.Field<TextBox>(v, "_cmd").Text = "2";
        Cad.Key(w, PhysicalKey.Space);
        Assert.Equal(2, Cad.Doc(v).Entities.Count);
    }

    [AvaloniaFact]
    public void Undo_and_redo_by_keys_and_buttons_after_a_command()
    {
        var (w, v) = Ui.Start();
        Cad.Type(w, v, "C|0,0|5|REC|0,0|10,10");
        // The rectangle was drawn last, so one undo leaves only the circle.
        Cad.Key(w, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.IsType<CircleEnt>(Assert.Single(Cad.Doc(v).Entities));
        Cad.Key(w, PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal(2, Cad.Doc(v).Entities.Count);
        var buttons = v.GetLogicalDescendants().OfType<Button>().ToList();
        // Toolbar buttons are found by their tooltip text. Two undos empty the drawing, and one
        // redo brings the circle back.
        Cad.Press(buttons.First(b => ToolTip.GetTip(b) as string == "Rückgängig (Strg+Z)"));
        Cad.Press(buttons.First(b => ToolTip.GetTip(b) as string == "Rückgängig (Strg+Z)"));
        Assert.Empty(Cad.Doc(v).Entities);
        Cad.Press(buttons.First(b => ToolTip.GetTip(b) as string == "Wiederherstellen (Strg+Y)"));
        Assert.Single(Cad.Doc(v).Entities);
        // While a command runs, the first Undo only cancels it.
        Cad.Type(w, v, "L|0,0");
        // L has a first point here, so this Ctrl+Z ends the command; the circle from the redo is
        // kept.
        Cad.Key(w, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Null(Ui.Ed(v).Active);
        Assert.Single(Cad.Doc(v).Entities);
    }

    [AvaloniaFact]
    public void Command_history_with_Up_and_Down()
    {
        var (w, v) = Ui.Start();
        Cad.Type(w, v, "C|0,0|5");
        var cmd = Ui.Field<TextBox>(v, "_cmd");
        // Up steps back through the entered lines, newest first ("5", then "0,0"). Down steps
        // forward again, and one step past the newest gives an empty line.
        foreach (var (k, text) in new[] { (PhysicalKey.ArrowUp, "5"), (PhysicalKey.ArrowUp, "0,0"), (PhysicalKey.ArrowDown, "5"), (PhysicalKey.ArrowDown, "") })
        {
            Cad.Key(w, k);
            Assert.Equal(text, cmd.Text);
        }
    }

    // ---- View and drawing aids -------------------------------------------------

    [AvaloniaFact]
    public void Zoom_extents_window_wheel_and_middle_pan()
    {
        var (w, v) = Ui.Start();
        var c = Cad.Canvas(v);
        Cad.Add(v, new CircleEnt(new V2(50, 50), 10));
        // ZE fits the extents; the only entity is a circle at (50,50), so the view centre lands
        // there.
        Cad.Type(w, v, "ZE");
        Assert.Equal(new V2(50, 50), c.Center);
        var scale = c.ZoomScale;
        // Middle drag pans by the pointer's travel.
        Cad.Drag(w, v, (50, 50), (60, 50), MouseButton.Middle);
        Assert.Equal(40, c.Center.X, 6);
        // A double middle click shows everything again.
        var p = Cad.Scr(w, v, 50, 50);
        // Two middle clicks in a row, with no pause, count as a double click and fit the extents
        // again.
        for (int i = 0; i < 2; i++) { w.MouseDown(p, MouseButton.Middle); w.MouseUp(p, MouseButton.Middle); }
        Ui.Pump();
        Assert.Equal(new V2(50, 50), c.Center);
        // The wheel zooms about the cursor: the world point under it stays.
        var at = Cad.Scr(w, v, 45, 55);
        w.MouseMove(at);
        // One wheel notch up multiplies the scale by 1.18. The world point under the cursor,
        // (45,55), must map back to itself within 1e-6.
        w.MouseWheel(at, new Vector(0, 1));
        Ui.Pump();
        Assert.Equal(scale * 1.18, c.ZoomScale, 6);
        Assert.True(c.ToWorld(w.TranslatePoint(at, c)!.Value).DistanceTo(new V2(45, 55)) < 1e-6);
        Cad.Type(w, v, "ZW");
        // The ZW window from (46,47) to (54,51) centres the view on its middle, (50,49). It is
        // smaller than the view before it, so the scale grows past the wheel zoom.
        Cad.Drag(w, v, (46, 47), (54, 51));
        Assert.True(c.Center.DistanceTo(new V2(50, 49)) < 0.1);
        Assert.True(c.ZoomScale > scale * 1.18);
    }

    [AvaloniaFact]
    public void Function_keys_and_ribbon_toggles_are_kept_in_the_settings()
    {
        var (w, v) = Ui.Start();
        var s = VectorSlateApp.Settings;
        var c = Cad.Canvas(v);
        var file = Path.Combine(VectorSlate.App.Services.Platform.Current.DataDirectory, "einstellungen.json");
        // For each of F3, F7 and F9, a press flips the setting and the file then holds the
        // matching "true" or "false" text; a second press restores the value that was there
        // before.
        foreach (var (key, get) in new (PhysicalKey, Func<bool>)[] { (PhysicalKey.F3, () => s.OsnapOn), (PhysicalKey.F7, () => s.GridOn), (PhysicalKey.F9, () => s.SnapOn) })
        {
            var before = get();
            Cad.Key(w, key);
            Assert.Equal(!before, get());
            Assert.Contains(get() ? "true" : "false", File.ReadAllText(file));
            Cad.Key(w, key);
            Assert.Equal(before, get());
        }
        // F8 sets ortho and clears polar in both the settings and the canvas; F10 then turns polar
        // on and ortho off, so the two are asserted never to be on together.
        Cad.Key(w, PhysicalKey.F8);
        Assert.True(s.OrthoOn && c.OrthoOn && !s.PolarOn && !c.PolarOn);
        Cad.Key(w, PhysicalKey.F10);
        Assert.True(!s.OrthoOn && s.PolarOn && c.PolarOn);
        // The ribbon toggle on the Ansicht tab does the same.
        var tab = Ui.Field<StackPanel>(v, "_tabStrip").Children.OfType<RadioButton>().First(r => (string?)r.Tag == "Ansicht");
        // The tab is chosen by raising Click on the radio button whose Tag is "Ansicht"; the pump
        // lets the ribbon in _ribbonHost rebuild for that tab.
        tab.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Ui.Pump();
        var grid = Ui.Field<ContentControl>(v, "_ribbonHost").GetLogicalDescendants().OfType<ToggleButton>()
            .First(b => ToolTip.GetTip(b) as string == "Raster anzeigen (F7)");
        Assert.True(grid.IsChecked);
        for (int i = 0; i < 2; i++)
        {
            // A real press and release at the button's centre, in window coordinates, lets the
            // toggle change its own IsChecked. The first pass expects grid off and the second
            // expects it on, in both the settings and the canvas.
            var at = grid.TranslatePoint(new Point(grid.Bounds.Width / 2, grid.Bounds.Height / 2), w)!.Value;
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
            Ui.Pump();
            Assert.Equal(i == 1, s.GridOn);
            Assert.Equal(i == 1, c.GridOn);
        }
    }

    [AvaloniaFact]
    public void Grid_snap_ortho_object_snap_and_polar_readout_on_clicks()
    {
        var (w, v) = Ui.Start();
        var c = Cad.Canvas(v);
        Cad.Line(v, 0, 0, 20, 0);
        Cad.Type(w, v, "L");
        // The cursor at (20.6, 0.7) lies close to the end (20,0) of the existing line, so object
        // snap picks that end point.
        Cad.Move(w, v, 20.6, 0.7);
        Assert.Equal((SnapKind.Endpoint, new V2(20, 0)), (c.CurrentSnap!.Value.Kind, c.CurrentSnap.Value.P));
        Cad.Type(w, v, "0,0");
        // At (40,1) no object is near, so there is no snap. Polar tracking reports length 40 at
        // 0°, and the click lands on (40,0), dropping the y of 1.
        Cad.Move(w, v, 40, 1);
        Assert.Null(c.CurrentSnap);
        Assert.Equal("Polar 40 < 0°", Ui.Field<string>(c, "_polarText"));
        Cad.Click(w, v, 40, 1);
        Assert.Equal(new V2(40, 0), ((LineEnt)Cad.Doc(v).Entities[^1]).B);
        // F9 turns on grid snap and F8 turns on ortho. From (40,0) the click at (51.2, 12.9) has
        // the larger move in y, so the point stays at x 40 and y snaps to 15. From (40,15) the
        // click at (62.1, 31.8) has the larger move in x, so y stays 15 and x snaps to 60.
        Cad.Key(w, PhysicalKey.F9);
        Cad.Key(w, PhysicalKey.F8);
        Cad.Click(w, v, 51.2, 12.9);
        Cad.Click(w, v, 62.1, 31.8);
        try
        {
            Assert.Equal(new[] { new V2(40, 0), new V2(40, 15), new V2(60, 15) }, Cad.Doc(v).Entities.Skip(1).Cast<LineEnt>().Select(l => l.B));
        }
        finally
        {
            // Settings outlast the window, so the finally block turns grid snap off again and F10
            // switches from ortho back to polar, even when the assert fails.
            Cad.Key(w, PhysicalKey.F9);
            Cad.Key(w, PhysicalKey.F10);
        }
    }

    // ---- Editing around commands ---------------------------------------------------

    [AvaloniaFact]
    public void Click_window_crossing_and_shift_selection()
    {
        var (w, v) = Ui.Start();
        var sel = Ui.Ed(v).Selection;
        var a = Cad.Line(v, 0, 0, 10, 0);
        var b = Cad.Line(v, 20, 0, 30, 10);
        // A left-to-right window from (-5,-5) to (15,5) takes only the objects it fully encloses,
        // which here is the line a.
        Cad.Drag(w, v, (-5, -5), (15, 5));
        Assert.Equal(new Entity[] { a }, sel);
        // A right-to-left drag is a crossing window that touches b. It adds b to the existing
        // selection, since a lies outside the box from x 15 to 25.
        Cad.Drag(w, v, (25, 8), (15, -5));
        Assert.Equal(2, sel.Count);
        // Between grips, which are 15 px apart here and catch 7 px around.
        Cad.Click(w, v, 2.5, 0, MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(new Entity[] { b }, sel);
        // A click on empty space clears the selection, a click on a selects only a, Escape clears,
        // Ctrl+A selects both, and Delete removes them.
        Cad.Click(w, v, 50, 50);
        Assert.Empty(sel);
        Cad.Click(w, v, 5, 0);
        Assert.Equal(new Entity[] { a }, sel);
        Cad.Key(w, PhysicalKey.Escape);
        Assert.Empty(sel);
        Cad.Key(w, PhysicalKey.A, RawInputModifiers.Control);
        Assert.Equal(2, sel.Count);
        Cad.Key(w, PhysicalKey.Delete);
        Assert.Empty(Cad.Doc(v).Entities);
    }

    [AvaloniaFact]
    public void Grip_drag_moves_an_end_point()
    {
        var (w, v) = Ui.Start();
        Cad.Line(v, 0, 0, 10, 0);
        // The click selects the line and shows its grips. Dragging the end grip at (10,0) to
        // (10,20) moves B, and Ctrl+Z puts it back.
        Cad.Click(w, v, 5, 0);
        Cad.Drag(w, v, (10, 0), (10, 20));
        Assert.True(((LineEnt)Cad.Doc(v).Entities[0]).B.DistanceTo(new V2(10, 20)) < 1e-9);
        Cad.Key(w, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(new V2(10, 0), ((LineEnt)Cad.Doc(v).Entities[0]).B);
    }

    [AvaloniaFact]
    public void Copy_cut_and_paste_at_a_base_point()
    {
        var (w, v) = Ui.Start();
        Cad.Line(v, 0, 0, 10, 0);
        Cad.Key(w, PhysicalKey.A, RawInputModifiers.Control);
        // Paste asks for an insertion point. The copy was taken with its base at (0,0), so "50,50"
        // places it from (50,50) to (60,50), and the pasted copy becomes the selection.
        Cad.Key(w, PhysicalKey.C, RawInputModifiers.Control);
        Cad.Key(w, PhysicalKey.V, RawInputModifiers.Control);
        Cad.Type(w, v, "50,50");
        Assert.Equal("(0, 0)-(10, 0) (50, 50)-(60, 50)", Lines(v));
        Assert.Single(Ui.Ed(v).Selection);
        // Cut removes only the selected copy; pasting it again at 0,20 gives the line from (0,20)
        // to (10,20).
        Cad.Key(w, PhysicalKey.X, RawInputModifiers.Control);
        Assert.Equal("(0, 0)-(10, 0)", Lines(v));
        Cad.Key(w, PhysicalKey.V, RawInputModifiers.Control);
        Cad.Type(w, v, "0,20");
        Assert.Equal("(0, 0)-(10, 0) (0, 20)-(10, 20)", Lines(v));
    }

    [AvaloniaFact]
    public void Canvas_menu_with_and_without_a_selection()
    {
        var (w, v) = Ui.Start();
        Cad.Line(v, 0, 0, 10, 0);
        // A right-click on empty canvas with no selection still shows the entry that repeats the
        // last command.
        Cad.Click(w, v, 50, 50, MouseButton.Right);
        var menu = Cad.Menu(w);
        Assert.Contains("Letzten Befehl wiederholen", menu.Items.OfType<MenuItem>().Select(i => i.Header as string));
        Cad.Press(Cad.Item(menu, "Alles wählen (Strg+A)"));
        menu.Close();
        Assert.Single(Ui.Ed(v).Selection);
        Cad.Click(w, v, 50, 50, MouseButton.Right);
        menu = Cad.Menu(w);
        Cad.Press(Cad.Item(menu, "Drehen"));
        menu.Close();
        // Rotating (0,0)-(10,0) by 90° about 0,0 gives (0,0)-(0,10). The Replace turns any "-0" in
        // the printed coordinates into "0".
        Cad.Type(w, v, "0,0|90");
        Assert.Equal("(0, 0)-(0, 10)", Lines(v).Replace("-0", "0"));
        // While objects are being selected, right-click ends the selection.
        Cad.Type(w, v, "E");
        // Erase starts to select objects: the click at (0,5) picks the rotated line, and the
        // right-click ends the selection, so the erase runs.
        Cad.Click(w, v, 0, 5);
        Cad.Click(w, v, 50, 50, MouseButton.Right);
        Assert.Empty(Cad.Doc(v).Entities);
    }
}
