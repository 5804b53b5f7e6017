/*
 * Runs page switching, the device scan and the driver-update search for the main window. Scan
 * reads an inventory from a PowerShell script and compares it with the previous snapshot to log
 * version changes and observation growth. It updates notification bookkeeping in preferences,
 * saves everything through Store and then renders the overview. The busy flag, snapshot and
 * reportScanAt are shared: the system report and remote diagnosis dialogs read the freshness stamp
 * that only a successful Scan sets. Scan returns early while either dialog is open or another scan
 * is running.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WinForms=System.Windows.Forms;
namespace DriverPilot;
public partial class MainWindow
{
 void Navigate(object sender,RoutedEventArgs e){
  // The button Tag holds the page index as text, and int.Parse throws if it is not numeric. The
  // eight fixed pages come first, so index 8 is extraPages[0]. The titles and subtitles arrays
  // have twelve entries that must stay in the same order as this page list.
  var target=int.Parse((string)((Button)sender).Tag);var pages=new FrameworkElement[]{Overview,HardwarePage,IssuesPage,UpdatesPage,AiPage,HistoryPage,SettingsPage,ManufacturersPage}.Concat(extraPages).ToArray();
  for(int i=0;i<pages.Length;i++)pages[i].Visibility=i==target?Visibility.Visible:Visibility.Collapsed;
  var titles=new[]{"Dein System im Blick","Hardware & Treiber","Probleme & Hinweise","Treiberupdates","Dein Codex-Assistent","Was sich geändert hat","Deine Einstellungen","Hersteller & Firmware","Nach Update beobachten","Wiederherstellung","Wartung & Sperren","KI-Aktionsprotokoll"};
  var subtitles=new[]{"Hardware, Treiber und Windows-Meldungen an einem Ort.","Aktuell erkannte Geräte und installierte Treiberversionen.","Windows-Befunde verstehen und gezielt verfolgen.","Passende Pakete suchen. Stabilität vor Versionsnummern.","Befunde erklären lassen und nächste Schritte abwägen.","Lokale Prüfungen und Wartung nachvollziehen.","Deine Regeln gelten auch im Hintergrund.","Offizielle Quellen für Treiber, BIOS und SSD-Firmware.","Zusätzliche Befunde nach einem Versionswechsel.","Sicherungen und unterstützte manuelle Rückwege.","Zeitfenster, Aktivitätsschutz und Ausnahmen.","Werkzeugaufrufe und ihre tatsächlichen Ergebnisse."};
  // Pages 8 and above are refreshed through RefreshExtra before their title is set, and History
  // (5) and Updates (3) reload their own data each time they are shown.
  if(target>=8)RefreshExtra(target);PageTitle.Text=titles[target];PageSubtitle.Text=subtitles[target];if(target==5)RefreshHistory();if(target==3)RefreshWorker();}
 async void ScanClick(object sender,RoutedEventArgs e)=>await Scan();
 void SystemReportClick(object sender,RoutedEventArgs e)
 {
  // The report opens only when no scan is running and IsFresh accepts the snapshot's timestamp at
  // the current UTC time.
  if(busy||!SystemReportSession.IsFresh(snapshot,reportScanAt,DateTimeOffset.UtcNow))
  {
   StatusLine.Text="Für den Systembericht zuerst erfolgreich 'Jetzt prüfen' ausführen (maximal 15 Minuten alt).";
   return;
  }
  try
  {
   // reportWindow stays set while the modal dialog is open so Scan can refuse to run. The finally
   // block clears it even if the dialog throws.
   reportWindow=new(snapshot!,reportScanAt!.Value,reportContext.SummaryFor(snapshot!,DateTimeOffset.UtcNow)) {Owner=this};reportWindow.ShowDialog();
  }
  finally
  {
   reportWindow=null;
  }
 }
 void RemoteDiagnosisClick(object sender,RoutedEventArgs e)
 {
  if(busy){StatusLine.Text="Bitte warten, bis die laufende Prüfung abgeschlossen ist.";return;}
  // Remote diagnosis still opens without a fresh scan, but it then receives null instead of a
  // RemoteScan.
  var hasReport=SystemReportSession.IsFresh(snapshot,reportScanAt,DateTimeOffset.UtcNow);try{remoteWindow=new(hasReport?new RemoteScan(snapshot!,reportScanId,reportScanAt!.Value):null){Owner=this};remoteWindow.ShowDialog();}finally{remoteWindow=null;}
 }
 /// <summary>
 /// The startup scan passes manual as true, so it is logged as a system check just like a button
 /// press.
 /// </summary>
 public async Task InitializeAsync(){await Scan(true);RefreshWorker();}
 async Task Scan(bool manual=true){
  // Clearing reportScanAt here keeps the report disabled until this scan succeeds. The generation
  // from BeginScan is handed back to CompleteScan.
  if(busy||reportWindow is not null||remoteWindow is not null)return;busy=true;reportScanAt=null;SystemReportButton.IsEnabled=false;ScanButton.IsEnabled=false;StatusLine.Text="Geräte und Windows-Ereignisse werden geprüft …";var generation=reportContext.BeginScan();
  ManufacturerList.ItemsSource=null;ManufacturerStatus.Text="Für diesen Scan noch keine Herstellerprüfung abgeschlossen.";
  // Versions are matched by device Id. A device with no previous entry is not logged as changed.
  try{var next=SnapshotData.Parse(await PowerShell.Run("Inventory",180));if(snapshot is not null){var old=SnapshotData.PreviousVersions(snapshot);foreach(var d in next.Devices){if(old.TryGetValue(d.Id,out var version)&&version!=d.Version)Store.Log("Treiber geändert",$"{d.Name}: {version} → {d.Version}");}}
    // previousEvidence holds each observation's evidence count before Compare, keyed by (Id,
    // DetectedAt). A missing key counts as 0. For example, a count rising from 2 to 3, or a new
    // observation with one entry, is logged and may trigger a balloon.
    var previousObservations=Store.Read<List<Observation>>("observations.json")??new();var previousEvidence=previousObservations.ToDictionary(o=>(o.Id,o.DetectedAt),o=>o.Evidence.Count);var observations=Stability.Compare(snapshot,next,previousObservations,DateTime.Now);Store.Save("observations.json",observations);foreach(var observation in observations.Where(o=>o.Evidence.Count>previousEvidence.GetValueOrDefault((o.Id,o.DetectedAt))))Store.Log("Nach Treiberwechsel",$"{observation.Device}: zusätzliche Befunde während der Beobachtung. Kein Ursachenbeweis.");if(preferences.Notify)foreach(var o in observations.Where(o=>o.Evidence.Count>previousEvidence.GetValueOrDefault((o.Id,o.DetectedAt))))tray.ShowBalloonTip(8000,"DriverPilot · Nachbeobachtung",o.Device+": Zusätzliche Befunde nach dem Versionswechsel. Details unter Nach Update beobachten; Zusammenhang noch ungeklärt.",WinForms.ToolTipIcon.Warning);if(extraPages[0].Visibility==Visibility.Visible)RefreshExtra(8);
    // The snapshot is replaced only after Compare has used the old one.
    snapshot=next;Store.Save("snapshot.json",snapshot);
    foreach(var finding in next.Findings)
    {
     // Add returns true only the first time a key is seen, so each finding is logged once while it
     // stays present.
     if(preferences.SeenEvents.Add(finding.Key))Store.Log("Befund",finding.Title+": "+finding.Detail);
     if(preferences.Notify&&Rules.ShouldNotify(finding,preferences)){tray.ShowBalloonTip(8000,"DriverPilot · "+finding.Title,finding.Detail.Length>240?finding.Detail[..240]:finding.Detail,WinForms.ToolTipIcon.Warning);preferences.Notified.Add(finding.Key);}
    }
    // Keys of findings that have vanished are dropped, except Notified keys starting with
    // "maintenance:". A finding that disappears and later returns is therefore logged again.
    var current=next.Findings.Select(f=>f.Key).ToHashSet();preferences.Notified.RemoveWhere(k=>!k.StartsWith("maintenance:")&&!current.Contains(k));preferences.SeenEvents.IntersectWith(current);
    Store.Save("preferences.json",preferences);RenderSnapshot();if(manual)Store.Log("Systemprüfung",$"{next.Devices.Count} Geräte, {next.Findings.Count} Hinweise.");StatusLine.Text="Letzte Prüfung: "+DateTime.Now.ToString("HH:mm")+" · "+(next.Warnings.Count==0?"Gerätestatus und Ereignisse gelesen.":string.Join(" · ",next.Warnings));
    // The freshness stamp and a new scan id are set only on success. After an exception
    // reportScanAt stays null, and the finally block keeps the report button disabled.
    reportScanAt=DateTimeOffset.UtcNow;reportScanId=Guid.NewGuid();reportContext.CompleteScan(generation,snapshot!,reportScanAt.Value);
   }catch(Exception x){StatusLine.Text="Prüfung fehlgeschlagen: "+x.Message;Store.Log("Prüffehler",x.Message);}
  finally{busy=false;ScanButton.IsEnabled=true;SystemReportButton.IsEnabled=SystemReportSession.IsFresh(snapshot,reportScanAt,DateTimeOffset.UtcNow);}
 }
 /// <summary>
 /// Ignored findings are left out of both the counts and the list. Anything whose severity is not
 /// "Info" counts as actionable. Scan warnings override the health title.
 /// </summary>
 void RenderSnapshot(){if(snapshot is null)return;DeviceCount.Text=snapshot.Devices.Count.ToString();var visible=snapshot.Findings.Where(f=>!preferences.Ignored.Contains(f.Key)).ToList();var actionableCount=visible.Count(f=>f.Severity!="Info");IssueCount.Text=actionableCount.ToString();HealthTitle.Text=actionableCount==0?"Keine akuten Gerätewarnungen erkannt":$"{actionableCount} Befunde verdienen einen Blick";if(snapshot.Warnings.Count>0)HealthTitle.Text="Prüfung teilweise eingeschränkt";
  HealthDetail.Text=$"{visible.Count(f=>f.Severity=="Info")} zusätzliche Hinweise · "+(snapshot.Warnings.Count>0?"Prüfung teilweise eingeschränkt. Details unten.":"Windows-Gerätestatus und ausgewählte Ereignisse geprüft. Keine Aussage über vollständige Systemstabilität.");
  HardwareSummary.Text=snapshot.Cpu+"\n"+string.Join(" · ",snapshot.Devices.Where(d=>d.Class.Equals("Display",StringComparison.OrdinalIgnoreCase)).Select(d=>d.Name))+"\n"+snapshot.Board+" · "+snapshot.RamGB+" GB RAM\n"+snapshot.Windows;FilterDevices();FindingsList.ItemsSource=visible;}
 /// <summary>
 /// An empty filter shows every device. Otherwise the term is matched case-insensitively against
 /// name, provider, version and class joined with spaces.
 /// </summary>
 void FilterChanged(object sender,TextChangedEventArgs e)=>FilterDevices();void FilterDevices(){if(snapshot is null||DeviceGrid is null)return;string term=DeviceFilter.Text.Trim();DeviceGrid.ItemsSource=snapshot.Devices.Where(d=>term.Length==0||$"{d.Name} {d.Provider} {d.Version} {d.Class}".Contains(term,StringComparison.OrdinalIgnoreCase)).ToList();}
 /// <summary>
 /// Marking a finding as known is saved at once, then the view is re-rendered so the counts drop.
 /// </summary>
 void IgnoreClick(object sender,RoutedEventArgs e){if(FindingsList.SelectedItem is Finding f){preferences.Ignored.Add(f.Key);Store.Save("preferences.json",preferences);Store.Log("Als bekannt markiert",f.Title);RenderSnapshot();}}
 void ResetIgnoredClick(object sender,RoutedEventArgs e){preferences.Ignored.Clear();Store.Save("preferences.json",preferences);RenderSnapshot();}
 /// <summary>
 /// updateBusy blocks overlapping searches until the finally block resets it.
 /// </summary>
 async void UpdatesClick(object sender,RoutedEventArgs e)=>await SearchUpdates();async Task SearchUpdates(){if(updateBusy)return;updateBusy=true;UpdateButton.IsEnabled=false;UpdateStatus.Text="Windows Update sucht passende Treiberpakete …";
  // A null result from deserialization becomes an empty list, so the grid is cleared rather than
  // left stale.
  try{var raw=await PowerShell.Run("Updates",600);var rows=JsonSerializer.Deserialize<List<UpdateRow>>(raw,Store.Json)??new();UpdateGrid.ItemsSource=rows;lastUpdates=DateTime.Now;UpdateStatus.Text=$"{rows.Count} Pakete angeboten · geprüft um {lastUpdates:HH:mm}. Noch keine Installation.";Store.Save("updates.json",rows);Store.Log("Updatesuche",$"{rows.Count} Treiberpakete von Windows Update angeboten.");}
  catch(Exception x){lastUpdates=DateTime.Now.AddHours(-23);UpdateStatus.Text="Suche fehlgeschlagen: "+x.Message;Store.Log("Updatesuche fehlgeschlagen",x.Message);}
  finally{updateBusy=false;UpdateButton.IsEnabled=true;}}
}
