namespace Evsaria.Core;

/// <summary>Une vente regroupée par la caisse.</summary>
/// <param name="Id">Identifiant.</param>
/// <param name="Number">Numéro lisible.</param>
/// <param name="TotalMinor">Total en minor.</param>
/// <param name="PostedAt">Date de la vente.</param>
/// <param name="CustomerName">Client.</param>
public sealed record BoTicketRef(Guid Id, string Number, long TotalMinor, DateTimeOffset? PostedAt = null, string? CustomerName = null);

/// <summary>Les retours, tels que la fiche les montre.</summary>
/// <param name="Avoirs">Les avoirs, tels que le magasin les a mesurés.</param>
/// <param name="Sales30Minor">Les ventes des trente derniers jours.</param>
/// <param name="Recent">Les dernières ventes, pour ouvrir un retour sur une d'elles.</param>
public sealed record BoReturnsData(IReadOnlyList<BoAvoir> Avoirs, long Sales30Minor, IReadOnlyList<BoTicketRef> Recent);

/// <summary>Les règles de la caisse, sans I/O.</summary>
public static class BoCaisseRules
{
    /// <summary>
    /// L'état de chaque avoir, du plus récent au plus ancien : ouvert tant qu'il
    /// reste un solde remboursable, puis remboursé tant qu'il reste un montant
    /// remboursé, puis utilisé.
    /// </summary>
    /// <param name="credits">Les avoirs.</param>
    /// <param name="refundable">Le solde remboursable, mesuré par le magasin.</param>
    /// <param name="refunded">Ce que le client a reçu, mesuré par le magasin.</param>
    public static IReadOnlyDictionary<Guid, string> Statuses(IReadOnlyList<CustomerCredit> credits, long refundable, long refunded)
    {
        Dictionary<Guid, string> statuses = [];
        // Newest credits are matched first against the store's totals. Ties on the date are broken
        // by number with ordinal comparison, so the same input always gives the same statuses. If
        // two credits share an Id, the later one in this order overwrites the earlier status.
        foreach (CustomerCredit credit in credits.OrderByDescending(c => c.At).ThenByDescending(c => c.Number, StringComparer.Ordinal))
        {
            // A credit stays open while any refundable balance remains, even if that balance
            // covers it only partly. For example, with 150 refundable and three credits of 100,
            // the first two are open and the balance drops to -50.
            if (refundable > 0) { statuses[credit.Id] = "ouvert"; refundable -= credit.TotalMinor; continue; }
            if (refunded > 0) { statuses[credit.Id] = "rembourse"; refunded -= credit.TotalMinor; continue; }

            // This is reached only once both amounts are zero or negative.
            statuses[credit.Id] = "utilise";
        }

        // If there are no credits, the result is empty.
        return statuses;
    }

    /// <summary>Catégories de dépense.</summary>
    public static readonly string[] Categories = ["Transport", "Carburant", "Manutention", "Fournitures", "Repas", "Entretien", "Loyer", "Électricité / eau", "Divers"];

    /// <summary>Motifs de retour.</summary>
    public static readonly string[] ReturnReasons = ["Produit abîmé", "Erreur de produit", "Surplus commandé", "Date proche", "Autre"];
}
