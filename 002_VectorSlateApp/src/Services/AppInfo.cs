namespace VectorSlate.App.Services;

/// Stabilisce il brand (nome) in un punto solo.
public static class AppInfo
{
    public const string Name = "VectorSlate";
    /// <summary>
    /// Lower-case form of Name; change both together when renaming.
    /// </summary>
    public const string Low = "vectorslate";
    public const string Tagline = "2D-CAD";
}
