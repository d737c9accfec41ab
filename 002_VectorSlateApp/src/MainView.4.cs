/*
 * Builds the main view's export, share and settings dialogs and carries out the user's choice.
 * ExportAsync gathers format, paper, orientation, scale, area, monochrome and title block fields,
 * and writes the layout choices back to the settings. It then builds a PlotOptions and a deferred
 * byte producer for PDF, PNG or SVG. That producer runs on a worker thread inside ExportFileAsync,
 * through the save picker, or ShareBytesAsync, through the mobile share sheet. ShareAsync skips
 * the dialog and shares a PDF from stored settings or the serialized drawing as DXF, while
 * ShowSettingsAsync edits theme, names and the update check.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Neo.Ui;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using VectorSlate.Core.Model;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.App.Services;
using Material.Icons;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    #region Export/printing

    async Task ExportAsync()
    {
        if (_ed.Active != null) _ed.Cancel();  // workflow dialog replaces the dialog

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Caption("FORMAT"));
        var format = new ComboBox
        {
            ItemsSource = new[] { "PDF (Vektor, zum Drucken)", "PNG (Bild)", "SVG (Vektorgrafik, 1:1)" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Children.Add(format);

        panel.Children.Add(Caption("PAPIER UND MASSSTAB"));
        // The stored paper is matched by name; FindIndex gives -1 when it is not in Plot.Papers,
        // and Math.Max turns that into the first entry.
        var paper = new ComboBox
        {
            ItemsSource = Plot.Papers.Select(x => x.Name).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(
                Plot.Papers, x => x.Name == _settings.Paper)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Index 0 means landscape, the same mapping used when the choice is written back to the
        // settings.
        var orient = new ComboBox
        {
            ItemsSource = new[] { "Querformat", "Hochformat" },
            SelectedIndex = _settings.Landscape ? 0 : 1,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Array.IndexOf gives -1 for a stored scale missing from Plot.Scales, and Math.Max falls
        // back to index 0.
        var scale = new ComboBox
        {
            ItemsSource = Plot.Scales,
            SelectedIndex = Math.Max(0, Array.IndexOf(Plot.Scales, _settings.PlotScale)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Columns 0, 2 and 4 hold paper, orientation and scale; columns 1 and 3 are 8-pixel gaps.
        var sizes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        sizes.Children.Add(paper);
        Grid.SetColumn(orient, 2); sizes.Children.Add(orient);
        Grid.SetColumn(scale, 4); sizes.Children.Add(scale);
        panel.Children.Add(sizes);

        var area = new ComboBox
        {
            ItemsSource = new[] { "Ganze Zeichnung", "Aktueller Bildausschnitt" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Children.Add(area);

        var mono = new CheckBox { Content = "Schwarzweiß (alle Linien schwarz)", IsChecked = _settings.Monochrome };
        panel.Children.Add(mono);

        var tb = new CheckBox { Content = "Zeichnungsrahmen mit Schriftfeld (ISO 7200)", IsChecked = _settings.TitleBlock };
        panel.Children.Add(tb);

        // Only title, author and company are prefilled; the drawing number is never stored and
        // starts empty on each export.
        var title = new TextBox { Text = Path.GetFileNameWithoutExtension(_docName), Watermark = "Benennung" };
        var number = new TextBox { Watermark = "Zeichnungsnummer" };
        var author = new TextBox { Text = _settings.AuthorName, Watermark = "Gezeichnet (Name)" };
        var company = new TextBox { Text = _settings.CompanyName, Watermark = "Firma" };
        var tbFields = new StackPanel { Spacing = 6 };
        tbFields.Children.Add(title);
        var nums = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        nums.Children.Add(number);
        Grid.SetColumn(author, 2); nums.Children.Add(author);
        tbFields.Children.Add(nums);
        tbFields.Children.Add(company);
        panel.Children.Add(tbFields);

        // The handler only fires on a change, so the next line sets the initial visibility from
        // the stored checkbox state.
        tb.IsCheckedChanged += (_, _) => tbFields.IsVisible = tb.IsChecked == true;
        tbFields.IsVisible = tb.IsChecked == true;
        format.SelectionChanged += (_, _) =>              // SVG has no paper/areas
        {
            // Index 2 is SVG; switching back to another format shows the fields only if the title
            // block box is still ticked.
            bool svg = format.SelectedIndex == 2;
            sizes.IsVisible = !svg; area.IsVisible = !svg;
            tb.IsVisible = !svg; tbFields.IsVisible = !svg && tb.IsChecked == true;
        };

        // On mobile a Teilen button sits at index 1 and pushes Abbrechen to index 2, which is why
        // the cancel index depends on _mobile.
        int b = await Dialogs.ShowAsync("Plotten / Exportieren", new ScrollViewer { Content = panel, MaxHeight = 600 },
            _mobile ? new[] { "Speichern", "Teilen", "Abbrechen" } : new[] { "Speichern", "Abbrechen" },
            defaultIndex: 0, cancelIndex: _mobile ? 2 : 1, icon: MaterialIconKind.Printer);
        // A negative result or the cancel button ends here, before any setting is changed.
        if (b < 0 || b == (_mobile ? 2 : 1)) return;

        // SelectedIndex can be -1 with no selection, so it is clamped to 0; settings are saved
        // here even if the file picker is later cancelled.
        _settings.Paper = Plot.Papers[Math.Max(0, paper.SelectedIndex)].Name;
        _settings.Landscape = orient.SelectedIndex == 0;
        _settings.PlotScale = Plot.Scales[Math.Max(0, scale.SelectedIndex)];
        _settings.Monochrome = mono.IsChecked == true;
        _settings.TitleBlock = tb.IsChecked == true;
        _settings.AuthorName = author.Text ?? "";
        _settings.CompanyName = company.Text ?? "";
        _settings.Save();

        // The PNG resolution comes from the settings only, since the dialog has no field for it.
        var opts = new PlotOptions
        {
            Paper = _settings.Paper, Landscape = _settings.Landscape, Scale = _settings.PlotScale,
            Monochrome = _settings.Monochrome, TitleBlock = _settings.TitleBlock,
            Title = title.Text ?? "", Number = number.Text ?? "",
            Author = _settings.AuthorName, Company = _settings.CompanyName, Dpi = _settings.PngDpi,
        };
        // For the current view, the canvas's top-left and bottom-right corners are mapped to world
        // coordinates and the box spanned by them becomes the plot area; otherwise Area keeps its
        // default.
        if (area.SelectedIndex == 1)
        {
            var w1 = Canvas.ToWorld(new Point(0, 0));
            var w2 = Canvas.ToWorld(new Point(Canvas.Bounds.Width, Canvas.Bounds.Height));
            opts.Area = Box.FromPoints(w1, w2);
        }

        string baseName = Safe(Path.GetFileNameWithoutExtension(_docName));
        // The tuple holds picker label, extension, MIME type and a producer that is not invoked
        // here, so nothing is rendered if the user later cancels; any index other than 1 or 2
        // yields PDF.
        var choice = format.SelectedIndex switch
        {
            1 => ("PNG-Bild", "png", "image/png", new Func<byte[]>(() => Plot.Png(Doc, opts))),
            2 => ("SVG-Grafik", "svg", "image/svg+xml", new Func<byte[]>(()
                => Encoding.UTF8.GetBytes(SvgExport.ToSvg(Doc, opts.Monochrome, 5)))),
            _ => ("PDF", "pdf", "application/pdf", new Func<byte[]>(() => Plot.Pdf(Doc, opts))),
        };

        // b == 1 means Teilen only on mobile; on desktop index 1 is cancel and has already
        // returned.
        if (_mobile && b == 1) await ShareBytesAsync(baseName + "." + choice.Item2, choice.Item3, choice.Item4);
        else await ExportFileAsync(choice.Item1, choice.Item2, choice.Item3, baseName, choice.Item4);
    }

    /// <summary>
    /// Example: "a/b:c" becomes "a-b-c"; a name that trims to empty becomes "Zeichnung", and longer
    /// names are cut to 60 characters.
    /// </summary>
    static string Safe(string name)
    {
        // Besides the platform's invalid file name characters, path separators
        // and colons are replaced too (Android).
        var s = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c)
            || c is '/' or ':' or '\\' ? '-' : c).ToArray()).Trim();
        return s.Length == 0 ? "Zeichnung" : s[..Math.Min(s.Length, 60)];
    }

    async Task ExportFileAsync(string label, string ext, string mime, string name, Func<byte[]> make)
    {
        // Without a storage provider the export silently does nothing.
        if (Storage is null) return;
        var target = await Storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Als " + label + " speichern",
            SuggestedFileName = name + "." + ext,
            DefaultExtension = ext,
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(label) { Patterns = ["*." + ext], MimeTypes = [mime] }],
        });
        if (target is null) return;                        // canceled
        string? tmp = null;
        try
        {
            // Write to the cache first, then hand it over to the picked target.
            byte[] bytes = await Task.Run(make);
            tmp = TempFile("." + ext);
            await File.WriteAllBytesAsync(tmp, bytes);
            // The temporary file is removed only after the hand-over to the picked target has
            // completed.
            await Platform.Current.WriteStorageFileAsync(target, tmp);
            File.Delete(tmp);
            Dialogs.Toast("Gespeichert: " + target.Name);
            Say("Exportiert: " + (target.TryGetLocalPath() ?? target.Name));
        }
        catch (Exception ex)
        {
            // The cache copy goes when the hand-over fails too.
            if (tmp != null) File.Delete(tmp);
            // Rendering, writing and hand-over failures all end in the same message with the
            // exception text.
            await ShowError("Export fehlgeschlagen.\n\n" + ex.Message);
        }
    }

    /// <summary>Mobile: share a file via the system sheet to other apps.</summary>
    async Task ShareBytesAsync(string fileName, string mime, Func<byte[]> make)
    {
        try
        {
            // Shared files go to a "teilen" folder in the cache under their given name, so a later
            // share with the same name overwrites the earlier file; nothing here deletes them.
            string dir = Path.Combine(Platform.Current.CacheDirectory, "teilen");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, fileName);
            byte[] bytes = await Task.Run(make);
            await File.WriteAllBytesAsync(file, bytes);
            // A false result means the platform could not share; it is reported without an
            // exception.
            if (!Platform.Current.ShareFile(file, mime, _docName))
                await ShowError("Teilen ist auf diesem Gerät nicht möglich.");
        }
        catch (Exception ex) { await ShowError("Teilen fehlgeschlagen.\n\n" + ex.Message); }
    }

    async Task ShareAsync()
    {
        // Index 0 is PDF, 1 is DXF; a negative result means the chooser was dismissed.
        int b = await Dialogs.ChooseAsync("Teilen als", new List<(MaterialIconKind, string, string)>
        {
            (MaterialIconKind.Printer, "PDF", "Mit Rahmen und Schriftfeld – für alle lesbar"),
            (MaterialIconKind.Draw, "DXF", "Zum Weiterbearbeiten (AutoCAD, LibreCAD, NeoCAD)"),
        });
        if (b < 0) return;
        string baseName = Safe(Path.GetFileNameWithoutExtension(_docName));
        if (b == 0)
        {
            // No dialog here: paper, scale, colour and names come straight from the stored
            // settings, the title is the sanitized file name, and number, area and Dpi keep their
            // defaults.
            var opts = new PlotOptions
            {
                Paper = _settings.Paper, Landscape = _settings.Landscape, Scale = _settings.PlotScale,
                Monochrome = _settings.Monochrome, TitleBlock = _settings.TitleBlock,
                Title = baseName, Author = _settings.AuthorName, Company = _settings.CompanyName,
            };
            await ShareBytesAsync(baseName + ".pdf", "application/pdf", () => Plot.Pdf(Doc, opts));
        }
        else await ShareBytesAsync(baseName + ".dxf", "image/vnd.dxf", Serialize);
    }

    async Task ShowSettingsAsync()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Caption("OBERFLÄCHE"));
        // Each theme is an (id, label) pair; the combo shows labels, and the selected index maps
        // back to the id, falling back to the first theme when the effective one is not listed.
        var themes = UiThemes();
        var ui = new ComboBox
        {
            ItemsSource = themes.Select(t => t.Item2).ToList(),
            SelectedIndex = Math.Max(0, themes.FindIndex(t => t.Item1 == VectorSlateApp.EffectiveTheme)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Children.Add(ui);

        panel.Children.Add(Caption("SCHRIFTFELD"));
        var author = new TextBox { Text = _settings.AuthorName, Watermark = "Gezeichnet (Name)" };
        var company = new TextBox { Text = _settings.CompanyName, Watermark = "Firma" };
        panel.Children.Add(author);
        panel.Children.Add(company);

        panel.Children.Add(Caption("UPDATES"));
        var auto = new CheckBox
        {
            Content = "Beim Start automatisch nach Updates suchen",
            IsChecked = _settings.CheckUpdatesOnStartup,
        };
        panel.Children.Add(auto);

        int b = await Dialogs.ShowAsync("Einstellungen", panel, new[] { "Übernehmen", "Abbrechen" },
            defaultIndex: 0, cancelIndex: 1, icon: MaterialIconKind.CogOutline);
        // Any result other than Übernehmen, including a dismissed dialog, leaves the settings
        // untouched.
        if (b != 0) return;
        _settings.AuthorName = author.Text ?? "";
        _settings.CompanyName = company.Text ?? "";
        _settings.CheckUpdatesOnStartup = auto.IsChecked == true;
        // A -1 selection is clamped to the first theme.
        string newTheme = themes[Math.Max(0, ui.SelectedIndex)].Item1;
        _settings.Save();
        // Settings are saved first; SetUiTheme is called only when the chosen id differs from the
        // effective theme.
        if (newTheme != VectorSlateApp.EffectiveTheme) SetUiTheme(newTheme);
    }

    #endregion
}
