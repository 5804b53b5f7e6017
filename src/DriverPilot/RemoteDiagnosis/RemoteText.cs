/*
 * Turns remote diagnosis data into German UI text. Error maps an exception's code to a message,
 * and sends limit and availability codes through Wait to add a retry hint. Category translates
 * symptom codes. Result builds a released case result into one plain-text block, using Time, Risk
 * and Privileges to format timestamps and step attributes. All members are static string mappings
 * with no shared state.
 */
namespace DriverPilot.RemoteDiagnosis;

/// <summary>
/// UI-Texte nach dem fachlichen Fehlercode, nicht nach dem rohen Transportfehler:
/// ein Server-nahes TLS- oder DNS-Hinweis darf die Angehörigen nicht erschrecken,
/// ein abgelaufener Zugang aber sehr wohl den Betreuer auffordern.
/// </summary>
public static class RemoteText
{
    /// <summary>
    /// The first three cases are client-side codes defined as constants on RemoteApiException; the
    /// rest are server code strings. Any code not listed falls through to the generic rejection
    /// text, so a new server code still gets a message.
    /// </summary>
    public static string Error(RemoteApiException ex) => ex.Code switch
    {
        RemoteApiException.Network =>
            "Server nicht erreichbar. Internetverbindung prüfen und später erneut versuchen. " +
            "Der Bericht kann auch lokal gespeichert werden.",
        RemoteApiException.Redirect =>
            "Der Server hat eine Weiterleitung geantwortet. Aus Sicherheitsgründen wird ihr nicht gefolgt. " +
            "Bitte Serveradresse prüfen.",
        RemoteApiException.InvalidResponse =>
            "Der Server hat eine unerwartete Antwort gesendet. Sie wird nicht angezeigt. Bitte Tobias informieren.",
        "token_invalid" =>
            "Der Zugang ist ungültig oder abgelaufen. Bitte Tobias um eine neue Einladung bitten.",
        "invitation_invalid" =>
            "Die Einladung ist ungültig, abgelaufen oder bereits verwendet. Bitte Tobias um eine neue Einladung bitten.",
        "not_found" => "Nicht vorhanden.",
        "idempotency_key_conflict" or "request_retired" =>
            "Diese Anfrage kann nicht wiederholt werden. Bitte die Vorschau neu erzeugen.",
        "result_revision_conflict" =>
            "Das Ergebnis wurde inzwischen geändert. Bitte aktualisieren und die Rückmeldung erneut senden.",
        "feedback_limit_reached" => "Für diesen Fall sind keine weiteren Rückmeldungen möglich.",
        "payload_too_large" => "Der Bericht ist zu groß.",
        "privacy_notice_outdated" =>
            "Der Datenschutzhinweis wurde geändert. Bitte die Vorschau neu erzeugen und den neuen Hinweis lesen.",
        "scan_too_old" => "Der Scan ist zu alt. Bitte erneut prüfen und die Vorschau neu ansehen.",
        "clock_skew" =>
            "Die Uhrzeit dieses PCs weicht zu stark ab. Bitte Datum und Uhrzeit in Windows prüfen.",
        "text_rejected" =>
            "Ein Textfeld enthält möglicherweise persönliche Daten, Pfade oder Zugangsdaten. " +
            "Bitte ohne solche Angaben formulieren.",
        "consent_required" => "Ohne Zustimmung wird nichts gesendet.",
        "rate_limited" => Wait("Zu viele Anfragen.", ex),
        "daily_case_limit_reached" => Wait("Für heute sind keine weiteren Fälle möglich.", ex),
        "capacity_exhausted" => Wait("Der Server nimmt gerade keine neuen Fälle an.", ex),
        "internal_error" or "service_unavailable" =>
            Wait("Der Server ist gerade nicht bereit. Eine gesendete Anfrage wurde möglicherweise bereits " +
                 "angenommen. Wiederholen nur ausdrücklich mit unveränderten geprüften Daten.", ex),
        _ => "Der Bericht wurde vom Server abgelehnt. Bitte DriverPilot aktualisieren oder Tobias informieren.",
    };

    /// <summary>
    /// Rounds the retry delay up to whole minutes and never shows less than one. With integer
    /// seconds, 61 gives (61 + 59) / 60 = 2, 60 gives 1, and 0 gives 0, which Math.Max raises to 1.
    /// Without a RetryAfterSeconds value, only a generic "try later" hint is added.
    /// </summary>
    private static string Wait(string text, RemoteApiException ex) =>
        ex.RetryAfterSeconds is { } seconds
            ? $"{text} Frühestens in {Math.Max(1, (seconds + 59) / 60)} Minute(n) erneut versuchen."
            : text + " Bitte später erneut versuchen.";

    /// <summary>
    /// Unknown or new symptom codes all display as the catch-all "something else" label instead of
    /// failing.
    /// </summary>
    public static string Category(string code) => code switch
    {
        "wow_crash" => "World of Warcraft stürzt ab",
        "pc_freeze" => "PC friert ein",
        "graphics_reset" => "Bild setzt aus / Grafiktreiber startet neu",
        "performance" => "Ruckeln oder schlechte Leistung",
        "network" => "Verbindungsprobleme",
        "addon_error" => "Addon-Fehler",
        _ => "Etwas anderes",
    };

    /// <summary>
    /// Das reale Ergebnis in der Reihenfolge seiner feste Abschnitte. Es wird
    /// nichts künstlich zu einem Text zusammengezogen; die Typen trennen bereits
    /// Fakten, Vermutungen und die noch ausstehende Rückmeldung.
    /// </summary>
    public static string Result(CaseResult result, string scannedAt)
    {
        // Writes the sections in a fixed order: header, origin, summary, warnings, facts,
        // hypotheses, next steps, open questions, sources.
        var text = new System.Text.StringBuilder();
        // Every earlier line ends in a newline, so the extra leading newline leaves a blank line
        // before each upper-cased section title.
        void Section(string title) => text.Append('\n').Append(title.ToUpperInvariant()).Append('\n');
        text.Append($"Ergebnis Revision {result.Revision} · freigegeben am {Time(result.ReleasedAt)} · Scan vom {Time(scannedAt)}\n");
        // Any Origin other than exactly "human", including unexpected values, is labelled as a
        // reviewed AI draft.
        text.Append(result.Origin == "human" ? "Von Tobias erstellt.\n" : "KI-Entwurf, von Tobias geprüft und freigegeben.\n");
        Section("Zusammenfassung");
        text.Append(result.Summary).Append('\n');
        // Optional sections are left out entirely when their list is empty, while the summary
        // section is always written.
        if (result.Warnings.Count > 0)
        {
            Section("Wichtig");
            foreach (var warning in result.Warnings) text.Append("! ").Append(warning).Append('\n');
        }
        if (result.Facts.Count > 0)
        {
            Section("Beobachtete Fakten");
            foreach (var fact in result.Facts) text.Append("• ").Append(fact.Text).Append('\n');
        }
        if (result.Hypotheses.Count > 0)
        {
            Section("Vermutungen (nicht bewiesen)");
            foreach (var hypothesis in result.Hypotheses) text.Append("? ").Append(hypothesis.Text).Append('\n');
        }
        // The heading is guarded separately. With no steps, the loop below runs zero times, so
        // neither the heading nor any step text appears.
        if (result.NextSteps.Count > 0) Section("Nächste Schritte (von dir selbst auszuführen)");
        for (var i = 0; i < result.NextSteps.Count; i++)
        {
            var step = result.NextSteps[i];
            // Steps are numbered from 1 for display, and each one starts after a blank line.
            text.Append($"\n{i + 1}. {step.Title}\n   Risiko: {Risk(step.RiskClass)} · Rechte: {Privileges(step.RequiredPrivileges)}\n");
            text.Append("   Warum: ").Append(step.Rationale).Append("\n   Anleitung: ").Append(step.Instructions)
                .Append("\n   Erwartet: ").Append(step.ExpectedOutcome).Append('\n');
            // Rollback and abort condition are optional, and their lines are written only when the
            // value is not null.
            if (step.Rollback is not null) text.Append("   Rückweg: ").Append(step.Rollback).Append('\n');
            if (step.AbortCondition is not null) text.Append("   Abbrechen, wenn: ").Append(step.AbortCondition).Append('\n');
        }
        if (result.OpenQuestions.Count > 0)
        {
            Section("Rückfragen an dich");
            foreach (var question in result.OpenQuestions) text.Append("• ").Append(question).Append('\n');
        }
        if (result.Sources.Count > 0)
        {
            Section("Quellen (nicht automatisch geöffnet)");
            foreach (var source in result.Sources) text.Append("• ").Append(source.Title).Append(": ").Append(source.Url).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// The parsed timestamp is converted to this PC's local time and shown as day.month.year
    /// hours:minutes.
    /// </summary>
    private static string Time(string timestamp) => ContractFormat.ParseTimestamp(timestamp).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Unrecognised risk classes show the most cautious label ("only with supervision").
    /// </summary>
    private static string Risk(string value) => value switch
    {
        "read_only" => "nur lesen",
        "reversible_change" => "umkehrbare Änderung",
        _ => "nur mit Betreuung",
    };

    /// <summary>
    /// Unrecognised privilege values show the highest level, administrator.
    /// </summary>
    private static string Privileges(string value) => value switch
    {
        "none" => "keine",
        "standard_user" => "normales Benutzerkonto",
        _ => "Administrator",
    };
}
