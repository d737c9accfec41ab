/*
 * Hosts the main view in a window sized from stored settings, shrinks and centres it when that
 * size does not fit the screen, mirrors the view's title, asks the view to confirm discarding
 * changes before closing and saves the window placement once closing is confirmed.
 */
using Avalonia;
using Avalonia.Controls;

namespace VectorSlate.App;

/// <summary>App window around the editor view.</summary>
public sealed class MainWindow : Window {
    private readonly MainView _view;
    private bool _closeConfirmed;

    public MainWindow(MainView view) {
        _view = view;
        Content = view;
        Title = "VectorSlate";
        MinWidth = 420; MinHeight = 420;
        var s = VectorSlateApp.Settings;
        // The stored size is never used below the minimum size.
        Width = Math.Max(MinWidth, s.WindowWidth);
        Height = Math.Max(MinHeight, s.WindowHeight);
        // Fit the visible work area when the stored size does not fit on this screen.
        Opened += (_, _) => {
            var screen = Screens.ScreenFromWindow(this);
            if (screen == null) return;
            // `WorkingArea` is in pixels; dividing by the scaling gives the same units as `Width`
            // and `Height`.
            var area = screen.WorkingArea.ToRect(screen.Scaling);
            if (Width <= area.Width && Height <= area.Height) return;
            // Shrinks to 20 below the work area but never below the minimum, e.g. an area of 1280
            // by 700 turns a height of 900 into 680.
            Width = Math.Max(MinWidth, Math.Min(Width, area.Width - 20));
            Height = Math.Max(MinHeight, Math.Min(Height, area.Height - 20));
            // The free space is halved and scaled back to pixels: an area width of 1280 with width
            // 1260 leaves 10 units, i.e. 15 pixels at scaling 1.5.
            Position = new PixelPoint(screen.WorkingArea.X + (int)((area.Width - Width) / 2 * screen.Scaling),
                                      screen.WorkingArea.Y + (int)((area.Height - Height) / 2 * screen.Scaling));
        };
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
        try {
            using var x = Avalonia.Platform.AssetLoader.Open(new Uri("avares://VectorSlate.App/Assets/logo.png"));
            Icon = new WindowIcon(new Avalonia.Media.Imaging.Bitmap(x));
        } catch { /* icon is cosmetic */ }
        view.TitleChanged += (_, t) => Title = t;
        // The flag lets `OnClosing` skip the confirmation for a quit the view already confirmed.
        view.QuitRequested += (_, _) => { _closeConfirmed = true; Close(); };
    }

    /// <summary>
    /// Closing is cancelled first because the confirmation is awaited; after a yes, `Close()` runs
    /// again and passes the flag check.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e) {
        base.OnClosing(e);
        if (_closeConfirmed) { SavePlacement(); return; }
        e.Cancel = true;
        if (await _view.ConfirmDiscardAsync()) { _closeConfirmed = true; SavePlacement(); Close(); }
    }

    private void SavePlacement() {
        var s = VectorSlateApp.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is saved only in the normal state, so a maximized size never overwrites the
        // restored size.
        if (WindowState == WindowState.Normal) { s.WindowWidth = Bounds.Width; s.WindowHeight = Bounds.Height; }
        s.Save();
    }
}
