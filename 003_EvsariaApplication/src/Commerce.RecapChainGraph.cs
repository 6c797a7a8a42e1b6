using System.Linq;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<RecapChainGraph?> RecapChainGraphAsync(IUnitOfWork tx, Scope scope, string kind, Guid id, CancellationToken ct)
    {
        var orderIds = new HashSet<Guid>();
        var todo = new Queue<Guid>();
        var recaps = new Dictionary<Guid, RecapInfo>();

        // An invoice that is itself a recap seeds the walk directly; any other document is first
        // mapped to its order.
        if (kind == "Invoice" && await tx.RecapAsync(id, ct) is not null)
        {
            await CollectRecapAsync(tx, id, orderIds, todo, recaps, ct);
        }
        else
        {
            Guid? start = kind == "Order" ? id
                : kind == "Delivery" ? (await tx.CustomerDeliveryAsync(id, ct))?.OrderId
                : kind == "Quote" ? (await tx.QuoteAsync(id, false, ct))?.OrderId
                : kind == "Invoice" ? (await tx.SaleAsync(id, false, ct))?.CustomerOrderId
                : null;
            // Reached for an unrecognised kind or when the document or its order link is not
            // found.
            if (start is not { } first)
            {
                return null;
            }

            orderIds.Add(first);
            todo.Enqueue(first);
        }

        while (todo.Count > 0)
        {
            // Checked before each dequeue, so the walk throws as soon as it has reached 101
            // orders.
            if (orderIds.Count > 100)
            {
                throw ChainRefused("Ce groupe dépasse100 commandes ; sa reprise doit être répartie.", "تتجاوز هذه المجموعة100 طلبية؛ يجب تقسيم معالجتها.");
            }

            var next = todo.Dequeue();
            // Looks up one order per round; Distinct visits a sale linked through several
            // deliveries only once per round.
            var links = await tx.RecapDeliveryLinksAsync([next], ct);
            foreach (var saleId in links.Values.Distinct())
            {
                await CollectRecapAsync(tx, saleId, orderIds, todo, recaps, ct);
            }
        }

        if (recaps.Count == 0)
        {
            return null;
        }

        var graphs = new List<ChainGraph>();
        // Sorting the ids keeps graph order, and so the hash, independent of discovery order.
        foreach (var orderId in orderIds.Order())
        {
            graphs.Add(await ChainGraphAsync(tx, scope, "Order", orderId, ct, true));
        }

        var customer = graphs.First().Order.CustomerId;
        if (graphs.Any(g => IsForeignChain(g, customer)))
        {
            throw ChainRefused("Le groupe comporte des factures ordinaires ou des clients mélangés. Son origine doit être vérifiée.", "تحتوي المجموعة على فواتير عادية أو زبائن مختلفين. يجب التحقق من أصلها.");
        }

        var holder = await tx.CustomerAsync(customer, ct) ?? throw ChainChanged();
        var invoices = new List<RecapChainInvoice>();
        foreach (var recap in recaps.Values.OrderBy(r => r.At).ThenBy(r => r.Number, StringComparer.Ordinal).ThenBy(r => r.SaleId))
        {
            // A recap carrying an authorisation number must match the customer's current number
            // and date.
            if (recap.CustomerId != customer
                || recap.AuthNumber is not null
                    && (holder.Details?.RecapAuthNumber != recap.AuthNumber || holder.Details?.RecapAuthDate != recap.AuthDate))
            {
                throw ChainRefused("L’autorisation de récapitulatif a changé ou manque : rapprochez-la avant correction.", "تغير ترخيص الفاتورة الإجمالية أو ينقص: سوّه قبل التصحيح.");
            }

            foreach (var d in recap.Deliveries)
            {
                // Each delivery a recap cites must still be in the loaded graph of its order.
                if (!graphs.Any(g => g.Order.Id == d.OrderId && g.Deliveries.Any(x => x.Id == d.DeliveryId)))
                {
                    throw ChainChanged();
                }
            }

            var sale = await tx.SaleAsync(recap.SaleId, false, ct) ?? throw ChainChanged();
            var evidence = await ChainSaleEvidenceAsync(tx, scope, sale, customer, ct);
            invoices.Add(new RecapChainInvoice(recap, sale, evidence));
        }

        // Confirms the starting document is actually inside the assembled group.
        if (kind == "Quote" && !graphs.Any(g => ChainHasQuote(g, id))
            || kind == "Order" && !graphs.Any(g => g.Order.Id == id)
            || kind == "Delivery" && !graphs.Any(g => g.Deliveries.Any(x => x.Id == id))
            || kind == "Invoice" && !invoices.Any(r => InvoiceHasSale(r, id)))
        {
            throw ChainChanged();
        }

        // Any change to the snapshots, invoices or customer record yields a different hash.
        var hash = ChainHash(new
        {
            Kind = kind,
            Id = id,
            Orders = graphs.Select(g => g.Snapshot).ToArray(),
            Invoices = invoices,
            Customer = holder,
        });
        return new RecapChainGraph(kind, id, customer, graphs, invoices, hash);
    }
}
