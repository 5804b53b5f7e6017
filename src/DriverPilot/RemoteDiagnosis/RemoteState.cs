/*
 * Defines the saved remote-diagnosis state: access data whose token is held only in protected
 * form, and a case reference. It also defines the contracts for protecting secrets and storing
 * that state. DpapiProtector encrypts a secret with Windows DPAPI under the current user and
 * returns Base64. Its Unprotect returns null, not an exception, for bad Base64 or data that cannot
 * be decrypted. FileRemoteStateStore reads and writes the whole state as one file through Store.
 */
using System.Security.Cryptography;
using System.Text;

namespace DriverPilot.RemoteDiagnosis;

public sealed record RemoteState(RemoteAccess? Access, RemoteCaseRef? Case);

public sealed record RemoteAccess(string Origin, string ClientId, string ProtectedToken, string ExpiresAt);

public sealed record RemoteCaseRef(string CaseId, string ScanId, string ReportSha256, string ScannedAt, string ExpiresAt);

public interface ISecretProtector {
    string Protect(string secret);
    string? Unprotect(string protectedValue);
}

public sealed class DpapiProtector : ISecretProtector {
    // Entropy is an application purpose binding, not a second secret to keep in code.
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes(
        "DriverPilot.RemoteDiagnosis.v1");
    public string Protect(string secret) => Convert.ToBase64String(ProtectedData.Protect(
        Encoding.UTF8.GetBytes(secret), Purpose, DataProtectionScope.CurrentUser));
    public string? Unprotect(string protectedValue) {
        try {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(
                protectedValue), Purpose, DataProtectionScope.CurrentUser));
        } catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }
}

public interface IRemoteStateStore {
    RemoteState Load(); void Save(RemoteState state);
}

public sealed class FileRemoteStateStore : IRemoteStateStore {
    private const string FileName = "remote-diagnosis.json";
    /// <summary>
    /// When Store.Read returns null, callers get a state with neither access nor case set.
    /// </summary>
    public RemoteState Load() => Store.Read<RemoteState>(FileName) ??
        new(null, null);
    public void Save(RemoteState state) => Store.Save(FileName, state);
}
