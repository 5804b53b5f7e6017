/*
 * Covers four things: parsing inventory JSON into a snapshot, the rule for which findings raise
 * notifications, how the history log treats an unreadable file, and taking over the
 * single-instance gate from an abandoned mutex. The inventory constant is a complete valid sample.
 * The theory breaks it in one place per case and expects a JsonException.
 */
using System.Text.Json;
using Xunit;

namespace DriverPilot.UnitTests;

public class ScanTests
{
    /// <summary>
    /// The two devices differ only in the last segment of their instance ids, which the duplicate
    /// case rewrites.
    /// </summary>
    const string Inventory = """
        {"Windows":"Microsoft Windows 11 Pro · Build 26100","Cpu":"AMD Ryzen 7","Board":"B650","Bios":"1811","RamGB":32,
         "Devices":[{"Name":"GPU","Class":"Display","Version":"32.0.15.6094","Provider":"NVIDIA","Date":"2025-01-02","Code":0,"Id":"PCI\\VEN_10DE&DEV_2684\\1"},
                    {"Name":"WLAN","Class":"Net","Version":"1.0","Provider":"Intel","Date":"","Code":22,"Id":"PCI\\VEN_10DE&DEV_2684\\2"}],
         "Findings":[{"Key":"event:System:4101","Title":"Anzeigetreiber zurückgesetzt","Detail":"2 Meldungen","Severity":"Warnung","Time":"10.12.2026 10:00"}],
         "Warnings":[]}
        """;

    [Fact]
    public void StabilityCheckOfTheApp() => Assert.StartsWith("Stability:", FeatureTests.Run());

    [Fact]
    public void InventoryParsesCompleteSnapshot()
    {
        var snapshot = SnapshotData.Parse(Inventory);
        Assert.Equal(2, snapshot.Devices.Count);
        // The second device, reported with code 22, must come out with the status "Deaktiviert".
        Assert.Equal("Deaktiviert", snapshot.Devices[1].Status);
        // The sample has no collection section, and the device collection status must still read
        // "failed".
        Assert.Equal("failed", snapshot.Collection?.Devices ?? new CollectionStatus().Devices);
    }

    [Theory]
    [InlineData("\"Cpu\":\"AMD Ryzen 7\",", "")]
    [InlineData("\\\\2\"}]", "\\\\1\"}]")]
    public void InventoryRejectsMissingPartOrDuplicateDevice(string part, string replacement)
    {
        // The first case removes the Cpu field; the second gives the second device the first one's
        // id, making a duplicate. Only the duplicate case checks the message.
        var broken = Inventory.Replace(part, replacement);
        // Fails the case if the replacement matched nothing.
        Assert.NotEqual(Inventory, broken);
        var error = Assert.ThrowsAny<JsonException>(() => SnapshotData.Parse(broken));
        if (replacement.Length > 0) Assert.Contains("Gerätedaten fehlen", error.Message);
    }

    [Fact]
    public void NotificationSkipsInfoIgnoredAndNotified()
    {
        var preferences = new Preferences();
        preferences.Ignored.Add("ignored");
        preferences.Notified.Add("told");
        Finding F(string key, string severity = "Warnung") => new(key, "t", "d", severity, "");
        // Info severity, an ignored key and an already notified key each suppress the
        // notification; only the new warning notifies.
        Assert.False(Rules.ShouldNotify(F("info", "Info"), preferences));
        Assert.False(Rules.ShouldNotify(F("ignored"), preferences));
        Assert.False(Rules.ShouldNotify(F("told"), preferences));
        Assert.True(Rules.ShouldNotify(F("new"), preferences));
    }

    [Fact]
    public void UnreadableHistoryIsNotOverwrittenByTheNextEntry()
    {
        // Works on the real history file and restores its earlier content, or deletes it, in
        // finally.
        var path = Path.Combine(Store.Root, "history.json");
        var kept = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            File.WriteAllText(path, "[{\"Time\":");
            Store.Log("Test", "Eintrag");
            // Logging must leave a truncated file untouched rather than replace it.
            Assert.Equal("[{\"Time\":", File.ReadAllText(path));
        }
        finally { if (kept is null) File.Delete(path); else File.WriteAllText(path, kept); }
    }

    [Fact]
    public void StartGateIsTakenOverFromAnInstanceThatEndedWithoutReleasingIt()
    {
        var name = "DriverPilot.Test." + Guid.NewGuid().ToString("N");
        Mutex? held = null;
        // The thread acquires the mutex and ends without releasing it, so the mutex is abandoned
        // when TryEnter runs.
        var holder = new Thread(() => { held = new Mutex(false, name); held.WaitOne(0); });
        holder.Start();
        holder.Join();
        using (var gate = LifecycleGate.TryEnter(name)) Assert.NotNull(gate);
        held!.Dispose();
    }
}
