/*
 * Immutable records for a scan of USB printer devices, ports and queues, and for the install plan
 * built from that scan.
 */
namespace Evsaria.Poste;

public sealed record UsbPrinterDevice(string InstanceId, string Label, string Port);
public sealed record UsbPrinterPort(string Name, string Monitor);
public sealed record UsbPrinterQueue(string Name, string Port, string Driver);
public sealed record UsbPrinterSnapshot(UsbPrinterDevice[] Devices, UsbPrinterPort[] Ports,
	UsbPrinterQueue[] Queues);
public sealed record UsbPrinterPlan(string InstanceId, string Port, string Queue, string Driver,
	DateTimeOffset CreatedAt);
