using Evsaria.Core;

namespace Evsaria.Core
{
    /// <summary>Changement atomique d'un partenaire : code + raison sociale,
    /// en une seule révision (un échec ne consomme rien).</summary>
    public sealed record ChangePartnerIdentity(Guid Id, int ExpectedVersion, string Code, string Name);

    /// <summary>Archive = désactive, même mécanisme pour les deux (jamais
    /// de suppression dure, réversible par Archived=false).</summary>
    public sealed record ArchiveEntity(Guid Id, int ExpectedVersion, bool Archived);

    /// <summary>Suppression d'un article : dure uniquement s'il n'a
    /// jamais été utilisé (refus 409 sinon — documents/lignes ou
    /// mouvements#). L'archivage est l'autre voie, toujours possible.</summary>
    public sealed record DeleteProduct(Guid Id, int ExpectedVersion);
}
