# DriverPilot maintenance: one guarded autopilot run (scheduled task "DriverPilot Maintenance", --maintenance).
# Controls.ps1 and Policy.ps1 stand in front of this script. It stops early when a rule says no; otherwise it
# installs the allowed driver updates after a driver backup and a before/after log. It never restarts the PC.
# Status, time and a capped history go to <Store.Shared>\maintenance.json.

$statusPath = Join-Path $DriverPilotShared 'maintenance.json'
$stamp = Get-Date -Format 'yyyyMMdd-HHmmss'
$history = New-Object System.Collections.Generic.List[object]
New-Item -ItemType Directory -Force -Path $DriverPilotShared | Out-Null
if (Test-Path -LiteralPath $statusPath) {
    try { foreach ($entry in @(([IO.File]::ReadAllText($statusPath, [Text.Encoding]::UTF8) | ConvertFrom-Json).History)) { if ($entry) { $history.Add($entry) } } } catch { }
}

function Save-Status([string]$Status) {
    $entries = @($history | Select-Object -Last 200)
    $json = ConvertTo-Json -Depth 4 -InputObject ([ordered]@{ Status = $Status; Time = (Get-Date).ToString('o'); History = $entries })
    [IO.File]::WriteAllText($statusPath, $json, (New-Object System.Text.UTF8Encoding($false)))
}

function Get-IdleMinutes {
    if (-not ('DriverPilot.Idle' -as [type])) { Add-Type -Namespace DriverPilot -Name Idle -MemberDefinition @'
[StructLayout(LayoutKind.Sequential)] public struct LastInput { public uint Size; public uint Time; }
[DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput info);
public static double Minutes() { var info = new LastInput(); info.Size = (uint)Marshal.SizeOf(info); GetLastInputInfo(ref info); return ((uint)Environment.TickCount - info.Time) / 60000.0; }
'@ }
    return [DriverPilot.Idle]::Minutes()
}

function Get-NetworkMBps {
    $first = @(Get-NetAdapterStatistics -ErrorAction SilentlyContinue)
    Start-Sleep -Seconds 2
    $second = @(Get-NetAdapterStatistics -ErrorAction SilentlyContinue)
    $bytes = (($second | Measure-Object ReceivedBytes -Sum).Sum + ($second | Measure-Object SentBytes -Sum).Sum) - (($first | Measure-Object ReceivedBytes -Sum).Sum + ($first | Measure-Object SentBytes -Sum).Sum)
    return [math]::Max(0, $bytes) / 2 / 1MB
}

function Test-RulesNow($controls) {
    $pending = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired')
    return Test-DriverPilotWindow $controls (Get-Date) @(Get-Process | ForEach-Object { $_.ProcessName }) (Get-IdleMinutes) (Get-NetworkMBps) $pending
}

function Get-DriverVersions { @(Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceID } | ForEach-Object { [ordered]@{ Id = [string]$_.DeviceID; Name = [string]$_.DeviceName; Version = [string]$_.DriverVersion } }) }

try {
    $controls = Get-DriverPilotControls
    $reason = Test-RulesNow $controls
    if ($reason -ne '') { Save-Status ('Keine Installation: ' + $reason + '.'); return }

    $session = New-Object -ComObject Microsoft.Update.Session
    $found = $session.CreateUpdateSearcher().Search("IsInstalled=0 and IsHidden=0 and Type='Driver'").Updates
    $present = @{}; $blocked = @()
    foreach ($device in @(Get-CimInstance Win32_PnPEntity)) {
        foreach ($id in @($device.HardwareID)) { if ($id) { $present[[string]$id] = $true } }
        if (@($controls.BlockedDevices) -contains [string]$device.PNPDeviceID) { $blocked += @($device.HardwareID) }
    }
    $now = Get-Date
    $allowed = New-Object -ComObject Microsoft.Update.UpdateColl
    foreach ($update in $found) {
        $released = $update.LastDeploymentChangeTime
        if (-not $released) { $released = $update.DriverVerDate }
        $candidate = [pscustomobject]@{ Id = [string]$update.Identity.UpdateID; Title = [string]$update.Title; HardwareId = [string]$update.DriverHardwareID; Released = $released }
        if ((Test-DriverPilotUpdate $controls $candidate $now $blocked @($present.Keys)) -eq '') { if (-not $update.EulaAccepted) { $update.AcceptEula() }; [void]$allowed.Add($update) }
    }
    if ($allowed.Count -eq 0) { Save-Status ('Keine freigegebenen Treiberupdates (' + $found.Count + ' angeboten).'); return }

    $backup = Join-Path $DriverPilotShared ('Backups\' + $stamp)
    New-Item -ItemType Directory -Force -Path $backup | Out-Null
    Export-WindowsDriver -Online -Destination $backup | Out-Null
    $audit = Join-Path $DriverPilotShared 'Audit'
    New-Item -ItemType Directory -Force -Path $audit | Out-Null
    $before = Get-DriverVersions

    $downloader = $session.CreateUpdateDownloader()
    $downloader.Updates = $allowed
    [void]$downloader.Download()
    $reason = Test-RulesNow $controls
    if ($reason -ne '') { Save-Status ('Wartung gestoppt vor der Installation: ' + $reason + '. Sicherung liegt bereit.'); return }

    $installer = $session.CreateUpdateInstaller()
    $installer.Updates = $allowed
    $result = $installer.Install()
    $failed = 0
    for ($i = 0; $i -lt $allowed.Count; $i++) {
        $code = $result.GetUpdateResult($i).ResultCode
        $text = switch ($code) { 2 { 'erfolgreich' } 3 { 'mit Fehlern' } 5 { 'abgebrochen' } default { 'fehlgeschlagen (' + $code + ')' } }
        if ($code -ne 2) { $failed++ }
        $history.Add([ordered]@{ Time = (Get-Date).ToString('o'); Title = [string]$allowed.Item($i).Title; Result = $text })
    }
    $json = ConvertTo-Json -Depth 4 -InputObject ([ordered]@{ Time = (Get-Date).ToString('o'); Before = $before; After = (Get-DriverVersions); Installed = @($history | Select-Object -Last $allowed.Count) })
    [IO.File]::WriteAllText((Join-Path $audit ($stamp + '.json')), $json, (New-Object System.Text.UTF8Encoding($false)))

    $status = [string]($allowed.Count - $failed) + ' von ' + $allowed.Count + ' Treiberupdates installiert.'
    if ($failed -gt 0) { $status += ' ' + $failed + ' mit Installationsfehler.' }
    if ($result.RebootRequired) { $status += ' Neustart erforderlich: bitte selbst neu starten, DriverPilot startet nicht neu.' }
    Save-Status $status
} catch {
    Save-Status ('Wartungsfehler: ' + $_.Exception.Message)
    throw
}
