/*
 * Builds the ribbon controls and routes user input into the editor `_ed` and the drawing `Canvas`:
 * ribbon buttons, the typed command line `_cmd`, keyboard shortcuts, canvas context menus, file
 * drops and back navigation. Commands that carry a factory start an interactive tool through
 * `_ed.Run`, and the rest are dispatched by id. The aid toggles write each change to both the
 * canvas and `_settings` and register their buttons in `_toggles`, so `RefreshToggles` can resync
 * every checked state after a change, including one made by an F-key. Printable keystrokes typed
 * outside text boxes are redirected into `_cmd`. A submitted line is either fed to the active tool
 * or looked up as a new command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Text.Json;
using VectorSlate.App.Services;
using VectorSlate.App.Views;
using VectorSlate.Core.Model;
using Material.Icons;
using VectorSlate.App.Tools;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    // ---- ribbon builders ----

    static Control Ribbon(params Control[] groups)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // A one-pixel separator is placed between neighbouring groups only, so n groups produce
        // n−1 separators and none at either end.
        for (var i = 0; i < groups.Length; i++)
        {
            if (i > 0)
            {
                var sep = new Border { Width = 1, Margin = new Thickness(6, 4) };
                // The separator colour is bound to the "Line" resource observable instead of being
                // read once, so it follows later resource changes.
                sep.Bind(Border.BackgroundProperty, sep.GetResourceObservable("Line"));
                row.Children.Add(sep);
            }
            row.Children.Add(groups[i]);
        }
        // The finished row is handed to `Neo.Ui.UiKit.HScroll` before it is returned.
        return Neo.Ui.UiKit.HScroll(row);
    }

    static Control Group(string title, params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var c in items) row.Children.Add(c);

        // The star row holds the buttons and the auto row sizes to the small muted caption, which
        // keeps the title under the group.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(row);
        var t = new TextBlock { Text = title, FontSize = 10.5 };
        t.Classes.Add("mute");
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.Margin = new Thickness(0, 1, 0, 0);
        Grid.SetRow(t, 1);
        grid.Children.Add(t);
        return grid;
    }

    Button Big(string id)
    {
        // Resolves the shared command definition so the ribbon button and the typed command run
        // through the same `RunCommand` path.
        var cmd = Commands.Get(id);
        return BigAction(cmd.Icon, cmd.Title, cmd.Tip, () => RunCommand(cmd));
    }

    static Button BigAction(MaterialIconKind icon, string label, string tip, Action click)
    {
        var b = Neo.Ui.UiKit.Tool(icon, tip, click, label, vertical: true);
        b.MinWidth = 58;
        b.Padding = new Thickness(6, 4);
        return b;
    }

    ToggleButton BigToggle(MaterialIconKind icon, string label, string tip, Func<bool> get, Action<bool> set)
    {
        var b = new ToggleButton { Content = Neo.Ui.UiKit.IconLabel(icon, label), MinWidth = 58, Padding = new Thickness(6, 4) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        // The initial checked state is read once here. After that, only `RefreshToggles` re-reads
        // the getter.
        b.IsChecked = get();
        // `set` receives the button's IsChecked after the click. A null value is treated as false.
        b.Click += (_, _) => set(b.IsChecked == true);
        return b;
    }

    Control AidToggles(bool compact, bool vertical = false)
    {
        // The vertical layout uses tighter spacing and leaves out the snap-settings button.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = vertical ? 1 : 2 };
        T(MaterialIconKind.Grid, "Raster", "Raster anzeigen (F7)",
            () => Canvas.GridOn, v => { Canvas.GridOn = _settings.GridOn = v; RefreshToggles(); });
        T(MaterialIconKind.Magnet, "Fang", "Auf das Fangraster einrasten (F9)",
            () => Canvas.SnapOn, v => { Canvas.SnapOn = _settings.SnapOn = v; RefreshToggles(); });
        // Ortho and Polar exclude each other. Switching one on clears the other on the canvas and
        // in the settings, and then refreshes so the other button unchecks.
        T(MaterialIconKind.MotionPlayOutline, "Ortho", "Nur waagrecht/senkrecht (F8)",
            () => Canvas.OrthoOn, v =>
            {
                Canvas.OrthoOn = _settings.OrthoOn = v;
                if (v) { Canvas.PolarOn = _settings.PolarOn = false; RefreshToggles(); }
            });
        // The tooltip captures `Canvas.PolarStep` when the ribbon is built, so it shows the step
        // value from that moment.
        T(MaterialIconKind.AngleAcute, "Polar", $"Polarfang in {Canvas.PolarStep:0}°-Schritten (F10)",
            () => Canvas.PolarOn, v =>
            {
                Canvas.PolarOn = _settings.PolarOn = v;
                if (v) { Canvas.OrthoOn = _settings.OrthoOn = false; RefreshToggles(); }
            });
        T(MaterialIconKind.VectorPointSelect, "OFang", "Objektfang: End-, Mittel-, Schnittpunkte … (F3)",
            () => Canvas.OsnapOn, v => { Canvas.OsnapOn = _settings.OsnapOn = v; RefreshToggles(); });
        T(MaterialIconKind.FormatLineWeight, "LST", "Linienstärken anzeigen",
            () => Canvas.ShowLineweights, v => { Canvas.ShowLineweights = _settings.ShowLineweights = v; Canvas.InvalidateVisual(); RefreshToggles(); });
        if (!vertical)
        {
            var more = SmallTool(MaterialIconKind.TuneVariant, "Objektfang-Arten und Polarwinkel", () => SnapSettingsAsync());
            p.Children.Add(more);
        }
        return p;

        // Each toggle is recorded together with its getter, which is the list `RefreshToggles`
        // walks.
        void T(MaterialIconKind icon, string label, string tip, Func<bool> get, Action<bool> set)
        {
            var b = BigToggle(icon, label, tip, get, set);
            _toggles.Add((b, get));
            p.Children.Add(b);
        }
    }

    void RefreshToggles()
    {
        // Re-reads every registered getter, so buttons match state that was changed elsewhere,
        // such as by F7–F10 or by the Ortho/Polar exclusion.
        foreach (var (btn, get) in _toggles) btn.IsChecked = get();
    }

    // ---- command handling ----

    void RunCommand(CommandDef c)
    {
        // A factory means an interactive tool. Running it changes the cursor, and focus moves to
        // the canvas except in compact mode.
        if (c.Factory != null)
        {
            _ed.Run(c.Factory);
            Canvas.UpdateCursor();
            if (!_compact) Canvas.Focus();
            return;
        }
        // Commands without a factory are matched by id. Any id not listed here does nothing.
        switch (c.Id)
        {
            case "zoomext": Canvas.ZoomExtents(); break;
            case "zoomwin": Canvas.ArmZoomWindow(); break;
            // Dialog and export tasks are started without awaiting them, so this method returns
            // immediately.
            case "layers": _ = LayerDialogAsync(); break;
            case "undo": _ed.Undo(); break;
            case "redo": _ed.Redo(); break;
            case "selectall": _ed.SelectAll(); break;
            case "export": _ = ExportAsync(); break;
            case "settings": _ = DrawingSettingsAsync(false); break;
        }
    }

    void Paste()
    {
        if (_ed.Clipboard.Count == 0) { Say("Die Zwischenablage ist leer.", warn: true); return; }
        // Each clipboard entity is cloned, so the paste tool works on fresh copies and the
        // clipboard can be pasted again.
        var items = _ed.Clipboard.Select(e => e.Clone()).ToList();
        _ed.Run(() => new PasteTool(items));
    }

    void SubmitCommandLine()
    {
        var raw = _cmd.Text ?? "";
        // The box is cleared before the text is processed, so the next keystroke starts a fresh
        // line.
        _cmd.Text = "";
        // Only non-blank lines enter the history, and they are stored trimmed. The position resets
        // to Count, one past the newest entry, so the next Up shows the latest line.
        if (raw.Trim().Length > 0) { _cmdHistory.Add(raw.Trim()); _cmdHistoryPos = _cmdHistory.Count; }

        // While a tool is running, the raw text goes to that tool, even when it is empty. The echo
        // shows an empty entry as ↵.
        if (_ed.Active != null)
        {
            Say("> " + (raw.Length == 0 ? "↵" : raw), false);
            _ed.Input(raw);
            Canvas.UpdateCursor();
            return;
        }
        // An empty line with no active tool repeats the last command, or prints a hint if nothing
        // can be repeated.
        if (raw.Trim().Length == 0)
        {
            if (!_ed.RepeatLast()) Say("Befehl eingeben, z. B. L (Linie), C (Kreis), TR (Stutzen).", false);
            return;
        }
        var cmd = Commands.Find(raw);
        if (cmd == null) { Say($"Unbekannter Befehl „{raw.Trim()}“. Hilfe: Datei → Befehle.", warn: true); return; }
        RunCommand(cmd);
    }

    void OnCmdKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                SubmitCommandLine();
                e.Handled = true;
                break;
            // Space submits like Enter while the text has no space yet, unless the active tool
            // expects `InputKind.None`. With no tool, `null != None` holds, so typing "L" and then
            // Space starts the command.
            case Key.Space:
                if (!(_cmd.Text ?? "").Contains(' ') && _ed.Active?.Expect != InputKind.None)
                {
                    SubmitCommandLine();
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                // The first Escape only clears typed text. A second Escape cancels the tool or
                // clears the selection.
                if ((_cmd.Text ?? "").Length > 0) _cmd.Text = "";
                else EscapeAction();
                e.Handled = true;
                break;
            case Key.Up:
                if (_cmdHistory.Count > 0)
                {
                    // Up steps back and stops at index 0. With three entries and the position at
                    // 3, Up shows entry 2.
                    _cmdHistoryPos = Math.Max(0, _cmdHistoryPos - 1);
                    _cmd.Text = _cmdHistory[_cmdHistoryPos];
                    _cmd.CaretIndex = _cmd.Text.Length;
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (_cmdHistory.Count > 0)
                {
                    // Down can move to Count, which shows an empty line after the newest entry.
                    _cmdHistoryPos = Math.Min(_cmdHistory.Count, _cmdHistoryPos + 1);
                    _cmd.Text = _cmdHistoryPos < _cmdHistory.Count ? _cmdHistory[_cmdHistoryPos] : "";
                    _cmd.CaretIndex = _cmd.Text.Length;
                    e.Handled = true;
                }
                break;
        }
    }

    void EscapeAction()
    {
        if (_ed.Active != null) _ed.Cancel();
        else _ed.ClearSelection();
        Canvas.UpdateCursor();
    }

    // Wer einfach loslegt, tippt einen Befehl – unabhängig vom Fokus.
    void OnPreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // Redirection is skipped in compact mode, while a dialog or the backstage is open, and for
        // typing aimed at any TextBox.
        if (_compact || Dialogs.HasOpenDialog || _backstage.IsVisible) return;
        if (e.Source is TextBox) return;
        if (string.IsNullOrEmpty(e.Text)) return;
        // A command line without a parent is not in the layout, so there is nothing to focus.
        if (_cmd.Parent == null) return;
        var ch = e.Text[0];
        if (char.IsControl(ch)) return;
        // Space is left alone because the key handlers treat Space as submit.
        if (ch == ' ') return;
        _cmd.Focus();
        // The first character is appended and focus moves to the command line, so the rest of the
        // typing lands there directly.
        _cmd.Text = _cmd.Text + e.Text;
        _cmd.CaretIndex = _cmd.Text.Length;
        e.Handled = true;
    }

    void OnPreviewKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // While a dialog is open, every key goes to the dialog.
        if (Dialogs.HasOpenDialog) return;

        // Meta counts as Ctrl, so the Command-key shortcuts on macOS match.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // The backstage takes only Escape, which closes it. All other shortcuts are ignored there.
        if (_backstage.IsVisible)
        {
            if (e.Key == Key.Escape) { HideBackstage(); e.Handled = true; }
            return;
        }

        // `inField` marks any TextBox other than the command line, so Ctrl+Z, Ctrl+A and Delete
        // keep their text-editing meaning in that box.
        bool inField = e.Source is TextBox tb && tb != _cmd;
        // `typing` lets Ctrl+A, C, X, V and Delete act on the text in the command line while it is
        // focused and non-empty.
        bool typing = (_cmd.Text ?? "").Length > 0 && _cmd.IsFocused;

        switch (e.Key)
        {
            case Key.S when ctrl:
                // Shift is passed through, so Ctrl+Shift+S calls `SaveAsync(true)`.
                _ = SaveAsync(shift);
                e.Handled = true;
                break;
            case Key.O when ctrl:
                _ = OpenAsync();
                e.Handled = true;
                break;
            case Key.N when ctrl:
                _ = NewAsync();
                e.Handled = true;
                break;
            case Key.P when ctrl:
                _ = ExportAsync();
                e.Handled = true;
                break;

            // The F-key toggles have no field guard and also work while a text box has focus.
            case Key.F3:
                Toggle(() => Canvas.OsnapOn = _settings.OsnapOn = !Canvas.OsnapOn, "Objektfang", () => Canvas.OsnapOn);
                e.Handled = true;
                break;
            case Key.F7:
                Toggle(() => Canvas.GridOn = _settings.GridOn = !Canvas.GridOn, "Raster", () => Canvas.GridOn);
                e.Handled = true;
                break;
            case Key.F8:
                Toggle(() => { Canvas.OrthoOn = _settings.OrthoOn = !Canvas.OrthoOn; if (Canvas.OrthoOn) Canvas.PolarOn = _settings.PolarOn = false; },
                    "Ortho", () => Canvas.OrthoOn);
                e.Handled = true;
                break;
            case Key.F9:
                Toggle(() => Canvas.SnapOn = _settings.SnapOn = !Canvas.SnapOn, "Fang", () => Canvas.SnapOn);
                e.Handled = true;
                break;
            case Key.F10:
                Toggle(() => { Canvas.PolarOn = _settings.PolarOn = !Canvas.PolarOn; if (Canvas.PolarOn) Canvas.OrthoOn = _settings.OrthoOn = false; },
                    "Polar", () => Canvas.PolarOn);
                e.Handled = true;
                break;

            case Key.Z when ctrl && shift && !inField:
            // Redo is reachable through either Ctrl+Shift+Z or Ctrl+Y. The `!shift` guard below
            // keeps plain Ctrl+Z as undo.
            case Key.Y when ctrl && !inField:
                _ed.Redo();
                e.Handled = true;
                break;
            case Key.Z when ctrl && !shift && !inField:
                _ed.Undo();
                e.Handled = true;
                break;
            case Key.A when ctrl && !inField && !typing:
                _ed.SelectAll();
                e.Handled = true;
                break;
            case Key.C when ctrl && !inField && !typing:
                _ed.CopyToClipboard();
                e.Handled = true;
                break;
            case Key.X when ctrl && !inField && !typing:
                _ed.CopyToClipboard(cut: true);
                e.Handled = true;
                break;
            case Key.V when ctrl && !inField && !typing:
                Paste();
                e.Handled = true;
                break;
            // Delete erases the selection only when no tool is running.
            case Key.Delete when !inField && !typing && _ed.Active == null:
                _ed.DeleteSelection();
                e.Handled = true;
                break;
            // Die Befehlszeile trägt ihr eigenes KeyDown-Handling.
            case Key.Escape when !inField && !_cmd.IsFocused:
                EscapeAction();
                e.Handled = true;
                break;
            // Enter or Space outside the command line submits it, so an empty line repeats the
            // last command. A focused Button is excluded and keeps its own keyboard activation.
            case Key.Enter when !inField:
            case Key.Space when !inField:
                if (!_cmd.IsFocused && e.Source is not Avalonia.Controls.Button)
                {
                    SubmitCommandLine();
                    e.Handled = true;
                }
                break;
        }
    }

    void Toggle(Action change, string name, Func<bool> state)
    {
        // The state is changed first, then saved, resynced to the buttons, reflected in the cursor
        // and redrawn. The echo reads, for example, "<Raster ein>".
        change();
        _settings.Save();
        RefreshToggles();
        Canvas.UpdateCursor();
        Canvas.InvalidateVisual();
        Say($"<{name} {(state() ? "ein" : "aus")}>", false);
    }

    async void OnBackRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each back press undoes one layer, in this order: top dialog, backstage, running tool,
        // selection. Only after all of these does it ask whether to discard and quit.
        e.Handled = true;
        if (Dialogs.CancelTop()) return;
        if (_backstage.IsVisible) { HideBackstage(); return; }
        if (_ed.Active != null) { _ed.Cancel(); return; }
        if (_ed.Selection.Count > 0) { _ed.ClearSelection(); return; }
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        // Only the first dropped file ending in ".dxf" is opened, with the extension matched
        // case-insensitively. Other files are ignored.
        var file = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>()
            .FirstOrDefault(f => f.Name.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase));
        if (file != null) await OpenStorageFileAsync(file);
    }

    void ShowCanvasMenu(Avalonia.Point at)
    {
        // Während eines Befehls: Eingabe, Abbrechen, Optionen – wie Rechtsklick im CAD.
        if (_ed.Active is { } active)
        {
            // A tool with no keywords, or one waiting for a selection, treats right-click as Enter
            // and shows no menu.
            if (active.Keywords.Count == 0 || active.Expect == InputKind.Select)
            {
                _ed.Enter();
                Canvas.UpdateCursor();
                return;
            }
            var cm = new ContextMenu();
            var enter = new MenuItem { Header = "Eingabe" };
            enter.Click += (_, _) => { _ed.Enter(); Canvas.UpdateCursor(); };
            cm.Items.Add(enter);
            var esc = new MenuItem { Header = "Abbrechen" };
            esc.Click += (_, _) => { _ed.Cancel(); Canvas.UpdateCursor(); };
            cm.Items.Add(esc);
            cm.Items.Add(new Separator());
            foreach (var k in active.Keywords)
            {
                var kw = k;
                var mi = new MenuItem { Header = kw };
                // Choosing a keyword sends it to the tool as if it had been typed.
                mi.Click += (_, _) => { _ed.Input(kw); Canvas.UpdateCursor(); };
                cm.Items.Add(mi);
            }
            cm.Open(Canvas);
            return;
        }

        var menu = new ContextMenu();

        if (_ed.Selection.Count > 0)
        {
            // With a selection, the menu offers the editing commands that apply to it. Each one
            // runs through its factory.
            foreach (var id in new[] { "move", "copy", "rotate", "scale", "mirror", "offset", "explode", "join", "erase" })
            {
                var c = Commands.Get(id);
                void run(CommandDef cc) { _ed.Run(cc.Factory!); Canvas.UpdateCursor(); }
                AddItem(c.Title, () => run(c), c.Icon);
            }
            menu.Items.Add(new Separator());
            AddItem("Kopieren (Strg+C)", () => _ed.CopyToClipboard(), MaterialIconKind.ContentCopy);
            AddItem("Auswahl aufheben (Esc)", () => _ed.ClearSelection(), MaterialIconKind.SelectionOff);
        }
        else
        {
            // Without a selection, the menu offers repeat, paste (only when the clipboard has
            // items), select all and the zoom actions.
            AddItem("Letzten Befehl wiederholen", () => _ed.RepeatLast(), MaterialIconKind.Backup);
            if (_ed.Clipboard.Count > 0)
                AddItem("Einfügen (Strg+V)", Paste, MaterialIconKind.ContentPaste);
            AddItem("Alles wählen (Strg+A)", () => _ed.SelectAll(), MaterialIconKind.SelectAll);
            menu.Items.Add(new Separator());
            AddItem("Alles zeigen", () => Canvas.ZoomExtents(), MaterialIconKind.Magnify);
            AddItem("Zoom Fenster", () => Canvas.ArmZoomWindow(), MaterialIconKind.MagnifyScan);
        }

        void AddItem(string header, Action run, MaterialIconKind? icon)
        {
            var mi = new MenuItem
            {
                Header = header,
                Icon = icon is { } kind ? new Material.Icons.Avalonia.MaterialIcon { Kind = kind } : null
            };
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }

        menu.Open(Canvas);
    }

    void OnEntityDoubleClicked(Entity e)
    {
        // Double-clicking a text entity starts text editing on it. Any other entity becomes the
        // only selection.
        if (e is TextEnt t)
        {
            _ed.Run(() => new TextTool(t));
            return;
        }
        _ed.Selection.Clear();
        _ed.Selection.Add(e);
        _ed.NotifySelection();
        // Compact mode opens the properties dialog for that single selection.
        if (_compact) _ = PropertiesDialogAsync();
    }

    Task ShowError(string message) =>
        Dialogs.MessageAsync("VectorSlate", message, Neo.Ui.DialogKind.Warning);

    /// <summary>
    /// This is null while the view is not attached to a top level.
    /// </summary>
    Avalonia.Platform.Storage.IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    void ShowBackstage()
    {
        // A running tool is cancelled before the backstage covers the drawing.
        if (_ed.Active != null) _ed.Cancel();
        // The backstage content is rebuilt on every show and discarded on hide, so it reflects the
        // current state each time.
        _backstage.Children.Clear();
        _backstage.Children.Add(BuildBackstage());
        _backstage.IsVisible = true;
    }

    void HideBackstage()
    {
        _backstage.IsVisible = false;
        _backstage.Children.Clear();
    }
}
