/*
 * Reads the local printer state from Windows in three independent passes, device instances through
 * SetupAPI and ports and print queues through the spooler, and combines them into one
 * UsbPrinterSnapshot. Devices are kept only when PrinterSetupRules.ValidInstance accepts their
 * instance ID; each gets a display name from its registry properties and a port resolved from the
 * registry PortName value. Native failures surface as Win32Exception, and every native list or
 * buffer is released in a finally block.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Evsaria.Poste;

public static class UsbPrinterInventory
{
    /// <summary>
    /// Each call reads fresh state; nothing is cached between snapshots.
    /// </summary>
    public static UsbPrinterSnapshot Read() => new(Devices(), Ports(), Queues());

    static UsbPrinterDevice[] Devices()
    {
        var result = new List<UsbPrinterDevice>();
        // A handle of -1 is treated as failure; once a set is created, it must be destroyed in the
        // finally below.
        nint set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, 6);
        if (set == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
        try {
            // Enumerates by index with no upper bound; error 259 from the enumerator ends the
            // loop, and any other failure throws.
            for (uint index = 0;; index++) {
                // Size must hold the struct's marshalled size before each enumeration call.
                var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
                if (!SetupDiEnumDeviceInfo(set, index, ref info)) {
                    if (Marshal.GetLastWin32Error() == 259) break;
                    throw new System.ComponentModel.Win32Exception();
                }
                var id = new StringBuilder(1024);
                // Devices whose ID cannot be read into the 1024-character buffer, or that
                // ValidInstance rejects, are skipped without error.
                if (SetupDiGetDeviceInstanceId(set, ref info, id, id.Capacity, out _) && PrinterSetupRules.ValidInstance(id.ToString())) {
                    string instance = id.ToString();
                    // The name falls back from property 12 to property 0 and then to the second
                    // backslash-separated segment of the instance ID, and it is cut to 180
                    // characters when added.
                    string friendly = Property(12, set, info) ?? Property(0, set, info) ?? instance.Split('\\')[1];
                    using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters");
                    // A missing key or a non-string PortName yields null; otherwise the name is
                    // uppercased, and ResolvePort receives it together with the instance ID.
                    string? port = (key?.GetValue("PortName") as string)?.ToUpperInvariant();
                    string resolved = PrinterSetupRules.ResolvePort(instance, port);
                    result.Add(new UsbPrinterDevice(instance, friendly.Length > 180 ? friendly[..180] : friendly, resolved));
                }
            }
        } finally {
            SetupDiDestroyDeviceInfoList(set);
        }
        return result.ToArray();
    }

    static UsbPrinterPort[] Ports()
    {
        // First call of a two-call pattern: with no buffer it reports the byte size needed, and a
        // size of 0 with last error 0 means there are no ports, so an empty array is returned
        // while any other error throws.
        EnumPorts(null, 2, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) {
            if (Marshal.GetLastWin32Error() == 0) return Array.Empty<UsbPrinterPort>();
            throw new System.ComponentModel.Win32Exception();
        }
        nint buffer = Marshal.AllocHGlobal(needed);
        try {
            // The second call fills the buffer, and the records are then read at strides of the
            // marshalled PortInfo size.
            if (!EnumPorts(null, 2, buffer, needed, out _, out int count)) throw new System.ComponentModel.Win32Exception();
            // ToArray copies every record into managed strings before the finally frees the
            // buffer; a lazy sequence would read freed memory. Null fields become empty strings.
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<PortInfo>(buffer + i * Marshal.SizeOf<PortInfo>()))
                .Select(p => new UsbPrinterPort(p.Name ?? "", p.Monitor ?? "")).ToArray();
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    static UsbPrinterQueue[] Queues()
    {
        // Same two-call pattern for print queues, with the same empty-result and error handling as
        // Ports.
        EnumPrinters(2, null, 2, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) {
            if (Marshal.GetLastWin32Error() == 0) return Array.Empty<UsbPrinterQueue>();
            throw new System.ComponentModel.Win32Exception();
        }
        nint buffer = Marshal.AllocHGlobal(needed);
        try {
            if (!EnumPrinters(2, null, 2, buffer, needed, out _, out int count))
                throw new System.ComponentModel.Win32Exception();
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<PrinterInfo>(buffer + i * Marshal.SizeOf<PrinterInfo>()))
                .Select(p => new UsbPrinterQueue(p.Name ?? "", p.Port ?? "", p.Driver ?? "")).ToArray();
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads a device registry property into a 2048-byte buffer and decodes it as UTF-16, trimming
    /// the zero padding left in the unused tail; any failure returns null so the caller can fall
    /// back.
    /// </summary>
    static string? Property(uint property, nint set, DeviceInfo info)
    {
        var bytes = new byte[2048];
        return SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, bytes, bytes.Length, out _) ? Encoding.Unicode.GetString(bytes).TrimEnd('\0') : null;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint SetupDiGetClassDevs(nint guid, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetupDiGetDeviceInstanceId(nint set, ref DeviceInfo info, StringBuilder id, int size, out int required);
    /// <summary>
    /// The explicit wide-character entry point matches the UTF-16 decoding in Property, since this
    /// import sets no CharSet.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true)]
    static extern bool SetupDiGetDeviceRegistryProperty(nint set, ref DeviceInfo info, uint property, out uint type, byte[] bytes, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumPorts(string? server, int level, nint ports, int size, out int needed, out int count);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumPrinters(int flags, string? name, int level, nint printers, int size, out int needed, out int count);

    /// <summary>
    /// Sequential layouts mirror the native records that the calls fill; changing field order or
    /// types would make every later field be misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DeviceInfo { public int Size; public Guid Class; public uint DevInst; public nint Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PortInfo { public string? Name, Monitor, Description; public uint Type, Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PrinterInfo { public string? Server, Name, Share, Port, Driver, Comment, Location; public nint DevMode; public string? Separator, Processor, Datatype, Parameters; public nint Security; public uint Attributes, Priority, DefaultPriority, Start, Until, Status, Jobs, Average; }
}
