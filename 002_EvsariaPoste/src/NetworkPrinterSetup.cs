/*
 * Finds hosts on the machine's local IPv4 subnets that accept connections on TCP port 9100 and
 * installs a chosen one as a raw Windows print queue. WindowsNetworkPrinterDiscovery collects
 * adapter addresses. NetworkPrinterDiscoveryRules.Scope turns them into a capped host list,
 * SearchAsync probes those hosts in parallel, and WithWindowsPrinters merges the hits with
 * existing Windows ports and queues into ranked candidates. Installation runs in a second,
 * elevated instance of the executable: StartInfo launches it with an encoded plan, and Run
 * rechecks the plan under a machine-wide mutex before handing it to an embedded PowerShell script.
 */
namespace Evsaria.Poste
{
    /// <summary>
    /// Addresses holds the hosts that answered, Ranges the scanned networks as CIDR text, and
    /// Limited whether the scope was narrowed or capped. Candidates stays null until
    /// WithWindowsPrinters fills it, and InventoryUnavailable is set only when no printer snapshot
    /// could be read.
    /// </summary>
    public sealed record PrinterSearchResult(
        string[] Addresses,
        string[] Ranges,
        bool Limited,
        PrinterSearchCandidate[]? Candidates = null,
        bool InventoryUnavailable = false);

    public static class NetworkPrinterDiscoveryRules
    {
        public const int MaxHosts = 1_024;
        public const int MaxNetworks = 4;
        /// <summary>
        /// Besides capping concurrent probes, this value is the smallest prefix length Scope
        /// allows, so every scanned range is at most a /24.
        /// </summary>
        public const int Parallelism = 24;

        public static PrinterSearchScope Scope(System.Collections.Generic.IEnumerable<PrinterLocalAddress> local)
        {
            var source = System.Linq.Enumerable.ToArray(local);
            // Keeps entries with a prefix from /8 to /30, drops duplicates and sorts by address
            // text, so which networks survive the MaxNetworks cap does not depend on adapter
            // order.
            var addresses = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(source, static address =>
                NetworkPrinterRules.ValidAddress(address.Address) && address.PrefixLength is >= 8 and <= 30)), static address => address.Address, System.StringComparer.Ordinal));
            // Built from every input, including entries filtered out above, so no address
            // belonging to this machine is ever probed.
            var local_addresses = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(source, static address => address.Address), System.StringComparer.Ordinal);
            var truncated = false;
            var hosts = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var networks = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var item in addresses)
            {
                var prefix = System.Math.Max(Parallelism, item.PrefixLength);
                truncated |= prefix != item.PrefixLength;
                var bytes = System.Net.IPAddress.Parse(item.Address).GetAddressBytes();
                // Packs the octets big-endian; the int can be negative when the first octet is 128
                // or more, but the uint cast below keeps the same bits.
                var value = bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
                var mask = uint.MaxValue << (32 - prefix);
                var network = (uint)value & mask;
                var broadcast = network | ~mask;
                static string Text(uint value) => $"{value >> 24}.{value >> 16 & 255}.{value >> 8 & 255}.{value & 255}";
                var cidr = Text(network) + "/" + prefix;
                // Duplicates are skipped before the cap check, so two local addresses in the same
                // network neither use a second slot nor set truncated.
                if (networks.Contains(cidr))
                {
                    continue;
                }
                if (networks.Count >= MaxNetworks) { truncated = true; continue; }
                networks.Add(cidr);
                // Network and broadcast addresses are excluded, so a /24 yields hosts .1 to .254
                // and a /30 yields two hosts.
                for (var candidate = network + 1; candidate < broadcast; candidate++)
                {
                    var text = Text(candidate);
                    if (local_addresses.Contains(text) || !NetworkPrinterRules.ValidAddress(text))
                    {
                        continue;
                    }
                    // Hitting the cap ends only this network's loop; any later network stops at
                    // its first valid host for the same reason.
                    if (hosts.Count >= MaxHosts) { truncated = true; break; }
                    hosts.Add(text);
                }
            }
            return new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Order(hosts, System.StringComparer.Ordinal)),
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Order(networks, System.StringComparer.Ordinal)),
                truncated);
        }

        /// <summary>
        /// Calls connect once per scoped address, at most Parallelism at a time. The result keeps
        /// the scope's ranges and Limited flag, leaves Candidates null, and cancellation surfaces
        /// as an exception rather than a partial result.
        /// </summary>
        public static async System.Threading.Tasks.Task<PrinterSearchResult> SearchAsync(
            PrinterSearchScope scope,
            System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> connect,
            System.Threading.CancellationToken cancellation)
        {
            var found = new System.Collections.Concurrent.ConcurrentBag<string>();
            await System.Threading.Tasks.Parallel.ForEachAsync(scope.Addresses, new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = Parallelism,
                CancellationToken = cancellation
            }, async (address, token) =>
            {
                token.ThrowIfCancellationRequested();
                if (await connect(address, token)) found.Add(address);
            });
            // The bag gives no order, so the hits are sorted for a stable result.
            return new([.. System.Linq.Enumerable.Order(System.Linq.Enumerable.Distinct(found), System.StringComparer.Ordinal)], scope.Ranges, scope.Limited);
        }

        /// <summary>
        /// Adds candidates drawn from two sources: hosts that answered, and hosts of existing
        /// Windows ports that lie inside the scanned scope. A null snapshot leaves the addresses as
        /// found and only marks the inventory as unavailable.
        /// </summary>
        public static PrinterSearchResult WithWindowsPrinters(
            PrinterSearchResult found, PrinterSearchScope scope, NetworkPrinterSnapshot? snapshot)
        {
            if (snapshot is null)
            {
                return found with { InventoryUnavailable = true };
            }
            var existing_addresses = System.Linq.Enumerable.ToHashSet(found.Addresses, System.StringComparer.Ordinal);
            var scanned_addresses = System.Linq.Enumerable.ToHashSet(scope.Addresses, System.StringComparer.Ordinal);
            // Port hosts outside the scanned addresses are ignored, so only printers on the
            // searched networks are offered.
            var port_addresses = System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(snapshot.Ports, static port => port.Host), scanned_addresses.Contains);
            var candidates = new System.Collections.Generic.List<PrinterSearchCandidate>();
            foreach (var address in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(existing_addresses, port_addresses), System.StringComparer.Ordinal))
            {
                var (kind, port, queue_name) = NetworkPrinterRules.Inspect(address, snapshot);
                var reachable = existing_addresses.Contains(address);
                // A host that did not answer is kept only when Inspect reports an existing
                // installation for it.
                if (!reachable && kind != "existing") continue;
                // The matching queue is looked up only for existing installations; otherwise queue
                // name and driver stay null when passed to the detection helpers.
                var queue = kind == "existing" ? System.Linq.Enumerable.FirstOrDefault(snapshot.Queues, item =>
                    item.Port == port && item.Name == queue_name) : null;
                candidates.Add(new(address, reachable, queue?.Name, queue?.Driver,
                    TicketPrinterDetection.Suggest(queue?.Driver, null),
                    TicketPrinterDetection.LooksNonThermal(queue?.Driver, null),
                    kind == "ambiguous"));
            }
            // Sort order: entries that are neither non-thermal nor ambiguous come first (false
            // sorts before true), then those with an existing queue, then reachable ones, then by
            // address text.
            return found with
            {
                Candidates = [.. System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.ThenByDescending(
                        System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderBy(candidates, static item => item.NonThermal || item.Ambiguous), static item => item.ExistingQueue is not null),
                        static item => item.Reachable),
                    static item => item.Address, System.StringComparer.Ordinal)]
            };
        }
    }

    public sealed class WindowsNetworkPrinterDiscovery : INetworkPrinterDiscovery
    {
        /// <summary>
        /// Gathers IPv4 addresses, builds the scope, then runs the port probe and the printer
        /// inventory read concurrently under a shared 45-second limit before merging them.
        /// </summary>
        public async System.Threading.Tasks.Task<PrinterSearchResult> SearchAsync(System.Threading.CancellationToken cancellation)
        {
            var local = new System.Collections.Generic.List<PrinterLocalAddress>();
            foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                cancellation.ThrowIfCancellationRequested();
                // Only adapters that are up and are wired Ethernet or Wi-Fi count; loopback,
                // tunnel and other adapter types are skipped.
                if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is not (
                        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
                        System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)) continue;
                var properties = adapter.GetIPProperties();
                local.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(properties.UnicastAddresses, static address =>
                        address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork),
                    static address => new PrinterLocalAddress(address.Address.ToString(), address.PrefixLength)));
            }

            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(System.TimeSpan.FromSeconds(45));
            var scope = NetworkPrinterDiscoveryRules.Scope(local);
            var search = NetworkPrinterDiscoveryRules.SearchAsync(scope, ConnectAsync, timeout.Token);
            // With nothing to probe, the inventory is not read at all, so the result has no
            // candidates and InventoryUnavailable stays false.
            if (scope.Addresses.Length == 0) return await search;
            var inventory = ReadInventoryAsync(timeout.Token);
            // Both tasks are awaited together so that a fault or timeout in either one surfaces
            // before the merge.
            await System.Threading.Tasks.Task.WhenAll(search, inventory);
            return NetworkPrinterDiscoveryRules.WithWindowsPrinters(await search, scope, await inventory);
        }

        /// <summary>
        /// Turns a cancellation raised inside the platform read into a null snapshot, which the
        /// merge reports as unavailable inventory. When the caller's token itself was cancelled,
        /// including by the 45-second limit, the exception propagates instead.
        /// </summary>
        private static async System.Threading.Tasks.Task<NetworkPrinterSnapshot?> ReadInventoryAsync(
            System.Threading.CancellationToken cancellation)
        {
            try
            {
                return await WindowsNetworkPrinterPlatform.ReadAsync(cancellation);
            }
            catch (System.OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                return null;
            }
        }

        // Probes the raw printing port. A short timeout with high parallelism keeps an
        // ordinary /24 scan fast without multicast.
        private static async System.Threading.Tasks.Task<bool> ConnectAsync(string address, System.Threading.CancellationToken cancellation)
        {
            if (!NetworkPrinterRules.ValidAddress(address)) return false;
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // With 800 ms per host and 24 probes in flight, a full /24 of 254 hosts takes at most
            // about 11 rounds, roughly 9 seconds.
            timeout.CancelAfter(800);
            using var socket = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            try
            {
                await socket.ConnectAsync(System.Net.IPAddress.Parse(address), 9_100, timeout.Token);
                return true;
            }
            catch (System.OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // Only this probe's own timeout is absorbed as "no printer"; cancellation of the
                // outer token propagates and ends the whole search.
                return false;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Refused or unreachable connections simply mean no printer at this address.
                return false;
            }
        }
    }

    // The runas child receives an exact plan and performs all administrative work:
    // adding the generic text driver if missing, creating one TCP port and one raw queue.
    // It never replaces an existing printer or port; mismatches abort with distinct exit codes.
    public static class NetworkPrinterElevation
    {
        /// <summary>
        /// Marks the elevated command line that Run accepts as its first argument.
        /// </summary>
        public const string Switch = "--installer-imprimante-reseau";

        /// <summary>
        /// The script decodes the plan from Base64 UTF-8 JSON and exits 40 if the driver or queue
        /// name departs from the fixed pattern. It exits 14 if the port or queue preconditions
        /// fail, 21 if the host does not answer within 3 seconds, 15 if adding the driver fails, 16
        /// on any other error and 0 on success. It rechecks the preconditions after each change,
        /// because the driver or port step could alter what exists.
        /// </summary>
        public const string Script = """
$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue'
try {
  Import-Module (Join-Path $PSHOME 'Modules\PrintManagement\PrintManagement.psd1') -ErrorAction Stop
  Import-Module (Join-Path $PSHOME 'Modules\CimCmdlets\CimCmdlets.psd1') -ErrorAction Stop
  $r=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__PLAN__')) | ConvertFrom-Json
  if($r.Driver -cne 'Generic / Text Only' -or $r.Queue -cne ('Evsaria Reseau '+$r.Address)) { exit 40 }
  function ReadPorts { @(CimCmdlets\Get-CimInstance -ClassName Win32_TCPIPPrinterPort) }
  function MatchesPort($p) { $p.Name -ceq $r.Port -and $p.HostAddress -ceq $r.Address -and $p.Protocol -eq 1 -and $p.PortNumber -eq 9100 -and ($p.Name -cne ('Evsaria_TCP_'+$r.Address+'_9100') -or -not $p.SNMPEnabled) }
  function ReadyPort {
    $ports=@(ReadPorts | Where-Object { $_.HostAddress -ceq $r.Address })
    if($ports.Count -gt 1) { return $false }
    $named=@(PrintManagement\Get-PrinterPort | Where-Object { $_.Name -ieq $r.Port })
    if($ports.Count -eq 1) { return ((MatchesPort $ports[0]) -and $named.Count -eq 1) }
    return ($named.Count -eq 0 -and $r.Port -ceq ('Evsaria_TCP_'+$r.Address+'_9100'))
  }
  function ReadyQueue {
    $queues=@(PrintManagement\Get-Printer)
    return (@($queues | Where-Object { $_.Name -ieq $r.Queue -or ($_.PortName -split ',' | ForEach-Object { $_.Trim() }) -contains $r.Port }).Count -eq 0)
  }
  function CanConnect {
    $client=[Net.Sockets.TcpClient]::new()
    try { $task=$client.ConnectAsync([Net.IPAddress]::Parse($r.Address),9100);return ($task.Wait(3000) -and $client.Connected) }
    catch { return $false } finally { $client.Dispose() }
  }
  if(-not (ReadyPort) -or -not (ReadyQueue)) { exit 14 }
  if(-not (CanConnect)) { exit 21 }
  try { if(@(PrintManagement\Get-PrinterDriver | Where-Object { $_.Name -ceq $r.Driver }).Count -eq 0) { PrintManagement\Add-PrinterDriver -Name $r.Driver -ErrorAction Stop } } catch { exit 15 }
  if(-not (ReadyPort) -or -not (ReadyQueue)) { exit 14 }
  if(-not (CanConnect)) { exit 21 }
  if(@(ReadPorts | Where-Object { $_.Name -ceq $r.Port }).Count -eq 0) {
    PrintManagement\Add-PrinterPort -Name $r.Port -PrinterHostAddress $r.Address -PortNumber 9100 -SNMP 0 -ErrorAction Stop
  }
  if(-not (ReadyPort) -or -not (ReadyQueue)) { exit 14 }
  PrintManagement\Add-Printer -Name $r.Queue -DriverName $r.Driver -PortName $r.Port -PrintProcessor 'winprint' -Datatype 'RAW' -ErrorAction Stop
  exit 0
} catch { exit 16 }
""";

        /// <summary>
        /// Builds the launch request for the elevated instance. Through the shell, the runas verb
        /// makes Windows ask for administrator rights. It throws when the plan fails validation
        /// against the current UTC time, or when the running executable is not Evsaria.exe.
        /// </summary>
        public static System.Diagnostics.ProcessStartInfo StartInfo(NetworkPrinterPlan plan)
        {
            if (!NetworkPrinterRules.ValidPlan(plan, System.DateTimeOffset.UtcNow)) throw new System.ArgumentException();
            var executable = System.Environment.ProcessPath ?? throw new System.InvalidOperationException();
            if (!System.IO.Path.GetFileName(executable).Equals("Evsaria.exe", System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException();
            return new(executable)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                ArgumentList = { Switch, NetworkPrinterRules.Encode(plan) }
            };
        }

        /// <summary>
        /// Returns a process exit code: 40 for bad arguments or any exception, 41 without
        /// administrator rights, and 14 when the mutex or the plan's preconditions fail. It returns
        /// 0 when the plan is already installed, 21 when the host is unreachable, and otherwise the
        /// script's own code.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                if (args.Length != 2 || args[0] != Switch) return 40;
                var plan = NetworkPrinterRules.Decode(args[1]);
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                if (!new System.Security.Principal.WindowsPrincipal(identity)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                    return 41;
                // The Global prefix makes the mutex visible across all sessions, and including the
                // address serializes installs per printer rather than globally.
                using var mutex = new System.Threading.Mutex(false, @"Global\EvsariaNG-LAN-" + plan.Address);
                bool owned;
                try
                {
                    owned = mutex.WaitOne(System.TimeSpan.FromSeconds(5));
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this thread, so the work proceeds
                    // and the finally block releases it.
                    owned = true;
                }
                // Waiting longer than 5 seconds for another installer of the same address is
                // reported like a precondition failure.
                if (!owned) return 14;
                try
                {
                    var snapshot = WindowsNetworkPrinterPlatform.ReadAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    // Returning 0 for an already installed plan makes repeated runs harmless.
                    if (NetworkPrinterRules.Installed(plan, snapshot)) return 0;
                    // The preconditions are checked under the machine-wide mutex so that
                    // concurrent installers for the same address cannot race.
                    if (!NetworkPrinterRules.Matches(plan, snapshot, System.DateTimeOffset.UtcNow)) return 14;
                    if (!WindowsNetworkPrinterPlatform.ConnectAsync(plan.Address, System.Threading.CancellationToken.None)
                        .GetAwaiter().GetResult())
                        return 21;
                    // The plan is embedded as Base64 text, and the script compares it against the
                    // fixed driver and queue pattern before acting.
                    using var process = System.Diagnostics.Process.Start(PowerShell(Script.Replace(
                        "__PLAN__", NetworkPrinterRules.Encode(plan), System.StringComparison.Ordinal)))
                        ?? throw new System.InvalidOperationException();
                    // Blocks until the script ends so that its exit code becomes this process's
                    // result while the mutex is still held.
                    process.WaitForExit();
                    return process.ExitCode;
                }
                finally { mutex.ReleaseMutex(); }
            }
            catch { return 40; }
        }

        /// <summary>
        /// Starts the inbox Windows PowerShell by full path under the system folder rather than
        /// through a PATH lookup.
        /// </summary>
        public static System.Diagnostics.ProcessStartInfo PowerShell(string script)
        {
            var root = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0");
            // PSModulePath is narrowed to the built-in Modules folder, and environment entries
            // take effect only because UseShellExecute is false. -EncodedCommand expects Base64 of
            // UTF-16LE, which is what Encoding.Unicode produces.
            var result = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(root, "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                Environment = { ["PSModulePath"] = System.IO.Path.Combine(root, "Modules") },
                ArgumentList = { "-NoProfile", "-NonInteractive", "-EncodedCommand", System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)) }
            };
            return result;
        }
    }
}
