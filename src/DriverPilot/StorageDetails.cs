/*
 * Models system-drive size, free space and pagefile figures, plus an optional list of per-disk
 * records.
 */
using System.Collections.Generic;

namespace DriverPilot;

public record StorageDetails(long? SystemSizeGb = null, long? SystemFreeGb = null, long? PagefileMb = null, List<DiskDetails>? Disks = null);

/// <summary>
/// SystemDisk is a nullable bool, so null stays distinct from false.
/// </summary>
public record DiskDetails(string? Model = null, string? MediaType = null, string? BusType = null, long? SizeGb = null, string? Health = null, string? Firmware = null, bool? SystemDisk = null);
