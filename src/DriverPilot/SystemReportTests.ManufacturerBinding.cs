/*
 * Tests how a manufacturer report is bound to one completed scan, using a scan context reached
 * only by reflection and dynamic calls. BeginScan starts a generation, CompleteScan ties it to one
 * snapshot object, and AcceptManufacturers takes a report only for that generation and that exact
 * reference. An accepted report becomes a frozen text summary, which a report session puts in its
 * preview and draft URL. Later steps check that a copied snapshot, expiry, a newer BeginScan or a
 * late async result withholds or revokes the summary.
 */
using System.Reflection;

namespace DriverPilot;

public static partial class SystemReportTests
{
    private static void RunManufacturerBinding()
    {
        // The context is found by its full type name, so the test builds without referring to the
        // type directly.
        Type? contextType = typeof(SystemReport).Assembly.GetType("DriverPilot.ReportScanContext");
        Check(contextType is not null, "current scan generation context exists");
        dynamic context = Activator.CreateInstance(contextType!)!;
        var now = new DateTimeOffset(2026, 1, 2, 12, 0, 0, TimeSpan.Zero);
        var scan = Fixture();
        // The generation number from BeginScan must be passed back to CompleteScan and
        // AcceptManufacturers.
        long first = context.BeginScan();
        context.CompleteScan(first, scan, now);
        var date = now.LocalDateTime;
        // The raw fields are marked "private", "secret", "evil" and a URL so that any leak into
        // the summary can be detected.
        var inventory = new ManufacturerInventory("private board", "private bios", "", new(), "", null);
        var report = new ManufacturerReport(date, inventory,
        [
            new("private name", "Grafiktreiber", "secret installed", "secret available", "", "Angebotene Version installiert", "https://secret.invalid", "private error", false),
            new("private", "BIOS / UEFI", "", "", "", "Manuelle Modellprüfung", "", "private", false),
            new("private", "SSD-Firmware", "", "", "", "Nicht unterstützt · Zuordnung offen", "", "private", false),
            new("private", "Treiberpaket", "", "", "", "Quelle nicht abrufbar", "", "private", false),
            new("private", "evil category", "", "", "", "evil status", "", "private", false)
        ]);
        // A record copy made with "with { }" is equal in value but is a different object, so
        // binding is checked by reference.
        Check(!context.AcceptManufacturers(first, scan with { }, report, now), "value-equal but reference-mismatched result rejected");
        Check(context.AcceptManufacturers(first, scan, report, now), "current bound manufacturer result accepted");
        dynamic summary = context.SummaryFor(scan, now);
        Check(summary != null, "fresh summary available");
        string summaryText = summary.Text;
        // The five findings should yield all five status labels in the summary text.
        foreach (string expected in new[] { "Supported", "Manual", "Unsupported", "FetchError", "Unknown" })
            Check(summaryText.Contains(expected), $"projected status {expected}");
        foreach (string forbidden in new[] { "private", "secret", "evil", "https" })
            Check(!summaryText.Contains(forbidden), $"no raw manufacturer fields {forbidden}");

        // The session constructor is picked by its parameter count of six, the last one taking the
        // summary.
        var ctor = typeof(SystemReportSession).GetConstructors()
            .FirstOrDefault(c => c.GetParameters().Length == 6);
        Check(ctor is not null, "session accepts optional bound manufacturer summary");
        string? saved = null; Uri? opened = null;
        // The URL opener and text saver capture their arguments, so the exported text can be
        // compared with the opened draft.
        var session = (SystemReportSession)ctor!.Invoke([scan, now, new Func<DateTimeOffset>(() => now), new Func<Uri, bool>(uri => { opened = uri; return true; }), new Func<string, bool?>(text => { saved = text; return true; }), (object)summary]);
        Check(session.Report.Text.Contains(summaryText), "summary included in immutable preview");
        session.Export(); session.Consent = true;
        Check(session.OpenDraft(), "manufacturer summary fits successful draft fixture");
        // The body query value after "&body=", once unescaped, must match both the saved text and
        // the preview.
        Check(Uri.UnescapeDataString(opened!.Query.Split("&body=")[1]) == saved && saved == session.Report.Text, "manufacturer preview export URL identity");
        // A session built on a copied snapshot shows the "Nicht geprüft" placeholder instead of
        // the summary.
        Check(((SystemReportSession)ctor.Invoke([scan with { }, now, new Func<DateTimeOffset>(() => now), new Func<Uri, bool>(_ => true), new Func<string, bool?>(_ => true), (object)summary])).Report.Text.Contains("Nicht geprüft"), "summary cannot attach to another snapshot");

        // Context owns its immutable projection: later live-object mutation cannot change it.
        report.Findings.Clear();
        Check((string)summary.Text == summaryText, "summary freezes projection");
        // A summary requested sixteen minutes later counts as expired here.
        Check(context.SummaryFor(scan with { }, now) == null && context.SummaryFor(scan, now.AddMinutes(16)) == null, "mismatched and expired summaries excluded");

        // A later scan invalidates completions that still hold a prior generation.
        Check(context.AcceptManufacturers(first, scan, report, now.AddMinutes(16)), "old-scan manual manufacturer result still completes");
        Check(context.SummaryFor(scan, now.AddMinutes(16)) == null, "old-scan manufacturer result remains unavailable for sharing");
        long second = context.BeginScan();
        session.Consent = true;
        // BeginScan alone revokes the session: export and draft fail, and consent is reset to
        // false.
        Check(!session.Export() && !session.OpenDraft() && !session.Consent, "revoked manufacturer generation blocks existing session side effects");
        Check(context.SummaryFor(scan, now) == null, "new scan immediately clears manufacturer context even on failure");
        context.CompleteScan(second, scan, now);
        Check(!context.AcceptManufacturers(first, scan, report, now), "prior generation async result rejected even with same reference");
        // The summary object kept from the first generation is not shown after the second scan
        // completes.
        Check(((SystemReportSession)ctor.Invoke([scan, now, new Func<DateTimeOffset>(() => now), new Func<Uri, bool>(_ => true), new Func<string, bool?>(_ => true), (object)summary])).Report.Text.Contains("Nicht geprüft"), "retained old summary cannot attach to new generation");

        var pending = new TaskCompletionSource<ManufacturerReport>();
        // This overload takes a pending Task, and its result is checked only when the task
        // finishes.
        var task = ((Task<bool>)context.AcceptManufacturers(second, scan, pending.Task, now));
        // Starting another scan before the task completes must make the delayed result fail.
        context.BeginScan();
        pending.SetResult(report);
        Check(!task.GetAwaiter().GetResult() && context.SummaryFor(scan, now) == null, "delayed asynchronous result cannot resurrect failed replacement scan");
        Console.WriteLine("PASS: current-scan reference/generation binding, stale rejection, immutable manufacturer projection");
    }
}
