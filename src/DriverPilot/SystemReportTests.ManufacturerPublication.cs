/*
 * Tests that ReportScanContext ties manufacturer publication to scan tokens. A publish for scan A,
 * held back behind a pending task, must not save or render once scan B has published. Starting a
 * new scan without completing it must block B's token. A scan completed sixteen minutes earlier
 * must still render, but a session for it must refuse sharing.
 */
#nullable disable
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Security.Cryptography;

namespace DriverPilot;

public static partial class SystemReportTests
{
    private static async Task RunManufacturerPublication()
    {
        Check(typeof(ReportScanContext).GetMethod("PublishManufacturers") is not null, "generation validation before persistence/render callbacks exists");
        dynamic context = new ReportScanContext();
        var now = DateTimeOffset.UtcNow;
        var scanA = Fixture();
        var scanB = Fixture();
        long scanAToken = context.BeginScan();
        context.CompleteScan(scanAToken, scanA, now);
        var reportA = new ManufacturerReport(now.LocalDateTime, new ManufacturerInventory("A", "", "", [], "", null), []);
        var reportB = reportA with { Inventory = reportA.Inventory with { Board = "B" } };
        ManufacturerReport persisted = null;
        ManufacturerReport rendered = null;
        var effects = new List<string>();
        Action<ManufacturerReport> save = renderedReport => { persisted = renderedReport; effects.Add("save"); };
        Action<ManufacturerReport> render = renderedReport => { rendered = renderedReport; effects.Add("render"); };
        var pending = new TaskCompletionSource<ManufacturerReport>();
        // Awaits the pending report before publishing with scan A's token, so that publish runs
        // only after B has already published.
        async Task<bool> PublishAsync()
        {
            var delayedReport = await pending.Task;
            return context.PublishManufacturers(scanAToken, scanA, delayedReport, now, save, render);
        }
        var staleWorkflow = PublishAsync();
        long token = context.BeginScan();
        context.CompleteScan(token, scanB, now);
        Check(context.PublishManufacturers(token, scanB, reportB, now, save, render), "B publishes");
        Check(effects.SequenceEqual(["save", "render"]), "accepted publication saves then renders exactly once");
        effects.Clear();
        pending.SetResult(reportA);
        // Completing the task lets the stale publish run; persisted and rendered must still
        // reference B's report.
        Check(!await staleWorkflow && effects.Count == 0 && ReferenceEquals(persisted, reportB) && ReferenceEquals(rendered, reportB), "delayed A cannot save or render over B");
        // Begins a scan without completing it, which the next check expects to invalidate B's
        // token.
        context.BeginScan();
        Check(!context.PublishManufacturers(token, scanB, reportB, now, save, render) && effects.Count == 0, "failed replacement blocks all publication callbacks");
        token = context.BeginScan();
        context.CompleteScan(token, scanA, now.AddMinutes(-16));
        Check(context.PublishManufacturers(token, scanA, reportA, now, save, render) && ReferenceEquals(rendered, reportA), "old-scan manual search completes visibly");
        var sharingCalls = 0;
        var summary = (ManufacturerSummary)context.SummaryFor(scanA, now);
        // The sharing callback counts its calls, so a zero count shows that Export and OpenDraft
        // returned before reaching it.
        var oldSession = new SystemReportSession(scanA, now.AddMinutes(-16), () => now, _ => false, _ => { sharingCalls++; return true; }, summary);
        oldSession.Consent = true;
        Check(!oldSession.Export() && !oldSession.OpenDraft() && sharingCalls == 0, "old scan sharing still fails closed");
        GC.KeepAlive(context);
        Console.WriteLine("PASS: delayed A/B publication callbacks, failed replacement, old-scan visible completion and closed sharing");
    }
}
