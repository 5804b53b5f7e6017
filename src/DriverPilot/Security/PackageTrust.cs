/*
 * Checks an update package folder against a pinned signing certificate and a signed manifest, and
 * checks the installed updater folder. Verify pins the certificate by hashing its file bytes.
 * VerifyCore then checks the RSA signature over the raw manifest, parses it with a strict
 * JSON-subset reader, enforces a hashed file allowlist and matches the folder contents to it. The
 * returned VerifiedPackage keeps the exact signed bytes, so AssertApproval can compare their hash
 * with an approved one and CopyVerified can stage them. NoReparse rejects reparse points along
 * every path touched.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace DriverPilot.Security;

/// <summary>
/// Result of VerifyCore. Files maps each listed name to its expected SHA-256 hex digest. The
/// internal arrays are the exact bytes that were verified; ManifestHash hashes the manifest bytes
/// and CopyVerified writes both arrays out again.
/// </summary>
public sealed class VerifiedPackage {
    public string Product, Version;
    public Dictionary<string, string> Files;
    internal byte[] ManifestBytes;
    internal byte[] SignatureBytes;
}

public static class PackageTrust {
    // Hash of DriverPilot.cer. The cert file bytes, not only the thumbprint, are pinned.
    public const string CertificateHash =
        "2C9F679EA51A77CDBC9D64E171B6C12FC9E31EBE623C8C6E357CDE5B6C9F929B";
    public const string ManifestName = "package-manifest.json";
    public const string SignatureName = "package-manifest.sig";

    /// <summary>
    /// The certificate file's hash must equal CertificateHash before the certificate is parsed at
    /// all; the check then delegates using the current UTC time. With requireNewer set, a package
    /// version equal to or older than currentVersion fails.
    /// </summary>
    public static VerifiedPackage Verify(string folder, string certificatePath,
        string currentVersion, bool requireNewer) {
        NoReparse(certificatePath);
        var certBytes = File.ReadAllBytes(certificatePath);
        using var sha = SHA256.Create();
        if (Hex(sha.ComputeHash(certBytes)) != CertificateHash)
            throw new("Unauthorized update certificate.");

        using var pinned = new X509Certificate2(certBytes);
        return VerifyCore(folder, pinned, currentVersion, requireNewer, DateTime.UtcNow);
    }

    /// <summary>
    /// The clock comes in as a parameter so the certificate validity window is checked against a
    /// given time. Any failure throws, so a VerifiedPackage is returned only after every step below
    /// passes.
    /// </summary>
    internal static VerifiedPackage VerifyCore(string folder, X509Certificate2 cert,
        string currentVersion, bool requireNewer, DateTime now) {
        NoReparse(folder);
        NoReparse(Path.Combine(folder, ManifestName));
        NoReparse(Path.Combine(folder, SignatureName));
        // Size caps are 1 MiB for the manifest and 16 KiB for the signature; ReadLimited also
        // rejects empty files.
        var manifestBytes = ReadLimited(Path.Combine(folder, ManifestName), 1024 * 1024);
        var signature = ReadLimited(Path.Combine(folder, SignatureName), 16 * 1024);
        if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime())
            throw new("Update certificate is not currently valid.");
        // The signature must be PKCS#1 v1.5 RSA over SHA-256 of the raw manifest bytes, with a key
        // of at least 2048 bits. Parsing comes only after this check, so the reader never sees
        // unsigned text.
        using var key = cert.GetRSAPublicKey();
        if (key == null || key.KeySize < 2048 ||
            !key.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1)) throw new("Invalid package manifest signature.");

        // The decoder throws on invalid bytes, so malformed UTF-8 fails instead of turning into
        // replacement characters.
        var manifest = new ManifestReader(
            new UTF8Encoding(false, true).GetString(manifestBytes)).Read();
        // Exactly three top-level keys are allowed. The reader's keys ignore case, and the loop
        // below also requires the exact spelling, so "product" is rejected.
        if (manifest.Count != 3 || !manifest.ContainsKey("Product") ||
            !manifest.ContainsKey("Version") || !manifest.ContainsKey("Files"))
            throw new("Invalid manifest schema.");
        foreach (var field in manifest.Keys)
            if (field != "Product" && field != "Version" && field != "Files")
                throw new("Noncanonical manifest field.");
        string? product = manifest["Product"] as string;
        string? version = manifest["Version"] as string;
        var files = manifest["Files"] as Dictionary<string, object>;
        // Version must be three dot-separated integers without leading zeros: 1.10.0 passes, while
        // 01.2.3 and 1.2 fail. The file count must be between 7 and 1000; the lower bound matches
        // the seven required names below.
        if (product != "DriverPilot" || version == null ||
            !Regex.IsMatch(version, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z") ||
            files == null || files.Count < 7 || files.Count > 1000)
            throw new("Invalid package.");
        // Version compares component by component as numbers, so 1.10.0 counts as newer than
        // 1.9.0.
        var candidate = new Version(version);
        if (requireNewer && candidate <= new Version(currentVersion))
            throw new("Package is not newer than installed version.");

        // Exact package allowlist: no unlisted binary, dependency, script or certificate can be injected.
        var listed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in files) {
        var name = item.Key; var hash = item.Value as string;
            // Each name must be a flat file name that starts with a letter, digit or underscore
            // and ends in one listed extension. It must not contain "..", repeat the manifest or
            // signature name, or be a device name such as NUL.txt. Its hash must be 64 hex digits,
            // and the name must be unique ignoring case, so DriverPilot.dll and driverpilot.DLL
            // cannot both appear.
            if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_][A-Za-z0-9_.-]*\.(exe|dll|json|ps1|cs|cer|md|txt)\z", RegexOptions.IgnoreCase) ||
                name.Contains("..") ||
                name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                name.Equals(SignatureName, StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(name, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\.", RegexOptions.IgnoreCase) ||
                hash == null || !Regex.IsMatch(hash, @"\A[0-9A-Fa-f]{64}\z") ||
                listed.ContainsKey(name)) throw new("Invalid package path/hash.");
            listed.Add(name, hash);
        }
        // Presence in the allowlist is checked here; presence on disk is checked when the hash
        // loop opens each file.
        foreach (var required in new[] {"DriverPilot.exe", "DriverPilot.dll",
            "DriverPilot.deps.json", "DriverPilot.runtimeconfig.json",
            "Setup.ps1", "PackageTrust.cs", "DriverPilot.cer"})
            if (!listed.ContainsKey(required)) throw new("Incomplete package: " + required);

        var actualNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The reverse check: every top-level entry on disk must be listed. A subdirectory, an
        // unlisted file, or a name that differs from an earlier one only in case throws. The
        // manifest and signature names are matched here case-sensitively.
        foreach (var entry in Directory.GetFileSystemEntries(folder)) {
            NoReparse(entry);
            var name = Path.GetFileName(entry);
            if (!actualNames.Add(name) || Directory.Exists(entry) ||
                (!listed.ContainsKey(name) && name != ManifestName && name != SignatureName))
                throw new("Unlisted package entry: " + name);
        }
        // Hashes the current contents of each listed file. A listed file missing from disk throws
        // when it is opened.
        foreach (var item in listed) {
            var source = Path.Combine(folder, item.Key);
            NoReparse(source);
            using var input = File.OpenRead(source); using var sha = SHA256.Create();
            if (!Hex(sha.ComputeHash(input)).Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                throw new("Package hash mismatch: " + item.Key);
        }
        // Manifest cannot become stale relative to the signed binary's own product version.
        if (FileVersionInfo.GetVersionInfo(Path.Combine(folder, "DriverPilot.dll")).FileVersion != version + ".0")
            throw new("Binary/manifest version mismatch.");
        // Reached only if the DLL's FileVersion equals the manifest version plus ".0"; for
        // example, 1.4.2 requires 1.4.2.0.
        return new VerifiedPackage { Product = product, Version = version, Files = listed,
            ManifestBytes = manifestBytes, SignatureBytes = signature };
    }

    // Updates may only run from the installed Program Files directory with trusted owners and ACLs.
    public static void AssertInstalledUpdater(string folder) {
        // The only folder accepted is DriverPilot under Program Files, compared ignoring case and
        // trailing separators. A copy anywhere else throws before any ACL is read.
        var expected = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles), "DriverPilot");
        if (!Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new("Portable app updates are disabled. Use the verified signed installer.");
        // Owner and ACL checks cover Program Files itself, the DriverPilot folder and each
        // top-level entry in it. Any subfolder in the install directory throws.
        NoReparse(folder); AssertAcl(new DirectoryInfo(Path.GetDirectoryName(expected)!).GetAccessControl());
        AssertAcl(new DirectoryInfo(expected).GetAccessControl());
        foreach (var entry in Directory.GetFileSystemEntries(expected)) {
            NoReparse(entry); if (Directory.Exists(entry)) throw new("Unexpected installed directory.");
            AssertAcl(new FileInfo(entry).GetAccessControl());
        }
    }
    /// <summary>
    /// The owner must be one of three fixed SIDs. Any Allow rule that applies to the object itself
    /// (not InheritOnly) and grants create, append, attribute, delete, permission, ownership,
    /// generic write or generic all rights throws unless its identity is one of those SIDs.
    /// Inherited rules are included and Deny rules are ignored. For example, an Allow AppendData
    /// rule for an unlisted group throws, while the same rule marked InheritOnly passes.
    /// </summary>
    private static void AssertAcl(FileSystemSecurity acl) {
        var trusted = new HashSet<string> { "S-1-5-18", "S-1-5-32-544",
            "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" };
        if (!trusted.Contains(((System.Security.Principal.SecurityIdentifier)acl.GetOwner(
            typeof(System.Security.Principal.SecurityIdentifier))!).Value))
            throw new("Untrusted updater owner.");
        const FileSystemRights dangerous = FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership;
        const FileSystemRights genericWrite = (FileSystemRights)0x40000000;
        const FileSystemRights genericAll = (FileSystemRights)0x10000000;
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true,
            typeof(System.Security.Principal.SecurityIdentifier))) {
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                (rule.FileSystemRights & (dangerous | genericWrite |
                 genericAll)) != 0 &&
                !trusted.Contains(rule.IdentityReference.Value))
                throw new("Writable updater ACL.");
        }
    }

    /// <summary>
    /// Hashes the exact signed manifest bytes and returns uppercase hex without separators, via
    /// Hex.
    /// </summary>
    public static string ManifestHash(VerifiedPackage package) {
        using var sha = SHA256.Create(); return Hex(sha.ComputeHash(package.ManifestBytes));
    }

    /// <summary>
    /// Throws unless approvedHash is 64 hex digits equal to the manifest hash, ignoring case; null
    /// and malformed input fail with the same message.
    /// </summary>
    public static void AssertApproval(VerifiedPackage package, string? approvedHash) {
        if (approvedHash == null ||
            !Regex.IsMatch(approvedHash, @"\A[0-9A-Fa-f]{64}\z") ||
            !ManifestHash(package).Equals(approvedHash, StringComparison.OrdinalIgnoreCase))
            throw new("Package differs from approved manifest.");
    }

    /// <summary>
    /// The destination must already exist and be empty. Each listed file is copied without
    /// overwriting, then the manifest and signature are written from the verified bytes rather than
    /// read from source.
    /// </summary>
    public static void CopyVerified(string source, string destination, VerifiedPackage package) {
        NoReparse(source); NoReparse(destination);
        if (Directory.GetFileSystemEntries(destination).Length != 0) throw new("Stage must be empty.");
        foreach (var file in package.Files) {
            var input = Path.Combine(source, file.Key);
            NoReparse(input);
            File.Copy(input, Path.Combine(destination, file.Key), false);
        }
        File.WriteAllBytes(Path.Combine(destination, ManifestName), package.ManifestBytes);
        File.WriteAllBytes(Path.Combine(destination, SignatureName), package.SignatureBytes);
    }
    /// <summary>
    /// Walks from the full path up through every parent to the root and throws if any level has the
    /// reparse-point attribute. A path that does not exist makes File.GetAttributes throw.
    /// </summary>
    public static void NoReparse(string path) {
        var all = Path.GetFullPath(path);
        for (var cur = all; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
            if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                throw new("Reparse point in package/installation path.");
    }
    /// <summary>
    /// Reads the whole file into an array sized from its length. It loops because a single Read may
    /// return fewer bytes; a stream that ends early throws instead of returning a partly filled
    /// buffer.
    /// </summary>
    private static byte[] ReadLimited(string path, int max) {
        using var file = File.OpenRead(path);
        if (file.Length == 0 || file.Length > max) throw new("Invalid metadata size.");
        var bytes = new byte[file.Length];
        int offset = 0, read;
        while (offset < bytes.Length && (read = file.Read(bytes, offset, bytes.Length - offset)) > 0)
            offset += read;
        if (offset != bytes.Length) throw new("Incomplete metadata.");
        return bytes;
    }
    /// <summary>
    /// BitConverter gives uppercase pairs joined by dashes, so bytes 0x0A, 0xFF become "0A-FF" and
    /// then "0AFF".
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    // Closed JSON subset: objects/strings only, depth-limited, no duplicate keys.
    private sealed class ManifestReader {
        /// <summary>
        /// at is the single cursor shared by all helpers. Each helper advances it, so calls must
        /// follow the grammar order.
        /// </summary>
        private readonly string text; private int at;
        public ManifestReader(string value) => text = value;
        private void Space() {
            while (at < text.Length && (text[at] is ' ' or '\t' or '\r' or '\n')) at++;
        }
        /// <summary>
        /// Skips whitespace, then consumes c, or throws if the next character differs or the text
        /// has ended.
        /// </summary>
        private void Expect(char c) {
            Space(); if (at >= text.Length || text[at++] != c) throw new("Invalid manifest JSON.");
        }
        private string String() {
            Expect('"');
            int start = at;
            while (at < text.Length && text[at] != '"') {
                // Paths are plain filenames. Escapes/controls are not needed and would be
                // a path-obfuscation surface for an allowlist verifier.
                char c = text[at++];
                if (c < ' ' || c > '~' || c == '\\') throw new("Unsupported manifest string.");
            }
            if (at >= text.Length) throw new("Unterminated manifest string.");
            string value = text[start..at];
            at++;
            return value;
        }
        /// <summary>
        /// Depth 0 is the root and depth 1 is the Files object; a third level throws. Values are
        /// nested objects or strings. Keys ignore case, so "Files" and "files" count as duplicates.
        /// A trailing comma before '}' throws, because String then expects a quote.
        /// </summary>
        private Dictionary<string, object> Object(int depth) {
            if (depth > 1) throw new("Manifest nesting.");
            Expect('{'); var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Space(); if (at < text.Length && text[at] == '}') { at++; return result; }
            while (true) {
                string key = String(); Expect(':'); Space();
                object value = at < text.Length && text[at] == '{' ? Object(depth + 1) : String();
                if (result.ContainsKey(key)) throw new("Duplicate manifest key.");
                result.Add(key, value); Space();
                if (at < text.Length && text[at] == '}') { at++; return result; }
                Expect(',');
            }
        }
        /// <summary>
        /// Parses one root object and allows only whitespace after it.
        /// </summary>
        public Dictionary<string, object> Read() {
            var result = Object(0);
            Space(); if (at != text.Length) throw new("Trailing manifest JSON.");
            return result;
        }
    }
}
