using System.Text.Json;

namespace VectorSlate.Core.Updates;

/// <summary>A newer release <see cref="UpdateCheck.Evaluate"/> found.</summary>
public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);

/// <summary>
/// Update check: decide from the update manifest whether a newer build
/// exists. This evaluates a <em>signature-verified</em> manifest only;
/// fetching and verifying it is done by ManifestSignature, which holds the
/// pinned key.
/// </summary>
public static class UpdateCheck
{
    public const string DefaultUrl =
        "https://downloads.example/download/latest.json";
    // Entry name inside the manifest. When the manifest has no entry for the
    // program, the entry under the legacy name is used instead.
    public const string ProgramName = "VectorSlate";
    public const string LegacyProgramName = "NeoDraft";

    /// <summary>The update offered for the exe file kind (legacy convenience
    /// overload; the package is the exe in every current channel).</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
        => Evaluate(latestJson, localInformationalVersion, ProgramName, "exe");

    /// <summary>
    /// Returns the offered update, or null when the build is current, newer,
    /// or the manifest has nothing for <paramref name="programName"/>
    /// and <paramref name="fileKey"/>.
    /// </summary>
    public static UpdateOffer? Evaluate(
        string latestJson, string localInformationalVersion,
        string programName, string fileKey)
    {
        using JsonDocument doc = JsonDocument.Parse(latestJson);
        // The legacy name is tried only when no entry exists. An existing entry with missing
        // fields does not fall back.
        JsonElement? program = FindProgram(doc.RootElement, programName);
        program ??= FindProgram(doc.RootElement, LegacyEntry(programName));
        if (program is not { } p) return null;

        string latestVersion = Str(p, "version");
        string latestCommit = Str(p, "commit");
        // Without a remote version nothing can be compared, so nothing is offered.
        if (latestVersion.Length == 0) return null;
        if (!p.TryGetProperty("files", out JsonElement files)
            || !files.TryGetProperty(fileKey, out JsonElement file)) return null;

        // Only the length is checked: 64 characters is the hex form of a 32-byte SHA-256 digest.
        // Lowercasing makes later comparisons case-insensitive.
        string sha = Str(file, "sha256").ToLowerInvariant();
        string url = Str(file, "archive_url");
        if (url.Length == 0) url = Str(file, "url");
        // Only absolute https download URLs are offered.
        if (sha.Length != 64
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        (string localVersion, string localCommit) = SplitInformational(localInformationalVersion);
        // An empty local version parses as [0], so any numbered release counts as newer.
        int cmp = CompareVersions(latestVersion, localVersion);
        bool newer = cmp > 0;
        // Prefix matching lets a short and a full hash name the same build. For example, "632b4ed"
        // and "632b4ed91c" are not a new build. The part after '.' must match as well, so
        // "632b4ed.2" against "632b4ed" is one. Both commits must be present.
        string latestSource = SourceCommit(latestCommit), localSource = SourceCommit(localCommit);
        bool sameVersionNewBuild = cmp == 0 && localCommit.Length > 0
            && latestCommit.Length > 0
            && (!latestSource.StartsWith(localSource, StringComparison.OrdinalIgnoreCase)
                && !localSource.StartsWith(latestSource, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(latestCommit[latestSource.Length..], localCommit[localSource.Length..], StringComparison.OrdinalIgnoreCase));
        if (!newer && !sameVersionNewBuild) return null;

        // A missing or non-integer size becomes 0.
        long size = file.TryGetProperty("size", out JsonElement s)
                    && s.TryGetInt64(out long lsize) ? lsize : 0;
        DateTimeOffset? built =
            DateTimeOffset.TryParse(Str(p, "built_at"), out DateTimeOffset dto) ? dto : null;
        string label = Str(p, "version_label");
        if (label.Length == 0) label = latestVersion;
        // The length guard makes latestCommit[..7] in the labels below always in range.
        if (cmp == 0 && latestCommit.Length >= 7)
        {
            // The same source commit means only the part after '.' differs. For example,
            // "632b4ed.2" against local "632b4ed" gets the extra note.
            bool sameSource = latestSource is { Length: >= 7 }
                && string.Equals(latestSource, localSource,
                    StringComparison.OrdinalIgnoreCase);
            label = sameSource
                ? $"{latestVersion} ({latestCommit[..7]}, neue Icons)"
                : $"{latestVersion} ({latestCommit[..7]})";
        }
        return new UpdateOffer(latestVersion, latestCommit, label,
                               url, sha, size, built);
    }

    /// <summary>
    /// This swaps only the leading program name. For example, ProgramName + "-Portable" becomes
    /// LegacyProgramName + "-Portable", and other names pass unchanged.
    /// </summary>
    private static string LegacyEntry(string programName) =>
        programName.StartsWith(ProgramName, StringComparison.OrdinalIgnoreCase)
            ? LegacyProgramName + programName[ProgramName.Length..]
            : programName;

    // The "programs" section is either an array of entries carrying a "name"
    // or an object keyed by program name.
    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        // A non-object root or a missing "programs" yields null instead of throwing.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("programs", out JsonElement programs))
            return null;
        // The first array entry whose name matches, ignoring case, wins. The object form uses
        // TryGetProperty, which matches the key case-sensitively.
        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in programs.EnumerateArray())
                if (string.Equals(Str(e, "name"), programName,
                                  StringComparison.OrdinalIgnoreCase))
                    return e;
        }
        else if (programs.ValueKind == JsonValueKind.Object
                 && programs.TryGetProperty(programName, out JsonElement entry))
            return entry;
        return null;
    }

    /// <summary>The source commit of a commit string: everything before the
    /// first '.'; a platform tag after it is dropped.
    /// </summary>
    public static string SourceCommit(string commit)
    {
        // "632b4ed.arm64" gives "632b4ed". Without a '.', the whole string is returned.
        int dot = commit.IndexOf('.');
        return dot >= 0 ? commit[..dot] : commit;
    }

    /// <summary>Splits a build's stamped informational version "1.5.7+632b4ed"
    /// into the version part ("1.5.7") and commit part ("632b4ed"); a local
    /// build without a '+' commit has an empty commit part.</summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        string whole = (informational ?? "").Trim();
        int plus = whole.IndexOf('+');
        return plus < 0 ? (whole, "") : (whole[..plus], whole[(plus + 1)..]);
    }

    /// <summary>-1/0/1; tolerant parsing (non-numeric tokens compare as 0,
    /// missing trailing parts as 0). A pre-release suffix ("1.6.0-rc1") sorts
    /// before the plain release of the same number.</summary>
    public static int CompareVersions(string a, string b)
    {
        (int[] va, string pa) = ParseVersion(a.Trim());
        (int[] vb, string pb) = ParseVersion(b.Trim());
        // Missing trailing parts count as 0, so "1.5" equals "1.5.0".
        for (int i = 0, n = Math.Max(va.Length, vb.Length); i < n; i++)
        {
            int x = i < va.Length ? va[i] : 0, y = i < vb.Length ? vb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // A release beats its pre-release ("1.6.0" > "1.6.0-rc1"). Two pre-releases compare
        // ordinally, so "rc10" sorts before "rc2".
        if (pa.Length == 0 && pb.Length > 0) return 1;
        if (pa.Length > 0 && pb.Length == 0) return -1;
        return string.CompareOrdinal(pa, pb);
    }

    /// <summary>
    /// This returns "" for a missing property, a non-string value or a non-object element. Callers
    /// treat Length == 0 as absent.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out JsonElement v)
           && v.ValueKind == JsonValueKind.String
           ? (v.GetString() ?? "")
           : "";

    internal static (int[] Core, string Pre) ParseVersion(string v)
    {
        // The split is at the first '-'. "1.6.0-rc1" gives core [1, 6, 0] and pre "rc1".
        // Non-numeric parts become 0.
        int dash = v.IndexOf('-');
        string pre = dash < 0 ? "" : v[(dash + 1)..];
        int[] core = (dash < 0 ? v : v[..dash]).Split('.')
            .Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
        return (core, pre);
    }
}
