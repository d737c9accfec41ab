using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;

namespace Neo.Ui;

/// <summary>
/// In-window dialogs and toasts, laid over the view. Dialogs stack; only the top one takes input.
/// Enter presses the default button, Escape cancels.
/// </summary>
public sealed class DialogHost : Panel
{
    /// <summary>The last host created; null until the main view exists.</summary>
    public static DialogHost? Instance { get; private set; }

    sealed class Dlg
    {
        public Control Overlay = null!;
        public int Default, Cancel;
        public Func<int, bool>? Validate;
        public IInputElement? Prev;
        public readonly TaskCompletionSource<int> Done = new();
    }

    readonly List<Dlg> _stack = new();
    Control? _toast;

    public DialogHost()
    {
        Instance = this;
        // Bubbling: a control that handles Enter itself (multi-line text box, focused button)
        // keeps it.
        KeyDown += (_, e) =>
        {
            if (_stack.Count == 0) return;
            if (e.Key == Key.Escape) e.Handled = CancelTop();
            else if (e.Key == Key.Enter && _stack[^1].Default >= 0) { AcceptTop(); e.Handled = true; }
        };
    }

    public bool HasOpenDialog => _stack.Count > 0;

    /// <summary>Shows a dialog and returns the pressed button's index; Escape returns cancelIndex
    /// (negative = dismissed). A button is refused while validate(index) is false. A negative
    /// defaultIndex leaves Enter to the content.</summary>
    public Task<int> ShowAsync(string title, Control content, string[] buttons, int defaultIndex = 0, int cancelIndex = -1,
        Func<int, bool>? validate = null, MaterialIconKind? icon = null, double width = 440, bool prominentDefault = true)
    {
        var d = new Dlg { Default = defaultIndex, Cancel = cancelIndex, Validate = validate,
            Prev = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 14) };
        if (icon is { } kind)
        {
            var i = UiKit.Icon(kind, 22);
            i.Bind(TemplatedControl.ForegroundProperty, i.GetResourceObservable("Accent"));
            head.Children.Add(i);
        }
        head.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        for (int i = 0; i < buttons.Length; i++)
        {
            int n = i;
            var b = new Button { Content = buttons[i], MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (i == defaultIndex && prominentDefault) b.Classes.Add("primary");
            b.Click += (_, _) => Press(d, n);
            row.Children.Add(b);
        }
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(row, Dock.Bottom);
        // MaxWidth with the default stretch centres the card and narrows it on small screens.
        var card = new Border
        {
            Child = new DockPanel { Children = { head, row, content } },
            MaxWidth = width, Margin = new Thickness(16), Padding = new Thickness(20),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center, Focusable = true,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Bg1"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LineBright"));
        d.Overlay = new Border { Background = new SolidColorBrush(Colors.Black, 0.5), Child = card };
        Children.Add(d.Overlay);
        _stack.Add(d);
        // Keys reach the host only from inside it. Content may move the focus on (posted later).
        Dispatcher.UIThread.Post(() => card.Focus(), DispatcherPriority.Loaded);
        return d.Done.Task;
    }

    void Press(Dlg d, int index)
    {
        if (index >= 0 && d.Validate != null && !d.Validate(index)) return;
        Close(d, index);
    }

    void Close(Dlg d, int result)
    {
        if (!_stack.Remove(d)) return;
        Children.Remove(d.Overlay);
        d.Prev?.Focus();
        d.Done.TrySetResult(result);
    }

    /// <summary>Closes the top dialog with its cancel result; false when none is open.</summary>
    public bool CancelTop()
    {
        if (_stack.Count == 0) return false;
        Close(_stack[^1], _stack[^1].Cancel);
        return true;
    }

    /// <summary>Presses the top dialog's default button (validated like a click).</summary>
    public void AcceptTop()
    {
        if (_stack.Count > 0 && _stack[^1].Default >= 0) Press(_stack[^1], _stack[^1].Default);
    }

    public Task<int> MessageAsync(string title, string text, DialogKind kind = DialogKind.Info, params string[] buttons)
    {
        if (buttons.Length == 0) buttons = new[] { "OK" };
        var icon = kind switch
        {
            DialogKind.Question => MaterialIconKind.HelpCircleOutline,
            DialogKind.Warning => MaterialIconKind.AlertOutline,
            DialogKind.Error => MaterialIconKind.AlertCircleOutline,
            _ => MaterialIconKind.InformationOutline,
        };
        return ShowAsync(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, buttons, icon: icon);
    }

    public async Task<bool> ConfirmAsync(string title, string text, string yes, string no) =>
        await MessageAsync(title, text, DialogKind.Question, yes, no) == 0;

    /// <summary>Asks for a line of text; null when cancelled. validate returns an error message
    /// (shown under the box, the dialog stays open) or null when the text is fine.</summary>
    public async Task<string?> InputAsync(string title, string prompt, string initial, Func<string, string?>? validate = null)
    {
        var box = new TextBox { Text = initial };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        var body = new StackPanel { Spacing = 6, Children = { new TextBlock { Text = prompt }, box, error } };
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Background);
        int r = await ShowAsync(title, body, new[] { "OK", "Abbrechen" }, 0, 1, i =>
        {
            if (i != 0 || validate == null) return true;
            error.Text = validate(box.Text ?? "");
            error.IsVisible = error.Text != null;
            return error.Text == null;
        }, MaterialIconKind.FormTextbox);
        return r == 0 ? box.Text ?? "" : null;
    }

    /// <summary>A list of rows to pick from; the row's index, or -1 when cancelled.</summary>
    public async Task<int> ChooseAsync(string title, List<(MaterialIconKind, string, string?)> items)
    {
        int pick = -1;
        var list = new StackPanel { Spacing = 2 };
        for (int i = 0; i < items.Count; i++)
        {
            int n = i;
            var (kind, text, sub) = items[i];
            list.Children.Add(UiKit.Row(kind, text, sub ?? "", () => { pick = n; CancelTop(); }));
        }
        await ShowAsync(title, list, new[] { "Abbrechen" }, -1, 0);
        return pick;
    }

    /// <summary>A short note at the bottom that fades out after the given seconds.</summary>
    public void Toast(string text, double seconds = 3)
    {
        if (_toast != null) Children.Remove(_toast);
        var t = new Border
        {
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            Padding = new Thickness(14, 8), Margin = new Thickness(24), MaxWidth = 520,
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(400) } },
        };
        t.Bind(Border.BackgroundProperty, t.GetResourceObservable("Bg3"));
        t.Bind(Border.BorderBrushProperty, t.GetResourceObservable("Accent"));
        Children.Add(_toast = t);
        DispatcherTimer.RunOnce(() => t.Opacity = 0, TimeSpan.FromSeconds(seconds));
        DispatcherTimer.RunOnce(() => Children.Remove(t), TimeSpan.FromSeconds(seconds + 0.4));
    }
}
