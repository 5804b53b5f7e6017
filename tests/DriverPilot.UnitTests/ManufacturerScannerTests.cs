using System.Text.Json;
using Xunit;

namespace DriverPilot.UnitTests;

public class ManufacturerScannerTests
{
    const string Amd = "<article><h4>AMD Chipset Drivers</h4><strong>Revision Number</strong><p>8.08.12.551</p><strong>Release Date</strong><p>2020-08-14</p></article>"
        + "<article><h4>AMD RAID Driver</h4><strong>Revision Number</strong><p>99.0.0.0</p></article>";

    [Fact]
    public void SourceLinksOpenOnlyOnOfficialHttpsHosts()
    {
        foreach (var bad in new[] { "http://www.amd.com/", "https://www.amd.com.evil.example/", "https://www.amd.com@evil.example/", "file:///C:/test.exe", "https://www.amd.com:444/", "https://notamd.com/" })
            Assert.False(ManufacturerScanner.OfficialUrl(bad), bad);
        Assert.True(ManufacturerScanner.OfficialUrl("https://www.amd.com/en/support/downloads/drivers.html/chipsets/am5/x670e.html"));
        Assert.True(ManufacturerScanner.OfficialUrl("https://support.hp.com/drivers"));
    }

    [Fact]
    public void NvidiaVersionMapping()
    {
        Assert.Equal("617.14", ManufacturerScanner.NvidiaVersion("32.0.16.1714"));
        Assert.Equal("536.40", ManufacturerScanner.NvidiaVersion("31.0.15.3640"));
        Assert.Equal("", ManufacturerScanner.NvidiaVersion("unbekannt"));
    }

    [Fact]
    public void AmdChipsetComparison()
    {
        var newer = ManufacturerScanner.ParseAmd(Amd, "8.05.04.516");
        Assert.True(newer.Newer);
        Assert.Equal(("8.08.12.551", "2020-08-14", "Neuere Version gefunden"), (newer.Available, newer.ReleaseDate, newer.Status));
        var unknown = ManufacturerScanner.ParseAmd(Amd, "");
        Assert.False(unknown.Newer);
        Assert.Equal("Versionsvergleich offen", unknown.Status);
        var downgrade = ManufacturerScanner.ParseAmd(Amd, "9.0.0.0");
        Assert.Equal((false, "Installiert ist eine neuere Version"), (downgrade.Newer, downgrade.Status));
        Assert.ThrowsAny<Exception>(() => ManufacturerScanner.ParseAmd("Access denied", "8.0.0.0"));
    }

    [Fact]
    public void NvidiaLookupTakesNewestWhqlForTheGpuKind()
    {
        static object Entry(string notebook, string whql, string beta, string version) => new { downloadInfo = new { isNotebook = notebook, isWHQL = whql, isBeta = beta, Version = version, DetailsURL = "https://www.nvidia.com/en-us/drivers/details/1/", ReleaseDateTime = "Tue Sep 22, 2020" } };
        using var lookup = JsonDocument.Parse(JsonSerializer.Serialize(new { Success = "1", IDS = new[] { Entry("1", "1", "0", "999.99"), Entry("0", "1", "1", "700.01"), Entry("0", "0", "0", "650.00"), Entry("0", "1", "0", "617.14"), Entry("0", "1", "0", "610.00") } }));
        var desktop = ManufacturerScanner.ParseNvidia(lookup.RootElement, "NVIDIA GeForce RTX 4090", "617.14");
        Assert.Equal(("617.14", false, "Angebotene Version installiert"), (desktop.Available, desktop.Newer, desktop.Status));
        var laptop = ManufacturerScanner.ParseNvidia(lookup.RootElement, "NVIDIA GeForce RTX 4070 Laptop GPU", "617.14");
        Assert.Equal(("999.99", true), (laptop.Available, laptop.Newer));
    }

    [Fact]
    public void RoutingChoosesSystemOrBoardVendor()
    {
        var oem = ManufacturerRouting.Detect(new HardwareProfile("Dell Inc.", "XPS 15 9530", "Dell Inc.", "0ABC12"));
        Assert.Equal(("Dell", "XPS 15 9530", true), (oem.Vendor, oem.Model, oem.IsOem));
        var board = ManufacturerRouting.Detect(new HardwareProfile("System manufacturer", "System Product Name", "ASUSTeK COMPUTER INC.", "ROG STRIX B650-A"));
        Assert.Equal(("ASUS", "ROG STRIX B650-A", false), (board.Vendor, board.Model, board.IsOem));
        Assert.Equal("Unbekannt", ManufacturerRouting.Detect(new HardwareProfile("To be filled by O.E.M.", "Default string", "Default string", "Default string")).Vendor);
        var msi = ManufacturerRouting.Detect(new HardwareProfile("Micro-Star International Co., Ltd.", "MS-7D70", "Micro-Star International Co., Ltd.", "MPG X670E CARBON WIFI (MS-7D70)"));
        Assert.True(msi.ExactModelVerified);
        Assert.Equal("https://www.msi.com/support/technical_details/MB_BIOS_Update", msi.BiosGuideUrl);
    }

    [Fact]
    public async Task ScanOfflineListsPortalBiosAndDisksWithoutMarkingFirmwareNewer()
    {
        var snapshot = new Snapshot("Windows 11 · Build 26100", "AMD Ryzen 7 7800X3D", "B650", "1811", 32,
            [new Device("NVIDIA GeForce RTX 4090", "Display", "32.0.16.1714", "NVIDIA", "", 0, @"PCI\VEN_10DE&DEV_2684\1")], [], [],
            new HardwareProfile("Micro-Star International Co., Ltd.", "MS-7D70", "Micro-Star International Co., Ltd.", "MPG X670E CARBON WIFI", "1.0", "7D70v1H", "2024-05-01"),
            Details: new HardwareDetails(Storage: new StorageDetails(Disks: [new DiskDetails("Samsung SSD 990 PRO 2TB", Firmware: "4B2QJXD7"), new DiskDetails("Generic Disk")])));
        var report = await ManufacturerScanner.Scan(snapshot, true);
        Assert.Contains(report.Findings, f => f.Category == "Herstellerportal" && f.SourceUrl.Contains("msi.com"));
        var bios = Assert.Single(report.Findings, f => f.Category == "BIOS / UEFI");
        Assert.Equal("https://www.msi.com/support/technical_details/MB_BIOS_Update", ManufacturerScanner.BiosGuideUrl(bios));
        Assert.Equal(["Herstellertool nötig", "Nicht unterstützt · Zuordnung offen"], report.Findings.Where(f => f.Category == "SSD-Firmware").Select(f => f.Status));
        Assert.All(report.Findings.Where(f => f.Category is "Treiberpaket" or "Grafiktreiber"), f => Assert.Equal("Quelle nicht abrufbar", f.Status));
        Assert.Equal(2, report.Findings.Count(f => f.Category is "Treiberpaket" or "Grafiktreiber"));
        Assert.DoesNotContain(report.Findings, f => f.Newer);
    }
}
