# DriverPilot policy checks for --self-test: the Policy functions with synthetic inputs. Throws on a wrong verdict.

$controls = [pscustomobject]@{ Days = @(1, 3); StartHour = 12; EndHour = 17; ObservationDays = 14; BlockedDevices = @('PCI\VEN_10DE&DEV_2684\4&1'); BlockedUpdates = @('blocked-id')
    BusyProcesses = @('MyGame'); NetworkLimitMB = 2; PauseUntil = '' }
$monday = [datetime]'2026-01-05T13:00:00'
function Expect($actual, $expected, $name) { if ([string]$actual -notlike $expected) { throw "Policy check failed: $name (got '$actual')" } }

Expect (Test-DriverPilotWindow $controls $monday @('explorer') 30 0.5 $false) '' 'allowed window'
Expect (Test-DriverPilotWindow ($controls | Select-Object * | ForEach-Object { $_.PauseUntil = '2026-01-06T00:00:00'; $_ }) $monday @() 30 0 $false) 'pausiert*' 'pause'
Expect (Test-DriverPilotWindow $controls $monday.AddDays(1) @() 30 0 $false) '*kein Wartungstag*' 'weekday'
Expect (Test-DriverPilotWindow $controls $monday.AddHours(4) @() 30 0 $false) '*außerhalb*' 'end hour is exclusive'
Expect (Test-DriverPilotWindow $controls $monday.AddHours(-2) @() 30 0 $false) '*außerhalb*' 'before start hour'
Expect (Test-DriverPilotWindow $controls $monday @() 9 0 $false) '*Leerlauf*' 'idle minutes'
Expect (Test-DriverPilotWindow $controls $monday @('obs64') 30 0 $false) '*Stream*' 'known stream process'
Expect (Test-DriverPilotWindow $controls $monday @('mygame') 30 0 $false) '*Spiel*' 'user busy process'
Expect (Test-DriverPilotWindow $controls $monday @() 30 2 $false) '*Netzwerklast*' 'network limit'
Expect (Test-DriverPilotWindow $controls $monday @() 30 0 $true) '*Neustart*' 'pending restart'

$present = @('PCI\VEN_8086&DEV_2725', 'PCI\VEN_10DE&DEV_2684')
$update = [pscustomobject]@{ Id = 'ok-id'; Title = 'Intel WLAN'; HardwareId = 'PCI\VEN_8086&DEV_2725'; Released = $monday.AddDays(-30) }
Expect (Test-DriverPilotUpdate $controls $update $monday @('PCI\VEN_10DE&DEV_2684') $present) '' 'allowed update'
Expect (Test-DriverPilotUpdate $controls ($update | Select-Object * | ForEach-Object { $_.Id = 'blocked-id'; $_ }) $monday @() $present) '*gesperrt*' 'blocked package'
Expect (Test-DriverPilotUpdate $controls ($update | Select-Object * | ForEach-Object { $_.HardwareId = 'PCI\VEN_10DE&DEV_2684'; $_ }) $monday @('PCI\VEN_10DE&DEV_2684') $present) '*festgehalten*' 'pinned device'
Expect (Test-DriverPilotUpdate $controls ($update | Select-Object * | ForEach-Object { $_.HardwareId = 'USB\VID_1234&PID_5678'; $_ }) $monday @() $present) '*keinem vorhandenen*' 'no present device'
Expect (Test-DriverPilotUpdate $controls ($update | Select-Object * | ForEach-Object { $_.Released = $monday.AddDays(-13); $_ }) $monday @() $present) '*jünger*' 'observation days'
'PASS: Autopilot-Regeln: Pause, Wochentag, Zeitfenster, Leerlauf, Spiele/Streams, Netzwerklast, Neustart, Paketsperre, festgehaltenes Gerät, Gerätezuordnung, Beobachtungszeit.'
