// STAND-IN: the helper's remote diagnosis server, which cannot be had here. A small in-memory
// HttpMessageHandler that the real RemoteApiClient talks to: one-time invitations, access tokens with
// expiry, capabilities with a privacy notice, cases with exact stored bytes, ETag/304 status, feedback,
// delete and the contract's error bodies. Release is the reviewer's part. Not a production server.
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DriverPilot.RemoteDiagnosis;

namespace DriverPilot.Stubs;

public sealed class RemoteDiagnosisServer(Func<DateTimeOffset> clock) : HttpMessageHandler
{
    private sealed class Client(string id, DateTimeOffset expires) { public string Id = id; public DateTimeOffset Expires = expires; }
    private sealed class Case(string id, string client, string scanId, byte[] bytes, DateTimeOffset received)
    {
        public string Id = id, Client = client, ScanId = scanId;
        public byte[] Bytes = bytes;
        public DateTimeOffset Received = received;
        public int Version = 1;
        public CaseResult? Result;
    }

    private readonly HashSet<string> invitations = [];
    private readonly Dictionary<string, Client> tokens = [];
    private readonly Dictionary<string, Case> cases = [];
    private readonly Dictionary<string, (byte[] Bytes, string Response)> idempotent = [];
    public int Requests { get; private set; }
    public string PrivacyNoticeVersion { get; set; } = "2026-01";

    public string Invite()
    {
        string code = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        invitations.Add(code);
        return code;
    }

    public void RevokeTokens() => tokens.Clear();

    public byte[] StoredReport(string caseId) => cases[caseId].Bytes;

    /// <summary>Reviewer releases a result for the case: a new revision built from the summary and steps.</summary>
    public void Release(string caseId, string summary, IReadOnlyList<ResultStep> steps)
    {
        var c = cases[caseId];
        c.Result = new CaseResult("1.0", c.Id, c.ScanId, Hash(c.Bytes), (c.Result?.Revision ?? 0) + 1, ContractFormat.Timestamp(clock()), "human",
            summary, [], [], steps, [], [], []);
        c.Version++;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests++;
        byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancel);
        string[] path = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        if (path.Length < 3 || path[0] != "api" || path[1] != "v1") return Error(HttpStatusCode.NotFound, "not_found");
        if (request.Method == HttpMethod.Post && path is [_, _, "pairing"]) return Pair(body);
        if (request.Method == HttpMethod.Get && path is [_, _, "capabilities"]) return Json(HttpStatusCode.OK, Capabilities());
        string? token = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter : null;
        if (token is null || !tokens.TryGetValue(token, out var client) || client.Expires <= clock()) return Error(HttpStatusCode.Unauthorized, "token_invalid");
        if (path is [_, _, "cases"] && request.Method == HttpMethod.Post) return Idempotent(request, body, () => CreateCase(client, body));
        if (path.Length < 4 || !cases.TryGetValue(path[3], out var c) || c.Client != client.Id) return Error(HttpStatusCode.NotFound, "not_found");
        if (path.Length == 4 && request.Method == HttpMethod.Get)
        {
            string etag = $"\"v{c.Version}\"";
            if (request.Headers.TryGetValues("If-None-Match", out var sent) && sent.Contains(etag)) return new HttpResponseMessage(HttpStatusCode.NotModified);
            var response = Json(HttpStatusCode.OK, View(c));
            response.Headers.TryAddWithoutValidation("ETag", etag);
            return response;
        }
        if (path.Length == 4 && request.Method == HttpMethod.Delete)
        {
            cases.Remove(c.Id);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
        if (path is [_, _, _, _, "feedback"] && request.Method == HttpMethod.Post) return Idempotent(request, body, () => Feedback(c, body));
        return Error(HttpStatusCode.NotFound, "not_found");
    }

    private HttpResponseMessage Pair(byte[] body)
    {
        using var json = JsonDocument.Parse(body);
        string? code = json.RootElement.TryGetProperty("invitation_code", out var value) ? value.GetString() : null;
        if (code is null || !invitations.Remove(code)) return Error(HttpStatusCode.Forbidden, "invitation_invalid");
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_');
        var client = new Client(Guid.NewGuid().ToString(), clock().AddDays(30));
        tokens[token] = client;
        return Json(HttpStatusCode.OK, new PairingResponse(client.Id, token, ContractFormat.Timestamp(client.Expires)));
    }

    private Capabilities Capabilities() => new("1.0", ["1.1"], "1.0", 262144, 900, 300, 7,
        new PrivacyNotice(PrivacyNoticeVersion, "Berichte werden nur zur Fehlersuche gelesen und nach 7 Tagen gelöscht."), true);

    private HttpResponseMessage Idempotent(HttpRequestMessage request, byte[] body, Func<HttpResponseMessage> create)
    {
        if (!request.Headers.TryGetValues("Idempotency-Key", out var keys) || !Guid.TryParse(keys.Single(), out _)) return Error(HttpStatusCode.BadRequest, "idempotency_key_conflict");
        string key = request.RequestUri!.AbsolutePath + " " + keys.Single();
        if (idempotent.TryGetValue(key, out var earlier))
            return earlier.Bytes.AsSpan().SequenceEqual(body) ? Text(HttpStatusCode.OK, earlier.Response) : Error(HttpStatusCode.Conflict, "idempotency_key_conflict");
        var response = create();
        if (response.IsSuccessStatusCode) idempotent[key] = (body, response.Content.ReadAsStringAsync().Result);
        return response;
    }

    private HttpResponseMessage CreateCase(Client client, byte[] body)
    {
        if (body.Length > 262144) return Error(HttpStatusCode.RequestEntityTooLarge, "payload_too_large");
        using var json = JsonDocument.Parse(body);
        var report = json.RootElement;
        if (!report.TryGetProperty("consent", out var consent) || consent.ValueKind != JsonValueKind.Object || !consent.GetProperty("upload_approved").GetBoolean())
            return Error(HttpStatusCode.UnprocessableEntity, "consent_required");
        if (consent.GetProperty("privacy_notice_version").GetString() != PrivacyNoticeVersion) return Error(HttpStatusCode.Conflict, "privacy_notice_outdated");
        if (clock() - ContractFormat.ParseTimestamp(report.GetProperty("scanned_at").GetString()!) > TimeSpan.FromSeconds(900)) return Error(HttpStatusCode.UnprocessableEntity, "scan_too_old");
        var c = new Case(Guid.NewGuid().ToString(), client.Id, report.GetProperty("scan_id").GetString()!, body, clock());
        cases[c.Id] = c;
        var view = View(c);
        return Json(HttpStatusCode.Created, new CaseAccepted(c.Id, view.Status, view.ReceivedAt, view.ExpiresAt, view.ReportSha256, view.PollAfterSeconds));
    }

    private HttpResponseMessage Feedback(Case c, byte[] body)
    {
        using var json = JsonDocument.Parse(body);
        int revision = json.RootElement.GetProperty("result_revision").GetInt32();
        if (c.Result is null || c.Result.Revision != revision) return Error(HttpStatusCode.Conflict, "result_revision_conflict");
        return Json(HttpStatusCode.Created, new FeedbackResponse(Guid.NewGuid().ToString(), c.Id, revision, ContractFormat.Timestamp(clock())));
    }

    private CaseView View(Case c) => new(c.Id, c.Result is null ? "queued" : "released", null, c.ScanId, Hash(c.Bytes),
        ContractFormat.Timestamp(c.Received), ContractFormat.Timestamp(c.Received.AddDays(7)), c.Result is null ? 30 : null, c.Result);

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static HttpResponseMessage Error(HttpStatusCode status, string code)
        => Json(status, new ErrorBody(new ErrorDetail(code, "Anfrage abgelehnt: " + code), Guid.NewGuid().ToString(), null));

    private static HttpResponseMessage Json(HttpStatusCode status, object value) => Text(status, JsonSerializer.Serialize(value, RemoteReportBuilder.Json));

    private static HttpResponseMessage Text(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
