namespace Evsaria.Core;

/// <summary>
/// Résultat de l'émission (commande → bon de livraison → facture), éventuellement
/// à partir d'un devis.
/// </summary>
public sealed record SalesDocumentResult(string Kind, Guid OrderId, string OrderNumber,
    Guid? DeliveryId = null, string? DeliveryNumber = null, Guid? InvoiceId = null,
    string? InvoiceNumber = null, Guid? QuoteId = null);

/// <summary>Règles du cycle de vente : types de document et reliquats livrables.</summary>
public static class SalesDocumentRules
{
    /// <summary>Un type de document valide. / نوع وثيقة صالح.</summary>
    public static string Kind(string kind)
    {
        // The comparison is exact and case-sensitive, so "order", an empty string or null all fail
        // and raise INVALID_KIND with status 422. A quote is not accepted here, even though a
        // result may start from one.
        if (kind != "Order" && kind != "Delivery" && kind != "Invoice")
            throw new RuleException("INVALID_KIND",
                "Type de document invalide : commande, bon de livraison ou facture. / " +
                "نوع الوثيقة غير صالح: طلبية أو وصل التسليم أو فاتورة.", 422);
        // The input comes back unchanged, so a caller can validate and assign in one expression.
        return kind;
    }

    /// <summary>
    /// Ce qui reste à livrer de la commande (article par article) — un bon de livraison
    /// COMPLÉMENTAIRE ne reporte que l'écart. / ما تبقى تسليمه من الطلبية (بند بند).
    /// </summary>
    public static IReadOnlyList<DeliveryQuantity> Remaining(CustomerOrder order,
        IReadOnlyDictionary<Guid, long> delivered) =>
        order.Lines.Select(l => new DeliveryQuantity(l.ProductId,
                l.QuantityMilli - delivered.GetValueOrDefault(l.ProductId)))
            .Where(l => l.QuantityMilli > 0).ToArray();
}
