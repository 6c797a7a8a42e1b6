/*
 * Checks and computes deliveries against customer orders. RequireOpen rejects a stale expected
 * version, an order that is neither Ordered nor PartiallyDelivered, and an order whose version is
 * already int.MaxValue. Delivered replays stored deliveries against the order's line snapshot and
 * sums milli-quantities per product. Delivery uses those prior totals to turn a request into
 * snapshot lines without exceeding any ordered quantity. Progress reports the totals per order
 * line, and two records carry customer return data.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public static class CustomerOrderRules
{
    public static void RequireOpen(CustomerOrder order, int version)
    {
        // The version is checked before the status, so a stale caller gets VERSION_CONFLICT even
        // if the order has since closed.
        if (order.Version != version) throw new RuleException("VERSION_CONFLICT", "La commande client a changé. / تغيرت طلبية الزبون.", 409);
        if (order.Status is not ("Ordered" or "PartiallyDelivered")) throw new RuleException("CUSTOMER_ORDER_CLOSED", "Cette commande ne peut plus être livrée. / لا يمكن تسليم هذه الطلبية بعد الآن.", 409);
        // The order is refused when its version is already int.MaxValue, because there is no room
        // left for a higher version.
        if (order.Version == int.MaxValue) throw new RuleException("VERSION_LIMIT", "Limite de version atteinte. / تم بلوغ حد النسخ.", 409);
    }
    public static Dictionary<Guid, long> Delivered(CustomerOrder order, IReadOnlyList<CustomerDelivery> deliveries)
    {
        // Every ordered product starts at zero, so Progress can index totals for any order line.
        // Duplicate product ids in the order make ToDictionary throw.
        var totals = order.Lines.ToDictionary(l => l.ProductId, _ => 0L);
        foreach (var d in deliveries)
        {
            if (d.OrderId != order.Id || d.CustomerId != order.CustomerId || d.CustomerName != order.CustomerName) throw new RuleException("DELIVERY_INTEGRITY", "Livraison rattachée à une autre commande. / التسليم مرتبط بطلبية أخرى.", 409);
            if (d.Lines is null || d.Lines.Count == 0 || d.Lines.Any(l => l is null) || d.Lines.Select(l => l.ProductId).Distinct().Count() != d.Lines.Count) throw new RuleException("DELIVERY_INTEGRITY", "Lignes de livraison incohérentes. / أسطر التسليم غير متناسقة.", 409);
            foreach (var l in d.Lines)
            {
                var ordered = order.Lines.SingleOrDefault(x => x.ProductId == l.ProductId);
                // The sum check is written as totals > ordered - quantity so that totals +
                // quantity can't overflow. For example, with 5000 ordered, 3000 already counted
                // and a 2500 line, 3000 > 2500 fails. Each line must also repeat the order line's
                // reference, name, unit and tracking flag.
                if (ordered is null || l.QuantityMilli <= 0 || l.QuantityMilli > ordered.QuantityMilli || l.Reference != ordered.Reference || l.Name != ordered.Name || l.Unit != ordered.Unit || l.TrackStock != ordered.TrackStock || totals[l.ProductId] > ordered.QuantityMilli - l.QuantityMilli) throw new RuleException("DELIVERY_INTEGRITY", "Les livraisons ne correspondent pas à la commande. / التسليمات لا تطابق الطلبية.", 409);
                totals[l.ProductId] += l.QuantityMilli;
            }
        }
        return totals;
    }
    public static IReadOnlyList<CustomerDeliveryLine> Delivery(DeliverCustomerOrder request, CustomerOrder order, IReadOnlyDictionary<Guid, long> prior)
    {
        if (request.OrderId != order.Id) throw new RuleException("INVALID_ID", "Commande différente de la livraison. / الطلبية مختلفة عن التسليم.", 422);
        RequireOpen(order, request.ExpectedVersion);
        if (!string.IsNullOrWhiteSpace(request.Reference)) Rules.Text(request.Reference, "Référence de livraison", 80);
        // A request must have between 1 and 100 lines, none null, and each product may appear only
        // once.
        if (request.Lines is null || request.Lines.Count is < 1 or > 100 || request.Lines.Any(l => l is null) || request.Lines.Select(l => l.ProductId).Distinct().Count() != request.Lines.Count) throw new RuleException("INVALID_LINES", "La livraison doit contenir des articles distincts. / يجب أن يحتوي التسليم على مواد مختلفة.", 422);
        var lines = new List<CustomerDeliveryLine>();
        foreach (var l in request.Lines)
        {
            Rules.Quantity(l.QuantityMilli);
            var ordered = order.Lines.SingleOrDefault(x => x.ProductId == l.ProductId) ?? throw new RuleException("PRODUCT_NOT_ORDERED", "Article absent de la commande. / المادة غير موجودة في الطلبية.", 422);
            // A product with no earlier deliveries counts as 0 previously delivered.
            var previous = prior.GetValueOrDefault(l.ProductId);
            if (previous < 0 || previous > ordered.QuantityMilli) throw new RuleException("DELIVERY_INTEGRITY", "Historique de livraison incohérent. / سجل التسليم غير متناسق.", 409);
            // With 10000 ordered and 4000 previously delivered, 6000 passes and 6001 fails.
            if (l.QuantityMilli > ordered.QuantityMilli - previous) throw new RuleException("OVER_DELIVERY", "La livraison dépasse le reste à livrer. / التسليم يتجاوز الباقي للتسليم.", 409);
            // Reference, name, unit and stock tracking are copied from the order line, not from
            // the request.
            lines.Add(new(l.ProductId, ordered.Reference, ordered.Name, ordered.Unit, l.QuantityMilli, ordered.TrackStock));
        }
        return lines;
    }
    public static CustomerOrderProgress Progress(CustomerOrder order, IReadOnlyList<CustomerDelivery> deliveries)
    {
        var totals = Delivered(order, deliveries);
        // This builds three arrays in order-line order: delivered, remaining, and a last array.
        // With 8000 ordered and 5000 delivered, an open order gives 5000/3000/0, and a Closed
        // order gives 5000/0/3000.
        return new(order, order.Lines.Select(l => new DeliveryQuantity(l.ProductId, totals[l.ProductId])).ToArray(), order.Lines.Select(l => new DeliveryQuantity(l.ProductId, order.Status == "Closed" ? 0 : l.QuantityMilli - totals[l.ProductId])).ToArray(), order.Lines.Select(l => new DeliveryQuantity(l.ProductId, order.Status == "Closed" ? l.QuantityMilli - totals[l.ProductId] : 0)).ToArray());
    }
}
/// <summary>
/// Identification and ExpectedReturnSnapshot are left out of the serialized JSON when they are
/// null.
/// </summary>
public sealed record ReceiveCustomerReturn(Guid DeliveryId, string Reference, string Reason, IReadOnlyList<DeliveryQuantity> Lines, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReturnIdentification? Identification = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpectedReturnSnapshot = null);
/// <summary>
/// The record holds order and customer identity next to the returned lines, and Identification is
/// omitted from JSON when null.
/// </summary>
public sealed record CustomerReturn(Guid Id, Guid DeliveryId, Guid OrderId, Guid CustomerId, string CustomerName, string Number, string Reference, string Reason, DateTimeOffset At, Guid ReceivedBy, IReadOnlyList<CustomerDeliveryLine> Lines, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReturnIdentification? Identification = null);
