/*
 * Lists each subfolder of the shared store's Backups directory as a backup row, with the number of
 * INF files found anywhere beneath it.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;
namespace DriverPilot;
public record BackupRow(string Name, string Path, int Packages){ public string Detail=>$"{Name} · {Packages} INF-Dateien";
    /// <summary>
    /// Returns an empty list when the Backups folder is missing; rows are sorted by full path in
    /// descending string order.
    /// </summary>
    public static List<BackupRow> Load() { var root=global::System.IO.Path.Combine(Store.Shared,"Backups"); if(!Directory.Exists(root)) return []; return Directory.EnumerateDirectories(root).OrderDescending().Select(p=>new BackupRow(global::System.IO.Path.GetFileName(p),p,Directory.EnumerateFiles(p,"*.inf",SearchOption.AllDirectories).Count())).ToList(); }}
