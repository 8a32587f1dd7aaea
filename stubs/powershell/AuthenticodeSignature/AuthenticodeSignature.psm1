# Stand-in for Windows' Get-AuthenticodeSignature: the status comes from "osslsigncode verify"
# against the stand-in machine's trusted roots ($env:STANDIN_WINDOWS/roots.pem).

function Get-AuthenticodeSignature {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$LiteralPath)
    $root = if ($env:STANDIN_WINDOWS) { $env:STANDIN_WINDOWS } else { (Get-Location).Path }
    $output = & osslsigncode verify -in $LiteralPath -CAfile (Join-Path $root 'roots.pem') 2>&1 | Out-String
    $status = if ($LASTEXITCODE -eq 0) { 'Valid' }
              elseif ($output -match 'No signature found') { 'NotSigned' }
              else { 'HashMismatch' }
    [PSCustomObject]@{ Status = $status; Path = $LiteralPath; StatusMessage = $output.Trim() }
}

Export-ModuleMember -Function Get-AuthenticodeSignature
