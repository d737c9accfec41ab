/*
 * Entry point that installs the Linux platform hooks, then either runs a headless batch export or
 * starts the Avalonia desktop app with an optional file to open.
 */
using System;
using System.Linq;
using Avalonia;
using VectorSlate.App;
using VectorSlate.App.Services;

namespace VectorSlate.Linux;

internal static class Program
{
    /// <summary>Command line: [file] to open, or --pdf/--png/--svg for batch export
    /// without a GUI.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Platform.Current = new LinuxPlatform();
        if (args.Length > 0 && args[0] is "--pdf" or "--png" or "--svg")
            return BatchExport.Run(args);

        var startFile = args.FirstOrDefault(a => a.Length > 0 && !a.StartsWith('-'));
        if (startFile is not null && startFile.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            startFile = new Uri(startFile).LocalPath;
        VectorSlateApp.StartupFile = startFile;
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => VectorSlateApp.Configure(AppBuilder.Configure<VectorSlateApp>()
            .UsePlatformDetect())
            .LogToTrace();
}
