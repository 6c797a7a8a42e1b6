/*
 * Recomputes the linked vendor orders and their deliveries after an invoice recap's lines are
 * edited, and returns the new line set and delivery plans for each order id. It first rejects any
 * edit that does not match the document. It then loads each order's current lines and each
 * delivery's quantities into two dictionaries, which the later loops change in place. Each
 * existing invoice line is spread back over the delivery portions and orders it came from. Lines
 * with no index go into one order that does not yet hold the product.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Vente, achat, réception, stock et journaux financiers commandés au serveur.</summary>
public sealed partial class Commerce
{
    /// <summary>Revoit le même parcours achat → livraison → facture → trésorerie avec les commandes vendeur liées.</summary>
    private async Task<Dictionary<Guid, RecapScopeEdit>> RevalidateRecapChainAsync(RecapChainGraph g, SalesChainEdit request, Scope scope, IUnitOfWork tx, CancellationToken ct)
    {
        // Single throws unless exactly one recap in the graph belongs to the edited sale.
        var recap = g.Recaps.Single(r => r.Info.SaleId == request.SourceId);
        // groups is keyed by invoice line index; each value lists the delivery portions, with
        // their order, delivery, product and quantity, that make up that line.
        var groups = RecapMembers(g, recap);
        var edits = request.SourceLineEdits;
        // More than 1000 edits, a missing line, an order outside the chain, an index off the invoice's lines,
        // a negative amount, a DiscountBps outside 0..10000, or a zero quantity that still carries
        // a fixed discount all reject the whole edit.
        if (edits == null || edits.Count > 1000 || request.Document.Lines == null
            || edits.Any(e => e.Line == null || e.OrderId is { } oid && g.Orders.All(o => o.Order.Id != oid) || e.Index is { } i && (i < 0 || i >= recap.Sale.Lines.Count) || e.Line.DiscountMinor < 0 || e.Line.DiscountBps is < 0 or > 10000 || e.Line.QuantityMilli < 0 || e.Line.QuantityMilli == 0 && e.Line.DiscountMinor > 0))
        {
            throw ChainChanged();
        }
        // The edited lines must hash the same as the document's lines, and each line with an empty
        // ProductId must target its own invoice line. Otherwise the chain counts as changed.
        if (ChainHash(edits.Select(e => e.Line!).ToArray()) != ChainHash(request.Document.Lines)
            || edits.Where(e => e.Line!.ProductId == Guid.Empty).Select(e => e.Index).Distinct().Count() != edits.Count(e => e.Line!.ProductId == Guid.Empty))
        {
            throw ChainChanged();
        }
        DiscountRules.AuthorizePrice(scope, request.Document.Lines);
        var lines = new Dictionary<Guid, Dictionary<Guid, BasketLine>>();
        var quantities = new Dictionary<Guid, Dictionary<Guid, long>>();
        foreach (var order in g.Orders)
        {
            var current = new Dictionary<Guid, BasketLine>();
            foreach (var line in order.Order.Lines)
            {
                // Lines are keyed by ProductId, so Dictionary.Add throws if one order holds the
                // same product on two lines.
                current.Add(line.ProductId, await ChainBasketAsync(tx, line, line.QuantityMilli, ct));
            }
            lines.Add(order.Order.Id, current);
            foreach (var delivery in order.Deliveries)
            {
                // Delivery quantities start from the stored values, and only products touched by
                // the edit are overwritten below.
                quantities.Add(delivery.Id, delivery.Lines.ToDictionary(l => l.ProductId, l => l.QuantityMilli));
            }
        }
        foreach (var group in groups)
        {
            var oldLine = recap.Sale.Lines[group.Key];
            // An invoice line with no edit gets newQty 0, which takes its share out of every order
            // it came from.
            var edit = edits.SingleOrDefault(e => e.Index == group.Key);
            if (edit != null && edit.Line!.ProductId != oldLine.ProductId)
            {
                throw ChainRefused("Pour remplacer l’article, retirez sa ligne puis ajoutez le nouvel article dans ce formulaire.", "لاستبدال المادة، احذف سطرها ثم أضف المادة الجديدة في هذا النموذج.");
            }
            var newQty = edit?.Line.QuantityMilli ?? 0L;
            var portions = group.Value;
            // allocated[i] is the part of the new quantity given to portion i, with the old
            // portion quantities passed as the basis for the split.
            var allocated = AllocateChainQuantity(newQty, portions.Select(p => p.QuantityMilli).ToArray());
            for (var i = 0; i < portions.Count; i++)
            {
                var p = portions[i];
                quantities[p.DeliveryId][p.ProductId] = allocated[i];
            }
            var deliveries = portions.Select(p => p.OrderId).Distinct().Order().ToArray();
            // Holds the newly allocated quantity summed per order, in the same sorted order as
            // deliveries, and is used as the weight for splitting the edited fixed discount.
            var oldQuantities = deliveries.Select(id => portions.Select((p, i) => p.OrderId == id ? allocated[i] : 0L).Sum()).ToArray();
            var targetDiscounts = AllocateChainQuantity(edit?.Line.DiscountMinor ?? 0L, oldQuantities);
            for (var d = 0; d < deliveries.Length; d++)
            {
                var oid = deliveries[d];
                var old = lines[oid][oldLine.ProductId];
                var oldPortion = portions.Where(p => p.OrderId == oid).Sum(p => p.QuantityMilli);
                var q = oldQuantities[d];
                // The order line keeps its quantity from other invoices and swaps only this
                // invoice's share: a line of 10000 with an old portion of 4000 and a new share of
                // 6000 becomes 12000. checked makes an overflow throw instead of wrapping.
                var line = old with { QuantityMilli = checked(old.QuantityMilli + q - oldPortion) };
                // A line that falls to zero or below is dropped from the order rather than kept at
                // zero.
                if (line.QuantityMilli <= 0)
                {
                    lines[oid].Remove(oldLine.ProductId);
                    continue;
                }
                // A fixed discount (DiscountBps 0) is rescaled from the old line quantity to the
                // new one; a line with a percentage discount gets 0 here.
                var discount = old.DiscountBps == 0 ? Scale(old.DiscountMinor, line.QuantityMilli, old.QuantityMilli) : 0L;
                if (edit == null)
                {
                    lines[oid][oldLine.ProductId] = line with { QuantityMilli = line.QuantityMilli, DiscountMinor = discount };
                    continue;
                }
                var input = edit.Line!;
                // unchanged is true when the edit repeats the invoice line's percentage, the
                // group's total fixed discount and its quantity; the rescaled existing discount is
                // then kept instead of redistributing the input amount.
                var unchanged = input.DiscountBps == oldLine.DiscountBps && input.DiscountMinor == GroupDiscount(portions) && newQty == oldLine.QuantityMilli;
                // q > 0 guards the scaling, which uses this order's share of the new quantity as
                // its base.
                if (!unchanged && input.DiscountBps == 0 && q > 0)
                {
                    discount = Scale(targetDiscounts[d], line.QuantityMilli, q);
                }
                // Price, tariff, version and discount come from the edit; the tax fields and the
                // discount reason fall back to the order line when the edit leaves them null.
                lines[oid][oldLine.ProductId] = line with
                {
                    QuantityMilli = line.QuantityMilli,
                    PriceMinor = input.PriceMinor,
                    TariffName = input.TariffName,
                    ProductVersion = input.ProductVersion,
                    DiscountBps = input.DiscountBps,
                    DiscountMinor = input.DiscountBps > 0 ? 0L : discount,
                    DiscountReason = unchanged ? line.DiscountReason : input.DiscountReason ?? line.DiscountReason,
                    TaxCode = input.TaxCode ?? line.TaxCode,
                    TaxReason = input.TaxReason ?? line.TaxReason
                };
            }
        }
        foreach (var edit in edits.Where(e => e.Index == null))
        {
            var input = edit.Line!;
            // Only orders that hold the product neither on a line nor in any delivery can take the
            // new line, which keeps a product from being delivered twice.
            var matches = g.Orders.Where(o => o.Order.Lines.All(l => l.ProductId != input.ProductId) && o.Deliveries.All(d => d.Lines.All(l => l.ProductId != input.ProductId))).ToArray();
            if (matches.Length == 0)
            {
                throw ChainRefused("Cet article existe déjà dans les commandes liées. Sa livraison ou son prix doit être choisi explicitement pour éviter une livraison en double.", "توجد هذه المادة في الطلبيات المرتبطة. يجب اختيار تسليمها أو سعرها صراحة لتجنب التسليم المزدوج.");
            }
            // The order named by the edit is used when it qualifies; otherwise the first
            // qualifying order in graph order is used.
            var target = matches.FirstOrDefault(o => o.Order.Id == edit.OrderId) ?? matches[0];
            // The new quantity goes to the first recap delivery listed for that order.
            var delivery = recap.Info.Deliveries.First(d => d.OrderId == target.Order.Id);
            lines[target.Order.Id].Add(input.ProductId, input);
            quantities[delivery.DeliveryId][input.ProductId] = input.QuantityMilli;
        }
        // Delivery plans drop products whose quantity is zero or less, so removed lines leave
        // their deliveries; every order in the graph gets an entry, even if nothing in it changed.
        return g.Orders.ToDictionary(o => o.Order.Id, o => new RecapScopeEdit(lines[o.Order.Id].Values.ToArray(),
            o.Deliveries.Select(d => new ChainDeliveryPlan(d.Id, d.Number, quantities[d.Id].Where(q => q.Value > 0).Select(q => new DeliveryQuantity(q.Key, q.Value)).ToArray())).ToArray()));
    }
}
