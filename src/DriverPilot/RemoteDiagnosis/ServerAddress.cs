/*
 * Reduces user input to an https server root, rejecting credentials, query, fragment or any path
 * beyond "/".
 */
using System;

namespace DriverPilot.RemoteDiagnosis;

public static class ServerAddress
{
    public static Uri? Parse(string? input, out string error)
    {
        // Set first so each early return carries the message; cleared only on success.
        error = "Serveradresse bitte als https://name.beispiel eingeben, ohne Pfad, Benutzername oder Zusätze.";
        if (!Uri.TryCreate((input ?? "").Trim(), UriKind.Absolute, out Uri? value) ||
            value.Scheme != Uri.UriSchemeHttps || value.Host.Length == 0) return null;
        if (value.UserInfo.Length > 0 || value.Query.Length > 0 || value.Fragment.Length > 0 ||
            value.AbsolutePath != "/") return null;
        error = "";
        // Keeps scheme, host and a non-default port.
        return new Uri(value.GetLeftPart(UriPartial.Authority) + "/");
    }
}
