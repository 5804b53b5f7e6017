/*
 * This WPF window runs the remote diagnosis flow from one local scan: pair with a server, describe
 * the problem, review the final JSON, give consent, upload, then follow the case, send feedback or
 * delete it. All pairing, preview, case and feedback state lives in the session. Rebuild pushes
 * the form inputs into session.Prepare, and Render copies session state back into texts,
 * visibility and enabled flags. Network calls run through Work, which allows one operation at a
 * time, re-renders afterwards and re-arms the one-shot poll timer. The rendering and working flags
 * stop change handlers fired by Render's own writes from rebuilding or invalidating state.
 */
using System.IO;
using System.Text;
using DriverPilot.RemoteDiagnosis;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DriverPilot;

public sealed class RemoteDiagnosisWindow : Window
{
    /// <summary>
    /// Holds all remote state; the window keeps only UI flags and reads everything else back from
    /// the session in Render.
    /// </summary>
    private readonly RemoteDiagnosisSession session;
    /// <summary>
    /// When null, Rebuild skips Prepare and the preview box shows a hint to run a fresh scan
    /// instead.
    /// </summary>
    private readonly RemoteScan? scan;
    /// <summary>
    /// Used as a one-shot timer: every Tick stops it first, and SchedulePoll starts it again after
    /// each Work.
    /// </summary>
    private readonly DispatcherTimer poll = new();
    /// <summary>
    /// Supplies a value in [0, 1) to session.NextPoll on each reschedule.
    /// </summary>
    private readonly Random jitter = new();
    /// <summary>
    /// True while a Work action runs; Work ignores new calls and Render disables the inputs during
    /// that time.
    /// </summary>
    private bool working;
    /// <summary>
    /// True during Render, so handlers raised by Render's own property writes do not rebuild or
    /// invalidate the session.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Set by the Closed handler; async continuations check it before touching the UI or
    /// rebuilding.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Non-null only while an upload runs; Render shows the cancel button only then.
    /// </summary>
    private CancellationTokenSource? uploadCancellation;
    /// <summary>
    /// Takes the text to store and returns null when the user cancels; defaults to SaveFile and can
    /// be replaced through the constructor.
    /// </summary>
    private readonly Func<string, bool?> save;
    /// <summary>
    /// Text shown in the status line while working is true.
    /// </summary>
    private string operation = "";
    private readonly TextBlock accessStatus = Note();
    private readonly TextBlock caseStatus = Note();
    private readonly TextBlock status = Note();
    private readonly TextBlock disclosure = Note();
    private readonly TextBlock previewStage = Note();
    private readonly TextBox server = Input();
    private readonly TextBox description = Input(true, 90);
    private readonly TextBox steps = Input(true, 70);
    private readonly TextBox gameBuild = Input();
    private readonly TextBox feedbackNote = Input(true, 60);
    private readonly PasswordBox invitation = new() { Padding = new Thickness(10), FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
    private readonly ComboBox category = Choice(RemoteReportBuilder.Categories.Select(RemoteText.Category));
    /// <summary>
    /// Index 2 is the third label, so both combo boxes start on the last entry.
    /// </summary>
    private readonly ComboBox scope = Choice(ScopeLabels, 2);
    private readonly ComboBox addons = Choice(AddonLabels, 2);
    private readonly ComboBox outcome = Choice(OutcomeLabels, 1);
    private readonly CheckBox wow = new() { Content = Label("Angaben zu World of Warcraft mitsenden") };
    private readonly CheckBox externalAi = new();
    private readonly CheckBox consent = new();
    private readonly TextBox notice = ReadOnly(110, false);
    private readonly TextBox preview = ReadOnly(230, true);
    private readonly TextBox result = ReadOnly(280, false);
    private readonly Button pair = new() { Content = "Verbinden" };
    private readonly Button unpair = new() { Content = "Zugang entfernen" };
    private readonly Button review = new() { Content = "1 · Endgültiges JSON vorbereiten" };
    private readonly Button cancelUpload = new() { Content = "Upload abbrechen" };
    private readonly Button send = new() { Content = "Genau dieses JSON jetzt senden", Background = new SolidColorBrush(Color.FromRgb(54, 107, 232)) };
    private readonly Button export = new() { Content = "Vorschau lokal speichern …" };
    private readonly TextBox feedbackPreview = ReadOnly(130, true);
    private readonly TextBlock feedbackDisclosure = Note();
    private readonly Button feedbackReview = new() { Content = "Rückmeldung prüfen (noch nicht senden)" };
    private readonly Button refresh = new() { Content = "Aktualisieren" };
    private readonly Button feedback = new() { Content = "Rückmeldung senden" };
    private readonly Button delete = new() { Content = "Fall auf dem Server löschen" };
    private readonly StackPanel pairingPanel = new();
    private readonly StackPanel reportPanel = new();
    private readonly StackPanel wowPanel = new();
    private readonly StackPanel casePanel = new();
    private readonly StackPanel feedbackPanel = new();
    /// <summary>
    /// Same order and length as OutcomeLabels: the feedback handlers index this array with
    /// outcome.SelectedIndex.
    /// </summary>
    private static readonly string[] Outcomes = ["improved", "unchanged", "worse", "not_tried"];
    private static readonly string[] OutcomeLabels = ["Besser geworden", "Unverändert", "Schlechter geworden", "Noch nicht ausprobiert"];
    /// <summary>
    /// Rebuild maps the selected index of this list and AddonLabels straight into
    /// RemoteReportBuilder.ProblemScopes and AddonTests, so their orders must stay aligned.
    /// </summary>
    private static readonly string[] ScopeLabels = ["Nur in WoW", "Auch in anderen Programmen", "Weiß ich nicht"];
    private static readonly string[] AddonLabels = ["Ja, ohne Addons getestet", "Nein", "Weiß ich nicht"];

    /// <summary>
    /// Builds the default session with a file state store, DPAPI protection, a new API client per
    /// server origin, the UTC clock, the embedded contract rules and the app version.
    /// </summary>
    public RemoteDiagnosisWindow(RemoteScan scan) : this(new RemoteDiagnosisSession(new FileRemoteStateStore(), new DpapiProtector(), origin => new RemoteApiClient(RemoteApiClient.CreateHandler(), origin, AppVersion, ContractRules.Embedded), () => DateTimeOffset.UtcNow, ContractRules.Embedded, AppVersion), scan)
    {
    }

    /// <summary>
    /// Builds the layout in code, registers control names, wires handlers and renders once; a
    /// custom save delegate replaces the file dialog used for export.
    /// </summary>
    public RemoteDiagnosisWindow(RemoteDiagnosisSession session, RemoteScan scan, Func<string, bool?>? save = null)
    {
        this.session = session;
        this.scan = scan;
        this.save = save ?? SaveFile;
        Title = "DriverPilot · Hilfe von Jonas";
        Width = 1000;
        Height = 940;
        MinWidth = 760;
        MinHeight = 620;
        // FitMonitor needs a window handle, so it waits for SourceInitialized; after a DPI change
        // it is queued on the dispatcher and runs once the change has been handled.
        SourceInitialized += (_, _) => FitMonitor();
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(FitMonitor));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(11, 20, 35));
        // RegisterName below needs a name scope on this window.
        NameScope.SetNameScope(this, new NameScope());

        var root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
        Content = root;
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The footer is docked first, so the scroll viewer added last fills the remaining space
        // and the buttons stay visible.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => Close();
        // The consent checkbox sits in the footer next to the send buttons; its label is set
        // further down.
        footer.Children.Add(consent);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(review);
        actions.Children.Add(send);
        footer.Children.Add(actions);
        var tools = new WrapPanel();
        tools.Children.Add(export);
        tools.Children.Add(cancelUpload);
        tools.Children.Add(close);
        footer.Children.Add(status);
        footer.Children.Add(tools);

        var body = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(new TextBlock { Text = "Hilfe von Jonas", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(Note("Du kannst Jonas einen datensparsamen Diagnosebericht schicken. Er prüft ihn und gibt Empfehlungen frei, die hier erscheinen. Nichts wird automatisch gesendet, DriverPilot führt keine Empfehlung selbst aus, und die lokale Diagnose funktioniert weiter ohne Server."));
        body.Children.Add(Heading("1 · Zugang"));
        body.Children.Add(accessStatus);
        pairingPanel.Children.Add(Label("Serveradresse (von Jonas, beginnt mit https://)"));
        pairingPanel.Children.Add(server);
        pairingPanel.Children.Add(Label("Einladungscode (einmalig, 24 Stunden gültig)"));
        pairingPanel.Children.Add(invitation);
        pairingPanel.Children.Add(pair);
        body.Children.Add(pairingPanel);
        body.Children.Add(unpair);
        body.Children.Add(reportPanel);
        reportPanel.Children.Add(Heading("2 · Problem beschreiben"));
        reportPanel.Children.Add(Label("Art des Problems"));
        reportPanel.Children.Add(category);
        reportPanel.Children.Add(Label("Was passiert? (Pflicht, höchstens 2000 Zeichen, bitte ohne Namen, Pfade, Adressen oder Passwörter)"));
        reportPanel.Children.Add(description);
        reportPanel.Children.Add(Label("Wie lässt es sich auslösen? (optional)"));
        reportPanel.Children.Add(steps);
        reportPanel.Children.Add(wow);
        wowPanel.Children.Add(Label("Spielversion, zum Beispiel 11.2.5 (optional)"));
        wowPanel.Children.Add(gameBuild);
        wowPanel.Children.Add(Label("Tritt das Problem nur in WoW auf?"));
        wowPanel.Children.Add(scope);
        wowPanel.Children.Add(Label("Schon ohne Addons getestet?"));
        wowPanel.Children.Add(addons);
        reportPanel.Children.Add(wowPanel);
        reportPanel.Children.Add(Heading("3 · Prüfen und zustimmen"));
        reportPanel.Children.Add(Label("Datenschutzhinweis des Servers"));
        reportPanel.Children.Add(notice);
        reportPanel.Children.Add(disclosure);
        externalAi.Content = Label("Zusätzlich erlauben: Eine externe KI darf einen Entwurf erstellen, den Jonas prüft. Ohne Haken bearbeitet nur Jonas den Bericht.");
        consent.Content = Label("Ich habe Entwurf und Datenschutzhinweis geprüft. Meine Zustimmung für diesen Bericht vorbereiten; noch nichts senden.");
        reportPanel.Children.Add(externalAi);
        reportPanel.Children.Add(previewStage);
        reportPanel.Children.Add(preview);
        body.Children.Add(casePanel);
        casePanel.Children.Add(Heading("4 · Dein Fall"));
        casePanel.Children.Add(caseStatus);
        casePanel.Children.Add(result);
        var caseActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        caseActions.Children.Add(refresh);
        caseActions.Children.Add(delete);
        casePanel.Children.Add(caseActions);
        feedbackPanel.Children.Add(Label("Rückmeldung: Wie ist es nach den Empfehlungen?"));
        feedbackPanel.Children.Add(outcome);
        feedbackPanel.Children.Add(Label("Notiz (optional)"));
        feedbackPanel.Children.Add(feedbackNote);
        feedbackPanel.Children.Add(feedbackReview);
        feedbackPanel.Children.Add(feedbackDisclosure);
        feedbackPanel.Children.Add(feedbackPreview);
        feedbackPanel.Children.Add(feedback);
        casePanel.Children.Add(feedbackPanel);

        // Each control is registered under a fixed name so it can be looked up by name, for
        // example with FindName.
        foreach (var (name, element) in new (string, FrameworkElement)[]
        {
            ("RemoteServer", server), ("RemoteInvitation", invitation), ("RemotePair", pair), ("RemoteUnpair", unpair),
            ("RemoteCategory", category), ("RemoteDescription", description), ("RemoteSteps", steps), ("RemoteNotice", notice),
            ("RemotePreview", preview), ("RemoteExternalAi", externalAi), ("RemoteConsent", consent), ("RemoteSend", send),
            ("RemoteFeedbackReview", feedbackReview), ("RemoteFeedbackPreview", feedbackPreview), ("RemoteFeedbackNote", feedbackNote),
            ("RemoteReview", review), ("RemoteDisclosure", disclosure), ("RemotePreviewStage", previewStage), ("RemoteCancelUpload", cancelUpload),
            ("RemoteWow", wow), ("RemoteGameBuild", gameBuild), ("RemoteScope", scope), ("RemoteAddons", addons), ("RemoteExport", export),
            ("RemoteResult", result), ("RemoteRefresh", refresh), ("RemoteDelete", delete), ("RemoteFeedback", feedback),
            ("RemoteStatus", status), ("RemoteCaseStatus", caseStatus)
        })
            RegisterName(name, element);

        // Every change to report input calls Rebuild, which prepares a new draft and clears
        // consent, so a final preview never outlives the inputs it was built from.
        description.TextChanged += (_, _) => Rebuild();
        steps.TextChanged += (_, _) => Rebuild();
        gameBuild.TextChanged += (_, _) => Rebuild();
        category.SelectionChanged += (_, _) => Rebuild();
        scope.SelectionChanged += (_, _) => Rebuild();
        addons.SelectionChanged += (_, _) => Rebuild();
        wow.Checked += (_, _) => Rebuild();
        wow.Unchecked += (_, _) => Rebuild();
        externalAi.Checked += (_, _) => Rebuild();
        externalAi.Unchecked += (_, _) => Rebuild();
        // Checking consent changes no session state; it only enables Review through Render.
        consent.Checked += (_, _) => Render();
        consent.Unchecked += (_, _) =>
        {
            // When the user unchecks consent, the draft is rebuilt and any final preview is
            // discarded; if Render or a running Work cleared it, only the controls are refreshed.
            if (!rendering && !working) Rebuild();
            else Render();
        };
        // A new server address invalidates the session and withdraws consent, unless the text was
        // set while rendering or working.
        server.TextChanged += (_, _) =>
        {
            if (rendering || working) return;
            session.Invalidate();
            consent.IsChecked = false;
            Render();
        };
        // On successful pairing the invitation code is cleared and the privacy notice is loaded.
        // Rebuild runs only after Work finishes, because it returns early while working is true.
        pair.Click += async (_, _) =>
        {
            var connected = false;
            await Work(async () =>
            {
                if (await session.PairAsync(server.Text, invitation.Password))
                {
                    invitation.Clear();
                    connected = await session.LoadCapabilitiesAsync();
                }
            }, "Einladung wird eingelöst / Datenschutzhinweis wird geladen – kein Diagnose-Upload …");
            if (connected && !closed) Rebuild();
        };
        unpair.Click += (_, _) =>
        {
            // Polling stops before access is removed so no scheduled refresh runs against a
            // removed pairing.
            poll.Stop();
            session.Unpair();
            Render();
        };
        review.Click += (_, _) =>
        {
            // Review needs the consent box checked; it turns the draft into the final preview and
            // records the external AI choice.
            if (working || consent.IsChecked != true) return;
            session.Review(externalAi.IsChecked == true);
            Render();
        };
        send.Click += async (_, _) =>
        {
            // Sending is allowed with consent for a new final preview, or without it when an
            // already released upload is being resent unchanged.
            if (working || (consent.IsChecked != true && !session.HasPendingUpload) || !session.CanSend) return;
            using var cancel = new CancellationTokenSource();
            // Stored so the cancel button can reach it; the using declaration disposes it after
            // the finally block has cleared the field.
            uploadCancellation = cancel;
            try { await Work(() => session.SendReviewedAsync(cancel.Token), "Diagnosebericht wird hochgeladen …"); }
            finally
            {
                uploadCancellation = null;
                // Work already rendered while the field was still set, so this second Render is
                // what hides the cancel button again.
                if (!closed) Render();
            }
        };
        cancelUpload.Click += (_, _) => uploadCancellation?.Cancel();
        export.Click += (_, _) =>
        {
            // The save delegate goes to the session, which decides what text is written; Render
            // runs either way so the status text updates.
            if (!working) session.Export(this.save);
            Render();
        };
        refresh.Click += async (_, _) => await Work(() => session.RefreshAsync());
        feedbackReview.Click += (_, _) =>
        {
            if (working) return;
            // Builds the feedback preview from the outcome mapped through Outcomes and the note as
            // typed.
            session.ReviewFeedback(Outcomes[outcome.SelectedIndex], feedbackNote.Text);
            Render();
        };
        feedbackNote.TextChanged += (_, _) =>
        {
            if (rendering || working) return;
            // Editing the note discards the feedback preview, so only a previewed outcome and note
            // can be sent.
            session.InvalidateFeedback();
            Render();
        };
        outcome.SelectionChanged += (_, _) =>
        {
            if (rendering || working) return;
            session.InvalidateFeedback();
            Render();
        };
        feedback.Click += async (_, _) => await Work(async () =>
        {
            // Clearing the note on success happens while working is true, so the note's change
            // handler does not invalidate the feedback again.
            if (await session.SendFeedbackAsync(Outcomes[outcome.SelectedIndex], feedbackNote.Text))
                feedbackNote.Clear();
        });
        delete.Click += async (_, _) =>
        {
            // Nothing is sent unless the user answers Yes.
            if (MessageBox.Show(this, "Bericht, Ergebnis und Rückmeldungen dieses Falls auf dem Server löschen?", "DriverPilot", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await Work(() => session.DeleteCaseAsync());
        };
        Loaded += async (_, _) =>
        {
            var loaded = false;
            await Work(async () =>
            {
                // Without pairing there is nothing to load. With pairing the notice is loaded, and
                // the case is refreshed only if one exists.
                if (!session.Paired) return;
                loaded = await session.LoadCapabilitiesAsync();
                if (session.CaseRef is not null) await session.RefreshAsync();
            });
            // Rebuild must wait until Work has finished, since it does nothing while working is
            // true.
            if (loaded && !closed) Rebuild();
        };
        Closed += (_, _) =>
        {
            closed = true;
            poll.Stop();
            // Cancels a running upload so it does not keep going after the window has closed.
            uploadCancellation?.Cancel();
        };
        poll.Tick += async (_, _) =>
        {
            // Stopping first makes each tick act once; Work reschedules through SchedulePoll when
            // it finishes.
            poll.Stop();
            await Work(() =>
            {
                return session.RefreshAsync();
            });
        };
        // First render before Loaded, so every control starts in the state for the current
        // session.
        Render();
    }

    /// <summary>
    /// Three-part assembly version, for example 1.4.2; falls back to 0.0.0 when no version is set.
    /// </summary>
    private static string AppVersion => typeof(RemoteDiagnosisWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private void FitMonitor()
    {
        // Physical monitor coordinates are scaled by the source DPI. DpiChanged handles monitor moves.
        var work = WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        // Example: a working area of 2560×1400 physical pixels at scale 1.5 gives 1706.7×933.3
        // units, so the default height of 940 is clamped to 933.3.
        var dpi = VisualTreeHelper.GetDpi(this);
        FitWorkArea(work.Width / dpi.DpiScaleX, work.Height / dpi.DpiScaleY);
    }

    /// <summary>
    /// Caps the minimum size at the area so it never exceeds the maximum. Example: width 700 gives
    /// MinWidth 700, MaxWidth 700 and Width min(1000, 700) = 700.
    /// </summary>
    private void FitWorkArea(double width, double height)
    {
        MinWidth = Math.Min(760, width);
        MinHeight = Math.Min(620, height);
        MaxWidth = width;
        MaxHeight = height;
        Width = Math.Min(Width, width);
        Height = Math.Min(Height, height);
    }

    /// <summary>
    /// Calls made while another operation runs or after closing are dropped without notice. Any
    /// exception that escapes the action, cancellation included, is passed to
    /// session.ReportUnexpectedFailure instead of reaching the event handler.
    /// </summary>
    private async Task Work(Func<Task> action, string activity = "Verbindung / Statusabfrage – kein Diagnose-Upload …")
    {
        if (working || closed) return;
        poll.Stop();
        operation = activity; working = true; Render();
        try { await action(); }
        catch { session.ReportUnexpectedFailure(); }
        finally
        {
            working = false;
            // After closing, neither rendering nor polling happens.
            if (!closed) { Render(); SchedulePoll(); }
        }
    }

    private void SchedulePoll()
    {
        poll.Stop();
        // NextPoll returns null when no poll is due, and then the timer stays stopped; nothing is
        // scheduled before the window is loaded.
        if (closed || !IsLoaded || session.NextPoll(jitter.NextDouble()) is not { } interval) return;
        poll.Interval = interval;
        poll.Start();
    }

    private void Rebuild()
    {
        // Handlers fired by Render or by a running Work must not replace the prepared report.
        if (rendering || working) return;
        // Selected indices map directly into RemoteReportBuilder's arrays; wow details are
        // included only when that box is checked.
        if (scan is not null)
            session.Prepare(scan.Snapshot, scan.ScanId, scan.ScannedAt, new SymptomInput(
                RemoteReportBuilder.Categories[category.SelectedIndex], description.Text, steps.Text,
                wow.IsChecked == true ? new WowInput(gameBuild.Text, RemoteReportBuilder.ProblemScopes[scope.SelectedIndex], RemoteReportBuilder.AddonTests[addons.SelectedIndex]) : null));
        // Any new draft withdraws consent, so a final preview needs a fresh check and Review.
        consent.IsChecked = false;
        Render();
    }

    /// <summary>
    /// Copies session state into the controls and only reads it. The try/finally resets rendering
    /// even if a getter throws.
    /// </summary>
    private void Render()
    {
        rendering = true;
        try
        {
        var paired = session.Paired;
        accessStatus.Text = paired ? $"Verbunden mit {session.ServerHost}." : "Noch nicht verbunden. Jonas schickt dir Serveradresse und Einladungscode auf einem sicheren Weg.";
        pairingPanel.Visibility = Visible(!paired);
        unpair.Visibility = Visible(paired);
        wowPanel.Visibility = Visible(wow.IsChecked == true);
        // The notice text comes from the server capabilities; until they load, one of two hints
        // shows, depending on pairing.
        notice.Text = session.Capabilities?.PrivacyNotice.Text ?? (paired ? "Der Datenschutzhinweis konnte noch nicht geladen werden. Ohne ihn wird nichts gesendet." : "Nach dem Verbinden erscheint hier der Datenschutzhinweis des Servers. Ohne Verbindung lässt sich die Vorschau nur lokal speichern.");
        disclosure.Text = session.Disclosure;
        preview.Text = session.Preview ?? (scan is null ? "Für einen neuen Bericht zuerst den Dialog schließen und 'Jetzt prüfen' ausführen. Der Scan darf höchstens 15 Minuten alt sein." : session.HasPendingUpload ? "Der Bericht wurde bereits zum Senden freigegeben und wird unverändert erneut gesendet." : "Noch keine gültige Vorschau.");
        externalAi.Visibility = Visible(session.Capabilities?.ExternalAiOffered == true);
        // With no preview there is nothing to consent to, so the box is cleared.
        if (session.Preview is null) consent.IsChecked = false;
        previewStage.Text = session.HasFinalPreview
            ? "ENDGÜLTIGES JSON · einschließlich Zustimmung, UTC-Zeitpunkt und KI-Wahl. Bitte vollständig prüfen. Nur der separate Senden-Klick überträgt genau diese UTF-8-Bytes."
            : "ENTWURF · nicht sendbar (consent: null). Erst Angaben und Hinweis prüfen, Zustimmung ankreuzen und vorbereiten; danach vollständiges JSON prüfen und separat senden.";
        send.Content = session.HasPendingUpload ? "Unverändert erneut senden" : "Genau dieses JSON jetzt senden";
        // Send needs an idle window, session.CanSend, and either consent or a pending upload to
        // resend.
        send.IsEnabled = !working && session.CanSend && (consent.IsChecked == true || session.HasPendingUpload);
        export.IsEnabled = !working && session.Preview is not null;
        // Review is offered only when paired, with the notice loaded, a draft present, no final
        // preview yet and consent checked.
        review.IsEnabled = !working && session.Paired && session.Capabilities is not null && session.Preview is not null && !session.HasFinalPreview && consent.IsChecked == true;
        cancelUpload.Visibility = Visible(uploadCancellation is not null);
        // Cancelling only makes sense while the upload's Work is still running.
        cancelUpload.IsEnabled = working;
        // All editable inputs are locked during an operation so the draft cannot change under a
        // running call.
        foreach (var control in new UIElement[] { description, steps, gameBuild, category, scope, addons, wow, externalAi, consent, server, invitation, unpair, outcome, feedbackNote })
            control.IsEnabled = !working;
        pair.IsEnabled = !working; refresh.IsEnabled = !working; delete.IsEnabled = !working;
        var caseRef = session.CaseRef; casePanel.Visibility = Visible(paired && caseRef is not null);
        // The status line adds a warning when the case belongs to an older scan than the one this
        // window holds.
        var result = session.Case?.Result; caseStatus.Text = caseRef is null ? "" : $"Gesendeter Scan vom {Local(caseRef.ScannedAt)} · wird am {Local(caseRef.ExpiresAt)} gelöscht.{(session.IsCaseForOlderScan(scan?.ScannedAt) ? "\nAchtung: Es gibt inzwischen einen neueren lokalen Scan. Dieses Ergebnis gehört zum älteren Scan." : "")}";
        this.result.Text = result is not null && caseRef is not null ? RemoteText.Result(result, caseRef.ScannedAt) : "Noch kein freigegebenes Ergebnis.";
        // Feedback is offered only once a released result exists.
        feedbackPanel.Visibility = Visible(result is not null);
        // Sending feedback needs a feedback preview built by feedbackReview.
        feedback.IsEnabled = !working && session.CanReviewFeedback && session.FeedbackPreview is not null;
        feedbackReview.IsEnabled = !working && session.CanReviewFeedback;
        feedbackPreview.Text = session.FeedbackPreview ?? "Noch keine endgültige Rückmeldung. Erst prüfen, dann separat senden.";
        feedbackDisclosure.Text = $"Empfänger: POST {session.FeedbackEndpoint}\nGenau dieses JSON wird gesendet: Ergebnis (outcome), optionale Notiz (note), angezeigte Ergebnisrevision (result_revision). Gleicher HTTPS-/Token-Transport und Aufbewahrung wie beim Fall. Kein erneuter Diagnosebericht.";
        status.Text = working ? operation : session.Status;
        }
        finally { rendering = false; }
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Parses a contract timestamp and shows it in local time as day.month.year hours:minutes.
    /// </summary>
    private static string Local(string timestamp) => ContractFormat.ParseTimestamp(timestamp).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Note, Label, Heading, Input and ReadOnly are small factories that give the controls a shared
    /// look; Input sets scrolling and wrapping only for multiline boxes.
    /// </summary>
    private static TextBlock Note(string text = "") => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromRgb(190, 205, 225)),
        Margin = new Thickness(0, 0, 0, 10)
    };
    private static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 10) };
    private static TextBox Input(bool multiline = false, double height = double.NaN) => new()
    {
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        Height = height,
        Padding = new Thickness(8),
        FontSize = 13,
        Margin = new Thickness(0, 0, 0, 10),
        VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
    };
    private static TextBox ReadOnly(double height, bool monospace) => new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        Height = height,
        Padding = new Thickness(8),
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 10),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new FontFamily(monospace ? "Consolas" : "Segoe UI")
    };
    /// <summary>
    /// Copies the labels into a list and picks the style from the RemoteChoice resource by a
    /// dynamic reference, so the style can be defined or replaced after creation.
    /// </summary>
    private static ComboBox Choice(IEnumerable<string> labels, int selected = 0)
    {
        var box = new ComboBox
        {
            ItemsSource = labels.ToList(),
            SelectedIndex = selected,
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 320
        };
        box.SetResourceReference(FrameworkElement.StyleProperty, "RemoteChoice");
        return box;
    }
    /// <summary>
    /// Default save delegate: returns null if the dialog is cancelled, otherwise writes the text as
    /// UTF-8 without a byte order mark and returns true.
    /// </summary>
    private static bool? SaveFile(string text)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Vorschau des Diagnoseberichts lokal speichern",
            FileName = "DriverPilot-Diagnosebericht.json",
            DefaultExt = ".json",
            Filter = "JSON-Datei (*.json)|*.json",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true) return null;
        File.WriteAllText(dialog.FileName, text, new UTF8Encoding(false));
        return true;
    }
}
