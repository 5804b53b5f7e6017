using System.Text.Json.Nodes;

namespace DriverPilot;

public sealed record ReportManufacturer(string Name, string Driver, string Observation, FirmwareDisk? Disk);

public sealed partial record SystemReport(DateTimeOffset GeneratedAt, string ProductVersion, string ReplayFingerprint, ReportManufacturer[] Manufacturers, FirmwareVerification[] Firmware, string Text, bool Complete, FirmwareSupportC1Result? FirmwareC1, FirmwareC2Result? FirmwareC2)
{
    public bool CompleteFirmwareSupportPayload => FirmwareC2 is { Complete: true, Included: true, CompleteWithinLimit: true, Payload.Complete: true };

    public static SystemReport Build(Snapshot scan, DateTimeOffset now, string? productVersion = null) => Build(scan, null, now, productVersion);

    public static SystemReport Build(Snapshot scan, ManufacturerReport? manufacturerReport, DateTimeOffset now, string? productVersion = null)
    {
        var replay = SystemReport.FingerprintReplayScreen(scan, manufacturerReport, now, productVersion);
        var (c1, c2) = FirmwareSupport.CollectFromFindingsAndReplay(replay);
        return new SystemReport(scan.LastScan, replay.ProductVersion, replay.ReplayFingerprint, replay.Manufacturers, replay.Firmware, replay.Text, replay.Complete, c1, c2);
    }

    public static string BuildText(Snapshot scan, DateTimeOffset now, string? productVersion = null) => Build(scan, null, now, productVersion).Text;
}
