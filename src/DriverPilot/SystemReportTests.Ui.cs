/*
 * UI test for the report dialog. It resolves the window type by name, builds a session from a
 * fixture scan whose handlers only record their calls, shows the window and drives controls by
 * their element names. It checks that the preview, export and browser draft match, and that
 * consent is required, cleared by edits and used up by a send. It also checks the oversize
 * fallback and closing, and renders two window sizes to PNG files with bounds checks. The steps
 * build on each other: consent, note edits and the opened counter carry over from one check to the
 * next.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DriverPilot;

public static partial class SystemReportTests
{
    public static async Task<string> RunUi(string outputDirectory)
    {
        // The later cast uses the null-forgiving operator and relies on this lookup having
        // succeeded.
        var observedType = typeof(SystemReport).Assembly.GetType("DriverPilot.SystemReportWindow");
        Check(observedType is not null, "report dialog exists");
        var now = DateTimeOffset.UtcNow;
        var opened = 0; Uri? draft = null; string? saved = null;
        var scan = Fixture();
        var context = new ReportScanContext();
        // The scan is begun, completed and given a manufacturer report under the same id and time,
        // so SummaryFor can return a summary; the report's "private" strings and URL must not
        // reach the preview.
        long first = context.BeginScan();
        context.CompleteScan(first, scan, now);
        context.AcceptManufacturers(first, scan, new ManufacturerReport(now.LocalDateTime, new("private", "", "", [], "", null), [new("private name", "Grafiktreiber", "private", "private", "", "Angebotene Version installiert", "https://private.invalid", "private error", false)]), now);
        // The clock always returns the fixed time; the opener counts calls and keeps the URI, the
        // saver keeps the text, and both report success.
        var session = new SystemReportSession(scan, now, () => now, uri => { opened++; draft = uri; return true; }, text => { saved = text; return true; }, context.SummaryFor(scan, now));
        var window = (Window)Activator.CreateInstance(observedType!, session)!;
        T Find<T>(string name) where T : FrameworkElement => (T)window.FindName(name);
        void Click(string name) => Find<Button>(name).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        try
        {
            window.Show();
            // Awaiting an empty action at ApplicationIdle lets pending layout and binding work
            // finish before anything is inspected.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Two forced, compacting full collections around the finalizer wait run before any
            // assertion; GC.KeepAlive in finally keeps the context reachable until the end.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            // Joins the text of every TextBlock in the visual tree, in tree order.
            var automation = string.Join(" ", VisualDescendants(window).OfType<TextBlock>().Select(t => t.Text));
            Check(automation.Contains("Repository ist derzeit privat") && automation.Contains("GitHub-Konto und Zugriffsrechte sind erforderlich") && !automation.Contains("privat?"), "unambiguous private repository warning");
            Check(opened == 0 && saved is null, "opening dialog has no side effects");
            Check(Find<TextBox>("ReportPreview").Text == session.Report.Text && Find<TextBox>("ReportPreview").IsReadOnly, "read-only preview is exact report");
            Check(Find<TextBox>("ReportPreview").Text.Contains("Graphics: Supported (1)") && !Find<TextBox>("ReportPreview").Text.Contains("private"), "UI includes only bound manufacturer projection");
            Check(!Find<Button>("OpenDraftButton").IsEnabled, "browser action disabled without consent");
            // Consent is set first so the following edit can be seen to clear it.
            Find<TextBox>("ProblemNote").Text = "Bild flackert"; Find<CheckBox>("ShareConsent").IsChecked = true;
            Find<TextBox>("ExpectedNote").Text = "Ruhiges Bild";
            Check(Find<CheckBox>("ShareConsent").IsChecked == false && !Find<Button>("OpenDraftButton").IsEnabled, "UI edit clears consent");
            Click("SaveReportButton"); Check(saved == Find<TextBox>("ReportPreview").Text, "UI export equals displayed preview");
            Find<CheckBox>("ShareConsent").IsChecked = true; Click("OpenDraftButton");
            // Takes the segment after the first "&body=" marker, which must unescape to exactly
            // the exported text.
            Check(opened == 1 && Uri.UnescapeDataString(draft!.Query.Split("&body=", StringSplitOptions.None)[1]) == saved, "UI browser handler uses exact preview");
            Check(!Find<Button>("OpenDraftButton").IsEnabled, "UI clears consumed consent");
            Directory.CreateDirectory(outputDirectory);
            // Default and minimum sizes; each gets bounds checks and a screenshot.
            foreach (var (width, height, file) in new[] { (980.0, 820.0, "system-report-default.png"), (720.0, 650.0, "system-report-minimum.png") })
            {
                window.Width = width; window.Height = height;
                await window.Dispatcher.InvokeAsync(new Action(() => window.UpdateLayout()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                foreach (string name in new[] { "ReportPreview", "ShareConsent", "SaveReportButton", "OpenDraftButton", "CloseReportButton", "ReportStatus" })
                {
                    var element = Find<FrameworkElement>(name);
                    // The element's top-left corner in window coordinates; the check requires the
                    // whole element inside the window's actual size and a nonzero height.
                    var origin = element.TransformToAncestor(window).Transform(new Point());
                    Check(element.ActualHeight > 0 && origin.X >= 0 && origin.Y >= 0 && origin.X + element.ActualWidth <= window.ActualWidth && origin.Y + element.ActualHeight <= window.ActualHeight, "visible control at " + width + ": " + name);
                }
                Check(Find<TextBox>("ReportPreview").ActualHeight >= 110, "usable preview at minimum geometry");
                // The bitmap size truncates the window's actual size at 96 DPI.
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32); bitmap.Render(window);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(outputDirectory, file)); encoder.Save(stream);
            }
            // 990 characters stay under MaxNoteLength, so the report still builds, but each 'ä'
            // becomes six characters when percent-encoded as UTF-8, about 5940 for this note; the
            // opener must not be called again.
            Find<TextBox>("ActualNote").Text = new('ä', 990); Find<CheckBox>("ShareConsent").IsChecked = true; Click("OpenDraftButton");
            Check(opened == 1 && Find<TextBlock>("ReportStatus").Text.Contains("lang"), "UI oversized draft fallback");
            // Even when the draft is too long, export still writes the whole report.
            Click("SaveReportButton"); Check(saved == session.Report.Text, "UI oversized complete export");
            Click("CloseReportButton"); Check(!window.IsVisible, "cancel closes without additional transmission");
        }
        finally { window.Close(); GC.KeepAlive(context); }
        return "PASS: displayed dialog, synthetic handlers, exact preview/export/draft, consent/edit/oversize/cancel, default/minimum geometry and screenshots";
    }

    internal static System.Collections.Generic.IEnumerable<DependencyObject> VisualDescendants(DependencyObject parent)
    {
        // Depth-first pre-order: each child is yielded before its own descendants.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var grandchild in VisualDescendants(child)) yield return grandchild;
        }
    }
}
