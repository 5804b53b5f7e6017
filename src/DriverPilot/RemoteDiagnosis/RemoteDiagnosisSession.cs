/*
 * Runs the client side of a remote diagnosis case: pairing with an invitation code, loading server
 * capabilities, building a report from a recent scan, and freezing the consented bytes for upload.
 * After upload it polls the case status, reviews and sends feedback, and deletes the case. Any new
 * input calls Invalidate, which clears the draft, preview, frozen package and reviewed feedback,
 * so only bytes shown after the last change can be sent. The intended order is PairAsync,
 * LoadCapabilitiesAsync, Prepare, Review and SendReviewedAsync, then RefreshAsync timed by
 * NextPoll, and finally ReviewFeedback followed by SendFeedbackAsync. Every server call goes
 * through Run, which turns exceptions into Status text and records whether the server outcome is
 * uncertain; that flag decides whether reviewed bytes are kept for an explicit retry.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DriverPilot.RemoteDiagnosis;

/// <summary>Viewmodel-freier Ablauf. UI muss unverändertes JSON anzeigen, bevor Zustimmung/Senden möglich ist.</summary>
public sealed class RemoteDiagnosisSession
{
    private readonly IRemoteStateStore store;
    private readonly ISecretProtector protector;
    /// <summary>
    /// Factory for a client bound to one server origin; used both for restored access and for a
    /// pairing candidate.
    /// </summary>
    private readonly Func<Uri, RemoteApiClient> connect;
    /// <summary>
    /// Single time source for token expiry, scan freshness and the consent timestamp.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly ContractRules rules;
    private readonly string appVersion;

    /// <summary>
    /// Last state known to be persisted; only Save replaces it, and only after the store accepted
    /// it.
    /// </summary>
    private RemoteState state;
    private RemoteApiClient? api;
    private string? token;
    private RemoteReport? draft;
    /// <summary>
    /// Frozen report bytes, the idempotency key reused on every retry, and a case reference whose
    /// CaseId and ExpiresAt stay empty until the server accepts the report.
    /// </summary>
    private (byte[] Bytes, Guid Key, RemoteCaseRef Reference)? pendingUpload;
    /// <summary>
    /// Set once a send has started; afterwards the freshness check is skipped so that a possibly
    /// accepted package stays retryable.
    /// </summary>
    private bool uploadAttempted;
    private bool finalPreview;
    /// <summary>
    /// Exact reviewed feedback JSON and its idempotency key.
    /// </summary>
    private (byte[] Bytes, Guid Key)? pendingFeedback;
    private string? etag;
    /// <summary>
    /// Consecutive failed Run calls; a success resets it, and NextPoll uses it for exponential
    /// backoff.
    /// </summary>
    private int failures;
    private int? retryAfter;
    /// <summary>
    /// True when the server may have acted despite the failure (cancellation, transient API error,
    /// local save failure, unexpected exception); pending bytes are then kept.
    /// </summary>
    private bool lastFailureTransient;

    /// <summary>Nur nach frischer Prüfung des unveränderten Feldsatzes freigegeben (jede Eingabe invalidiert).</summary>
    public bool HasFinalPreview => finalPreview && Preview is not null;
    public Capabilities? Capabilities { get; private set; }
    public string? Preview { get; private set; }
    public CaseView? Case { get; private set; }
    /// <summary>
    /// Comes from persisted state, while Case is only the last case view fetched from the server.
    /// </summary>
    public RemoteCaseRef? CaseRef => state.Case;
    public bool Paired => token is not null && api is not null;
    public string? ServerHost => api?.Origin.Host;
    /// <summary>Klartext-Empfangs- und Offenlegungshinweis, unabhängig vom optionalen Berichtsexport.</summary>
    public string Disclosure
    {
        get
        {
            // Both endpoints are resolved relative to api.Origin, so they show exactly where the
            // client sends requests.
            string uploadTarget = api is null
                ? "Noch kein Empfänger verbunden – kein Upload möglich."
                : new Uri(api.Origin, "api/v1/cases").AbsoluteUri;
            string capabilitySource = api is null
                ? "Noch nicht geladen"
                : new Uri(api.Origin, "api/v1/capabilities").AbsoluteUri;
            // Device and finding counts come from the current draft and read 0 when no report is
            // prepared.
            return
                $"Empfänger: Mara über POST {uploadTarget}\n" +
                $"Inhalt: Problemtext und Schritte, Windows-/Hardware-/BIOS-Daten, {draft?.Devices.Count ?? 0} Geräte (Modellkennungen, Treiber, Problemcodes), {draft?.Findings.Count ?? 0} Befunde (Ereignisgruppen, keine Rohmeldungen), Erfassungsstatus, optional WoW-Angaben. " +
                $"Dazu: App-/Schema-Version, Scan-ID, Scan- und Beobachtungszeiten, ggf. vorherige Fall-ID und consent (Hinweisversion, Zustimmungszeit in UTC, Upload-Zustimmung, KI-Wahl). Alle JSON-Felder stehen unten.\n" +
                $"Aufbewahrung laut Server: {(Capabilities is null ? "unbekannt" : Capabilities.CaseRetentionDays + " Tage")}. Hinweisversion: {Capabilities?.PrivacyNotice.Version ?? "unbekannt"}. Quelle des angezeigten Hinweises: {capabilitySource}. Serverangabe, keine unabhängige Datenschutzprüfung.\n" +
                "Nicht ausgewählt: rohe Ereignistexte, vollständige Geräteinstanz-IDs, Chat, Einstellungen und gespeicherte Zugangsdaten. Filter sind keine Garantie für vollständige Anonymisierung: eigene Texte und die gesamte Vorschau selbst prüfen.\n" +
                "HTTPS verschlüsselt den Transport, verbirgt aber nicht die Verbindungs-IP vor Server bzw. beteiligtem Proxy. Zur Anmeldung wird ein geheimes Bearer-Token im Authorization-Header gesendet; sein Wert wird hier und im Export NICHT offengelegt. Hinzu kommen Idempotency-Key, DriverPilot-Version (User-Agent), JSON-Inhaltstyp und übliche HTTP-/TLS-Verbindungsmetadaten. Dies sind keine zusätzlichen Diagnosefelder.\n" +
                "Verbinden überträgt den Einladungscode; Hinweis-/Statusabfragen senden keinen Diagnosebericht. Statusabfragen eines vorhandenen Falls laufen bei offenem Dialog automatisch. Berichte und Wiederholungen nur nach ausdrücklichem Senden-Klick. Abbrechen kann eine bereits erfolgte Annahme nicht rückgängig machen.";
        }
    }
    /// <summary>
    /// Sending needs pairing, loaded capabilities, a final preview and a frozen package together;
    /// any Invalidate makes this false.
    /// </summary>
    public bool CanSend => Paired && Capabilities is not null && HasFinalPreview && pendingUpload is not null;
    /// <summary>
    /// Only true after at least one send attempt, which marks a package whose acceptance may be
    /// unknown.
    /// </summary>
    public bool HasPendingUpload => pendingUpload is not null && uploadAttempted;
    public string Status { get; private set; } = "";

    public RemoteDiagnosisSession(IRemoteStateStore store, ISecretProtector protector,
        Func<Uri, RemoteApiClient> connect, Func<DateTimeOffset> clock, ContractRules rules, string appVersion)
    {
        this.store = store;
        this.protector = protector;
        this.connect = connect;
        this.clock = clock;
        this.rules = rules;
        this.appVersion = appVersion;
        // Restoring can already call Forget, which writes an empty state to the store.
        state = store.Load();
        RestoreAccess();
    }

    private void RestoreAccess()
    {
        RemoteAccess? access = state.Access;
        if (access is null) return;
        Uri? origin = ServerAddress.Parse(access.Origin, out string? _);
        string? token = protector.Unprotect(access.ProtectedToken);
        // Access is dropped if the origin no longer parses, the token cannot be unprotected, the
        // expiry is malformed, or the expiry is not later than now; expiry equal to now counts as
        // expired.
        if (origin is null || token is null || !ContractFormat.IsTimestamp(access.ExpiresAt)
            || ContractFormat.ParseTimestamp(access.ExpiresAt) <= clock())
        {
            // A failing save is shown as a persistence failure, and api and token stay unset
            // because the method returns before they are assigned.
            try { Forget("Der gespeicherte Zugang ist abgelaufen oder nicht mehr lesbar. Bitte Mara um eine neue Einladung bitten."); }
            catch (LocalPersistenceException) { PersistenceFailure(); }
            return;
        }
        api = connect(origin);
        this.token = token;
    }

    /// <summary>Nur Persistenz-Orchestrierung; DPAPI-Codierung liegt ausschließlich im IRemoteStateStore.</summary>
    private void Save(RemoteState next)
    {
        // Any store error becomes LocalPersistenceException; because state is assigned afterwards,
        // memory never moves ahead of disk.
        try { store.Save(next); }
        catch { throw new LocalPersistenceException(); }
        state = next;
    }

    /// <summary>Interne Fehler ohne Exceptiontext anzeigen; Abbruch/Zeitablauf wird korrekt als mehrdeutige Serverannahme markiert.</summary>
    public void ReportUnexpectedFailure()
    {
        lastFailureTransient = true;
        Status = "Vorgang nicht abgeschlossen. Eine Serveraktion kann bereits erfolgt sein. Geprüfte Anfragen bleiben für eine ausdrückliche Wiederholung erhalten. Keine technischen Fehlerdetails werden angezeigt.";
    }

    private void PersistenceFailure()
    {
        lastFailureTransient = true;
        Status = "Lokales Speichern fehlgeschlagen. Eine Serveraktion kann bereits erfolgt sein; eine Annahme wird dadurch nicht rückgängig gemacht. Dialog offen lassen und unverändert erneut versuchen, sobald lokal gespeichert werden kann.";
    }

    private void Forget(string status)
    {
        // Save runs first; if it throws, the fields below keep their old values and the exception
        // reaches the caller.
        Save(new RemoteState(null, null));
        Invalidate();
        api = null;
        token = null;
        Capabilities = null;
        Case = null;
        etag = null;
        Status = status;
    }

    // ----- Verbinden -----
    public async Task<bool> PairAsync(string serverAddress, string invitationCode)
    {
        // Pairing always drops any prepared report, even if the input is rejected.
        Invalidate();
        Uri? origin = ServerAddress.Parse(serverAddress, out string? why);
        if (origin is null) { Status = why!; return false; }
        // A null code becomes empty and then fails the format check.
        string code = (invitationCode ?? "").Trim();
        // The whole trimmed code must be 22 to 128 letters, digits, underscores or hyphens; for
        // example, a 21-character code is rejected before any request.
        if (!Regex.IsMatch(code, @"\A[A-Za-z0-9_-]{22,128}\z"))
        { Status = "Der Einladungscode hat nicht das erwartete Format. Bitte vollständig und ohne Leerzeichen einfügen."; return false; }
        // The candidate client is adopted only after redemption and saving succeed, so a failed
        // pairing leaves the previous connection in place.
        var candidate = connect(origin);
        return await Run(async () =>
        {
            PairingResponse response = await candidate.RedeemAsync(code);
            // The token is stored only in protected form, and the new state has no case, so
            // pairing discards any previously stored case reference.
            Save(new RemoteState(new RemoteAccess(origin.AbsoluteUri, response.ClientId,
                protector.Protect(response.AccessToken), response.ExpiresAt), null));
            api = candidate;
            token = response.AccessToken;
            Capabilities = null;
            Case = null;
            etag = null;
            Status = $"Verbunden mit {origin.Host}. Der Zugang gilt bis {Local(response.ExpiresAt)}.";
        });
    }

    public void Unpair()
    {
        try { Forget("Zugang auf diesem PC entfernt."); }
        catch (LocalPersistenceException) { PersistenceFailure(); }
        catch { ReportUnexpectedFailure(); }
    }

    // ----- Hinweise und Fähigkeiten -----
    public async Task<bool> LoadCapabilitiesAsync()
    {
        Capabilities? loaded = null;
        // On failure the capabilities are cleared as well, because consent must refer to a notice
        // the server has just confirmed.
        if (!await Run(async () => loaded = await Api().GetCapabilitiesAsync()))
        { Invalidate(); Capabilities = null; return false; }
        // The local report schema must be among the versions the server accepts; otherwise nothing
        // can be prepared or sent.
        if (!loaded!.ReportSchemaVersions.Contains(RemoteReportBuilder.SchemaVersion))
        { Capabilities = null; Invalidate(); Status = "Der Server erwartet ein anderes Berichtsformat. Bitte DriverPilot aktualisieren."; return false; }
        /* Hinweis-/Zustimmungsidentität ist erst durch die Serverantwort begründet; vorherige Zustimmung ungültig. */
        if (Capabilities is not null && JsonSerializer.Serialize(Capabilities) != JsonSerializer.Serialize(loaded))
            Invalidate();
        Capabilities = loaded;
        return true;
    }

    /// <summary>Letzter Scan der App; zu alt wird ebenfalls nicht als aktuelle Symptomstunde gesendet.</summary>
    public bool Prepare(Snapshot snapshot, Guid scanId, DateTimeOffset scannedAt, SymptomInput input)
    {
        Invalidate();
        if (!Fresh(scannedAt))
        { Status = "Der Scan ist zu alt. Bitte den Dialog schließen und 'Jetzt prüfen' ausführen."; return false; }
        try
        {
            // The previous case id is passed in, if one is stored, so the new report can refer to
            // it.
            draft = RemoteReportBuilder.Build(snapshot, scanId, scannedAt, appVersion, input, state.Case?.CaseId, rules);
            Preview = RemoteReportBuilder.Preview(draft);
            Status = "Vorschau neu erzeugt. Bitte vollständig prüfen.";
            return true;
        }
        catch (ReportInputException ex) { Status = ex.Message; return false; }
    }

    /// <summary>
    /// A scan counts as fresh if its age is not negative and does not exceed the smaller of the
    /// local and server limits; with limits of 3600 and 1800 seconds, a scan 2000 seconds old is
    /// rejected. Without capabilities only the local limit applies.
    /// </summary>
    private bool Fresh(DateTimeOffset scannedAt)
    {
        TimeSpan age = clock() - scannedAt;
        return age >= TimeSpan.Zero && age <= TimeSpan.FromSeconds(Math.Min(
            rules.MaxScanAgeSeconds, Capabilities?.MaxScanAgeSeconds ?? rules.MaxScanAgeSeconds));
    }

    // ----- Vorschau + Zustimmung -----
    public bool Review(bool externalAiAllowed)
    {
        if (!Paired) { Status = "Bitte zuerst mit einer Einladung verbinden."; return false; }
        // An already frozen package is kept only if the effective AI choice (the request and the
        // server's offer) is unchanged; when the server does not offer AI, a ticked box still
        // compares as false and the package stays.
        if (pendingUpload is not null)
        {
            /* Auch ein noch nicht gesendetes Paket hält seine Wahl frisch: Preview- und
               Zustimmungsbytes dürfen nie auseinanderlaufen, sonst müsste eine Datei lokal
               freigegeben werden, die der Server ablehnt. */
            bool? requested = draft?.Consent?.ExternalAiAllowed;
            if (requested == (externalAiAllowed && Capabilities?.ExternalAiOffered == true)) return true;
            Invalidate();
            Status = "KI-Wahl geändert. Bericht und Zustimmung bitte neu vorbereiten.";
            return false;
        }
        if (draft is null || Capabilities is null) { Status = "Keine gültige Vorschau. Bitte Angaben prüfen."; return false; }
        // The scan age is checked again here because time has passed since Prepare.
        if (!Fresh(ContractFormat.ParseTimestamp(draft.ScannedAt)))
        {
            draft = null;
            Preview = null;
            Status = "Der Scan ist inzwischen zu alt. Bitte erneut prüfen und die Vorschau neu ansehen.";
            return false;
        }
        // The consent records the notice version from the loaded capabilities, the current UTC
        // time, upload consent, and AI use only if the server offers it.
        var consent = new ReportConsent(Capabilities.PrivacyNotice.Version,
            ContractFormat.Timestamp(clock()), true, externalAiAllowed && Capabilities.ExternalAiOffered);
        draft = draft with { Consent = consent };
        byte[] bytes = RemoteReportBuilder.Freeze(draft, consent);
        // The frozen bytes must fit both the local and the server size limit.
        if (bytes.Length > Math.Min(rules.MaxUploadBytes, Capabilities.MaxUploadBytes))
        { Status = "Der Bericht ist zu groß und wurde nicht gesendet."; return false; }
        // Lowercase hex SHA-256 of the exact bytes; the acceptance response and later case views
        // must return it unchanged.
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        // Each successful review creates a new idempotency key; retries of the same package reuse
        // it.
        pendingUpload = (bytes, Guid.NewGuid(), new RemoteCaseRef("", draft.ScanId, hash, draft.ScannedAt, ""));
        // The preview is replaced by the frozen bytes decoded as UTF-8, so the text shown is byte
        // for byte what gets sent.
        Preview = Encoding.UTF8.GetString(bytes);
        finalPreview = true;
        uploadAttempted = false;
        Status = "Zustimmung vorbereitet, noch nichts gesendet. Endgültiges JSON einschließlich consent prüfen; erst danach ausdrücklich senden.";
        return true;
    }

    public async Task<bool> SendReviewedAsync(CancellationToken cancel = default)
    {
        if (!CanSend) { Status = "Keine endgültige Vorschau. Erst Vorschau prüfen / Zustimmung wählen."; return false; }
        /* Ein noch nie angefragter Bericht darf nach Ablauf des Scanfensters nicht mehr freigegeben
           werden, ohne ein gültiges Paket zu löschen. Wiederholungen
           eines (möglicherweise) angenommenen Pakets bleiben immer auflösbar. */
        if (!uploadAttempted
            && !Fresh(ContractFormat.ParseTimestamp(pendingUpload!.Value.Reference.ScannedAt)))
        {
            Invalidate();
            Status = "Der Scan ist inzwischen zu alt. Bitte erneut prüfen und die Vorschau neu ansehen.";
            return false;
        }
        var upload = pendingUpload!.Value;
        // Set before the request so that a cancelled or timed-out attempt is still treated as
        // possibly accepted.
        uploadAttempted = true;
        bool ok = await Run(async () =>
        {
            CaseAccepted accepted = await Api().CreateCaseAsync(token!, upload.Key, upload.Bytes, cancel);
            // A different hash means the server confirmed other bytes, and the response is treated
            // as invalid.
            if (accepted.ReportSha256 != upload.Reference.ReportSha256) throw new RemoteApiException(RemoteApiException.InvalidResponse, 0);
            // The case reference is persisted before the package is cleared; if saving fails, the
            // package stays for a retry.
            Save(state with { Case = upload.Reference with { CaseId = accepted.CaseId, ExpiresAt = accepted.ExpiresAt } });
            pendingUpload = null;
            pendingFeedback = null;
            etag = null;
            Case = null;
            Status = $"Bericht angenommen. Mara prüft ihn; das Ergebnis erscheint hier. Der Fall wird am {Local(accepted.ExpiresAt)} gelöscht.";
        }, caseRequest: false);
        // A definite rejection drops the package and the preview; an uncertain outcome keeps both,
        // so a retry sends the same key and bytes.
        if (!ok && !lastFailureTransient) { pendingUpload = null; Preview = null; }
        return ok;
    }

    /// <summary>
    /// Leaves the connection, capabilities and case untouched; it only clears data that depends on
    /// the current input and consent.
    /// </summary>
    public void Invalidate()
    {
        draft = null; Preview = null; pendingUpload = null; pendingFeedback = null;
        uploadAttempted = false; finalPreview = false;
    }

    // ----- Status -----
    public Task<bool> RefreshAsync()
    {
        RemoteCaseRef? reference = state.Case;
        if (reference is null) { Status = "Es gibt keinen offenen Fall."; return Task.FromResult(false); }
        return Run(async () =>
        {
            var (view, newEtag) = await Api().GetCaseAsync(token!, reference.CaseId, etag);
            // A null view leaves Case, etag and Status unchanged but still counts as success, so
            // the failure count is reset.
            if (view is null) return;
            /* CaseId ist immer der routengebundene Schlüssel; der Antwortkörper muss zur
               gespeicherten Kopie (inkl. Bytehash) passen. */
            if (view.CaseId != reference.CaseId || view.ScanId != reference.ScanId ||
                view.ReportSha256 != reference.ReportSha256 ||
                (view.Result is not null && (view.Result.CaseId != reference.CaseId ||
                 view.Result.ScanId != reference.ScanId || view.Result.ReportSha256 != reference.ReportSha256)))
                throw new RemoteApiException(RemoteApiException.InvalidResponse, 0);
            Case = view;
            etag = newEtag;
            Status = CaseStatusText(view);
        }, caseRequest: true);
    }

    public async Task<bool> SendFeedbackAsync(string outcome, string note)
    {
        RemoteCaseRef? reference = state.Case;
        if (!CanReviewFeedback || reference is null) { Status = "Eine Rückmeldung ist erst nach einem freigegebenen Ergebnis möglich."; return false; }
        byte[] bytes;
        try
        {
            // Serialized the same way as in ReviewFeedback, so unchanged input yields identical
            // bytes.
            bytes = JsonSerializer.SerializeToUtf8Bytes(
                new FeedbackRequest(outcome, RemoteReportBuilder.FreeText(note, "Notiz", rules), Case!.Result!.Revision),
                RemoteReportBuilder.Json);
        }
        catch (ReportInputException ex) { Status = ex.Message; return false; }
        // Only the exact reviewed bytes may be sent; any difference discards the review, and
        // because reviewed bytes exist only for a valid outcome, the outcome is covered as well.
        if (pendingFeedback is null || !pendingFeedback.Value.Bytes.SequenceEqual(bytes))
        { pendingFeedback = null; Status = "Rückmeldung erst vollständig prüfen und separat senden."; return false; }
        var feedback = pendingFeedback.Value;
        bool ok = await Run(async () =>
        {
            // The reviewed key is reused, so a repeated send after an uncertain failure stays
            // idempotent.
            await Api().SendFeedbackAsync(token!, reference.CaseId, feedback.Key, feedback.Bytes);
            pendingFeedback = null;
            Status = "Rückmeldung gesendet. Danke.";
        }, caseRequest: true);
        /* Nur eine sicher abgelehnte Anfrage ist wiederholbar; Zeitablauf/Abbruch/5xx können angenommen sein. */
        if (!ok && !lastFailureTransient) pendingFeedback = null;
        return ok;
    }

    /// <summary>Löscht den Fall auf dem Server und danach lokal.</summary>
    public Task<bool> DeleteCaseAsync()
    {
        RemoteCaseRef? reference = state.Case;
        if (reference is null) { Status = "Es gibt keinen offenen Fall."; return Task.FromResult(false); }
        return Run(async () =>
        {
            await Api().DeleteCaseAsync(token!, reference.CaseId);
            // The case is removed locally only after the server confirmed deletion; a not_found
            // answer also removes it through RunCore.
            DropCase("Der Fall wurde auf dem Server gelöscht.");
        }, caseRequest: true);
    }

    private void DropCase(string status)
    {
        Save(state with { Case = null });
        Case = null;
        etag = null;
        pendingFeedback = null;
        Status = status;
    }

    // ----- Polling (mit Jitter/Backoff/Retry-After) -----
    public TimeSpan? NextPoll(double jitter)
    {
        // No polling without a connection and a stored case, or when the last view gives no poll
        // hint and no failure is pending.
        if (!Paired || state.Case is null) return null;
        if (Case is not null && Case.PollAfterSeconds is null && failures == 0) return null;
        // The server's hint can only lengthen the interval, never shorten it below
        // PollInitialSeconds.
        double baseSeconds = Math.Max(rules.PollInitialSeconds, Case?.PollAfterSeconds ?? rules.PollInitialSeconds);
        if (failures > 0)
        {
            // During failures the hint is ignored: initial times 2^failures, capped, then
            // stretched by up to 20 percent jitter; with initial 5, maximum 300, three failures
            // and jitter 0.5 this gives 40 × 1.1 = 44 seconds. The jitter is applied after the
            // cap, so the result can exceed the maximum by up to 20 percent.
            baseSeconds = Math.Min(rules.PollMaxBackoffSeconds, rules.PollInitialSeconds * Math.Pow(2, failures))
                          * (1 + 0.2 * Math.Clamp(jitter, 0, 1));
        }
        // A Retry-After value from the last error acts as a lower bound.
        return TimeSpan.FromSeconds(Math.Max(baseSeconds, retryAfter ?? 0));
    }

    /// <summary>Hinweis: Der Fall wurde für eine ältere lokale Scan-Stunde erstellt (nur Anzeige).</summary>
    public bool IsCaseForOlderScan(DateTimeOffset? currentScanAt)
        => state.Case is not null && currentScanAt is not null &&
           ContractFormat.ParseTimestamp(state.Case.ScannedAt) < currentScanAt.Value.AddSeconds(-1);

    // ----- Lokale Kopie; niemals automatisch senden -----
    public bool Export(Func<string, bool?> save)
    {
        if (Preview is null) { Status = "Keine gültige Vorschau. Bitte Angaben prüfen."; return false; }
        try
        {
            // The callback reports true for written, null for cancelled and false for failed; only
            // the preview text is written, and nothing is uploaded.
            bool? written = save(Preview);
            Status = written == true ? "Vorschau unverändert lokal gespeichert. Kein Upload."
                : written == null ? "Speichern abgebrochen. Keine Datei geschrieben."
                : "Speichern fehlgeschlagen. Anderen Speicherort wählen.";
            return written == true;
        }
        catch { Status = "Speichern fehlgeschlagen. Anderen Speicherort wählen."; return false; }
    }

    /// <summary>
    /// Without a client the same token_invalid path is taken as for a server rejection, so any
    /// leftover access is forgotten.
    /// </summary>
    private RemoteApiClient Api() => api ?? throw new RemoteApiException("token_invalid", 401);

    private async Task<bool> Run(Func<Task> action, bool caseRequest = false)
    {
        // A failed local save inside the action and any other unexpected exception both end as
        // uncertain failures.
        try { return await RunCore(action, caseRequest); }
        catch (LocalPersistenceException) { PersistenceFailure(); return false; }
        catch { ReportUnexpectedFailure(); return false; }
    }

    private async Task<bool> RunCore(Func<Task> action, bool caseRequest)
    {
        // Success resets the backoff, Retry-After and the uncertainty flag.
        try { await action(); failures = 0; retryAfter = null; lastFailureTransient = false; return true; }
        catch (OperationCanceledException)
        {
            lastFailureTransient = true;
            Status = "Abgebrochen. Der Server könnte den Bericht bereits angenommen haben. Kein automatischer neuer Upload; bei Wiederholung bleiben die geprüften Bytes unverändert.";
            return false;
        }
        catch (RemoteApiException ex)
        {
            lastFailureTransient = ex.Transient;
            // Every API error counts toward backoff, including ones that are not transient.
            failures++;
            retryAfter = ex.RetryAfterSeconds;
            if (ex.Code == "token_invalid")
            {
                // Forget also saves an empty state; if that save fails, the exception reaches Run
                // and is reported as a persistence failure.
                Invalidate(); token = null; api = null; Capabilities = null; Case = null; etag = null;
                Forget(RemoteText.Error(ex));
            }
            else if (caseRequest && ex.Code == "not_found")
            {
                DropCase("Der Fall ist auf dem Server nicht mehr vorhanden (gelöscht oder abgelaufen).");
            }
            else Status = RemoteText.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Unknown statuses fall through to the failure text; "released" reads Result and expects it to
    /// be present.
    /// </summary>
    private static string CaseStatusText(CaseView view) => view.Status switch
    {
        "queued" => "Der Bericht wartet auf die Bearbeitung.",
        "analyzing" => "Der Bericht wird gerade ausgewertet.",
        "awaiting_review" => "Mara prüft den Fall. Es ist noch nichts freigegeben.",
        "released" => $"Ergebnis freigegeben (Revision {view.Result!.Revision}).",
        _ => "Die automatische Auswertung ist fehlgeschlagen. Mara kann den Fall trotzdem manuell bearbeiten; später erneut aktualisieren.",
    };

    /// <summary>
    /// Converts a contract timestamp to local time for display.
    /// </summary>
    private static string Local(string timestamp) => ContractFormat.ParseTimestamp(timestamp).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Has no message, so no exception text reaches the UI.
    /// </summary>
    private sealed class LocalPersistenceException : Exception;

    /// <summary>
    /// Feedback requires a released result of the current case view.
    /// </summary>
    public bool CanReviewFeedback => Paired && Capabilities is not null && state.Case is not null && Case?.Result is not null;
    public string? FeedbackPreview => pendingFeedback is { } feedback ? Encoding.UTF8.GetString(feedback.Bytes) : null;
    /// <summary>
    /// Shows the feedback target for disclosure; it is null without a connection or a stored case.
    /// </summary>
    public string? FeedbackEndpoint => api is null || state.Case is null ? null : new Uri(api.Origin, $"api/v1/cases/{state.Case.CaseId}/feedback").AbsoluteUri;
    /// <summary>Bisher geprüfte Rückmeldung verwerfen.</summary>
    public void InvalidateFeedback() => pendingFeedback = null;

    /// <summary>Nur der exakte zuletzt geprüfte Feedback-JSON-Text ist sendefähig; bei unverändertem Text bleibt der Key erhalten.</summary>
    public bool ReviewFeedback(string outcome, string note)
    {
        if (!CanReviewFeedback) { Status = "Rückmeldung benötigt einen geladenen Datenschutzhinweis und eine freigegebene Fallrevision."; return false; }
        // Only these four outcome values are accepted; the send path relies on this because it
        // compares against the reviewed bytes.
        if (outcome is not ("improved" or "unchanged" or "worse" or "not_tried"))
        { Status = "Bitte eine gültige Rückmeldung wählen."; return false; }
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
                new FeedbackRequest(outcome, RemoteReportBuilder.FreeText(note, "Notiz", rules), Case!.Result!.Revision),
                RemoteReportBuilder.Json);
            // A new key is created only when the bytes change; reviewing unchanged text again
            // keeps the key, so a retry after an uncertain send is not counted twice.
            if (pendingFeedback is null || !pendingFeedback.Value.Bytes.AsSpan().SequenceEqual(bytes))
                pendingFeedback = (bytes, Guid.NewGuid());
            Status = "Rückmeldung vollständig prüfen (einschließlich Ergebnisrevision), dann separat senden. Noch kein Upload.";
            return true;
        }
        catch (ReportInputException ex) { Status = ex.Message; return false; }
    }
}
