/*
 * Builds the wide-screen layout of the main view into a DockPanel: a top bar with brand, file and
 * undo buttons and the export button, then a tab strip with a ribbon host, a status bar, an
 * optional command line and side panel, and finally the canvas. Children are added in a fixed
 * order because DockPanel gives edges to earlier docked children and the remaining space to the
 * last child, so the canvas host must come last. Ribbon content is built on demand: SelectTab
 * creates a tab's ribbon on first use, caches it in _tabs and swaps it into _ribbonHost.
 * BuildTabStrip wires the tab buttons so that "Datei" opens the backstage instead of switching
 * tabs, and Section, SmallTool and Logo supply reusable pieces.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    // ---------------- Breiter Aufbau ----------------

    private void BuildWide(DockPanel main)
    {
        // Brand goes in the left Auto column and the file tools in the right Auto column, while
        // the star column between them pushes the tools to the right edge.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        brand.Children.Add(Brand());
        brand.Children.Add(Neo.Ui.UiKit.VSep());
        brand.Children.Add(_titleText);
        // The background is bound through a resource observable rather than set once, so the dot
        // follows theme changes.
        _dirtyDot.Bind(Border.BackgroundProperty, _dirtyDot.GetResourceObservable("Accent3"));
        brand.Children.Add(_dirtyDot); // Punkt = ungespeicherte Änderungen
        top.Children.Add(brand);

        var file = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // The async commands are started and their task is discarded, so the click handler returns
        // at once while the command runs on.
        file.Children.Add(Neo.Ui.UiKit.Tool(MaterialIconKind.Draw, "Neu (Strg+N)", () => _ = NewAsync()));
        file.Children.Add(Neo.Ui.UiKit.Tool(MaterialIconKind.FolderOpenOutline, "Öffnen (Strg+O)", () => _ = OpenAsync()));
        file.Children.Add(Neo.Ui.UiKit.Tool(MaterialIconKind.ContentSaveOutline, "Speichern (Strg+S)", () => _ = SaveAsync(false)));
        file.Children.Add(Neo.Ui.UiKit.VSep());
        file.Children.Add(Neo.Ui.UiKit.Tool(MaterialIconKind.UndoVariant, "Rückgängig (Strg+Z)", _ed.Undo));
        file.Children.Add(Neo.Ui.UiKit.Tool(MaterialIconKind.RedoVariant, "Wiederherstellen (Strg+Y)", _ed.Redo));
        var exportBtn = new Button { Content = Neo.Ui.UiKit.IconLabel(MaterialIconKind.DownloadOutline, "Plotten / PDF"), Margin = new(8, 0, 0, 0), Padding = new(14, 6) };
        exportBtn.Classes.Add("primary");
        Avalonia.Controls.ToolTip.SetTip(exportBtn, "Zeichnung als PDF, PNG oder SVG ausgeben – mit Rahmen und Schriftfeld (Strg+P)");
        exportBtn.Click += (_, _) => _ = ExportAsync();
        file.Children.Add(exportBtn);
        Grid.SetColumn(file, 2);
        top.Children.Add(file);
        var topBar = Bar(top, padding: new(12, 6));
        DockPanel.SetDock(topBar, Dock.Top);
        main.Children.Add(topBar);

        // The strip is rebuilt before it is wrapped, and BuildTabStrip clears it first, so
        // repeated layout builds do not duplicate tabs.
        BuildTabStrip();
        var tabBar = Bar(_tabStrip, padding: new(8, 0));
        DockPanel.SetDock(tabBar, Dock.Top);
        main.Children.Add(tabBar);
        var ribbonWrap = Bar(_ribbonHost, new(0, 1, 0, 1), new(8, 4));
        // The minimum height keeps the ribbon area from shrinking when a tab's ribbon content is
        // smaller than others.
        ribbonWrap.MinHeight = 76;
        DockPanel.SetDock(ribbonWrap, Dock.Top);
        main.Children.Add(ribbonWrap);
        // Has to run after BuildTabStrip because it checks the radio buttons now in _tabStrip; it
        // restores the tab that was active before a layout rebuild.
        SelectTab(_currentTab);

        // Statusleiste unten: Koordinaten, Schnellumschalter, Maßstab
        var status = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        status.Children.Add(_coords);
        var toggles = AidToggles(false, false);
        Grid.SetColumn(toggles, 1);
        toggles.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        status.Children.Add(toggles);
        var layerBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(10, 0) };
        layerBox.Children.Add(Neo.Ui.UiKit.Icon(MaterialIconKind.Layers, 16));
        layerBox.Children.Add(_layerSwatch);
        layerBox.Children.Add(_layerCombo);
        Grid.SetColumn(layerBox, 2);
        status.Children.Add(layerBox);
        var zoomBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Zooming out uses the reciprocal 1/1.25 = 0.8, so one step out exactly cancels one step
        // in.
        zoomBox.Children.Add(SmallTool(MaterialIconKind.MagnifyMinusOutline, "Verkleinern", () => Canvas.ZoomBy(1 / 1.25)));
        zoomBox.Children.Add(_zoomText);
        zoomBox.Children.Add(SmallTool(MaterialIconKind.MagnifyPlusOutline, "Vergrößern", () => Canvas.ZoomBy(1.25)));
        zoomBox.Children.Add(SmallTool(MaterialIconKind.FitToScreenOutline, "Alles zeigen (ZE)", Canvas.ZoomExtents));
        Grid.SetColumn(zoomBox, 3);
        status.Children.Add(zoomBox);
        var statusWrap = Bar(status, new Thickness(0, 1, 0, 0), new(12, 3));
        statusWrap.MinHeight = 30;
        // Docked to the bottom before the command line, so the status bar sits at the very bottom
        // and the command line appears above it.
        DockPanel.SetDock(statusWrap, Dock.Bottom);
        main.Children.Add(statusWrap);

        // Befehlszeile unten – Verlauf oben, Eingabe darunter
        if (_settings.ShowCommandLine)
        {
            var cmdBar = new DockPanel();
            // Horizontal scrolling is disabled so the history content is limited to the viewport
            // width; the fixed height of 58 shows only the most recent lines.
            _historyScroll = new ScrollViewer { Content = _history, Height = 58, Margin = new(10, 4, 10, 0),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            DockPanel.SetDock(_historyScroll, Dock.Top);
            cmdBar.Children.Add(_historyScroll);
            var inputRow = new DockPanel { Margin = new(6, 2, 6, 4) };
            var editIcon = Neo.Ui.UiKit.Icon(MaterialIconKind.ConsoleLine, 16);
            editIcon.Margin = new(4, 0, 8, 0);
            editIcon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, editIcon.GetResourceObservable("Accent"));
            DockPanel.SetDock(editIcon, Dock.Left);
            inputRow.Children.Add(editIcon);
            _prompt.Margin = new(0, 0, 10, 0);
            _prompt.Bind(TextBlock.ForegroundProperty, _prompt.GetResourceObservable("Accent"));
            _prompt.MaxWidth = 760;
            DockPanel.SetDock(_prompt, Dock.Left);
            inputRow.Children.Add(_prompt);
            // Added last and undocked, so the command input fills the width left after the icon
            // and prompt.
            inputRow.Children.Add(_cmd);
            var inputBox = new Border { Child = inputRow, CornerRadius = new(6), Margin = new(6, 0, 6, 6), BorderThickness = new(1) };
            inputBox.Bind(Border.BackgroundProperty, inputBox.GetResourceObservable("Bg0"));
            inputBox.Bind(Border.BorderBrushProperty, inputBox.GetResourceObservable("LineBright"));
            cmdBar.Children.Add(inputBox);
            var cmdWrap = Bar(cmdBar, new Thickness(0, 1, 0, 0));
            DockPanel.SetDock(cmdWrap, Dock.Bottom);
            main.Children.Add(cmdWrap);
        }

        // Rechts: Eigenschaften + Layer. GridSplitter trennt beide Bereiche anpassbar.
        if (_settings.ShowSidePanel)
        {
            // Rows 3*, Auto and 2* split the height left after the splitter 3:2; with 500 px, the
            // 4 px splitter leaves 496, giving about 298 px to properties and 198 px to layers.
            var side = new Grid { RowDefinitions = new RowDefinitions("3*,Auto,2*"), Width = 300 };
            side.Children.Add(Section("EIGENSCHAFTEN", MaterialIconKind.TuneVariant,
                new ScrollViewer { Content = _props, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }));
            // A transparent background, unlike no background, lets the splitter receive pointer
            // input while staying invisible.
            var split = new GridSplitter { Height = 4, ResizeDirection = Avalonia.Controls.GridResizeDirection.Rows, Background = Avalonia.Media.Brushes.Transparent };
            Grid.SetRow(split, 1);
            side.Children.Add(split);
            var layerTools = new StackPanel { Orientation = Orientation.Horizontal };
            layerTools.Children.Add(SmallTool(MaterialIconKind.Plus, "Neuer Layer", () => _ = NewLayerAsync()));
            layerTools.Children.Add(SmallTool(MaterialIconKind.DotsHorizontal, "Layer verwalten", () => _ = LayerDialogAsync()));
            var layerSec = Section("LAYER", MaterialIconKind.LayersOutline, new ScrollViewer { Content = _layers, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, layerTools);
            Grid.SetRow(layerSec, 2);
            side.Children.Add(layerSec);
            var sideWrap = Bar(side, new Thickness(1, 0, 0, 0));
            // Added after the top and bottom bars, so the side panel spans only the height between
            // them.
            DockPanel.SetDock(sideWrap, Dock.Right);
            main.Children.Add(sideWrap);
        }

        // Canvas füllt die gesamte Mitte
        var canvasHost = new Panel();
        // The canvas host is the last child and therefore fills all remaining space in the centre.
        canvasHost.Children.Add(Canvas);
        main.Children.Add(canvasHost);
    }

    /// <summary>
    /// Produces a titled panel: a header docked at the top with accent icon and label, optional
    /// tools at the header's right, and the body filling the rest.
    /// </summary>
    private static Control Section(string title, MaterialIconKind icon, Control body, Control? tools = null)
    {
        var sp = new DockPanel();
        var header = new DockPanel { Margin = new Thickness(12, 8, 6, 2) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var icn = Neo.Ui.UiKit.Icon(icon, 14);
        icn.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, icn.GetResourceObservable("Accent"));
        left.Children.Add(icn);
        left.Children.Add(new TextBlock { Text = title, Classes = { "label" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        // Tools must be added before the title block, because the title block, as the header's
        // last child, takes whatever width remains.
        if (tools is not null) { DockPanel.SetDock(tools, Dock.Right); header.Children.Add(tools); }
        header.Children.Add(left);
        DockPanel.SetDock(header, Dock.Top);
        sp.Children.Add(header);
        sp.Children.Add(body);
        return sp;
    }

    /// <summary>
    /// Wraps the standard tool button with smaller minimum size and padding for compact bars such
    /// as the status and layer headers.
    /// </summary>
    internal static Button SmallTool(MaterialIconKind kind, string tip, Action click)
    {
        var b = Neo.Ui.UiKit.Tool(kind, tip, click);
        b.MinHeight = 24; b.MinWidth = 26; b.Padding = new Thickness(4, 2);
        return b;
    }

    /// <summary>
    /// Loads the embedded logo asset; any failure returns null, so callers must handle a missing
    /// image.
    /// </summary>
    internal static Avalonia.Media.Imaging.Bitmap? Logo()
    {
        try
        {
            // The using declaration disposes the asset stream when the method returns, after the
            // bitmap has been created from it.
            using var s = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://VectorSlate.App/Assets/logo.png"));
            return new Avalonia.Media.Imaging.Bitmap(s);
        }
        catch { return null; }
    }

    // ---------------- Multifunktionsleiste ----------------

    private void BuildTabStrip()
    {
        // Clearing first makes the method safe to call again when the layout is rebuilt.
        _tabStrip.Children.Clear();
        foreach (var name in TabNames)
        {
            // The tab name is stored in Tag so SelectTab can match buttons to keys, and the shared
            // group name keeps at most one tab checked.
            var rb = new RadioButton { Content = name, Tag = name, GroupName = "ribbon" };
            rb.Classes.Add("tab");
            rb.Click += (_, _) =>
            {
                // "Datei" is not a real tab: it opens the backstage, unchecks itself and
                // re-selects the current tab so the previously active button is checked again
                // after the radio group cleared it.
                if (name == "Datei") { ShowBackstage(); ((ToggleButton)rb).IsChecked = false; SelectTab(_currentTab); }
                else SelectTab(name);
            };
            _tabStrip.Children.Add(rb);
        }
    }

    private void SelectTab(string key)
    {
        // The key is stored first so later layout rebuilds restore this tab.
        _currentTab = key;
        foreach (var rb in _tabStrip.Children.OfType<RadioButton>())
            ((ToggleButton)rb).IsChecked = (string)rb.Tag! == key;
        // Each ribbon is built only once per key and reused from _tabs on later switches, which
        // also keeps its controls' state.
        if (!_tabs.TryGetValue(key, out var tab))
        {
            // Keys not listed here fall to the default case and get the drawing ribbon with
            // drawing, labelling, editing and clipboard groups.
            tab = key switch
            {
                "Ändern" => Ribbon(
                    Group("Transformieren", Big("move"), Big("copy"), Big("rotate"), Big("scale"), Big("mirror"), Big("array")),
                    Group("Bearbeiten", Big("offset"), Big("trim"), Big("extend"), Big("fillet"), Big("chamfer"), Big("break")),
                    Group("Objekte", Big("join"), Big("explode"), Big("erase"))),
                "Bemaßung" => Ribbon(
                    Group("Bemaßen", Big("dimlinear"), Big("dimaligned"), Big("dimradius"), Big("dimdiameter"), Big("dimangular")),
                    Group("Stil", BigAction(MaterialIconKind.Tune, "Bemaßungsstil", "Texthöhe, Pfeile, Nachkommastellen, Maßstab", () => _ = DrawingSettingsAsync(true))),
                    Group("Messen", Big("dist"), Big("area"), Big("id"))),
                "Ansicht" => Ribbon(
                    Group("Zoom", Big("zoomext"), Big("zoomwin"), BigAction(MaterialIconKind.MagnifyPlusOutline, "Vergrößern", "Strg+Mausrad oder Mausrad", () => Canvas.ZoomBy(1.25)), BigAction(MaterialIconKind.MagnifyMinusOutline, "Verkleinern", "Mausrad", () => Canvas.ZoomBy(1 / 1.25))),
                    Group("Zeichenhilfen", AidToggles(false, true)),
                    Group("Fenster",
                        BigToggle(MaterialIconKind.DockRight, "Seitenleiste", "Eigenschaften und Layer ein/aus", () => _settings.ShowSidePanel, v => { _settings.ShowSidePanel = v; _settings.Save(); BuildLayout(); }),
                        BigToggle(MaterialIconKind.ConsoleLine, "Befehlszeile", "Befehlszeile ein/aus", () => _settings.ShowCommandLine, v => { _settings.ShowCommandLine = v; _settings.Save(); BuildLayout(); }),
                        BigAction(MaterialIconKind.ThemeLightDark, "Oberfläche", "Neon oder Dunkel", () => _ = ChooseUiThemeAsync()))),
                _ => Ribbon(
                    Group("Zeichnen", Big("line"), Big("pline"), Big("circle"), Big("arc"), Big("rect"), Big("polygon"), Big("ellipse"), Big("point")),
                    Group("Beschriften", Big("text"), Big("hatch"), Big("dimlinear")),
                    Group("Ändern", Big("move"), Big("copy"), Big("trim"), Big("offset"), Big("fillet"), Big("erase")),
                    Group("Zwischenablage", BigAction(MaterialIconKind.ContentCopy, "Kopieren", "In die Zwischenablage (Strg+C)", () => _ed.CopyToClipboard()), BigAction(MaterialIconKind.ContentPaste, "Einfügen", "Aus der Zwischenablage platzieren (Strg+V)", Paste)))
            };
            // Caching here means later visits skip construction and show the same control instance
            // again.
            _tabs[key] = tab;
        }
        _ribbonHost.Content = tab;
        // Runs on every switch, whether the ribbon was just built or taken from the cache.
        RefreshToggles();
    }
}
