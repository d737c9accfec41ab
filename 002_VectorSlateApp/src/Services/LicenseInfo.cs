/*
 * Immutable result of a license check: a validity flag, an optional label and expiry, plus the
 * company, the key and an error text.
 */
namespace VectorSlate.App.Services;

/// <summary>Ergebnis einer Lizenzprüfung.</summary>
public sealed class LicenseInfo
{
    public bool Valid { get; init; }
    public string? Label { get; init; }
    public string Company { get; init; } = "";
    public string? Expires { get; init; }
    public string Key { get; init; } = "";
    public string Error { get; init; } = "";
}
