/*
 * Computes what remains due or refundable on a sale, and prices a new customer credit note against
 * its invoice. Price validates the request, then replays the stored credit history onto the
 * invoice lines to rebuild the quantity, net and tax already credited per line, checking that
 * history was rounded the same way. It then spreads the requested quantities over the invoice
 * lines, pricing each slice so cumulative credited amounts stay proportional to the line's
 * invoiced amounts. Round does the proportioning in both phases.
 */
namespace Evsaria.Core;

using System.Text.Json.Serialization;

public static class CustomerCreditRules
{
    /// <summary>
    /// Example: total 10000, paid 8000 and credited 3000 give max(0, -1000) = 0 due, while
    /// Refundable returns 1000; checked makes overflow throw instead of wrapping.
    /// </summary>
    public static long Due(Sale sale, long paid, long credited) => sale.Status == "Cancelled"
        ? 0
        : Math.Max(0, checked(sale.Totals.TotalMinor - credited - paid));

    public static long Refundable(Sale sale, long paid, long credited) => sale.Status == "Cancelled"
        ? 0
        : Math.Max(0, checked(paid + credited - sale.Totals.TotalMinor));

    public static IReadOnlyList<SaleLine> Price(
        Sale sale, PostCustomerCredit request, IReadOnlyList<CustomerCredit> history)
    {
        if (request.SaleId != sale.Id)
            throw new RuleException("INVALID_ID", "Facture différente. / فاتورة مختلفة.", 422);
        if (sale.Status != "Posted")
            throw new RuleException("SALE_CLOSED", "Facture annulée. / الفاتورة ملغاة.", 409);
        // A named sale credits into the client account; a walk-in ticket must come
        // from a fully settled counter sale, not from an order or a delivery.
        if (sale.CustomerId is null
            && (sale.CustomerOrderId is not null
                || sale.CustomerDeliveryId is not null
                || sale.Totals.DueMinor != 0
                || sale.Totals.AppliedMinor != sale.Totals.TotalMinor))
            throw new RuleException("CREDIT_ORIGIN_INVALID",
                "Un ticket anonyme doit provenir d’une vente comptoir intégralement réglée. / " +
                "يجب أن تأتي التذكرة بدون اسم من بيع في الشباك مسدد بالكامل.", 409);
        Rules.Text(request.Reference, "Référence de l’avoir", 80);
        Rules.Text(request.Reason, "Motif de l’avoir", 240);
        // Between 1 and 100 lines are accepted; lines for the same product are merged further
        // down.
        if (request.Lines is null || request.Lines.Count is < 1 or > 100
            || request.Lines.Any(l => l is null)) throw new RuleException("INVALID_LINES",
            "Articles distincts requis. / مطلوب مواد مختلفة.", 422);
        var original = sale.Lines;
        var credited = new long[original.Count];
        var net = new long[original.Count];
        var tax = new long[original.Count];
        // Duplicate ids would count a credit twice in the replay below.
        if (history.Select(c => c.Id).Distinct().Count() != history.Count)
            throw new RuleException("CREDIT_INTEGRITY",
                "Historique d’avoirs dupliqué. / سجل الإشعارات الدائنة مكرر.", 409);
        foreach (var c in history)
        {
            // For a walk-in sale both customer ids are null, so this comparison still holds.
            if (c.SaleId != sale.Id || c.CustomerId != sale.CustomerId
                || c.Lines.Sum(l => l.TotalMinor) != c.TotalMinor)
                throw new RuleException("CREDIT_INTEGRITY",
                    "Historique d’avoirs incohérent. / سجل الإشعارات الدائنة غير متناسق.", 409);
            foreach (var line in c.Lines)
            {
                // Picks the first invoice line for the product that equals the credited line once
                // quantity and the three amounts are copied over and that still has enough
                // uncredited quantity, or -1 when none does.
                var index = Enumerable.Range(0, original.Count)
                    .Where(i => original[i].ProductId == line.ProductId
                        && line == original[i] with
                        {
                            QuantityMilli = line.QuantityMilli,
                            NetMinor = line.NetMinor,
                            TaxMinor = line.TaxMinor,
                            TotalMinor = line.TotalMinor
                        }
                        && line.QuantityMilli <= original[i].QuantityMilli - credited[i])
                    .DefaultIfEmpty(-1).First();
                if (index < 0 || line.QuantityMilli <= 0 || line.NetMinor < 0
                    || line.TaxMinor < 0 || line.TotalMinor != line.NetMinor + line.TaxMinor)
                    throw new RuleException("CREDIT_INTEGRITY",
                        "Ligne d’avoir incohérente. / سطر الإشعار الدائن غير متناسق.", 409);
                credited[index] += line.QuantityMilli;
                net[index] += line.NetMinor;
                tax[index] += line.TaxMinor;
            }
        }
        // Each line's cumulative credited amounts must equal the rounded proportion of its
        // invoiced amounts, which is exactly what the allocation below produces.
        for (var i = 0; i < original.Count; i++)
        {
            // Skipped so Round never divides by zero.
            if (original[i].QuantityMilli == 0) continue;
            if (net[i] != Round(original[i].NetMinor, credited[i], original[i].QuantityMilli)
                || tax[i] != Round(original[i].TaxMinor, credited[i], original[i].QuantityMilli))
                throw new RuleException("CREDIT_INTEGRITY",
                    "Arrondis d’avoirs incohérents. / تقريب الإشعارات الدائنة غير متناسق.", 409);
        }
        // The caller's expected credited total rejects the request if credits were posted since
        // the invoice was loaded.
        if (history.Sum(c => c.TotalMinor) != request.ExpectedCreditedMinor)
            throw new RuleException("CREDIT_CHANGED",
                "Les avoirs ont changé. Rechargez la facture. / تغيرت الإشعارات الدائنة. أعد تحميل الفاتورة.", 409);
        var lines = new List<SaleLine>();
        // Lines for one product are summed and handled in product id order.
        var requested = request.Lines.GroupBy(l => l.ProductId)
            .Select(g => new DeliveryQuantity(g.Key, g.Sum(x => x.QuantityMilli))).OrderBy(l => l.ProductId);
        foreach (var quantity in requested)
        {
            Rules.Quantity(quantity.QuantityMilli);
            var index = Enumerable.Range(0, original.Count)
                .Where(i => original[i].ProductId == quantity.ProductId && original[i].QuantityMilli > 0)
                .ToArray();
            if (index.Length == 0) throw new RuleException("PRODUCT_NOT_INVOICED",
                "Article absent de la facture. / المادة غير موجودة في الفاتورة.", 422);
            // Uncredited quantity left across all invoice lines of the product.
            var available = index.Sum(i => original[i].QuantityMilli - credited[i]);
            if (quantity.QuantityMilli > available) throw new RuleException("OVER_CREDIT",
                "Quantité supérieure au reste à créditer. / الكمية أكبر من الباقي القابل للإشعار الدائن.", 409);
            var left = quantity.QuantityMilli;
            foreach (var i in index)
            {
                var original_line = original[i];
                var take = Math.Min(left, original_line.QuantityMilli - credited[i]);
                if (take <= 0) continue;
                left -= take;
                var before = credited[i];
                // Cumulative rounding: net 1000 on 3000 milli credited in three 1000 steps gives
                // round(333.3) = 333, then 667 - 333 = 334, then 1000 - 667 = 333, so the slices
                // sum to the invoiced amount.
                var lineNet = Round(original_line.NetMinor, before + take, original_line.QuantityMilli) - net[i];
                var lineTax = Round(original_line.TaxMinor, before + take, original_line.QuantityMilli) - tax[i];
                lines.Add(original_line with { QuantityMilli = take, NetMinor = lineNet, TaxMinor = lineTax,
                    TotalMinor = checked(lineNet + lineTax) });
                credited[i] += take;
                net[i] += lineNet;
                tax[i] += lineTax;
                if (left == 0) break;
            }
        }
        return lines;
    }

    /// <summary>
    /// Scales amount by qty / total in decimal, then rounds halves away from zero, so 2.5 becomes 3
    /// and -2.5 becomes -3.
    /// </summary>
    internal static long Round(long amount, long qty, long total) => (long)decimal.Round(
        (decimal)amount * qty / total, 0, MidpointRounding.AwayFromZero);
}
