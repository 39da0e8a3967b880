<#
Invoke-RemoteCollect.ps1 - runs the ServerParity collector on another computer (Windows PowerShell 5.1).

Sends the text of Collect-ServerSnapshot.ps1 to -ComputerName over PowerShell remoting (WinRM)
with Invoke-Command and prints the JSON snapshot it returns on standard output. Like the
collector, it only reads. On failure the remoting error's message goes to standard error and the
exit code is 1.
A user name and password, when wanted, come in the environment variables SERVERPARITY_USER and
SERVERPARITY_PASSWORD (never on the command line); without them the current account is used.
#>
param(
    [Parameter(Mandatory = $true)][string]$ComputerName,
    [Parameter(Mandatory = $true)][string]$CollectorPath,
    [string[]]$Categories = @(),
    [int]$BudgetSeconds = 60,
    [switch]$IncludeRootCertificates
)

$ErrorActionPreference = 'Stop'
try {
    $text = [System.IO.File]::ReadAllText($CollectorPath)
    $invoke = @{
        ComputerName = $ComputerName
        ScriptBlock  = [scriptblock]::Create($text)
        # The collector's positions: categories, budget, root certificates. It splits "OS,Service".
        ArgumentList = @(, [string[]]$Categories) + $BudgetSeconds + $IncludeRootCertificates.IsPresent
    }
    if ($env:SERVERPARITY_USER) {
        $password = New-Object System.Security.SecureString
        foreach ($ch in "$env:SERVERPARITY_PASSWORD".ToCharArray()) { $password.AppendChar($ch) }
        $invoke.Credential = New-Object System.Management.Automation.PSCredential($env:SERVERPARITY_USER, $password)
    }
    $env:SERVERPARITY_PASSWORD = $null

    $output = @(Invoke-Command @invoke)
    $json = ($output | ForEach-Object { "$_" }) -join "`n"
    if (-not $json.Trim()) { throw "The collector on $ComputerName returned nothing." }
    $json
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
