/*
 * These tests drive SystemReport.Create through a set of fixed snapshots and planted notes and
 * check what the rendered report text contains and omits. Fixture supplies the base snapshot, and
 * each case derives a variant with a record `with` expression. RunBackend runs the cases in order
 * and stops at the first failed Check, then runs the other test groups of this partial class
 * before reporting a pass.
 */
using System;
using System.IO;
using System.Linq;

namespace DriverPilot;

public static partial class SystemReportTests
{
    /// <summary>
    /// Any false condition throws a plain Exception, so the first failing case ends the run with
    /// its name in the message.
    /// </summary>
    private static void Check(bool value, string name) { if (!value) throw new Exception("FAIL: " + name); }

    /// <summary>
    /// A new snapshot is built on every call, so no test case shares the device lists or records
    /// another case has modified.
    /// </summary>
    internal static Snapshot Fixture() => new("Windows 11 Pro", "AMD Ryzen 7 7800X3D", "legacy-board-secret", "legacy-bios-secret", 32,
        [new Device("Alice private monitor", "Display", "32.0.15.6094", "NVIDIA", "2025-01-02", 0, @"PCI\VEN_10DE&DEV_2684&SUBSYS_123410DE&REV_A1\ALICE-PC-SERIAL"),
         new Device("Private printer Alice", "Printer", "1.0", "Secret provider", "", 42, @"USB\VID_1234&PID_ABCD\SERIAL"),
         new Device("Bob private USB", "USB", "10.0.26100.1", "Microsoft", "", 10, @"USB\VID_1234&PID_ABCD\BOB-SERIAL")],
        [new Finding("secret-id", "secret-finding", "secret-event-log", "Warnung", "secret-time", "", 1, null, null, "", 0, 0)],
        ["secret-warning"], new HardwareProfile("ASUSTeK", "ROG Model", "ASUSTeK", "B650 PLUS", "1.0", "1811", "2024-01-02", "64-bit", "26100", false),
        null, null);

    public static string RunBackend()
    {
        // The four strings after the snapshot are the notes. The positive cases below look for the
        // first three in the text.
        var text = SystemReport.Create(Fixture(), "Bildschirm flackert", "Spiel starten", "Ruhiges Bild", "Flackern").Text;
        Check(text.Contains("DriverPilot Systembericht v1"), "versioned schema");
        Check(text.Contains($"App-Version: {typeof(SystemReport).Assembly.GetName().Version}"), "actual assembly app version in immutable report");
        // The middle-dot separator in a real inventory string must survive. The next case shows
        // that a host entry after the same separator is still filtered.
        Check(SystemReport.Create(Fixture() with { Windows = "Microsoft Windows 11 Pro · Build 26200" }, "", "", "", "").Text.Contains("Windows: Microsoft Windows 11 Pro · Build 26200"), "real inventory Windows separator retained");
        Check(!SystemReport.Create(Fixture() with { Windows = "Windows · host=PRIVATE-PC" }, "", "", "", "").Text.Contains("PRIVATE-PC"), "Windows sensitive filter retained");
        Check(text.Contains("B650 PLUS") && text.Contains("26100") && text.Contains("7800X3D"), "structured hardware allowlist");
        // Only the vendor, device and subsystem parts of an ID may appear. The revision and
        // instance suffixes must be cut off.
        Check(text.Contains(@"PCI\VEN_10DE&DEV_2684&SUBSYS_123410DE") && text.Contains(@"USB\VID_1234&PID_ABCD"), "strict hardware ID projection");
        // The checks ignore case, so a forbidden fragment is caught whatever case it has in the
        // text.
        foreach (var forbidden in new[] { "Alice", "Bob", "SERIAL", "legacy-", "secret-", "Printer", "REV_A1", "Secret provider" })
            Check(!text.Contains(forbidden, StringComparison.OrdinalIgnoreCase), "excluded " + forbidden);
        Check(text.Contains("Nicht geprüft") && text.Contains("Bildschirm flackert") && text.Contains("Spiel starten") && text.Contains("Ruhiges Bild"), "notes and honest manufacturer status");
        var s = Fixture() with { Cpu = @"C:\Users\Alice\private", Hardware = new HardwareProfile("", "host=ALICE-PC", "", "serial=SER123456", "", "token=ghp_SUPERSECRET123", "", "", "", false) };
        // Each line plants a different kind of sensitive value in the first note. The loop below
        // checks that none of the marker fragments comes through.
        var harmful = "alice@example.com\n192.168.1.12\nAA:BB:CC:DD:EE:FF\nC:\\Users\\Alice\\secret\npassword=HUNTER2\nhostname=ALICE-PC\nhttps://example.com/private\n@Alice\nBearer eyJhbGciOiJIUzI1NiJ9.secret.signature\nS/N=SECRET987\n\\\\ALICE-PC\\share\n/home/alice/private";
        var planted = SystemReport.Create(s, harmful, "", "", "").Text;
        foreach (var forbidden in new[] { "Alice", "192.168", "AA:BB", "HUNTER2", "SUPERSECRET", "SER123456", "SECRET987", "eyJhb", "example.com", "/home/" })
            Check(!planted.Contains(forbidden, StringComparison.OrdinalIgnoreCase), "planted sensitive value " + forbidden);
        // With no hardware profile, the mainboard must read as unknown. The legacy board string in
        // the fixture must not be used instead.
        Check(SystemReport.Create(Fixture() with { Hardware = null }, "", "", "", "").Text.Contains("Mainboard: unbekannt"), "missing profile is unknown not legacy fallback");
        // The vendor part has five hex digits. The check looks for its first four, so even a
        // truncated projection of it counts as a failure.
        Check(!SystemReport.Create(Fixture() with { Devices = [new Device("name", "Display", "1", "", "", 0, @"PCI\VEN_12345&DEV_ABCD\SECRET")] }, "", "", "", "").Text.Contains("VEN_1234"), "malformed ID rejected");
        Check(!SystemReport.Create(Fixture() with { Devices = [Fixture().Devices[0] with { Version = "192.168.1.12" }] }, "", "", "", "").Text.Contains("192.168.1.12"), "IP planted in technical driver version is removed");
        // The FAIL exception is not an ArgumentException, so it escapes the catch. A missing
        // rejection therefore fails the run, and only the expected rejection is swallowed.
        try { SystemReport.Create(Fixture(), new string('x', 1001), "", "", ""); throw new Exception("FAIL: note limit"); }
        catch (ArgumentException) { }
        try { SystemReport.Create(Fixture(), new string(' ', 1001), "", "", ""); throw new Exception("FAIL: whitespace note limit"); }
        catch (ArgumentException) { }
        // This input is 1000 characters, one fewer than the rejected 1001-character notes. The
        // rejection must therefore come from a limit on the expanded report.
        try { SystemReport.Create(Fixture(), string.Concat(Enumerable.Repeat("<\n", 500)), "", "", ""); throw new Exception("FAIL: expanded report limit"); }
        catch (ArgumentException) { }
        // The device list holds 1025 copies of one device.
        try { SystemReport.Create(Fixture() with { Devices = Enumerable.Repeat(Fixture().Devices[0], 1025).ToList() }, "", "", "", ""); throw new Exception("FAIL: device input limit"); }
        catch (ArgumentException) { }
        // This checks by name through reflection that the session type exists in the assembly.
        Check(typeof(SystemReport).Assembly.GetType("DriverPilot.SystemReportSession") != null, "consent-gated draft/export session exists");
        RunManufacturerBinding();
        // The asynchronous test is blocked on synchronously, so its failures surface here before
        // the pass message is returned.
        RunManufacturerPublication().GetAwaiter().GetResult();
        RunSession();
        return "PASS: schema, hardware allowlist, ID projection, minimization, planted secrets, missing profile, limits";
    }
}
