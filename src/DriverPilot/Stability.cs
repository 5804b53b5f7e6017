/*
 * Records driver version changes between two scans, then gathers later findings as evidence for
 * each change during the 24 hours after it was detected.
 */
using System.Diagnostics.CodeAnalysis;

namespace DriverPilot;
public static class Stability
{
    public static List<Observation> Compare(Snapshot? before, Snapshot after, List<Observation> observations, DateTime now)
    {
        if (before is not null)
        {
            // Duplicate device IDs keep their first entry, so ToDictionary cannot throw.
            var previous = before.Devices.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (var device in after.Devices)
                if (previous.TryGetValue(device.Id, out var old) && old.Version != device.Version && !string.IsNullOrEmpty(old.Version) && !string.IsNullOrEmpty(device.Version))
                    observations.Insert(0, new Observation(device.Name, device.Id, old.Version, device.Version, now, before.Findings.Select(f => f.Key).ToList(), new(), null));
        }
        for (var i = 0; i < observations.Count; i++)
        {
            var o = observations[i];
            // Observations older than 24 hours are kept but gather no more evidence.
            if (now > o.DetectedAt.AddHours(24)) continue;
            // A finding with LastSeen counts if it was seen after detection; without LastSeen,
            // only if its key is missing from the baseline. Info findings count only for event
            // keys.
            var relevant = after.Findings.Where(f => f.LastSeen is { } seen ? seen > o.DetectedAt : !o.Baseline.Contains(f.Key))
                .Where(f => f.Severity != "Info" || f.Key.StartsWith("event:"))
                .Select(f => $"{f.Time} · {f.Title} · {f.Severity} · {f.Count} Meldung(en)");
            // Evidence is deduplicated and capped at the newest 80 entries.
            observations[i] = o with { Evidence = o.Evidence.Concat(relevant).Distinct().TakeLast(80).ToList(), LastChecked = now };
        }
        // The caller's list is modified in place; only the first 100 entries, the most recently
        // inserted, are returned.
        return observations.Take(100).ToList();
    }
}
