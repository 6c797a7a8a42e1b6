/*
 * Saves fresh-product return slips to a supplier, and shapes a few stock operations into (value,
 * document id) pairs. SaveFreshReturnCoreAsync checks the supplier, trims the optional texts and
 * compares versions. A slip that has left "attente" only gets its note replaced. Otherwise the
 * lines and value are recomputed and the slip is created with a new RF number or updated in place.
 * The static helpers work out regulated price ceilings, basket line prices, promotion state and
 * packaged lines by handing off to rule classes.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>The return slip of /save-fresh-return (Program.ShopModuleHandlers.cs) saved whole: driver, note and value, in the right of SaveFreshReturnAsync.</summary>
    public Task<FreshReturn> SaveFreshReturnSlipAsync(Scope scope, Guid commandId, SaveFreshReturn request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.return.saved", request, tx => SaveFreshReturnCoreAsync(tx, scope, request, Today(), ct), ct);

    /// <summary>
    /// The version conflict is raised before the status check, so even a note-only edit needs the
    /// current version.
    /// </summary>
    internal static async Task<(FreshReturn Value, Guid DocumentId)> SaveFreshReturnCoreAsync(IUnitOfWork tx, Scope scope, SaveFreshReturn request, DateOnly day, CancellationToken ct)
    {
        await RequireSupBoAsync(tx, ct);
        var suppliers = await SupSuppliersAsync(tx, ct);
        var supplier = suppliers.FirstOrDefault(s => s.Id == request.SupplierId) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
        var driver = string.IsNullOrWhiteSpace(request.Driver) ? null : Rules.Text(request.Driver, "Livreur", 80);
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Observations", 240);
        // ExpectedVersion 0 means a new slip and skips the lookup; any other value needs a stored
        // slip with request.Id, or 404.
        var existing = request.ExpectedVersion == 0 ? null : await tx.FreshReturnAsync(request.Id, false, ct) ?? throw new RuleException("NOT_FOUND", "Bon de retour introuvable. / وصل الإرجاع غير موجود.", 404);
        if (existing is not null && existing.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Ce bon de retour a été modifié entre-temps. Rechargez la page. / عدل وصل الإرجاع هذا في الأثناء. أعد تحميل الصفحة.", 409);
        // A slip that is no longer waiting keeps its driver, date, lines and value; only the note
        // changes and the version goes up. The supplier's return acceptance is not checked again.
        if (existing is not null && existing.Status != "attente")
        {
            var locked = existing with { Note = note, Version = existing.Version + 1 };
            await tx.SaveFreshReturnAsync(locked, existing.Version, ct);
            return (locked, locked.Id);
        }
        // These checks run only for new slips or slips still in "attente".
        if (!supplier.AcceptsReturns) throw new RuleException("NO_RETURNS", $"{supplier.Name} ne reprend pas les invendus. / {supplier.Name} لا يسترجع المنتجات غير المباعة.", 409);
        if (request.Date > day) throw new RuleException("INVALID_DATE", "Date dans le futur. / التاريخ في المستقبل.", 422);
        var lines = (request.Lines ?? []).ToArray();
        if (lines.Length == 0) throw new RuleException("INVALID_LINES", "Ajoutez au moins un article. / أضف مادة واحدة على الأقل.", 422);
        // Each product may appear once, so the value never counts a product twice.
        if (lines.Select(l => l.ProductId).Distinct().Count() != lines.Length) throw new RuleException("DUPLICATE_PRODUCT", "Produit en double. / منتج مكرر.", 422);
        long value = 0;
        foreach (var line in lines)
        {
            if (line.QuantityMilli <= 0) throw new RuleException("INVALID_QUANTITY", "Quantité invalide. / كمية غير صالحة.", 422);
            var product = await tx.ProductAsync(line.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // QuantityMilli is in thousandths, so a cost of 250 with quantity 1500 adds Round(375)
            // = 375 to the value.
            value += Rules.Round(product.CostMinor * line.QuantityMilli / 1000m);
        }
        FreshReturn next;
        if (existing is null)
        {
            // The lock serialises numbering, so two new returns cannot read the same highest
            // number and get the same RF number.
            await tx.LockAsync("fresh-returns", ct);
            var id = request.Id;
            // The number is the highest stored one plus one, zero-padded to four digits: after
            // RF-0012 the next is RF-0013, even when an earlier slip was deleted.
            next = new FreshReturn(id, $"RF-{(await tx.FreshReturnLastNumberAsync(ct) + 1):0000}", 1, request.Date, supplier.Id, "attente", lines, value, null, driver, note);
        }
        else
        {
            // An existing slip stays with its supplier; sending another supplier id is a conflict.
            if (existing.SupplierId != supplier.Id) throw new RuleException("RETURN_SUPPLIER", "Le fournisseur d’un bon ne change pas. / مورد الوصل لا يتغير.", 409);
            next = existing with { Version = existing.Version + 1, Date = request.Date, Lines = lines, ValueMinor = value, Driver = driver, Note = note };
        }
        // For a new slip the expected stored version is 0; for an edit it is the version the
        // client loaded.
        await tx.SaveFreshReturnAsync(next, request.ExpectedVersion, ct);
        return (next, next.Id);
    }

    /// <summary>
    /// Passes the count through and pairs it with the document id the count reports.
    /// </summary>
    internal async Task<(IdentifiedWarehouseCountResult Value, Guid DocumentId)> CountIdentifiedWarehouseAtomicAsync
        (IUnitOfWork tx, Scope scope, Guid commandId, CountIdentifiedWarehouse request, CancellationToken ct)
    {
        var result = await CountIdentifiedWarehouseInTxAsync(tx, scope, commandId, request, ct);
        return (result, result.DocumentId);
    }

    /// <summary>
    /// Calls the fuller overload with null for its extra argument and uses the document's own id.
    /// </summary>
    internal async Task<(WarehouseDocument Value, Guid DocumentId)> TransferIdentifiedCoreAsync
        (IUnitOfWork tx, Scope scope, TransferIdentifiedStock request, CancellationToken ct)
    {
        var value = await TransferIdentifiedCoreAsync(tx, scope, request, null, ct);
        return (value, value.Id);
    }

    /// <summary>
    /// Returns null for products without a flag. Otherwise it returns the flag's ceiling, or the
    /// price unchanged for "final", "exempt" or bps 0. Failing those, the price is raised by bps
    /// ten-thousandths: 1000 with bps 1900 gives 1000 × 11900 / 10000 = 1190.
    /// </summary>
    static long? RegulatedCeilingMinor(IReadOnlyDictionary<Guid, SupProductFlag> regFlags, string storedMode, Guid id, long price, int bps)
        => regFlags.TryGetValue(id, out var flag)
            ? flag.CeilingMinor ?? (storedMode is "final" or "exempt" || bps == 0 ? price : Rules.Round(price * (decimal)(10000 + bps) / 10000m))
            : null;

    static bool PromotionRunning(Promotion promotion, DateOnly day) => PromotionRules.Running(promotion, day);

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException when id is not in products.
    /// </summary>
    static bool IsDepositOrRegulated(Dictionary<Guid, Product> products, IReadOnlySet<Guid> regulated, Guid id)
        => DepositRules.IsDeposit(products[id]) || regulated.Contains(id);

    static long BasketLinePriceMinor(Dictionary<Guid, Product> products, BasketLine line)
    {
        var product = products[line.ProductId];
        // Uses the price of the named tariff when it resolves, else the product's base price.
        return ProductTariffRules.Resolve(product, line.TariffName)?.PriceMinor ?? product.PriceMinor;
    }

    static IReadOnlyList<BasketLine> PackagedLines(Dictionary<Guid, Product> products, IReadOnlyList<TierBreak> breaks, IReadOnlyList<BasketLine> lines)
        => PackagingRules.Lines(lines, products, breaks);

}
