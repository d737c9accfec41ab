using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VectorSlate.Core.Updates;

namespace VectorSlate.App.Services;

/// <summary>Update-Prüfung über die signierte Update-Liste und Download des Pakets.</summary>
public static class UpdateService
{
    /// <summary>Stamped informational version, e.g. "1.5.7+632b4ed…".</summary>
    private static string Informational
        => typeof(UpdateService).Assembly
               .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>"1.5.7 (632b4ed)"; without a commit just "1.5.7". Callers take the part before
    /// the first space as the bare version.</summary>
    public static string DisplayVersion
    {
        get
        {
            var (version, commit) = UpdateCheck.SplitInformational(Informational);
            return commit.Length > 0 ? $"{version} ({commit[..Math.Min(7, commit.Length)]})" : version;
        }
    }

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.Name + "/" + DisplayVersion.Split(' ')[0]);
        return http;
    }

    /// <summary>Holt und prüft die Update-Liste; null = kein neueres Update. Fehler (Netz,
    /// Signatur) werfen und werden vom Aufrufer gemeldet. <paramref name="manual"/> ändert hier
    /// nichts; der Aufrufer entscheidet danach, was er zeigt.</summary>
    public static async Task<UpdateOffer?> CheckAsync(bool manual)
    {
        string url = CompanyBranding.UpdateUrl ?? UpdateCheck.DefaultUrl;
        // Only the manifest text whose signature checked out against the pinned key is evaluated.
        string manifest = await ManifestSignature.FetchVerifiedAsync(Http, url);
        return UpdateCheck.Evaluate(manifest, Informational);
    }

    /// <summary>Lädt das Paket in den Cache-Ordner und gibt den Dateipfad zurück. Eine Datei,
    /// deren Größe oder SHA-256 nicht zum Angebot passt, wird gelöscht und abgelehnt.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double> progress, CancellationToken ct)
    {
        string dir = Path.Combine(Platform.Current.CacheDirectory, "update");
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
        string file = Path.Combine(dir, name.Length > 0 ? name : AppInfo.Low + "-update");
        string part = file + ".part";

        using var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Progress runs against the offered size, else the declared length; without either it
        // stays at 0.
        long expected = offer.Size > 0 ? offer.Size : response.Content.Headers.ContentLength ?? 0;
        long total = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(part))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    hash.AppendData(buffer, 0, n);
                    total += n;
                    if (expected > 0) progress.Report(Math.Min(1.0, (double)total / expected));
                }
            }
            // A size of 0 in the offer means unknown; the hash is always checked.
            if (offer.Size > 0 && total != offer.Size)
                throw new InvalidDataException(
                    $"Die geladene Datei hat {total} statt {offer.Size} Bytes – Update abgelehnt.");
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Die Prüfsumme (SHA-256) der geladenen Datei stimmt nicht – Update abgelehnt.");
            File.Move(part, file, true);
            return file;
        }
        catch
        {
            // A cancelled, failed or refused download leaves no file behind.
            File.Delete(part);
            throw;
        }
    }
}
