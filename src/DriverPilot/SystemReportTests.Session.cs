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
        object b = Activator.CreateInstance(typeof(SystemReport).Assembly.GetType("DriverPilot.SystemReportSession")!,
            Fixture(), scanned, () => now, (Uri uri) => { calls++; opened = uri; return true; },
            bool? (string body) => { saved = body; return true; })!;
        Check(((dynamic)b).OpenDraft() == false && calls == 0, "no browser without consent");
        Check(((dynamic)b).Export() && saved == (string)((dynamic)b).Report.Text, "export equals immutable preview");
        ((dynamic)b).Consent = true;
        Check(((dynamic)b).OpenDraft() && calls == 1, "explicit consent opens draft");
        Check(opened!.GetLeftPart(UriPartial.Path) == SystemReportSession.IssueEndpoint,
            "fixed repo only");
        Check(Uri.UnescapeDataString(opened.Query.Split("&body=", StringSplitOptions.None)[1]) == saved,
            "issue body equals preview/export");
        Check(((dynamic)b).Consent == false, "consent consumed");
        ((dynamic)b).Consent = true;
        ((dynamic)b).UpdateNotes("Changed", "", "", "");
        Check(((dynamic)b).Consent == false && ((string)((dynamic)b).Report.Text).Contains("Changed"),
            "edit regenerates preview and invalidates consent");
        ((dynamic)b).UpdateNotes(new string('ä', 990), "", "", "");
        ((dynamic)b).Consent = true;
        Check(!((dynamic)b).OpenDraft() && calls == 1 && ((string)((dynamic)b).Status).Contains("lang"),
            "oversize URL blocked without truncation");
        Check(((dynamic)b).Export() && saved!.Contains(new string('ä', 990)), "oversize exports complete report offline");

        ((dynamic)b).UpdateNotes(new string('x', 1001), "", "", "");
        Check(((dynamic)b).Report == null && !((dynamic)b).Consent && !((dynamic)b).Export(), "invalid edit clears old report");
        ((dynamic)b).UpdateNotes("", "", "", "");
        ((dynamic)b).Consent = true;
        now = scanned.AddMinutes(16);
        Check(!((dynamic)b).OpenDraft() && !((dynamic)b).Export() && calls == 1, "expired scan rejected at side-effect time");
        now = scanned.AddMinutes(-1);
        Check(!((dynamic)b).OpenDraft(), "future scan rejected");
        Check(!SystemReportSession.IsFresh(null, scanned, scanned) && !SystemReportSession.IsFresh(Fixture(), null, scanned),
            "missing scan rejected");
        Check(!SystemReportSession.IsFresh(Fixture() with { Devices = new() }, scanned, scanned), "empty scan rejected");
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
