/*
 * Creates the editor's main view: an editor over a default drawing, a canvas bound to it and a set
 * of fixed controls that are built once and reused by every layout. Editor and canvas events are
 * wired to refresh methods that update title, prompt, coordinates, zoom, layers and properties;
 * `_updatingUi` suppresses the layer and property refreshes while it is set. `BuildLayout`
 * detaches the reused controls and rebuilds a wide or compact tree, and runs again whenever the
 * width crosses `CompactWidth` on desktop. When attached, the view sends its title and hooks
 * TopLevel input every time, but runs startup work only once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.App.Views;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using Drawing = VectorSlate.Core.Model.Drawing;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl {
    /// <summary>Unter dieser Breite wird der kompakte Aufbau gewählt.</summary>
    const double CompactWidth = 720;

    public MainView(string? startupFile)
    {
        _settings = VectorSlateApp.Settings;
        // Any platform that is not a desktop counts as mobile; mobile is always compact and never
        // rebuilds on resize.
        _mobile = Platform.Current is not DesktopPlatform;
        _ed = new Editor(Drawing.CreateDefault());
        _ed.Ui = new ToolUi(this);
        Canvas = new CadCanvas(_ed);
        Dialogs = new DialogHost();
        _root = new Grid();
        _backstage = new Panel { IsVisible = false };
        _backstage.Bind(Panel.BackgroundProperty, _backstage.GetResourceObservable("Bg0"));
        _promptHost = new ContentControl();
        _toolRow = new ContentControl();
        _catStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        _mobileCat = MobileCats[0].Name;
        _ribbonHost = new ContentControl();
        _tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        _titleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        _dirtyDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        _coords = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 170, FontFamily = new FontFamily("monospace"), FontSize = 12 };
        _zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 52, TextAlignment = TextAlignment.Center, FontSize = 12 };
        _cmd = new TextBox { Watermark = "Befehl eingeben (z. B. L, C, TR) oder Koordinaten", BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _prompt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _history = new StackPanel();
        _props = new StackPanel { Spacing = 4, Margin = new Thickness(12, 4) };
        _layers = new StackPanel { Spacing = 1 };
        _layerCombo = new ComboBox { MinWidth = 150 };
        _layerSwatch = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        _tabs = new Dictionary<string, Control>();
        _toggles = new List<(ToggleButton, Func<bool>)>();
        // The autosave timer is only started after the first attach, not here.
        _autosave = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _currentTab = "Start";
        _cmdHistory = new List<string>();
        _docName = "Zeichnung1.dxf";
        Content = _root;

        // Must follow the creation of `Canvas`, because it writes the canvas aid flags.
        ApplyAidsFromSettings();
        _ed.Message += (text, warn) => Say(text, warn);
        _ed.Changed += OnDocChanged;
        // Selection changes skip the property panel while `_updatingUi` is set, but always refresh
        // the selection bar.
        _ed.SelectionChanged += () => { if (!_updatingUi) RefreshProperties(); RefreshSelectionBar(); };
        _ed.ToolChanged += RefreshPrompt;
        Canvas.CursorMoved += () => _coords.Text = $"{CoordInput.Fmt(Canvas.CursorWorld.X, 3)} ; {CoordInput.Fmt(Canvas.CursorWorld.Y, 3)}";
        // For example, a `ZoomScale` of 1.5 shows "150 %".
        Canvas.ViewChanged += () => _zoomText.Text = $"{Canvas.ZoomScale * 100:0} %";
        Canvas.MenuRequested += ShowCanvasMenu;
        Canvas.EntityDoubleClicked += OnEntityDoubleClicked;
        // The tunnel route lets this handler see keys before the TextBox itself consumes them.
        _cmd.AddHandler(KeyDownEvent, OnCmdKeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, OnDrop);
        _autosave.Tick += (_, _) => AutoSave();
        // Rebuilds only when the width crosses the threshold: at 800→700 with `_compact` false the
        // test gives true ≠ false and the layout is rebuilt, while 700→650 does not rebuild.
        SizeChanged += (_, e) => { if (!_mobile && (e.NewSize.Width < CompactWidth) != _compact) BuildLayout(); };

        BuildLayout();
        RefreshLayerUi();
        RefreshProperties();
        RefreshPrompt();
        AttachedToVisualTree += async (_, _) =>
        {
            // The window subscribes to TitleChanged after the view is built, so the title is sent once attached.
            UpdateTitle();
            if (TopLevel.GetTopLevel(this) is { } top)
            {
                // Each handler is removed before it is added, so attaching again never registers
                // it twice.
                top.BackRequested -= OnBackRequested; top.BackRequested += OnBackRequested;
                // Keys are taken at the TopLevel, so they still arrive when the focused control was removed.
                top.RemoveHandler(KeyDownEvent, OnPreviewKeyDown); top.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
                top.RemoveHandler(TextInputEvent, OnPreviewTextInput); top.AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);
            }
            // Attaching can happen more than once; the handlers above are renewed each time, but
            // the startup steps below run only on the first attach.
            if (_started) return;
            _started = true;
            _autosave.Start();
            // A file given at startup is opened; otherwise recovery is offered instead.
            if (startupFile != null) await OpenPathAsync(startupFile);
            else await OfferRecoveryAsync();
            if (_settings.CheckUpdatesOnStartup) await CheckUpdatesAsync(false);
            await CompanyBranding.CheckForUpdateAsync();
        };
    }

    Drawing Doc => _ed.Doc;

    /// <summary>Zeile im Befehlsverlauf.</summary>
    void Say(string text, bool warn = false)
    {
        var line = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // The binding follows the resource, so the line's colour tracks later changes to "Warning"
        // or "TextDim".
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable(warn ? "Warning" : "TextDim"));
        _history.Children.Add(line);
        // The history keeps the newest 200 lines.
        if (_history.Children.Count > 200) _history.Children.RemoveAt(0);
        // Posted at background priority so scrolling happens after the new line is laid out;
        // `_historyScroll` is null when the current layout has no history scroller.
        Dispatcher.UIThread.Post(() => _historyScroll?.ScrollToEnd(), DispatcherPriority.Background);
        // In the compact layout, warnings also appear as a toast.
        if (_compact && warn) Dialogs.Toast(text);
    }

    /// <summary>
    /// Wraps a control in a border using the "Bg1" background and "Line" brush; thickness and
    /// padding default to zero.
    /// </summary>
    Border Bar(Control child, Thickness border = default, Thickness padding = default)
    {
        var b = new Border { Child = child, BorderThickness = border, Padding = padding };
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable("Bg1"));
        b.Bind(Border.BorderBrushProperty, b.GetResourceObservable("Line"));
        return b;
    }

    Control Brand()
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The logo image is added only when `Logo()` returns one.
        if (Logo() is { } logo) p.Children.Add(new Image { Source = logo, Width = 22, Height = 22 });
        var name = new TextBlock { Text = "VectorSlate", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Accent"));
        p.Children.Add(name);
        return p;
    }

    /// <summary>Baut die Oberfläche breit oder kompakt neu auf; die festen Bedienelemente werden wiederverwendet.</summary>
    void BuildLayout()
    {
        // Before the first layout `Bounds.Width` is 0, so desktop starts wide.
        _compact = _mobile || (Bounds.Width > 0 && Bounds.Width < CompactWidth);
        // A control can have only one parent, so every reused control is detached from whatever
        // panel, content control or decorator held it before the new tree takes it.
        foreach (var c in new Control[] { _titleText, _dirtyDot, _tabStrip, _ribbonHost, _coords, _layerSwatch, _layerCombo,
                     _zoomText, _history, _prompt, _cmd, _props, _layers, Canvas, _promptHost, _catStrip, _toolRow, _backstage, Dialogs })
            switch (c.Parent)
            {
                case Panel p: p.Children.Remove(c); break;
                case ContentControl cc: cc.Content = null; break;
                case Decorator d: d.Child = null; break;
            }
        _root.Children.Clear();
        // The tab and toggle registries are cleared because the build methods fill them again for
        // the new layout.
        _tabs.Clear();
        _toggles.Clear();
        _historyScroll = null;
        var main = new DockPanel();
        main.Bind(Panel.BackgroundProperty, main.GetResourceObservable("Bg0"));
        if (_compact) BuildCompact(main); else BuildWide(main);
        _root.Children.Add(main);
        // The backstage and dialog host are added after the main panel so they draw on top of it.
        _root.Children.Add(_backstage);
        _root.Children.Add(Dialogs);
        // An open backstage is shown again so its content is rebuilt in the new layout.
        if (_backstage.IsVisible) ShowBackstage();
    }

    void Mutate(string label, List<Entity> items, Action<Entity> change) => Change(label, items, change);

    /// <summary>Übernimmt das Textfeld: der Fokus wandert zur Zeichenfläche, das Feld speichert beim Verlassen.</summary>
    void Commit() => Canvas.Focus();

    /// <summary>
    /// Only the pattern name is stored on the hatch.
    /// </summary>
    static void InstallPattern(HatchEnt h, HatchPatterns.Def d) => h.Pattern = d.Name;

    void UpdateTitle()
    {
        _titleText.Text = _docName;
        _dirtyDot.IsVisible = _ed.Dirty;
        // For example, a dirty document gives "● Zeichnung1.dxf – VectorSlate".
        TitleChanged?.Invoke(this, (_ed.Dirty ? "● " : "") + _docName + " – VectorSlate");
    }

    void OnDocChanged()
    {
        UpdateTitle();
        // The title is updated even during UI updates; only the layer and property panels are
        // skipped.
        if (_updatingUi) return;
        RefreshLayerUi();
        RefreshProperties();
    }

    void RefreshPrompt()
    {
        // Shows the active tool's title and full prompt, or "Befehl:" when no tool is active.
        _prompt.Text = _ed.Active is { } t ? t.Title + ": " + t.FullPrompt : "Befehl:";
        RefreshPromptBar();
    }

    void ApplyAidsFromSettings()
    {
        Canvas.GridOn = _settings.GridOn;
        Canvas.SnapOn = _settings.SnapOn;
        Canvas.OrthoOn = _settings.OrthoOn;
        Canvas.PolarOn = _settings.PolarOn;
        Canvas.OsnapOn = _settings.OsnapOn;
        Canvas.ShowLineweights = _settings.ShowLineweights;
        // The snap modes are stored as a number and cast to the flags type.
        Canvas.SnapModes = (SnapModes)_settings.SnapModes;
        Canvas.PolarStep = _settings.PolarStep;
    }
}
