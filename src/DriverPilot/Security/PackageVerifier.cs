namespace DriverPilot.Security;

/// <summary>Prüft ein entpacktes Release gegen den Herausgeberschlüssel neben der laufenden App; ohne DriverPilot.cer wird jedes Paket abgelehnt.</summary>
public static class PackageVerifier
{
    public static (string Version, string ManifestHash) Verify(string folder, bool requireNewer)
    {
        var certificate = Path.Combine(AppContext.BaseDirectory, "DriverPilot.cer");
        var current = typeof(PackageVerifier).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var package = PackageTrust.Verify(folder, certificate, current, requireNewer);
        return (package.Version, PackageTrust.ManifestHash(package));
    }
}
