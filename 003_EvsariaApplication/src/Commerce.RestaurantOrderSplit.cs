/*
 * Splits part of a restaurant order into its own priced draft, inside a transaction the caller
 * already holds. The method locks the order and its draft, then checks the requested quantities
 * against what each line has not yet invoiced. On the first split it freezes a bill: it reprices
 * the whole draft and spreads each product's amounts across the order rows. The part's price comes
 * from that bill. A new draft is then saved for the selected quantities, and the part and the
 * order, now pointing at that part, are both stored against version numbers read earlier.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Every lock taken here lasts until the caller's transaction ends. Returns the refreshed order
    /// view together with the new part's id.
    /// </summary>
    private async Task<(RestaurantOrderView View, Guid PartId)> SplitRestaurantOrderInTxAsync(
        IUnitOfWork tx, AccessScope scope, PrepareRestaurantPart request, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        // The shared restaurant-orders lock comes before the per-order draft key, so two splits of
        // the same order cannot run side by side.
        await tx.LockAsync("restaurant-orders", ct);
        await tx.LockAsync("draft:" + request.Id, ct);
        var order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct);
        if (order is null)
        {
            throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلب غير موجود.", 404);
        }
        // A stale ExpectedVersion is rejected through RestaurantVersion before any other check.
        RestaurantVersion(order, request.ExpectedVersion);
        // Only one part may be open on an order at a time.
        if (order.ActivePartId is not null)
        {
            throw RestaurantPartLocked();
        }
        // Needs 1 to 100 non-null selections, each with a non-empty line id and a positive
        // quantity, and no line id repeated.
        if (request.Lines is null || request.Lines.Count is < 1 or > 100 ||
            request.Lines.Any(x => x is null || x.LineId == Guid.Empty || x.QuantityMilli <= 0) ||
            request.Lines.Select(x => x.LineId).Distinct().Count() != request.Lines.Count)
        {
            throw new RuleException("INVALID_LINES", "Choisissez les articles et quantités de cette part. / اختر مواد وكميات هذا الجزء.", 422);
        }
        // Each selection must fit within its line's uninvoiced rest. A line of 3000 milli with
        // 1000 already invoiced accepts at most 2000.
        foreach (var q in request.Lines)
        {
            if (!order.Lines.Any(x => x.Id == q.LineId && q.QuantityMilli <= x.QuantityMilli - x.InvoicedMilli))
            {
                throw new RuleException("RESTAURANT_PART_QUANTITY", "Quantité ou ligne indisponible. / الكمية أو السطر غير متاح.", 409);
            }
        }
        // The draft must still have Draft status and match order.DraftVersion. Otherwise the split
        // is refused as locked.
        var source = await tx.DraftAsync(order.Id, locked: true, ct)
            ?? throw RestaurantPartLocked();
        if (source.Status != "Draft" || source.Version != order.DraftVersion)
        {
            throw RestaurantPartLocked();
        }
        // Each distinct product is locked once, in sorted id order. Any deposit product blocks a
        // split.
        foreach (var productId in order.Lines.Select(l => l.ProductId).Distinct().Order())
        {
            var product = await tx.ProductAsync(productId, locked: true, ct)
                ?? throw RestaurantPartLocked();
            if (order.Bill is not null)
            {
                RestaurantRequireProductSnapshot(order, product);
            }
            if (DepositRules.IsDeposit(product))
            {
                throw new RuleException("RESTAURANT_SPLIT_COMPLEX", "Les articles de consigne s’encaissent avec toute l’addition. / تحصل مواد الرهن مع الفاتورة كاملة.", 409);
            }
        }
        await tx.LockAsync("pos-pricing", ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        // Only on the first split: reprice the draft under the pricing version it was saved with,
        // and build a bill with one line per order row.
        if (order.Bill is null)
        {
            pricing.RequireVersion(source.PricingVersion);
            var priced = await CaissePriceInTxAsync(tx, scope, new CaissePriceRequest(
                source.Lines, source.CustomerId, source.BasketDiscountBps, source.BasketDiscountMinor,
                source.BasketDiscountReason), ct);
            var groups = order.Lines.GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityMilli));
            // The repricing must give exactly one line per product, with a quantity equal to the
            // sum of that product's order rows, and a positive total. An offer that merges or
            // reshapes lines cannot be spread across rows.
            if (priced.Lines.Count != groups.Count || priced.Lines.GroupBy(l => l.ProductId).Any(g => g.Count() != 1) ||
                priced.Lines.Any(l => !groups.TryGetValue(l.ProductId, out var ordered) || ordered != l.QuantityMilli) ||
                priced.Totals.TotalMinor <= 0)
            {
                throw new RuleException("RESTAURANT_SPLIT_COMPLEX", "Cette offre regroupe les articles : encaissez cette addition ensemble. / هذا العرض يجمع المواد: حصل الفاتورة كاملة.", 409);
            }
            // A product's discount is its net at zero bps, minus its net at the line's bps, plus
            // its fixed line and basket discounts. If these do not add up to the total discount,
            // some of the discount belongs to no single product.
            var attributableDiscount = priced.Lines.ToDictionary(
                l => l.ProductId,
                l => checked(DiscountRules.Net(l.PriceMinor, l.QuantityMilli, 0) - DiscountRules.Net(l.PriceMinor, l.QuantityMilli, l.DiscountBps) + l.DiscountMinor + l.BasketDiscountMinor));
            if (attributableDiscount.Values.Sum() != priced.Totals.DiscountMinor)
            {
                throw new RuleException("RESTAURANT_SPLIT_COMPLEX", "Cette remise nécessite d’encaisser l’addition ensemble. / يتطلب هذا التخفيض تحصيل الفاتورة كاملة.", 409);
            }
            var lines = new List<SaleLine>();
            var discounts = new List<long>();
            var rowsOrdered = new Dictionary<Guid, long>();
            foreach (var row in order.Lines)
            {
                var full = priced.Lines.Single(l => l.ProductId == row.ProductId);
                // The quantity argument is unused. The slice is set by the running totals before
                // and after this row, out of the product's full quantity.
                long ProRateDiscount(long value, long from, long quantity, long to) => PortionDelta(value, from, to, full.QuantityMilli);
                // Rows of the same product take consecutive slices. For rows of 1000 and 2000 out
                // of 3000, the first takes 0→1000 and the second takes 1000→3000.
                var before = rowsOrdered.GetValueOrDefault(row.ProductId);
                var after = before + row.QuantityMilli;
                rowsOrdered[row.ProductId] = after;
                var discount = ProRateDiscount(attributableDiscount[row.ProductId], before, row.QuantityMilli, after);
                discounts.Add(discount);
                var net = ProRateDiscount(full.NetMinor, before, row.QuantityMilli, after);
                var tax = ProRateDiscount(full.TaxMinor, before, row.QuantityMilli, after);
                lines.Add(full with
                {
                    QuantityMilli = row.QuantityMilli,
                    NetMinor = net,
                    TaxMinor = tax,
                    TotalMinor = net + tax,
                    DiscountMinor = ProRateDiscount(full.DiscountMinor, before, row.QuantityMilli, after),
                    BasketDiscountMinor = ProRateDiscount(full.BasketDiscountMinor, before, row.QuantityMilli, after)
                });
            }
            // This bill is only saved as part of the updated order at the end. Later splits reuse
            // it and check products against its snapshot.
            order = order with { Bill = new RestaurantBill(pricing.Mode, priced with { Lines = lines }, discounts) };
        }
        var partPrice = RestaurantPartPrice(order, request.Lines, 0);
        // Rejects a part priced at zero. Also rejects a part that costs as much as everything left
        // but leaves some quantity out, because the leftover would then be free items alone. For
        // example, picking a 500 burger and leaving a free 0 drink is refused.
        if (partPrice.Totals.TotalMinor <= 0 ||
            partPrice.Totals.TotalMinor == RestaurantPartPrice(order, [.. order.Lines.Where(x => x.QuantityMilli > x.InvoicedMilli).Select(x => new RestaurantPartQuantity(x.Id, x.QuantityMilli - x.InvoicedMilli))], 0).Totals.TotalMinor &&
            request.Lines.Sum(x => x.QuantityMilli) != order.Lines.Sum(x => x.QuantityMilli - x.InvoicedMilli))
        {
            throw new RuleException("RESTAURANT_PART_ZERO", "Incluez les articles offerts avec une part payante. / أدرج المواد المجانية مع جزء مدفوع.", 409);
        }
        var newPartId = Guid.NewGuid();
        // The new draft's key is locked before that draft is saved.
        await tx.LockAsync("draft:" + newPartId, ct);
        var basket = new List<BasketLine>();
        foreach (var line in order.Lines)
        {
            // The basket follows order-line order and skips lines that were not selected.
            if (request.Lines.FirstOrDefault(x => x.LineId == line.Id) is not { } selection)
            {
                continue;
            }
            var product = await tx.ProductAsync(line.ProductId, locked: false, ct)
                ?? throw RestaurantPartLocked();
            basket.Add(new BasketLine(product.Id, selection.QuantityMilli, product.Version));
        }
        // A fresh draft: expected version 0, no discounts, stamped with the current pricing
        // version.
        var pricedDraft = await SaveDraftInTxAsync(tx, scope, new SaveDraft(
            newPartId, 0, null, basket, order.CustomerId, 0, 0, null, pricing.Version), ct, restaurant: true);
        // The part starts at version 1 with status Prepared. Its selections are rearranged into
        // order-line order.
        var part = new RestaurantPart(
            newPartId, order.Id, 1, pricedDraft.Version, "Prepared",
            [.. order.Lines.Where(x => request.Lines.Any(q => q.LineId == x.Id)).Select(x => request.Lines.Single(q => q.LineId == x.Id))],
            clock.GetUtcNow());
        await StoreRestaurantPartAsync(tx, part, 0, ct);
        var updated = order with
        {
            Version = order.Version + 1,
            ActivePartId = newPartId,
            UpdatedAt = clock.GetUtcNow()
        };
        // Passes the version read at the start as the expected one, together with the bill built
        // above if there is one.
        await RestaurantStoreAsync(tx, updated, order.Version, ct);
        return (new RestaurantOrderView(updated, pricedDraft, part, null), part.Id);
    }
}
