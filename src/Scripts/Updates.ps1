# DriverPilot update search: driver updates that Windows Update offers and that are not installed.
# Prints a JSON array of UpdateRow (always an array). Read-only: searches, downloads and installs nothing.
# Windows PowerShell 5.1, Windows Update Agent API.

$searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
$result = $searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'")
$rows = @(foreach ($update in $result.Updates) {
    $date = ''
    if ($update.DriverVerDate) { $date = ([datetime]$update.DriverVerDate).ToString('yyyy-MM-dd') }
    $status = 'Angeboten'
    if ($update.IsDownloaded) { $status = 'Bereits heruntergeladen' }
    [ordered]@{ Id = [string]$update.Identity.UpdateID; Title = [string]$update.Title; Manufacturer = [string]$update.DriverManufacturer
        Class = [string]$update.DriverClass; Date = $date; Status = $status }
})
ConvertTo-Json -InputObject $rows -Depth 3 -Compress
