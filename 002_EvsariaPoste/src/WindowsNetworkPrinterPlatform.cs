/*
 * Checks whether a network ticket printer accepts TCP connections on port 9100, reads the Windows
 * printer ports and queues through a PowerShell script, and runs an elevated install once the user
 * confirms. CheckAsync probes the address and reads a snapshot only when the probe succeeds.
 * InstallAsync re-reads the snapshot to make sure the plan still matches, then records the default
 * printer and starts the elevated process with a three-minute wait. It then reads the snapshot
 * again and passes everything to Complete. Complete bases success on that final snapshot and uses
 * the process exit code only to explain a failure.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Evsaria.Poste;

public sealed class WindowsNetworkPrinterPlatform : INetworkPrinterPlatform
{
    /// <summary>
    /// Emits one compressed JSON object whose Ports, Queues and AllPortNames keys match the
    /// NetworkPrinterSnapshot record. The Port entries use the fields of NetworkPrinterPort. Output
    /// is UTF-8 without a byte-order mark, matching the UTF-8 decoding that ReadAsync sets on the
    /// redirected streams.
    /// </summary>
    public const string ReadScript = """
$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)
Import-Module (Join-Path $PSHOME 'Modules\PrintManagement\PrintManagement.psd1') -ErrorAction Stop
Import-Module (Join-Path $PSHOME 'Modules\CimCmdlets\CimCmdlets.psd1') -ErrorAction Stop
$ports=@(CimCmdlets\Get-CimInstance -ClassName Win32_TCPIPPrinterPort | ForEach-Object { @{Name=$_.Name;Host=$_.HostAddress;Number=[int]$_.PortNumber;Protocol=[int]$_.Protocol;Snmp=[bool]$_.SNMPEnabled} })
$queues=@(PrintManagement\Get-Printer | ForEach-Object { @{Name=$_.Name;Port=$_.PortName;Driver=$_.DriverName} })
$names=@(PrintManagement\Get-PrinterPort | ForEach-Object { $_.Name })
@{Ports=$ports;Queues=$queues;AllPortNames=$names} | ConvertTo-Json -Depth 5 -Compress
""";

    public static async Task<bool> ConnectAsync(
        string address,
        CancellationToken cancellation)
    {
        // Rejecting the address here keeps IPAddress.Parse below from throwing, so bad input
        // returns false.
        if (!NetworkPrinterRules.ValidAddress(address))
            return false;

        // The linked source ends the attempt after three seconds or when the caller cancels,
        // whichever comes first.
        using var timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));

        // InterNetwork restricts the probe to IPv4 addresses.
        using var socket = new TcpClient(AddressFamily.InterNetwork);
        try {
            await socket.ConnectAsync(
                IPAddress.Parse(address),
                9100,
                timeout.Token);

            return true;
        } catch (OperationCanceledException)
            when (!cancellation.IsCancellationRequested) {
            return false;
        } catch (SocketException) {
            return false;
        }
    }

    public async Task<NetworkPrinterCheck> CheckAsync(
        string address,
        CancellationToken cancellation)
    {
        // Unlike ConnectAsync, which returns false, an invalid address here is a caller error.
        if (!NetworkPrinterRules.ValidAddress(address))
            throw new ArgumentException();

        // An unreachable printer gets empty arrays, and the PowerShell read is skipped entirely.
        if (!await ConnectAsync(address, cancellation))
            return new NetworkPrinterCheck(
                address,
                false,
                new NetworkPrinterSnapshot(
                    [],
                    [],
                    []));

        var snapshot = await ReadAsync(cancellation);
        return new NetworkPrinterCheck(address, true, snapshot);
    }

    public bool ConfirmInstall(
        Window owner,
        NetworkPrinterPlan plan) =>
        MessageBox.Show(
            owner,
            "Ajouter cette imprimante de tickets réseau ? / " +
            "إضافة طابعة التذاكر الشبكية هذه؟\n\n" +
            $"{plan.Address}:9100\n\n" +
            "La connexion est disponible, mais le modèle n’a pas été identifié. " +
            "Confirmez qu’il s’agit de votre imprimante de tickets. Windows pourra " +
            "ajouter un port TCP/IP et une file avec le pilote générique Microsoft. " +
            "Aucun pilote téléchargé.\n" +
            "الاتصال متاح لكن الطراز غير معروف. أكد أنها طابعة تذاكرك. قد يضيف " +
            "ويندوز منفذ TCP/IP وقائمة بالتعريف العام لمايكروسوفت دون تنزيل تعريف." +
            "\n\n" +
            "Une première imprimante peut devenir le défaut Windows. / " +
            "قد تصبح الطابعة الأولى افتراضية في ويندوز.",
            "Evsaria NG — Imprimante réseau / طابعة الشبكة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    public async Task<UsbPrinterInstallResult> InstallAsync(
        NetworkPrinterPlan plan)
    {
        // The plan is checked against a fresh snapshot and the current UTC time; if that check
        // fails, nothing is installed and the reason is "changed".
        var current = await ReadAsync(CancellationToken.None);
        if (!NetworkPrinterRules.Matches(
            plan,
            current,
            DateTimeOffset.UtcNow))
            return new UsbPrinterInstallResult(
                false,
                null,
                "changed",
                null);

        // The default printer is captured before installing so Complete can compare it with the
        // default afterwards.
        var previous = WindowsUsbPrinterPlatform.DefaultPrinter();
        // Stays -1 when the process outlives the three-minute wait, which Complete reports as
        // "uncertain" unless the queue appears anyway.
        var exit = -1;
        try {
            using var process = Process.Start(
                NetworkPrinterElevation.StartInfo(plan))
                ?? throw new InvalidOperationException();

            var wait = process.WaitForExitAsync();
            if (await Task.WhenAny(
                wait,
                Task.Delay(TimeSpan.FromMinutes(3))) == wait) {
                await wait;
                exit = process.ExitCode;
            }
        } catch (System.ComponentModel.Win32Exception ex)
            when (ex.NativeErrorCode == 1223) {
            return new UsbPrinterInstallResult(
                false,
                null,
                "cancelled",
                null);
        }

        // The result is judged on this re-read, not on the exit code alone.
        current = await ReadAsync(CancellationToken.None);
        return Complete(
            plan,
            current,
            exit,
            previous,
            WindowsUsbPrinterPlatform.DefaultPrinter(),
            WindowsUsbPrinterPlatform.SetDefaultPrinter,
            WindowsUsbPrinterPlatform.DefaultPrinter);
    }

    public static UsbPrinterInstallResult Complete(
        NetworkPrinterPlan plan,
        NetworkPrinterSnapshot snapshot,
        int exit,
        string previous,
        string current,
        Func<string, bool> restore,
        Func<string> read)
    {
        // If the planned queue is missing, the exit code picks the reason: for example 15 gives
        // "driver", while -1 or any unlisted code gives "uncertain". When the queue is present,
        // the result is success even with a nonzero exit.
        if (!NetworkPrinterRules.Installed(plan, snapshot))
            return new UsbPrinterInstallResult(
                false,
                null,
                exit switch {
                    14 => "ambiguous",
                    15 => "driver",
                    16 => "policy",
                    21 => "unreachable",
                    _ => "uncertain"
                },
                null);

        return new UsbPrinterInstallResult(
            true,
            plan.Queue,
            "installed",
            WindowsUsbPrinterPlatform.RestoreDefaultWarning(
                plan.Queue,
                previous,
                current,
                restore,
                read));
    }

    /// <summary>
    /// The read is limited to fifteen seconds, linked to the caller's token.
    /// </summary>
    public static async Task<NetworkPrinterSnapshot> ReadAsync(
        CancellationToken cancellation)
    {
        var start = NetworkPrinterElevation.PowerShell(ReadScript);
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.StandardOutputEncoding = Encoding.UTF8;
        start.StandardErrorEncoding = Encoding.UTF8;

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException();
        using var timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));

        try {
            // Both redirected streams are drained while waiting for exit, so a full pipe buffer
            // cannot stall the script.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            var text = await output;
            await errors;
            // A nonzero exit code or more than one million characters of output is rejected.
            if (process.ExitCode != 0 || text.Length > 1_000_000)
                throw new InvalidOperationException();

            // A JSON null literal deserializes to null and is turned into an exception.
            return JsonSerializer.Deserialize<NetworkPrinterSnapshot>(
                text,
                new JsonSerializerOptions {
                    PropertyNameCaseInsensitive = true
                }) ?? throw new InvalidOperationException();
        } catch {
            // On any failure, including a timeout, a still-running script and its child processes
            // are killed before the exception is rethrown.
            if (!process.HasExited)
                process.Kill(true);

            throw;
        }
    }
}

/// <summary>
/// One TCP/IP printer port as the script reports it, with the port number and protocol cast to
/// integers.
/// </summary>
public sealed record NetworkPrinterPort(
    string Name,
    string Host,
    int Number,
    int Protocol,
    bool Snmp);

public sealed record NetworkPrinterSnapshot(
    NetworkPrinterPort[] Ports,
    UsbPrinterQueue[] Queues,
    string[] AllPortNames);

public sealed record NetworkPrinterCheck(
    string Address,
    bool Reachable,
    NetworkPrinterSnapshot Snapshot);

/// <summary>
/// The address, port name, queue name and driver to install, together with the moment the plan was
/// made; CreatedAt is passed with the current time to NetworkPrinterRules.Matches.
/// </summary>
public sealed record NetworkPrinterPlan(
    string Address,
    string Port,
    string Queue,
    string Driver,
    DateTimeOffset CreatedAt);
