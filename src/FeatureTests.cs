/*
 * Exercises Stability.Compare on small synthetic snapshots, feeding the observations from each
 * call into the next. It throws on the first unexpected result and otherwise returns a pass
 * summary.
 */
using System.Text.Json;

namespace DriverPilot;

public static class FeatureTests
{
    public static string Run()
    {
        var now = DateTime.Now;
        var device = new Device("GPU", "Display", "1", "Vendor", "", 0, "test");
        var unrelated = new Finding("old", "Display 4101", "old event", "Warnung", "", "",
            1, null, now.AddMinutes(-1));
        var oldSnapshot = new Snapshot("Windows", "CPU", "Board", "BIOS", 32,
            new List<Device> { device }, new List<Finding> { unrelated }, new List<string>());
        var newSnapshot = oldSnapshot with { Devices = new List<Device> { device with { Version = "2" } } };
        // The event's LastSeen lies before now, so the version change yields one observation with
        // no evidence attached.
        var observations = Stability.Compare(oldSnapshot, newSnapshot, [], now);
        if (observations.Count != 1 || observations[0].Evidence.Count != 0)
            throw new Exception("Existing event incorrectly attributed to update.");

        var repeatedEvent = newSnapshot with
        {
            Findings = [unrelated with { LastSeen = now.AddMinutes(2), Count = 2 }]
        };
        // A LastSeen after the observation start and a raised Count make the same event count as
        // new evidence.
        observations = Stability.Compare(newSnapshot, repeatedEvent, observations, now.AddMinutes(3));
        if (observations.Count != 1 || observations[0].Evidence.Count != 1)
            throw new Exception("Repeated new event not detected.");

        // Comparing an unchanged snapshot must not add the same event a second time.
        observations = Stability.Compare(repeatedEvent, repeatedEvent, observations, now.AddMinutes(4));
        if (observations[0].Evidence.Count != 1)
            throw new Exception("Duplicate observation evidence.");

        var expiredBase = repeatedEvent;
        var expiredEvent = repeatedEvent with
        {
            Findings = [unrelated with { LastSeen = now.AddHours(26) }]
        };
        // At 26 hours the observation is past the 24-hour window the summary names, so a later
        // occurrence must leave its evidence unchanged; the result goes into expired, not
        // observations.
        var expired = Stability.Compare(expiredBase, expiredEvent, observations, now.AddHours(26));
        if (expired[0].Evidence.Count != 1)
            throw new Exception("Expired observation changed.");

        var package = "Authenticated package adversarial tests run separately via tests/PackageSecurity and tests/Test-Updater.ps1.";
        return "Stability: version change, pre-existing events, repeated new events, deduplication, 24h expiry passed. "
            + package;
    }
}
