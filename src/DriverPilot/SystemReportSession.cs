/*
 * Builds a system-report preview that the user must review, then passes it to a browser issue
 * draft or a local save, but only while the scan is fresh and consent has been given.
 * ReportScanContext numbers scans by generation. BeginScan clears earlier results, and
 * CompleteScan and AcceptManufacturers only take results whose generation and snapshot are still
 * current. ManufacturerSummary condenses a manufacturer report into counted category and status
 * lines and checks back with its context to see whether it is still bound. SystemReportSession
 * repeats these checks before every hand-off.
 */
using System.Diagnostics.CodeAnalysis;

namespace DriverPilot;

public sealed class ManufacturerSummary
{
    /// <summary>
    /// Weak, so the summary does not keep its context alive; if the context is collected, both
    /// checks return false.
    /// </summary>
    private readonly WeakReference<ReportScanContext> owner;
    /// <summary>
    /// Generation at creation time; a later BeginScan makes it differ from the context's
    /// Generation.
    /// </summary>
    private readonly long generation;
    public string Text { get; }
    internal bool IsCurrent(DateTimeOffset now)
    {
        return owner.TryGetTarget(out var context) && context.IsSummaryCurrent(this, generation, now);
    }
    /// <summary>
    /// True only if this exact instance is what the context currently returns for this snapshot.
    /// </summary>
    internal bool IsFor(Snapshot snapshot, DateTimeOffset now)
        => owner.TryGetTarget(out var context) && context.IsCurrent(generation, snapshot, now) && ReferenceEquals(context.SummaryFor(snapshot, now), this);

    internal ManufacturerSummary(ManufacturerReport report, ReportScanContext context)
    {
        owner = new WeakReference<ReportScanContext>(context);
        generation = context.Generation;
        // A null findings list counts as empty and null entries are skipped; unrecognised category
        // or status strings become Other or Unknown.
        var findings = (report.Findings ?? []).Where(f => f is not null)
            .Select(f => (
                Category: f.Category switch
                {
                    "BIOS / UEFI" => ReportManufacturerCategory.Bios,
                    "Grafiktreiber" => ReportManufacturerCategory.Graphics,
                    "Treiberpaket" => ReportManufacturerCategory.DriverPackage,
                    "Mainboard-Treiber" => ReportManufacturerCategory.BoardDrivers,
                    "Audiotreiber" => ReportManufacturerCategory.Audio,
                    "SSD-Firmware" or "SSD / Laufwerk-Firmware" => ReportManufacturerCategory.Storage,
                    "OEM-Treiber" => ReportManufacturerCategory.Oem,
                    "Herstellerportal" => ReportManufacturerCategory.Portal,
                    "Herstellerprüfung" => ReportManufacturerCategory.Device,
                    _ => ReportManufacturerCategory.Other
                },
                Status: f.Status switch
                {
                    "Angebotene Version installiert" or "Installiert ist eine neuere Version" or "Neuere Version gefunden" or "Neue Version · zunächst abwarten" => ReportManufacturerStatus.Supported,
                    "Versionsvergleich offen" or "Manuelle Modellprüfung" or "Manuelle Modellprüfung · Zuordnung offen" or "Herstellertool nötig" or "Im Browser prüfen" => ReportManufacturerStatus.Manual,
                    "Nicht unterstützt · Zuordnung offen" => ReportManufacturerStatus.Unsupported,
                    "Quelle nicht abrufbar" => ReportManufacturerStatus.FetchError,
                    _ => ReportManufacturerStatus.Unknown
                }
            ));
        // Identical category/status pairs become one line, e.g. two (Graphics, Manual) findings
        // give "Graphics: Manual (2)". Lines are ordered by the enums' underlying values.
        Text = string.Join("\n", findings.GroupBy(r => r).OrderBy(g => g.Key.Category).ThenBy(g => g.Key.Status)
            .Select(g => $"{g.Key.Category}: {g.Key.Status} ({g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)})"));
    }
}
public sealed class ReportScanContext
{
    private Snapshot? current;
    private DateTimeOffset? scannedAt;
    private DateTimeOffset? checkedAt;
    private ManufacturerSummary? summary;
    public long Generation { get; private set; }
    /// <summary>
    /// Clears snapshot, timestamps and summary before incrementing, so results still arriving from
    /// an earlier generation are rejected.
    /// </summary>
    public long BeginScan()
    {
        current = null;
        scannedAt = null;
        ClearManufacturers();
        return ++Generation;
    }
    public void ClearManufacturers() { summary = null; checkedAt = null; }
    public void CompleteScan(long generation, Snapshot snapshot, DateTimeOffset at)
    {
        // A completion from an outdated generation is ignored without error.
        if (generation != Generation) return;
        current = snapshot;
        scannedAt = at;
    }
    public bool IsGenerationCurrent(long generation, Snapshot snapshot)
        => generation == Generation && ReferenceEquals(current, snapshot);

    public bool IsCurrent(long generation, Snapshot snapshot, DateTimeOffset now)
        => IsGenerationCurrent(generation, snapshot) && SystemReportSession.IsFresh(current, scannedAt, now);
    public bool AcceptManufacturers(long generation, Snapshot snapshot, ManufacturerReport report, DateTimeOffset now)
    {
        // Checks only generation and snapshot identity, not freshness; on success it replaces any
        // earlier summary and stamps checkedAt.
        if (!IsGenerationCurrent(generation, snapshot)) return false;
        summary = new ManufacturerSummary(report, this);
        checkedAt = now;
        return true;
    }
    public async Task<bool> AcceptManufacturers(long generation, Snapshot snapshot, Task<ManufacturerReport> report, DateTimeOffset now)
        => AcceptManufacturers(generation, snapshot, await report, now);
    public bool PublishManufacturers(long generation, Snapshot snapshot, ManufacturerReport report, DateTimeOffset now, Action<ManufacturerReport> persist, Action<ManufacturerReport> render)
    {
        // Persist runs before render, and only after acceptance; if persist throws, the summary
        // stays accepted but render is skipped.
        if (!AcceptManufacturers(generation, snapshot, report, now)) return false;
        persist(report);
        render(report);
        return true;
    }
    /// <summary>
    /// Requires a completed scan, an unchanged generation and that the candidate is the summary
    /// SummaryFor returns now.
    /// </summary>
    internal bool IsSummaryCurrent(ManufacturerSummary candidate, long generation, DateTimeOffset now) => current is not null && generation == Generation && ReferenceEquals(SummaryFor(current, now), candidate);
    public ManufacturerSummary? SummaryFor(Snapshot snapshot, DateTimeOffset now)
    {
        // Returns the summary only if the scan is fresh and the manufacturer check is 0 to 15
        // minutes old, e.g. checked 10:00, null at 10:16.
        return IsCurrent(Generation, snapshot, now) && checkedAt is { } checkedWindow && now >= checkedWindow && now - checkedWindow <= TimeSpan.FromMinutes(15) ? summary : null;
    }
}
/// <summary>Prüfpflichtige Vorschau und Browserentwurf; KEIN Token, Issue oder Upload</summary>
public sealed class SystemReportSession
{
    public const string IssueEndpoint="https://github.com/Lanrilia/DriverPilot/issues/new";
    public const int MaxUrlLength=2000;
    private readonly Snapshot snapshot;
    private readonly string? manufacturerText;
    private readonly ManufacturerSummary? manufacturerSummary;
    private readonly DateTimeOffset scannedAt;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Returns false when the browser could not be opened.
    /// </summary>
    private readonly Func<Uri,bool> open;
    /// <summary>
    /// true means saved, null means cancelled by the user, false means failed.
    /// </summary>
    private readonly Func<string,bool?> save;
    public SystemReport? Report { get; private set; }
    /// <summary>
    /// Reset by UpdateNotes, failed Ready checks and each OpenDraft attempt.
    /// </summary>
    public bool Consent { get; set; }
    public string Status { get; private set; }="";
    public SystemReportSession(Snapshot snapshot, DateTimeOffset scannedAt, Func<DateTimeOffset> clock, Func<Uri,bool> open, Func<string,bool?> save):this(snapshot,scannedAt,clock,open,save,null) {}
    public SystemReportSession(Snapshot snapshot, DateTimeOffset scannedAt, Func<DateTimeOffset> clock, Func<Uri,bool> open, Func<string,bool?> save, ManufacturerSummary? manufacturers)
    {
        // The summary is used only if bound to this snapshot at construction time; otherwise the
        // report carries no manufacturer text.
        manufacturerSummary = manufacturers?.IsFor(snapshot, clock()) == true ? manufacturers : null;
        manufacturerText=manufacturerSummary?.Text;
        // Copies the device list and drops findings and warnings, so the report contains neither.
        this.snapshot=snapshot with { Devices=snapshot.Devices?.ToList(), Findings=[], Warnings=[] };
        this.scannedAt=scannedAt; this.clock=clock; this.open=open; this.save=save;
        // Builds the first preview with empty notes.
        UpdateNotes("","","","");
    }

    public static bool IsFresh(Snapshot? data,DateTimeOffset? scannedAt,DateTimeOffset now)
    {
        // Fresh means 1 to MaxDevices devices, a non-blank Windows value and a scan time 0 to 15
        // minutes in the past, e.g. scanned 12:00 passes at 12:15 and fails at 12:15:01.
        var d=data?.Devices; return d is {Count:>0 and <=SystemReport.MaxDevices} && !string.IsNullOrWhiteSpace(data!.Windows) && scannedAt is {} then && now>=then && now-then<=TimeSpan.FromMinutes(15);
    }
    public void UpdateNotes(string problem,string reproduction,string expected,string actual)
    {
        // Any note change withdraws consent and discards the old preview; if creation throws
        // ArgumentException, Report stays null and Ready refuses.
        Consent=false; Report=null;
        try { Report=SystemReport.CreateWithSummary(snapshot,problem,reproduction,expected,actual,manufacturerText); Status="Vorschau neu erzeugt. Bitte vollständig prüfen."; }
        catch(ArgumentException) { Status="Ungültige oder zu große Eingabe. Maximal 1000 Zeichen je Notiz; nichts wird abgeschnitten."; }
    }
    private bool Ready()
    {
        // Checked in this order: scan freshness, manufacturer binding, then preview presence.
        if(!IsFresh(snapshot,scannedAt,clock()))
        {
            Consent=false;
            Status="Kein gültiger frischer Scan. Dialog schließen und erneut prüfen (maximal 15 Minuten).";
            return false;
        }
        // Only checked when a summary was bound; a newer scan or manufacturer check in the context
        // unbinds it.
        if(manufacturerSummary is not null && !manufacturerSummary.IsCurrent(clock()))
        {
            Consent=false; Status="Herstellerprüfung nicht mehr aktuell gebunden. Dialog schließen und Bericht neu erzeugen.";
            return false;
        }
        if(Report is null) { Status="Keine gültige Vorschau. Eingaben prüfen."; return false; }
        return true;
    }
    public bool OpenDraft()
    {
        if(!Ready()) return false;
        if(!Consent) { Status="Bitte zuerst die Vorschau prüfen und der Browser-Übergabe zustimmen."; return false; }
        // Consent is used up before the URL is built, so every attempt, even a failed one, needs
        // new consent.
        Consent=false;
        var uri=IssueEndpoint+"?title=DriverPilot%20Systembericht&body="+Uri.EscapeDataString(Report!.Text);
        // Measured after percent-encoding, where each non-ASCII character expands to several
        // escapes; an overlong URL is rejected rather than shortened.
        if(uri.Length>MaxUrlLength) { Status="Entwurfs-URL zu lang. Nichts wurde übertragen oder abgeschnitten. Bericht lokal speichern und bei Bedarf manuell anhängen."; return false; }
        // Exceptions from building the Uri or from the open callback are caught as well.
        try { if(!open(new Uri(uri))) { Status="Browser konnte nicht geöffnet werden. Offline: Bericht lokal speichern."; return false; } Status="Entwurf an Browser übergeben, kein Issue erstellt. GitHub-Anmeldung und Repository-Zugriff sind erforderlich; Veröffentlichung nur durch dich."; return true; }
        catch { Status="Browser-Übergabe fehlgeschlagen. Offline: Bericht lokal speichern."; return false; }
    }
    public bool Export()
    {
        // Unlike OpenDraft, saving needs no consent, only a passed Ready check.
        if(!Ready()) return false;
        try { var saved=save(Report!.Text); Status=saved==true ? "Vorschau unverändert lokal gespeichert. Kein Upload." : saved is null ? "Speichern abgebrochen. Keine Datei geschrieben." : "Speichern fehlgeschlagen. Anderen Speicherort wählen."; return saved==true; }
        catch { Status="Speichern fehlgeschlagen. Anderen Speicherort wählen."; return false; }
    }
}
