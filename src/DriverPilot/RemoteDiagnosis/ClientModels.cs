/*
 * Immutable records for the data exchanged with a remote diagnosis service: its advertised limits
 * and privacy notice, pairing credentials, and the state of submitted cases, all carrying no logic
 * and shaped for System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriverPilot.RemoteDiagnosis;

public sealed record Capabilities(
    string ProtocolVersion,
    IReadOnlyList<string> ReportSchemaVersions,
    string ResultSchemaVersion,
    int MaxUploadBytes,
    int MaxScanAgeSeconds,
    int MaxFutureSkewSeconds,
    int CaseRetentionDays,
    PrivacyNotice PrivacyNotice,
    bool ExternalAiOffered);

public sealed record PrivacyNotice(string Version, string Text);

public sealed record PairingResponse(string ClientId, string AccessToken, string ExpiresAt);

public sealed record CaseAccepted(
    string CaseId,
    string Status,
    string ReceivedAt,
    string ExpiresAt,
    string ReportSha256,
    int? PollAfterSeconds);

/// <summary>
/// StatusReason, PollAfterSeconds and Result are nullable, so a case view may lack them.
/// </summary>
public sealed record CaseView(
    string CaseId,
    string Status,
    string? StatusReason,
    string ScanId,
    string ReportSha256,
    string ReceivedAt,
    string ExpiresAt,
    int? PollAfterSeconds,
    CaseResult? Result);

/// <summary>
/// Only Kind is required; Id is bound explicitly to the JSON name "id", while Pointer follows the
/// serializer's default naming.
/// </summary>
public sealed record ResultReference(
    string Kind,
    [property: JsonPropertyName("id")] string? Id = null,
    string? Pointer = null);
