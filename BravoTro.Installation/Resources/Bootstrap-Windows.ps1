# Runs elevated from ComponentInstaller.ProvisionRestaurantServerAsync: checks the verified server
# package again, extracts it under Program Files and hands over to the package's Provision-Restaurant.ps1.
param(
    [Parameter(Mandatory)][string]$PackagePath,
    [Parameter(Mandatory)][string]$ExpectedSha256,
    [Parameter(Mandatory)][Guid]$TenantId,
    [Parameter(Mandatory)][string]$TenantName,
    [Parameter(Mandatory)][string]$RestaurantUrl
)
$ErrorActionPreference = 'Stop'
if ((Get-FileHash -LiteralPath $PackagePath -Algorithm SHA256).Hash -ne $ExpectedSha256) {
    throw 'El paquete del servidor cambió después de verificarse.'
}
$destino = Join-Path $env:ProgramFiles ('BrimezoRestaurant\' + $ExpectedSha256.Substring(0, 12).ToLowerInvariant())
if (-not (Test-Path -LiteralPath $destino)) {
    Expand-Archive -LiteralPath $PackagePath -DestinationPath $destino
}
& (Join-Path $destino 'Provision-Restaurant.ps1') -TenantId $TenantId -TenantName $TenantName -RestaurantUrl $RestaurantUrl
if ($LASTEXITCODE) { throw "Provision-Restaurant.ps1 terminó con el código $LASTEXITCODE." }
