/*
 * Drives the remote diagnosis session through pairing, capability loading, report preview and
 * review, upload, polling, result release, feedback and case deletion against an in-process fake
 * server reached through an HttpMessageHandler. State lives in an in-memory store, and tokens pass
 * through a reversible test protector, so tests can inspect or plant the persisted access and
 * case. The clock is a mutable field read through delegates, so moving it forward affects sessions
 * built afterwards. A Flaky handler in front of the server injects one transport failure or one
 * canned response, which lets tests tell retryable failures apart from rejections.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DriverPilot.RemoteDiagnosis;
using DriverPilot.Stubs;
using Xunit;

namespace DriverPilot.UnitTests;

public class RemoteDiagnosisJobTests
{
    /// <summary>
    /// Load returns the very instance that Save last stored, so assertions see exactly what the
    /// session persisted.
    /// </summary>
    sealed class MemoryStore : IRemoteStateStore
    {
        /// <summary>
        /// The store starts unpaired and without a case: both parts of the state are null.
        /// </summary>
        public RemoteState State = new(null, null);
        public RemoteState Load() => State;
        public void Save(RemoteState next) => State = next;
    }

    /// <summary>DPAPI is Windows-only; the session only needs a reversible, opaque value.</summary>
    sealed class TestProtector : ISecretProtector
    {
        /// <summary>
        /// Protect reverses the UTF-8 bytes and base64-encodes them, and Unprotect undoes both
        /// steps; for example, "ab" becomes the bytes 62 61 before encoding.
        /// </summary>
        public string Protect(string secret) => Convert.ToBase64String(Encoding.UTF8.GetBytes(secret).Reverse().ToArray());
        public string? Unprotect(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value).Reverse().ToArray());
    }

    /// <summary>Fails the next request at the transport or answers it with a fixed response, then passes requests on.</summary>
    sealed class Flaky(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Both flags are one-shot: each is cleared when it fires, so only the next request is
        /// affected.
        /// </summary>
        public bool FailNext;
        public HttpResponseMessage? AnswerNext;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // A canned answer takes priority over FailNext and is returned without reaching the
            // server.
            if (AnswerNext is { } answer) { AnswerNext = null; return Task.FromResult(answer); }
            if (!FailNext) return base.SendAsync(request, cancel);
            FailNext = false;
            throw new HttpRequestException("offline");
        }
    }

    /// <summary>
    /// Answers every request with the same status and body and never reaches the fake server, so
    /// tests can check how the client maps unusual responses.
    /// </summary>
    sealed class Fixed(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    /// <summary>
    /// This is a field rather than a constant so tests can advance time; the lambdas below read it
    /// on each call.
    /// </summary>
    DateTimeOffset now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    readonly RemoteDiagnosisServer server;
    readonly Flaky transport;
    readonly MemoryStore store = new();
    readonly RemoteDiagnosisSession session;
    const string Origin = "https://hilfe.example";

    public RemoteDiagnosisJobTests()
    {
        // The server reads the same test clock as the sessions.
        server = new RemoteDiagnosisServer(() => now);
        transport = new Flaky(server);
        session = Session(transport);
    }

    /// <summary>
    /// Every session built here shares the one store, so a new session starts from whatever access
    /// an earlier one saved; the session hands the origin to the client factory.
    /// </summary>
    RemoteDiagnosisSession Session(HttpMessageHandler handler) => new(store, new TestProtector(),
        origin => new RemoteApiClient(handler, origin, "0.3.0", ContractRules.Embedded), () => now, ContractRules.Embedded, "0.3.0");

    /// <summary>
    /// The finding's device instance id ends in a serial-like tail, so tests can check that the
    /// preview carries the vendor id but not that tail.
    /// </summary>
    static Snapshot Scan() => SystemReportTests.Fixture() with
    {
        Findings = [new Finding("event:System:4101", "Anzeigetreiber", "x", "Warnung", "", @"PCI\VEN_10DE&DEV_2684&SUBSYS_123410DE&REV_A1\ALICE-PC-SERIAL", 2, DateTime.Now.AddHours(-2), DateTime.Now, "Display", 4101, 3)]
    };

    /// <summary>
    /// Pairing and capability loading must both succeed before Prepare, and the scan time is the
    /// current test clock, so the scan counts as fresh.
    /// </summary>
    async Task<bool> PairAndPrepare(string description = "Bild friert nach 20 Minuten ein.")
    {
        Assert.True(await session.PairAsync(Origin, server.Invite()));
        Assert.True(await session.LoadCapabilitiesAsync());
        return session.Prepare(Scan(), Guid.NewGuid(), now, new SymptomInput("pc_freeze", description, ""));
    }

    [Fact]
    public async Task WholeJobPairSendReleaseFeedbackDelete()
    {
        Assert.True(await PairAndPrepare());
        // Before review no consent is set, and the finding points to the device by its generated
        // id rather than by its hardware id.
        using (var draft = JsonDocument.Parse(session.Preview!))
        {
            Assert.Equal(JsonValueKind.Null, draft.RootElement.GetProperty("consent").ValueKind);
            var device = draft.RootElement.GetProperty("devices")[0];
            Assert.Equal("10DE", device.GetProperty("model").GetProperty("vendor_id").GetString());
            Assert.Equal(device.GetProperty("id").GetString(), draft.RootElement.GetProperty("findings")[0].GetProperty("device_ref").GetString());
            Assert.DoesNotContain("ALICE", session.Preview, StringComparison.OrdinalIgnoreCase);
        }
        // Review approves the upload, and the bytes shown after review are exactly what the server
        // must store.
        Assert.True(session.Review(externalAiAllowed: true));
        Assert.True(session.CanSend);
        Assert.Contains("\"upload_approved\": true", session.Preview);
        var reviewed = session.Preview!;
        Assert.True(await session.SendReviewedAsync());
        var caseId = session.CaseRef!.CaseId;
        Assert.Equal(reviewed, Encoding.UTF8.GetString(server.StoredReport(caseId)));

        Assert.True(await session.RefreshAsync());
        Assert.Equal("queued", session.Case!.Status);
        // While the case is queued the session asks to poll again in thirty seconds; once a result
        // is released, NextPoll returns null.
        Assert.Equal(TimeSpan.FromSeconds(30), session.NextPoll(0));
        server.Release(caseId, "Grafiktreiber zurücksetzen prüfen.", [new ResultStep("Treiber prüfen", "Fehler 4101", "Geräte-Manager öffnen", "read_only", "none", "Version sichtbar")]);
        Assert.True(await session.RefreshAsync());
        Assert.Contains("Ergebnis freigegeben (Revision 1)", session.Status);
        Assert.Null(session.NextPoll(0));
        Assert.Contains("Grafiktreiber zurücksetzen prüfen.", RemoteText.Result(session.Case!.Result!, session.CaseRef.ScannedAt));

        // Feedback cannot be sent before it has been reviewed, and the reviewed feedback names
        // result revision 1.
        Assert.False(await session.SendFeedbackAsync("improved", "Läuft wieder."));
        Assert.True(session.ReviewFeedback("improved", "Läuft wieder."));
        Assert.Contains("\"result_revision\": 1", session.FeedbackPreview);
        Assert.True(await session.SendFeedbackAsync("improved", "Läuft wieder."));

        // Deleting the case clears it in the session and in the store but keeps the pairing
        // access.
        Assert.True(await session.DeleteCaseAsync());
        Assert.Null(session.CaseRef);
        Assert.Null(store.State.Case);
        Assert.NotNull(store.State.Access);
    }

    [Fact]
    public async Task PairingFailures()
    {
        // A too-short invitation and a plain HTTP origin are refused locally, which the server
        // request count of zero confirms.
        Assert.False(await session.PairAsync(Origin, "zu-kurz"));
        Assert.False(await session.PairAsync("http://hilfe.example", server.Invite()));
        Assert.Equal(0, server.Requests);
        // An invitation of plausible length reaches the server and is refused with 403, and no
        // access is stored.
        Assert.False(await session.PairAsync(Origin, new string('a', 43)));
        Assert.Equal(RemoteText.Error(new RemoteApiException("invitation_invalid", 403)), session.Status);
        Assert.False(session.Paired);
        Assert.Null(store.State.Access);
    }

    [Fact]
    public async Task ExpiredOrRevokedTokenForgetsAccess()
    {
        Assert.True(await PairAndPrepare());
        Assert.True(session.Review(false));
        // Once the server revokes tokens, the next request loses access, and the session forgets
        // it both in memory and in the store.
        server.RevokeTokens();
        Assert.False(await session.SendReviewedAsync());
        Assert.False(session.Paired);
        Assert.Null(store.State.Access);

        Assert.True(await PairAndPrepare());
        // Moving the clock 31 days ahead makes the stored access expire, so a freshly built
        // session starts unpaired and clears the store.
        now = now.AddDays(31);
        Assert.False(Session(server).Paired);
        Assert.Null(store.State.Access);
    }

    [Fact]
    public async Task CaseDeletedOnServerIsDroppedLocally()
    {
        Assert.True(await PairAndPrepare());
        Assert.True(session.Review(false));
        Assert.True(await session.SendReviewedAsync());
        // Reads the raw token back through the test protector so the case can be deleted directly,
        // past the session.
        var token = new TestProtector().Unprotect(store.State.Access!.ProtectedToken)!;
        await new RemoteApiClient(server, new Uri(Origin + "/"), "0.3.0", ContractRules.Embedded).DeleteCaseAsync(token, session.CaseRef!.CaseId);
        // Refreshing a case the server no longer holds returns false and drops the local case
        // reference.
        Assert.False(await session.RefreshAsync());
        Assert.Null(session.CaseRef);
        Assert.Contains("nicht mehr vorhanden", session.Status);
    }

    [Fact]
    public async Task TransientFailureKeepsReviewedBytesRejectionDiscardsThem()
    {
        Assert.True(await PairAndPrepare());
        Assert.True(session.Review(false));
        var reviewed = session.Preview;
        // After a transport error the reviewed bytes stay pending, so the retry sends exactly what
        // was approved.
        transport.FailNext = true;
        Assert.False(await session.SendReviewedAsync());
        Assert.True(session.HasPendingUpload && session.CanSend);
        Assert.Equal(reviewed, session.Preview);
        // An HTML 503 is also treated as retryable: the preview and the permission to send both
        // survive.
        transport.AnswerNext = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("<html>503 Service Unavailable</html>", Encoding.UTF8, "text/html") };
        Assert.False(await session.SendReviewedAsync());
        Assert.True(session.CanSend);
        Assert.Equal(reviewed, session.Preview);
        Assert.True(await session.SendReviewedAsync());
        Assert.Equal(reviewed, Encoding.UTF8.GetString(server.StoredReport(session.CaseRef!.CaseId)));

        Assert.True(session.Prepare(Scan(), Guid.NewGuid(), now, new SymptomInput("other", "Noch ein Fall.", "")));
        Assert.True(session.Review(false));
        // A changed privacy notice version on the server turns the next upload into a rejection,
        // which discards the reviewed report instead of keeping it for a retry.
        server.PrivacyNoticeVersion = "2026-02";
        Assert.False(await session.SendReviewedAsync());
        Assert.False(session.CanSend);
        Assert.Null(session.Preview);
        Assert.Contains("Datenschutzhinweis wurde geändert", session.Status);
    }

    [Fact]
    public async Task RedirectAndInvalidBodyMapToLocalCodes()
    {
        // Plants a paired access directly in the store, valid for one more day, so capability
        // loading can run against fixed responses without pairing first.
        store.State = new RemoteState(new RemoteAccess(Origin + "/", Guid.NewGuid().ToString(), new TestProtector().Protect(new string('t', 43)), ContractFormat.Timestamp(now.AddDays(1))), null);
        var redirected = Session(new Fixed(HttpStatusCode.Found, ""));
        Assert.False(await redirected.LoadCapabilitiesAsync());
        // A 302 is not followed; it is reported under the redirect code.
        Assert.Equal(RemoteText.Error(new RemoteApiException(RemoteApiException.Redirect, 302)), redirected.Status);
        var invalid = Session(new Fixed(HttpStatusCode.OK, "{\"protocol_version\":\"1.0\"}"));
        Assert.False(await invalid.LoadCapabilitiesAsync());
        // A 200 whose body lacks the required capability fields maps to the invalid-response code
        // with status 0 and leaves the session paired.
        Assert.Equal(RemoteText.Error(new RemoteApiException(RemoteApiException.InvalidResponse, 0)), invalid.Status);
        Assert.True(invalid.Paired);
    }

    [Fact]
    public async Task PreviewRefusedForStaleScanOrPersonalText()
    {
        Assert.True(await session.PairAsync(Origin, server.Invite()));
        // A scan taken 16 minutes before now is refused as too old.
        Assert.False(session.Prepare(Scan(), Guid.NewGuid(), now.AddMinutes(-16), new SymptomInput("other", "Bild friert ein.", "")));
        Assert.Contains("zu alt", session.Status);
        // A user profile path in the description counts as personal data, and no preview is kept.
        Assert.False(session.Prepare(Scan(), Guid.NewGuid(), now, new SymptomInput("other", @"Log unter C:\Users\someone\wow.log", "")));
        Assert.Null(session.Preview);
        Assert.Contains("persönliche Daten", session.Status);
        // A whitespace-only description and one of 2001 characters are both refused.
        Assert.False(session.Prepare(Scan(), Guid.NewGuid(), now, new SymptomInput("other", "   ", "")));
        Assert.False(session.Prepare(Scan(), Guid.NewGuid(), now, new SymptomInput("other", new string('x', 2001), "")));
    }

    [Fact]
    public void ValidatorRejectsOutOfContractAnswers()
    {
        // This valid baseline passes; each variant below breaks exactly one of its fields.
        var capabilities = new Capabilities("1.0", ["1.1"], "1.0", 262144, 900, 300, 7, new PrivacyNotice("2026-01", "Hinweis"), false);
        // Serializes with the report builder's JSON options and parses back through the contract
        // validator, so validation sees the wire form.
        T Parse<T>(object value, Action<T> validate) => ContractResponse.Parse(JsonSerializer.SerializeToUtf8Bytes(value, RemoteReportBuilder.Json), validate);
        Parse<Capabilities>(capabilities, ContractResponse.Validate);
        // Each variant changes one field of the baseline and must fail with the invalid-response
        // code.
        foreach (var bad in new[] { capabilities with { MaxUploadBytes = 300000 }, capabilities with { CaseRetentionDays = 30 }, capabilities with { PrivacyNotice = new PrivacyNotice("2026-01", "") } })
            Assert.Equal(RemoteApiException.InvalidResponse, Assert.Throws<RemoteApiException>(() => Parse<Capabilities>(bad, ContractResponse.Validate)).Code);

        var id = Guid.NewGuid().ToString();
        var result = new CaseResult("1.0", id, id, new string('a', 64), 1, ContractFormat.Timestamp(now), "human", "Zusammenfassung",
            [new ResultFact("fact1", "Fakt", [new ResultReference("device", "d1")])], [new ResultHypothesis("Vermutung", false, ["fact1"])],
            [new ResultStep("Titel", "Warum", "Wie", "read_only", "none", "Erwartet")], [], [], [new ResultSource("Quelle", "https://www.nvidia.com/de-de/drivers/")]);
        Parse<CaseResult>(result, ContractResponse.Validate);
        // Refused variants: a hypothesis marked proven, a non-HTTPS source, a control character in
        // the summary, an origin other than human, and a fact reference of another kind.
        foreach (var bad in new[] { result with { Hypotheses = [new ResultHypothesis("Bewiesen", true, ["fact1"])] }, result with { Sources = [new ResultSource("Quelle", "http://example.com/")] },
            result with { Summary = "Zeile\u0007" }, result with { Origin = "ai" }, result with { Facts = [new ResultFact("fact1", "Fakt", [new ResultReference("report_field", "d1")])] } })
            Assert.Throws<RemoteApiException>(() => Parse<CaseResult>(bad, ContractResponse.Validate));
    }
}
