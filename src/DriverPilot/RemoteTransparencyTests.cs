/*
 * Runs the real remote diagnosis window against an in-process HTTP handler that answers only
 * pairing and capabilities, with session state kept in memory. It checks that the privacy notice
 * loads, that a description yields a preview and that the disclosure names the case upload URL,
 * then hands the window to the layout checks. The first failed check throws and ends the run, and
 * the window is closed in either case.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using DriverPilot.RemoteDiagnosis;

namespace DriverPilot;

/// <summary>In-app check for --remote-transparency-test: the real dialog over a session that can only pair and load the privacy notice.</summary>
public static class RemoteTransparencyTests
{
    /// <summary>
    /// Throws on the first false condition, so Run stops there and never returns its PASS text.
    /// </summary>
    private static void Check(bool value, string name) { if (!value) throw new Exception("FAIL: " + name); }

    /// <summary>
    /// Holds the state in a field only, so nothing the session saves outlives the test process.
    /// </summary>
    private sealed class MemoryStore : IRemoteStateStore
    {
        private RemoteState state = new(null, null);
        public RemoteState Load() => state;
        public void Save(RemoteState next) => state = next;
    }

    /// <summary>Synthetic helper server: answers pairing and capabilities only; any report upload fails as offline.</summary>
    private sealed class PairingOnly : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Routing looks only at the path, not the method or headers. Any other path throws
            // HttpRequestException, which RemoteApiClient reports as a Network error, so a case
            // upload cannot succeed.
            object body = request.RequestUri!.AbsolutePath switch
            {
                "/api/v1/pairing" => new PairingResponse(Guid.NewGuid().ToString(), new string('T', 43), ContractFormat.Timestamp(DateTimeOffset.UtcNow.AddDays(1))),
                "/api/v1/capabilities" => new Capabilities("1.0", ["1.1"], "1.0", 262144, 900, 300, 7,
                    new PrivacyNotice("synthetic-1", "Synthetischer Datenschutzhinweis für die Darstellungsprüfung."), true),
                _ => throw new HttpRequestException("offline")
            };
            // Uses the same JSON serializer options as RemoteReportBuilder for every answer.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent(JsonSerializer.Serialize(body, RemoteReportBuilder.Json), Encoding.UTF8, "application/json") });
        }
    }

    public static async Task<string> Run(string outputDirectory)
    {
        var handler = new PairingOnly();
        // Every client the session creates shares this one handler, so whichever origin gets
        // paired, requests never leave the process.
        var session = new RemoteDiagnosisSession(new MemoryStore(), new DpapiProtector(),
            origin => new RemoteApiClient(handler, origin, "0.0.0", ContractRules.Embedded), () => DateTimeOffset.UtcNow, ContractRules.Embedded, "0.0.0");
        Check(await session.PairAsync("https://diagnose.example", new string('a', 32)), "pairing through the session");
        var window = new RemoteDiagnosisWindow(session, new RemoteScan(SystemReportTests.Fixture(), Guid.NewGuid(), DateTimeOffset.UtcNow));
        try
        {
            window.Show();
            // Polls at most 100 times with a 20 ms delay, giving up after about 2 s of delays plus
            // dispatcher time, until the window has loaded capabilities.
            for (int i = 0; i < 100 && session.Capabilities is null; i++)
            {
                await Task.Delay(20);
                // An empty delegate at ApplicationIdle priority completes only after queued UI
                // work of higher priority has run.
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            }
            Check(session.Capabilities is not null, "privacy notice loaded");
            ((TextBox)window.FindName("RemoteDescription")).Text = "Synthetischer Testfall: Bild friert nach 20 Minuten ein.";
            Check(session.Preview is not null, "description gives a preview");
            // The disclosure must show the paired origin joined with the cases path.
            Check(((TextBlock)window.FindName("RemoteDisclosure")).Text.Contains("POST https://diagnose.example/api/v1/cases"), "disclosure names the upload target");
            await RemoteLayoutTests.Run(window, outputDirectory);
        }
        finally { window.Close(); }
        return "PASS: remote diagnosis dialog paired synthetically, privacy notice and upload target disclosed, layout, dropdown contrast and keyboard focus at default, minimum and 200 % geometry.";
    }
}
