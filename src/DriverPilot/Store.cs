/*
 * Shared infrastructure for the app. Store keeps JSON files under the per-user local application
 * data folder, writing them atomically and serialising writes behind one lock. PowerShell feeds
 * embedded scripts to Windows PowerShell through stdin and enforces a timeout. The rest covers a
 * single-instance gate built on a named mutex, the notification filter, persisted maintenance
 * settings loaded with defaults, and the record describing a driver change under observation.
 */
namespace DriverPilot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

public static class Store
{
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DriverPilot");
    public static readonly string Shared=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DriverPilot");
    public static readonly JsonSerializerOptions Json=PersistedData.Json;
    static Store(){Directory.CreateDirectory(Root);}
    public static T? Read<T>(string name){try{return PersistedData.Read<T>(Path.Combine(Root,name));}catch{return default;}}
    /// <summary>
    /// The file is written to a .tmp sibling and then moved over the target, so a reader sees
    /// either the old or the new complete file. Locking on the shared options instance serialises
    /// all writers in this process, and because Monitor locks are reentrant, Log can call Save
    /// while already holding the lock.
    /// </summary>
    public static void Save<T>(string name,T data){lock(Json){var path=Path.Combine(Root,name);File.WriteAllText(path+".tmp",JsonSerializer.Serialize(data,Json));File.Move(path+".tmp",path,true);}}
    public static void Log(string action,string detail){
        lock(Json){
            var items=Read<List<HistoryRow>>("history.json");
            // If history.json exists but cannot be read, the entry is dropped instead of replacing
            // the unreadable file with a fresh one-entry list.
            if(items==null&&File.Exists(Path.Combine(Root,"history.json")))return;
            items??=new();
            items.Insert(0,new HistoryRow(DateTime.Now.ToString("dd.MM.yyyy HH:mm"),action,detail));
            // Newest entries are inserted first, so keeping the first 500 discards the oldest.
            Save("history.json",items.Take(500).ToList());
        }
    }
}
public static class PowerShell
{
    const string PowerShellBootstrap = """
[Console]::InputEncoding=[System.Text.UTF8Encoding]::new($false); [Console]::OutputEncoding=[System.Text.Encoding]::UTF8; $ErrorActionPreference='Stop';
. ([scriptblock]::Create([Console]::In.ReadToEnd()))
""";
    public static async Task<string> Run(string resource,int timeoutSeconds=180)
    {
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("DriverPilot.Scripts."+resource+".ps1")??throw new InvalidOperationException(resource);
        using var reader=new StreamReader(stream);var script=await reader.ReadToEndAsync();
        // For these two resources, Policy.ps1 is prepended here and Controls.ps1 is prepended on
        // the next line. The final text therefore runs Controls, then Policy, then the requested
        // script.
        if(resource is"Maintenance"or"PolicyTests"){using var policy=Assembly.GetExecutingAssembly().GetManifestResourceStream("DriverPilot.Scripts.Policy.ps1");using var policyReader=new StreamReader(policy);script=await policyReader.ReadToEndAsync()+"\n"+script;}
        if(resource is"Maintenance"or"PolicyTests"){using var controls=Assembly.GetExecutingAssembly().GetManifestResourceStream("DriverPilot.Scripts.Controls.ps1");using var controlReader=new StreamReader(controls);script=await controlReader.ReadToEndAsync()+"\n"+script;}
        return await Script(script,timeoutSeconds);
    }
    public static async Task<string> Script(string script,int timeoutSeconds=180)
    {
        var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8};
        // -EncodedCommand expects base64 of UTF-16LE text, hence Encoding.Unicode. The bootstrap
        // switches the console to UTF-8 and dot-sources whatever arrives on stdin, so the real
        // script never appears on the command line.
        info.ArgumentList.Add("-NoProfile");info.ArgumentList.Add("-NonInteractive");info.ArgumentList.Add("-EncodedCommand");info.ArgumentList.Add(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(PowerShellBootstrap)));
        using var p=Process.Start(info)??throw new Exception("PowerShell konnte nicht gestartet werden.");
        // Both output reads start before any input is written, so a script that fills the stdout
        // or stderr pipe cannot block while this side is still writing or waiting.
        var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();
        using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        // The token covers both writing the script and waiting for exit. On timeout the whole
        // process tree is killed and a TimeoutException is thrown in place of the cancellation.
        try{await p.StandardInput.WriteAsync(script.AsMemory(),cts.Token);p.StandardInput.Close();await p.WaitForExitAsync(cts.Token);}catch(OperationCanceledException){p.Kill(true);throw new TimeoutException("Die Windows-Abfrage hat das Zeitlimit überschritten.");}
        var text=await output;var err=await error;
        // A non-zero exit code becomes an exception carrying at most the first 1600 characters of
        // stderr; output is discarded in that case.
        if(p.ExitCode!=0)throw new Exception(err.Length>1600?err[..1600]:err);
        return text.Trim('\uFEFF','\r','\n',' ');
    }
}
public static class Rules
{
    /// <summary>
    /// A finding triggers a notification only if its severity is not exactly "Info" and its key is
    /// neither ignored nor already notified; the comparison is case-sensitive.
    /// </summary>
    public static bool ShouldNotify(Finding f,Preferences p)=>f.Severity!="Info"&&!p.Ignored.Contains(f.Key)&&!p.Notified.Contains(f.Key);
}
public sealed class LifecycleGate:IDisposable
{
    readonly Mutex mutex;
    bool disposed;
    LifecycleGate(Mutex value){mutex=value;}
    /// <summary>
    /// Returns a gate that owns the named mutex, or null when another holder has it, without
    /// waiting. An abandoned mutex still grants ownership to this caller, so it counts as entered.
    /// </summary>
    public static LifecycleGate? TryEnter(string name)
    {
        var value=new Mutex(false,name);
        try
        {
            if(value.WaitOne(0))return new LifecycleGate(value);
        }
        catch (AbandonedMutexException)
        {
            return new LifecycleGate(value);
        }
        catch
        {
            value.Dispose();
            throw;
        }
        value.Dispose();
        return null;
    }
    public void Dispose()
    {
        if(disposed)return;
        // Mutex ownership is thread-affine, so Dispose must run on the thread that called TryEnter
        // or ReleaseMutex throws.
        mutex.ReleaseMutex();
        mutex.Dispose();
        disposed=true;
    }
}
public class MaintenanceControls
{
    /// <summary>
    /// A missing or unreadable controls.json falls back to the property defaults below.
    /// </summary>
    public static MaintenanceControls Load()=>Store.Read<MaintenanceControls>("controls.json")??new MaintenanceControls();
    public void Save()=>Store.Save("controls.json",this);
    /// <summary>
    /// Days starts as a one-element array holding zero.
    /// </summary>
    public int[] Days{get;set;}=new int[1];public int StartHour{get;set;}=12;public int EndHour{get;set;}=17;public int ObservationDays{get;set;}=14;public List<string> BlockedDevices{get;set;}=new();public List<string> BlockedUpdates{get;set;}=new();public List<string> BusyProcesses{get;set;}=new();public int NetworkLimitMB{get;set;}=2;public string PauseUntil{get;set;}="";
}
public record Observation(string Device,string Id,string Before,string After,DateTime DetectedAt,List<string> Baseline,List<string> Evidence,DateTime? LastChecked=null)
{
    /// <summary>
    /// Status flips exactly 24 hours after DetectedAt; for example, detected at 10:00 shows running
    /// until 10:00 the next day and expired from then on.
    /// </summary>
    public string Status=>DateTime.Now<DetectedAt.AddHours(24)?"24-Stunden-Beobachtung läuft":"Beobachtungszeit abgelaufen";
    /// <summary>
    /// When LastChecked is null, the null-conditional yields null and the concatenation leaves the
    /// text after "zuletzt geprüft:" empty.
    /// </summary>
    public string Detail=>Before+" → "+After+"\nErkannt: "+DetectedAt.ToString("dd.MM.yyyy HH:mm")+" · zuletzt geprüft: "+LastChecked?.ToString("dd.MM.yyyy HH:mm")+"\n"+(Evidence.Count==0?"Bisher keine zusätzlichen Befunde in den erfolgten Prüfungen.":string.Join("\n",Evidence))+"\nZeitlicher Zusammenhang, kein Nachweis einer Treiberursache. Überwachung nur während DriverPilot läuft.";
}
