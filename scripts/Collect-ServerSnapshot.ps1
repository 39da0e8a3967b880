<#
Collect-ServerSnapshot.ps1 - the ServerParity collector (Windows PowerShell 5.1).

Reads this server's operating system, services, installed software, IIS sites and application
pools, and certificates, and prints them as one JSON object on standard output. It only reads:
it changes nothing on the server and writes no file.

Run it by hand (as administrator), then import snapshot.json into ServerParity:
  powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Collect-ServerSnapshot.ps1 | Out-File -Encoding ascii .\snapshot.json
Options: -Categories OS,Service,Software,IIS,Certificate (default: all of them),
-IncludeRootCertificates (also the Root and CA stores), -BudgetSeconds 60 (how long each
category may take before it is reported as not read; 0 = no limit).
#>
# The positions let Invoke-Command -ArgumentList pass categories, budget and the switch in order.
param(
    [Parameter(Position = 0)][string[]]$Categories = @(),
    [Parameter(Position = 1)][int]$BudgetSeconds = 60,
    [Parameter(Position = 2)][switch]$IncludeRootCertificates
)

# Each reader runs in its own runspace and returns @{ Key = ...; Props = [ordered]@{...} } items.
$readers = [ordered]@{
    OS = {
        $os = Get-CimInstance Win32_OperatingSystem -ErrorAction Stop
        $ubr = (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -ErrorAction SilentlyContinue).UBR
        @{ Key = 'Operating system'; Props = [ordered]@{
            Caption = "$($os.Caption)".Trim(); Build = $os.BuildNumber; Version = $os.Version
            Architecture = $os.OSArchitecture; Revision = $ubr } }
    }
    Service = {
        $modes = @{ Auto = 'Automatic'; Manual = 'Manual'; Disabled = 'Disabled' }
        foreach ($s in Get-CimInstance Win32_Service -ErrorAction Stop) {
            $mode = $modes["$($s.StartMode)"]
            if (-not $mode) { $mode = "$($s.StartMode)" }
            if ($mode -eq 'Automatic' -and $s.DelayedAutoStart) { $mode = 'Automatic (Delayed Start)' }
            @{ Key = $s.Name; Props = [ordered]@{
                DisplayName = $s.DisplayName; StartupType = $mode; State = $s.State; Account = $s.StartName } }
        }
    }
    Software = {
        $paths = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
                 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
        foreach ($p in Get-ItemProperty -Path $paths -ErrorAction SilentlyContinue) {
            $name = "$($p.DisplayName)".Trim()
            if ($name -and $p.SystemComponent -ne 1) {
                @{ Key = $name; Props = [ordered]@{ Version = $p.DisplayVersion; Publisher = $p.Publisher } }
            }
        }
    }
    IIS = {
        if (-not (Get-Service W3SVC -ErrorAction SilentlyContinue)) { throw 'IIS is not installed on this server.' }
        if (-not (Get-Module -ListAvailable WebAdministration)) {
            throw 'IIS is installed, but not its management scripts (the WebAdministration module), so its configuration cannot be read.'
        }
        Import-Module WebAdministration -ErrorAction Stop
        foreach ($site in Get-Website -ErrorAction Stop) {
            $bindings = @($site.Bindings.Collection | ForEach-Object { "$($_.protocol) $($_.bindingInformation)" }) -join '; '
            @{ Key = "Site:$($site.Name)"; Props = [ordered]@{
                State = $site.State; Bindings = $bindings; PhysicalPath = $site.PhysicalPath } }
        }
        foreach ($pool in Get-ChildItem IIS:\AppPools -ErrorAction Stop) {
            @{ Key = "AppPool:$($pool.Name)"; Props = [ordered]@{
                State = $pool.State; ManagedRuntimeVersion = $pool.managedRuntimeVersion
                PipelineMode = $pool.managedPipelineMode; Identity = $pool.processModel.identityType } }
        }
    }
    Certificate = {
        param($IncludeRoot)
        $stores = @('My', 'WebHosting')
        if ($IncludeRoot) { $stores += 'Root', 'CA' }
        foreach ($store in $stores) {
            if (-not (Test-Path "Cert:\LocalMachine\$store")) { continue }
            foreach ($c in Get-ChildItem "Cert:\LocalMachine\$store" -ErrorAction Stop) {
                @{ Key = "LocalMachine\$store\$($c.Thumbprint)"; Props = [ordered]@{
                    Subject = $c.Subject; Issuer = $c.Issuer
                    NotAfter = $c.NotAfter.ToUniversalTime().ToString('yyyy-MM-dd', [cultureinfo]::InvariantCulture) } }
            }
        }
    }
}

# Runs one reader in a runspace of its own and waits at most BudgetSeconds for it.
function Read-Category([scriptblock]$Reader) {
    $ps = [powershell]::Create()
    try {
        # Any error ends the reader, and so becomes the category's failure.
        [void]$ps.AddScript('$ErrorActionPreference = ''Stop''').AddStatement()
        [void]$ps.AddScript($Reader.ToString()).AddArgument($IncludeRootCertificates.IsPresent)
        $run = $ps.BeginInvoke()
        $wait = if ($BudgetSeconds -gt 0) { [Math]::Min($BudgetSeconds, 2000000) * 1000 } else { -1 }
        if (-not $run.AsyncWaitHandle.WaitOne($wait)) {
            [void]$ps.BeginStop($null, $null)
            $ps = $null   # disposing waits for the stop, which a stuck call may never finish
            throw "Reading this category took longer than $BudgetSeconds seconds, so it was stopped."
        }
        $out = @($ps.EndInvoke($run))   # copied before the runspace is disposed
        , $out
    }
    finally { if ($ps) { $ps.Dispose() } }
}

$all = 'OS', 'Service', 'Software', 'IIS', 'Certificate'
$wanted = @($Categories | ForEach-Object { "$_" -split ',' } | ForEach-Object { $_.Trim() } | Where-Object { $_ })
if ($wanted.Count -eq 0) { $wanted = $all }
$wanted = @($wanted | ForEach-Object { $n = $_; $c = @($all | Where-Object { $_ -eq $n }); if ($c) { $c[0] } else { $n } } |
    Select-Object -Unique)

$items = New-Object System.Collections.Generic.List[object]
$failures = New-Object System.Collections.Generic.List[object]
$seen = @{}   # Category + Key, ignoring case: a repeated key is merged into the first item
foreach ($name in $wanted) {
    if (-not $readers.Contains($name)) {
        $failures.Add([ordered]@{ Category = $name; Reason = "ServerParity has no category named '$name'." })
        continue
    }
    try {
        foreach ($r in (Read-Category $readers[$name])) {
            $props = [ordered]@{}
            foreach ($k in @($r.Props.Keys)) { $props[[string]$k] = [string]$r.Props[$k] }
            $id = $name + "`n" + [string]$r.Key
            if ($seen.ContainsKey($id)) {
                $old = $seen[$id].Props
                foreach ($k in $props.Keys) {
                    if (($old[$k] -split '; ') -notcontains $props[$k]) { $old[$k] = "$($old[$k]); $($props[$k])" }
                }
                continue
            }
            $item = [ordered]@{ Category = $name; Key = [string]$r.Key; Props = $props }
            $seen[$id] = $item
            $items.Add($item)
        }
    }
    catch {
        $e = $_.Exception
        if ($e -is [System.Management.Automation.MethodInvocationException] -and $e.InnerException) { $e = $e.InnerException }
        $failures.Add([ordered]@{ Category = $name; Reason = $e.Message })
    }
}

# ToArray() gives plain arrays, so ConvertTo-Json writes [] or [x] however many there are.
$snapshot = [ordered]@{
    Computer     = [Environment]::MachineName
    CollectedUtc = [DateTime]::UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", [cultureinfo]::InvariantCulture)
    Items        = $items.ToArray()
    Failures     = $failures.ToArray()
}
$json = ConvertTo-Json -InputObject $snapshot -Depth 5 -Compress
# Plain ASCII on any console code page: every other character becomes a \uXXXX escape.
[regex]::Replace($json, '[^\x00-\x7F]', { param($m) '\u{0:x4}' -f [int][char]$m.Value })
