using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evsaria.Poste;

/// <summary>Un serveur Evsaria NG annoncé sur le réseau.</summary>
public sealed record FoundServer(string Name, string Address, int Port, string Authority, string Fingerprint)
{
    public string Url => $"https://{(Address.Contains(':') ? "[" + Address + "]" : Address)}:{Port}/";

    public override string ToString() => $"{Name}   ·   {Address}   ·   empreinte {Fingerprint[..Math.Min(8, Fingerprint.Length)]}";
}

public static class Discovery
{
    public const int Port = 5165;

    /// <param name="address">Cible précise (l’IP de la salle, quand le réseau vient de la donner) — vide, le poste interroge la diffusion de chaque interface.</param>
    public static async Task<List<FoundServer>> FindAsync(string? address = null, int waitMs = 2000)
    {
        var found = new Dictionary<string, FoundServer>(StringComparer.OrdinalIgnoreCase);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var ask = Encoding.ASCII.GetBytes("EVSARIA-NG?");

        var targets = new List<IPAddress>();
        if (!string.IsNullOrEmpty(address))
        {
            if (IPAddress.TryParse(address, out var one)) targets.Add(one);
            else targets.AddRange((await Dns.GetHostAddressesAsync(address)).Where(a => a.AddressFamily == AddressFamily.InterNetwork));
        }
        else
        {
            targets.Add(IPAddress.Broadcast);
            targets.Add(IPAddress.Loopback);
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask is not null))
                {
                    // L’adresse de diffusion du sous-réseau : tous les bits hors du masque mis à 1.
                    var ip = unicast.Address.GetAddressBytes();
                    var mask = unicast.IPv4Mask.GetAddressBytes();
                    targets.Add(new IPAddress([(byte)(ip[0] | ~mask[0]), (byte)(ip[1] | ~mask[1]), (byte)(ip[2] | ~mask[2]), (byte)(ip[3] | ~mask[3])]));
                }
        }

        foreach (var target in targets.Distinct())
        {
            try { await udp.SendAsync(ask, new IPEndPoint(target, Port)); }
            catch (SocketException) { /* cible injoignable : on passe à la suivante */ }
        }

        using var cts = new CancellationTokenSource(waitMs);
        try
        {
            while (true)
            {
                UdpReceiveResult packet;
                try { packet = await udp.ReceiveAsync(cts.Token); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                try
                {
                    using var doc = JsonDocument.Parse(packet.Buffer);
                    var root = doc.RootElement;
                    if (root.GetProperty("service").GetString() != "Evsaria NG") continue;
                    var authority = root.GetProperty("ca").GetString() ?? "";
                    if (authority.Length == 0) continue;
                    // L’empreinte est calculée ici, à l’oreille — pas reprise de ce que le serveur prétend être.
                    var fingerprint = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(authority)));
                    var ip = packet.RemoteEndPoint.Address;
                    if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                    var origin = IPAddress.IsLoopback(ip) ? "127.0.0.1" : ip.ToString();
                    found[fingerprint + "|" + origin] = new FoundServer(root.GetProperty("server").GetString() ?? "Serveur", origin,
                        root.GetProperty("port").GetInt32(), authority, fingerprint);
                }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or InvalidOperationException) { }
            }
        }
        catch (OperationCanceledException) { /* délai écoulé */ }

        // Un même serveur qui répond sur plusieurs interfaces apparaît plusieurs fois : on préfère une adresse réseau à la boucle locale.
        return [.. found.Values.GroupBy(f => f.Fingerprint).Select(g => g.OrderBy(f => f.Address == "127.0.0.1" ? 1 : 0).First()).OrderBy(f => f.Name)];
    }
}
