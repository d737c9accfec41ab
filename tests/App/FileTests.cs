/*
 * Exercises file handling end to end through a started MainView: new, open from the argument, the
 * picker, a drop and the recent list, save and save-as, the recovery copy and the export dialog.
 * Test DXF files are written into one temporary directory. Start, Save and Until pump the UI
 * thread until the view's history gains a German status line or a dialog opens, because the file
 * work completes asynchronously. Dialogs are answered through DialogHost.Instance by button text.
 * The Picker proxy replaces the storage provider, so the open and save pickers return a path
 * chosen by the test without a real file chooser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Neo.Ui;
using VectorSlate.App;
using VectorSlate.App.Services;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using Xunit;

namespace VectorSlate.Tests.App;

/// <summary>New, open, save, recent, recovery, drop and the export dialog, through the real MainView.</summary>
public class FileTests
{
    /// <summary>
    /// Created once when the class is first used. The tests choose their own file names inside it.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("vectorslate-files").FullName;
    static string In(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// Writes a default drawing with the given number of horizontal lines, 10 units apart, and
    /// returns its full path. For example, lines = 2 gives (0,0)-(100,0) and (0,10)-(100,10). With
    /// lines = 0 the file holds no objects.
    /// </summary>
    static string Dxf(string name, int lines)
    {
        var d = Drawing.CreateDefault();
        for (int i = 0; i < lines; i++) d.Add(new LineEnt(new V2(0, i * 10), new V2(100, i * 10)));
        DxfIO.Save(d, In(name));
        return In(name);
    }

    /// <summary>Runs the UI thread until the awaited file work is done (or 3 s have passed).</summary>
    static void Until(Func<bool> done)
    {
        // On timeout the loop just returns, so the assertion that follows reports the failure.
        for (int i = 0; i < 300 && !done(); i++) Ui.Pump(1);
    }

    /// <summary>
    /// Matches by prefix, so a line such as "Geöffnet: name – n Objekte" counts for "Geöffnet".
    /// </summary>
    static bool Said(MainView v, string start) => Ui.History(v).Any(l => l.StartsWith(start));

    /// <summary>Starts the program with a file argument and waits until it is read.</summary>
    static (Window, MainView) Start(string path)
    {
        var (w, v) = Ui.Start(file: path);
        // A failed read shows a dialog instead of the "Geöffnet" line, so either one ends the
        // wait.
        Until(() => Said(v, "Geöffnet") || Dialogs.HasOpenDialog);
        return (w, v);
    }

    /// <summary>Ctrl+S (with Shift: save as) and waits until it is saved or a message is shown.</summary>
    static void Save(Window w, MainView v, RawInputModifiers m = RawInputModifiers.Control)
    {
        // The existing "Gespeichert" lines are counted first. A second save in the same test then
        // waits for a new line instead of stopping at the earlier one.
        int n = Ui.History(v).Count(l => l.StartsWith("Gespeichert"));
        Key(w, v, PhysicalKey.S, m);
        Until(() => Ui.History(v).Count(l => l.StartsWith("Gespeichert")) > n || Dialogs.HasOpenDialog);
    }

    static int Count(string path) => DxfIO.Load(path).Drawing.Entities.Count;

    static void Key(Window w, MainView v, PhysicalKey k, RawInputModifiers m = RawInputModifiers.Control)
    {
        // Focus goes to the command box first, so the key press starts from a focused element
        // inside the view.
        Ui.Field<TextBox>(v, "_cmd").Focus();
        w.KeyPressQwerty(k, m);
        Ui.Pump();
    }

    /// <summary>Draws one line, which leaves unsaved changes.</summary>
    static void DrawLine(Window w, MainView v)
    {
        // "L" starts the line command, the two points make one segment, and the empty entry ends
        // the command.
        foreach (var s in new[] { "L", "0,0", "50,50", "" }) Ui.Type(w, v, s);
    }

    /// <summary>
    /// The host the running view uses; its last child is the open dialog.
    /// </summary>
    static DialogHost Dialogs => DialogHost.Instance!;

    static void Answer(string button)
    {
        // Single throws when no button, or more than one button, in the top dialog carries this
        // text, so a missing dialog fails right here.
        Dialogs.Children[^1].GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Several pumps let the work queued by the button's handler run before the test inspects
        // the view.
        Ui.Pump(6);
    }

    static string DialogText() => string.Join("\n", Dialogs.Children[^1].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>
    /// The visibility of this dot is read as the unsaved-changes flag.
    /// </summary>
    static bool Dirty(MainView v) => Ui.Field<Border>(v, "_dirtyDot").IsVisible;

    /// <summary>A view left with unsaved changes would write the recovery copy into later tests after 2 minutes.</summary>
    static void NoAutosave(MainView v) => Ui.Field<DispatcherTimer>(v, "_autosave").Stop();

    [AvaloniaTheory]
    [InlineData("Nicht speichern", true)]
    [InlineData("Abbrechen", false)]
    public void New_asks_about_unsaved_changes_then_gives_the_default_drawing(string answer, bool renewed)
    {
        // "Nicht speichern" replaces the drawing with a default one that has no objects and the
        // standard layers. "Abbrechen" keeps the drawn line and the unsaved state. Autosave is
        // stopped in both cases.
        var (w, v) = Ui.Start();
        DrawLine(w, v);
        Key(w, v, PhysicalKey.N);
        Assert.Contains("Änderungen speichern?", DialogText());
        Answer(answer);
        var doc = Ui.Ed(v).Doc;
        Assert.Equal(renewed ? 0 : 1, doc.Entities.Count);
        Assert.Equal(!renewed, Dirty(v));
        NoAutosave(v);
        // Layer "0" is filtered out, and the remaining names must appear in exactly this order.
        if (renewed)
            Assert.Equal(new[] { "Kontur", "Verdeckt", "Mittellinien", "Bemaßung", "Schraffur", "Text", "Hilfslinien" },
                doc.Layers.Select(l => l.Name).Where(n => n != "0"));
    }

    // R12 (AC1009) goes through LegacyReader; XLINE is not read and is reported as skipped.
    const string R12 = "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1009\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" +
        "0\nLINE\n8\nKontur\n10\n0\n20\n0\n11\n10\n21\n5\n0\nCIRCLE\n8\n0\n10\n0\n20\n0\n40\n3\n0\nXLINE\n8\n0\n0\nENDSEC\n0\nEOF\n";

    [AvaloniaTheory]
    [InlineData("neu", "2 Objekte", "DXF AutoCad2000", null)]
    [InlineData("r12", "2 Objekte", "DXF AutoCad12", "1 Element(e) wurden übersprungen.")]
    [InlineData("kaputt", null, null, "konnte nicht geöffnet werden")]
    public void Open_from_the_file_argument_reports_what_was_read(string kind, string? objects, string? version, string? note)
    {
        // Only "neu" is written through Dxf. The other two paths are filled with raw text below.
        string path = kind == "neu" ? Dxf("neu.dxf", 2) : In(kind + ".dxf");
        if (kind == "r12") File.WriteAllText(path, R12);
        if (kind == "kaputt") File.WriteAllText(path, "das ist keine Zeichnung");
        var (_, v) = Start(path);
        var history = string.Join("\n", Ui.History(v));
        if (objects == null)
        {
            // The unreadable file leaves an error dialog and an empty drawing, and the checks for
            // history and the recent list are skipped.
            Assert.Contains(note!, DialogText());
            Assert.Empty(Ui.Ed(v).Doc.Entities);
            return;
        }
        // For a readable file the history names the file, the object count and the version. The
        // path becomes the newest recent entry, and the title shows the file name.
        Assert.Contains($"Geöffnet: {kind}.dxf – {objects}", history);
        Assert.Contains(version!, history);
        if (note != null) Assert.Contains(note, history);
        Assert.Equal(path, VectorSlateApp.Settings.Recent[0].Path);
        Assert.Equal(kind + ".dxf", Ui.Field<TextBlock>(v, "_titleText").Text);
    }

    [AvaloniaFact]
    public void Open_with_Ctrl_O_goes_through_the_picker_filtered_to_DXF()
    {
        // The storage provider is replaced for the test's duration, and disposing restores the
        // previous locator scope.
        using var _ = Picker.Install(out var picker);
        var (w, v) = Ui.Start();
        // Next is set before Ctrl+O, so the proxy's open picker answers with this file.
        picker.Next = Dxf("picked.dxf", 3);
        Key(w, v, PhysicalKey.O);
        Until(() => Said(v, "Geöffnet"));
        // The options the view passed to the picker were recorded in Opened, so the filter can be
        // checked afterwards.
        Assert.Contains("*.dxf", picker.Opened!.FileTypeFilter![0].Patterns!);
        Assert.Equal(3, Ui.Ed(v).Doc.Entities.Count);
        Assert.Equal(picker.Next, VectorSlateApp.Settings.Recent[0].Path);
    }

    [AvaloniaFact]
    public async Task Dropping_a_dxf_on_the_window_opens_it()
    {
        var (w, v) = Ui.Start();
        // The path is turned into an IStorageFile, which is what a dropped item carries.
        var file = await w.StorageProvider.TryGetFileFromPathAsync(Dxf("gezogen.dxf", 4));
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file!));
        // The drop event is raised directly on the view at (200, 200), with no drag-over step
        // before it.
        v.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, v, new Point(200, 200), KeyModifiers.None));
        Until(() => Said(v, "Geöffnet"));
        Assert.Equal(4, Ui.Ed(v).Doc.Entities.Count);
        Assert.Equal("gezogen.dxf", Ui.Field<TextBlock>(v, "_titleText").Text);
    }

    [AvaloniaFact]
    public void Recent_entry_in_the_backstage_opens_and_missing_files_are_not_listed()
    {
        string gone = Dxf("weg.dxf", 1), kept = Dxf("zuletzt.dxf", 5);
        // weg.dxf is added last and so becomes the newest entry. Its file is then deleted, so the
        // backstage must leave it out.
        VectorSlateApp.Settings.AddRecent(new RecentFile { Name = "zuletzt.dxf", Path = kept });
        VectorSlateApp.Settings.AddRecent(new RecentFile { Name = "weg.dxf", Path = gone });
        File.Delete(gone);
        var (_, v) = Ui.Start();
        // ShowBackstage is non-public, so it is called through reflection to open the file menu
        // directly.
        typeof(MainView).GetMethod("ShowBackstage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(v, null);
        // Rows are the buttons whose texts include either file name; only the file that still
        // exists may appear.
        var rows = Ui.Field<Panel>(v, "_backstage").GetLogicalDescendants().OfType<Button>()
            .Where(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text is "zuletzt.dxf" or "weg.dxf")).ToList();
        Assert.Single(rows);
        rows[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => Said(v, "Geöffnet"));
        Assert.Equal(5, Ui.Ed(v).Doc.Entities.Count);
    }

    [Fact]
    public void Recent_list_keeps_the_12_newest()
    {
        var s = new AppSettings { CheckUpdatesOnStartup = false };   // AddRecent saves the settings file
        // This adds 14 distinct paths, then 5.dxf again. The repeat moves to the front instead of
        // being added twice, and the list is cut to 12. Newest first: 5, 13, 12, 11, …, 6, 4, 3,
        // 2, so 0 and 1, the oldest, are gone.
        for (int i = 0; i < 14; i++) s.AddRecent(new RecentFile { Name = $"{i}.dxf", Path = $"/x/{i}.dxf" });
        s.AddRecent(new RecentFile { Name = "5.dxf", Path = "/x/5.dxf" });
        Assert.Equal(12, s.Recent.Count);
        Assert.Equal(new[] { "5", "13", "12", "11" }, s.Recent.Take(4).Select(r => Path.GetFileNameWithoutExtension(r.Path)));
        Assert.DoesNotContain(s.Recent, r => r.Path is "/x/0.dxf" or "/x/1.dxf");
    }

    [AvaloniaFact]
    public void Save_with_Ctrl_S_writes_the_drawing_path_and_clears_the_dirty_dot()
    {
        // The file starts with one line. After drawing one more and saving, the reloaded file
        // holds 2 entities.
        var path = Dxf("speichern.dxf", 1);
        var (w, v) = Start(path);
        DrawLine(w, v);
        Assert.True(Dirty(v));
        // While there are unsaved changes the window title begins with "● ", and it loses this
        // prefix after the save.
        Assert.StartsWith("● speichern.dxf", w.Title);
        Save(w, v);
        Assert.Equal(2, Count(path));
        Assert.False(Dirty(v));
        Assert.StartsWith("speichern.dxf", w.Title);
        // Saving writes a sibling file named path + ".vectorslate-tmp", which must be gone
        // afterwards.
        Assert.False(File.Exists(path + ".vectorslate-tmp"));
    }

    [AvaloniaFact]
    public void Save_that_cannot_be_written_whole_keeps_the_old_file()
    {
        var path = Dxf("halb.dxf", 1);
        var (w, v) = Start(path);
        DrawLine(w, v);
        Directory.CreateDirectory(path + ".vectorslate-tmp");   // the temp file cannot be written
        Save(w, v);
        // After the failed save a dialog reports it, the file on disk still holds its single line,
        // and the view stays unsaved, so autosave is stopped.
        Assert.Contains("Speichern fehlgeschlagen", DialogText());
        Assert.Equal(1, Count(path));
        Assert.True(Dirty(v));
        NoAutosave(v);
    }

    [AvaloniaFact]
    public void Save_as_with_Ctrl_Shift_S_binds_the_drawing_to_the_picked_file()
    {
        using var _ = Picker.Install(out var picker);
        var (w, v) = Ui.Start();
        DrawLine(w, v);
        picker.Next = In("unter.dxf");
        Save(w, v, RawInputModifiers.Control | RawInputModifiers.Shift);
        // A new, unnamed drawing suggests "Zeichnung1.dxf" to the save picker.
        Assert.Equal("Zeichnung1.dxf", picker.Saved!.SuggestedFileName);
        Assert.Equal(1, Count(picker.Next));
        // After save-as the title and the following Ctrl+S use the picked file.
        Assert.StartsWith("unter.dxf", w.Title);
        Assert.False(Dirty(v));
        DrawLine(w, v);
        picker.Next = null;                                   // Ctrl+S now writes the path, no picker
        Save(w, v);
        Assert.Equal(2, Count(In("unter.dxf")));
    }

    /// <summary>
    /// The recovery copy lives in the platform data directory. Its companion text file holds the
    /// drawing's name and then its path, one per line.
    /// </summary>
    static string Recovery => Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.dxf");
    static string RecoveryInfo => Path.ChangeExtension(Recovery, ".txt");

    [AvaloniaFact]
    public void Autosave_writes_the_recovery_copy_and_saving_clears_it()
    {
        var (w, v) = Start(Dxf("auto.dxf", 1));
        var timer = Ui.Field<DispatcherTimer>(v, "_autosave");
        try
        {
            DrawLine(w, v);
            // A 1 ms interval makes the autosave timer fire during the 100 ms main-loop run.
            timer.Interval = TimeSpan.FromMilliseconds(1);
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);   // lets the timer tick
            Assert.Equal(2, Count(Recovery));
            Assert.Equal(new[] { "auto.dxf", In("auto.dxf") }, File.ReadAllLines(RecoveryInfo));
            Save(w, v);
            // A successful save deletes the recovery copy. The finally block deletes it anyway, so
            // no copy leaks into later tests.
            Assert.False(File.Exists(Recovery));
        }
        finally { timer.Stop(); File.Delete(Recovery); }
    }

    [AvaloniaTheory]
    [InlineData("Wiederherstellen")]
    [InlineData("Verwerfen")]
    public void Start_after_a_crash_offers_the_recovery_copy_and_discarding_clears_it(string answer)
    {
        // A recovery copy with one circle, and an info file naming welle.dxf, are planted before
        // start, so the view offers them in a dialog.
        var d = Drawing.CreateDefault();
        d.Add(new CircleEnt(new V2(0, 0), 5));
        Directory.CreateDirectory(Platform.Current.DataDirectory);
        DxfIO.Save(d, Recovery);
        File.WriteAllText(RecoveryInfo, "welle.dxf\n");
        try
        {
            var (w, v) = Ui.Start();
            Assert.Contains("welle.dxf", DialogText());
            Answer(answer);
            bool restored = answer == "Wiederherstellen";
            // Restoring loads the circle, marks the view unsaved and keeps the copy. Discarding
            // leaves an empty drawing and deletes the copy.
            Assert.Equal(restored ? 1 : 0, Ui.Ed(v).Doc.Entities.Count);
            Assert.Equal(restored, Dirty(v));
            Assert.Equal(restored, File.Exists(Recovery));
            if (!restored) return;
            Assert.Equal("welle.dxf", Ui.Field<TextBlock>(v, "_titleText").Text);
            // A new drawing, with saving declined, removes the kept recovery copy.
            Key(w, v, PhysicalKey.N);
            Answer("Nicht speichern");
            Assert.False(File.Exists(Recovery));
        }
        finally { File.Delete(Recovery); }
    }

    [AvaloniaFact]
    public void Hatch_of_a_circle_is_in_the_file_that_Ctrl_S_writes()
    {
        // Zero lines gives an empty drawing file to hatch into.
        var path = Dxf("kreis.dxf", 0);
        var (w, v) = Start(path);
        Cad.Add(v, new CircleEnt(new V2(50, 50), 10));
        Cad.Type(w, v, "H|O");
        // The point (60, 50) lies on the circle of radius 10 around (50, 50).
        Cad.Click(w, v, 60, 50);
        Save(w, v);
        // The saved boundary of the full circle has 2 points with bulge 1 each, that is two
        // half-circle arcs in the DXF bulge convention.
        var loop = Assert.Single(Assert.Single(DxfIO.Load(path).Drawing.Entities.OfType<HatchEnt>()).Loops);
        Assert.Equal("2 Punkte, 1 1", $"{loop.Pts.Count} Punkte, {string.Join(" ", loop.Bulges)}");
    }

    [AvaloniaTheory]
    [InlineData(0, "%PDF")]
    [InlineData(1, "\x89PNG")]
    [InlineData(2, "<?xml")]
    public void Export_dialog_writes_the_file_through_the_save_picker_and_keeps_the_choices(int format, string magic)
    {
        using var _ = Picker.Install(out var picker);
        var (w, v) = Start(Dxf("plan.dxf", 2));
        if (format == 2) Ui.Type(w, v, "PLOT");               // the export command
        else Key(w, v, PhysicalKey.P);
        // The combo boxes are addressed by position: format, paper, orientation, then the area at
        // index 4. The fourth one is left as it is.
        var combos = Dialogs.Children[^1].GetLogicalDescendants().OfType<ComboBox>().ToList();
        combos[0].SelectedIndex = format;
        combos[1].SelectedIndex = 1;                          // A3
        combos[2].SelectedIndex = 1;                          // Hochformat
        combos[4].SelectedIndex = 1;                          // current view
        Dialogs.Children[^1].GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;   // black and white
        picker.Next = In("plan-export." + new[] { "pdf", "png", "svg" }[format]);
        Answer("Speichern");
        Until(() => Said(v, "Exportiert"));
        // The suggested name is the drawing's name with the export extension, for example plan.pdf
        // for format 0.
        Assert.Equal("plan." + new[] { "pdf", "png", "svg" }[format], picker.Saved!.SuggestedFileName);
        Assert.StartsWith(magic, System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(picker.Next)));
        var s = VectorSlateApp.Settings;
        // Paper, orientation and the black-and-white flag are kept in the settings. The next line
        // writes A4, landscape and colour back and saves, so later tests start from those values.
        Assert.Equal(("A3", false, true), (s.Paper, s.Landscape, s.Monochrome));
        s.Paper = "A4"; s.Landscape = true; s.Monochrome = false; s.Save();
    }

    /// <summary>The storage provider windows get while installed: the pickers answer with <see cref="Next"/>
    /// (null = cancelled), as a file of the platform's own kind. IStorageProvider is not implementable in code, so
    /// it is a DispatchProxy.</summary>
    class Picker : System.Reflection.DispatchProxy, IStorageProviderFactory
    {
        public string? Next;
        /// <summary>
        /// The options of the last open and save calls, kept for the assertions.
        /// </summary>
        public FilePickerOpenOptions? Opened;
        public FilePickerSaveOptions? Saved;
        IStorageProvider _real = null!;

        public static IDisposable Install(out Picker p)
        {
            // A plain window's provider is kept to turn paths into real storage files.
            var real = new Window().StorageProvider;
            // Create builds a proxy that implements IStorageProvider and routes its calls to
            // Invoke. The cast through object turns it back into a Picker.
            p = (Picker)(object)Create<IStorageProvider, Picker>();
            p._real = real;
            // AvaloniaLocator's registration members are left out of Avalonia's reference assemblies.
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
            // Entering a locator scope makes the binding below temporary, and disposing the
            // returned scope drops it again.
            var scope = (IDisposable)typeof(AvaloniaLocator).GetMethod("EnterScope", all)!.Invoke(null, null)!;
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", all)!.GetValue(null)!;
            // Bind<IStorageProviderFactory>().ToConstant(p) registers this proxy as the factory
            // that windows ask for their storage provider.
            var bind = locator.GetType().GetMethod("Bind", all)!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            bind.GetType().GetMethod("ToConstant", all)!.MakeGenericMethod(typeof(Picker)).Invoke(bind, [p]);
            return scope;
        }

        /// <summary>
        /// Every top level gets the same proxy, whichever one asks.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => (IStorageProvider)(object)this;

        IStorageFile? File()
        {
            if (Next == null) return null;
            // The answer path must exist for TryGetFileFromPathAsync to yield a file. A missing
            // file is therefore created empty first, so a save target starts empty.
            if (!System.IO.File.Exists(Next)) System.IO.File.WriteAllBytes(Next, []);
            return _real.TryGetFileFromPathAsync(Next).Result;
        }

        /// <summary>
        /// Calls are dispatched by member name. Both capability getters report true. Open records
        /// its options and returns a one-file list or an empty one, and save records its options
        /// and returns the file or null. Any other member throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? m, object?[]? a) => m!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
                (Opened = (FilePickerOpenOptions)a![0]!) != null && File() is { } f ? [f] : []),
            "SaveFilePickerAsync" => Task.FromResult((Saved = (FilePickerSaveOptions)a![0]!) != null ? File() : null),
            _ => throw new NotSupportedException(m.Name),
        };
    }
}
