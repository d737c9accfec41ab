using Avalonia;
using Avalonia.Headless;
using VectorSlate.App;
using VectorSlate.App.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(VectorSlate.Tests.App.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VectorSlate.Tests.App;

/// <summary>Starts the real VectorSlateApp headless, with its settings and data in a fresh folder.</summary>
public static class TestApp
{
    public static readonly string Home = Directory.CreateTempSubdirectory("vectorslate-test").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Home, "cache"));
        Platform.Current = new VectorSlate.Linux.LinuxPlatform();
        // No network at start: the automatic update check is switched off in the settings file.
        Directory.CreateDirectory(Platform.Current.DataDirectory);
        File.WriteAllText(Path.Combine(Platform.Current.DataDirectory, "einstellungen.json"), "{\"CheckUpdatesOnStartup\": false}");
        return VectorSlateApp.Configure(AppBuilder.Configure<VectorSlateApp>())
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>Opens the real MainView in its MainWindow and drives it as a user does.</summary>
public static class Ui
{
    static MainView? _last;

    public static (Avalonia.Controls.Window Window, MainView View) Start(string? file = null, double width = 1400)
    {
        // Earlier views stay open; their autosave timers are stopped so no recovery copy appears mid-run.
        if (_last != null) Field<Avalonia.Threading.DispatcherTimer>(_last, "_autosave").Stop();
        var view = _last = new MainView(file);
        var window = new MainWindow(view) { Width = width, Height = 900 };
        window.Show();
        Pump();
        return (window, view);
    }

    /// <summary>Runs the UI thread's queued work, and lets tasks that await file or dialog work finish.</summary>
    public static void Pump(int rounds = 3)
    {
        for (var i = 0; i < rounds; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    public static VectorSlate.App.Tools.Editor Ed(MainView v) => Field<VectorSlate.App.Tools.Editor>(v, "_ed");

    /// <summary>Types a line into the command line and presses Enter.</summary>
    public static void Type(Avalonia.Controls.Window w, MainView v, string line)
    {
        Field<Avalonia.Controls.TextBox>(v, "_cmd").Focus();
        if (line.Length > 0) w.KeyTextInput(line);
        w.KeyPressQwerty(Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
        Pump();
    }

    /// <summary>The command history's lines.</summary>
    public static List<string> History(MainView v) =>
        Field<Avalonia.Controls.StackPanel>(v, "_history").Children.OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text ?? "").ToList();
}
