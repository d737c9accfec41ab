/*
 * Sets up company branding once at startup and exposes it through static properties. Initialize
 * takes the company id and feed from entry-assembly metadata, or from company.json beside the
 * program when no id is found there. It loads a pinned theme pack from an embedded resource or the
 * local company folder. Theme becomes whichever of that pack and the downloaded cache has the
 * higher version, among those whose company id matches. CheckForUpdateAsync only stores a newer
 * pack in the cache for a later Initialize to pick up. CompanyPalette maps Theme's colours onto a
 * Palette.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using VectorSlate.Core.Branding;
using Neo.Ui;

namespace VectorSlate.App.Services;

/// <summary>
/// Firmen-Branding: Kennung und Update-Adresse stehen als Assembly-Metadaten im
/// Firmen-Build, das Theme-Paket liegt als eingebettete Ressource bei. Im Entwickler-Lauf
/// kommen beide aus dem Ordner „company" neben dem Programm.
/// </summary>
public static class CompanyBranding
{
    public static string CompanyId { get; private set; } = "";
    public static string Feed { get; private set; } = "";
    public static CompanyThemeData? Theme { get; private set; }

    /// <summary>Firmen-Build = Kennung gesetzt und Feed per HTTPS erreichbar.</summary>
    public static bool IsCompanyBuild => CompanyId.Length > 0
        && Feed.StartsWith("https://", StringComparison.Ordinal);

    public static string CompanyName
        => Theme?.CompanyName is { Length: > 0 } name ? name : "";

    /// <summary>
    /// Feed is joined to the path without a separator, so the result only forms a proper path when
    /// Feed ends with a slash.
    /// </summary>
    public static string? UpdateUrl
        => IsCompanyBuild ? Feed + "download/latest.json" : null;

    public static void Initialize()
    {
        try
        {
            var assembly = Assembly.GetEntryAssembly();
            static string MetaValue(Assembly? assembly, string key)
                => assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
                       .FirstOrDefault(attribute => attribute.Key == key)?.Value?.Trim() ?? "";
            CompanyId = MetaValue(assembly, "NeoCompanyId");
            Feed = MetaValue(assembly, "NeoCompanyFeed");
            byte[]? pack = null;
            // When the assembly metadata carries an id, the pinned pack can only come from the
            // embedded resource; the company folder is not read.
            if (CompanyId.Length > 0)
            {
                using var resource = assembly?.GetManifestResourceStream("NeoCompanyTheme.zip");
                if (resource != null)
                {
                    using var memory = new MemoryStream();
                    resource.CopyTo(memory);
                    pack = memory.ToArray();
                }
            }
            else                       // Entwickler-Lauf aus dem Build-Ordner
            {
                // Without metadata, both id and feed come from the manifest, and the pack comes
                // from theme.zip in the same folder. If the manifest is missing, CompanyId stays
                // empty and the IsCompanyBuild check below returns.
                string dir = Path.Combine(AppContext.BaseDirectory, "company");
                string manifest = Path.Combine(dir, "company.json");
                if (File.Exists(manifest))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                    CompanyId = doc.RootElement.TryGetProperty("id",
                        out var id) ? id.GetString() ?? "" : "";
                    Feed = doc.RootElement.TryGetProperty("feed",
                        out var feed) ? feed.GetString() ?? "" : "";
                    string cache = Path.Combine(dir, CacheFile);
                    if (File.Exists(cache)) pack = File.ReadAllBytes(cache);
                }
            }
            // Without an id and an https feed, Theme stays null and no cache is read.
            if (!IsCompanyBuild) return;
            var pinned = pack != null ? ReadPack(pack) : null;
            // OfType drops missing candidates and packs for another company are filtered out.
            // MaxBy then keeps the higher Version, with the cache winning ties because it comes
            // first. If nothing remains, Theme is null.
            Theme = new[] { ReadCache(), pinned }.OfType<CompanyThemeData>()
                .Where(t => t.CompanyId == CompanyId).MaxBy(t => t.Version);
        }
        catch { }
    }

    /// <summary>Firmen-Theme als Avalonia-Palette; fehlende Schlüssel fallen auf die
    /// Neon-Basis zurück.</summary>
    public static Palette? CompanyPalette()
    {
        var theme = Theme;
        if (theme == null || theme.Colors.Count == 0) return null;
        // Colours are read as 0xRRGGBB values with alpha forced to 255; e.g. 0x336699 gives R
        // 0x33, G 0x66, B 0x99. Missing keys fall back to the Neon base, and Success, Warning and
        // Danger are always taken from it.
        Color C(string key, Color fallback)
            => theme.Colors.TryGetValue(key, out uint v)
                ? Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : fallback;
        var b = Palette.Neon;
        return new Palette
        {
            Name = "Firma",
            Bg0 = C("Bg0Color", b.Bg0), Bg1 = C("Bg1Color", b.Bg1),
            Bg2 = C("Bg2Color", b.Bg2), Bg3 = C("Bg3Color", b.Bg3),
            Line = C("LineColor", b.Line), LineBright = C("LineBrightColor", b.LineBright),
            Text = C("TextColor", b.Text), TextDim = C("TextDimColor", b.TextDim),
            TextMute = C("TextMuteColor", b.TextMute),
            Accent = C("AccentColor", b.Accent), Accent2 = C("Accent2Color", b.Accent2),
            Accent3 = C("Accent3Color", b.Accent3),
            Success = b.Success, Warning = b.Warning, Danger = b.Danger, Glow = true,
        };
    }

    private const string CacheFile = "theme.zip";

    /// <summary>Holt eine neuere Version des eigenen Themes vom Update-Server, prüft
    /// Größe und SHA-256 und legt sie im Cache ab. Still bei jedem Fehler.</summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // Returns the stored version number or null. Null covers non-company builds, no newer
        // version, any mismatch and any exception. Theme itself is not replaced here; the cached
        // file takes effect at the next Initialize.
        if (!IsCompanyBuild) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "VectorSlate/" + UpdateService.DisplayVersion.Split(' ')[0] + " (Firmen-Edition)");
            var feed = CompanyTheme.ParseFeed(await http.GetStringAsync(
                Feed + "theme/theme.json", ct));
            // With no current theme, any feed version above 0 counts as newer.
            if (feed == null || feed.Version <= (Theme?.Version ?? 0)) return null;
            byte[] zip = await http.GetByteArrayAsync(feed.PackUrl, ct);
            // Both the byte count and the hex SHA-256, compared case-insensitively, must match the
            // feed before the archive is opened.
            if (zip.Length != feed.Size
                || !Convert.ToHexString(SHA256.HashData(zip)).Equals(
                    feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            var candidate = ReadPack(zip);
            // The pack's own version and company id must agree with the feed and this build, so a
            // pack for another company never reaches the cache.
            if (candidate == null || candidate.Version != feed.Version
                || candidate.CompanyId != CompanyId) return null;
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            string path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            await File.WriteAllBytesAsync(path + ".tmp", zip, ct);
            File.Move(path + ".tmp", path, true);
            return feed.Version;
        }
        catch { return null; }
    }

    private static CompanyThemeData? ReadCache()
    {
        try
        {
            string path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            return File.Exists(path) ? ReadPack(File.ReadAllBytes(path)) : null;
        }
        catch { return null; }
    }

    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Archives over 40 MiB and theme.json entries over 1 MiB are rejected before parsing; a
        // missing entry or any zip or parse exception yields null.
        if (data.Length > 40L * 1024 * 1024) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = zip.GetEntry("theme.json");
            if (entry == null || entry.Length > 1024 * 1024) return null;
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch { return null; }
    }
}
