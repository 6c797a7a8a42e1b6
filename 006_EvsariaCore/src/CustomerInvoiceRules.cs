/*
 * Prices customer invoices from an order, either for one delivery note or for the whole order, and
 * splits the amount received into paid, excess and still-due parts. Price checks the delivery and
 * every earlier invoice of the order. For orders without per-rate totals, it charges each product
 * the cumulative price of everything invoiced so far minus what earlier invoices already charged.
 * Orders with per-rate totals go to PricePerDelivery instead. PriceQuantities rebuilds products
 * and a basket from the order lines and hands them to Rules.Price, so every invoice reuses the
 * order's own prices, taxes and discounts.
 */
namespace Evsaria.Core;

/// <summary>Customer invoices keep each document's tax decision. / تحتفظ فواتير الزبائن بقرار الضريبة المستقل عن كل وثيقة.</summary>
public static class CustomerInvoiceRules
{
    /// <summary>Exactly one delivery closes that source. The original TTC pricing rule stays intact. / وصل تسليم واحد يغلق ذلك المصدر، وقاعدة تسعير TTC الأصلية تبقى كما هي.</summary>
    public static (IReadOnlyList<SaleLine> Lines, Totals Totals) Price(CustomerOrder order, CustomerDelivery delivery, IReadOnlyList<Sale> prior, long received)
    {
        // Checks received with Rules.Money before any history is read, the same check later
        // applied to the computed total.
        Rules.Money(received);
        CustomerOrderRules.Delivered(order, [delivery]);
        // Cancelled invoices still count: once a delivery note has any invoice, it can never be
        // invoiced again.
        if (prior.Any(s => s.CustomerDeliveryId == delivery.Id))
            throw new RuleException("DELIVERY_ALREADY_INVOICED", "Ce bon de livraison possède déjà une facture, même si elle a été annulée. / لوصل التسليم هذا فاتورة من قبل، حتى لو كانت ملغاة.", 409);
        // Orders carrying per-rate totals are reconciled per tax rate instead of per product.
        if (order.Totals.Rates != null) return PricePerDelivery(order, delivery, prior, received);
        // Running quantity, net and tax already invoiced per product, seeded with zero for every
        // order line so lookups by order product never miss.
        var ordered = order.Lines.ToDictionary(l => l.ProductId, _ => 0L);
        var nets = order.Lines.ToDictionary(l => l.ProductId, _ => 0L);
        var taxes = order.Lines.ToDictionary(l => l.ProductId, _ => 0L);
        var deliveries = new HashSet<Guid>();
        foreach (var prev in prior)
        {
            // Each earlier invoice must belong to this order and customer, name a distinct
            // non-empty delivery note, be Posted or Cancelled, have lines and list each product
            // once; a repeated delivery id fails because HashSet.Add returns false.
            if (prev.CustomerOrderId != order.Id || prev.CustomerId != order.CustomerId || prev.CustomerName != order.CustomerName || prev.CustomerDeliveryId is not { } deliveryId || deliveryId == Guid.Empty || !deliveries.Add(deliveryId) || prev.Status is not ("Posted" or "Cancelled") || prev.Lines.Count == 0 || prev.Lines.Select(l => l.ProductId).Distinct().Count() != prev.Lines.Count) throw Integrity();
            foreach (var l in prev.Lines)
            {
                var source = order.Lines.SingleOrDefault(x => x.ProductId == l.ProductId);
                // Every earlier line must copy its order line's price, tax, discount and
                // descriptive fields. The quantity test compares against ordered minus line
                // quantity so it cannot overflow: with 5000 ordered and 3000 already invoiced, a
                // 2500 line fails since 3000 > 2500.
                if (source == null || l.QuantityMilli <= 0 || l.QuantityMilli > source.QuantityMilli || ordered[l.ProductId] > source.QuantityMilli - l.QuantityMilli || l.PriceMinor != source.PriceMinor || l.TaxBps != source.TaxBps || l.TariffName != source.TariffName || l.DiscountBps != source.DiscountBps || l.DiscountReason != source.DiscountReason || l.Reference != source.Reference || l.Name != source.Name || l.Unit != source.Unit || l.TrackStock != source.TrackStock || l.NetMinor < 0 || l.TaxMinor < 0 || l.NetMinor > 1_000_000_000_000 || l.TaxMinor > 1_000_000_000_000 || l.TotalMinor != l.NetMinor + l.TaxMinor) throw Integrity();
                ordered[l.ProductId] += l.QuantityMilli;
                // checked makes an overflowing running total throw instead of wrapping.
                checked
                {
                    nets[l.ProductId] += l.NetMinor;
                    taxes[l.ProductId] += l.TaxMinor;
                }
            }
            // Each earlier invoice's totals must equal the sums of its own lines.
            if (prev.Totals.NetMinor != prev.Lines.Sum(l => l.NetMinor) || prev.Totals.TaxMinor != prev.Lines.Sum(l => l.TaxMinor) || prev.Totals.TotalMinor != prev.Totals.NetMinor + prev.Totals.TaxMinor) throw Integrity();
        }
        var ownQuantities = PriceQuantities(order, ordered);
        // Repricing the already-invoiced quantities must reproduce exactly what earlier invoices
        // charged, otherwise subtracting those charges from a new cumulative price would not give
        // a consistent amount.
        if (ownQuantities.Any(l => nets[l.ProductId] != l.NetMinor || taxes[l.ProductId] != l.TaxMinor)) throw Integrity();
        foreach (var l in delivery.Lines)
        {
            var source = order.Lines.Single(x => x.ProductId == l.ProductId);
            // Same overflow-safe test: this delivery may not push the invoiced quantity past the
            // ordered one.
            if (ordered[l.ProductId] > source.QuantityMilli - l.QuantityMilli) throw Integrity();
            ordered[l.ProductId] += l.QuantityMilli;
        }
        // Prices everything invoiced so far plus this delivery in one pass.
        var cumulative = PriceQuantities(order, ordered).ToDictionary(l => l.ProductId);
        var chargedLines = delivery.Lines.Select(l =>
        {
            var full = cumulative[l.ProductId];
            // The charge is a difference of cumulative prices, so rounding never drifts: if 1 unit
            // prices at 33 and 2 units at 67, a second delivery of 1 unit is charged 34, and the
            // invoices together equal one pricing of the combined quantity.
            var net = full.NetMinor - nets[l.ProductId];
            var tax = full.TaxMinor - taxes[l.ProductId];
            return full with { QuantityMilli = l.QuantityMilli, NetMinor = net, TaxMinor = tax, TotalMinor = checked(net + tax) };
        }).ToArray();
        var net = chargedLines.Sum(l => l.NetMinor);
        var tax = chargedLines.Sum(l => l.TaxMinor);
        var total = checked(net + tax);
        Rules.Money(total);
        // Payment is capped at the total: received 12000 against a total of 10000 gives paid
        // 10000, 2000 excess and 0 still due.
        var paid = Math.Min(total, received);
        return (chargedLines, new Totals(net, tax, total, received, paid, received - paid, total - paid, 0, order.Totals.Rates == null ? null : TaxSummary.Rates(chargedLines)));
    }
    public static (IReadOnlyList<SaleLine> Lines, Totals Totals) PriceOrder(CustomerOrder order, int expectedVersion, IReadOnlyList<Sale> prior, long received)
    {
        Rules.Money(received);
        // The caller's version must match the stored order, so an order changed since it was read
        // is not invoiced.
        if (order.Version != expectedVersion) throw new RuleException("VERSION_CONFLICT", "La commande client a changé. / تغيرت طلبية الزبون.", 409);
        if (order.Status == "Closed") throw new RuleException("CUSTOMER_ORDER_CLOSED", "Commande clôturée : elle ne peut plus être facturée. / الطلبية مقفلة: لا يمكن فوترتها بعد الآن.", 409);
        // Any earlier invoice blocks a whole-order invoice; the message depends on whether a
        // whole-order invoice (no delivery id) exists or only delivery invoices do.
        if (prior.Count > 0) throw new RuleException("ORDER_ALREADY_INVOICED", prior.Any(s => s.CustomerDeliveryId == null) ? "Cette commande est déjà facturée. / هذه الطلبية مفوترة من قبل." : "Des bons de livraison de cette commande sont déjà facturés : facturez les BL restants. / بعض وصولات التسليم لهذه الطلبية مفوترة من قبل: قم بفوترة الوصولات المتبقية.", 409);
        return OrderInvoice(order, received);
    }
    /// <summary>
    /// Uses the order lines as they stand, without repricing, and requires their sums to match the
    /// order's stored totals.
    /// </summary>
    public static (IReadOnlyList<SaleLine> Lines, Totals Totals) OrderInvoice(CustomerOrder order, long received)
    {
        Rules.Money(received);
        var lines = order.Lines.ToArray();
        var net = lines.Sum(l => l.NetMinor);
        var tax = lines.Sum(l => l.TaxMinor);
        var total = checked(net + tax);
        Rules.Money(total);
        if (net != order.Totals.NetMinor || tax != order.Totals.TaxMinor || total != order.Totals.TotalMinor) throw Integrity();
        var paid = Math.Min(total, received);
        return (lines, new Totals(net, tax, total, received, paid, received - paid, total - paid, 0, order.Totals.Rates == null ? null : TaxSummary.Rates(lines)));
    }
    private static (IReadOnlyList<SaleLine> Lines, Totals Totals) PricePerDelivery(CustomerOrder order, CustomerDelivery delivery, IReadOnlyList<Sale> prior, long received)
    {
        // Quantities are tracked per product, but earlier net and tax are accumulated per tax rate
        // (TaxBps), which is the level reconciled below.
        var quantities = order.Lines.ToDictionary(l => l.ProductId, _ => 0L);
        var deliveries = new HashSet<Guid>();
        var nets = new Dictionary<int, (long Net, long Tax)>();
        foreach (var prev in prior)
        {
            if (prev.CustomerOrderId != order.Id || prev.CustomerId != order.CustomerId || prev.CustomerName != order.CustomerName || prev.CustomerDeliveryId is not { } deliveryId || deliveryId == Guid.Empty || !deliveries.Add(deliveryId) || prev.Status is not ("Posted" or "Cancelled") || prev.Lines.Count == 0 || prev.Lines.Select(l => l.ProductId).Distinct().Count() != prev.Lines.Count) throw Integrity();
            foreach (var l in prev.Lines)
            {
                var source = order.Lines.SingleOrDefault(x => x.ProductId == l.ProductId);
                // Each earlier line must match its order line's price, rate and descriptive fields
                // and fit within the ordered quantity.
                if (source == null || l.QuantityMilli <= 0 || quantities[l.ProductId] > source.QuantityMilli - l.QuantityMilli || l.PriceMinor != source.PriceMinor || l.TaxBps != source.TaxBps || l.Reference != source.Reference || l.Name != source.Name || l.Unit != source.Unit || l.NetMinor > 1_000_000_000_000 || l.TaxMinor > 1_000_000_000_000 || l.TotalMinor != l.NetMinor + l.TaxMinor) throw Integrity();
                quantities[l.ProductId] += l.QuantityMilli;
                var v = nets.GetValueOrDefault(l.TaxBps);
                nets[l.TaxBps] = checked(v with { Net = v.Net + l.NetMinor, Tax = v.Tax + l.TaxMinor });
            }
        }
        foreach (var l in delivery.Lines)
        {
            var source = order.Lines.Single(x => x.ProductId == l.ProductId);
            if (quantities[l.ProductId] > source.QuantityMilli - l.QuantityMilli) throw Integrity();
            quantities[l.ProductId] += l.QuantityMilli;
        }
        // Prices this delivery's quantities alone, with per-rate pricing turned off.
        IReadOnlyList<SaleLine> own = PriceQuantities(order, delivery.Lines.ToDictionary(l => l.ProductId, l => l.QuantityMilli), false);
        var result = delivery.Lines.Select(l => own.Single(x => x.ProductId == l.ProductId)).ToList();
        // While any order line is still not fully invoiced, lines pass through TaxSummary.Apply;
        // the delivery that completes every line instead absorbs all remaining per-rate
        // differences.
        if (!order.Lines.All(l => quantities[l.ProductId] == l.QuantityMilli))
        {
            result = TaxSummary.Apply(result, order.PricingMode == "final", true).Lines.ToList();
        }
        else foreach (var group in order.Lines.GroupBy(l => l.TaxBps))
        {
            var chargedRows = Enumerable.Range(0, result.Count).Where(i => result[i].TaxBps == group.Key).ToArray();
            if (chargedRows.Length == 0) continue;
            var previous = nets.GetValueOrDefault(group.Key);
            // Residual for this rate is the order's amount minus earlier invoices minus this
            // delivery's computed amount: order net 1000, earlier 667, this delivery 332 adds 1,
            // so all invoices sum to the order.
            var net = group.Sum(l => l.NetMinor) - previous.Net - chargedRows.Sum(i => result[i].NetMinor);
            var tax = group.Sum(l => l.TaxMinor) - previous.Tax - chargedRows.Sum(i => result[i].TaxMinor);
            // The residual goes to the row with the largest absolute total, the earliest row on
            // ties.
            var index = chargedRows.OrderByDescending(i => Math.Abs(result[i].TotalMinor)).ThenBy(i => i).First();
            var row = result[index];
            result[index] = row with { NetMinor = row.NetMinor + net, TaxMinor = row.TaxMinor + tax, TotalMinor = checked(row.TotalMinor + net + tax) };
        }
        // A residual that drives any row's net or tax below zero is rejected.
        if (result.Any(l => l.NetMinor < 0 || l.TaxMinor < 0)) throw Integrity();
        var nt = result.Sum(l => l.NetMinor); var tx = result.Sum(l => l.TaxMinor); var total = checked(nt + tx); Rules.Money(total);
        var paid = Math.Min(total, received);
        return (result, new Totals(nt, tx, total, received, paid, received - paid, total - paid, 0, TaxSummary.Rates(result)));
    }
    private static IReadOnlyList<SaleLine> PriceQuantities(CustomerOrder order, IReadOnlyDictionary<Guid, long> quantities, bool? perRate = null)
    {
        // Products are rebuilt from the order lines, so repricing uses the price, tax rate and tax
        // codes recorded on the order.
        var products = order.Lines.ToDictionary(l => l.ProductId, l => new Product(l.ProductId, l.Reference, l.Name, l.Unit, l.TrackStock, l.PriceMinor, 0, l.TaxBps, 1, Array.Empty<Identifier>(), null, null, null, false, null)
        {
            TaxCode = l.TaxCode,
            TaxRef = l.TaxRef
        });
        // Zero quantities are dropped. A fixed discount amount applies only when there is no
        // percentage and is spread by quantity: 900 over 3000 ordered gives 300 for 1000 invoiced.
        // The reason is kept only when some discount applies.
        var basket = quantities.Where(x => x.Value > 0).Select(x => { var s = order.Lines.Single(l => l.ProductId == x.Key); var disc = s.DiscountBps == 0 && s.DiscountMinor > 0 && s.QuantityMilli > 0 ? Rules.Round((decimal)s.DiscountMinor * x.Value / s.QuantityMilli) : 0; return new BasketLine(x.Key, x.Value, 1, DiscountBps: s.DiscountBps, DiscountReason: (s.DiscountBps != 0 || disc > 0) ? s.DiscountReason : null, DiscountMinor: disc); }).ToArray();
        var draft = new Draft(order.Id, 1, "Posted", order.CustomerName, basket, CustomerId: order.CustomerId);
        // perRate defaults to whether the order has per-rate totals.
        return Rules.Price(draft, products, 0, 0, false, null, order.PricingMode == "final", perRate ?? order.Totals.Rates != null).Lines.Select(l =>
        {
            var s = order.Lines.Single(x => x.ProductId == l.ProductId);
            // Tariff name, list price and forced-tax flag are copied back from the order line.
            return l with { TariffName = s.TariffName, ListPriceMinor = s.ListPriceMinor, TaxForced = s.TaxForced };
        }).ToArray();
    }
    /// <summary>
    /// Shared 409 error for any invoicing history that disagrees with the order.
    /// </summary>
    private static RuleException Integrity() => new("INVOICE_INTEGRITY", "L’historique de facturation ne correspond pas à la commande.", 409);
}
