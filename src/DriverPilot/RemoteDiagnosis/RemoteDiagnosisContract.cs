/*
 * Holds the feedback and error body records, and the exception carrying a failure code, HTTP
 * status, optional retry delay and server message.
 */
using System;

namespace DriverPilot.RemoteDiagnosis;

public sealed record FeedbackRequest(string Outcome, string Note, int ResultRevision);
public sealed record FeedbackResponse(string FeedbackId, string CaseId, int ResultRevision, string ReceivedAt);
public sealed record ErrorDetail(string Code, string Message);
public sealed record ErrorBody(ErrorDetail Error, string RequestId, int? RetryAfterSeconds);
public sealed class RemoteApiException(string code, int status, int? retryAfterSeconds = null, string? serverMessage = null)
    : Exception(code)
{
    public const string Network = "local_network", Redirect = "local_redirect", InvalidResponse = "local_invalid_response";
    public string Code { get; } = code;
    public int Status { get; } = status;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    public string? ServerMessage { get; } = serverMessage;
    /// <summary>
    /// Network failures, 429 and 5xx count as retryable; InvalidResponse raised with status 0 is
    /// not, since 0 is neither 429 nor at least 500.
    /// </summary>
    public bool Transient => Code == Network || Status == 429 || Status >= 500;
}
