/*
 * Sets up the Avalonia application: it registers fonts, loads the XAML, and at framework start-up
 * loads settings, initialises fonts and company branding, applies the colour palette and hosts one
 * MainView in either a desktop window or a single-view lifetime. Settings and StartupFile are
 * static so the theme helpers can read them without an instance, and StartupFile has to be set
 * before start-up to reach MainView.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Threading;
using Neo.Ui;
using VectorSlate.App.Render;
using VectorSlate.App.Services;

namespace VectorSlate.App;

public class VectorSlateApp : Application
{
    public static string? StartupFile { get; set; }
    public MainView? MainView { get; private set; }
    /// <summary>The effective settings, loaded in OnFrameworkInitializationCompleted before the theme is applied.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// Adds the Inter font plus an embedded collection addressable as fonts:VectorSlate, loaded
    /// from the app's Assets/Fonts resources.
    /// </summary>
    public static AppBuilder Configure(AppBuilder builder) =>
        builder.WithInterFont().ConfigureFonts(fm => fm.AddFontCollection(
            new EmbeddedFontCollection(new Uri("fonts:VectorSlate", UriKind.Absolute),
                                       new Uri("avares://VectorSlate.App/Assets/Fonts", UriKind.Absolute))));

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>The theme the user actually sees: anything but Neon/Dark falls back to the
    /// company palette, or to Neon without one.</summary>
    public static string EffectiveTheme
    {
        get
        {
            // Example: a stored theme of Light, or any other value, shows as Firma when a company
            // palette exists and as Neon otherwise.
            var Theme = Settings.Theme;
            if (Theme != "Neon" && Theme != "Dark")
                return CompanyBranding.CompanyPalette() == null ? "Neon" : "Firma";

            return Settings.Theme;
        }
    }

    public static void ApplyTheme()
    {
        if (Application.Current is not { } App) return;
        // Even for Firma, a null company palette at this point falls back to Neon.
        Palette.Apply(App, EffectiveTheme switch
        {
            "Dark" => Palette.Dark,
            "Firma" => CompanyBranding.CompanyPalette() ?? Palette.Neon,
            _ => Palette.Neon,
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Handling the exception keeps the UI thread running; the error goes to stderr and,
            // when a dialog host exists, into a toast.
            e.Handled = true;
            Console.Error.WriteLine(e.Exception);
            DialogHost.Instance?.Toast("Unerwarteter Fehler: " + e.Exception.Message, 6);
        };
        // Order matters: ApplyTheme reads Settings and the company palette, so both are loaded
        // first, and the theme is in place before MainView is built.
        Settings = AppSettings.Load();
        CadFonts.Initialize();
        CompanyBranding.Initialize();
        ApplyTheme();
        MainView = new MainView(StartupFile);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(MainView);
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = MainView;
        base.OnFrameworkInitializationCompleted();
    }
}
