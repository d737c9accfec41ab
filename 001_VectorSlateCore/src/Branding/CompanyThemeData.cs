using System.Collections.Generic;

namespace VectorSlate.Core.Branding;

/// <summary>
/// Declarative identity and color tokens for a company.
/// </summary>
public sealed class CompanyThemeData
{
    /// <summary>
    /// Init-only properties. Colors maps token names to packed uint values and defaults to an empty
    /// map.
    /// </summary>
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}
