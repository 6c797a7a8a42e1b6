/*
 * Installs a USB ticket printer queue with elevated rights in two steps. StartInfo relaunches the
 * Evsaria.exe host through UAC with Switch and the encoded plan. That host calls Run, which holds
 * a per-port machine-wide mutex, checks the live inventory again and then starts the PowerShell
 * script built by PowerShellStart. The script validates the plan and device binding again, exits 0
 * if an identical queue already exists, and otherwise adds the driver and queue. Its numeric exit
 * code becomes Run's return value.
 */
namespace Evsaria.Poste;

using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

public static class PrinterSetupElevation {
	public const string Switch = "--installer-imprimante-usb";
	/// <summary>
	/// __PLAN__ is replaced by the Base64 plan JSON. The exit codes are: 40 for a driver or port
	/// outside the allowed pattern, 11 when the device is not bound to exactly that port, 14 when
	/// another queue uses the name (in any case) or the port, 15 when adding the driver fails, and
	/// 16 for any other error. Binding and conflicts are checked again after the driver step, so
	/// changes made during that step are caught before Add-Printer.
	/// </summary>
	public const string Script = """
		$ErrorActionPreference = 'Stop'
		$ProgressPreference = 'SilentlyContinue'
		try {
		  Import-Module (Join-Path $PSHOME 'Modules\PrintManagement\PrintManagement.psd1') -ErrorAction Stop
		  Import-Module (Join-Path $PSHOME 'Modules\PnpDevice\PnpDevice.psd1') -ErrorAction Stop
		  $r = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__PLAN__')) | ConvertFrom-Json
		  if ($r.Driver -cne 'Generic / Text Only' -or $r.Port -cnotmatch '^USB[0-9]{3,4}$') { exit 40 }
		  function BoundDevice {
		    $device = @(PnpDevice\Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -ieq $r.InstanceId })
		    if ($device.Count -ne 1) { return $false }
		    $port = $null
		    if ($device[0].InstanceId -match '(?:&|\\)(USB[0-9]{3,4})$') { $port = $Matches[1].ToUpperInvariant() }
		    $key = 'Registry::HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\' + $r.InstanceId + '\Device Parameters'
		    $declared = (Get-ItemProperty -LiteralPath $key -Name PortName -ErrorAction SilentlyContinue).PortName
		    if ($declared -match '^USB[0-9]{3,4}$') {
		      if ($null -ne $port -and $port -ine $declared) { return $false }
		      $port = $declared.ToUpperInvariant()
		    }
		    elseif ($null -ne $declared) { return $false }
		    $known = @(PrintManagement\Get-PrinterPort | Where-Object { $_.Name -ceq $r.Port -and ($_.PortMonitor -replace ' ','') -ieq 'USBMonitor' })
		    return ($port -ceq $r.Port -and $known.Count -eq 1)
		  }
		  if (-not (BoundDevice)) { exit 11 }
		  $queues = @(PrintManagement\Get-Printer)
		  $own = @($queues | Where-Object { $_.Name -ceq $r.Queue -and $_.PortName -ceq $r.Port -and $_.DriverName -ceq $r.Driver })
		  if ($own.Count -eq 1) { exit 0 }
		  if (@($queues | Where-Object { $_.Name -ieq $r.Queue -or ($_.PortName -split ',' | ForEach-Object { $_.Trim() }) -contains $r.Port }).Count -gt 0) { exit 14 }
		  try {
		    if (@(PrintManagement\Get-PrinterDriver | Where-Object { $_.Name -ceq $r.Driver }).Count -eq 0) {
		      PrintManagement\Add-PrinterDriver -Name $r.Driver -ErrorAction Stop
		    }
		  } catch { exit 15 }
		  if (-not (BoundDevice)) { exit 11 }
		  if (@(PrintManagement\Get-Printer | Where-Object { $_.Name -ieq $r.Queue -or ($_.PortName -split ',' | ForEach-Object { $_.Trim() }) -contains $r.Port }).Count -gt 0) { exit 14 }
		  PrintManagement\Add-Printer -Name $r.Queue -DriverName $r.Driver -PortName $r.Port -PrintProcessor 'winprint' -Datatype 'RAW' -ErrorAction Stop
		  exit 0
		} catch { exit 16 }
		""";

	public static ProcessStartInfo StartInfo(UsbPrinterPlan plan) {
		if (!PrinterSetupRules.ValidPlan(plan, DateTimeOffset.UtcNow))
			throw new ArgumentException();
		// Relaunching requires the process path to be the Evsaria.exe host, since Run is reached
		// through Switch on that executable's command line.
		var executable = Environment.ProcessPath ?? throw new InvalidOperationException();
		if (!Path.GetFileName(executable).Equals("Evsaria.exe", StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("Production app host required");
		// UseShellExecute with the runas verb raises the UAC prompt. If the user declines it, the
		// caller gets a Win32Exception from Process.Start.
		var info = new ProcessStartInfo(executable) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
		info.ArgumentList.Add(Switch);
		info.ArgumentList.Add(PrinterSetupRules.Encode(plan));
		return info;
	}

	public static int Run(string[] args) {
		try {
			// A wrong command line, or any exception below, returns 40. This includes a failed
			// decode and is the same code the script uses for a rejected plan.
			if (args.Length != 2 || args[0] != Switch) return 40;
			var plan = PrinterSetupRules.Decode(args[1]);
			using var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return 41;
			// The port is part of the name, and the Global prefix makes the mutex visible across
			// sessions. Two installs for the same port wait on each other, while installs for
			// different ports can run side by side.
			using var mutex = new Mutex(false, "Global\\EvsariaNG-USB-" + plan.Port);
			bool acquired;
			// After an AbandonedMutexException the mutex is still owned by this thread, so it
			// counts as acquired. A 5-second timeout reports 14, the conflict code.
			try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
			catch (AbandonedMutexException) { acquired = true; }
			if (!acquired) return 14;
			try {
				var current = UsbPrinterInventory.Read();
				// An already-installed plan returns 0 without starting PowerShell. A plan that no
				// longer matches the inventory returns 11, the same code the script uses.
				if (PrinterSetupRules.Installed(plan, current)) return 0;
				if (!PrinterSetupRules.Matches(plan, current, DateTimeOffset.UtcNow)) return 11;
				using var process = Process.Start(PowerShellStart(plan)) ??
					throw new InvalidOperationException();
				process.WaitForExit();
				return process.ExitCode;
			}
			finally { mutex.ReleaseMutex(); }
		}
		catch { return 40; }
	}

	public static ProcessStartInfo PowerShellStart(UsbPrinterPlan plan) {
		if (!PrinterSetupRules.ValidPlan(plan, DateTimeOffset.UtcNow))
			throw new ArgumentException();
		var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
			"WindowsPowerShell", "v1.0");
		var encoded = Script.Replace("__PLAN__", PrinterSetupRules.Encode(plan), StringComparison.Ordinal);
		var info = new ProcessStartInfo(Path.Combine(system, "powershell.exe")) {
			UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
		// This limits module lookup in the child process to the system PowerShell module folder.
		info.Environment["PSModulePath"] = Path.Combine(system, "Modules");
		info.ArgumentList.Add("-NoProfile");
		info.ArgumentList.Add("-NonInteractive");
		info.ArgumentList.Add("-EncodedCommand");
		// -EncodedCommand takes Base64 of UTF-16LE text, so Encoding.Unicode is used.
		info.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(encoded)));
		return info;
	}
}
