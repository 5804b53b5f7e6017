# DriverPilot controls: the app's folders (Store.Root, Store.Shared) and the user's maintenance rules
# from controls.json, with the same defaults as MaintenanceControls when the file or a value is missing.

$DriverPilotRoot = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'DriverPilot'
$DriverPilotShared = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'DriverPilot'

function Get-DriverPilotControls {
    $controls = [ordered]@{ Days = @(0); StartHour = 12; EndHour = 17; ObservationDays = 14; BlockedDevices = @(); BlockedUpdates = @()
        BusyProcesses = @(); NetworkLimitMB = 2; PauseUntil = '' }
    $path = Join-Path $DriverPilotRoot 'controls.json'
    if (Test-Path -LiteralPath $path) {
        $saved = [IO.File]::ReadAllText($path, [Text.Encoding]::UTF8) | ConvertFrom-Json
        foreach ($name in @($controls.Keys)) { if ($null -ne $saved.$name) { $controls[$name] = $saved.$name } }
    }
    foreach ($list in 'Days', 'BlockedDevices', 'BlockedUpdates', 'BusyProcesses') { $controls[$list] = @($controls[$list]) }
    return [pscustomobject]$controls
}
