/*
 * Checks ManufacturerScanner's URL filter, NVIDIA version mapping, and AMD and NVIDIA page parsing
 * on fixed inputs. It then runs a live read-only inventory and manufacturer scan of this PC and
 * renders a page of MainWindow to a PNG. The offline parsing checks run first, so a parser failure
 * stops the run before any PowerShell or scan work. The returned text lists each live finding with
 * its installed and available versions.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DriverPilot;

internal static class ManufacturerTests
{
    public static async Task<string> Run()
    {
        // Each must be rejected: plain HTTP, a lookalike host that continues after the real
        // domain, user info before an @, a file URL, and a non-default port.
        foreach (var bad in new[] { "http://www.amd.com/", "https://www.amd.com.evil.example/",
            "https://www.amd.com@evil.example/", "file:///C:/test.exe",
            "https://www.amd.com:444/" })
            if (ManufacturerScanner.OfficialUrl(bad))
                throw new Exception("Unsafe source URL accepted: " + bad);
        if (!ManufacturerScanner.OfficialUrl(
            "https://www.amd.com/en/support/downloads/drivers.html/chipsets/am5/x670e.html"))
            throw new Exception("Official source rejected.");
        // The expected values equal the last five digits of the third and fourth parts joined: 16
        // and 1714 give 61714, read as 617.14.
        if (ManufacturerScanner.NvidiaVersion("32.0.16.1714") != "617.14"
            || ManufacturerScanner.NvidiaVersion("31.0.15.3640") != "536.40")
            throw new Exception("NVIDIA version conversion failed.");

        // The RAID article carries a higher number, so the chipset result must come from its own
        // article, not from the largest version on the page.
        var sample = "<article><h4>AMD Chipset Drivers</h4><strong>Revision Number</strong>"
            + "<p>8.08.12.551</p><strong>Release Date</strong><p>2020-08-14</p></article>"
            + "<article><h4>AMD RAID Driver</h4><p>99.0.0.0</p></article>";
        var amd = ManufacturerScanner.ParseAmd(sample, "8.05.04.516");
        if (!amd.Newer || amd.Available != "8.08.12.551")
            throw new Exception("AMD package comparison / section isolation failed.");
        var unknown = ManufacturerScanner.ParseAmd(sample, "");
        if (unknown.Newer || unknown.Status != "Versionsvergleich offen")
            throw new Exception("Unknown installed version presented as update.");
        if (ManufacturerScanner.ParseAmd(sample, "9.0.0.0").Newer)
            throw new Exception("Downgrade offered as newer.");
        var blocked = false;
        // A page without the expected markup must throw rather than produce a result.
        try { ManufacturerScanner.ParseAmd("Access denied", "8.0.0.0"); }
        catch { blocked = true; }
        if (!blocked)
            throw new Exception("Blocked page treated as valid.");

        // Serialized without naming options, so member names keep their exact casing; the notebook
        // entry with the higher version must be skipped for a desktop GPU, leaving 617.14, equal
        // to the installed version and therefore not newer.
        var response = new
        {
            Success = "1",
            IDS = new[] {
                new { downloadInfo = new {
                    isNotebook = "1", isWHQL = "1", isBeta = "0", Version = "999.99",
                    DetailsURL = "https://www.nvidia.com/en-us/drivers/", ReleaseDateTime = "Tue Sep 22, 2020" } },
                new { downloadInfo = new {
                    isNotebook = "0", isWHQL = "1", isBeta = "0", Version = "617.14",
                    DetailsURL = "https://www.nvidia.com/en-us/drivers/", ReleaseDateTime = "Tue Sep 22, 2020" } } }
        };
        using var nv = JsonDocument.Parse(JsonSerializer.Serialize(response));
        var nvidia = ManufacturerScanner.ParseNvidia(nv.RootElement, "NVIDIA GeForce RTX 4090", "617.14");
        if (nvidia.Newer || nvidia.Available != "617.14")
            throw new Exception("NVIDIA beta filtering/equal-version comparison failed.");

        var snapshotJson = await PowerShell.Run("Inventory", 180);
        var snapshot = JsonSerializer.Deserialize<Snapshot>(snapshotJson, Store.Json)!;
        var result = await ManufacturerScanner.Scan(snapshot, true);
        if (result.Findings.Count == 0)
            throw new Exception("No manufacturer entries generated for this PC.");
        // Firmware entries must never be reported as newer.
        if (result.Findings.Any(f => f.Category.Contains("Firmware") && f.Newer))
            throw new Exception("Unverified firmware marked as update.");

        var window = new MainWindow();
        window.LoadPreview(snapshot);
        window.LoadManufacturerPreview(result);
        // Selects the page that the render below captures; the summary reports it as the
        // manufacturer page.
        window.SelectPreviewPage(7);
        var root = (FrameworkElement)window.Content;
        root.Measure(new Size(1280, 850));
        root.Arrange(new Rect(0, 0, 1280, 850));
        root.UpdateLayout();
        // Rendering at 96 DPI makes the bitmap pixels match the 1280 by 850 layout units; the PNG
        // is written next to the executable.
        var bitmap = new RenderTargetBitmap(1280, 850, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(AppContext.BaseDirectory, "manufacturer-preview.png")))
            encoder.Save(stream);
        window.StopForTest();
        return "PASS: official HTTPS URLs, deceptive URLs rejected, NVIDIA version mapping, AMD section isolation, missing installed version, downgrade, blocked HTML, beta filtering.\n" +
            "Live read-only scan:\n" + string.Join("\n", result.Findings.Select(f => $"{f.Device} | {f.Installed} -> {f.Available} | {f.Status}")) +
            "\nManufacturer page rendered. No driver/firmware download, install or reboot.";
    }
}
