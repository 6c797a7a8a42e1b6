// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.173 PriceDocumentAsync (uncalled):85
    // ---- DocumentPricing ----
    internal async Task<(IReadOnlyList<SaleLine> Lines, Totals Totals)> PriceDocumentAsync(
        Draft draft, IUnitOfWork tx, bool forUpdate, DateTimeOffset? documentAt, CancellationToken ct)
    {
        var stockById = new Dictionary<Guid, Product>();
        // Products are loaded in sorted id order. With forUpdate this gives every document the
        // same lock order.
        foreach (var id in draft.Lines.Select(l => l.ProductId).Order())
            stockById[id] = await tx.ProductAsync(id, forUpdate, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var pricing = await DocPricingAsync(tx, ct);
        stockById = DocProducts(pricing, stockById);
        var fiscal = await FiscalContextAsync(tx, documentAt ?? _clock.GetUtcNow(), draft.CustomerId, ct);
        stockById = ApplyFiscal(stockById, fiscal, draft.CustomerId);
        var registration = NoReg;
        // The lines are replaced on a copy, so the caller's draft keeps its original lines.
        var draftCopy = draft with { };
        draftCopy.Lines = await DocumentLinesAsync(tx, draft.Lines, stockById, registration, ct);
        var priced = Rules.Price(draftCopy, stockById, 0, 0, false, registration, pricing.FinalPrice, forceVat: true, fiscal);
        RequireNoVat(fiscal, priced.Lines);
        await CheckCeilingsAsync(tx, priced.Lines, ct);
        return priced;
    }
}
