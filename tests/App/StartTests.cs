/*
 * Headless tests of the main window and its view: the default drawing and wide layout on start, a
 * typed line command, an unknown command, opening a file given at start, switching between compact
 * and wide layouts, and the prompt on closing with unsaved changes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;

namespace VectorSlate.Tests.App;

/// <summary>Issue 5: the view starts, joins its parts and runs typed commands.</summary>
public class StartTests
{
    [AvaloniaFact]
    public void View_starts_with_the_default_drawing_its_layers_and_the_wide_layout()
    {
        var (w, v) = Ui.Start();
        var doc = Ui.Ed(v).Doc;
        // Layer names must match the default drawing in order, and the new drawing holds no
        // entities.
        Assert.Equal(Drawing.CreateDefault().Layers.Select(l => l.Name), doc.Layers.Select(l => l.Name));
        Assert.Empty(doc.Entities);
        Assert.Equal("Zeichnung1.dxf – VectorSlate", w.Title);
        // Wide layout: tab strip, layer rows in the side panel and the command line are shown.
        var tabs = Ui.Field<StackPanel>(v, "_tabStrip").Children.OfType<RadioButton>().Select(r => (string?)r.Content);
        // Exactly these five tab labels are expected, in this order. The layer panel holds one row
        // per layer.
        Assert.Equal(new[] { "Datei", "Start", "Ändern", "Bemaßung", "Ansicht" }, tabs);
        Assert.Equal(doc.Layers.Count, Ui.Field<StackPanel>(v, "_layers").Children.Count);
        Assert.True(Ui.Field<TextBox>(v, "_cmd").IsEffectivelyVisible);
        Assert.Equal("Befehl:", Ui.Field<TextBlock>(v, "_prompt").Text);
    }

    [AvaloniaFact]
    public void Typed_line_command_adds_the_line_and_marks_the_drawing_changed()
    {
        var (w, v) = Ui.Start();
        // "L" starts the line command. Two points and then an empty entry finish it.
        Ui.Type(w, v, "L");
        Assert.StartsWith("Linie", Ui.Field<TextBlock>(v, "_prompt").Text);
        Ui.Type(w, v, "0,0");
        Ui.Type(w, v, "100,0");
        Ui.Type(w, v, "");
        var line = Assert.IsType<LineEnt>(Assert.Single(Ui.Ed(v).Doc.Entities));
        // The end point's X is compared at nine decimal places.
        Assert.Equal(100, line.B.X, 9);
        // After the command ends no command stays active, and the change shows both as the title
        // prefix and as the dirty dot.
        Assert.Null(Ui.Ed(v).Active);
        Assert.StartsWith("● ", w.Title);
        Assert.True(Ui.Field<Avalonia.Controls.Border>(v, "_dirtyDot").IsVisible);
    }

    [AvaloniaFact]
    public void Unknown_command_is_answered_in_the_history()
    {
        var (w, v) = Ui.Start();
        Ui.Type(w, v, "QQQ");
        // The answer quotes the unknown input, and nothing is added to the drawing.
        Assert.Contains(Ui.History(v), l => l.Contains("Unbekannter Befehl „QQQ“"));
        Assert.Empty(Ui.Ed(v).Doc.Entities);
    }

    [AvaloniaFact]
    public void Startup_file_is_opened()
    {
        var d = Drawing.CreateDefault();
        d.Entities.Add(new LineEnt(new(0, 0), new(5, 5)) { Layer = "Kontur" });
        var path = Path.Combine(TestApp.Home, "start.dxf");
        // The drawing is saved with DxfIO first, so the view opens a real file from disk. Its name
        // then appears in the title and in the history.
        DxfIO.Save(d, path);
        var (w, v) = Ui.Start(path);
        Ui.Pump(10);
        Assert.Single(Ui.Ed(v).Doc.Entities);
        Assert.Equal("start.dxf – VectorSlate", w.Title);
        Assert.Contains(Ui.History(v), l => l.StartsWith("Geöffnet: start.dxf"));
    }

    [AvaloniaFact]
    public void Narrow_window_switches_to_the_compact_layout_and_back()
    {
        // A 500 px window is expected to start in the compact layout with a filled category strip.
        // Widening it to 1400 switches back and shows the command line again.
        var (w, v) = Ui.Start(width: 500);
        Assert.True(Ui.Field<bool>(v, "_compact"));
        Assert.NotEmpty(Ui.Field<StackPanel>(v, "_catStrip").Children);
        w.Width = 1400;
        Ui.Pump();
        Assert.False(Ui.Field<bool>(v, "_compact"));
        Assert.True(Ui.Field<TextBox>(v, "_cmd").IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void Closing_with_unsaved_changes_asks_first_and_keeps_the_window_size()
    {
        var (w, v) = Ui.Start();
        // Drawing one line makes the document unsaved, so closing must ask first.
        Ui.Type(w, v, "L"); Ui.Type(w, v, "0,0"); Ui.Type(w, v, "10,0"); Ui.Type(w, v, "");
        w.Width = 1234;
        Ui.Pump();
        // The first close is held back by a dialog. Cancelling it keeps the window open.
        w.Close();
        Ui.Pump();
        Assert.True(w.IsVisible);
        var dialogs = Ui.Field<Neo.Ui.DialogHost>(v, "Dialogs");
        Assert.True(dialogs.HasOpenDialog);
        dialogs.CancelTop();
        Ui.Pump();
        Assert.True(w.IsVisible);
        w.Close();
        Ui.Pump();
        var discard = dialogs.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == "Nicht speichern");
        // Raising ClickEvent directly acts as a press on "Nicht speichern". The window then
        // closes, and the width set before closing is expected in the saved settings.
        discard.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Ui.Pump(10);
        Assert.False(w.IsVisible);
        Assert.Equal(1234, VectorSlate.App.VectorSlateApp.Settings.WindowWidth);
    }
}
