using System;

namespace DriverPilot;

/// <summary>
/// Lightweight wrapper around a Snapshot that carries source metadata.
/// </summary>
public sealed record RemoteScan(Snapshot Snapshot, Guid ScanId, DateTimeOffset ScannedAt);
