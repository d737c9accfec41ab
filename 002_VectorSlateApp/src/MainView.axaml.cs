/*
 * Builds and refreshes the compact touch layout of the main view. It has a header bar with menu,
 * title, dirty marker and quick actions, a canvas that fills the middle, and a footer with a
 * prompt area, a category tab strip and a scrolling tool row. The prompt area is rebuilt from
 * scratch on every refresh and shows one of three panels. An active tool gets its prompt, keywords
 * and an input box. A non-empty selection gets edit commands. Otherwise it shows drawing-aid
 * toggles and the current layer. Text typed into the box is kept in _mobileInput and passed to the
 * editor by SubmitMobile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    public event EventHandler<string>? TitleChanged;
    public event EventHandler? QuitRequested;

    readonly ContentControl _promptHost;
    readonly ContentControl _toolRow;
    readonly StackPanel _catStrip;
    /// <summary>
    /// Name of the chosen tool category. RefreshToolRow looks it up in MobileCats with First, so it
    /// must match one entry's name or that call throws.
    /// </summary>
    string _mobileCat;
    /// <summary>
    /// Only assigned by BuildCompact, so it is null outside the compact layout; every use checks
    /// for null.
    /// </summary>
    Button? _propsButton;
    /// <summary>
    /// Input box of the current tool panel. It is null whenever the active tool expects neither a
    /// point nor a number, and then SubmitMobile sends an empty string.
    /// </summary>
    TextBox? _mobileInput;
    readonly AppSettings _settings;
    readonly bool _mobile;
    /// <summary>
    /// RefreshPromptBar does nothing unless this is true.
    /// </summary>
    bool _compact;
    readonly Editor _ed;
    readonly CadCanvas Canvas;
    readonly DialogHost Dialogs;
    readonly Grid _root;
    readonly Panel _backstage;
    readonly ContentControl _ribbonHost;
    readonly StackPanel _tabStrip;
    readonly TextBlock _titleText;
    readonly Border _dirtyDot;
    readonly TextBlock _coords;
    readonly TextBlock _zoomText;
    readonly TextBox _cmd;
    readonly TextBlock _prompt;
    readonly StackPanel _history;
    readonly StackPanel _props;
    readonly StackPanel _layers;
    readonly ComboBox _layerCombo;
    readonly ContentControl _layerSwatch;
    readonly Dictionary<string, Control> _tabs;
    readonly List<(ToggleButton, Func<bool>)> _toggles;
    readonly DispatcherTimer _autosave;
    string _currentTab;
    bool _updatingUi;
    readonly List<string> _cmdHistory;
    int _cmdHistoryPos;
    string? _docName;
    string? _docPath;
    IStorageFile? _docStorage;
    Func<string, Task<bool>>? _docWriteBack;
    bool _started;
    ScrollViewer? _historyScroll;
    bool _updateRunning;

    void BuildCompact(DockPanel main)
    {
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        top.Children.Add(UiKit.Tool(MaterialIconKind.Menu, "Datei", ShowBackstage, null, false));

        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0) };
        title.Children.Add(_titleText);
        // Binding to the resource observable, rather than setting the colour once, lets the dot
        // follow changes to the "Accent3" resource.
        _dirtyDot.Bind(Border.BackgroundProperty, _dirtyDot.GetResourceObservable("Accent3"));
        title.Children.Add(_dirtyDot);
        Grid.SetColumn(title, 1);
        top.Children.Add(title);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Undo, "Rückgängig", _ed.Undo, null, false));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Redo, "Wiederherstellen", _ed.Redo, null, false));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.LayersOutline, "Layer", () => LayerDialogAsync(), null, false));
        _propsButton = UiKit.Tool(MaterialIconKind.Tune, "Eigenschaften der Auswahl", () => PropertiesDialogAsync(), null, false);
        actions.Children.Add(_propsButton);
        actions.Children.Add(UiKit.Tool(MaterialIconKind.FitToScreen, "Alles zeigen", Canvas.ZoomExtents, null, false));
        Grid.SetColumn(actions, 2);
        top.Children.Add(actions);

        var header = Bar(top, default, new Thickness(2, 2));
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);

        var bottom = new StackPanel();
        bottom.Children.Add(_promptHost);
        // Cleared first so that calling BuildCompact again does not duplicate the category tabs.
        _catStrip.Children.Clear();
        foreach (var cat in MobileCats)
        {
            // Copied into a local so that each click handler captures its own category name.
            var name = cat.Item1;
            var tab = new RadioButton { Content = name, GroupName = "cats", IsChecked = name == _mobileCat };
            tab.Classes.Add("tab");
            tab.Click += (_, _) =>
            {
                _mobileCat = name;
                RefreshToolRow();
            };
            _catStrip.Children.Add(tab);
        }
        bottom.Children.Add(UiKit.HScroll(_catStrip));
        bottom.Children.Add(_toolRow);

        var footer = Bar(bottom, new Thickness(0, 1, 0, 0), new Thickness(2, 2, 2, 4));
        DockPanel.SetDock(footer, Dock.Bottom);
        main.Children.Add(footer);
        // Fills the footer once at build time; later changes call these refresh methods again.
        RefreshToolRow();
        RefreshPromptBar();

        // Added last so the DockPanel gives the canvas the space left between header and footer.
        var host = new Panel();
        host.Children.Add(Canvas);
        main.Children.Add(host);
    }

    /// <summary>
    /// Replaces the whole tool row with one button per command id listed for the current category,
    /// then re-syncs the tab checks.
    /// </summary>
    void RefreshToolRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var id in MobileCats.First(c => c.Item1 == _mobileCat).Item2)
        {
            var c = Commands.Get(id);
            var b = UiKit.Tool(c.Icon, c.Tip, () => RunCommand(c), c.Title, true);
            // The minimum width keeps the labelled touch buttons a usable size even for short
            // titles.
            b.MinWidth = 62;
            row.Children.Add(b);
        }
        _toolRow.Content = UiKit.HScroll(row);
        // Checks only the tab whose string content equals _mobileCat, so the strip stays correct
        // when this runs without a tab click.
        foreach (var rb in _catStrip.Children.OfType<RadioButton>())
            rb.IsChecked = (string?)rb.Content == _mobileCat;
    }

    /// <summary>
    /// With no active tool, the prompt area's content depends on whether anything is selected. It
    /// is therefore rebuilt here; while a tool runs, its panel stays as it is.
    /// </summary>
    void RefreshSelectionBar()
    {
        if (_propsButton != null)
            _propsButton.IsEnabled = _ed.Selection.Count > 0;
        if (_compact && _ed.Active == null)
            RefreshPromptBar();
    }

    /// <summary>
    /// Picks the panel in a fixed order: active tool first, then a non-empty selection, then the
    /// idle status bar. Each branch replaces _promptHost.Content.
    /// </summary>
    void RefreshPromptBar()
    {
        if (!_compact)
            return;
        var tool = _ed.Active;
        if (_propsButton != null)
            _propsButton.IsEnabled = _ed.Selection.Count > 0;

        if (tool != null)
        {
            var panel = new StackPanel { Spacing = 4, Margin = new Thickness(8, 4, 8, 2) };
            var prompt = new TextBlock { Text = tool.Title + ": " + tool.FullPrompt, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            prompt.Bind(TextBlock.ForegroundProperty, prompt.GetResourceObservable("Accent"));
            panel.Children.Add(prompt);

            var row = new DockPanel();
            // The confirm button's tooltip depends on whether the tool is waiting for a selection
            // or for typed input; both run SubmitMobile.
            var done = UiKit.Tool(MaterialIconKind.Check, tool.Expect == InputKind.Select ? "Auswahl fertig" : "Eingabe / Fertig", () => SubmitMobile(), null, false);
            var cancel = UiKit.Tool(MaterialIconKind.Close, "Abbrechen", () => _ed.Cancel(), null, false);
            // Both buttons dock right. Cancel is added first, so it sits at the far right with
            // confirm to its left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(done, Dock.Right);
            row.Children.Add(cancel);
            row.Children.Add(done);

            var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var kw in tool.Keywords)
            {
                var b = new Button { Content = kw, Padding = new Thickness(10, 4) };
                b.Classes.Add("ghost");
                // Sends the keyword text as editor input, the same way a typed entry would be
                // sent.
                b.Click += (_, _) =>
                {
                    _ed.Input(kw);
                    Canvas.UpdateCursor();
                };
                options.Children.Add(b);
            }
            if (tool.Expect == InputKind.Select)
            {
                var win = new ToggleButton
                {
                    Content = UiKit.IconLabel(MaterialIconKind.SelectionDrag, "Rahmen", 18, false),
                    IsChecked = Canvas.TouchWindowSelect,
                    Padding = new Thickness(10, 4)
                };
                win.Classes.Add("chip");
                // Writes the toggle state straight to the canvas, so window selection changes
                // without rebuilding the panel.
                win.Click += (_, _) => Canvas.TouchWindowSelect = win.IsChecked == true;
                options.Children.Add(win);

                var all = new Button { Content = "Alle", Padding = new Thickness(10, 4) };
                all.Classes.Add("ghost");
                all.Click += (_, _) => _ed.SelectAll();
                options.Children.Add(all);
            }

            // Only point and number input get a text box; the watermark shows the accepted forms.
            if (tool.Expect == InputKind.Point || tool.Expect == InputKind.Number)
            {
                var input = new TextBox
                {
                    Watermark = tool.Expect == InputKind.Number ? "Wert" : "Wert, x;y oder @dx;dy",
                    MinWidth = 120,
                    Width = 150,
                    Margin = new Thickness(0, 0, 4, 0),
                    Text = ""
                };
                input.KeyDown += (_, e) =>
                {
                    // Enter submits the box and marks the key handled, so the key goes no further.
                    if (e.Key == Key.Enter)
                    {
                        SubmitMobile();
                        e.Handled = true;
                    }
                };
                _mobileInput = input;
                // Docked right after the buttons, so the box sits left of the confirm button.
                DockPanel.SetDock(input, Dock.Right);
                row.Children.Add(input);
            }
            else
                _mobileInput = null;

            // Added last, so the keyword strip fills whatever width the docked controls leave.
            row.Children.Add(UiKit.HScroll(options));
            panel.Children.Add(row);
            _promptHost.Content = panel;
            return;
        }

        // Neither remaining panel has an input box, so SubmitMobile must not read a stale one.
        _mobileInput = null;
        if (_ed.Selection.Count > 0)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(6, 2) };
            var count = new TextBlock
            {
                Text = $"{_ed.Selection.Count} gewählt",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            count.Classes.Add("accent");
            bar.Children.Add(count);
            // A fixed set of edit command ids shown whenever something is selected; Commands.Get
            // resolves each to its icon and title.
            foreach (var id in new[] { "move", "copy", "rotate", "mirror", "scale", "erase" })
            {
                var c = Commands.Get(id);
                bar.Children.Add(UiKit.Tool(c.Icon, c.Title, () => RunCommand(c), null, false));
            }
            bar.Children.Add(UiKit.Tool(MaterialIconKind.Tune, "Eigenschaften", () => PropertiesDialogAsync(), null, false));
            bar.Children.Add(UiKit.Tool(MaterialIconKind.SelectionOff, "Auswahl aufheben", _ed.ClearSelection, null, false));
            _promptHost.Content = UiKit.HScroll(bar);
            return;
        }

        var status = new DockPanel { Margin = new Thickness(8, 2) };
        var aids = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each chip reads its state once when the panel is built and writes back through the
        // setter on click. A change made elsewhere shows only after the next rebuild.
        void AddAid(string label, Func<bool> get, Action<bool> set)
        {
            var chip = new ToggleButton { Content = label, IsChecked = get() };
            chip.Classes.Add("chip");
            chip.Click += (_, _) => set(chip.IsChecked == true);
            aids.Children.Add(chip);
        }
        AddAid("Objektfang", () => Canvas.OsnapOn, v => Canvas.OsnapOn = v);
        AddAid("Ortho", () => Canvas.OrthoOn, v => Canvas.OrthoOn = v);
        AddAid("Polar", () => Canvas.PolarOn, v => Canvas.PolarOn = v);
        AddAid("Raster", () => Canvas.GridOn, v => Canvas.GridOn = v);
        AddAid("Fang", () => Canvas.SnapOn, v => Canvas.SnapOn = v);
        AddAid("Rahmen", () => Canvas.TouchWindowSelect, v => Canvas.TouchWindowSelect = v);

        // The label holds the layer name at build time; it changes only when the prompt bar is
        // rebuilt.
        var layer = new Button
        {
            Content = UiKit.IconLabel(MaterialIconKind.Layers, Doc.CurrentLayer, 16, false),
            Padding = new Thickness(8, 4)
        };
        layer.Classes.Add("ghost");
        layer.Click += (_, _) => LayerDialogAsync();
        DockPanel.SetDock(layer, Dock.Right);
        status.Children.Add(layer);
        status.Children.Add(UiKit.HScroll(aids));
        _promptHost.Content = status;
    }

    /// <summary>
    /// Passes the box text, or an empty string when there is no box, to the editor and then updates
    /// the canvas cursor. The box is not cleared here; it is replaced when the prompt bar is next
    /// rebuilt.
    /// </summary>
    void SubmitMobile()
    {
        var text = _mobileInput?.Text ?? "";
        _ed.Input(text);
        Canvas.UpdateCursor();
    }
}
