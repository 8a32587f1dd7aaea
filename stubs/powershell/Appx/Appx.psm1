# Stand-in for Windows' Appx module: Get-AppxPackage and Remove-AppxPackage over the stand-in
# machine's appx.json ($env:STANDIN_WINDOWS, else the current folder); packages are installed
# under WindowsApps/<PackageFullName>/.

function Get-StandInAppxPath {
    $root = if ($env:STANDIN_WINDOWS) { $env:STANDIN_WINDOWS } else { (Get-Location).Path }
    return Join-Path $root 'appx.json'
}

function Read-StandInPackages {
    $path = Get-StandInAppxPath
    if (-not (Test-Path -LiteralPath $path)) { return @() }
    return @(Get-Content -LiteralPath $path -Raw | ConvertFrom-Json)
}

function Get-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name = '*', [switch]$AllUsers)
    foreach ($p in Read-StandInPackages) {
        if ($p.Name -notlike $Name) { continue }
        [PSCustomObject]@{
            Name              = $p.Name
            Publisher         = $p.Publisher
            Architecture      = $p.Architecture
            Version           = $p.Version
            PackageFullName   = $p.PackageFullName
            InstallLocation   = $p.InstallLocation
            IsFramework       = [bool]$p.IsFramework
            PackageFamilyName = $p.PackageFamilyName
            PublisherId       = $p.PublisherId
            IsBundle          = [bool]$p.IsBundle
            SignatureKind     = [int]$p.SignatureKind
        }
    }
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Package, [switch]$AllUsers)
    $packages = @(Read-StandInPackages)
    $found = $packages | Where-Object { $_.PackageFullName -eq $Package }
    if (-not $found) {
        throw "Deployment failed with HRESULT: 0x80073CF1, Package was not found. Removal failed for $Package."
    }
    $rest = @($packages | Where-Object { $_.PackageFullName -ne $Package })
    ConvertTo-Json -InputObject $rest -Depth 5 | Set-Content -LiteralPath (Get-StandInAppxPath)
    foreach ($p in $found) {
        $location = [IO.Path]::Combine((Split-Path (Get-StandInAppxPath)), $p.InstallLocation)
        if ($p.InstallLocation -and (Test-Path -LiteralPath $location)) { Remove-Item -LiteralPath $location -Recurse -Force }
    }
}

Export-ModuleMember -Function Get-AppxPackage, Remove-AppxPackage
