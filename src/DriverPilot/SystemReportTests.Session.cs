/*
 * Drives a report session through a fixed clock, a browser callback that counts calls and keeps
 * the opened Uri, and a save callback that keeps the saved text. The checks run in order on one
 * session, so each step depends on the consent, notes and clock left by the one before. A final
 * loop builds fresh sessions whose callbacks fail in three ways.
 */
using System.Text.Json;

namespace DriverPilot;

public static partial class SystemReportTests
{
    static void RunSession()
    {
        var now = new DateTimeOffset(2026, 1, 2, 12, 0, 0, TimeSpan.Zero);
        DateTimeOffset scanned = now;
        int calls = 0;
        Uri? opened = null;
        string? saved = null;
        // The clock lambda captures now, so later assignments to now move the session's time
        // without rebuilding it.
        dynamic session = Activator.CreateInstance(typeof(SystemReport).Assembly.GetType("DriverPilot.SystemReportSession")!,
            Fixture(), scanned, () => now, (Uri uri) => { calls++; opened = uri; return true; },
            bool? (string body) => { saved = body; return true; })!;
        Check(session.OpenDraft() == false && calls == 0, "no browser without consent");
        Check(session.Export() && saved == (string)session.Report.Text, "export equals immutable preview");
        session.Consent = true;
        Check(session.OpenDraft() && calls == 1, "explicit consent opens draft");
        Check(opened!.GetLeftPart(UriPartial.Path) == SystemReportSession.IssueEndpoint,
            "fixed repo only");
        // The body is taken as everything after "&body=", so this only works if body is the last
        // query parameter.
        Check(Uri.UnescapeDataString(opened.Query.Split("&body=", StringSplitOptions.None)[1]) == saved,
            "issue body equals preview/export");
        Check(session.Consent == false, "consent consumed");
        session.Consent = true;
        session.UpdateNotes("Changed", "", "", "");
        Check(session.Consent == false && ((string)session.Report.Text).Contains("Changed"),
            "edit regenerates preview and invalidates consent");
        // Each 'ä' is two UTF-8 bytes and percent-encodes to six characters, so the draft URL
        // grows by about 5940 characters while the notes stay under 1001.
        session.UpdateNotes(new string('ä', 990), "", "", "");
        session.Consent = true;
        Check(!session.OpenDraft() && calls == 1 && ((string)session.Status).Contains("lang"),
            "oversize URL blocked without truncation");
        Check(session.Export() && saved!.Contains(new string('ä', 990)), "oversize exports complete report offline");

        // A 1001-character note is expected to fail, which the check confirms by requiring Report
        // to be null.
        session.UpdateNotes(new string('x', 1001), "", "", "");
        Check(session.Report == null && !session.Consent && !session.Export(), "invalid edit clears old report");
        session.UpdateNotes("", "", "", "");
        session.Consent = true;
        // Freshness is checked inside OpenDraft and Export, so moving the clock 16 minutes ahead
        // blocks both without any new edit.
        now = scanned.AddMinutes(16);
        Check(!session.OpenDraft() && !session.Export() && calls == 1, "expired scan rejected at side-effect time");
        now = scanned.AddMinutes(-1);
        Check(!session.OpenDraft(), "future scan rejected");
        Check(!SystemReportSession.IsFresh(null, scanned, scanned) && !SystemReportSession.IsFresh(Fixture(), null, scanned),
            "missing scan rejected");
        Check(!SystemReportSession.IsFresh(Fixture() with { Devices = new() }, scanned, scanned), "empty scan rejected");
        // "cancel" makes save return null, "false" returns false, and "throw" raises IOException
        // whose message holds "private", which Status must never show.
        foreach (string outcome in new[] { "cancel", "false", "throw" })
        {
            var s = new SystemReportSession(Fixture(), scanned, () => scanned,
                _ => outcome == "throw" ? throw new IOException("private browser path") : false,
                _ => outcome == "throw" ? throw new IOException("private file path")
                    : outcome == "cancel" ? (bool?)null : false);
            s.Consent = true;
            Check(!s.OpenDraft() && !s.Status.Contains("private") && !s.Consent, "browser false/exception safe error");
            Check(!s.Export() && !s.Status.Contains("private"), "export cancellation/false/exception safe error");
            if (outcome == "cancel") Check(s.Status.Contains("abgebrochen"), "cancel distinguished from error");
        }
        Console.WriteLine("PASS: consent, exact preview/export/draft identity, edits, URL cap, offline export, invalid input and freshness");
    }
}
