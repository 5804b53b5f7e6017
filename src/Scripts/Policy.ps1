# DriverPilot policy: the pure rules of the maintenance autopilot. Each function takes its inputs and
# returns '' when the step is allowed, otherwise the German reason why not. Nothing here reads the PC.

$DriverPilotBusyProcesses = @('obs64', 'obs32', 'obs', 'Streamlabs OBS', 'Streamlabs Desktop', 'Wow', 'WowClassic', 'cs2', 'dota2',
    'VALORANT-Win64-Shipping', 'FortniteClient-Win64-Shipping', 'League of Legends', 'r5apex', 'Overwatch', 'destiny2', 'GTA5', 'eldenring', 'Cyberpunk2077', 'bg3')

function Test-DriverPilotWindow($Controls, [datetime]$Now, [string[]]$Processes, [double]$IdleMinutes, [double]$NetworkMBps, [bool]$PendingReboot) {
    $until = [datetime]::MinValue
    if ([string]$Controls.PauseUntil -ne '' -and [datetime]::TryParse([string]$Controls.PauseUntil, [ref]$until) -and $until -gt $Now) { return 'pausiert bis ' + $until.ToString('dd.MM.yyyy HH:mm') }
    if (@($Controls.Days | ForEach-Object { [int]$_ }) -notcontains [int]$Now.DayOfWeek) { return 'heute ist kein Wartungstag' }
    if ($Now.Hour -lt [int]$Controls.StartHour -or $Now.Hour -ge [int]$Controls.EndHour) { return 'außerhalb des Wartungsfensters' }
    if ($IdleMinutes -lt 10) { return 'der PC wird gerade benutzt (weniger als 10 Minuten Leerlauf)' }
    $busy = @($DriverPilotBusyProcesses) + @($Controls.BusyProcesses)
    foreach ($name in @($Processes)) { if ($busy -contains $name) { return 'Spiel oder Stream läuft (' + $name + ')' } }
    if ($NetworkMBps -ge [double]$Controls.NetworkLimitMB) { return 'hohe Netzwerklast' }
    if ($PendingReboot) { return 'ein Neustart steht noch aus' }
    return ''
}

# $Update: Id, Title, HardwareId, Released (datetime). Hardware ids are compared without regard to case.
function Test-DriverPilotUpdate($Controls, $Update, [datetime]$Now, [string[]]$BlockedHardwareIds, [string[]]$PresentHardwareIds) {
    if (@($Controls.BlockedUpdates) -contains [string]$Update.Id) { return 'Paket gesperrt' }
    if ([string]$Update.HardwareId -eq '' -or @($PresentHardwareIds) -notcontains [string]$Update.HardwareId) { return 'keinem vorhandenen Gerät zugeordnet' }
    if (@($BlockedHardwareIds) -contains [string]$Update.HardwareId) { return 'Gerät festgehalten' }
    if ($null -eq $Update.Released -or ([datetime]$Update.Released).AddDays([int]$Controls.ObservationDays) -gt $Now) { return 'Paket jünger als ' + $Controls.ObservationDays + ' Tage' }
    return ''
}
