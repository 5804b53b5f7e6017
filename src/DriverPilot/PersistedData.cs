/*
 * Loads JSON files into typed objects and never throws while doing so: a missing file, malformed
 * JSON or a failed check all yield default. Snapshot is the one type that gets stricter handling.
 * It is routed through SnapshotData.Parse, which uses shared options plus required-constructor
 * enforcement and then checks the whole object graph before accepting it.
 */
namespace DriverPilot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public static class PersistedData
{
    public static readonly JsonSerializerOptions Json=new JsonSerializerOptions{PropertyNameCaseInsensitive=true,WriteIndented=true};

    public static T Read<T>(string path)
    {
        try
        {
            var text=File.ReadAllText(path);
            // Snapshot takes the validating path, so an incomplete snapshot surfaces as a
            // JsonException that the catch below turns into default, the same as a missing file.
            return typeof(T)==typeof(Snapshot)?(T)(object)SnapshotData.Parse(text):JsonSerializer.Deserialize<T>(text,Json);
        }
        catch{return default;}
    }
}

public static class SnapshotData
{
    static readonly JsonSerializerOptions Json=new(PersistedData.Json){RespectRequiredConstructorParameters=true};
    public static Snapshot Parse(string json)
    {
        var value=JsonSerializer.Deserialize<Snapshot>(json,Json);
        if(!IsValid(value))throw new JsonException("Gerätedaten fehlen oder sind unvollständig. Bitte erneut prüfen.");
        return value;
    }
    public static bool IsValid(Snapshot? value)
    {
        if(value==null||value.Devices==null||value.Findings==null||value.Warnings==null||value.Windows==null||value.Cpu==null||value.Board==null||value.Bios==null||!double.IsFinite(value.RamGB)||value.RamGB<0)return false;
        var ids=new HashSet<string>(StringComparer.Ordinal);
        // Device ids must be non-blank and unique under ordinal comparison; that uniqueness is
        // what lets PreviousVersions build its dictionary without a duplicate-key exception.
        foreach(var d in value.Devices) if(d==null||d.Name==null||d.Class==null||d.Version==null||d.Provider==null||d.Date==null||string.IsNullOrWhiteSpace(d.Id)||!ids.Add(d.Id))return false;
        foreach(var f in value.Findings) if(f==null||f.Title==null||f.Detail==null||f.Severity==null||f.Time==null||f.DeviceRef==null||f.Source==null||string.IsNullOrWhiteSpace(f.Key))return false;
        return value.Warnings.All(w=>w!=null);
    }
    public static string? DeviceName(Snapshot value,string id)=>value?.Devices.FirstOrDefault(d=>d.Id==id)?.Name;
    /// <summary>
    /// Maps each device id to its version string; a null snapshot yields an empty dictionary rather
    /// than null.
    /// </summary>
    public static Dictionary<string,string> PreviousVersions(Snapshot value)=>value?.Devices.ToDictionary(d=>d.Id,d=>d.Version)??new();
}
