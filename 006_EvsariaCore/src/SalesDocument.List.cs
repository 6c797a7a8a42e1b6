using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Ligne du carnet de ventes (devis, commande, bon de livraison ou facture) ; les
/// colonnes propres à un type sont null quand elles ne s'appliquent pas.
/// </summary>
public sealed record SalesDocumentRow(string Kind, Guid Id, string Number, DateTimeOffset At,
    Guid? CustomerId, string CustomerName, long? TotalMinor, string Status, Guid? OrderId,
    string? OrderNumber, DateTimeOffset? ValidUntil, long PaidMinor, long CreditedMinor, long? DueMinor,
    int ToInvoice, bool OrderInvoiced, Guid? DeliveryId, int Version,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OriginalNumber = null);

/// <summary>Liste des documents de vente, éventuellement tronquée ou sans montants.</summary>
public sealed record SalesDocumentList(IReadOnlyList<SalesDocumentRow> Rows, bool Truncated, bool AmountsHidden);
