using Avalonia;
using Avalonia.Headless;
using VectorSlate.App;
using VectorSlate.App.Services;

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
