/*
 * Immutable records that hold GPU, telemetry, storage and disk details for a report; each GPU
 * carries one telemetry record and storage carries a read-only list of disks.
 */
using System.Collections.Generic;

namespace DriverPilot.RemoteDiagnosis
{
    public sealed record ReportGpu(
        string Vendor,
        string Name,
        int? VramMb,
        string DriverVersion,
        ReportGpuTelemetry Telemetry);

    /// <summary>
    /// Every member is a nullable int, so any single reading can be left null while the others are
    /// set.
    /// </summary>
    public sealed record ReportGpuTelemetry(
        int? TemperatureC,
        int? FanPercent,
        int? GraphicsClockMhz,
        int? GraphicsClockMaxMhz,
        int? MemoryClockMhz,
        int? MemoryClockMaxMhz,
        int? PowerDrawW,
        int? PowerLimitW,
        int? PowerLimitDefaultW,
        int? PowerLimitMaxW,
        int? PcieGenCurrent,
        int? PcieGenMax,
        int? PcieWidthCurrent,
        int? PcieWidthMax);

    public sealed record ReportStorage(
        int? SystemSizeGb,
        int? SystemFreeGb,
        int? PagefileMb,
        IReadOnlyList<ReportDisk> Disks);

    /// <summary>
    /// SystemDisk is a nullable bool, so it can be true, false or null.
    /// </summary>
    public sealed record ReportDisk(
        string Model,
        string Media,
        string Bus,
        int? SizeGb,
        string Health,
        string Firmware,
        bool? SystemDisk);
}
