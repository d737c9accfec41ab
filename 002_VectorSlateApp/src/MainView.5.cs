/*
 * Builds the About dialog, the command reference, the update check-and-install flow and the colour
 * helpers and colour picker of the main view, all as Avalonia controls created in code and shown
 * through Dialogs. Dialogs.ShowAsync and MessageAsync return the index of the chosen button, and
 * each flow branches on that index. The About dialog can start CheckUpdatesAsync in manual mode.
 * The _updateRunning flag keeps a second check from starting while one is still in progress.
 * Swatch and ShowColor turn a CadColor into a visual, and PickColorAsync reuses Swatch for its
 * grid of buttons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.Core;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

using Avalonia.Collections;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using SkiaSharp;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Updates;


namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    /// <summary>«Über VectorSlate» mit Logo, Lizenz und Update-Prüfung.</summary>
    async Task ShowAboutAsync()
    {
        var body = new StackPanel { Spacing = 4 };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Logo() may return null, and in that case the brand row shows only the name and version
        // text.
        var logo = Logo();
        if (logo is not null) brand.Children.Add(new Avalonia.Controls.Image { Source = logo, Width = 68, Height = 68 });
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock
        {
            FontSize = 26, LetterSpacing = 2,
            Inlines = new InlineCollection
            {
                new Run("NEO") { FontWeight = FontWeight.SemiBold, Foreground = Palette.Brush("Accent") },
                new Run("DRAFT") { FontWeight = FontWeight.Light },
            },
        });
        names.Children.Add(new TextBlock { Text = $"Version {UpdateService.DisplayVersion} · {Platform.Current.Name}", Classes = { "dim" } });
        brand.Children.Add(names);
        body.Children.Add(brand);
        // The company line is added only when CompanyName is not empty.
        if (CompanyBranding.CompanyName.Length > 0)
            body.Children.Add(new TextBlock { Text = $"Für {CompanyBranding.CompanyName} · Gebaut von GalvoVel", Classes = { "accent" }, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(new TextBlock
        {
            Text = "2D-CAD für technische Zeichnungen: Linien, Polylinien, Kreise, Bögen, Ellipsen, Rechtecke, Polygone, Text, Schraffuren und Bemaßungen auf Layern; Objektfang, Ortho, Polarfang, Befehlszeile mit Koordinateneingabe; Stutzen, Dehnen, Versetzen, Abrunden, Fasen, Brechen, Verbinden, Anordnung. Speichert DXF (AutoCAD 2000) – in NeoCAD als Skizze einfügbar. Ausgabe als PDF mit Schriftfeld, PNG und SVG.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        });
        body.Children.Add(new TextBlock
        {
            Text = $"Einstellungen: {Platform.Current.DataDirectory}\n\nVerwendete Bibliotheken: Avalonia (MIT), SkiaSharp (MIT), netDxf (MIT), BouncyCastle (MIT), Material Design Icons (Apache 2.0), Schriften Inter und Liberation Sans (SIL OFL 1.1).",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Classes = { "mute" },
            Margin = new Thickness(0, 6, 0, 0),
        });
        // License details appear only on platforms that require a license and only for a valid
        // one. The label and the expiry text are appended only when they are not null.
        if (Platform.Current.RequiresLicense)
        {
            var lic = License.Current();
            if (lic is not null && lic.Valid)
                body.Children.Add(new TextBlock
                {
                    Text = $"Lizenz: NeoOffice für Android · {lic.Company}{(lic.Label is not null ? $" ({lic.Label})" : "")} · Schlüssel {lic.Key}{(lic.Expires is not null ? $" · gültig bis {lic.Expires}" : "")}",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Classes = { "dim" },
                    Margin = new Thickness(0, 6, 0, 0),
                });
        }
        var credit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        credit.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · ", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center });
        // The button is made flat and borderless so it reads as a link. Its foreground is bound to
        // the Accent resource rather than set once, so it follows resource changes.
        var link = new Button { Content = "galvovel.example", Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        link.Bind(TemplatedControl.ForegroundProperty, link.GetResourceObservable("Accent"));
        link.Click += (_, _) => Platform.Current.OpenUrl("https://galvovel.example");
        credit.Children.Add(link);
        body.Children.Add(credit);
        body.Children.Add(new TextBlock { Text = $"© {DateTime.Now.Year} GalvoVel", FontSize = 11, Classes = { "mute" } });
        // Button index 1 is the second entry, so choosing it starts an update check in manual mode
        // after the dialog closes.
        if (await Dialogs.ShowAsync("Über VectorSlate", body, new[] { "OK", "Nach Updates suchen" }, defaultIndex: 0) == 1)
            await CheckUpdatesAsync(manual: true);
    }

    /// <summary>Zeigt alle Befehle mit Aliassen und Kurzbeschreibung sowie die Eingabe- und Tastenkürzel.</summary>
    async Task ShowCommandsAsync()
    {
        var body = new StackPanel { Spacing = 2 };
        // Only commands with a Factory are listed. GroupBy keeps groups in the order their first
        // member appears in Commands.All.
        foreach (var group in Commands.All.Where(c => c.Factory is not null).GroupBy(c => c.Group))
        {
            body.Children.Add(Caption(group.Key.ToUpperInvariant()));
            foreach (var def in group)
            {
                // The icon column is sized to its content, the title column is fixed at 140, and
                // the tip column takes the rest and wraps.
                var row = new Grid { ColumnDefinitions = new("Auto,140,*"), Margin = new Thickness(0, 2) };
                var icon = UiKit.Icon(def.Icon, 16);
                icon.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(icon);
                var name = new TextBlock { Text = def.Title, FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                // At most three aliases are shown, followed by the tip.
                var keys = new TextBlock { Text = $"{string.Join(", ", def.Aliases.Take(3))} – {def.Tip}", Classes = { "dim" }, FontSize = 12, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(keys, 2);
                row.Children.Add(keys);
                body.Children.Add(row);
            }
        }
        body.Children.Add(Caption("EINGABE"));
        body.Children.Add(new TextBlock
        {
            Text = "x,y absolut · @dx,dy relativ · @Länge<Winkel polar · Zahl allein = Abstand in Richtung des Fadenkreuzes · x;y mit Dezimalkomma\n"
                 + "Eingabe/Leertaste = bestätigen bzw. letzten Befehl wiederholen · Esc = abbrechen · Rechtsklick = Eingabe bzw. Optionen\n"
                 + "F3 Objektfang · F7 Raster · F8 Ortho · F9 Fang · F10 Polar · Strg+Z/Y Rückgängig/Wiederherstellen · Strg+A/C/X/V · Entf löschen\n"
                 + "Mausrad zoomen · mittlere Taste ziehen = verschieben, Doppelklick = alles zeigen · Doppelklick auf Text = bearbeiten",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        });
        // The list can be long, so it sits in a ScrollViewer capped at a height of 560.
        await Dialogs.ShowAsync("Befehle und Tastenkürzel", new ScrollViewer { Content = body, MaxHeight = 560 },
            new[] { "OK" }, defaultIndex: 0, icon: MaterialIconKind.QuestionMarkCircleOutline, prominentDefault: true, width: 760);
    }

    async Task CheckUpdatesAsync(bool manual)
    {
        // The flag blocks overlapping checks, for example a manual check while an automatic one is
        // running. The finally block clears it on every exit path.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateOffer? offer;
            try { offer = await UpdateService.CheckAsync(manual); }
            catch (Exception ex)
            {
                await ShowError($"Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\nDetails: {ex.Message}");
                return;
            }

            // A null offer means no newer version. Only a manual check reports that to the user;
            // an automatic check stays silent.
            if (offer is null)
            {
                if (manual) await Dialogs.MessageAsync("Updates", $"VectorSlate ist auf dem neuesten Stand (Version {UpdateService.DisplayVersion}).");
                return;
            }

            // The skip key joins version and commit, so version 2.1 with commit abc gives
            // "2.1-abc". A skipped key suppresses automatic prompts only; a manual check still
            // offers it.
            var key = $"{offer.Version}-{offer.Commit}";
            if (!manual && _settings.SkippedUpdate == key) return;

            // Size is in bytes. For example, 5242880 becomes " (5.0 MB)", and a size of zero or
            // less shows no size at all.
            var size = offer.Size > 0 ? $" ({offer.Size / 1024.0 / 1024.0:0.0} MB)" : "";

            var action = Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            // "Überspringen" exists only for automatic checks, so answer 2 can only occur there.
            var buttons = manual ? new[] { action, "Später" } : new[] { action, "Später", "Überspringen" };
            var answer = await Dialogs.MessageAsync($"Neue Version verfügbar",
                $"VectorSlate {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.",
                DialogKind.Info, buttons);
            if (answer == 2) { _settings.SkippedUpdate = key; _settings.Save(); return; }
            if (answer != 0) return;
            if (Platform.Current.UpdatesViaStore) { Platform.Current.OpenStore(); return; }

            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var body = new StackPanel { Spacing = 4, Children = { label, bar } };
            var cts = new System.Threading.CancellationTokenSource();
            // The progress dialog is not awaited, so the download runs while it is open. Its
            // continuation cancels the token once the dialog closes, which turns "Abbrechen" into
            // a download cancellation.
            var dialog = Dialogs.ShowAsync("Update", body, new[] { "Abbrechen" }, defaultIndex: -1, width: 520);
            dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

            string file;
            try
            {
                // Progress<T> posts its callback to the context it was created on, so the bar and
                // label update on the UI thread. A value of 0.42 shows "42 %".
                file = await UpdateService.DownloadAsync(offer, new Progress<double>(v => { bar.Value = v; label.Text = $"Lade herunter … {v * 100:0} %"; }), cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // The progress dialog is closed first so that the error dialog does not open on
                // top of it.
                Dialogs.CancelTop();
                await ShowError($"Das Update konnte nicht geladen werden.\n\nDetails: {ex.Message}");
                return;
            }
            // After a successful download the still-open progress dialog is closed from code.
            if (!dialog.IsCompleted) Dialogs.CancelTop();

            // The installation runs only when ConfirmDiscardAsync returns true.
            if (!await ConfirmDiscardAsync()) return;
            string? failure;
            // InstallUpdateAsync returns null on success or a message on failure. An exception is
            // converted into a message of the same kind, so both are reported by the same dialog.
            try { failure = await Platform.Current.InstallUpdateAsync(file); }
            catch (Exception ex) { failure = $"Die Installation konnte nicht gestartet werden.\n\nDetails: {ex.Message}"; }
            if (failure is not null) await Dialogs.MessageAsync("Update", failure);
        }
        finally { _updateRunning = false; }
    }

    // ----- Farben -------------------------------------------------------------------------

    /// <summary>Anzeigefarbe einer CAD-Farbe; VonLayer ergibt Transparent.</summary>
    static Color ShowColor(CadColor c) => c.IsByLayer ? Colors.Transparent : Color.FromUInt32((uint)(0xFF000000 | c.ToRgb()));

    /// <summary>
    /// Draws a rounded square filled with the colour. ByLayer is drawn transparent with an "L" at
    /// 70 % of the size. The border follows the LineBright resource.
    /// </summary>
    static Control Swatch(CadColor c, double size = 14)
    {
        var swatch = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(c.IsByLayer ? Colors.Transparent : ShowColor(c)),
        };
        swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("LineBright"));
        if (c.IsByLayer)
            swatch.Child = new TextBlock { Text = "L", FontSize = size * 0.7, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return swatch;
    }

    /// <summary>
    /// A menu entry made of a swatch followed by the colour's description.
    /// </summary>
    static Control ColorItem(CadColor c) => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
    {
        Swatch(c), new TextBlock { Text = c.Describe(), VerticalAlignment = VerticalAlignment.Center },
    } };

    /// <summary>Gewicht als Menüzeile.</summary>
    static string WeightText(double w) => w < 0 ? "VonLayer" : $"{CoordInput.Fmt(w)} mm";

    /// <summary>Farbraster: Grundfarben, Farbtöne und freie Eingabe – ACI oder «#RRGGBB».</summary>
    async Task<CadColor?> PickColorAsync(CadColor current, bool allowByLayer)
    {
        var grid = new WrapPanel { MaxWidth = 420 };
        CadColor? chosen = null;
        // The grid shows QuickColors followed by 24 ACI hues, 10, 20 and so on up to 240.
        foreach (var c in QuickColors.Concat(Enumerable.Range(1, 24).Select(i => CadColor.Aci(i * 10))))
        {
            // ByLayer is left out when the caller does not allow it.
            if (c.IsByLayer && !allowByLayer) continue;
            var pick = c;
            var b = new Button { Content = Swatch(c, 22), Padding = new Thickness(4), Margin = new Thickness(2), Background = Brushes.Transparent };
            ToolTip.SetTip(b, c.Describe());
            // The current colour is marked with a thicker border in the Accent colour.
            if (c == current) b.BorderThickness = new Thickness(2);
            b.Bind(Button.BorderBrushProperty, b.GetResourceObservable("Accent"));
            // A swatch click stores the colour and accepts the dialog straight away.
            b.Click += (_, _) => { chosen = pick; Dialogs.AcceptTop(); };
            grid.Children.Add(b);
        }

        // The text box is prefilled with the index for Kind 1, with six hex digits for Kind 2, and
        // is empty otherwise.
        var custom = new TextBox { Watermark = "Farbindex 1–255 oder #RRGGBB", Text = current.Kind == 1 ? current.Index.ToString() : current.Kind == 2 ? $"#{current.Rgb:X6}" : "" };
        var body = new StackPanel { Spacing = 10, Children = { grid, custom } };
        var answer = await Dialogs.ShowAsync("Farbe", body, new[] { "Übernehmen", "Abbrechen" }, defaultIndex: 0, cancelIndex: 1, icon: MaterialIconKind.PaletteOutline, width: 520);
        // A swatch choice is checked before the button index, so it wins over the text box.
        if (chosen is not null) return chosen;
        if (answer != 0) return null;
        var t = (custom.Text ?? "").Trim();
        // "#FF8000" passes the length-7 check, and its hex part parses to 16744448.
        if (t.StartsWith('#') && t.Length == 7 && int.TryParse(t[1..], System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            return CadColor.FromRgb(rgb);
        // Indices from 1 to 255 are accepted: "200" gives ACI 200, while "0", "300" or any invalid
        // text return null, the same result as cancelling.
        return int.TryParse(t, out var index) && index is >= 1 and <= 255 ? CadColor.Aci(index) : null;
    }
}
