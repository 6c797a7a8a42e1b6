/*
 * Contracts for cancellable network printer search and address checks, plus user confirmation and
 * install of a plan, reporting with the same result type as USB installs.
 */
namespace Evsaria.Poste;

using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

public interface INetworkPrinterDiscovery
{
    Task<PrinterSearchResult> SearchAsync(CancellationToken cancellation);
}

public interface INetworkPrinterPlatform
{
    Task<NetworkPrinterCheck> CheckAsync(string address, CancellationToken cancellation);
    bool ConfirmInstall(Window owner, NetworkPrinterPlan plan);
    Task<UsbPrinterInstallResult> InstallAsync(NetworkPrinterPlan plan);
}
