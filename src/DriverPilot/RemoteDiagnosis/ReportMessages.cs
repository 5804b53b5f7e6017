/*
 * Immutable records that carry hardware facts for a report; every scalar is nullable, so an
 * unknown value stays null rather than a placeholder.
 */
using System.Collections.Generic;

namespace DriverPilot.RemoteDiagnosis;

public sealed record ReportHardware(
    string? WindowsVersion,
    string? WindowsBuild,
    string? Architecture,
    string? Cpu,
    int? RamGb,
    string? SystemManufacturer,
    string? SystemModel,
    bool? IsPortable,
    string? BoardManufacturer,
    string? BoardModel,
    string? BoardRevision,
    string? BiosVersion,
    string? BiosDate);

/// <summary>
/// Lists are non-nullable, so no GPUs is an empty list, while other sections are null when absent.
/// </summary>
public sealed record ReportHardwareDetails(
    ReportCpu? Cpu,
    ReportMemory? Memory,
    IReadOnlyList<ReportGpu> Gpus,
    ReportStorage? Storage,
    ReportPlatform? Platform);

public sealed record ReportCpu(
    int? Cores,
    int? Threads,
    int? MaxClockMhz);

public sealed record ReportMemory(
    int? SlotsTotal,
    IReadOnlyList<ReportMemoryModule> Modules);

/// <summary>
/// RatedMts and ConfiguredMts are separate, so a module can report both its rated speed and its
/// configured speed.
/// </summary>
public sealed record ReportMemoryModule(
    string? Slot,
    int? CapacityMb,
    string? Type,
    int? RatedMts,
    int? ConfiguredMts,
    string? Manufacturer,
    string? PartNumber);
