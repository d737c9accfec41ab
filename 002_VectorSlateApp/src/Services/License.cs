namespace VectorSlate.App.Services;

/// <summary>Lizenz der Plattformen, die eine verlangen (<see cref="Platform.RequiresLicense"/>).</summary>
public static class License
{
    /// <summary>Die geprüfte Lizenz oder null. Dieser Build enthält keine Lizenzprüfung (der
    /// Desktop verlangt keine Lizenz), darum gilt hier keine Lizenz als vorhanden.</summary>
    public static LicenseInfo? Current() => null;
}
