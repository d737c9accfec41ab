/*
 * Builds the Backstage file page and runs the document lifecycle: new, open, save, save-as,
 * confirming discarded changes, and crash recovery. The document's identity is held in _docName,
 * _docPath, _docStorage and _docWriteBack. SetDrawing sets these when a drawing is loaded, and
 * Save As resets them. Plain Save picks its target from them in a fixed order: local path, then
 * storage handle, then write-back callback, else a file picker. Each way of loading a drawing ends
 * in SetDrawing. ConfirmDiscardAsync guards replacing or quitting and may itself run SaveAsync.
 * AutoSave writes recovery files while the drawing is dirty, and they are cleared after a save, a
 * new drawing, opening a storage file, or discarding changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using Drawing = VectorSlate.Core.Model.Drawing;

namespace VectorSlate.App;

/// <summary>The CAD workbench: the editor, the Backstage and the status bar around a drawing view.</summary>
public sealed partial class MainView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// The page is a command list and a recent-files list, stacked in cards on compact layouts or
    /// set side by side otherwise, inside a scroll viewer. It is built from current state, so
    /// subtitles such as the save target show values from the moment it is built.
    /// </summary>
    private Control BuildBackstage()
    {
        var commands = new StackPanel { Spacing = 2 };
        // Appends one row to the command list. The async handlers are started and discarded with
        // `_ =` because Action cannot await them.
        void Row(MaterialIconKind icon, string title, string? sub, Action action) =>
            commands.Children.Add(UiKit.Row(icon, title, sub, action));

        Row(MaterialIconKind.FileDocumentPlusOutline, "Neue Zeichnung", "Mit Normlayern (Kontur, Mittellinien, Bemaßung …) – Strg+N",
            () => _ = NewAsync());
        Row(MaterialIconKind.FolderOpenOutline, "Öffnen …", "DXF von AutoCAD, LibreCAD, QCAD, DraftSight, NeoCAD",
            () => _ = OpenAsync());
        // The subtitle shows the local path, else the storage file's name, else a placeholder, in
        // the same order SaveAsync tries its targets.
        Row(MaterialIconKind.ContentSaveOutline, "Speichern", _docPath ?? _docStorage?.Name ?? "noch nicht gespeichert",
            () => _ = SaveAsync(false));
        Row(MaterialIconKind.ContentSaveEditOutline, "Speichern unter …", "DXF (AutoCAD 2000) – lässt sich in NeoCAD als Skizze einfügen",
            () => _ = SaveAsync(true));
        commands.Children.Add(Spacer());
        Row(MaterialIconKind.PrinterOutline, "Plotten / Exportieren", "PDF oder PNG mit Rahmen und Schriftfeld, SVG (Strg+P)", () => _ = ExportAsync());
        // Share is only offered on mobile, and Quit (further down) only when not on mobile.
        if (_mobile)
            Row(MaterialIconKind.ShareVariantOutline, "Teilen …", "Als PDF oder DXF", () => _ = ShareAsync());
        Row(MaterialIconKind.RulerSquare, "Zeichnung und Bemaßungsstil", "Einheiten, Linientypfaktor, Texthöhe, Maße", () => _ = DrawingSettingsAsync(false));
        commands.Children.Add(Spacer());
        Row(MaterialIconKind.CogOutline, "Einstellungen", null, () => _ = ShowSettingsAsync());
        Row(MaterialIconKind.KeyboardOutline, "Befehle und Tastenkürzel", "Alle Befehle mit Kürzeln", () => _ = ShowCommandsAsync());
        Row(MaterialIconKind.Update, "Nach Updates suchen", "Version " + UpdateService.DisplayVersion,
            () => _ = CheckUpdatesAsync(true));
        Row(MaterialIconKind.InformationOutline, "Über VectorSlate", null, () => _ = ShowAboutAsync());
        if (!_mobile)
            Row(MaterialIconKind.ExitToApp, "Beenden", null, () => _ = QuitAsync());

        var recent = new StackPanel { Spacing = 2 };
        recent.Children.Add(new TextBlock { Text = "ZULETZT VERWENDET", Classes = { "label" }, Margin = new Thickness(12, 4, 0, 8) });
        // Entries with a bookmark are kept without any check. Entries with only a path are dropped
        // once that file is gone from disk. Entries with neither are dropped.
        var list = _settings.Recent.Where(r => r.Bookmark != null || (r.Path != null && File.Exists(r.Path))).ToList();
        if (list.Count == 0)
            recent.Children.Add(new TextBlock { Text = "Noch keine Zeichnungen geöffnet.", Classes = { "mute" }, Margin = new Thickness(12, 0, 0, 0) });
        foreach (var r in list)
            recent.Children.Add(UiKit.Row(MaterialIconKind.FileOutline, r.Name, r.Path ?? r.OpenedAt.ToString("dd.MM.yyyy HH:mm"),
                () => _ = OpenRecentAsync(r)));
        recent.Children.Add(new TextBlock
        {
            Text = "VectorSlate speichert DXF. In NeoCAD: Skizze bearbeiten → Einfügen → DXF. " +
                   "Linien auf Layern mit Strich- oder Mittellinien kommen dort als Konstruktionslinien an.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Classes = { "mute" }, Margin = new Thickness(12, 12, 12, 4),
        });

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        // The back button is docked left, and the title fills the rest of the header.
        var back = UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück (Esc)", HideBackstage);
        DockPanel.SetDock(back, Dock.Left);
        header.Children.Add(back);
        header.Children.Add(new TextBlock { Text = "Datei", Classes = { "h1" }, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

        Control content;
        if (_compact)
        {
            var stacked = new StackPanel { Spacing = 14 };
            stacked.Children.Add(Card(commands));
            stacked.Children.Add(Card(recent));
            content = stacked;
        }
        else
        {
            // A fixed 380-pixel column holds the commands, and the star column holds the recent
            // card, pushed 16 pixels away and top-aligned.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("380,*") };
            grid.Children.Add(Card(commands));
            var r = Card(recent);
            r.Margin = new Thickness(16, 0, 0, 0);
            r.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(r, 1);
            grid.Children.Add(r);
            content = grid;
        }

        // Compact layouts get tighter margins, e.g. 12/10 instead of 28/22, and the content never
        // grows wider than 1100.
        var panel = new StackPanel { Margin = new Thickness(_compact ? 12 : 28, _compact ? 10 : 22), MaxWidth = 1100 };
        panel.Children.Add(header);
        panel.Children.Add(content);
        // Horizontal scrolling is disabled so the long hint text wraps to the available width
        // instead of extending it.
        return new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    private static Border Card(Control child) => new()
    {
        Padding = new Thickness(6),
        Child = child,
        Classes = { "card" },
    };

    /// <summary>
    /// A one-pixel separator whose colour is bound dynamically to the "Line" resource, so it
    /// follows theme changes.
    /// </summary>
    private static Control Spacer() => new Border
    {
        Height = 1,
        Margin = new Thickness(10, 6),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("Line"),
    };

    // ---- document lifecycle ----
    private void SetDrawing(Drawing d, string name, string? path, IStorageFile? storage = null, Func<string, Task<bool>>? writeBack = null)
    {
        // The editor gets the document first, so the layer UI, properties, title and zoom that
        // follow all read the new drawing.
        _ed.SetDocument(d);
        _docName = name; _docPath = path; _docStorage = storage; _docWriteBack = writeBack;
        RefreshLayerUi();
        RefreshProperties();
        UpdateTitle();
        Canvas.ZoomExtents();
    }

    // The drawing at start is Zeichnung1; each new one takes the next number.
    private int _newDrawings = 1;

    private async Task NewAsync()
    {
        if (!await ConfirmDiscardAsync()) return;
        // The counter starts at 1 for the startup drawing, so the first new drawing is
        // Zeichnung2.dxf and the next is Zeichnung3.dxf.
        int counter = ++_newDrawings;
        SetDrawing(Drawing.CreateDefault(), $"Zeichnung{counter}.dxf", null);
        ClearRecovery();
        Say("Neue Zeichnung (mm) mit den Layern Kontur, Verdeckt, Mittellinien, Bemaßung, Schraffur, Text und Hilfslinien.");
    }

    private async Task OpenAsync()
    {
        // Without a storage provider nothing happens after the discard check.
        if (!await ConfirmDiscardAsync() || Storage is null) return;
        var picked = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Zeichnung öffnen",
            AllowMultiple = false,
            FileTypeFilter = new[] { DxfType, FilePickerFileTypes.All },
        });
        // confirmed: true skips a second discard prompt, since one was already answered above.
        if (picked.Count > 0)
            await OpenStorageFileAsync(picked[0], confirmed: true);
    }

    private async Task OpenStorageFileAsync(IStorageFile f, bool confirmed = false)
    {
        if (!confirmed && !await ConfirmDiscardAsync()) return;
        try
        {
            DxfLoadResult result;
            // The picked file is copied into memory and then parsed on the thread pool, so parsing
            // never blocks the UI thread.
            await using (var s = await f.OpenReadAsync())
            {
                var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                ms.Position = 0;
                result = await Task.Run(() => DxfIO.Load(ms));
            }
            var local = f.TryGetLocalPath();
            // A storage handle is kept only for files without a local path, and SaveAsync then
            // writes back through that handle.
            SetDrawing(result.Drawing, f.Name, local, local is null ? f : null);
            ReportLoaded(result);
            ClearRecovery();
            string? bookmark = null;
            // Bookmark failures are ignored. The bookmark is stored only for non-local files,
            // because local ones reopen by path.
            try { if (f.CanBookmark) bookmark = await f.SaveBookmarkAsync(); } catch { }
            _settings.AddRecent(new RecentFile { Name = f.Name, Path = local, Bookmark = local is null ? bookmark : null });
        }
        catch (Exception ex)
        {
            // If reading or parsing throws, SetDrawing is never reached and the current drawing
            // stays as it was.
            await ShowError($"„{f.Name}“ konnte nicht geöffnet werden.\n\n{ex.Message}");
        }
    }

    private void ReportLoaded(DxfLoadResult r)
    {
        Say($"Geöffnet: {_docName} – {r.Drawing.Entities.Count} Objekte, {r.Drawing.Layers.Count} Layer (DXF {r.Version}).");
        foreach (var n in r.Notes) Say(n);
    }

    /// <summary>
    /// This method asks no discard question and does not clear recovery files, so callers that
    /// replace a dirty drawing must confirm first, as OpenRecentAsync does.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        try
        {
            var result = await Task.Run(() => DxfIO.Load(path));
            SetDrawing(result.Drawing, Path.GetFileName(path), path);
            ReportLoaded(result);
            _settings.AddRecent(new RecentFile { Name = _docName, Path = path });
        }
        catch (Exception ex)
        {
            await ShowError($"„{Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n{ex.Message}");
        }
    }

    /// <summary>A DXF handed over by another app.</summary>
    public async Task OpenExternalAsync(Stream content, string name, Func<string, Task<bool>> writeBack)
    {
        // Waits in 100 ms steps until startup has finished, so a file handed over during launch is
        // opened only once the view is ready.
        while (!_started)
            await Task.Delay(100);
        if (!await ConfirmDiscardAsync()) return;
        try
        {
            var result = await Task.Run(() => DxfIO.Load(content));
            // Ensures a .dxf suffix, compared case-insensitively: "Plan" becomes "Plan.dxf", while
            // "Plan.DXF" stays as it is. There is no path or storage handle, so Save goes through
            // the write-back callback.
            SetDrawing(result.Drawing, name.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) ? name : name + ".dxf", null, writeBack: writeBack);
            ReportLoaded(result);
        }
        catch (Exception ex)
        {
            await ShowError($"„{name}“ konnte nicht geöffnet werden.\n\n{ex.Message}");
        }
    }

    private async Task OpenRecentAsync(RecentFile r)
    {
        if (!await ConfirmDiscardAsync()) return;
        // A stored path wins over a bookmark. A path that no longer opens is reported through
        // OpenPathAsync's error dialog, and the entry stays.
        if (r.Path != null) { await OpenPathAsync(r.Path); return; }
        if (r.Bookmark != null && Storage is not null)
        {
            try
            {
                var file = await Storage.OpenFileBookmarkAsync(r.Bookmark);
                if (file is not null) { await OpenStorageFileAsync(file, confirmed: true); return; }
            }
            catch { }
            // Reached when the bookmark resolves to null or throws: the stale entry is removed and
            // settings are saved. Entries with neither path nor bookmark do nothing.
            _settings.Recent.Remove(r); _settings.Save();
            await ShowError("Die Datei ist nicht mehr verfügbar.");
        }
    }

    /// <summary>
    /// Serializes the whole current document into a byte array, shared by every save and by
    /// AutoSave.
    /// </summary>
    private byte[] Serialize()
    {
        using var ms = new MemoryStream();
        DxfIO.Save(Doc, ms);
        return ms.ToArray();
    }

    private static string TempFile(string ext)
    {
        Directory.CreateDirectory(Platform.Current.CacheDirectory);
        // The name is "speichern-" plus the first 8 hex characters of a new GUID plus the
        // extension, e.g. speichern-3f2a9c1b.dxf.
        return Path.Combine(Platform.Current.CacheDirectory, "speichern-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
    }

    private async Task<bool> SaveAsync(bool saveAs)
    {
        // Any running tool is ended before the document is serialized.
        if (_ed.Active is not null) _ed.Cancel();
        string? cache = null;
        try
        {
            // The drawing is written to a sibling temp file and then moved over the target, so an
            // interrupted write leaves the previous file whole.
            if (!saveAs && _docPath != null)
            {
                var bytes = Serialize();
                var tmp = _docPath + ".vectorslate-tmp";
                await File.WriteAllBytesAsync(tmp, bytes);
                File.Move(tmp, _docPath, overwrite: true);
                Saved();
                return true;
            }
            if (!saveAs && _docStorage is not null)
            {
                // Assigning cache lets the catch block delete this temp file if the hand-over
                // throws.
                var tmp = cache = TempFile(".dxf");
                await File.WriteAllBytesAsync(tmp, Serialize());
                await Platform.Current.WriteStorageFileAsync(_docStorage, tmp);
                File.Delete(tmp);
                Saved();
                return true;
            }
            if (!saveAs && _docWriteBack != null)
            {
                var tmp = cache = TempFile(".dxf");
                await File.WriteAllBytesAsync(tmp, Serialize());
                // The callback receives the temp file's path and reports whether it accepted it.
                // The temp file is deleted in either case.
                var ok = await _docWriteBack(tmp);
                File.Delete(tmp);
                if (ok) { Saved(); return true; }
                // The other app didn't take it — fall through to Save As.
            }
            var provider = Storage;
            // Without a storage provider the save fails quietly and the drawing stays dirty.
            if (provider is null) return false;
            var target = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Zeichnung speichern",
                SuggestedFileName = Path.GetFileNameWithoutExtension(_docName) + ".dxf",
                DefaultExtension = "dxf",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("DXF-Zeichnung (AutoCAD 2000)")
                    {
                        Patterns = new[] { "*.dxf" },
                        MimeTypes = new[] { "image/vnd.dxf" },
                    },
                },
            });
            // A cancelled picker returns false, so a ConfirmDiscardAsync that chose "Save" also
            // returns false and the pending action is abandoned.
            if (target is null) return false;
            var file = cache = TempFile(".dxf");
            await File.WriteAllBytesAsync(file, Serialize());
            await Platform.Current.WriteStorageFileAsync(target, file);
            File.Delete(file);
            // From here on the document belongs to the chosen file, using the same path-or-handle
            // rule as opening. The write-back callback is dropped, so later plain saves go to this
            // file.
            _docName = target.Name;
            _docPath = target.TryGetLocalPath();
            _docStorage = _docPath is null ? target : null;
            _docWriteBack = null;
            string? bookmark = null;
            try { if (target.CanBookmark) bookmark = await target.SaveBookmarkAsync(); } catch { }
            _settings.AddRecent(new RecentFile { Name = target.Name, Path = _docPath, Bookmark = _docPath is null ? bookmark : null });
            Saved();
            return true;
        }
        catch (Exception ex)
        {
            // A cache copy that could not be handed over is removed.
            if (cache != null) File.Delete(cache);
            await ShowError("Speichern fehlgeschlagen.\n\n" + ex.Message);
            return false;
        }
    }

    private void Saved()
    {
        // Clears the dirty flag, notifies listeners, removes the recovery backup, then reports the
        // save as a toast and on the status line.
        _ed.Dirty = false;
        OnDocChanged();
        ClearRecovery();
        Dialogs.Toast($"Gespeichert: {_docName}", 3.2);
        Say($"Gespeichert: {_docPath ?? _docName}");
    }

    /// <summary>
    /// Returns true when the drawing may be replaced: it has no changes, it saved successfully, or
    /// the user chose not to save. Answer 0 saves, 1 discards, and anything else, including Cancel,
    /// returns false.
    /// </summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        if (!_ed.Dirty) return true;
        var r = await Dialogs.MessageAsync("Änderungen speichern?",
            $"„{_docName}“ wurde geändert. Änderungen speichern?", DialogKind.Question, "Speichern", "Nicht speichern", "Abbrechen");
        if (r == 0) return await SaveAsync(false);
        if (r == 1) { ClearRecovery(); return true; }
        return false;
    }

    private async Task QuitAsync()
    {
        // QuitRequested is raised only after the discard check passes.
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    // ---- recovery ----
    private static string RecoveryPath => Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.dxf");
    /// <summary>
    /// The text file holds two lines, the document name and its local path, and the second line is
    /// empty when there is no path.
    /// </summary>
    private static string RecoveryName => Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.txt");

    private void AutoSave()
    {
        // Nothing is written while the drawing is clean. Failures are swallowed, so autosave never
        // interrupts editing.
        if (!_ed.Dirty) return;
        try
        {
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            // Writing to .tmp and then moving keeps the previous backup intact if the process dies
            // mid-write.
            File.WriteAllBytes(RecoveryPath + ".tmp", Serialize());
            File.Move(RecoveryPath + ".tmp", RecoveryPath, overwrite: true);
            File.WriteAllText(RecoveryName, _docName + "\n" + _docPath);
        }
        catch { }
    }

    private static void ClearRecovery()
    {
        try { File.Delete(RecoveryPath); File.Delete(RecoveryName); }
        catch { }
    }

    private async Task OfferRecoveryAsync()
    {
        // Only a backup DXF triggers the offer. A missing name file falls back to "Zeichnung.dxf"
        // with no path.
        if (!File.Exists(RecoveryPath)) return;
        var info = File.Exists(RecoveryName) ? File.ReadAllLines(RecoveryName) : Array.Empty<string>();
        var name = info.Length > 0 ? info[0] : "Zeichnung.dxf";
        var r = await Dialogs.MessageAsync("Wiederherstellen?",
            $"VectorSlate wurde beendet, bevor „{name}“ gespeichert war. Die automatisch gesicherte Fassung " +
            $"vom {File.GetLastWriteTime(RecoveryPath):dd.MM.yyyy HH:mm} wiederherstellen?",
            DialogKind.Question, "Wiederherstellen", "Verwerfen");
        // Declining, or dismissing the dialog, deletes the backup so it is not offered again.
        if (r != 0) { ClearRecovery(); return; }
        try
        {
            // The backup is loaded synchronously on the UI thread. A storage handle or write-back
            // callback is not restored, so saving a non-local document opens the picker.
            var result = DxfIO.Load(RecoveryPath);
            // The path is restored only when the second line exists and is non-empty.
            SetDrawing(result.Drawing, name, info.Length > 1 && info[1].Length > 0 ? info[1] : null);
            // The recovered drawing is marked dirty, so it still counts as unsaved and AutoSave
            // keeps backing it up.
            _ed.Dirty = true; OnDocChanged();
        }
        catch (Exception ex)
        {
            await ShowError("Die Sicherung konnte nicht gelesen werden.\n\n" + ex.Message);
        }
    }
}
