/*
 * Windows side of the USB printer flow. It scans the inventory off the UI thread, asks the user to
 * confirm, runs the elevated installer and judges the outcome by scanning again. Windows may make
 * a new printer the default, so the previous default is recorded before the install and restored
 * afterwards, with a warning when that cannot be confirmed.
 */
namespace Evsaria.Poste;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

public sealed class WindowsUsbPrinterPlatform : IUsbPrinterPlatform {
	[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "GetDefaultPrinterW", SetLastError = true)]
	static extern bool GetDefaultPrinter(System.Text.StringBuilder value, ref int size);

	[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetDefaultPrinterW", SetLastError = true)]
	internal static extern bool SetDefaultPrinter(string name);

	public Task<UsbPrinterSnapshot> ScanAsync() =>
		Task.Run(UsbPrinterInventory.Read);

	public bool ConfirmInstall(Window owner, UsbPrinterPlan plan, string label) =>
		MessageBox.Show(owner, $"Installer cette imprimante de tickets ? / تثبيت طابعة التذاكر هذه؟\n\n{label}\n{plan.Port}\n\nWindows ajoutera une file avec son pilote Generic / Text Only. Aucun pilote téléchargé. L’autorisation administrateur peut être demandée.\nسيضيف ويندوز قائمة باستعمال تعريفه العام دون تنزيل تعريف. قد يطلب موافقة المسؤول.\n\nUn premier périphérique peut devenir l’imprimante par défaut selon les réglages Windows. / قد تصبح الطابعة الأولى افتراضية حسب إعدادات ويندوز.",
			"Evsaria NG — Installer une imprimante / تثبيت طابعة", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

	/// <summary>
	/// Scanning first rejects a plan built from an older scan as "changed", before any UAC prompt.
	/// </summary>
	public async Task<UsbPrinterInstallResult> InstallAsync(UsbPrinterPlan plan) {
		var revalidated = await ScanAsync();
		if (!PrinterSetupRules.Matches(plan, revalidated, DateTimeOffset.UtcNow))
			return new(false, null, "changed", null);
		var previousDefault = DefaultPrinter();
		// Stays -1 if the installer runs longer than three minutes. The rescan then decides, and a
		// missing queue maps to "uncertain".
		int exit = -1;
		try {
			using var process = Process.Start(PrinterSetupElevation.StartInfo(plan)) ??
				throw new InvalidOperationException();
			var finished = process.WaitForExitAsync();
			if (await Task.WhenAny(finished, Task.Delay(TimeSpan.FromMinutes(3))) == finished) {
				await finished;
				exit = process.ExitCode;
			}
		}
		catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
			// 1223 is ERROR_CANCELLED, raised when the user declines the UAC prompt.
			return new(false, null, "cancelled", null);
		}
		var current = await ScanAsync();
		return Complete(plan, current, exit, previousDefault, DefaultPrinter(),
			SetDefaultPrinter, DefaultPrinter);
	}

	public static UsbPrinterInstallResult Complete(UsbPrinterPlan plan, UsbPrinterSnapshot current,
		int exit, string? previousDefault, string? currentDefault,
		Func<string, bool> restore, Func<string?> readDefault) {
		// Success depends only on the snapshot. A nonzero exit with the queue present still counts
		// as installed, and the exit code only chooses the failure reason.
		if (!PrinterSetupRules.Installed(plan, current))
			return new(false, null, exit switch {
				11 or 12 => "changed", 14 => "ambiguous", 15 => "driver", 16 => "policy",
				_ => "uncertain"}, null);
		var warning = RestoreDefaultWarning(plan.Queue, previousDefault, currentDefault,
			restore, readDefault);
		return new(true, plan.Queue, "installed", warning);
	}

	/// <summary>
	/// Returns null when there was no previous default, when the new queue did not become the
	/// default, or when the restore succeeds and a reread confirms it. For example, with previous
	/// "A" and current equal to queue, a restore returning true and a read returning "A" give null,
	/// while a failed restore gives "default".
	/// </summary>
	public static string? RestoreDefaultWarning(string queue, string? previous, string? current,
		Func<string, bool> restore, Func<string?> read) =>
		previous is null || current != queue || restore(previous) && read() == previous ? null : "default";

	internal static string? DefaultPrinter() {
		var count = 0;
		// This call has no buffer and only reports the needed size in characters, terminator
		// included. A size of 0 or 1 means there is no default name, so null is returned.
		GetDefaultPrinter(null!, ref count);
		if (count <= 1)
			return null;
		var buffer = new System.Text.StringBuilder(count);
		return GetDefaultPrinter(buffer, ref count) ? buffer.ToString() : null;
	}
}
