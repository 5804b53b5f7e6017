# DriverPilot inventory: reads hardware, devices, drivers and recent Windows events and prints one
# Snapshot as JSON (property names of the C# records). Read-only: changes nothing on the PC.
# Windows PowerShell 5.1. A part that fails adds a German warning and leaves its field empty.

$warnings = New-Object System.Collections.Generic.List[string]
$findings = New-Object System.Collections.Generic.List[object]
$collection = [ordered]@{ Hardware = 'failed'; Devices = 'failed'; SystemEvents = 'failed'; WlanEvents = 'failed' }
$windows = ''; $cpu = ''; $board = ''; $bios = ''; $ram = 0; $hardware = $null; $devices = @(); $deviceIds = @{}
$since = (Get-Date).AddDays(-7)

function Text($value) { if ($null -eq $value) { return '' } return ([string]$value).Trim() }
function Stamp($time) { if ($null -eq $time) { return $null } return $time.ToString('o') }
function Finding($key, $title, $detail, $severity, $time, $deviceRef, $count, $first, $last, $source, $eventId, $level) {
    [ordered]@{ Key = $key; Title = $title; Detail = $detail; Severity = $severity; Time = $time; DeviceRef = $deviceRef; Count = $count
        FirstSeen = (Stamp $first); LastSeen = (Stamp $last); Source = $source; EventId = $eventId; Level = $level }
}
function Events($filter) {
    try { return @(Get-WinEvent -FilterHashtable $filter -ErrorAction Stop) }
    catch { if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { return @() } throw }
}

try {
    $os = Get-CimInstance Win32_OperatingSystem
    $cs = Get-CimInstance Win32_ComputerSystem
    $bb = @(Get-CimInstance Win32_BaseBoard)[0]
    $bi = @(Get-CimInstance Win32_BIOS)[0]
    $processors = @(Get-CimInstance Win32_Processor)
    $windows = (Text $os.Caption) + ' · Build ' + (Text $os.BuildNumber)
    $cpu = Text $processors[0].Name
    $board = ((Text $bb.Manufacturer) + ' ' + (Text $bb.Product)).Trim()
    $biosDate = ''
    if ($bi.ReleaseDate) { $biosDate = $bi.ReleaseDate.ToString('yyyy-MM-dd') }
    $bios = ((Text $bi.SMBIOSBIOSVersion) + ' ' + $biosDate).Trim()
    $ram = [math]::Round($cs.TotalPhysicalMemory / 1GB, 1)
    $portable = $false
    foreach ($type in @(@(Get-CimInstance Win32_SystemEnclosure)[0].ChassisTypes)) { if (@(8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32) -contains [int]$type) { $portable = $true } }
    $hardware = [ordered]@{ SystemManufacturer = (Text $cs.Manufacturer); SystemModel = (Text $cs.Model); BoardManufacturer = (Text $bb.Manufacturer)
        BoardModel = (Text $bb.Product); BoardRevision = (Text $bb.Version); BiosVersion = (Text $bi.SMBIOSBIOSVersion); BiosDate = $biosDate
        Architecture = (Text $os.OSArchitecture); WindowsBuild = (Text $os.BuildNumber); IsPortable = $portable }
    $collection.Hardware = 'ok'
} catch { $warnings.Add('Hardwaredaten (System, Mainboard, BIOS) konnten nicht gelesen werden.') }

try {
    $drivers = @{}
    foreach ($d in @(Get-CimInstance Win32_PnPSignedDriver)) { if ($d.DeviceID) { $drivers[[string]$d.DeviceID] = $d } }
    $devices = @(foreach ($e in @(Get-CimInstance Win32_PnPEntity)) {
        $id = Text $e.PNPDeviceID
        if ($id -eq '' -or $deviceIds.ContainsKey($id)) { continue }
        $deviceIds[$id] = $id
        $driver = $drivers[$id]
        $date = ''
        if ($driver -and $driver.DriverDate) { $date = $driver.DriverDate.ToString('yyyy-MM-dd') }
        [ordered]@{ Name = (Text $e.Name); Class = (Text $e.PNPClass); Version = (Text $driver.DriverVersion); Provider = (Text $driver.DriverProviderName)
            Date = $date; Code = [int]$e.ConfigManagerErrorCode; Id = $id }
    })
    $now = Get-Date
    foreach ($d in $devices) {
        if ($d.Code -eq 0) { continue }
        if ($d.Code -eq 22) { $findings.Add((Finding ('device:' + $d.Id) ($d.Name + ' ist deaktiviert') 'Im Geräte-Manager deaktiviert (Code 22).' 'Info' $now.ToString('dd.MM.yyyy HH:mm') $d.Id 1 $null $null 'Geräte-Manager' 0 0)) }
        else { $findings.Add((Finding ('device:' + $d.Id) ($d.Name + ': Geräteproblem') ('Der Geräte-Manager meldet Code ' + $d.Code + '.') 'Warnung' $now.ToString('dd.MM.yyyy HH:mm') $d.Id 1 $null $null 'Geräte-Manager' 0 0)) }
    }
    $collection.Devices = 'ok'
} catch { $warnings.Add('Geräte und Treiber konnten nicht vollständig gelesen werden.') }

function AddEventGroups($events, $log, $severity) {
    foreach ($group in @($events | Group-Object ProviderName, Id)) {
        $items = @($group.Group | Sort-Object TimeCreated)
        $first = $items[0]; $last = $items[$items.Count - 1]
        $title = switch ($first.Id) {
            41 { 'Unerwarteter Neustart (Kernel-Power)' } 6008 { 'Unerwartetes Herunterfahren' } 1001 { 'Bluescreen (BugCheck)' }
            4101 { 'Anzeigetreiber wurde zurückgesetzt' } 8003 { 'WLAN-Verbindung getrennt' }
            default { if ($first.ProviderName -like '*WHEA*') { 'Hardwarefehler (WHEA)' } else { 'Speicher- oder Datenträgerfehler' } }
        }
        $ref = ''
        foreach ($p in @($first.Properties)) { $v = Text $p.Value; if ($v -ne '' -and $deviceIds.ContainsKey($v)) { $ref = $deviceIds[$v] } }
        $level = [int]($items | Measure-Object Level -Minimum).Minimum
        $findings.Add((Finding ('event:' + $log + ':' + $first.ProviderName + ':' + $first.Id) $title ("$($items.Count) Meldung(en) in 7 Tagen, zuletzt am " + $last.TimeCreated.ToString('dd.MM.yyyy HH:mm') + '.') `
            $severity $last.TimeCreated.ToString('dd.MM.yyyy HH:mm') $ref $items.Count $first.TimeCreated $last.TimeCreated $first.ProviderName $first.Id $level))
    }
}

try {
    $events = @(Events @{ LogName = 'System'; StartTime = $since; Id = @(41, 6008, 1001, 4101, 7, 51, 129, 153, 157); Level = @(1, 2, 3) })
    $events += @(Events @{ LogName = 'System'; StartTime = $since; ProviderName = 'Microsoft-Windows-WHEA-Logger' })
    AddEventGroups $events 'System' 'Warnung'
    $collection.SystemEvents = 'ok'
} catch { $warnings.Add('Windows-Systemereignisse konnten nicht gelesen werden.') }

try {
    if (Get-WinEvent -ListLog 'Microsoft-Windows-WLAN-AutoConfig/Operational' -ErrorAction SilentlyContinue) {
        AddEventGroups @(Events @{ LogName = 'Microsoft-Windows-WLAN-AutoConfig/Operational'; StartTime = $since; Id = 8003 }) 'WLAN' 'Info'
    }
    $collection.WlanEvents = 'ok'
} catch { $warnings.Add('WLAN-Ereignisse konnten nicht gelesen werden.') }

$details = [ordered]@{ Cpu = $null; Memory = $null; Gpus = $null; NvidiaSmi = $null; Storage = $null; Platform = $null }
try {
    $processors = @(Get-CimInstance Win32_Processor)
    $details.Cpu = [ordered]@{ Cores = [int](($processors | Measure-Object NumberOfCores -Sum).Sum); Threads = [int](($processors | Measure-Object NumberOfLogicalProcessors -Sum).Sum); MaxClockMhz = [int]$processors[0].MaxClockSpeed }
} catch { $warnings.Add('Prozessordetails konnten nicht gelesen werden.') }
try {
    $slots = [int](@(Get-CimInstance Win32_PhysicalMemoryArray) | Measure-Object MemoryDevices -Sum).Sum
    $modules = @(foreach ($m in @(Get-CimInstance Win32_PhysicalMemory)) {
        [ordered]@{ Slot = (Text $m.DeviceLocator); CapacityMb = [long]($m.Capacity / 1MB); SmbiosType = [int]$m.SMBIOSMemoryType; RatedMts = [int]$m.Speed
            ConfiguredMts = [int]$m.ConfiguredClockSpeed; Manufacturer = (Text $m.Manufacturer); PartNumber = (Text $m.PartNumber) }
    })
    $details.Memory = [ordered]@{ SlotsTotal = $slots; Modules = $modules }
} catch { $warnings.Add('Arbeitsspeicherdetails konnten nicht gelesen werden.') }
try {
    $vram = @{}
    foreach ($key in @(Get-ChildItem 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}' -ErrorAction SilentlyContinue)) {
        $p = Get-ItemProperty $key.PSPath -ErrorAction SilentlyContinue
        if ($p -and $p.DriverDesc -and $p.'HardwareInformation.qwMemorySize') { $vram[[string]$p.DriverDesc] = [long]$p.'HardwareInformation.qwMemorySize' }
    }
    $details.Gpus = @(foreach ($g in @(Get-CimInstance Win32_VideoController)) {
        $bytes = [long]$g.AdapterRAM
        if ($vram.ContainsKey([string]$g.Name)) { $bytes = $vram[[string]$g.Name] }
        [ordered]@{ Name = (Text $g.Name); PnpId = (Text $g.PNPDeviceID); DriverVersion = (Text $g.DriverVersion); VramBytes = $bytes }
    })
    $smi = Get-Command nvidia-smi -ErrorAction SilentlyContinue
    if ($smi) {
        $fields = 'temperature.gpu,fan.speed,clocks.gr,clocks.max.gr,clocks.mem,clocks.max.mem,power.draw,power.limit,power.default_limit,power.max_limit,pcie.link.gen.current,pcie.link.gen.max,pcie.link.width.current,pcie.link.width.max'
        $details.NvidiaSmi = @(& $smi.Source "--query-gpu=$fields" '--format=csv,noheader,nounits' | ForEach-Object { Text $_ } | Where-Object { $_ -ne '' })
    }
} catch { $warnings.Add('Grafikkartendetails konnten nicht gelesen werden.') }
try {
    $volume = @(Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='$env:SystemDrive'")[0]
    $systemDisk = -1
    try { $systemDisk = [int](Get-Partition -DriveLetter $env:SystemDrive.TrimEnd(':') | Get-Disk).Number } catch { }
    $disks = @(foreach ($d in @(Get-PhysicalDisk)) {
        [ordered]@{ Model = (Text $d.FriendlyName); MediaType = (Text $d.MediaType); BusType = (Text $d.BusType); SizeGb = [long]($d.Size / 1GB)
            Health = (Text $d.HealthStatus); Firmware = (Text $d.FirmwareVersion); SystemDisk = ([string]$d.DeviceId -eq [string]$systemDisk) }
    })
    $details.Storage = [ordered]@{ SystemSizeGb = [long]($volume.Size / 1GB); SystemFreeGb = [long]($volume.FreeSpace / 1GB)
        PagefileMb = [long](@(Get-CimInstance Win32_PageFileUsage) | Measure-Object AllocatedBaseSize -Sum).Sum; Disks = $disks }
} catch { $warnings.Add('Laufwerksdetails konnten nicht gelesen werden.') }
try {
    $secureBoot = $null
    $state = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' -ErrorAction SilentlyContinue
    if ($state) { $secureBoot = [int]$state.UEFISecureBootEnabled }
    $scheduling = $null
    $graphics = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\GraphicsDrivers' -ErrorAction SilentlyContinue
    if ($graphics -and $null -ne $graphics.HwSchMode) { $scheduling = [int]$graphics.HwSchMode }
    $plan = $null
    if ((& powercfg.exe /getactivescheme | Out-String) -match '[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}') { $plan = $Matches[0] }
    $boot = (Get-CimInstance Win32_OperatingSystem).LastBootUpTime
    $details.Platform = [ordered]@{ FirmwareType = (Text $env:firmware_type); SecureBoot = $secureBoot; PowerPlanId = $plan; HwSchMode = $scheduling
        UptimeHours = [math]::Round(((Get-Date) - $boot).TotalHours, 1) }
} catch { $warnings.Add('Plattformdetails (Firmware, Secure Boot, Energieplan) konnten nicht gelesen werden.') }

ConvertTo-Json -Depth 8 -Compress -InputObject ([ordered]@{ Windows = $windows; Cpu = $cpu; Board = $board; Bios = $bios; RamGB = $ram
    Devices = @($devices); Findings = @($findings); Warnings = @($warnings); Hardware = $hardware; Collection = $collection; Details = $details })
