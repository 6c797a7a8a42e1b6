/*
 * Throws RuleException, with a code, a French/Arabic message and a status number, when a quote
 * fails a check; FrozenProducts rebuilds products with the names and prices the quote captured.
 */
namespace Evsaria.Core;

public static class QuoteRules
{
    public static void RequireIssued(Quote quote, int version)
    {
        // Checked before status, so a stale version reports VERSION_CONFLICT even on a closed
        // quote.
        if (quote.Version != version) throw new RuleException("VERSION_CONFLICT", "Le devis a changé. / تغير عرض السعر.", 409);
        if (quote.Status != "Issued") throw new RuleException("QUOTE_CLOSED", "Ce devis est déjà traité. / عرض السعر هذا معالج من قبل.", 409);
    }
    public static void RequireValid(DateTimeOffset until, DateTimeOffset now)
    {
        // Inclusive: validity ending exactly at now already counts as expired.
        if (until <= now) throw new RuleException("QUOTE_EXPIRED", "La date de validité du devis est dépassée. / تاريخ صلاحية عرض السعر قد فات.", 422);
    }
    public static void RequireLinkedDraft(Quote quote, Draft draft)
    {
        // Links must run both ways and customers must match; SequenceEqual also requires the same
        // line order and count.
        if (quote.Status != "Accepted" || quote.DraftId != draft.Id || draft.QuoteId != quote.Id || draft.CustomerId != quote.CustomerId || draft.CustomerName != quote.CustomerName || !draft.Lines.SequenceEqual(quote.BasketLines))
            throw new RuleException("QUOTE_DRAFT_MISMATCH", "Le panier ne correspond pas au devis accepté. / السلة لا تطابق عرض السعر المقبول.", 409);
    }
    public static Dictionary<Guid, Product> FrozenProducts(Quote quote, IReadOnlyDictionary<Guid, Product> current)
    {
        var values = new Dictionary<Guid, Product>();
        foreach (var line in quote.Lines)
        {
            // Unit and stock tracking must still match; price or name changes are overridden
            // below.
            if (!current.TryGetValue(line.ProductId, out var product) || product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("QUOTE_PRODUCT_CHANGED", "Les caractéristiques physiques de l’article ont changé. / تغيرت الخصائص المادية للمادة.", 409);
            // Add throws on a repeated product id, and Single throws unless exactly one basket
            // line has this product.
            values.Add(product.Id, product with
            {
                Reference = line.Reference,
                Name = line.Name,
                PriceMinor = line.PriceMinor,
                TaxBps = line.TaxBps,
                Tariffs = line.TariffName is null ? null : [new ProductTariff(line.TariffName, line.PriceMinor)],
                Version = quote.BasketLines.Single(x => x.ProductId == product.Id).ProductVersion
            });
        }
        return values;
    }
}
