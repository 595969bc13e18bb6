# Stand-in for Microsoft's MSOnline module and the online directory behind it, which can't be had here.
# It signs in against, and answers from, a tenant directory held in a JSON file: the file named by
# $env:MSONLINE_DATA, else tenants.json beside this module, read again on each sign-in.

# Licences and service statuses are read by .NET reflection, so they are instances of real types,
# held in lists with Count and Item.
class ServicePlan
{
    [string]$ServiceName
    [string]$ServicePlanId
    [string]$ServiceType
    [string]$TargetClass
}

class ServiceStatus
{
    [ServicePlan]$ServicePlan
    [int]$ProvisioningStatus
}

class License
{
    [string]$AccountSkuId
    [System.Collections.Generic.List[ServiceStatus]]$ServiceStatus
}

# The signed-in tenant of this runspace
$script:Tenant = $null

function Connect-MsolService
{
    [CmdletBinding()]
    param([PSCredential]$Credential)
    $dataFile = $env:MSONLINE_DATA
    if (-not $dataFile)
    {
        $dataFile = Join-Path $PSScriptRoot 'tenants.json'
    }
    $password = $Credential.GetNetworkCredential().Password
    $tenant = Get-Content -Raw $dataFile | ConvertFrom-Json | Where-Object { $_.UserName -eq $Credential.UserName -and $_.Password -ceq $password }
    if ($null -eq $tenant)
    {
        Write-Error "Sign-in refused for $($Credential.UserName): unknown user name or wrong password."
        return
    }
    foreach ($sku in $tenant.AccountSkus)
    {
        $sku.ServiceStatus = [System.Collections.Generic.List[ServiceStatus]]$sku.ServiceStatus
    }
    foreach ($user in $tenant.Users)
    {
        $user | Add-Member -Force -NotePropertyName Licenses -NotePropertyValue ([System.Collections.Generic.List[License]]$user.Licenses)
        foreach ($name in 'ProxyAddresses', 'AlternateEmailAddresses', 'AlternateMobilePhones')
        {
            $user | Add-Member -Force -NotePropertyName $name -NotePropertyValue ([System.Collections.Generic.List[string]]$user.$name)
        }
    }
    $script:Tenant = $tenant
}

function Get-SignedInTenant
{
    if ($null -eq $script:Tenant)
    {
        Write-Error "Nobody has signed in on this session: run Connect-MsolService first."
    }
    $script:Tenant
}

function Get-MsolDomain
{
    (Get-SignedInTenant).Domains
}

function Get-MsolAccountSku
{
    (Get-SignedInTenant).AccountSkus
}

function Get-MsolUser
{
    param([switch]$All)
    (Get-SignedInTenant).Users
}

function Get-MsolCompanyInformation
{
    (Get-SignedInTenant).Company
}

Export-ModuleMember -Function *-Msol*
