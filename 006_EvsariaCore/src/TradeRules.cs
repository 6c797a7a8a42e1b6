/*
 * Validates customer returns against one delivery and handles reversals of those returns. Receive
 * turns a return request into delivery lines. It checks each line against the quantity still
 * returnable, which Returned computes by replaying earlier returns. Returned rejects any past
 * entry that does not fit the delivery. Active drops reversed returns after checking each return
 * and reversal, and Check uses Active to pick a return that can still be reversed. Every failure
 * throws RuleException with a code, a French/Arabic message and a status.
 */
namespace Evsaria.Core;

public sealed record Instalment(DateOnly DueOn, long AmountMinor);

public static class CustomerReturnRules
{
    public static IReadOnlyList<CustomerDeliveryLine> Receive(
        ReceiveCustomerReturn request,
        CustomerDelivery delivery,
        IReadOnlyList<CustomerReturn> history
    )
    {
        if (request.DeliveryId != delivery.Id)
            throw new RuleException("INVALID_ID", "Bon de livraison différent. / وصل تسليم مختلف.", 422);
        Rules.Text(request.Reference, "Référence du retour", 80);
        Rules.Text(request.Reason, "Motif du retour", 240);
        // Product ids must be distinct because the returned totals are not updated inside the loop
        // below, so a repeated product would be checked twice against the same remainder.
        if (request.Lines is null || request.Lines.Count is < 1 or > 100 || request.Lines.Any(x => x is null)
            || request.Lines.Select(x => x.ProductId).Distinct().Count() != request.Lines.Count)
            throw new RuleException("INVALID_LINES", "Indiquez des articles distincts à reprendre. / حدد مواد مختلفة للإرجاع.", 422);

        var returned = Returned(delivery, history);
        var lines = new List<CustomerDeliveryLine>();
        // The output lines come out in ProductId order, whatever the request order was.
        foreach (var q in request.Lines.OrderBy(x => x.ProductId))
        {
            Rules.Quantity(q.QuantityMilli);
            var original = delivery.Lines.SingleOrDefault(x => x.ProductId == q.ProductId)
                ?? throw new RuleException("PRODUCT_NOT_DELIVERED", "Article absent du bon de livraison. / المادة غير موجودة في وصل التسليم.", 422);
            if (!original.TrackStock)
                throw new RuleException("RETURN_NOT_PHYSICAL", "Une prestation ne peut pas faire l’objet d’un retour en stock. / لا يمكن إرجاع خدمة إلى المخزون.", 422);
            // For example, if 5000 were delivered and 2000 already returned, a request of 3500 is
            // rejected (409), while 3000 is accepted.
            if (q.QuantityMilli > original.QuantityMilli - returned[q.ProductId])
                throw new RuleException("OVER_RETURN", "Le retour dépasse la quantité livrée restant à reprendre. / الإرجاع يتجاوز الكمية المسلمة الباقية للإرجاع.", 409);
            // Apart from quantity, each line is a copy of the delivered line, which is the shape
            // Returned later requires of history lines.
            lines.Add(original with { QuantityMilli = q.QuantityMilli });
        }
        return lines;
    }

    /// <summary>
    /// Returns the total returned quantity per delivered product, after checking that the delivery
    /// and every history entry are consistent.
    /// </summary>
    public static Dictionary<Guid, long> Returned(CustomerDelivery delivery, IReadOnlyList<CustomerReturn> history)
    {
        if (delivery.Lines is null || delivery.Lines.Count == 0 || delivery.Lines.Any(x => x is null || x.QuantityMilli <= 0)
            || delivery.Lines.Select(x => x.ProductId).Distinct().Count() != delivery.Lines.Count)
            throw new RuleException("RETURN_INTEGRITY", "Livraison incohérente. / التسليم غير متناسق.", 409);
        var returned = delivery.Lines.ToDictionary(x => x.ProductId, _ => 0L);
        // A return listed twice would be counted twice, so duplicate ids are rejected.
        if (history.Select(x => x.Id).Distinct().Count() != history.Count)
            throw new RuleException("RETURN_INTEGRITY", "Retour présent plusieurs fois. / الإرجاع موجود عدة مرات.", 409);
        foreach (var entry in history)
        {
            // Each entry must carry the delivery's identity and customer, must not predate the
            // delivery, must have a receiver, and must have non-empty lines with distinct
            // products.
            if (entry.DeliveryId != delivery.Id || entry.OrderId != delivery.OrderId || entry.CustomerId != delivery.CustomerId
                || entry.CustomerName != delivery.CustomerName || entry.At < delivery.DeliveredAt || entry.ReceivedBy == Guid.Empty
                || entry.Lines is null || entry.Lines.Count == 0 || entry.Lines.Any(x => x is null)
                || entry.Lines.Select(x => x.ProductId).Distinct().Count() != entry.Lines.Count)
                throw new RuleException("RETURN_INTEGRITY", "Historique de retour incohérent. / سجل الإرجاع غير متناسق.", 409);
            foreach (var line in entry.Lines)
            {
                var original = delivery.Lines.SingleOrDefault(x => x.ProductId == line.ProductId);
                // The running total makes the history as a whole unable to exceed the delivered
                // quantity. Record equality requires that only the quantity differs from the
                // delivered line.
                if (original is null || !original.TrackStock || line.QuantityMilli <= 0
                    || line.QuantityMilli > original.QuantityMilli - returned[line.ProductId]
                    || line != original with { QuantityMilli = line.QuantityMilli })
                    throw new RuleException("RETURN_INTEGRITY", "Lignes de retour incompatibles avec la livraison. / أسطر الإرجاع لا تتوافق مع التسليم.", 409);
                returned[line.ProductId] += line.QuantityMilli;
            }
        }
        return returned;
    }
}

public sealed record ReverseCustomerReturn(Guid DeliveryId, Guid ReturnId, string Reason);
public sealed record CustomerReturnReversal(Guid Id, Guid DeliveryId, Guid ReturnId, string Number, string Reason, DateTimeOffset At, Guid ReversedBy, IReadOnlyList<CustomerDeliveryLine> Lines);

public static class CustomerReturnReversalRules
{
    public static IReadOnlyList<CustomerReturn> Active(CustomerDelivery delivery, IReadOnlyList<CustomerReturn> history, IReadOnlyList<CustomerReturnReversal> reversals)
    {
        void Require(bool valid)
        {
            if (!valid) throw new RuleException("RETURN_INTEGRITY", "Historique des corrections de retour incohérent. / سجل تصحيحات الإرجاع غير متناسق.", 409);
        }
        Require(history.Select(x => x.Id).Distinct().Count() == history.Count);
        foreach (var entry in history) _ = CustomerReturnRules.Returned(delivery, [entry]);
        // A return can be reversed at most once.
        Require(reversals.Select(x => x.Id).Distinct().Count() == reversals.Count
            && reversals.Select(x => x.ReturnId).Distinct().Count() == reversals.Count);
        foreach (var reversal in reversals)
        {
            var original = history.SingleOrDefault(x => x.Id == reversal.ReturnId);
            // A reversal must point at a known return, must not predate it, and must repeat its
            // lines exactly and in the same order.
            Require(original is not null && reversal.Id != Guid.Empty && reversal.DeliveryId == delivery.Id
                && reversal.ReversedBy != Guid.Empty && reversal.At >= original.At
                && !string.IsNullOrWhiteSpace(reversal.Reason) && reversal.Reason.Length <= 240
                && reversal.Lines is not null && reversal.Lines.SequenceEqual(original.Lines));
        }
        var ids = reversals.Select(x => x.ReturnId).ToHashSet();
        var active = history.Where(x => !ids.Contains(x.Id)).ToArray();
        _ = CustomerReturnRules.Returned(delivery, active);
        return active;
    }

    public static CustomerReturn Check(CustomerDelivery delivery, ReverseCustomerReturn request, IReadOnlyList<CustomerReturn> history, IReadOnlyList<CustomerReturnReversal> reversals, DateTimeOffset at)
    {
        if (request.DeliveryId != delivery.Id || request.ReturnId == Guid.Empty)
            throw new RuleException("INVALID_ID", "Livraison et retour obligatoires. / التسليم والإرجاع إجباريان.", 422);
        Rules.Text(request.Reason, "Motif de correction", 240);
        var active = Active(delivery, history, reversals);
        // The target is looked up in the full history, so a reversed return gives the 409 below
        // rather than a 404.
        var target = history.SingleOrDefault(x => x.Id == request.ReturnId)
            ?? throw new RuleException("CUSTOMER_RETURN_NOT_FOUND", "Retour introuvable pour cette livraison. / الإرجاع غير موجود لهذا التسليم.", 404);
        if (!active.Any(x => x.Id == target.Id))
            throw new RuleException("CUSTOMER_RETURN_REVERSED", "Ce retour est déjà extourné. / هذا الإرجاع ملغى من قبل.", 409);
        // The reversal time is checked against the return's own time, using the `at` passed in by
        // the caller.
        if (at < target.At) throw new RuleException("INVALID_DATE", "La correction ne peut pas précéder le retour. / لا يمكن أن يسبق التصحيح الإرجاع.", 422);
        return target;
    }
}
