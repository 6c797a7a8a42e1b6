using System.Net;

namespace Evsaria.Server;

/// <summary>La récupération du mot de passe reste réservée au poste QUI PORTE le serveur, et au
/// serveur jamais activé (ni code de licence, ni clé en ligne).</summary>
public static class LocalRecovery
{
    public static bool Unlicensed(string? activationCode, string? onlineKey) =>
        string.IsNullOrWhiteSpace(activationCode) && string.IsNullOrWhiteSpace(onlineKey);

    /// <summary>Les en-têtes que les relais et proxys écrivent dans la requête qu'ils présentent à
    /// l'origine. Une requête locale directe n'en porte jamais.</summary>
    private static readonly string[] RelayHeaders =
    [
        "Cf-Connecting-IP", "Cf-Connecting-IPv6", "Cf-Ray", "Cf-Visitor", "Cf-IPCountry", "Cf-Warp-Tag-Id", "Cdn-Loop",
        "True-Client-IP", "X-Forwarded-For", "X-Forwarded-Host", "X-Forwarded-Proto", "X-Forwarded-Port", "X-Forwarded-Server",
        "X-Original-Forwarded-For", "X-Real-IP", "X-Client-IP", "X-Cluster-Client-IP", "X-Original-Host", "X-Original-URL", "X-ProxyUser-Ip", "Forwarded", "Via"
    ];

    /// <summary>Preuve que la requête vient de la MÊME machine : les deux IP sont en loopback, la
    /// requête arrive sur le port local du serveur, l'hôte demandé est 127.0.0.1 ou localhost avec ce
    /// même port, et aucun en-tête de relais n'est présent.</summary>
    public static bool OnServerPc(bool distant, IPAddress? remote, IPAddress? local, int localPort,
        string host, int? hostPort, int serverLocalPort, IEnumerable<string> headerNames)
    {
        if (distant || remote is null || local is null) return false;
        // Un relais peut faire arriver un navigateur distant en loopback : ses en-têtes le trahissent.
        if (RelayHeaders.Any(h => headerNames.Contains(h, StringComparer.OrdinalIgnoreCase))) return false;
        bool Loopback(IPAddress ip) { if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4(); return IPAddress.IsLoopback(ip); }
        // A zero or negative server port always refuses; a request with no port in its Host header
        // gets a null hostPort and is refused as well.
        return Loopback(remote) && Loopback(local) && serverLocalPort > 0 && localPort == serverLocalPort
            // Le nom d'hôte et le port demandés doivent être ceux d'un accès local direct.
            && hostPort == serverLocalPort
            && (host is "127.0.0.1" or "localhost");
    }
}
