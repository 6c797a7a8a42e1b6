/*
 * Classifies USB printers from a snapshot of devices, ports and queues, and builds install plans
 * for the ones that can take a new queue. Detect runs Reason on each device, gives every option a
 * random token, and stores a plan only for "ready" devices. Get and Consume look up and drop those
 * plans. Matches re-checks a plan against a fresh snapshot before install, and Installed checks
 * the result afterwards. Encode and Decode carry a plan as base64 JSON, and Decode re-validates
 * it, including the five-minute age limit.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
namespace Evsaria.Poste;
public sealed record UsbPrinterOption(string Token, string Label, string Port, string? ExistingQueue, bool CanInstall, string Reason, string? Driver = null, string? SuggestedMode = null);
public sealed record UsbPrinterInstallResult(bool Ok, string? Printer = null, string Code = "failed", string? Warning = null);
public static class PrinterSetupRules
{
    public const string GenericDriver = "Generic / Text Only";
    /// <summary>
    /// Port must be exactly "USB" plus 3 or 4 digits, case-sensitive, so "USB001" passes while
    /// "usb001" and "USB1" fail; the 100 ms regex timeout throws instead of hanging.
    /// </summary>
    public static bool ValidPort(string? value) =>
        value is not null && Regex.IsMatch(value, @"\AUSB[0-9]{3,4}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Needs 13 to 500 characters, no control characters, a USBPRINT\ prefix in any case, and
    /// exactly three backslash-separated parts.
    /// </summary>
    public static bool ValidInstance(string? value) =>
        value is { Length: > 12 and <= 500 } && !value.Any(char.IsControl) &&
        value.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase) && value.Split('\\').Length == 3;
    public static string? PortFromInstance(string? instance)
    {
        if (!ValidInstance(instance)) return null;
        // Takes the port from the end of the id after "&" or "\", so "USBPRINT\X\7&2&USB001" gives
        // "USB001". The match ignores case, so the result is upper-cased.
        var m = Regex.Match(instance!, @"(?:&|\\)(USB[0-9]{3,4})\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }
    /// <summary>
    /// Deterministic: the upper-cased id is hashed with SHA-256 and 12 hex characters are kept, so
    /// the same device in any case gets the same name, and ValidPlan can recompute it.
    /// </summary>
    public static string QueueName(string instance) =>
        "Evsaria Tickets " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instance.ToUpperInvariant()))).Substring(0, 12);
    public static string? ResolvePort(string instance, string? declared)
    {
        var fromInstance = PortFromInstance(instance);
        // With no declared port, the port from the instance id is used, and it may be null. A
        // declared port must be valid and must agree with that port when one exists.
        if (declared is null) return fromInstance;
        declared = declared.ToUpperInvariant();
        return !ValidPort(declared) || (fromInstance != null && fromInstance != declared) ? null : declared;
    }
    public static bool IsUsbMonitor(string monitor) => monitor.Replace(" ", "", StringComparison.Ordinal)
        .Equals("USBMonitor", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Allows a plan dated up to 10 seconds in the future and at most 5 minutes old.
    /// </summary>
    public static bool ValidPlan(UsbPrinterPlan plan, DateTimeOffset now) =>
        ValidInstance(plan.InstanceId) && ValidPort(plan.Port) && plan.Driver == GenericDriver &&
        plan.Queue == QueueName(plan.InstanceId) && plan.CreatedAt <= now.AddSeconds(10) && now - plan.CreatedAt <= TimeSpan.FromMinutes(5);
    /// <summary>
    /// Checks run in order and the first failure wins; "existing" and "ready" are the only passing
    /// results.
    /// </summary>
    public static string Reason(UsbPrinterDevice device, UsbPrinterSnapshot snapshot)
    {
        if (!ValidInstance(device.InstanceId)) return "invalid";
        if (TicketPrinterDetection.LooksNonThermal(device.Label)) return "manufacturer";
        if (!ValidPort(device.Port) || !snapshot.Ports.Any(p => p.Name == device.Port && IsUsbMonitor(p.Monitor))) return "port";
        // The port must belong to exactly one device.
        if (snapshot.Devices.Count(d => d.Port == device.Port) != 1) return "ambiguous";
        // A queue's port field may list several ports separated by commas. Any queue listing this
        // port counts, and a shared queue such as "USB001, USB002" makes the device ambiguous.
        var queues = snapshot.Queues.Where(q => q.Port.Split(',').Select(x => x.Trim()).Contains(device.Port)).ToArray();
        if (queues.Length > 1 || queues.Any(q => q.Port != device.Port)) return "ambiguous";
        return queues.Length == 1 ? "existing" : "ready";
    }
    public static bool Matches(UsbPrinterPlan plan, UsbPrinterSnapshot snapshot, DateTimeOffset now)
    {
        if (!ValidPlan(plan, now)) return false;
        // The instance id must match exactly one device, ignoring case.
        var devices = snapshot.Devices.Where(d => d.InstanceId.Equals(plan.InstanceId, StringComparison.OrdinalIgnoreCase)).ToArray();
        var d = devices.Length == 1 ? devices[0] : null;
        // Also refuses the plan if a queue already uses the planned name.
        return d is not null && d.Port == plan.Port && Reason(d, snapshot) == "ready" &&
               !snapshot.Queues.Any(q => q.Name.Equals(plan.Queue, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// After install: one device owns the port and it is the planned one, the port is on the USB
    /// monitor, exactly one queue uses it, and that queue has the planned name, sole port and
    /// driver.
    /// </summary>
    public static bool Installed(UsbPrinterPlan plan, UsbPrinterSnapshot snapshot) =>
        snapshot.Devices.Count(d => d.Port == plan.Port) == 1 &&
        snapshot.Devices.Any(d => d.InstanceId.Equals(plan.InstanceId, StringComparison.OrdinalIgnoreCase) && d.Port == plan.Port) &&
        snapshot.Ports.Any(p => p.Name == plan.Port && IsUsbMonitor(p.Monitor)) &&
        snapshot.Queues.Count(q => q.Port.Split(',').Select(p => p.Trim()).Contains(plan.Port)) == 1 &&
        snapshot.Queues.Any(q => q.Name == plan.Queue && q.Port == plan.Port && q.Driver == plan.Driver);
    public static string Encode(UsbPrinterPlan plan) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(plan)));
    /// <summary>
    /// Rejects encoded text over 4096 characters and unknown JSON members. A null result or a plan
    /// failing ValidPlan at the current UTC time throws ArgumentException.
    /// </summary>
    public static UsbPrinterPlan Decode(string encoded) => encoded.Length > 4096
        ? throw new ArgumentException("Invalid setup plan")
        : JsonSerializer.Deserialize<UsbPrinterPlan>(Convert.FromBase64String(encoded), new JsonSerializerOptions
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        }) is { } plan && ValidPlan(plan, DateTimeOffset.UtcNow)
            ? plan : throw new ArgumentException("Invalid setup plan");
}
public sealed class PrinterSetupSession
{
    /// <summary>
    /// Holds only "ready" plans from the latest Detect, keyed by token.
    /// </summary>
    private readonly Dictionary<string, UsbPrinterPlan> plans = new(StringComparer.Ordinal);
    public UsbPrinterOption[] Detect(UsbPrinterSnapshot snapshot, DateTimeOffset now)
    {
        // Tokens from an earlier Detect stop resolving.
        plans.Clear();
        return [.. snapshot.Devices.Where(d => PrinterSetupRules.ValidInstance(d.InstanceId)).Take(32).Select(d =>
            {
                var reason = PrinterSetupRules.Reason(d, snapshot);
                // Every option gets a fresh token, but only "ready" ones can be resolved through
                // Get.
                var token = Guid.NewGuid().ToString("N");
                if (reason == "ready")
                    plans[token] = new(d.InstanceId, d.Port, PrinterSetupRules.QueueName(d.InstanceId), PrinterSetupRules.GenericDriver, now);
                // Reason returns "existing" only when exactly one queue lists this port and its
                // port field equals the port, so Single finds one match.
                var queue = reason == "existing" ? snapshot.Queues.Single(q => q.Port == d.Port) : null;
                // Prefers a suggestion from the existing queue's driver (null for "ready" devices)
                // and falls back to the device label.
                var suggested = reason is "ready" or "existing" && !TicketPrinterDetection.LooksNonThermal(queue?.Driver)
                    ? TicketPrinterDetection.Suggest(queue?.Driver) ?? TicketPrinterDetection.Suggest(d.Label)
                    : null;
                return new UsbPrinterOption(token, d.Label, d.Port, queue?.Name, reason == "ready", reason, queue?.Driver, suggested);
            })];
    }
    /// <summary>
    /// Returns null for an unknown or expired token without removing it; only Consume removes
    /// plans.
    /// </summary>
    public UsbPrinterPlan? Get(string token, DateTimeOffset now) => plans.TryGetValue(token, out var plan) && PrinterSetupRules.ValidPlan(plan, now) ? plan : null;
    public void Consume(string token) => plans.Remove(token);
}
