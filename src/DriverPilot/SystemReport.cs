/*
 * Builds a plain-text system report from a snapshot and four user notes, and returns the text
 * together with a SHA-256 fingerprint of it, the projected device list and a completeness flag.
 * Personal values are scrubbed by one combined regex. Create passes no manufacturer summary to
 * CreateWithSummary. CreateWithSummary checks input sizes, then appends the sections in a fixed
 * order, so any change in any section changes the fingerprint. Notes are filtered, then quoted and
 * escaped by Neutralize, and only then is their combined length checked.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DriverPilot;

public sealed record ReportManufacturer(string Name, string Driver, string Observation, FirmwareDisk? Disk);

public enum ReportManufacturerCategory { Bios, Graphics, DriverPackage, BoardDrivers, Audio, Storage, Oem, Portal, Device, Other }

public enum ReportManufacturerStatus { Supported, Manual, Unsupported, FetchError, Unknown }

public sealed partial record SystemReport(DateTimeOffset GeneratedAt, string ProductVersion, string ReplayFingerprint, ReportManufacturer[] Manufacturers, string Text, bool Complete)
{
    /// <summary>
    /// MaxNoteLength limits each raw note before filtering. MaxNotesLength limits the rendered
    /// notes section, which also holds labels, "&gt; " prefixes and escapes, so four notes of 1000
    /// characters each already exceed it.
    /// </summary>
    public const int MaxNoteLength = 1000, MaxNotesLength = 3000, MaxDevices = 1024;

    /// <summary>Personal or secret values: e-mail, URLs, UNC/Windows/home paths, tokens, key=value secrets, IPv4/MAC addresses, @mentions.</summary>
    internal static readonly Regex Sensitive = new(string.Join("|",
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        @"\b(?:https?|ftp|file)://\S*|\bwww\.\S+",
        @"\\\\[^\s\\]+\\?\S*",
        @"\b[A-Za-z]:[\\/]\S*",
        @"(?:/home/|/Users/|~/)\S*",
        @"\bbearer\s+\S+",
        @"\beyJ[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]*)*",
        @"\b(?:password|passwort|pwd|pass|token|secret|api[_-]?key|host|hostname|computername|user|username|serial|serialnumber|s/n|sn)\s*[=:]\s*\S+",
        @"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b",
        @"\b[0-9A-F]{2}(?:[:-][0-9A-F]{2}){5}\b",
        @"(?<![\w@])@[\w-]+"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null becomes empty, every match is replaced by the marker, and the result is trimmed, so a
    /// value of only whitespace yields an empty string.
    /// </summary>
    internal static string Filter(string? value) => Sensitive.Replace(value ?? "", "[entfernt]").Trim();

    public static SystemReport Create(Snapshot snapshot, string problem, string reproduction, string expected, string actual)
        => CreateWithSummary(snapshot, problem, reproduction, expected, actual, null);

    public static SystemReport CreateWithSummary(Snapshot snapshot, string problem, string reproduction, string expected, string actual, string? manufacturerText)
    {
        // Null notes become empty strings, so the length checks and Neutralize never see null.
        string[] notes = [problem ?? "", reproduction ?? "", expected ?? "", actual ?? ""];
        if (notes.Any(n => n.Length > MaxNoteLength)) throw new ArgumentException("Notiz zu lang.");
        // The pattern rejects both a null Devices list and one with more than MaxDevices entries.
        if (snapshot.Devices is not { Count: <= MaxDevices }) throw new ArgumentException("Zu viele Geräte.");
        // Falls back to the placeholder when filtering leaves nothing, for example when a Windows
        // string is only a drive path.
        string Value(string? v) => Filter(v) is { Length: > 0 } f ? f : "unbekannt";
        var version = typeof(SystemReport).Assembly.GetName().Version?.ToString() ?? "unbekannt";
        var text = new StringBuilder();
        text.Append("DriverPilot Systembericht v1\n").Append($"App-Version: {version}\n");
        text.Append($"Windows: {Value(snapshot.Windows)}\nCPU: {Value(snapshot.Cpu)}\nRAM: {snapshot.RamGB.ToString("0.#", CultureInfo.InvariantCulture)} GB\n");
        if (snapshot.Hardware is { } h)
            text.Append($"System: {Value(h.SystemManufacturer)} {Value(h.SystemModel)}\nMainboard: {Value(h.BoardManufacturer)} {Value(h.BoardModel)} Rev. {Value(h.BoardRevision)}\n")
                .Append($"BIOS: {Value(h.BiosVersion)} {Value(h.BiosDate)}\nArchitektur: {Value(h.Architecture)}\nWindows-Build: {Value(h.WindowsBuild)}\nMobilgerät: {(h.IsPortable ? "ja" : "nein")}\n");
        else text.Append("Mainboard: unbekannt\n");
        // Devices whose id HardwareId.Parse returns as null are dropped, so the header count
        // covers only parsed devices; each kept entry carries only the projected id, the filtered
        // version and the code, with no disk.
        var devices = snapshot.Devices.Select(d => (Id: HardwareId.Parse(d.Id), Device: d)).Where(d => d.Id is not null)
            .Select(d => new ReportManufacturer(Project(d.Id), Value(d.Device.Version), "Code " + d.Device.Code.ToString(CultureInfo.InvariantCulture), null)).ToArray();
        text.Append($"Geräte ({devices.Length}):\n");
        foreach (var d in devices) text.Append($"{d.Name} {d.Driver} {d.Observation}\n");
        // Without a summary, a fixed placeholder follows on the same line; a summary starts on its
        // own line.
        text.Append("Herstellerprüfung: ").Append(string.IsNullOrEmpty(manufacturerText) ? "Nicht geprüft" : "\n" + manufacturerText).Append('\n');
        var labels = new[] { "Problem", "Schritte", "Erwartet", "Tatsächlich" };
        // Labels pair with notes by index, so the order of the notes array and of labels must
        // match.
        var notesText = string.Concat(notes.Select((n, i) => $"\n{labels[i]}:\n{Neutralize(Filter(n))}\n"));
        // The check runs on the rendered text, so added escapes and quote prefixes count toward
        // the limit.
        if (notesText.Length > MaxNotesLength) throw new ArgumentException("Notizen zu groß.");
        var report = text.Append(notesText).ToString();
        // A null Collection, or any step not exactly "ok", makes the report incomplete.
        var complete = snapshot.Collection is { Hardware: "ok", Devices: "ok", SystemEvents: "ok", WlanEvents: "ok" };
        // The fingerprint is lowercase hex of SHA-256 over the UTF-8 report text; GeneratedAt is
        // not hashed, so identical text gives identical fingerprints.
        return new SystemReport(DateTimeOffset.UtcNow, version, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(report))), devices, report, complete);
    }

    /// <summary>
    /// Only the "pci" bus gets the PCI form, with SUBSYS only when present; every other bus is
    /// written in the USB form.
    /// </summary>
    static string Project(HardwareId id) => id.Bus == "pci"
        ? $@"PCI\VEN_{id.VendorId}&DEV_{id.ProductId}" + (id.SubsystemId is null ? "" : "&SUBSYS_" + id.SubsystemId)
        : $@"USB\VID_{id.VendorId}&PID_{id.ProductId}";

    /// <summary>Each note line becomes a quoted line whose HTML and Markdown characters are escaped.</summary>
    static string Neutralize(string note) => note.Length == 0 ? "> (keine Angabe)" : string.Join("\n", note.Replace("\r", "").Split('\n')
        .Select(line => "> " + Regex.Replace(line.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"), @"[\\`*_\[\]#|~!]", @"\$0")));
}
