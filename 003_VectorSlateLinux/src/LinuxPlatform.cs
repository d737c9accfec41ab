/*
 * Copies a downloaded update into the user's download folder and tries to open it in a desktop
 * package installer, falling back to opening the folder itself. InstallUpdateAsync gets the folder
 * from DownloadDirectory, copies the file there, then calls TryStartAsync for each candidate
 * installer in turn. The returned text tells the user where the file went and how to finish the
 * installation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VectorSlate.App.Services;

namespace VectorSlate.Linux;

/// <summary>Linux hooks: the update is copied to the user's Downloads folder and handed
/// to the desktop's package installer.</summary>
internal sealed class LinuxPlatform : DesktopPlatform
{
    public override async Task<string?> InstallUpdateAsync(string file)
    {
        var downloads = DownloadDirectory();
        Directory.CreateDirectory(downloads);
        var target = Path.Combine(downloads, Path.GetFileName(file));
        // overwrite: true lets a repeated download with the same file name replace the earlier
        // copy instead of throwing.
        File.Copy(file, target, overwrite: true);

        // GNOME Software / KDE Discover offer installing the downloaded bundle; if
        // neither is available, hand the Downloads folder over to the file manager.
        foreach (var (exe, args) in new[]
                 {
                     ("gnome-software", $"--local-filename \"{target}\""),
                     ("plasma-discover", $"\"{target}\""),
                     ("gdebi-gtk", $"\"{target}\"")
                 })
        {
            // The first candidate that launches ends the loop, so at most one installer is opened.
            if (await TryStartAsync(exe, args))
                return $"Die neue Version wurde nach {target} geladen und die Paketinstallation geöffnet.\n\n" +
                       "Nach der Installation VectorSlate neu starten.";
        }

        // The launch result is ignored here: the message with the manual apt command is returned
        // whether or not the folder opened.
        await TryStartAsync("xdg-open", $"\"{downloads}\"");
        return $"Die neue Version wurde nach {target} geladen.\n\n" +
               "Installation per Doppelklick im Dateimanager oder im Terminal:\n" +
               $"sudo apt install \"{target}\"\n\n" +
               "Danach VectorSlate neu starten.";
    }

    private static string DownloadDirectory()
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-user-dir", "DOWNLOAD")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi);
            var dir = p?.StandardOutput.ReadToEnd().Trim();
            // Output has already been read to its end, so this wait is only bounded cleanup of the
            // child process.
            p?.WaitForExit(2000);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
        }
        catch { }
        // Reached when xdg-user-dir is missing, throws, prints nothing, or names a directory that
        // does not exist.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static async Task<bool> TryStartAsync(string exe, string args)
    {
        // Only launch installers that are actually present.
        var onPath = Environment.GetEnvironmentVariable("PATH")?.Split(':')
            .Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
        // Each PATH entry split on ':' is checked for the executable, and the first existing file
        // is used.
        if (onPath is null) return false;
        try
        {
            Process.Start(new ProcessStartInfo(onPath, args) { UseShellExecute = false })?.Dispose();
            await Task.Delay(300);
            return true;
        }
        catch { return false; }
    }
}
