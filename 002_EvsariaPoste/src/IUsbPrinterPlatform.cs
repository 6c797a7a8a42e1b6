/*
 * Abstracts USB printer scanning, user confirmation of an install plan, and the install itself.
 */
namespace Evsaria.Poste;

using System.Windows;
public interface IUsbPrinterPlatform
{
    Task<UsbPrinterSnapshot> ScanAsync();
    bool ConfirmInstall(Window owner, UsbPrinterPlan plan, string label);
    Task<UsbPrinterInstallResult> InstallAsync(UsbPrinterPlan plan);
}
