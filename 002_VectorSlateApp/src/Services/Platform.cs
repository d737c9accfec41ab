using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace VectorSlate.App.Services;

/// <summary>Plattform-Haken: Ordner, Store, Teilen und Update-Installation. Das Programm
/// setzt <see cref="Current"/> vor dem Start.</summary>
public abstract class Platform
{
    public static Platform Current { get; set; }

    public abstract string DataDirectory { get; }
    public abstract string CacheDirectory { get; }
    public abstract string Name { get; }
    public abstract bool RequiresLicense { get; }
    /// <summary>True, wenn Updates über einen Store kommen statt über den Download.</summary>
    public abstract bool UpdatesViaStore { get; }
    public abstract void OpenStore();
    public abstract void OpenUrl(string url);
    /// <summary>False, wenn die Plattform nicht teilen kann.</summary>
    public abstract bool ShareFile(string path, string mime, string title);
    /// <summary>Kopiert die Datei <paramref name="sourcePath"/> in die gewählte Speicherdatei.</summary>
    public abstract Task WriteStorageFileAsync(IStorageFile target, string sourcePath);
    /// <summary>Startet die Installation der geladenen Datei; null = ohne Meldung gestartet,
    /// sonst der Text für den Nutzer.</summary>
    public virtual Task<string?> InstallUpdateAsync(string file)
        => Task.FromResult<string?>("Die neue Version liegt unter " + file + ".\n\nBitte von Hand installieren.");
}

/// <summary>Desktop (Linux, Windows, macOS): Ordner des Nutzers, kein Store, keine Lizenz.</summary>
public abstract class DesktopPlatform : Platform
{
    /// <summary>~/.config/vectorslate unter Linux.</summary>
    public override string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppInfo.Low);

    /// <summary>$XDG_CACHE_HOME/vectorslate, sonst ~/.cache/vectorslate.</summary>
    public override string CacheDirectory => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } xdg ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"),
        AppInfo.Low);

    public override string Name => OperatingSystem.IsLinux() ? "Linux"
        : OperatingSystem.IsMacOS() ? "macOS" : "Windows";

    public override bool RequiresLicense => false;
    public override bool UpdatesViaStore => false;

    // Never reached: the desktop has no store (UpdatesViaStore is false).
    public override void OpenStore() { }

    /// <summary>Öffnet die Adresse mit dem Standardprogramm des Desktops (xdg-open unter Linux).</summary>
    public override void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // The desktop has no share sheet; the caller reports that.
    public override bool ShareFile(string path, string mime, string title) => false;

    public override async Task WriteStorageFileAsync(IStorageFile target, string sourcePath)
    {
        await using var source = File.OpenRead(sourcePath);
        await using var stream = await target.OpenWriteAsync();
        // A target longer than the source would keep its tail, so it is cut first.
        if (stream.CanSeek) stream.SetLength(0);
        await source.CopyToAsync(stream);
    }
}
