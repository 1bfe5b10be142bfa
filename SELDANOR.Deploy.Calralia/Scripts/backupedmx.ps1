# Replaces the installed entities DLL with the updated one, keeping a backup of the old one
# beside it: backupedmx.ps1 <installed dll> <downloaded dll>
param(
    [Parameter(Mandatory = $true)][string]$InstalledPath,
    [Parameter(Mandatory = $true)][string]$NewPath
)
$ErrorActionPreference = 'Stop'
if (Test-Path -LiteralPath $InstalledPath) {
    $backup = $InstalledPath + '.' + (Get-Date -Format 'yyyyMMddHHmmss') + '.bak'
    Copy-Item -LiteralPath $InstalledPath -Destination $backup
    Write-Output "Backed up $InstalledPath to $backup"
}
Copy-Item -LiteralPath $NewPath -Destination $InstalledPath -Force
Write-Output "Copied $NewPath to $InstalledPath"
