/*
 * Checks counter returns against a posted sale and its earlier returns, and works out how much
 * stock a cancellation of that sale still has to reverse. Receive validates a request, then calls
 * Returned, which checks the sale and the return history and adds up the quantities already taken
 * back for each product. CancellationRemainder uses the same totals and also checks the sale's
 * recorded stock movements. Sold, the filter for positive sale lines, is shared by all three
 * methods. Any sale linked to a customer delivery or a customer order is refused.
 */
using System.Text.Json.Serialization;
namespace Evsaria.Core;
/// <summary>
/// Identification is left out of the JSON output when it is null.
/// </summary>
public sealed record PosReturn(Guid Id, Guid SaleId,
                               Guid? CustomerId, string CustomerName,
                               string Number, string Reference,
                               string Reason, DateTimeOffset At,
                               Guid ReceivedBy,
                               IReadOnlyList<CustomerDeliveryLine> Lines,
                               [property: JsonIgnore(
                                   Condition = JsonIgnoreCondition
                                       .WhenWritingNull)]
                               ReturnIdentification? Identification = null);
public static class PosReturnRules
{
    public static IReadOnlyList<CustomerDeliveryLine> Receive(
        ReceivePosReturn request, Sale sale,
        IReadOnlyList<PosReturn> history)
    {
        if (request.SaleId != sale.Id)
            throw new RuleException("INVALID_ID",
                "Vente différente. / بيع مختلف.", 422);
        // Sales linked to a delivery or an order must use the return tied to the delivery note.
        // Returned repeats this check for the other callers.
        if (sale.CustomerDeliveryId is not null ||
            sale.CustomerOrderId is not null)
            throw new RuleException("RETURN_REQUIRES_DELIVERY",
                "Utilisez le retour lié au bon de livraison. / استعمل الإرجاع المرتبط بوصل التسليم.",
                409);
        // Only the exact status "Posted" is accepted. Any other value is refused.
        if (sale.Status != "Posted")
            throw new RuleException("SALE_CLOSED",
                "Une vente annulée ne peut plus recevoir de retour. / البيع الملغى لا يقبل الإرجاع.",
                409);
        Rules.Text(request.Reference, "Référence du retour", 80);
        Rules.Text(request.Reason, "Motif du retour", 240);
        // The request needs 1 to 100 non-null lines with distinct products. Every line is checked
        // against the same totals, which are not updated inside the loop, so two lines for one
        // product could each pass and together exceed what is left to return.
        if (request.Lines is null ||
            request.Lines.Count is < 1 or > 100 ||
            request.Lines.Any(x => x is null) ||
            request.Lines.Select(x => x.ProductId).Distinct().Count() !=
            request.Lines.Count)
            throw new RuleException("INVALID_LINES",
                "Indiquez des articles distincts à reprendre. / اذكر مواد مختلفة لإرجاعها.",
                422);
        // Returned throws RETURN_INTEGRITY on an inconsistent sale or history before any requested
        // line is looked at.
        var returned = Returned(sale, history);
        var result = new List<CustomerDeliveryLine>();
            // Sorting by product id makes the output order fixed, and the first error reported is
            // for the lowest product id.
            foreach (var quantity in request.Lines
                .OrderBy(x => x.ProductId)) {
            Rules.Quantity(quantity.QuantityMilli);
            // Only positive sale lines count here. A product that appears only on a negative line
            // gets PRODUCT_NOT_SOLD.
            var sold = Sold(sale)
                .SingleOrDefault(x => x.ProductId == quantity.ProductId)
                ?? throw new RuleException("PRODUCT_NOT_SOLD",
                    "Article absent de cette vente. / المادة غير موجودة في هذا البيع.",
                    422);
            // A service never enters stock and cannot receive ghost inventory.
            if (!sold.TrackStock)
                throw new RuleException("RETURN_NOT_PHYSICAL",
                    "Une prestation ne peut pas être remise en stock. / لا يمكن إرجاع خدمة إلى المخزون.",
                    422);
            // For example, with 5000 sold and 2000 already returned, 3000 is accepted and 3001 is
            // refused. The lookup cannot miss, because Returned has a key for every sold product.
            if (quantity.QuantityMilli >
                sold.QuantityMilli - returned[quantity.ProductId])
                throw new RuleException("OVER_RETURN",
                    "Le retour dépasse la quantité vendue restant à reprendre. / الإرجاع يتجاوز الكمية المباعة المتبقية للإرجاع.",
                    409);
            // Reference, name and unit are copied from the sale line. Returned later requires
            // history lines to match exactly this form.
            result.Add(new CustomerDeliveryLine(sold.ProductId,
                sold.Reference, sold.Name, sold.Unit,
                quantity.QuantityMilli, sold.TrackStock));
        }
        return result;
    }

    /// <summary>
    /// Lines with negative quantities are returns made inside the sale itself, so they are left out
    /// here.
    /// </summary>
    private static IEnumerable<SaleLine> Sold(Sale sale)
    {
        return sale.Lines.Where(x => x.QuantityMilli > 0);
    }

    public static Dictionary<Guid, long> Returned(Sale sale,
        IReadOnlyList<PosReturn> history)
    {
        // Zero-quantity lines and repeated sold products are refused. The SingleOrDefault lookups
        // later rely on each sold product appearing only once.
        if (sale.CustomerDeliveryId is not null ||
            sale.CustomerOrderId is not null || sale.Lines is null ||
            sale.Lines.Count == 0 || sale.Lines.Any(x => x is null ||
                x.QuantityMilli == 0) || !Sold(sale).Any() ||
            Sold(sale).Select(x => x.ProductId).Distinct().Count() !=
            Sold(sale).Count())
            throw new RuleException("RETURN_INTEGRITY",
                "Vente comptoir incohérente. / بيع الشباك غير متناسق.", 409);
        // Every sold product starts at zero, so callers can read a total for any sold product
        // without a missing key.
        var totals = Sold(sale).ToDictionary(x => x.ProductId, _ => 0L);
        if (history.Select(x => x.Id).Distinct().Count() != history.Count)
            throw new RuleException("RETURN_INTEGRITY",
                 "Retour présent plusieurs fois. / الإرجاع موجود عدة مرات.",
                 409);
        foreach (var row in history)
        {
            // Each stored return must carry this sale's customer id and name, be dated no earlier
            // than PostedAt, and have non-empty ids and distinct, non-null lines.
            if (row.Id == Guid.Empty || row.SaleId != sale.Id ||
                row.CustomerId != sale.CustomerId ||
                row.CustomerName != sale.CustomerName ||
                row.At < sale.PostedAt ||
                row.ReceivedBy == Guid.Empty || row.Lines is null ||
                row.Lines.Count == 0 || row.Lines.Any(x => x is null) ||
                row.Lines.Select(x => x.ProductId).Distinct().Count() !=
                row.Lines.Count)
                throw new RuleException("RETURN_INTEGRITY",
                    "Historique de retour comptoir incohérent. / سجل إرجاعات الشباك غير متناسق.",
                    409);
            foreach (var line in row.Lines)
            {
                var original = Sold(sale).SingleOrDefault(
                    x => x.ProductId == line.ProductId);
                // Lines are replayed in history order against a running total. For example, with
                // 3000 sold and rows of 2000 then 1500, the second row fails because only 1000
                // remains. Each line must also equal one rebuilt from the sale line with
                // TrackStock true.
                if (original is null || !original.TrackStock ||
                    line.QuantityMilli <= 0 ||
                    line.QuantityMilli > original.QuantityMilli -
                    totals[line.ProductId] ||
                    line != new CustomerDeliveryLine(original.ProductId,
                        original.Reference, original.Name, original.Unit,
                        line.QuantityMilli, true))
                    throw new RuleException("RETURN_INTEGRITY",
                        "Lignes de retour incompatibles avec la vente. / أسطر الإرجاع غير متوافقة مع البيع.",
                        409);
                totals[line.ProductId] += line.QuantityMilli;
            }
        }
        return totals;
    }

    // The reversing entry rebuilds exactly the supplied sale and subtracts
    // the counter returns already received. No other, unrelated movement
    // can be used.
    public static IReadOnlyList<DeliveryQuantity> CancellationRemainder(
        Sale sale, IReadOnlyList<PosReturn> history,
        IReadOnlyList<Movement> movements)
    {
        var returned = Returned(sale, history);
        // These are the negative, stock-tracked lines: goods taken back during the sale itself.
        var returns = sale.Lines.Where(l => l.QuantityMilli < 0 &&
            l.TrackStock).ToArray();
        // Every movement must be a "Sale" movement for this sale with a non-zero quantity.
        // Positive movements are allowed only for products on a returns line, and negative ones
        // only for tracked sold products.
        if (movements.Any(m => m.SourceId != sale.Id ||
            m.Kind != "Sale" || m.QuantityMilli == 0 ||
            (m.QuantityMilli >= 0
                ? !returns.Any(l => l.ProductId == m.ProductId)
                : !Sold(sale).Any(l => l.ProductId == m.ProductId &&
                    l.TrackStock))))
            throw new RuleException("RETURN_INTEGRITY",
                "Sortie de stock d’origine incohérente. / خروج المخزون الأصلي غير متناسق.",
                409);
        var result = new List<DeliveryQuantity>();
        foreach (var line in Sold(sale).Where(x => x.TrackStock))
        {
            // Outgoing movements are summed and negated with overflow checking, and the result
            // must equal the sold quantity exactly.
            var outbound = checked(-movements.Where(
                m => m.ProductId == line.ProductId &&
                    m.QuantityMilli < 0).Sum(m => m.QuantityMilli));
            if (outbound != line.QuantityMilli)
                throw new RuleException("RETURN_INTEGRITY",
                    "Quantité sortie différente de la vente. / الكمية الخارجة تختلف عن البيع.",
                    409);
            // For example, 5000 went out and 2000 came back through counter returns, so 3000
            // remains. A remainder of zero adds no entry.
            var remainder = outbound -
                returned[line.ProductId];
            if (remainder > 0)
                result.Add(new DeliveryQuantity(line.ProductId,
                    remainder));
        }
        foreach (var line in returns)
        {
            var inbound = movements.Where(m => m.ProductId == line.ProductId && m.QuantityMilli > 0)
                .Sum(m => m.QuantityMilli);
            if (inbound != -line.QuantityMilli)
                throw new RuleException("RETURN_INTEGRITY",
                    "Quantité reprise différente de la vente. / الكمية المرجعة تختلف عن البيع.",
                    409);
            // Incoming stock on a returns line is added with a negative quantity, so one product
            // can appear twice in the result.
            result.Add(new DeliveryQuantity(line.ProductId, -inbound));
        }
        return result.OrderBy(x => x.ProductId).ToArray();
    }
}
/// <summary>
/// Names the sale and the return to reverse, together with the reason.
/// </summary>
public sealed record ReversePosReturn(Guid SaleId, Guid ReturnId,
                                      string Reason);
