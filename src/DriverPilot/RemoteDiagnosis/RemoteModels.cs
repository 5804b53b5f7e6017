/*
 * Immutable records that describe a diagnosis report: scan metadata and observation window,
 * symptom, hardware, devices, findings, collection, WoW and consent data.
 */
namespace DriverPilot.RemoteDiagnosis;

public sealed record RemoteReport(
    string SchemaVersion,
    string AppVersion,
    string ScanId,
    string ScannedAt,
    string ObservationStart,
    string ObservationEnd,
    string? PreviousCaseId,
    ReportSymptom Symptom,
    ReportHardware Hardware,
    ReportHardwareDetails? HardwareDetails,
    IReadOnlyList<ReportDevice> Devices,
    IReadOnlyList<ReportFinding> Findings,
    ReportCollection Collection,
    ReportWow Wow,
    ReportConsent Consent);

/// <summary>
/// Only Category and Description are required; ReproductionSteps and OccurredAt may be null.
/// </summary>
public sealed record ReportSymptom(
    string Category,
    string Description,
    string? ReproductionSteps,
    string? OccurredAt);
