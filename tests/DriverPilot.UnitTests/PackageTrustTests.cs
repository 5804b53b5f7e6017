/*
 * Checks update package verification against a temporary folder that holds copied files, a
 * manifest of their SHA-256 hashes and an RSA signature from a self-signed certificate built in
 * the constructor. Sign rebuilds the manifest and signature from whatever files are in the folder
 * at that moment. Each test changes files and then either re-signs or leaves the old signature,
 * which decides the check that should fail. Refusal runs verification expecting an exception and
 * returns its message, so tests compare the exact refusal text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DriverPilot.Security;
using Xunit;

namespace DriverPilot.UnitTests;

/// <summary>The app update check: a package folder signed with a key and certificate that the test makes for itself.</summary>
public sealed class PackageTrustTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own fresh folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("driverpilot-package-").FullName;
    readonly RSA key = RSA.Create(2048);
    readonly X509Certificate2 certificate;

    public PackageTrustTests()
    {
        var request = new CertificateRequest("CN=DriverPilot Test Publisher", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window starts a day in the past, so the certificate is already valid at the
        // DateTime.UtcNow the tests pass in, and it runs thirty days ahead.
        certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // DriverPilot.dll must carry the manifest's version as its file version: this test assembly is 1.0.0.0.
        File.Copy(typeof(PackageTrustTests).Assembly.Location, Path.Combine(folder, "DriverPilot.dll"));
        // These six placeholder files plus the copied DLL make seven package entries, the count
        // GenuinePackagePasses expects.
        foreach (var name in new[] { "DriverPilot.exe", "DriverPilot.deps.json", "DriverPilot.runtimeconfig.json", "Setup.ps1", "PackageTrust.cs", "DriverPilot.cer" })
            File.WriteAllText(Path.Combine(folder, name), "content of " + name);
    }

    public void Dispose()
    {
        certificate.Dispose();
        key.Dispose();
        Directory.Delete(folder, true);
    }

    void Sign(string version, RSA? signer = null)
    {
        // The manifest and signature files are skipped so that re-signing never hashes its own
        // earlier output; every other file becomes a JSON pair of its name and its uppercase hex
        // SHA-256.
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Where(n => n is not (PackageTrust.ManifestName or PackageTrust.SignatureName))
            .Select(n => $"\"{n}\":\"{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, n!))))}\"");
        // The JSON is assembled by string formatting, and the doubled braces are literal braces in
        // the interpolated string.
        var manifest = Encoding.UTF8.GetBytes($"{{\"Product\":\"DriverPilot\",\"Version\":\"{version}\",\"Files\":{{{string.Join(",", files)}}}}}");
        File.WriteAllBytes(Path.Combine(folder, PackageTrust.ManifestName), manifest);
        // Passing another key produces a signature that does not match the certificate.
        File.WriteAllBytes(Path.Combine(folder, PackageTrust.SignatureName), (signer ?? key).SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The installed version defaults to one below the signed 1.0.0, so the newer-version check
    /// passes unless a test overrides it.
    /// </summary>
    string Refusal(string current = "0.9.0") => Assert.ThrowsAny<Exception>(() => PackageTrust.VerifyCore(folder, certificate, current, true, DateTime.UtcNow)).Message;

    [Fact]
    public void GenuinePackagePasses()
    {
        Sign("1.0.0");
        var package = PackageTrust.VerifyCore(folder, certificate, "0.9.0", true, DateTime.UtcNow);
        Assert.Equal("1.0.0", package.Version);
        Assert.Equal(7, package.Files.Count);
        // ManifestHash must equal the uppercase hex SHA-256 of the manifest bytes on disk.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, PackageTrust.ManifestName)))), PackageTrust.ManifestHash(package));
    }

    [Fact]
    public void AlteredPackagesAreRefused()
    {
        Sign("1.0.0");
        Assert.Equal("Package is not newer than installed version.", Refusal("1.0.0"));
        File.WriteAllText(Path.Combine(folder, "Setup.ps1"), "changed");
        Assert.Equal("Package hash mismatch: Setup.ps1", Refusal());
        Sign("1.0.0");
        // Adding a file after signing leaves every listed hash correct, so only the unlisted entry
        // is reported.
        File.WriteAllText(Path.Combine(folder, "extra.dll"), "unlisted");
        Assert.Equal("Unlisted package entry: extra.dll", Refusal());
        // The extra file is removed so the next refusal concerns the signature alone.
        File.Delete(Path.Combine(folder, "extra.dll"));
        using (var other = RSA.Create(2048)) Sign("1.0.0", other);
        Assert.Equal("Invalid package manifest signature.", Refusal());
        // This manifest is signed correctly but claims 2.0.0, while the copied DLL carries file
        // version 1.0.0.0.
        Sign("2.0.0");
        Assert.Equal("Binary/manifest version mismatch.", Refusal());
    }

    [Fact]
    public void UpdateIsRefusedWithoutThePublisherCertificate()
    {
        Sign("1.0.0");
        // No publisher certificate sits next to the test binaries, so Verify must refuse even a
        // correctly signed package.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "DriverPilot.cer")));
        Assert.ThrowsAny<Exception>(() => PackageVerifier.Verify(folder, true));
    }
}
