using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using VectorSlate.Core.Branding;

namespace VectorSlate.App.Services;

/// <summary>Neuere Version eines Theme-Pakets laut Feed (theme/theme.json auf dem Server).</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, long Size, string Sha256);

/// <summary>
/// Liest die theme.json eines Firmen-Pakets:
/// { "version": 3, "companyId": "acme", "companyName": "Acme GmbH",
///   "colors": { "AccentColor": "#FF6A00", ... } }
/// und den Feed: { "version": 3, "packUrl": "https://…/theme.zip", "size": 1234, "sha256": "…" }.
/// </summary>
public static class CompanyTheme
{
    /// <summary>Null bei ungültigem JSON oder fehlender Firmenkennung. Farben, die kein
    /// "#RRGGBB" sind, werden übergangen.</summary>
    public static CompanyThemeData? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            string id = Str(root, "companyId");
            if (id.Length == 0) return null;
            var colors = new Dictionary<string, uint>();
            if (root.TryGetProperty("colors", out var c) && c.ValueKind == JsonValueKind.Object)
                foreach (var p in c.EnumerateObject())
                {
                    // Packed as 0xRRGGBB, the form CompanyBranding.CompanyPalette unpacks.
                    string hex = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.TrimStart('#') : "";
                    if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                        colors[p.Name] = v;
                }
            return new CompanyThemeData
            {
                Version = root.TryGetProperty("version", out var v0) && v0.TryGetInt32(out int ver) ? ver : 0,
                CompanyId = id,
                CompanyName = Str(root, "companyName"),
                Colors = colors,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Null bei ungültigem JSON oder fehlender Paket-Adresse bzw. Prüfsumme.</summary>
    public static CompanyThemeFeed? ParseFeed(string json)
    {
        try
        {
            var feed = JsonSerializer.Deserialize<CompanyThemeFeed>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return feed is { PackUrl.Length: > 0, Sha256.Length: > 0 } ? feed : null;
        }
        catch (JsonException) { return null; }
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
