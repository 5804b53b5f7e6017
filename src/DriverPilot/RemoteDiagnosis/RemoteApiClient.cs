/*
 * Wraps one HttpClient for the diagnosis service's versioned endpoints. Each public method builds
 * a path plus an optional bearer token, idempotency key, JSON body or If-None-Match value and
 * passes them to the private SendAsync. SendAsync turns transport failures, timeouts, redirects
 * and error statuses into RemoteApiException, reads the body through a 1 MiB cap and returns the
 * status, bytes and ETag. The calling method then parses and validates those bytes into a contract
 * record. The handler passed in belongs to the caller and is not disposed with this client.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DriverPilot.RemoteDiagnosis;

/// <summary>HTTPS-Client des Vertrags: folgt keiner Weiterleitung, sendet keine Cookies, liest höchstens 1 MiB und prüft jede Antwort.</summary>
public sealed class RemoteApiClient
{
    private const int MaxResponseBytes = 1024 * 1024;
    private readonly HttpClient http;
    private readonly ContractRules rules;

    public Uri Origin { get; }

    public RemoteApiClient(HttpMessageHandler handler, Uri origin, string appVersion, ContractRules rules)
    {
        Origin = origin;
        this.rules = rules;
        // disposeHandler false leaves the handler with the caller, so several clients can share
        // one. Relative paths such as "api/v1/pairing" resolve against origin by standard Uri
        // rules, so an origin path without a trailing slash loses its last segment.
        http = new HttpClient(handler, disposeHandler: false) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("DriverPilot", appVersion));
    }

    /// <summary>
    /// Redirects are not followed here, so every 3xx reaches SendAsync, which rejects it instead of
    /// letting the handler follow it silently.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false };

    public async Task<PairingResponse> RedeemAsync(string code)
    {
        // Pairing sends no token and no idempotency key; the code travels as a JSON object with
        // the single property invitation_code.
        var response = await SendAsync(HttpMethod.Post, "api/v1/pairing", null, null,
            JsonSerializer.SerializeToUtf8Bytes(new { invitation_code = code }), null, default);
        return ContractResponse.Parse<PairingResponse>(response.Body, ContractResponse.Validate);
    }

    public async Task<Capabilities> GetCapabilitiesAsync()
        => ContractResponse.Parse<Capabilities>((await SendAsync(HttpMethod.Get, "api/v1/capabilities", null, null, null, null, default)).Body, ContractResponse.Validate);

    public async Task<CaseAccepted> CreateCaseAsync(string token, Guid idempotencyKey, byte[] body, CancellationToken cancel)
        => ContractResponse.Parse<CaseAccepted>((await SendAsync(HttpMethod.Post, "api/v1/cases", token, idempotencyKey, body, null, cancel)).Body, ContractResponse.Validate);

    public async Task<(CaseView? view, string? etag)> GetCaseAsync(string token, string caseId, string? etag)
    {
        var response = await SendAsync(HttpMethod.Get, CasePath(caseId), token, null, null, etag, default);
        // A 304 carries no new body, so the caller's own etag comes back with a null view, meaning
        // its cached view is still current.
        if (response.Status == HttpStatusCode.NotModified) return (null, etag);
        return (ContractResponse.Parse<CaseView>(response.Body, ContractResponse.Validate), response.ETag);
    }

    public async Task<FeedbackResponse> SendFeedbackAsync(string token, string caseId, Guid idempotencyKey, byte[] body)
        => ContractResponse.Parse<FeedbackResponse>((await SendAsync(HttpMethod.Post, CasePath(caseId) + "/feedback", token, idempotencyKey, body, null, default)).Body, ContractResponse.Validate);

    /// <summary>
    /// Nothing is parsed on success; a failure surfaces only as the exception thrown by SendAsync.
    /// </summary>
    public Task DeleteCaseAsync(string token, string caseId) => SendAsync(HttpMethod.Delete, CasePath(caseId), token, null, null, null, default);

    /// <summary>
    /// Escaping keeps the id inside one path segment, so an id "a/b?x" becomes "a%2Fb%3Fx".
    /// </summary>
    private static string CasePath(string caseId) => "api/v1/cases/" + Uri.EscapeDataString(caseId);

    private async Task<(HttpStatusCode Status, byte[] Body, string? ETag)> SendAsync(HttpMethod method, string path, string? token,
        Guid? idempotencyKey, byte[]? body, string? ifNoneMatch, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (idempotencyKey is { } key) request.Headers.Add("Idempotency-Key", key.ToString());
        if (ifNoneMatch is not null) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        HttpResponseMessage response;
        // Only the headers are awaited here, so the body can be read under the size cap. A timeout
        // arrives as TaskCanceledException while the caller's token is not cancelled, and it is
        // reported as Network with status 0, the same as a transport error.
        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel); }
        catch (HttpRequestException) { throw new RemoteApiException(RemoteApiException.Network, 0); }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { throw new RemoteApiException(RemoteApiException.Network, 0); }
        using (response)
        {
            int status = (int)response.StatusCode;
            // 304 is exempt because GetCaseAsync relies on it; every other 3xx, for example 302,
            // throws Redirect carrying that status.
            if (status is >= 300 and < 400 && response.StatusCode != HttpStatusCode.NotModified)
                throw new RemoteApiException(RemoteApiException.Redirect, status);
            byte[] bytes = await ReadCappedAsync(response.Content, cancel);
            if (status >= 400)
            {
                ErrorBody error;
                // An error body that fails to parse, or that names a code outside
                // rules.ErrorCodes, is reported as InvalidResponse but keeps the HTTP status.
                try { error = ContractResponse.Parse<ErrorBody>(bytes, e => ContractResponse.Validate(e, rules.ErrorCodes)); }
                catch (RemoteApiException) { throw new RemoteApiException(RemoteApiException.InvalidResponse, status); }
                // The body's retry hint takes precedence over the header. With only the header
                // "Retry-After: 120" the result is 120, and a header in date form gives null.
                int? retryAfter = error.RetryAfterSeconds ?? (int?)response.Headers.RetryAfter?.Delta?.TotalSeconds;
                throw new RemoteApiException(error.Error.Code, status, retryAfter, error.Error.Message);
            }
            // Only a status below 300, or a 304, reaches this line. The ETag string keeps the
            // quotes and any weak prefix as the header formats them.
            return (response.StatusCode, bytes, response.Headers.ETag?.ToString());
        }
    }

    private static async Task<byte[]> ReadCappedAsync(HttpContent content, CancellationToken cancel)
    {
        // A stream failure during the read counts as a Network error, the same as a failed send.
        try
        {
            await using var stream = await content.ReadAsStreamAsync(cancel);
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancel)) > 0)
            {
                // The check runs before each write, so the buffer never grows past
                // MaxResponseBytes. A body of exactly 1,048,576 bytes passes, and one more byte
                // throws InvalidResponse with status 0.
                if (buffer.Length + read > MaxResponseBytes) throw new RemoteApiException(RemoteApiException.InvalidResponse, 0);
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (IOException) { throw new RemoteApiException(RemoteApiException.Network, 0); }
        catch (HttpRequestException) { throw new RemoteApiException(RemoteApiException.Network, 0); }
    }
}
