/*
 * Immutable records describe one system snapshot: OS and hardware text, RAM, devices with a
 * derived status, findings with counts and times, warnings and per-stage collection results.
 */
using System;
using System.Collections.Generic;

namespace DriverPilot;

public record Device(string Name, string Class, string Version, string Provider, string Date, int Code, string Id)
{
    /// <summary>
    /// Code 0 gives "Bereit", 22 gives "Deaktiviert", and any other, say 10, gives "Problem · Code
    /// 10".
    /// </summary>
    public string Status => Code switch { 0 => "Bereit", 22 => "Deaktiviert", _ => $"Problem · Code {Code}" };
}

public record Finding(string Key, string Title, string Detail, string Severity, string Time,
    string DeviceRef = "", int Count = 1, DateTime? FirstSeen = null, DateTime? LastSeen = null,
    string Source = "", int EventId = 0, int Level = 0);

/// <summary>
/// Each stage defaults to "failed" unless a value is passed.
/// </summary>
public record CollectionStatus(string Hardware = "failed", string Devices = "failed",
    string SystemEvents = "failed", string WlanEvents = "failed");

public record Snapshot(string Windows, string Cpu, string Board, string Bios, double RamGB,
    List<Device> Devices, List<Finding> Findings, List<string> Warnings,
    HardwareProfile? Hardware = null, CollectionStatus? Collection = null,
    HardwareDetails? Details = null);
