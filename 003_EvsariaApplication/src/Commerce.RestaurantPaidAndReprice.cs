/*
 * Two transactional operations on the unit of work: a repricing pass that recomputes product
 * prices from cost, and a restaurant step that records a sale against a whole order or one part of
 * it. Both build the new record with its version incremented and store it while passing the
 * version that was read.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Recomputes the wholesale price of every costed product from its cost, margin and rounding.</summary>
    public static async Task<int> RestoreActiveSupplierIntentsAsync(
        IUnitOfWork tx,
        string tariff,
        string? family,
        int marginBps,
        long rounding,
        CancellationToken ct)
    {
        var updated = 0;
        foreach (var (listed, _) in await tx.BoGrosProductsAsync(ct))
        {
            // Skips products outside the requested family, when one is given, and any product
            // whose cost is zero or negative.
            if (family is not null && !string.Equals(listed.Classification?.Family, family, StringComparison.OrdinalIgnoreCase) || listed.CostMinor <= 0)
                continue;
            // Locks the product and re-reads it, so the price is computed from the current stored
            // state rather than from the listing.
            await tx.LockAsync("product:" + listed.Id, ct);
            var current = await tx.ProductAsync(listed.Id, true, ct);
            if (current is null)
                continue;
            var price = GrosRules.FromCost(current.CostMinor, marginBps, rounding);
            // An empty tariff means the base price. A named tariff that the product lacks yields
            // null, which never equals the price, so that product is updated.
            var existing = tariff != ""
                ? ProductTariffs(current).FirstOrDefault(t => t.Name == tariff)?.PriceMinor
                : current.PriceMinor;
            // Products whose price is already correct are left alone and are not counted.
            if (existing == price)
                continue;
            var next = tariff != ""
                ? ProductTariffRules.Apply(current, new EditProductTariffs(current.Id, current.Version, GrosRules.WithPrice(current.Tariffs, tariff, price)))
                : current with { PriceMinor = price, Version = current.Version + 1 };
            await tx.UpdateProductAsync(next, current.Version, ct);
            updated++;
        }
        return updated;
    }

    /// <summary>Marks the restaurant order, or the served part of it, as paid by the given sale.</summary>
    private async Task StockRestaurantPartCreditNotesAsync(
        RestaurantCheckoutState context,
        Sale sale,
        IUnitOfWork tx,
        CancellationToken ct)
    {
        var order = context.Order;
        var part = context.Part;
        // Without a part, the whole order is paid: every line becomes fully invoiced, and a single
        // paid part is recorded under the order's id.
        if (part is null)
        {
            var quantities = order.Lines.Select(l => new RestaurantPartQuantity(l.Id, l.QuantityMilli)).ToArray();
            var paid = order with
            {
                Version = order.Version + 1,
                Status = "Paid",
                UpdatedAt = clock.GetUtcNow(),
                SaleId = sale.Id,
                SaleNumber = sale.Number,
                Lines = order.Lines.Select(l => l with { InvoicedMilli = l.QuantityMilli }).ToArray(),
                Parts = [new RestaurantPaidPart(order.Id, sale.Id, sale.Number, sale.Totals.TotalMinor, quantities)],
            };
            await RestaurantStoreAsync(tx, paid, order.Version, ct);
            return;
        }
        // A part must be paid in full; any amount still due rejects the sale with a 409 error.
        if (sale.Totals.DueMinor != 0)
            throw new RuleException("RESTAURANT_PART_FULL_PAYMENT", "Réglez entièrement les articles de cette part. Le reste de la table est conservé. / سدد مواد هذا الجزء كاملة. يحتفظ بباقي الطاولة.", 409);
        // Adds the part's quantities to each line's invoiced amount. For example, a line with
        // quantity 3000, invoiced 1000 and part 2000 becomes 3000, which counts as settled.
        var lines = order.Lines
            .Select(l => l with { InvoicedMilli = l.InvoicedMilli + part.Lines.Where(q => q.LineId == l.Id).Sum(q => q.QuantityMilli) })
            .ToArray();
        var settled = lines.All(l => l.InvoicedMilli == l.QuantityMilli);
        var draftVersion = order.DraftVersion;
        if (settled)
        {
            // Once every line is settled, the draft is cancelled. It must still be a Draft at the
            // order's draft version, otherwise the part is reported as locked.
            await tx.LockAsync("draft:" + order.Id, ct);
            var draft = await tx.DraftAsync(order.Id, true, ct) ?? throw RestaurantPartLocked();
            if (draft.Status != "Draft" || draft.Version != order.DraftVersion)
                throw RestaurantPartLocked();
            await tx.SaveDraftAsync(draft with { Version = draft.Version + 1, Status = "Cancelled" }, ct);
            draftVersion = draft.Version + 1;
        }
        await StoreRestaurantPartAsync(tx, part with { Version = part.Version + 1, Status = "Paid", SaleId = sale.Id, SaleNumber = sale.Number }, part.Version, ct);
        // Parts may be null on older orders, so the new part is appended to an empty list.
        var previousParts = order.Parts ?? Array.Empty<RestaurantPaidPart>();
        var updated = order with
        {
            Version = order.Version + 1,
            Status = settled ? "Paid" : "Open",
            UpdatedAt = clock.GetUtcNow(),
            ActivePartId = null,
            Lines = lines,
            DraftVersion = draftVersion,
            SaleId = sale.Id,
            SaleNumber = sale.Number,
            Parts = [.. previousParts, new RestaurantPaidPart(part.Id, sale.Id, sale.Number, sale.Totals.TotalMinor, part.Lines)],
        };
        await RestaurantStoreAsync(tx, updated, order.Version, ct);
    }
}
