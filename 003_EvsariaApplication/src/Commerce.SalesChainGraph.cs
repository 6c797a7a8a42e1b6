/*
 * Builds a checked snapshot of one customer sales chain: the order with its quote, deliveries and
 * invoices, starting from any one of those four documents. It finds the order first. It then
 * refuses a chain that is closed, cancelled, corrected, tied to a walk-in customer,
 * serial-tracked, too large or already returned, and it throws before any result is built. The
 * returned graph carries a hash of all the evidence it gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// With linkedRecap false, a recap invoice, or an order with deliveries linked to a recap, is
    /// refused; true skips those two refusals and nothing else.
    /// </summary>
    private async Task<ChainGraph> ChainGraphAsync(
        IUnitOfWork tx, Scope scope, string kind, Guid id,
        CancellationToken ct, bool linkedRecap = false)
    {
        // Kind matching is exact and case-sensitive, so "order" is rejected here with a 422.
        if (id == Guid.Empty || kind is not ("Quote" or "Order" or "Delivery" or "Invoice"))
            throw new RuleException("INVALID_REQUEST", "Document requis. / الوثيقة مطلوبة.", 422);
        Quote? quote = null;
        Guid? orderId = null;
        // A quote without its own OrderId falls back to the customer order of its linked sale.
        if (kind == "Quote")
        {
            quote = await tx.QuoteAsync(id, false, ct) ?? throw ChainChanged();
            orderId = quote.OrderId;
            if (orderId is null && quote.SaleId is { } linkedSale)
                orderId = (await tx.SaleAsync(linkedSale, false, ct))?.CustomerOrderId;
        }
        else if (kind == "Order")
            orderId = id;
        else if (kind == "Delivery")
            orderId = (await tx.CustomerDeliveryAsync(id, ct))?.OrderId;
        else
        {
            Sale sale = await tx.SaleAsync(id, false, ct) ?? throw ChainChanged();
            if (!linkedRecap && await tx.RecapAsync(id, ct) is not null)
                throw ChainRefused("Cette récapitulative réunit plusieurs commandes. Sa reprise complète doit conserver toutes ses tranches.",
                    "تجمع هذه الفاتورة عدة طلبيات. يجب أن تحفظ إعادة معالجتها كل أجزائها.");
            orderId = sale.CustomerOrderId;
        }
        // Reached when the start document leads to no customer order, including a Delivery id that
        // loads nothing.
        if (orderId is null)
            throw ChainRefused("Cette origine est un panier de caisse ou une fabrication : sa dépendance nécessite une reprise spécifique.",
                "هذا الأصل سلة صندوق أو تصنيع: يحتاج ارتباطه إلى معالجة خاصة.");
        var order = await tx.CustomerOrderAsync(orderId.Value, false, ct) ?? throw ChainChanged();
        // The quote is reloaded from the order, so the order's quote replaces any quote found from
        // the start document; with no QuoteId, the earlier one is kept.
        if (order.QuoteId is { } qId)
            quote = await tx.QuoteAsync(qId, false, ct) ?? throw ChainChanged();
        ChainRights(scope, quote?.Id);
        if (order.Status == "Closed"
            || await tx.SalesCancellationAsync("Order", order.Id, ct) is not null
            || (await tx.DocumentCorrectionsAsync(order.Id, ct)).Any(l => l.SourceId == order.Id))
            throw ChainChanged();
        // A quote whose OrderId is not this order, null included, ends the call here, as does one
        // with a FabOrderId or DraftId, another customer, or a status other than Ordered or
        // Converted.
        if (quote is not null && (quote.OrderId != order.Id || quote.FabOrderId is not null
            || quote.DraftId is not null || quote.CustomerId != order.CustomerId
            || (quote.Status is not ("Ordered" or "Converted"))))
            throw ChainChanged();
        if (await WalkInAsync(tx, order.CustomerId, ct))
            throw ChainRefused("La correction liée demande une fiche client nominative.",
                "يتطلب التصحيح المرتبط بطاقة زبون مسمى.");
        if (!linkedRecap && (await tx.RecapDeliveryLinksAsync(new[] { order.Id }, ct)).Count > 0)
            throw ChainRefused("Un BL appartient à une récapitulative. Toutes ses commandes doivent être reprises ensemble.",
                "ينتمي وصل إلى فاتورة إجمالية. يجب إعادة معالجة كل طلبياتها معا.");
        // Deterministic ordering keeps the hash repeatable; ties on DeliveredAt fall to Number
        // compared ordinally, so "BL-10" sorts before "BL-9", then to Id.
        CustomerDelivery[] deliveries = (await tx.CustomerDeliveriesAsync(order.Id, ct))
            .OrderBy(d => d.DeliveredAt).ThenBy(d => d.Number, StringComparer.Ordinal).ThenBy(d => d.Id).ToArray();
        Sale[] invoices = (await tx.CustomerOrderInvoicesAsync(order.Id, ct))
            .OrderBy(s => s.PostedAt).ThenBy(s => s.Id).ToArray();
        if (deliveries.Any(HasDeliverySerials)) throw DeliverySerialPath();
        // The cap is inclusive: 100 of each pass, 101 of either is refused.
        if (deliveries.Length > 100 || invoices.Length > 100)
            throw ChainRefused("Cette chaîne dépasse100 documents ; répartissez sa reprise.",
                "تتجاوز هذه السلسلة100 وثيقة؛ قسّم معالجتها.");
        // The start document must still be in the loaded chain; && binds tighter than ||, so each
        // kind checks only its own list.
        if (kind == "Delivery" && !deliveries.Any(d => d.Id == id)
            || kind == "Invoice" && !invoices.Any(s => s.Id == id))
            throw ChainChanged();
        CustomerOrderRules.Delivered(order, deliveries);
        var selected = new List<object>();
        // Each delivery's returns and reversals are added before the check, but the first delivery
        // with any return stops the call.
        foreach (CustomerDelivery delivery in deliveries)
        {
            IReadOnlyList<CustomerReturn> returns = await tx.CustomerReturnsAsync(delivery.Id, ct);
            var movements = await tx.CustomerReturnReversalsAsync(delivery.Id, ct);
            selected.Add(new { delivery.Id, Returns = returns, Reversals = movements });
            if (returns.Count > 0)
                throw ChainRefused("Un retour existe déjà dans cette chaîne. Sa consommation doit être rapprochée avant une nouvelle reprise.",
                    "يوجد إرجاع سابق في هذه السلسلة. يجب تسويته قبل معالجة جديدة.");
        }
        // Invoice evidence follows all delivery entries in posting order, keeping the selected
        // list in a fixed order.
        foreach (Sale sale in invoices) selected.Add(await ChainSaleEvidenceAsync(
            tx, scope, sale, order.CustomerId, ct));
        // The hash covers the start arguments and every loaded document and evidence item, in the
        // order built above.
        string hash = ChainHash(new { kind, id, quote, order, deliveries, invoices, selected });
        return new(kind, id, quote, order, deliveries, invoices, hash);
    }
}
