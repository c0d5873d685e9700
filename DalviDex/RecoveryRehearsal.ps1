# RecoveryRehearsal.ps1 - restores a DalviDex Windows system backup (.dk2) into a temporary Hyper-V virtual machine
# and checks that Windows starts from it. DalviDex (MainForm.RunRecoveryRehearsal) runs it from its own folder as
#   powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File RecoveryRehearsal.ps1 -Archive <backup> -WorkFolder <folder>
# and writes the password or key credential as the one line of standard input.
# Output: "PROGRESS <percent> <text>" lines move DalviDex's progress bar; other lines go to its activity log.
# Exit code 0: Windows started in the test machine. Otherwise the reason is on standard error and the exit code is 1.
# Needs Windows with Hyper-V turned on, run as administrator; the test machine and its disk are removed at the end.
param([Parameter(Mandatory=$true)][string]$Archive, [Parameter(Mandatory=$true)][string]$WorkFolder)
$ErrorActionPreference = 'Stop'
$password = [Console]::In.ReadLine()
$engine = Join-Path $PSScriptRoot 'DalviDexEngine.exe'
$name = 'DalviDex-Rehearsal-' + [Guid]::NewGuid().ToString('N').Substring(0, 8)
$vhd = Join-Path $WorkFolder ($name + '.vhdx')

function Progress([int]$percent, [string]$text) { [Console]::Out.WriteLine("PROGRESS $percent $text"); [Console]::Out.Flush() }

# Runs the archive engine with the given standard input and returns its output; a failure throws with its message.
function Engine([string]$arguments, [string]$stdin) {
    $info = New-Object System.Diagnostics.ProcessStartInfo $engine, $arguments
    $info.UseShellExecute = $false; $info.CreateNoWindow = $true
    $info.RedirectStandardInput = $true; $info.RedirectStandardOutput = $true; $info.RedirectStandardError = $true
    $process = [System.Diagnostics.Process]::Start($info)
    $errors = $process.StandardError.ReadToEndAsync()
    $process.StandardInput.Write($stdin); $process.StandardInput.Close()
    $output = $process.StandardOutput.ReadToEnd(); $process.WaitForExit()
    if ($process.ExitCode -ne 0) { throw ('DalviDexEngine: ' + $errors.Result.Trim()) }
    return $output
}

function Tool([string]$file, [string[]]$arguments) {
    $output = & $file @arguments 2>&1 | Out-String
    if ($LASTEXITCODE -ne 0) { throw ("$file failed: " + $output.Trim()) }
    Write-Output $output.Trim()
}

function FreeLetters() {
    $used = [IO.DriveInfo]::GetDrives() | ForEach-Object { $_.Name.Substring(0, 1).ToUpperInvariant() }
    'SRQPWVUTONMLKJ'.ToCharArray() | ForEach-Object { [string]$_ } | Where-Object { $used -notcontains $_ }
}

$mounted = $false; $created = $false
try {
    if (-not (Get-Command New-VM -ErrorAction SilentlyContinue)) { throw 'Hyper-V is not turned on. Turn on Hyper-V in Windows Features, restart and try again.' }
    if (-not (Test-Path -LiteralPath $engine)) { throw 'DalviDexEngine.exe was not found beside RecoveryRehearsal.ps1.' }
    New-Item -ItemType Directory -Force -Path $WorkFolder | Out-Null

    Progress 5 'Reading the backup'
    $info = (Engine ('--password-stdin inspect "' + $Archive + '"') ($password + "`r`n")) | ConvertFrom-Json
    if ([string]$info.source.kind -ne 'vss-system-volume') { throw 'The selected file is not a Windows system backup.' }

    Progress 10 'Creating the test disk'
    New-VHD -Path $vhd -SizeBytes ([int64]$info.size + 1GB) -Dynamic | Out-Null
    Mount-VHD -Path $vhd; $mounted = $true
    $number = (Get-VHD -Path $vhd).DiskNumber
    $letters = @(FreeLetters); if ($letters.Count -lt 2) { throw 'Two free drive letters are needed for the test disk.' }
    $efi = $letters[0] + ':'; $windows = $letters[1] + ':'
    $script = Join-Path $WorkFolder 'diskpart.txt'
    Set-Content -LiteralPath $script -Encoding Ascii -Value ("select disk $number`r`nclean`r`nconvert gpt`r`ncreate partition efi size=260`r`nformat quick fs=fat32 label=SYSTEM`r`nassign letter=" + $letters[0] + "`r`ncreate partition msr size=16`r`ncreate partition primary`r`nformat quick fs=ntfs label=Windows`r`nassign letter=" + $letters[1] + "`r`nexit`r`n")
    Tool 'diskpart.exe' @('/s', $script) | Out-Null

    Progress 20 'Restoring the backup to the test disk'
    Engine ('--desktop-confirm --password-stdin restore-system "' + $Archive + '" --drive ' + $windows) ($password + "`r`nERASE VOLUME " + $windows + "`r`n") | Out-Null
    Progress 60 'Writing boot files'
    Tool 'bcdboot.exe' @(($windows + '\Windows'), '/s', $efi, '/f', 'UEFI')
    Dismount-VHD -Path $vhd; $mounted = $false

    Progress 65 'Starting the test machine'
    New-VM -Name $name -Generation 2 -MemoryStartupBytes 4GB -VHDPath $vhd -Path $WorkFolder | Out-Null; $created = $true
    Set-VMProcessor -VMName $name -Count 2
    Start-VM -Name $name
    # Windows has started when the guest answers the Hyper-V heartbeat; it gets up to 20 minutes.
    $deadline = (Get-Date).AddMinutes(20)
    while ((Get-Date) -lt $deadline) {
        if ([string](Get-VM -Name $name).Heartbeat -like 'Ok*') { break }
        Start-Sleep -Seconds 10
        Progress ([int](65 + 30 * (1 - ($deadline - (Get-Date)).TotalMinutes / 20))) 'Waiting for Windows to start in the test machine'
    }
    if ([string](Get-VM -Name $name).Heartbeat -notlike 'Ok*') { throw 'Windows did not start in the test machine within 20 minutes.' }
    Write-Output ('Windows started from ' + $Archive + ' in the test machine.')
    Progress 100 'Windows started from the restored backup'
    $code = 0
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    $code = 1
} finally {
    if ($created) { Stop-VM -Name $name -TurnOff -Force -ErrorAction SilentlyContinue; Remove-VM -Name $name -Force -ErrorAction SilentlyContinue }
    if ($mounted) { Dismount-VHD -Path $vhd -ErrorAction SilentlyContinue }
    Remove-Item -LiteralPath $vhd -Force -ErrorAction SilentlyContinue
}
exit $code
