# Stand-in for the Windows-only PowerShell modules that SetupEngine's scripts call (SmbShare,
# NetSecurity, NetTCPIP, NetConnection, Microsoft.PowerShell.LocalAccounts). It is part of the
# stand-in for the Windows host in stubs/: every cmdlet reads and writes one JSON state file that
# net.exe, icacls.exe and netsh.exe share, so each call sees what the earlier ones did. Only the
# parameters that SetupEngine passes exist; "not found" goes through Write-Error, so
# -ErrorAction SilentlyContinue and Stop behave as on Windows.

function Get-StandInStatePath {
    if ($env:WINDOWS_STANDIN_STATE) { return $env:WINDOWS_STANDIN_STATE }
    Join-Path $HOME '.windows-standin/state.json'
}

# A missing state file is a stock Windows PC: the built-in Administrator only, no shares, no
# firewall rule of the program's, SMB2 on, the SMB server listening on 445, one connected network.
function Read-StandInState {
    $path = Get-StandInStatePath
    if (Test-Path -LiteralPath $path) {
        return Get-Content -LiteralPath $path -Raw | ConvertFrom-Json
    }
    $machineSid = 'S-1-5-21-' + ((1..3 | ForEach-Object { Get-Random -Minimum 100000000 -Maximum 2147483647 }) -join '-')
    [pscustomobject]@{
        MachineSid         = $machineSid
        NextRid            = 1001
        Users              = @([pscustomobject]@{ Name = 'Administrator'; SID = "$machineSid-500"; Enabled = $false; PasswordNeverExpires = $true })
        Shares             = @()
        Acl                = @()
        FirewallRules      = @()
        EnableSMB2Protocol = $true
        SmbServerListening = $true
        NetworkProfiles    = @([pscustomobject]@{ Name = 'Network'; InterfaceAlias = 'Ethernet'; NetworkCategory = 'Private'; IPv4Connectivity = 'Internet' })
    }
}

function Save-StandInState($machine) {
    $path = Get-StandInStatePath
    $null = New-Item -ItemType Directory -Force -Path (Split-Path -Parent $path)
    $machine | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $path
}

# Accepts MACHINE\name or a bare name, as Windows resolves a local account.
function Resolve-StandInUser($machine, [string]$AccountName) {
    $parts = $AccountName -split '\\', 2
    if ($parts.Count -eq 2 -and $parts[0] -ne [Environment]::MachineName -and $parts[0] -ne '.') { return $null }
    $machine.Users | Where-Object Name -eq $parts[-1] | Select-Object -First 1
}

function Get-LocalUser {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    $user = (Read-StandInState).Users | Where-Object Name -eq $Name
    if (-not $user) { Write-Error -Message "User $Name was not found." -Category ObjectNotFound; return }
    [pscustomobject]@{ Name = $user.Name; Enabled = $user.Enabled; SID = [pscustomobject]@{ Value = $user.SID } }
}

# A new account gets the machine SID's next RID, as "net user /add" and New-LocalUser do. The
# password is kept in the state file, so a run can show which one the account got.
function Add-StandInUser($machine, [string]$Name, [bool]$Enabled, [string]$Password) {
    $machine.Users = @($machine.Users) + [pscustomobject]@{
        Name = $Name; SID = "$($machine.MachineSid)-$($machine.NextRid)"; Enabled = $Enabled; PasswordNeverExpires = $false; Password = $Password
    }
    $machine.NextRid++
    Save-StandInState $machine
}

function New-LocalUser {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][securestring]$Password)
    $machine = Read-StandInState
    if ($machine.Users | Where-Object Name -eq $Name) { Write-Error -Message "User $Name already exists." -Category ResourceExists; return }
    Add-StandInUser $machine $Name $true (ConvertFrom-SecureString $Password -AsPlainText)
    [pscustomobject]@{ Name = $Name; Enabled = $true }
}

function Set-LocalUser {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [bool]$PasswordNeverExpires)
    $machine = Read-StandInState
    $user = $machine.Users | Where-Object Name -eq $Name
    if (-not $user) { Write-Error -Message "User $Name was not found." -Category ObjectNotFound; return }
    $user.PasswordNeverExpires = $PasswordNeverExpires
    Save-StandInState $machine
}

function Get-SmbShare {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    $share = (Read-StandInState).Shares | Where-Object Name -eq $Name
    if (-not $share) { Write-Error -Message "No MSFT_SMBShare objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    [pscustomobject]@{ Name = $share.Name; Path = $share.Path; Description = '' }
}

function New-SmbShare {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$Path, [string[]]$FullAccess = @())
    $machine = Read-StandInState
    if (-not (Test-Path -LiteralPath $Path -PathType Container)) { Write-Error -Message 'The system cannot find the file specified.' -Category ObjectNotFound; return }
    if ($machine.Shares | Where-Object Name -eq $Name) { Write-Error -Message 'The name has already been shared.' -Category ResourceExists; return }
    $access = foreach ($account in $FullAccess) {
        $user = Resolve-StandInUser $machine $account
        if (-not $user) { Write-Error -Message 'No mapping between account names and security IDs was done.' -Category InvalidArgument; return }
        [pscustomobject]@{ AccountName = "$([Environment]::MachineName)\$($user.Name)"; AccessControlType = 'Allow'; AccessRight = 'Full' }
    }
    $machine.Shares = @($machine.Shares) + [pscustomobject]@{ Name = $Name; Path = $Path; Access = @($access) }
    Save-StandInState $machine
    [pscustomobject]@{ Name = $Name; Path = $Path; Description = '' }
}

function Remove-SmbShare {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [switch]$Force)
    $machine = Read-StandInState
    if (-not ($machine.Shares | Where-Object Name -eq $Name)) { Write-Error -Message "No MSFT_SMBShare objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    $machine.Shares = @($machine.Shares | Where-Object Name -ne $Name)
    Save-StandInState $machine
}

function Get-SmbShareAccess {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    $share = (Read-StandInState).Shares | Where-Object Name -eq $Name
    if (-not $share) { Write-Error -Message "No MSFT_SMBShare objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    foreach ($entry in $share.Access) {
        [pscustomobject]@{ Name = $share.Name; ScopeName = '*'; AccountName = $entry.AccountName; AccessControlType = $entry.AccessControlType; AccessRight = $entry.AccessRight }
    }
}

# Grant replaces the account's Allow entry; Revoke drops every entry of the account.
function Grant-SmbShareAccess {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$AccountName, [Parameter(Mandatory)][ValidateSet('Full', 'Change', 'Read')][string]$AccessRight, [switch]$Force)
    Set-StandInShareAccess $Name $AccountName $AccessRight
}

function Revoke-SmbShareAccess {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$AccountName, [switch]$Force)
    Set-StandInShareAccess $Name $AccountName $null
}

function Set-StandInShareAccess {
    [CmdletBinding()]
    param([string]$Name, [string]$AccountName, [string]$AccessRight)
    $machine = Read-StandInState
    $share = $machine.Shares | Where-Object Name -eq $Name
    if (-not $share) { Write-Error -Message "No MSFT_SMBShare objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    $user = Resolve-StandInUser $machine $AccountName
    if (-not $user) { Write-Error -Message 'No mapping between account names and security IDs was done.' -Category InvalidArgument; return }
    $account = "$([Environment]::MachineName)\$($user.Name)"
    $kept = @($share.Access | Where-Object { $_.AccountName -ne $account -or ($AccessRight -and $_.AccessControlType -ne 'Allow') })
    if ($AccessRight) { $kept += [pscustomobject]@{ AccountName = $account; AccessControlType = 'Allow'; AccessRight = $AccessRight } }
    $share.Access = $kept
    Save-StandInState $machine
}

function Get-SmbServerConfiguration {
    [CmdletBinding()]
    param()
    [pscustomobject]@{ EnableSMB2Protocol = [bool](Read-StandInState).EnableSMB2Protocol }
}

function Get-NetTCPConnection {
    [CmdletBinding()]
    param([uint16]$LocalPort, [string]$State)
    $machine = Read-StandInState
    if (-not ($LocalPort -eq 445 -and $State -eq 'Listen' -and $machine.SmbServerListening)) {
        Write-Error -Message "No MSFT_NetTCPConnection objects found with property 'LocalPort' equal to '$LocalPort'." -Category ObjectNotFound
        return
    }
    foreach ($address in '0.0.0.0', '::') { [pscustomobject]@{ LocalAddress = $address; LocalPort = 445; State = 'Listen' } }
}

function Get-NetConnectionProfile {
    [CmdletBinding()]
    param()
    (Read-StandInState).NetworkProfiles
}

function Get-NetFirewallRule {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$DisplayName)
    $rules = @((Read-StandInState).FirewallRules | Where-Object DisplayName -eq $DisplayName)
    if (-not $rules) { Write-Error -Message "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$DisplayName'." -Category ObjectNotFound; return }
    foreach ($rule in $rules) {
        [pscustomobject]@{ Name = $rule.Name; DisplayName = $rule.DisplayName; Enabled = $rule.Enabled; Direction = $rule.Direction; Action = $rule.Action; Profile = $rule.Profile }
    }
}

function Get-NetFirewallPortFilter {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$AssociatedNetFirewallRule)
    process {
        $rule = (Read-StandInState).FirewallRules | Where-Object Name -eq $AssociatedNetFirewallRule.Name
        [pscustomobject]@{ Protocol = $rule.Protocol; LocalPort = $rule.LocalPort }
    }
}

function Get-NetFirewallAddressFilter {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$AssociatedNetFirewallRule)
    process {
        $rule = (Read-StandInState).FirewallRules | Where-Object Name -eq $AssociatedNetFirewallRule.Name
        [pscustomobject]@{ RemoteAddress = @($rule.RemoteAddress) }
    }
}

function Remove-NetFirewallRule {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$DisplayName)
    $machine = Read-StandInState
    if (-not ($machine.FirewallRules | Where-Object DisplayName -eq $DisplayName)) {
        Write-Error -Message "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$DisplayName'." -Category ObjectNotFound
        return
    }
    $machine.FirewallRules = @($machine.FirewallRules | Where-Object DisplayName -ne $DisplayName)
    Save-StandInState $machine
}
