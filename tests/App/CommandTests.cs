/*
 * Cad sends user input to a headless MainView: it turns world coordinates into window points
 * through the canvas' ToScreen and TranslatePoint, sends mouse and keyboard events through the
 * window, pumps the UI, and formats extents as rounded text. CommandTests uses it to start every
 * command in four ways: by alias and title, from the ribbon tabs, from the compact tool row, and
 * by scripted input for drawing, modify, dimension and measure commands. Each case then checks
 * which command is active, the count and type of entities, their layer and the extents string.
 * Entities added through Cad.Add skip the commands and go straight into the drawing, followed by
 * NotifyChanged.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Neo.Ui;
using VectorSlate.App;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.Tests.App;

/// <summary>Helpers that drive MainView as a user does: typed lines, clicks on the canvas, keys.</summary>
internal static class Cad
{
    public static Drawing Doc(MainView v) => Ui.Ed(v).Doc;
    /// <summary>Lines split at '|', each typed into the command line with Enter ("" = Enter alone).</summary>
    public static void Type(Window w, MainView v, string script)
    {
        // Split keeps the empty parts, so "||" and a trailing '|' each type Enter alone;
        // "C|0,0|5|" types C, 0,0, 5 and then a bare Enter.
        foreach (var line in script.Split('|')) Ui.Type(w, v, line);
    }
    public static CadCanvas Canvas(MainView v) => Ui.Field<CadCanvas>(v, "Canvas");
    /// <summary>
    /// Maps a world point to canvas pixels with the current view, then to window coordinates;
    /// TranslatePoint gives null when the canvas is not under the window, and .Value then throws.
    /// </summary>
    public static Point Scr(Window w, MainView v, double x, double y) => Canvas(v).TranslatePoint(Canvas(v).ToScreen(new V2(x, y)), w)!.Value;
    public static void Move(Window w, MainView v, double x, double y) { w.MouseMove(Scr(w, v, x, y)); Ui.Pump(1); }
    public static void Click(Window w, MainView v, double x, double y, MouseButton b = MouseButton.Left, RawInputModifiers m = RawInputModifiers.None)
    {
        var s = Scr(w, v, x, y);
        // The move comes first, with the same modifiers, so hover and snap state are set before
        // the press.
        w.MouseMove(s, m);
        w.MouseDown(s, b, m);
        w.MouseUp(s, b, m);
        Ui.Pump();
    }
    public static void Drag(Window w, MainView v, (double x, double y) a, (double x, double y) b, MouseButton btn = MouseButton.Left)
    {
        // Screen points are taken before the drag, since a pan moves the view under them.
        Point p = Scr(w, v, a.x, a.y), q = Scr(w, v, b.x, b.y);
        w.MouseMove(p);
        w.MouseDown(p, btn);
        // The extra move at the midpoint gives the pointer some travel while the button is held,
        // so the release ends a drag rather than a click.
        w.MouseMove((p + q) / 2);
        w.MouseMove(q);
        w.MouseUp(q, btn);
        Ui.Pump();
    }
    /// <summary>
    /// Adds the entity straight to the drawing, outside any command, then calls NotifyChanged on
    /// the editor; it returns the entity so tests can compare selections by reference.
    /// </summary>
    public static T Add<T>(MainView v, T e) where T : Entity { Doc(v).Add(e); Ui.Ed(v).NotifyChanged(); return e; }
    public static LineEnt Line(MainView v, double ax, double ay, double bx, double by) => Add(v, new LineEnt(new V2(ax, ay), new V2(bx, by)));
    public static void Key(Window w, PhysicalKey k, RawInputModifiers m = RawInputModifiers.None)
    {
        // A key goes to the focused control; with none, focus the command line as a user's first click would.
        if (w.FocusManager?.GetFocusedElement() == null) Ui.Field<TextBox>(w.Content!, "_cmd").Focus();
        w.KeyPressQwerty(k, m);
        Ui.Pump();
    }
    /// <summary>
    /// True when any history line contains the text as a substring.
    /// </summary>
    public static bool Said(MainView v, string text) => Ui.History(v).Any(l => l.Contains(text));
    /// <summary>
    /// Rounds to 3 decimals and prints with '.' whatever the culture. Adding 0.0 turns -0 into 0,
    /// so a tiny negative that rounds to zero prints as "0"; for example -8.660254 becomes "-8.66".
    /// </summary>
    public static string F(double d) => (Math.Round(d, 3) + 0.0).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// An empty box prints "leer". Otherwise it prints minX,minY,maxX,maxY; a circle of radius 5 at
    /// the origin gives "-5,-5,5,5".
    /// </summary>
    public static string Box(Box b) => b.IsEmpty ? "leer" : $"{F(b.MinX)},{F(b.MinY)},{F(b.MaxX)},{F(b.MaxY)}";
    public static string Ext(MainView v) => Box(Doc(v).Extents());
    public static void Press(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public static void Press(MenuItem m) => m.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    /// <summary>The open dialog's controls of type T.</summary>
    public static List<T> InDialog<T>(MainView v) where T : Control =>
        Ui.Field<DialogHost>(v, "Dialogs").Children[^1].GetLogicalDescendants().OfType<T>().ToList();
    public static void DialogButton(MainView v, string text) { Press(InDialog<Button>(v).First(b => (b.Content as string) == text)); Ui.Pump(); }
    /// <summary>
    /// Takes the last open context menu in the window's visual tree; Last throws when no menu is
    /// open.
    /// </summary>
    public static ContextMenu Menu(Window w) => w.GetVisualDescendants().OfType<ContextMenu>().Last(m => m.IsOpen);
    public static MenuItem Item(ContextMenu m, string header) => m.Items.OfType<MenuItem>().First(i => (i.Header as string) == header);
}

public class CommandTests
{
    /// <summary>
    /// Width 1400 is used by most tests; the compact tool-row test starts at 600.
    /// </summary>
    static (Window, MainView) Start(double width = 1400) => Ui.Start(width: width);

    [AvaloniaFact]
    public void Every_alias_and_title_starts_its_command()
    {
        var (w, v) = Start();
        // Every command with a factory must start from each alias, from its title and from its
        // first alias in lower case. The active tool's type is compared with a fresh instance from
        // the factory, and Escape must leave the editor idle.
        foreach (var c in Commands.All.Where(c => c.Factory != null))
            foreach (var name in c.Aliases.Append(c.Title).Append(c.Aliases[0].ToLowerInvariant()))
            {
                Ui.Type(w, v, name);
                Assert.True(Ui.Ed(v).Active?.GetType() == c.Factory!().GetType(), $"{name} -> {c.Id}");
                Cad.Key(w, PhysicalKey.Escape);
                Assert.Null(Ui.Ed(v).Active);
            }
        // A name that matches no command starts nothing and writes the unknown-command line with
        // the name in quotes.
        Ui.Type(w, v, "QQQ");
        Assert.True(Cad.Said(v, "Unbekannter Befehl „QQQ“"));
    }

    [AvaloniaFact]
    public void Ribbon_buttons_start_every_command()
    {
        var (w, v) = Start();
        // found gathers the ids whose tooltip matches a ribbon button on any of the four tabs. The
        // final sorted comparison requires every command with a factory to be reachable, and the
        // HashSet drops ids found on more than one tab.
        var found = new HashSet<string>();
        foreach (var tab in new[] { "Start", "Ändern", "Bemaßung", "Ansicht" })
        {
            var rb = Ui.Field<StackPanel>(v, "_tabStrip").Children.OfType<RadioButton>().First(r => (string?)r.Tag == tab);
            rb.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Ui.Pump();
            var buttons = Ui.Field<ContentControl>(v, "_ribbonHost").GetLogicalDescendants().OfType<Button>().ToList();
            foreach (var c in Commands.All.Where(c => c.Factory != null))
                if (buttons.FirstOrDefault(b => ToolTip.GetTip(b) as string == c.Tip) is { } b)
                {
                    Cad.Press(b);
                    Assert.Equal(c.Factory!().GetType(), Ui.Ed(v).Active?.GetType());
                    // Cancel is called directly so the next button press starts from an idle
                    // editor.
                    Ui.Ed(v).Cancel();
                    found.Add(c.Id);
                }
        }
        Assert.Equal(Commands.All.Where(c => c.Factory != null).Select(c => c.Id).Order(), found.Order());
    }

    [AvaloniaFact]
    public void Compact_tool_row_and_prompt_bar_draw_a_circle()
    {
        var (w, v) = Start(600);
        var found = new HashSet<string>();
        foreach (var rb in Ui.Field<StackPanel>(v, "_catStrip").Children.OfType<RadioButton>().ToList())
        {
            rb.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            foreach (var b in Ui.Field<ContentControl>(v, "_toolRow").GetLogicalDescendants().OfType<Button>().ToList())
            {
                // Every tool-row button must match some command's tooltip; First throws otherwise.
                var c = Commands.All.First(c => c.Tip == ToolTip.GetTip(b) as string);
                Cad.Press(b);
                Assert.Equal(c.Factory!().GetType(), Ui.Ed(v).Active?.GetType());
                Ui.Ed(v).Cancel();
                found.Add(c.Id);
            }
        }
        Assert.Equal(Commands.All.Where(c => c.Factory != null).Count(), found.Count);
        ((RadioButton)Ui.Field<StackPanel>(v, "_catStrip").Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Cad.Press(Ui.Field<ContentControl>(v, "_toolRow").GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == Commands.Get("circle").Tip));
        // The prompt bar's input takes text and Enter in place of the command line: "3,4" is the
        // centre and "5" is the radius.
        foreach (var text in new[] { "3,4", "5" })
        {
            var input = Ui.Field<TextBox>(v, "_mobileInput");
            input.Text = text;
            input.Focus();
            Cad.Key(w, PhysicalKey.Enter);
        }
        var circle = Assert.IsType<CircleEnt>(Assert.Single(Cad.Doc(v).Entities));
        Assert.Equal((new V2(3, 4), 5.0), (circle.C, circle.R));
    }

    // ---- Drawing ------------------------------------------------------------

    [AvaloniaTheory]
    [InlineData("L|0,0|10,0|@0,10|", "LineEnt", 2, "0,0,10,10")]
    [InlineData("L|0,0|10,0|10,10|Z|@0,-10|", "LineEnt", 2, "0,-10,10,0")]
    [InlineData("L|0,0|10,0|10,10|S", "LineEnt", 3, "0,0,10,10")]
    [InlineData("PL|0,0|10,0|B|10,10|L|0,10|", "PolyEnt", 1, "0,0,15,10")]
    [InlineData("PL|0,0|10,0|10,10|Z|@0,-10|", "PolyEnt", 1, "0,-10,10,0")]
    [InlineData("PL|0,0|10,0|B|8,-2|", "PolyEnt", 1, "0,-4,12,0")]
    [InlineData("REC|0,0|20,10", "PolyEnt", 1, "0,0,20,10")]
    [InlineData("REC|A|2|0,0|20,10", "PolyEnt", 1, "0,0,20,10")]
    [InlineData("POL|6|0,0|10,0", "PolyEnt", 1, "-10,-8.66,10,8.66")]
    [InlineData("POL|6|0,0|I|10,0", "PolyEnt", 1, "-10,-11.547,10,11.547")]
    [InlineData("C|0,0|5", "CircleEnt", 1, "-5,-5,5,5")]
    [InlineData("C|0,0|D|10", "CircleEnt", 1, "-5,-5,5,5")]
    [InlineData("C|2P|0,0|10,0", "CircleEnt", 1, "0,-5,10,5")]
    [InlineData("C|3P|0,0|10,0|5,5", "CircleEnt", 1, "0,-5,10,5")]
    [InlineData("A|10,0|0,10|-10,0", "ArcEnt", 1, "-10,0,10,10")]
    [InlineData("A|M|0,0|10,0|0,10", "ArcEnt", 1, "0,0,10,10")]
    [InlineData("EL|0,0|10,0|4", "EllipseEnt", 1, "-10,-4,10,4")]
    [InlineData("PO|3,4|5,6|", "PointEnt", 2, "3,4,5,6")]
    public void Draw_commands_typed(string script, string type, int count, string extents)
    {
        // Worked cases: "B" in PL switches to arc segments. From (10,0), heading +x, the arc to
        // (8,-2) turns about centre (10,-2) with radius 2, reaching x 12 and y -4. POL with its
        // corner at (10,0) reaches y ±10·sin 60° = ±8.66; with "I", (10,0) is the middle of a
        // side, giving ±10/cos 30° = ±11.547. "S" closes L with a third line, and "Z" drops the
        // last segment.
        var (w, v) = Start();
        Cad.Type(w, v, script);
        Assert.Null(Ui.Ed(v).Active);
        Assert.All(Cad.Doc(v).Entities, e => Assert.Equal(type, e.GetType().Name));
        Assert.Equal(count, Cad.Doc(v).Entities.Count);
        Assert.Equal(extents, Cad.Ext(v));
        // Every drawn entity must land on the layer "Kontur".
        Assert.All(Cad.Doc(v).Entities, e => Assert.Equal("Kontur", e.Layer));
    }

    [AvaloniaFact]
    public void Rounded_rect_has_arcs_and_pline_closes()
    {
        var (w, v) = Start();
        Cad.Type(w, v, "REC|A|2|0,0|20,10|PL|0,20|10,20|10,30|S");
        var polys = Cad.Doc(v).Entities.Cast<PolyEnt>().ToList();
        // A rounded rectangle with radius 2 has four corner arcs, found by bulges whose size is
        // over 0.1.
        Assert.Equal(4, polys[0].Bulges.Count(b => Math.Abs(b) > 0.1));
        Assert.True(polys[1].Closed);
    }

    [AvaloniaFact]
    public void Text_by_dialog_and_double_click_edits_it()
    {
        var (w, v) = Start();
        Cad.Type(w, v, "T|5,5");
        Cad.InDialog<TextBox>(v)[0].Text = "Hallo";
        Cad.DialogButton(v, "OK");
        var t = Assert.IsType<TextEnt>(Assert.Single(Cad.Doc(v).Entities));
        Assert.Equal(("Hallo", new V2(5, 5)), (t.Value, t.P));
        Assert.Null(Ui.Ed(v).Active);
        // Two clicks at one spot on the text at (5,5) act as a double click and open TextTool on
        // it; its OK replaces the value of the existing entity.
        Cad.Click(w, v, 8, 6.5);
        Cad.Click(w, v, 8, 6.5);
        Assert.IsType<TextTool>(Ui.Ed(v).Active);
        Cad.InDialog<TextBox>(v)[0].Text = "Welt";
        Cad.DialogButton(v, "OK");
        Assert.Equal("Welt", Assert.IsType<TextEnt>(Assert.Single(Cad.Doc(v).Entities)).Value);
    }

    [AvaloniaFact]
    public void Hatch_point_with_island_picked_object_and_pattern_dialog()
    {
        var (w, v) = Start();
        Cad.Add(v, Shapes.Rect(new V2(0, 0), new V2(40, 40)));
        Cad.Add(v, new CircleEnt(new V2(25, 25), 5));
        // "M" opens the pattern dialog, where the first field is set to scale 2. The pick at 8,8
        // lies inside the rectangle and outside the circle, so the hatch has two loops: the
        // outline and the circle as an island.
        Cad.Type(w, v, "H|M");
        Cad.InDialog<TextBox>(v)[0].Text = "2";
        Cad.DialogButton(v, "OK");
        Cad.Type(w, v, "8,8|");
        var h = Assert.Single(Cad.Doc(v).Entities.OfType<HatchEnt>());
        Assert.Equal((2, 2.0), (h.Loops.Count, h.Scale));
        // "O" hatches a picked object: the circle, clicked on its edge at (30,25), gives one loop.
        // The rectangle, the circle and two hatches make four entities.
        Cad.Type(w, v, "H|O");
        Cad.Click(w, v, 30, 25);
        Assert.Single(Cad.Doc(v).Entities.OfType<HatchEnt>().Last().Loops);
        Assert.Equal(4, Cad.Doc(v).Entities.Count);
    }

    [AvaloniaFact]
    public void Click_into_a_hatch_fill_picks_it_but_not_inside_its_island_or_beside_an_edge_and_X_explodes_it()
    {
        var (w, v) = Start();
        var rect = Cad.Add(v, Shapes.Rect(new V2(0, 0), new V2(40, 40)));
        Cad.Add(v, new CircleEnt(new V2(25, 25), 5));
        Cad.Type(w, v, "H|8,8|");
        var h = Assert.Single(Cad.Doc(v).Entities.OfType<HatchEnt>());
        // A click half the pick tolerance inside the rectangle's edge picks the rectangle, not the
        // fill. A click at the circle's centre lies in the island and picks nothing, while (10,30)
        // is inside the fill and picks the hatch.
        Cad.Click(w, v, Ui.Ed(v).PickTolerance / 2, 20);
        Assert.Same(rect, Assert.Single(Ui.Ed(v).Selection));
        Cad.Key(w, PhysicalKey.Escape);
        Cad.Click(w, v, 25, 25);
        Assert.Empty(Ui.Ed(v).Selection);
        Cad.Click(w, v, 10, 30);
        Assert.Same(h, Assert.Single(Ui.Ed(v).Selection));
        Cad.Type(w, v, "X");
        Assert.DoesNotContain(Cad.Doc(v).Entities, e => e is HatchEnt);
    }

    // ---- Modify ---------------------------------------------------------------

    static void Setup(MainView v, string setup)
    {
        // "rect" adds one 10×10 closed outline. Every other setup adds the line (0,0)-(10,0), and
        // "two" adds (10,0)-(10,10) as well, meeting it at a corner.
        if (setup == "rect") Cad.Add(v, Shapes.Rect(new V2(0, 0), new V2(10, 10)));
        else Cad.Line(v, 0, 0, 10, 0);
        if (setup == "two") Cad.Line(v, 10, 0, 10, 10);
    }

    /// <summary>
    /// Worked cases: CO to 0,10 and 0,20 gives three lines up to y 20. "K" keeps the source when
    /// rotating or scaling. "B" with 10 and then 30 scales by 3, to length 30. "J" in MI drops the
    /// source. AR R with 2 rows and 3 columns at 10 and 20 gives 6 lines spanning x 0..50. A polar
    /// array of 4 through 360° gives a box of ±10.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("line", "M|0,0|5,5", 1, "5,5,15,5")]
    [InlineData("line", "CO|0,0|0,10|0,20|", 3, "0,0,10,20")]
    [InlineData("line", "RO|0,0|90", 1, "0,0,0,10")]
    [InlineData("line", "RO|0,0|K|90", 2, "0,0,10,10")]
    [InlineData("line", "SC|0,0|2", 1, "0,0,20,0")]
    [InlineData("line", "SC|0,0|K|2", 2, "0,0,20,0")]
    [InlineData("line", "SC|0,0|B|10|30", 1, "0,0,30,0")]
    [InlineData("line", "SC|0,0|B|0|10|30", 1, "0,0,30,0")]
    [InlineData("line", "MI|0,5|10,5|J", 1, "0,10,10,10")]
    [InlineData("line", "MI|0,5|10,5|N", 2, "0,0,10,10")]
    [InlineData("line", "MI|0,5|10,5|", 2, "0,0,10,10")]
    [InlineData("line", "AR|R|2|3|10|20", 6, "0,0,50,10")]
    [InlineData("line", "AR||||15|", 6, "0,0,50,15")]
    [InlineData("line", "AR|P|0,0|4|360", 4, "-10,-10,10,10")]
    [InlineData("line", "E", 0, "leer")]
    [InlineData("rect", "X", 4, "0,0,10,10")]
    [InlineData("two", "J", 1, "0,0,10,10")]
    public void Modify_commands_on_a_selection(string setup, string script, int count, string extents)
    {
        var (w, v) = Start();
        Setup(v, setup);
        Cad.Key(w, PhysicalKey.A, RawInputModifiers.Control);
        Cad.Type(w, v, script);
        Assert.Null(Ui.Ed(v).Active);
        Assert.Equal(count, Cad.Doc(v).Entities.Count);
        Assert.Equal(extents, Cad.Ext(v));
        Assert.Empty(Ui.Ed(v).Selection);
        // Explode must turn the outline into LineEnt pieces, and join must turn the two lines into
        // a PolyEnt.
        if (setup != "line") Assert.IsType(setup == "rect" ? typeof(LineEnt) : typeof(PolyEnt), Cad.Doc(v).Entities[0]);
    }

    [AvaloniaFact]
    public void Modify_selecting_first_and_locked_layer_refused()
    {
        var (w, v) = Start();
        Cad.Line(v, 0, 0, 10, 0);
        // M with nothing selected asks for objects; the click picks the line, the empty line ends
        // the selection, and 0,0 to 0,10 moves it up by 10.
        Cad.Type(w, v, "M");
        Cad.Click(w, v, 5, 0);
        Cad.Type(w, v, "|0,0|0,10");
        Assert.Equal("0,10,10,10", Cad.Ext(v));
        Cad.Type(w, v, "E");
        Cad.Drag(w, v, (-5, 5), (15, 15));
        Assert.Single(Ui.Ed(v).Selection);
        Cad.Type(w, v, "");
        Assert.Empty(Cad.Doc(v).Entities);

        var l = Cad.Line(v, 0, 0, 10, 0);
        Cad.Key(w, PhysicalKey.A, RawInputModifiers.Control);
        // The layer is locked directly on the model. M then refuses to start with the locked
        // selection, and a later click on the line reports the lock and selects nothing.
        Cad.Doc(v).FindLayer("Kontur")!.Locked = true;
        Cad.Type(w, v, "M");
        Assert.Null(Ui.Ed(v).Active);
        Assert.True(Cad.Said(v, "Die gewählten Objekte liegen auf gesperrten Layern."));
        Cad.Key(w, PhysicalKey.Escape);
        Cad.Click(w, v, 5, 0);
        Assert.True(Cad.Said(v, "Layer „Kontur“ ist gesperrt."));
        Assert.Empty(Ui.Ed(v).Selection);
    }

    [AvaloniaFact]
    public void Offset_remembers_its_distance()
    {
        var (w, v) = Start();
        Cad.Line(v, 0, 0, 20, 0);
        // Offset 5: the line is picked at (10,0) and the side at (10,20), which gives y 5. The
        // empty line ends the command and O starts it again, showing <5> as the default, so the
        // next Enter reuses 5 and offsets the y 5 line to y 10.
        Cad.Type(w, v, "O|5");
        Cad.Click(w, v, 10, 0);
        Cad.Click(w, v, 10, 20);
        Cad.Type(w, v, "|O");
        Assert.Contains("<5>", Ui.Ed(v).Active!.FullPrompt);
        Cad.Type(w, v, "");
        Cad.Click(w, v, 10, 5);
        Cad.Click(w, v, 10, 30);
        Cad.Type(w, v, "");
        Assert.Equal(new[] { 0.0, 5, 10 }, Cad.Doc(v).Entities.Cast<LineEnt>().Select(l => l.A.Y));
    }

    [AvaloniaTheory]
    [InlineData("TR", 15, 0, "0,0,10,0")]
    [InlineData("EX", 4, 0, "0,0,10,0")]
    public void Trim_and_extend_by_click(string cmd, double x, double y, string first)
    {
        var (w, v) = Start();
        // For TR the 20-long line is cut at the upright line at x 10, and the click at 15 removes
        // the right part. For EX the 5-long line, clicked at 4 near its end, grows to x 10. Either
        // way the first line ends as 0..10.
        var l = Cad.Line(v, 0, 0, cmd == "TR" ? 20 : 5, 0);
        Cad.Line(v, 10, -5, 10, 5);
        Cad.Type(w, v, cmd);
        Cad.Click(w, v, x, y);
        Cad.Type(w, v, "");
        Assert.Equal(first, Cad.Box(Cad.Doc(v).Entities[0].Bounds()));
        Assert.Equal(2, Cad.Doc(v).Entities.Count);
    }

    [AvaloniaTheory]
    [InlineData("F|R|0", 2, "ArcEnt:0")]
    [InlineData("F|R|2", 3, "ArcEnt:1")]
    [InlineData("CHA|A|2|2", 3, "LineEnt:3")]
    public void Fillet_and_chamfer_two_picked_lines(string script, int count, string kind)
    {
        var (w, v) = Start();
        Cad.Line(v, 0, 0, 10, 0);
        Cad.Line(v, 12, 2, 12, 10);
        Cad.Type(w, v, script);
        Cad.Click(w, v, 5, 0);
        Cad.Click(w, v, 12, 6);
        Cad.Type(w, v, "");
        var es = Cad.Doc(v).Entities;
        Assert.Equal(count, es.Count);
        var k = kind.Split(':');
        Assert.Equal(int.Parse(k[1]), es.Count(e => e.GetType().Name == k[0]));
        Assert.Equal("0,0,12,10", Cad.Ext(v));
        if (count == 2) Assert.Equal(new V2(12, 0), ((LineEnt)es[0]).B);
    }

    [AvaloniaTheory]
    [InlineData("15,0", "0,0,5,0", "15,0,20,0")]
    [InlineData("T", "0,0,5,0", "5,0,20,0")]
    public void Break_at_two_points_or_one(string second, string a, string b)
    {
        // A first pick at 5 and a second point at 15 remove the part between them. "T" gives two
        // pieces that meet at the first pick, 0..5 and 5..20.
        var (w, v) = Start();
        Cad.Line(v, 0, 0, 20, 0);
        Cad.Type(w, v, "BR");
        Cad.Click(w, v, 5, 0);
        Cad.Type(w, v, second);
        Assert.Equal(new[] { a, b }, Cad.Doc(v).Entities.Select(e => Cad.Box(e.Bounds())));
    }

    // ---- Dimensions and measuring --------------------------------------------

    [AvaloniaTheory]
    [InlineData("DLI|0,0|10,5", DimKind.Linear, "", "5,10")]
    [InlineData("DLI|", DimKind.Linear, "5,-20", "5,-30")]
    [InlineData("DAL|0,0|10,10", DimKind.Aligned, "", "0,10")]
    [InlineData("DRA", DimKind.Radius, "55,0", "60,10")]
    [InlineData("DDI", DimKind.Diameter, "55,0", "60,10")]
    [InlineData("DAN", DimKind.Angular, "5,-20;0,-15", "5,-15")]
    public void Dimensions_go_on_the_dimension_layer(string script, DimKind kind, string clicks, string place)
    {
        // Setup: a circle of radius 5 at (50,0), and two lines meeting at (0,-20). "DLI|" is Enter
        // alone, which lets a click on (5,-20) pick the lower line as the two points. DRA on the
        // circle gives points 5 apart, and DAN on both lines has the corner (0,-20) as P1. Every
        // dimension goes on "Bemaßung".
        var (w, v) = Start();
        Cad.Add(v, new CircleEnt(new V2(50, 0), 5));
        Cad.Line(v, 0, -20, 10, -20);
        Cad.Line(v, 0, -20, 0, -10);
        Cad.Type(w, v, script);
        foreach (var xy in clicks.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(',').Select(double.Parse).ToArray()))
            Cad.Click(w, v, xy[0], xy[1]);
        Cad.Type(w, v, place);
        var d = Assert.Single(Cad.Doc(v).Entities.OfType<DimEnt>());
        Assert.Equal((kind, "Bemaßung"), (d.Type, d.Layer));
        Assert.Null(Ui.Ed(v).Active);
        if (kind == DimKind.Radius) Assert.Equal(5, d.P1.DistanceTo(d.P2), 6);
        if (kind == DimKind.Angular) Assert.Equal(new V2(0, -20), d.P1);
        if (clicks == "5,-20") Assert.Equal((new V2(0, -20), new V2(10, -20)), (d.P1, d.P2));
    }

    [AvaloniaTheory]
    [InlineData("DI|1,1|4,5", "Abstand = 5   ΔX = 3   ΔY = 4")]
    [InlineData("AA|0,0|10,0|10,10|", "Fläche = 50")]
    [InlineData("AA|O", "Fläche = 78,5398")]
    [InlineData("ID|3,4", "X = 3   Y = 4")]
    public void Measure_answers_in_the_history(string script, string answer)
    {
        var (w, v) = Start();
        Cad.Add(v, new CircleEnt(new V2(50, 0), 5));
        Cad.Type(w, v, script);
        if (script.EndsWith("O")) Cad.Click(w, v, 55, 0);
        Assert.True(Cad.Said(v, answer), string.Join("\n", Ui.History(v)));
        // Measuring adds no entity; only the circle is left in the drawing.
        Assert.Single(Cad.Doc(v).Entities);
    }
}
