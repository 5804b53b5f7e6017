/*
 * Converts raw JSON responses from the remote diagnosis service into typed records and rejects any
 * that break the contract. Parse deserializes with strict options, then runs a caller-supplied
 * validator, normally one of the Validate overloads. Each rule goes through Require, which throws
 * JsonException, so Parse's catch turns both malformed JSON and broken rules into the same
 * RemoteApiException. Shared regexes and the All helper bound list sizes, string formats and
 * numeric ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DriverPilot.RemoteDiagnosis;

public static class ContractResponse
{
    /// <summary>
    /// Deserialization fails on an unknown property, a null in a non-nullable member or a missing
    /// required constructor argument; names are matched in snake_case, so MaxUploadBytes is read
    /// from max_upload_bytes.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    static readonly string[] CaseStates = ["queued", "analyzing", "awaiting_review", "released", "analysis_failed"];
    static readonly string[] StatusReasons = ["provider_unavailable", "budget_exhausted", "output_rejected", "outcome_unknown"];
    static readonly Regex SchemaVersion = new(@"\A[0-9]{1,3}\.[0-9]{1,3}\z", RegexOptions.CultureInvariant);
    static readonly Regex Token = new(@"\A[A-Za-z0-9_-]{43,128}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Report field pointer: one or more slash-prefixed lowercase segments, so
    /// /devices/driver_version passes while /Devices or a trailing slash fails.
    /// </summary>
    static readonly Regex Pointer = new(@"\A(/[a-z0-9_]+)+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires https with a lowercase host that starts and ends with a letter or digit, plus an
    /// optional path of printable ASCII without spaces.
    /// </summary>
    static readonly Regex SourceUrl = new(@"\Ahttps://[a-z0-9]([a-z0-9.-]*[a-z0-9])?(/[!-~]*)?\z", RegexOptions.CultureInvariant);
    internal static bool RequiredText(string value, int max) => ContractFormat.IsFreeText(value, max, 1);
    internal static bool OptionalText(string? value, int max) => value is null || RequiredText(value, max);

    public static T Parse<T>(ReadOnlySpan<byte> json, Action<T> validate)
    {
        try {
            // A literal JSON null deserializes to null, so it is turned into a JsonException to
            // reach the same catch.
            T parsed = JsonSerializer.Deserialize<T>(json, Json) ?? throw new JsonException("null");
            validate(parsed);
            return parsed;
        } catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException) {
            // JSON parsers and validation may put attacker-controlled scalars here;
            // never retain or display the exception detail.
            throw new RemoteApiException(RemoteApiException.InvalidResponse, 0);
        }
    }
    static void Require(bool condition) { if (!condition) throw new JsonException("contract"); }
    static bool PollAfter(int? value) => value is null or >= 1 and <= 3600;
    static bool Revision(int value) => value is >= 1 and <= 1000;
    /// <summary>
    /// True only if the list exists, its count lies in min..max and every element is non-null and
    /// passes valid; an empty list passes when min is 0.
    /// </summary>
    static bool All<T>(IReadOnlyList<T>? items, int max, Func<T, bool> valid, int min = 0)
        => items is not null && items.Count >= min && items.Count <= max && items.All(i => i is not null && valid(i));

    public static void Validate(Capabilities c) {
        Require(Regex.IsMatch(c.ProtocolVersion, @"\A1\.[0-9]{1,3}\z", RegexOptions.CultureInvariant));
        // One to eight versions with no duplicates; All rejects a null list first, so Distinct
        // never runs on null.
        Require(All(c.ReportSchemaVersions, 8, SchemaVersion.IsMatch, 1)
            && c.ReportSchemaVersions.Distinct().Count() == c.ReportSchemaVersions.Count);
        Require(SchemaVersion.IsMatch(c.ResultSchemaVersion));
        Require(c.MaxUploadBytes is >= 1 and <= 262144 && c.MaxScanAgeSeconds is >= 1 and <= 900
            && c.MaxFutureSkewSeconds is >= 0 and <= 300 && c.CaseRetentionDays is >= 1 and <= 7);
        Require(ContractFormat.IsVersionLabel(c.PrivacyNotice.Version) && ContractFormat.IsFreeText(c.PrivacyNotice.Text, 8000, 1));
    }
    public static void Validate(PairingResponse p) => Require(ContractFormat.IsUuid(p.ClientId)
        && Token.IsMatch(p.AccessToken) && ContractFormat.IsTimestamp(p.ExpiresAt));
    public static void Validate(CaseAccepted a) => Require(ContractFormat.IsUuid(a.CaseId)
        && CaseStates.Contains(a.Status) && ContractFormat.IsTimestamp(a.ReceivedAt)
        && ContractFormat.IsTimestamp(a.ExpiresAt) && ContractFormat.IsSha256(a.ReportSha256)
        && PollAfter(a.PollAfterSeconds));

    public static void Validate(CaseView c) {
        Require(ContractFormat.IsUuid(c.CaseId) && ContractFormat.IsUuid(c.ScanId)
            && CaseStates.Contains(c.Status) && ContractFormat.IsSha256(c.ReportSha256));
        Require(ContractFormat.IsTimestamp(c.ReceivedAt) && ContractFormat.IsTimestamp(c.ExpiresAt) && PollAfter(c.PollAfterSeconds));
        // These three rules tie fields to the status: a result only when released, a reason from
        // StatusReasons only when analysis_failed, and a poll interval only while not in either of
        // those two states. E.g. analyzing with poll_after_seconds 5 and no result passes, while
        // released with 5 fails.
        Require((c.Status == "released") == (c.Result is not null));
        Require(c.Status == "analysis_failed" ? StatusReasons.Contains(c.StatusReason) : c.StatusReason is null);
        Require((c.Status is "released" or "analysis_failed") == (c.PollAfterSeconds is null));
        if (c.Result is not null) Validate(c.Result);
    }
    public static void Validate(CaseResult r) {
        // Only result schema 1.0 is accepted, whatever version string Capabilities advertises.
        Require(r.ResultSchemaVersion == "1.0" && ContractFormat.IsUuid(r.CaseId) && ContractFormat.IsUuid(r.ScanId) && ContractFormat.IsSha256(r.ReportSha256));
        Require(Revision(r.Revision) && ContractFormat.IsTimestamp(r.ReleasedAt) && r.Origin is "human" or "ai_assisted_human_reviewed");
        // C# regular-expression completion accepts a trailing line feed with $;
        // \A...\z is the exact boundary needed here and in comparable validators.
        Require(RequiredText(r.Summary, 2000));
        Require(All(r.Facts, 50, f => ContractFormat.IsLocalId(f.Id) && RequiredText(f.Text, 1000) && All(f.References, 10, Reference, 1)));
        // A hypothesis must not claim to be proven; its fact references may be empty but must be
        // well-formed and unique.
        Require(All(r.Hypotheses, 10, h => RequiredText(h.Text, 1000) && !h.Proven && All(h.FactRefs, 10, ContractFormat.IsLocalId)
            && h.FactRefs.Distinct().Count() == h.FactRefs.Count));
        Require(All(r.NextSteps, 20, s => RequiredText(s.Title, 200) && RequiredText(s.Rationale, 1000) && RequiredText(s.Instructions, 4000)
            && s.RiskClass is "read_only" or "reversible_change" or "expert_only"
            && s.RequiredPrivileges is "none" or "standard_user" or "administrator" && RequiredText(s.ExpectedOutcome, 1000)
            && OptionalText(s.Rollback, 1000) && OptionalText(s.AbortCondition, 1000)));
        Require(All(r.OpenQuestions, 10, q => RequiredText(q, 1000)) && All(r.Warnings, 20, w => RequiredText(w, 1000)));
        // The length cap is checked before the regex, so URLs over 500 characters are rejected
        // without matching.
        Require(All(r.Sources, 10, s => RequiredText(s.Title, 200) && s.Url.Length <= 500 && SourceUrl.IsMatch(s.Url)));
    }
    /// <summary>
    /// finding and device references carry a local id and no pointer, report_field carries only a
    /// pointer of at most 100 characters, and any other kind fails.
    /// </summary>
    static bool Reference(ResultReference reference) => reference.Kind switch {
        "finding" or "device" => ContractFormat.IsLocalId(reference.Id) && reference.Pointer is null,
        "report_field" => reference.Id is null && reference.Pointer is { Length: <= 100 } p && Pointer.IsMatch(p),
        _ => false };
    public static void Validate(FeedbackResponse f) => Require(ContractFormat.IsUuid(f.FeedbackId) && ContractFormat.IsUuid(f.CaseId) && Revision(f.ResultRevision) && ContractFormat.IsTimestamp(f.ReceivedAt));
    /// <summary>
    /// The error code must be in the caller's known set; a retry delay, if present, lies between
    /// one second and one day.
    /// </summary>
    public static void Validate(ErrorBody e, IReadOnlySet<string> knownCodes)
        => Require(knownCodes.Contains(e.Error.Code) && ContractFormat.IsFreeText(e.Error.Message, 300, 1)
            && ContractFormat.IsUuid(e.RequestId) && e.RetryAfterSeconds is null or >= 1 and <= 86400);
}
