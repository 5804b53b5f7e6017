using System.Collections.Generic;

namespace DriverPilot.RemoteDiagnosis;

/// <summary>Die Grenzen, die diese App-Version mit dem Server vereinbart hat.</summary>
public sealed record ContractRules(
    int MaxScanAgeSeconds,
    int MaxUploadBytes,
    int PollInitialSeconds,
    int PollMaxBackoffSeconds,
    int MaxTextLength,
    IReadOnlySet<string> ErrorCodes)
{
    public static readonly ContractRules Embedded = new(900, 262144, 30, 900, 2000, new HashSet<string>
    {
        "token_invalid", "invitation_invalid", "not_found", "idempotency_key_conflict", "request_retired",
        "result_revision_conflict", "feedback_limit_reached", "payload_too_large", "privacy_notice_outdated",
        "scan_too_old", "clock_skew", "text_rejected", "consent_required", "rate_limited",
        "daily_case_limit_reached", "capacity_exhausted", "internal_error", "service_unavailable"
    });
}
