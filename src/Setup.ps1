# DriverPilot setup (runs elevated, Windows PowerShell 5.1, from the program folder).
#   Setup.ps1                 install this folder into %ProgramFiles%\DriverPilot, register the maintenance task and the autostart
#   Setup.ps1 -Disable        disable the maintenance task
#   Setup.ps1 -PackagePath P -ApprovedManifestHash H -WaitForPid N
#                             update: wait for the app to exit, re-check exactly the approved signed package, copy its files
param([switch]$Disable, [string]$PackagePath = '', [string]$ApprovedManifestHash = '', [int]$WaitForPid = 0)
$ErrorActionPreference = 'Stop'
$target = Join-Path $env:ProgramFiles 'DriverPilot'
$shared = Join-Path $env:ProgramData 'DriverPilot'
$taskName = 'DriverPilot Maintenance'
$manifestName = 'package-manifest.json'
$signatureName = 'package-manifest.sig'

function Get-Sha256Hex([byte[]]$Bytes) {
    $sha = [Security.Cryptography.SHA256]::Create()
    try { return ([BitConverter]::ToString($sha.ComputeHash($Bytes))).Replace('-', '') } finally { $sha.Dispose() }
}

function Assert-Package([string]$Folder) {
    $manifestBytes = [IO.File]::ReadAllBytes((Join-Path $Folder $manifestName))
    $signature = [IO.File]::ReadAllBytes((Join-Path $Folder $signatureName))
    if ($ApprovedManifestHash -notmatch '^[0-9A-Fa-f]{64}$' -or (Get-Sha256Hex $manifestBytes) -ne $ApprovedManifestHash.ToUpperInvariant()) { throw 'Package differs from approved manifest.' }
    $pin = [regex]::Match([IO.File]::ReadAllText((Join-Path $target 'PackageTrust.cs')), 'CertificateHash\s*=\s*"([0-9A-F]{64})"').Groups[1].Value
    $certBytes = [IO.File]::ReadAllBytes((Join-Path $target 'DriverPilot.cer'))
    if ($pin -eq '' -or (Get-Sha256Hex $certBytes) -ne $pin) { throw 'Unauthorized update certificate.' }
    $cert = New-Object Security.Cryptography.X509Certificates.X509Certificate2(, $certBytes)
    $now = (Get-Date).ToUniversalTime()
    if ($now -lt $cert.NotBefore.ToUniversalTime() -or $now -gt $cert.NotAfter.ToUniversalTime()) { throw 'Update certificate is not currently valid.' }
    $key = [Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPublicKey($cert)
    if ($null -eq $key -or $key.KeySize -lt 2048 -or -not $key.VerifyData($manifestBytes, $signature, [Security.Cryptography.HashAlgorithmName]::SHA256, [Security.Cryptography.RSASignaturePadding]::Pkcs1)) { throw 'Invalid package manifest signature.' }
    $manifest = (New-Object Text.UTF8Encoding($false, $true)).GetString($manifestBytes) | ConvertFrom-Json
    if ($manifest.Product -ne 'DriverPilot' -or [string]$manifest.Version -notmatch '^\d+\.\d+\.\d+$') { throw 'Invalid package.' }
    $files = @{}
    foreach ($entry in $manifest.Files.PSObject.Properties) {
        if ($entry.Name -notmatch '^[A-Za-z0-9_][A-Za-z0-9_.-]*\.(exe|dll|json|ps1|cs|cer|md|txt)$' -or $entry.Name.Contains('..') -or $entry.Name -eq $manifestName -or
            $entry.Name -eq $signatureName -or [string]$entry.Value -notmatch '^[0-9A-Fa-f]{64}$' -or $files.ContainsKey($entry.Name)) { throw 'Invalid package path/hash.' }
        $files[$entry.Name] = ([string]$entry.Value).ToUpperInvariant()
    }
    foreach ($required in 'DriverPilot.exe', 'DriverPilot.dll', 'DriverPilot.deps.json', 'DriverPilot.runtimeconfig.json', 'Setup.ps1', 'PackageTrust.cs', 'DriverPilot.cer') {
        if (-not $files.ContainsKey($required)) { throw ('Incomplete package: ' + $required) }
    }
    foreach ($item in Get-ChildItem -LiteralPath $Folder -Force) {
        if ($item.PSIsContainer -or ($item.Attributes -band [IO.FileAttributes]::ReparsePoint) -or (-not $files.ContainsKey($item.Name) -and $item.Name -ne $manifestName -and $item.Name -ne $signatureName)) { throw ('Unlisted package entry: ' + $item.Name) }
    }
    foreach ($name in $files.Keys) {
        if ((Get-FileHash -LiteralPath (Join-Path $Folder $name) -Algorithm SHA256).Hash -ne $files[$name]) { throw ('Package hash mismatch: ' + $name) }
    }
    return @($files.Keys)
}

if ($Disable) {
    Disable-ScheduledTask -TaskName $taskName | Out-Null
    exit 0
}

if ($PackagePath -ne '') {
    if ($WaitForPid -gt 0) {
        Wait-Process -Id $WaitForPid -Timeout 120 -ErrorAction SilentlyContinue
        if (Get-Process -Id $WaitForPid -ErrorAction SilentlyContinue) { throw 'DriverPilot is still running.' }
    }
    $listed = Assert-Package $PackagePath
    foreach ($name in $listed + $manifestName + $signatureName) { Copy-Item -LiteralPath (Join-Path $PackagePath $name) -Destination (Join-Path $target $name) -Force }
    exit 0
}

New-Item -ItemType Directory -Force -Path $target | Out-Null
if ((Resolve-Path -LiteralPath $PSScriptRoot).Path.TrimEnd('\') -ne (Resolve-Path -LiteralPath $target).Path.TrimEnd('\')) {
    Get-ChildItem -LiteralPath $PSScriptRoot -File | Copy-Item -Destination $target -Force
}
# Owner and write rights only for SYSTEM, Administrators and TrustedInstaller; users may read and run.
& icacls.exe $target /inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464:(OI)(CI)F' '*S-1-5-32-545:(OI)(CI)RX' /T /Q | Out-Null
if ($LASTEXITCODE -ne 0) { throw 'Setting program folder rights failed.' }
& icacls.exe $target /setowner '*S-1-5-32-544' /T /Q | Out-Null
if ($LASTEXITCODE -ne 0) { throw 'Setting program folder owner failed.' }
New-Item -ItemType Directory -Force -Path $shared | Out-Null

# The task runs for the signed-in user with highest rights, so it reads that user's controls and idle time.
$user = (Get-CimInstance Win32_ComputerSystem).UserName
if (-not $user) { $user = "$env:USERDOMAIN\$env:USERNAME" }
$action = New-ScheduledTaskAction -Execute (Join-Path $target 'DriverPilot.exe') -Argument '--maintenance'
$trigger = New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(5) -RepetitionInterval (New-TimeSpan -Minutes 30)
$principal = New-ScheduledTaskPrincipal -UserId $user -LogonType Interactive -RunLevel Highest
$settings = New-ScheduledTaskSettingsSet -StartWhenAvailable -MultipleInstances IgnoreNew -ExecutionTimeLimit (New-TimeSpan -Hours 3)
Register-ScheduledTask -TaskName $taskName -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Force | Out-Null
Enable-ScheduledTask -TaskName $taskName | Out-Null
Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'DriverPilot' -Value ('"' + (Join-Path $target 'DriverPilot.exe') + '" --tray')
exit 0
