/*
 * Serves the till and the back office from read units of work. One method builds the till's view
 * of a single article, one lists a day's cash sessions, and one pages the catalogue. A private
 * step reverses the serial numbers that a delivery invoice sold. Each public method first demands
 * a permission on the scope, then does all its reads in one transaction, which is disposed when
 * the method ends. Pricing goes through EffectivePricingAsync and its Apply result, whose values
 * travel beside the stored ones.
 */
using System.Collections.Frozen;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<CaisseProduct> CaisseProductAsync(Scope scope, Guid id, CancellationToken ct)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _uow.BeginReadAsync(scope, ct);
        Product? product = await tx.ProductAsync(id, false, ct);
        // Archived articles and articles whose classification family equals FabFamily are reported
        // as not found, so the till cannot reach them by id.
        if (product is null || product.Archived || product.Classification?.Family == FabFamily)
        {
            throw new RuleException("NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        }
        PosPricing pricing = await EffectivePricingAsync(tx, ct);
        // Only the tax of the Apply result is used below, and the price sent is the stored
        // PriceMinor. A null result falls back to the stored tax.
        Product? regulatedEffective = pricing.Apply(product);
        IReadOnlyDictionary<Guid, SupProductFlag> flags = await RegFlagsAsync(tx, ct);
        // An article is regulated when it has an entry in the flags map. That entry and posMode
        // then feed the ceiling in the last argument, which stays null otherwise.
        bool regulated = flags.ContainsKey(id);
        string posMode = (await tx.PosPricingAsync(ct)).Mode;
        // Articles that do not track stock report 0 without reading a balance.
        long qty = product.TrackStock ? (await tx.StockBalanceAsync(id, ct)).QuantityMilli : 0;

        // Keeps identifiers of the four listed kinds or with an empty kind, then drops empty
        // values and duplicates. For example, barcode "A", supplier "A" and oem "" give just
        // ["A"]. Null identifiers give an empty array.
        string[] ids = product.Identifiers?.Where(i => i.Kind is "barcode" or "legacy" or "oem" or "supplier" || i.Kind.Length == 0)
            .Select(i => i.Value)
            .Where(v => v.Length > 0)
            .Distinct()
            .ToArray() ?? [];

        // The spec array is null when there is no classification or all three specs are null.
        // Otherwise it keeps all three slots, nulls included.
        ProductClassification? c = product.Classification;
        return new CaisseProduct(
            product.Id,
            product.Reference,
            product.Name,
            null,
            c?.Family,
            product.Unit,
            product.TrackStock,
            product.PriceMinor,
            regulatedEffective?.TaxBps ?? product.TaxBps,
            product.Version,
            qty,
            ids,
            regulated,
            product.Photo?.Hash,
            null,
            product.Tariffs ?? [],
            PackagingRules.ForView(product.Packagings, scope.Can(Permission.PrintPriceLabels)) ?? [],
            c is null || (c.Spec1 is null && c.Spec2 is null && c.Spec3 is null) ? null : [c.Spec1, c.Spec2, c.Spec3],
            regulated ? RegulatedPriceRules.Ceiling(flags[id], product, posMode) : null);
    }

    private async Task CancelDeliveryInvoiceSerialsAsync(IUnitOfWork tx, Scope scope, Sale sale, CancellationToken ct)
    {
        // Sales not tied to a delivery, missing deliveries and deliveries without serials leave
        // serials untouched.
        if (sale.CustomerDeliveryId is not Guid deliveryId)
        {
            return;
        }
        CustomerDelivery? delivery = await tx.CustomerDeliveryAsync(deliveryId, ct);
        if (delivery is null || !HasDeliverySerials(delivery))
        {
            return;
        }
        var serials = new List<SerialNumber>();
        foreach (DeliverySerial entry in delivery.Serials)
        {
            SerialNumber? serial = await tx.SerialNumberAsync(entry.SerialId, ct);
            // Each serial must still be Sold to this sale, and its latest history event must be
            // the InvoiceDelivery for this sale id. Any other state throws before the save, so no
            // serial is changed.
            if (serial is null
                || !SameDeliveryIdentity(serial, entry, deliveryId)
                || serial.Status != "Sold"
                || serial.SaleId != sale.Id
                || serial.History.LastOrDefault()?.Action != "InvoiceDelivery"
                || serial.History.LastOrDefault()?.Detail != sale.Id.ToString("D"))
            {
                throw DeliverySerialChanged();
            }
            // Returns the serial to Out, clears its sale and warranty fields, bumps its version
            // and records the cancellation with the user and the current time.
            serials.Add(serial with
            {
                Status = "Out",
                SaleId = null,
                SaleNumber = null,
                SoldAt = null,
                WarrantyUntil = null,
                Version = NextDeliverySerialVersion(serial.Version),
                History = serial.History
                    .Append(SerialRules.Event("CancelDeliveryInvoice", scope.UserId, _clock.GetUtcNow(), sale.Id.ToString("D")))
                    .ToArray()
            });
        }
        await tx.SaveSerialNumbersAsync(serials, ct);
        // Marks a named point after the save for _faults.
        _faults.Hit("after-delivery-invoice-serials-cancelled");
    }

    public async Task<IReadOnlyList<CashSessionView>> CashSessionsAsync(Scope scope, DateOnly day, CancellationToken ct)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _uow.BeginReadAsync(scope, ct);
        if (!await tx.SuperetteReadyAsync(ct))
        {
            // Before the superette is ready, the caller gets an empty list rather than an error.
            return [];
        }
        // The day runs from midnight at a fixed +01:00 offset to the next such midnight, that is
        // from 23:00 UTC the day before to 23:00 UTC on the day.
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(1));
        var out2 = new List<CashSessionView>();
        foreach (CashSession session in await tx.CashSessionsAsync(start, start.AddDays(1), ct))
        {
            // Non-admins see only their own sessions. The filter runs after loading, and each kept
            // session gets one view.
            if (scope.Role != Role.Admin && session.UserId != scope.UserId)
            {
                continue;
            }
            out2.Add(await SessionViewAsync(tx, session, ct));
        }
        return out2;
    }

    public async Task<CatalogueListPage> CatalogueQueryAsync(Scope scope, CatalogueQuery query, CancellationToken ct)
    {
        scope.Demand(Permission.ManageCatalogue);
        (IReadOnlyList<Product> Rows, long Total) page;
        var items = new List<ProductView>();
        long count;
        await using (var tx = await _uow.BeginReadAsync(scope, ct))
        {
            // The normalized query drives the read, while the page returned echoes the caller's
            // raw Offset and Limit.
            page = await tx.CataloguePageAsync(CatalogueQueryRules.Normalize(query), ct);
            PosPricing pricing = await EffectivePricingAsync(tx, ct);
            foreach (Guid id in page.Rows.Select(r => r.Id))
            {
                // Each row is reloaded by id inside the same transaction before its effective
                // price and tax are applied.
                Product? product = await tx.ProductAsync(id, false, ct);
                if (product is null || product.Archived)
                {
                    continue;
                }
                Product? effective = pricing.Apply(product);
                // Stock is always 0 here. Packagings get the view the till gives users who may
                // print price labels.
                items.Add(new ProductView(
                    product.Id,
                    product.Reference,
                    product.Name,
                    product.Unit,
                    product.TrackStock,
                    product.PriceMinor,
                    product.TaxBps,
                    product.Version,
                    product.Identifiers,
                    0,
                    CostMinor: product.CostMinor,
                    Classification: product.Classification,
                    Tariffs: product.Tariffs,
                    PriceBreaks: product.PriceBreaks,
                    Packagings: PackagingRules.ForView(product.Packagings, true))
                {
                    EffectivePriceMinor = effective?.PriceMinor,
                    EffectiveTaxBps = effective?.TaxBps,
                });
            }
        }
        // Archived or missing products are skipped above, so a page can hold fewer items than the
        // limit while the total still counts them.
        return new CatalogueListPage(items, page.Total, query.Offset, query.Limit, []);
    }

}
