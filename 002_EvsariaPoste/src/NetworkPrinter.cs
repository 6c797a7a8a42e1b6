/*
 * Checks that a private IPv4 address can host a raw TCP ticket printer. It reads a snapshot of
 * spooler ports and queues and decides whether a port and queue can be created, reused, or are
 * ambiguous. NetworkPrinterSession.Set runs Inspect and keeps a ready plan under a fresh token,
 * while Matches and Installed recheck that plan against newer snapshots before and after
 * installation. Plans move between steps as Base64 JSON through Encode and Decode.
 */
namespace Evsaria.Poste;

public sealed record NetworkPrinterOption(
    string Token, string Address, string ExistingQueue,
    bool CanInstall, string Reason, string? Driver = null, string? SuggestedMode = null);

public static class NetworkPrinterRules
{
    public const int PortNumber = 9100;

    public static bool ValidAddress(string? value)
    {
        // This pre-filter runs before parsing and allows only 7 to 15 characters made of digits
        // and dots.
        if (value is null || value.Length is < 7 or > 15 || value.Any(c => c is (< '0' or > '9') and not '.')) return false;
        if (!System.Net.IPAddress.TryParse(value, out System.Net.IPAddress? address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            address.ToString() != value) return false;
        byte[] parts = address.GetAddressBytes();
        bool privé = parts[0] == 10 || (parts[0] == 172 && parts[1] is >= 16 and <= 31) ||
            (parts[0] == 192 && parts[1] == 168);
        return privé && parts[3] is > 0 and < 255;
    }

    public static string PortName(string address) => $"Evsaria_TCP_{address}_9100";
    public static string QueueName(string address) => $"Evsaria Reseau {address}";

    /// <summary>
    /// A port on the address must be protocol 1 on PortNumber, and a port carrying this code's own
    /// generated name must also have SNMP off.
    /// </summary>
    public static bool Compatible(NetworkPrinterPort port, string address) =>
        port.Host == address && port.Protocol == 1 && port.Number == PortNumber &&
        (port.Name != PortName(address) || !port.Snmp);

    /// <summary>
    /// A plan may be dated at most 10 seconds ahead of now and becomes stale after 5 minutes.
    /// </summary>
    public static bool ValidPlan(NetworkPrinterPlan plan, DateTimeOffset now) =>
        ValidAddress(plan.Address) &&
        plan.Driver == "Generic / Text Only" &&
        plan.Queue == QueueName(plan.Address) &&
        plan.Port is { Length: > 0 and <= 200 } &&
        !plan.Port.Any(char.IsControl) &&
        plan.CreatedAt <= now.AddSeconds(10) &&
        now - plan.CreatedAt <= TimeSpan.FromMinutes(5);

    public static (string State, string Port, string? ExistingQueue) Inspect(
        string address, NetworkPrinterSnapshot snapshot)
    {
        // Every port pointing at the address counts, and two such ports or one with other settings
        // make the result ambiguous.
        NetworkPrinterPort[] adjacentPorts = snapshot.Ports.Where(p => p.Host == address).ToArray();
        if (adjacentPorts.Length > 1 || adjacentPorts.Any(p => !Compatible(p, address))) return ("ambiguous", "", null);
        // The single matching port name must occur exactly once in AllPortNames, compared
        // case-insensitively.
        bool adjacentPortAlreadyMapped = adjacentPorts.Length == 1 &&
            snapshot.AllPortNames.Count(n => n.Equals(adjacentPorts[0].Name, StringComparison.OrdinalIgnoreCase)) != 1;
        string namedPort = adjacentPorts.Length == 1 ? adjacentPorts[0].Name : PortName(address);
        // When no port points at the address, the generated name must still be free.
        if (adjacentPorts.Length == 0 && snapshot.AllPortNames.Contains(namedPort, StringComparer.OrdinalIgnoreCase))
            return ("ambiguous", "", null);
        // A queue's Port can list several comma-separated ports, and a queue is only reused when
        // its Port is exactly that single name.
        UsbPrinterQueue[] targetedQueues = snapshot.Queues.Where(
            q => q.Port.Split(',').Select(p => p.Trim()).Contains(namedPort, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (adjacentPortAlreadyMapped || targetedQueues.Length > 1 || targetedQueues.Any(q => q.Port != namedPort))
            return ("ambiguous", "", null);
        if (targetedQueues.Length == 1) return ("existing", namedPort, targetedQueues[0].Name);
        // A ready result also needs the generated queue name to be unused.
        if (snapshot.Queues.Any(q => q.Name.Equals(QueueName(address), StringComparison.OrdinalIgnoreCase))) return ("ambiguous", "", null);
        return ("ready", namedPort, null);
    }

    public static bool Matches(NetworkPrinterPlan plan, NetworkPrinterSnapshot snapshot, DateTimeOffset now)
    {
        // The snapshot must still be ready and still pick the same port name as the plan.
        if (!ValidPlan(plan, now)) return false;
        (string state, string port, string? _) = Inspect(plan.Address, snapshot);
        return state == "ready" && port == plan.Port;
    }

    /// <summary>
    /// The port must exist exactly once, be compatible and be targeted by exactly one queue, and
    /// that queue must carry the plan's name, port and driver.
    /// </summary>
    public static bool Installed(NetworkPrinterPlan plan, NetworkPrinterSnapshot snapshot) =>
        snapshot.Ports.Count(p => p.Name == plan.Port) == 1 &&
        snapshot.AllPortNames.Count(n => n.Equals(plan.Port, StringComparison.OrdinalIgnoreCase)) == 1 &&
        snapshot.Ports.Any(p => p.Name == plan.Port && Compatible(p, plan.Address)) &&
        snapshot.Queues.Count(q => q.Port.Split(',').Select(p => p.Trim())
            .Contains(plan.Port, StringComparer.OrdinalIgnoreCase)) == 1 &&
        snapshot.Queues.Any(q => q.Name == plan.Queue && q.Port == plan.Port && q.Driver == plan.Driver);

    public static string Encode(NetworkPrinterPlan plan) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(plan)));

    public static NetworkPrinterPlan Decode(string value)
    {
        // Input over 4096 characters, malformed Base64, unknown JSON members, a null result or a
        // plan failing ValidPlan at the current UTC time all throw.
        if (value.Length > 4096) throw new ArgumentException();
        NetworkPrinterPlan plan = System.Text.Json.JsonSerializer.Deserialize<NetworkPrinterPlan>(
            Convert.FromBase64String(value), new System.Text.Json.JsonSerializerOptions
            {
                UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
            }) ?? throw new ArgumentException();
        if (!ValidPlan(plan, DateTimeOffset.UtcNow)) throw new ArgumentException();
        return plan;
    }
}

public sealed class NetworkPrinterSession
{
    private readonly Dictionary<string, NetworkPrinterPlan> plans =
        new(StringComparer.Ordinal);

    public NetworkPrinterOption Set(NetworkPrinterCheck check, DateTimeOffset now)
    {
        // Clearing first invalidates every token returned by earlier calls, so at most one plan is
        // held.
        plans.Clear();
        string token = Guid.NewGuid().ToString("N");
        if (!NetworkPrinterRules.ValidAddress(check.Address))
            return new(token, check.Address, null, false, "address");
        if (!check.Reachable) return new(token, check.Address, null, false, "unreachable");
        (string state, string port, string? queue) = NetworkPrinterRules.Inspect(check.Address, check.Snapshot);
        // Only a ready state stores a plan, so only that token can later be redeemed through Get.
        if (state == "ready")
            plans[token] = new(check.Address, port, NetworkPrinterRules.QueueName(check.Address),
                "Generic / Text Only", now);
        // For an existing queue, its driver is read back from the snapshot so the option can
        // report or reject it.
        string? driver = queue is null
            ? null : check.Snapshot.Queues.FirstOrDefault(q => q.Port == port && q.Name == queue)?.Driver;
        if (TicketPrinterDetection.LooksNonThermal(driver))
            return new(token, check.Address, null, false, "manufacturer", driver);
        return new(token, check.Address, queue, state == "ready", state, driver,
            TicketPrinterDetection.Suggest(driver));
    }

    public NetworkPrinterPlan? Get(string token, DateTimeOffset now) =>
        plans.TryGetValue(token, out NetworkPrinterPlan? plan) && NetworkPrinterRules.ValidPlan(plan, now) ? plan : null;

    public void Consume(string token) => plans.Remove(token);
}
