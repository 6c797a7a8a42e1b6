using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Evsaria.Core;

/// <summary>Instantané de l'état de licence, tel qu'il est rappelé à l'écran.</summary>
/// <param name="Enforced">Faux en développement : la licence ne bloque rien.</param>
/// <param name="ReadOnly">
/// Vrai hors de l'essai *sans licence* : Dolibarr consulte, mais n'accepte aucune saisie ni
/// action — expirée, refusée par le serveur, ou au-delà du nombre de postes. C'est la même
/// mécanique que l'essai terminé. Avec une licence *valide* — même illimitée, en fin d'année,
/// liste de modules comprise — tout reste saisissable.
/// </param>
public sealed record LicenceStatus(
    bool Enforced,
    string State,
    string Label,
    string InstallationCode,
    DateTimeOffset? TrialStartedAt,
    int TrialDaysLeft,
    LicenceGrant? Grant,
    DateTimeOffset? ActivatedAt,
    IReadOnlyList<LicensePoste> Postes,
    int ActivePostes,
    bool ReadOnly,
    bool Blocked,
    string? Warning,
    // === Activation en ligne ===

    /// <summary>Le client veut résoudre sa clé d'activation par la plateforme.</summary>
    bool OnlineActivation,
    /// <summary>Clé d'activation saisie.</summary>
    string? OnlineKey = null,
    /// <summary>Dernier essai de résolution.</summary>
    DateTimeOffset? OnlineCheckedAt = null,
    /// <summary>Source de la dernière résolution.</summary>
    string? OnlineNote = null);

/// <summary>
/// Un poste ouvert sur ce serveur — le décompte que le quota surveille.
///
/// <para>L'adresse du poste figure dans le libellé ; le décompte passe par
/// <see cref="LicencePostes.MachineKey"/>.</para>
/// </summary>
public sealed record LicensePoste(
    string Id,
    string Label,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen);

/// <summary>Décompte des postes pour le quota.</summary>
public static class LicencePostes
{
    /// <summary>
    /// Marque d'un poste à distance dans le libellé : un tel poste est
    /// toujours compté par son identifiant.
    /// </summary>
    public const string RemoteMark = " · à distance";

    /// <summary>
    /// Clé du poste physique.
    ///
    /// Un libellé marqué <see cref="RemoteMark"/> compte par son identifiant.
    /// Sinon on lit l'adresse placée après le dernier <c>·</c> du libellé :
    /// une adresse de bouclage désigne le serveur lui-même, compté comme un
    /// seul poste quel que soit le nombre de connexions ; toute autre adresse
    /// compte par l'identifiant.
    /// </summary>
    public static string MachineKey(string id, string label)
    {
        // A remote poste always counts by its Id, whatever address appears earlier in its label.
        if (label.EndsWith(RemoteMark, StringComparison.Ordinal)) return "id:" + id;
        var sep = label.LastIndexOf("· ", StringComparison.Ordinal);
        // With no separator the host is empty, TryParse fails and the poste counts by its Id. Trim
        // tolerates stray spaces after the address.
        var host = sep < 0 ? "" : label[(sep + 2)..].Trim();
        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)
            ? "serveur" // loopback : le serveur lui-même
            : "id:" + id;
    }

    /// <summary>Postes distincts dans la liste — ce que le quota compte.</summary>
    public static int CountMachines(IEnumerable<LicensePoste> postes) =>
        postes.Select(p => MachineKey(p.Id, p.Label)).Distinct().Count();
}
