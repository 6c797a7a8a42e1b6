using System.Collections.Concurrent;
using System.Security.Cryptography;
using Evsaria.Core;

namespace Evsaria.ReceivableServer.Api;

// Un appairage attend la prochaine connexion d'un terminal : l'appareil s'y connecte avec ce jeton
// et obtient la session du compte désigné. Le jeton est donc court, à usage unique et à durée limitée.
internal sealed record Pairing(string Name, Guid UserId, Role Role, IReadOnlyList<Permission> Grants, DateTimeOffset Expires);

// Réservoir en mémoire, une instance du serveur. La liste d'attente ne survit pas à un redémarrage,
// ce qui est sans conséquence : un appairage dure cinq minutes.
internal sealed class Pairings
{
    private readonly ConcurrentDictionary<string, Pairing> items = new();

    // Les appairages expirés sont purgés à chaque création ; le jeton rendu sert de clé.
    public (string Name, DateTimeOffset Expires) Create(string name, Guid userId, Role role, IReadOnlyList<Permission> grants)
    {
        // Expired entries are only purged here, so untaken pairings stay until the next creation.
        foreach (var key in items.Where(x => x.Value.Expires < DateTimeOffset.UtcNow).Select(x => x.Key).ToArray())
            items.TryRemove(key, out _);

        // 16 random bytes become 32 lowercase hex characters, e.g. "3fa9…", and that string is the
        // dictionary key.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        items[token] = new Pairing(name, userId, role, grants, expires);
        return (token, expires);
    }

    public Pairing? Take(string token)
    {
        // Tokens are always 32 characters (16 bytes as hex), so any other length is rejected
        // without a lookup.
        if (token is null || token.Length != 32)
            return null;
        // Removing before checking expiry makes every token single-use: even an expired token is
        // consumed, and two concurrent takes can't both win.
        return items.TryRemove(token, out var pairing) && pairing.Expires > DateTimeOffset.UtcNow ? pairing : null;
    }
}
