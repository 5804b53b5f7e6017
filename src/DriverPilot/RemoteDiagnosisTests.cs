/*
 * Runs a self-check of the remote diagnosis feature and returns a pass summary, throwing on the
 * first failed assertion. It first round-trips a synthetic token through DpapiProtector. It then
 * builds a RemoteDiagnosisSession over an in-memory state store and an HTTP handler that counts
 * and rejects every request, and lays out the RemoteDiagnosisWindow without showing it. Next it
 * drives the window's named controls to check how description, consent, preview and export buttons
 * depend on each other. The last check uses the handler's request count to confirm nothing was
 * sent.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using DriverPilot.RemoteDiagnosis;

namespace DriverPilot;

public static class RemoteDiagnosisTests
{
    /// <summary>
    /// Every failed assertion throws with its name, so the first failure ends Run and all later
    /// checks are skipped.
    /// </summary>
    private static void Check(bool value, string name)
    {
        if (!value) throw new Exception("FAIL: " + name);
    }

    /// <summary>
    /// Keeps state only in this object, starting with both parts null, so the session begins
    /// unpaired and the user's real stored state is never read or written.
    /// </summary>
    private sealed class MemoryStore : IRemoteStateStore
    {
        private RemoteState state = new(null, null);
        public RemoteState Load() => state;
        public void Save(RemoteState next) => state = next;
    }

    /// <summary>
    /// Counts each request the API client tries to send and fails it with HttpRequestException, so
    /// any send attempt shows up in Requests while nothing leaves the machine.
    /// </summary>
    private sealed class NoNetwork : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancel)
        {
            Requests++;
            throw new HttpRequestException("offline");
        }
    }

    public static string Run(Snapshot snapshot)
    {
        // DPAPI is per-user by design: the stored value must be opaque.
        var protector = new DpapiProtector();
        var token = "SYNTHETIC-access-token-not-a-secret-000000000000";
        var protectedValue = protector.Protect(token);
        // Checks both the returned text and its base64-decoded bytes read as UTF-8, so the token
        // may appear in neither the encoded nor the raw form.
        Check(!protectedValue.Contains(token)
            && !System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(protectedValue)).Contains(token),
            "DPAPI output does not contain the token");
        Check(protector.Unprotect(protectedValue) == token, "DPAPI round trip for the current user");
        // One input fails base64 parsing and the other decodes to bytes that are not valid
        // protected data; both must yield null rather than an exception.
        Check(protector.Unprotect("not base64") == null
            && protector.Unprotect(Convert.ToBase64String(new byte[64])) == null,
            "unreadable protected value yields null");

        // Open the dialog for real, fully rendered, without sending anything.
        var network = new NoNetwork();
        var session = new RemoteDiagnosisSession(
            new MemoryStore(),
            protector,
            origin => new RemoteApiClient(network, origin, "0.0.0", ContractRules.Embedded),
            () => DateTimeOffset.UtcNow,
            ContractRules.Embedded,
            appVersion: "0.0.0");
        var window = new RemoteDiagnosisWindow(session, new RemoteScan(
            snapshot, Guid.NewGuid(), DateTimeOffset.UtcNow));
        var root = (FrameworkElement)window.Content;
        // The window is never shown, so measuring and arranging the root at a fixed size is what
        // realizes the layout before any control is queried.
        root.Measure(new Size(1000, 860));
        root.Arrange(new Rect(0, 0, 1000, 860));
        root.UpdateLayout();

        // Throws both when the name is absent and when the element has another type, because the
        // as cast yields null in either case.
        T control<T>(string name) where T : class =>
            window.FindName(name) as T ?? throw new Exception("FAIL: missing control " + name);

        var send = control<Button>("RemoteSend");
        var save = control<Button>("RemoteExport");
        var preview = control<TextBox>("RemotePreview");
        var consent = control<CheckBox>("RemoteConsent");

        Check(!send.IsEnabled && !save.IsEnabled && consent.IsChecked != true,
            "nothing can be sent or exported before a description exists");
        control<TextBox>("RemoteDescription").Text =
            "Synthetischer Testfall: Bild friert nach 20 Minuten ein.";

        // The preview is parsed right after the description is set, so the test expects that edit
        // to regenerate the draft synchronously.
        using var document = System.Text.Json.JsonDocument.Parse(preview.Text);
        var report = document.RootElement;
        Check(report.GetProperty("schema_version").GetString() == "1.1"
            && preview.Text.Contains("Synthetischer Testfall")
            && report.GetProperty("consent").ValueKind == System.Text.Json.JsonValueKind.Null
            && !session.HasFinalPreview,
            "draft shows the real projection of this PC with explicit null consent, never approved for sending");
        var details = report.GetProperty("hardware_details");
        // GetProperty throws when a key is absent, so a missing area fails with an exception
        // instead of this message; otherwise the four areas must all be objects exactly when all
        // four detail parts were scanned.
        Check(snapshot.Details == null
            ? details.ValueKind == System.Text.Json.JsonValueKind.Null
            : details.ValueKind == System.Text.Json.JsonValueKind.Object
                && new[] { "cpu", "memory", "storage", "platform" }.All(area =>
                    details.GetProperty(area).ValueKind == System.Text.Json.JsonValueKind.Object)
                  == (snapshot.Details.Cpu != null && snapshot.Details.Memory != null
                      && snapshot.Details.Storage != null && snapshot.Details.Platform != null),
            "hardware_details in the draft mirrors the scanned detail inventory");
        // The memory store starts with no pairing, so exporting the draft is allowed while sending
        // stays off.
        Check(save.IsEnabled && !send.IsEnabled, "unpaired: preview can be saved locally but not sent");
        consent.IsChecked = true;
        Check(!send.IsEnabled, "consent alone does not enable sending without access and privacy notice");
        control<TextBox>("RemoteDescription").Text = "Geänderter Text.";
        Check(consent.IsChecked != true, "editing withdraws the consent");
        // A Windows user-profile path in the description must block the preview and disable
        // export, with the status naming personal data.
        control<TextBox>("RemoteDescription").Text =
            @"Log unter C:\Users\someone\wow.log";
        Check(!save.IsEnabled && control<TextBlock>("RemoteStatus").Text.Contains("persönliche Daten"),
            "text with a path gives no preview");

        Check(control<TextBox>("RemoteNotice").IsReadOnly
            && control<TextBox>("RemoteResult").IsReadOnly
            && preview.IsReadOnly,
            "server texts are shown in read-only plain text boxes");
        Check(network.Requests == 0, "constructing and editing the dialog causes no network request");

        window.Close();
        return "Remote diagnosis: DPAPI token protection, dialog layout, preview from the real scan, "
            + "consent withdrawal on edit, no request without click.";
    }
}
