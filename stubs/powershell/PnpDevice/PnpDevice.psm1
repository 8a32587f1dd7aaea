# Stand-in for Windows' PnpDevice module: Get-PnpDevice and Get-PnpDeviceProperty over the stand-in
# machine's devices.json ($env:STANDIN_WINDOWS, else the current folder).

function Read-StandInDevices {
    $root = if ($env:STANDIN_WINDOWS) { $env:STANDIN_WINDOWS } else { (Get-Location).Path }
    $path = Join-Path $root 'devices.json'
    if (-not (Test-Path -LiteralPath $path)) { return @() }
    return @(Get-Content -LiteralPath $path -Raw | ConvertFrom-Json)
}

function Get-PnpDevice {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$InstanceId)
    foreach ($d in Read-StandInDevices) {
        if ($InstanceId -and $InstanceId -notcontains $d.InstanceId) { continue }
        $problem = if ($d.Problem) { $d.Problem } else { 'CM_PROB_NONE' }
        [PSCustomObject]@{
            InstanceId   = [string]$d.InstanceId
            FriendlyName = [string]$d.FriendlyName
            Manufacturer = [string]$d.Manufacturer
            Class        = [string]$d.Class
            Present      = [bool]$d.Present
            Problem      = $problem
            Status       = if (-not $d.Present) { 'Unknown' } elseif ($problem -eq 'CM_PROB_NONE') { 'OK' } else { 'Error' }
            HardwareID   = @($d.HardwareIds | Where-Object { $_ })
        }
    }
}

function Get-PnpDeviceProperty {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$InstanceId, [string[]]$KeyName)
    $d = Read-StandInDevices | Where-Object { $_.InstanceId -eq $InstanceId } | Select-Object -First 1
    if (-not $d) { Write-Error "The device $InstanceId was not found."; return }
    foreach ($key in $KeyName) {
        $data = switch ($key) {
            'DEVPKEY_Device_DriverInfPath' { $d.DriverInfPath }
            'DEVPKEY_Device_DriverInfSectionExt' { $d.DriverInfSectionExt }
            'DEVPKEY_Device_HardwareIDs' { , @($d.HardwareIds | Where-Object { $_ }) }
            'DEVPKEY_Device_Parent' { $d.Parent }
            'DEVPKEY_Device_DriverVersion' { $d.DriverVersion }
            'DEVPKEY_Device_DriverDate' { if ($d.DriverDate) { [datetime]$d.DriverDate } }
            'DEVPKEY_Device_InstallDate' { if ($d.InstallDate) { [datetime]$d.InstallDate } }
        }
        if ($data -is [string] -and $data -eq '') { $data = $null }
        [PSCustomObject]@{ InstanceId = $InstanceId; KeyName = $key; Data = $data }
    }
}

Export-ModuleMember -Function Get-PnpDevice, Get-PnpDeviceProperty
