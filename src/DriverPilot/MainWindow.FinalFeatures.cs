using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using DriverPilot.Models;
using WinForms=System.Windows.Forms;
namespace DriverPilot;
public partial class MainWindow{
 Snapshot? snapshot;DateTimeOffset? reportScanAt;SystemReportWindow? reportWindow;RemoteDiagnosisWindow? remoteWindow;Guid reportScanId;string transcript="";
 readonly Preferences preferences=Store.Read<Preferences>("preferences.json")??new();readonly CodexClient codex=new();readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromMinutes(2)};readonly WinForms.NotifyIcon tray=new();readonly System.Drawing.Icon trayIcon=AppIcon.CreateTrayIcon();readonly ReportScanContext reportContext=new();string chatPrefix="";bool ready,busy,updateBusy,manufacturerBusy,exit;DateTime lastUpdates=DateTime.MinValue,lastManufacturers=DateTime.MinValue;
 public MainWindow(){
  InitializeComponent();
  Icon=AppIcon.CreateWindowIcon();
  MonitorBox.IsChecked=preferences.Monitor;NotifyBox.IsChecked=preferences.Notify;using var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");StartupBox.IsChecked=key?.GetValue("DriverPilot")is not null;
  tray.Icon=trayIcon;tray.Text="DriverPilot · Stabilität zuerst";tray.Visible=true;var m=new WinForms.ContextMenuStrip();m.Items.Add("DriverPilot öffnen",null,(_,_)=>Dispatcher.Invoke(ShowApp));m.Items.Add("Jetzt prüfen",null,(_,_)=>Dispatcher.Invoke(async()=>await Scan()));m.Items.Add("Beenden",null,(_,_)=>Dispatcher.Invoke(()=>{exit=true;Close();}));tray.ContextMenuStrip=m;tray.DoubleClick+=(_,_)=>Dispatcher.Invoke(ShowApp);Closing+=OnClosing;
  timer.Tick+=async(_,_)=>{if(preferences.Monitor){await Scan(false);if(DateTime.Now-lastUpdates>TimeSpan.FromDays(1))await SearchUpdates();if(DateTime.Now-lastManufacturers>TimeSpan.FromDays(1))await SearchManufacturers();}RefreshWorker();};timer.Start();codex.TextUpdated+=t=>Dispatcher.Invoke(()=>{ChatOutput.Text=chatPrefix+t;ChatOutput.ScrollToEnd();});codex.AccountChanged+=t=>Dispatcher.Invoke(()=>AccountStatus.Text=t);InitializeFeatures();ready=true;
 }

 void ShowApp(){Show();WindowState=WindowState.Normal;Activate();}
 void OnClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(!exit){e.Cancel=true;Hide();return;}timer.Stop();tray.Dispose();trayIcon.Dispose();codex.Dispose();System.Windows.Application.Current.Shutdown();}
 void PreferencesChanged(object sender,RoutedEventArgs e){if(!ready)return;preferences.Monitor=MonitorBox.IsChecked==true;preferences.Notify=NotifyBox.IsChecked==true;Store.Save("preferences.json",preferences);}
 async void ManufacturersClick(object sender,RoutedEventArgs e)=>await SearchManufacturers();async Task SearchManufacturers(){if(manufacturerBusy||busy||reportWindow is not null||snapshot is null)return;var scan=snapshot;var generation=reportContext.Generation;reportContext.ClearManufacturers();manufacturerBusy=true;ManufacturerButton.IsEnabled=false;ManufacturerStatus.Text="Installierte Firmware erfassen und offizielle Herstellerquellen prüfen …";try{var report=await ManufacturerScanner.Scan(scan,false);if(!reportContext.PublishManufacturers(generation,scan,report,DateTimeOffset.UtcNow,accepted=>Store.Save("manufacturers.json",accepted),RenderManufacturers)){ManufacturerStatus.Text="Herstellersuche abgeschlossen, Ergebnis wegen geändertem Systemscan verworfen. Bitte erneut suchen.";return;}var newer=report.Findings.Where(f=>f.Newer).ToList();var fresh=newer.Where(f=>preferences.ManufacturerNotified.Add(f.Device+":"+f.Available)).ToList();if(preferences.Notify&&fresh.Count>0)tray.ShowBalloonTip(8000,"DriverPilot · Herstellerupdates",$"{fresh.Count} neue Versionshinweise. Details unter Hersteller & Firmware. Es wurde nichts installiert.",WinForms.ToolTipIcon.Info);Store.Save("preferences.json",preferences);Store.Log("Herstellersuche",$"{report.Findings.Count} Einträge, {newer.Count} neuere Versionen; Firmware-/BIOS-Prüfung siehe Einzelstatus.");}catch(Exception x){if(!reportContext.IsGenerationCurrent(generation,scan)){ManufacturerStatus.Text="Herstellersuche fehlgeschlagen; Ergebnis wegen geändertem Systemscan verworfen. Bitte erneut suchen.";return;}reportContext.ClearManufacturers();lastManufacturers=DateTime.Now.AddHours(-23);ManufacturerStatus.Text="Herstellersuche fehlgeschlagen: "+x.Message;}finally{manufacturerBusy=false;ManufacturerButton.IsEnabled=true;}}
 void RenderManufacturers(ManufacturerReport? report){if(report is null)return;lastManufacturers=report.CheckedAt;ManufacturerList.ItemsSource=report.Findings.OrderBy(f=>f.Newer?0:f.Status=="Angebotene Version installiert"?1:f.Category=="BIOS / UEFI"?2:f.Category=="SSD-Firmware"?3:4).ToList();ManufacturerStatus.Text=$"Stand {report.CheckedAt:dd.MM.yyyy HH:mm} · {report.Findings.Count(f=>f.Newer)} neuere Version(en) · {report.Findings.Count(f=>f.Available=="Nicht ermittelt"||f.Status=="Versionsvergleich offen"||f.Status=="Im Browser prüfen")} offene Vergleiche";}
 void ManufacturerSourceClick(object sender,RoutedEventArgs e){if((sender as Button)?.Tag is not string url||!ManufacturerScanner.OfficialUrl(url)){StatusLine.Text="Quellenlink ist nicht freigegeben.";return;}try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception x){StatusLine.Text=x.Message;}}
 void StartupChanged(object sender,RoutedEventArgs e){if(!ready)return;try{using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);var exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"DriverPilot","DriverPilot.exe");var command=File.Exists(exe)?exe:Environment.ProcessPath!;if(StartupBox.IsChecked==true)key?.SetValue("DriverPilot","\""+command+"\" --tray");else key?.DeleteValue("DriverPilot",false);}catch(Exception x){StatusLine.Text=x.Message;}}
 async void LoginClick(object sender,RoutedEventArgs e){try{AccountStatus.Text="Anmeldung im Browser abschließen …";await codex.Login();}catch(Exception x){AccountStatus.Text=x.Message;}}
 async void AccountClick(object sender,RoutedEventArgs e){try{AccountStatus.Text=await codex.Account();}catch(Exception x){AccountStatus.Text=x.Message;}}
 async void SendClick(object sender,RoutedEventArgs e){if(snapshot is null||string.IsNullOrWhiteSpace(ChatInput.Text))return;SendButton.IsEnabled=false;var q=ChatInput.Text;chatPrefix=transcript+"Du: "+q+"\n\nCodex: ";ChatOutput.Text=chatPrefix;StatusLine.Text="Codex antwortet …";try{await codex.Ask(q,snapshot);StatusLine.Text="Codex-Antwort vollständig empfangen.";}catch(Exception x){ChatOutput.AppendText("\n\n"+x.Message);StatusLine.Text="Codex-Antwort nicht vollständig abgeschlossen.";}finally{transcript=ChatOutput.Text+"\n\n";if(transcript.Length>200000)transcript=transcript[^200000..];Store.Save("chat.json",transcript);SendButton.IsEnabled=true;}}
 async void SetupClick(object sender,RoutedEventArgs e)=>await Configure(false);
 async void DisableClick(object sender,RoutedEventArgs e)=>await Configure(true);
 async Task Configure(bool disable){try{DriverPilot.Security.PackageTrust.AssertInstalledUpdater(AppContext.BaseDirectory);var script=Path.Combine(AppContext.BaseDirectory,"Setup.ps1");if(!File.Exists(script))throw new Exception("Setup.ps1 fehlt im Programmordner.");var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Environment.GetFolderPath(Environment.SpecialFolder.System)};start.Arguments="-NoProfile -ExecutionPolicy Bypass -File \""+script+"\""+(disable?" -Disable":"");using var p=Process.Start(start);await p!.WaitForExitAsync();if(p.ExitCode!=0)throw new Exception("Windows-Einrichtung wurde nicht abgeschlossen (Code "+p.ExitCode+").");Store.Log("Automatik",disable?"Wartungsauftrag deaktiviert.":"Geschützte Installation und Wartungsauftrag eingerichtet.");if(!disable){ready=false;StartupBox.IsChecked=true;ready=true;}StatusLine.Text=disable?"Update-Automatik deaktiviert.":"Update-Automatik eingerichtet. Suche alle 30 Minuten; Installation im gewählten Zeitfenster.";RefreshWorker();}catch(Exception x){StatusLine.Text="Einrichtung: "+x.Message;}}
 async void RefreshWorker(){try{var state=await PowerShell.Script("$t=Get-ScheduledTask -TaskName 'DriverPilot Maintenance' -ErrorAction SilentlyContinue; if($t){[string]$t.State}else{'Missing'}",15);AutoStatus.Text=state=="Missing"?"Nicht eingerichtet":state=="Disabled"?"Deaktiviert":"Eingerichtet";
   var result=Path.Combine(Store.Shared,"maintenance.json");if(File.Exists(result)){using var doc=JsonDocument.Parse(File.ReadAllText(result));WorkerStatus.Text=doc.RootElement.GetProperty("Status").GetString();var text=WorkerStatus.Text??"";var key="maintenance:"+doc.RootElement.GetProperty("Time").GetString()+":"+text;if(preferences.Notify&&(text.Contains("Neustart")||text.Contains("fehler",StringComparison.OrdinalIgnoreCase)||text.Contains("gestoppt"))&&preferences.Notified.Add(key)){tray.ShowBalloonTip(8000,"DriverPilot · Wartung",text,WinForms.ToolTipIcon.Info);preferences.Notified.RemoveWhere(k=>k.StartsWith("maintenance:")&&k!=key);Store.Save("preferences.json",preferences);}}else WorkerStatus.Text=state=="Missing"?"Automatik noch nicht eingerichtet.":"Wartungsauftrag wartet auf den ersten Lauf.";}catch{AutoStatus.Text="Status unbekannt";}}
 void RefreshHistory(){
  var rows=Store.Read<List<HistoryRow>>("history.json")??new();
  try{
   var result=Path.Combine(Store.Shared,"maintenance.json");
   if(File.Exists(result))
   {
    using var doc=JsonDocument.Parse(File.ReadAllText(result));
    foreach(var e in doc.RootElement.GetProperty("History").EnumerateArray())
     rows.Add(new(DateTime.Parse(e.GetProperty("Time").GetString()!).ToString("dd.MM.yyyy HH:mm"),"Treiberinstallation",e.GetProperty("Title").GetString()+" · Ergebnis "+e.GetProperty("Result").ToString()));
   }
  }catch{}
  HistoryPage.ItemsSource=rows.OrderByDescending(r=>DateTime.TryParse(r.Time,out var d)?d:DateTime.MinValue).ToList();
 }
 internal void LoadPreview(Snapshot data){snapshot=data;RenderSnapshot();StatusLine.Text="Prüfung mit echten lokalen Gerätedaten abgeschlossen.";}
 internal void LoadManufacturerPreview(ManufacturerReport report)=>RenderManufacturers(report);
 internal void SelectPreviewPage(int index){Navigate(new Button{Tag=index.ToString()},new());}
 internal void StopForTest(){exit=true;timer.Stop();tray.Dispose();trayIcon.Dispose();codex.Dispose();}
}
