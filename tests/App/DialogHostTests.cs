/*
 * Drives a DialogHost placed in a shown headless window. Each test opens one or more dialogs
 * through ShowAsync, InputAsync or ChooseAsync. It answers them by raising Click on buttons, by
 * calling AcceptTop or CancelTop, or by simulated key presses, then checks the returned task. The
 * helpers act on the last child of the host, which is the topmost dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Neo.Ui;
using Xunit;

namespace VectorSlate.Tests.App;

public class DialogHostTests
{
    /// <summary>
    /// The window is shown so the host sits in a live visual tree and key presses sent to the
    /// window can reach it; tests that only need the host discard the window.
    /// </summary>
    static (Window, DialogHost) Open()
    {
        var host = new DialogHost();
        var w = new Window { Content = host, Width = 800, Height = 600 };
        w.Show();
        return (w, host);
    }

    // The buttons of the top dialog (the last child of the host).
    static List<Button> Buttons(DialogHost h) => h.Children[^1].GetLogicalDescendants().OfType<Button>().ToList();
    /// <summary>
    /// Raises the routed Click event directly, so the button's handlers run without pointer input
    /// or hit testing.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // Checked first: .Result on an open dialog would block the UI thread.
    static T Done<T>(Task<T> t) { Assert.True(t.IsCompleted); return t.Result; }

    [AvaloniaFact]
    public void ShowAsync_returns_clicked_index()
    {
        var (_, h) = Open();
        var t = h.ShowAsync("T", new TextBlock(), new[] { "A", "B", "C" });
        Assert.True(h.HasOpenDialog);
        Click(Buttons(h)[1]);
        Assert.Equal(1, Done(t));
        Assert.False(h.HasOpenDialog);
    }

    [AvaloniaFact]
    public void Validate_keeps_dialog_open_until_it_agrees()
    {
        var (_, h) = Open();
        bool ok = false;
        // validate refuses index 0 while ok is false, so the first click on OK leaves the task
        // pending; index 1 always passes. Once ok is true, AcceptTop completes the task with 0.
        var t = h.ShowAsync("T", new TextBlock(), new[] { "OK", "Abbrechen" }, 0, 1, validate: i => i != 0 || ok);
        Click(Buttons(h)[0]);
        Assert.False(t.IsCompleted);
        ok = true;
        h.AcceptTop();
        Assert.Equal(0, Done(t));
    }

    [AvaloniaFact]
    public void Escape_dismisses_negative_and_Enter_presses_default()
    {
        var (w, h) = Open();
        var t = h.ShowAsync("T", new TextBlock(), new[] { "OK" });
        // Pending dispatcher jobs run before the key press so the freshly shown dialog is in place
        // to receive it.
        Dispatcher.UIThread.RunJobs();
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        // Even with a single button, Escape completes the task with a negative value rather than
        // with a button index.
        Assert.True(Done(t) < 0);
        var t2 = h.ShowAsync("T", new TextBlock(), new[] { "A", "B" }, defaultIndex: 1);
        Dispatcher.UIThread.RunJobs();
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(1, Done(t2));
    }

    [AvaloniaFact]
    public void Stacked_dialogs_close_top_first()
    {
        var (_, h) = Open();
        // Two dialogs stack up. Each CancelTop closes only the newest one and returns true, and it
        // returns false once none is left.
        var lower = h.ShowAsync("A", new TextBlock(), new[] { "OK" });
        var upper = h.ShowAsync("B", new TextBlock(), new[] { "OK" });
        Assert.True(h.CancelTop());
        Assert.True(upper.IsCompleted);
        Assert.False(lower.IsCompleted);
        Assert.True(h.CancelTop());
        Assert.False(h.CancelTop());
    }

    [AvaloniaFact]
    public void InputAsync_shows_error_and_returns_text_or_null()
    {
        var (_, h) = Open();
        // The validator returns an error text for an empty value and null otherwise. Starting from
        // an empty value, the first AcceptTop is refused and "leer" becomes visible in the dialog.
        var t = h.InputAsync("T", "Name", "", v => v.Length == 0 ? "leer" : null);
        var box = h.Children[^1].GetLogicalDescendants().OfType<TextBox>().Single();
        h.AcceptTop();
        Assert.False(t.IsCompleted);
        Assert.Contains(h.Children[^1].GetLogicalDescendants().OfType<TextBlock>(), b => b.Text == "leer" && b.IsVisible);
        box.Text = "L1";
        h.AcceptTop();
        Assert.Equal("L1", Done(t));
        var t2 = h.InputAsync("T", "Name", "x");
        // Cancelling an input dialog yields null, not its initial text "x".
        h.CancelTop();
        Assert.Null(Done(t2));
    }

    [AvaloniaFact]
    public void ChooseAsync_returns_row_index_or_negative()
    {
        var (_, h) = Open();
        var items = new List<(Material.Icons.MaterialIconKind, string, string?)>
            { (Material.Icons.MaterialIconKind.Printer, "PDF", null), (Material.Icons.MaterialIconKind.Draw, "DXF", "x") };
        var t = h.ChooseAsync("T", items);
        // Choice rows carry the "row" class, and the second row button yields index 1.
        Click(Buttons(h).Where(b => b.Classes.Contains("row")).ElementAt(1));
        Assert.Equal(1, Done(t));
        var t2 = h.ChooseAsync("T", items);
        // The one button without the "row" class dismisses the chooser and yields a negative
        // result.
        Click(Buttons(h).Single(b => !b.Classes.Contains("row")));
        Assert.True(Done(t2) < 0);
    }
}
