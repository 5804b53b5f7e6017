/*
 * Immutable positional records hold the parts of a remote diagnosis report. Because they are
 * records, instances with equal member values compare equal, and nullable members hold values that
 * may be absent.
 */
namespace DriverPilot.RemoteDiagnosis;

public sealed record ReportPlatform(
    string FirmwareMode,
    bool? SecureBoot,
    string? PowerPlan,
    bool? HardwareGpuScheduling,
    int? UptimeHours);

public sealed record ReportDeviceModel(
    string Bus,
    string VendorId,
    string ProductId,
    string? SubsystemId);

public sealed record ReportDevice(
    string Id,
    string Class,
    ReportDeviceModel? Model,
    string? DriverVersion,
    string? DriverDate,
    int? ProblemCode);

/// <summary>
/// FirstSeen and LastSeen are strings rather than dates, so this record neither parses nor orders
/// them.
/// </summary>
public sealed record ReportFinding(
    string Id,
    string Source,
    int EventId,
    int Count,
    string? FirstSeen,
    string? LastSeen,
    string Severity,
    string DeviceRef);

public sealed record ReportCollection(
    string Hardware,
    string Devices,
    string SystemEvents,
    string WlanEvents);

public sealed record ReportWow(
    string? GameBuild,
    string ProblemScope,
    string? AddonTest);
