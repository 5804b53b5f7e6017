/*
 * Models memory as a total slot count plus an optional list of per-module records.
 */
using System.Collections.Generic;

namespace DriverPilot;

public record MemoryDetails(int? SlotsTotal = null, List<MemoryModule>? Modules = null);

/// <summary>
/// All module fields are optional, so a partly read module still fits.
/// </summary>
public record MemoryModule(
    string? Slot = null,
    long? CapacityMb = null,
    int? SmbiosType = null,
    int? RatedMts = null,
    int? ConfiguredMts = null,
    string? Manufacturer = null,
    string? PartNumber = null);
