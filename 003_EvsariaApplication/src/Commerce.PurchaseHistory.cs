/*
 * Builds one purchase-history list from a supplier's orders, receipts, returns, invoices and
 * receipt reversals, all read in a single read unit of work. Supplier names, receipts, invoices
 * and credits are loaded in bulk and indexed by their parent id; each order then produces its own
 * row followed by rows for its documents. Rows are then filtered to the period, and rows still
 * needing receipt or invoicing are put first before the list is capped at KioskMax.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Historique Achats unifié : commandes, réceptions, retours, factures fournisseurs et réceptions annulées.</summary>
    public async Task<PurchaseDocumentList> PurchaseDocumentsAsync(PurchaseWindow scope, CancellationToken ct)
    {
        scope.Demand(Permission.PurchasesView);
        // With no bounds given, the period runs from 50 years before tomorrow to tomorrow (UTC),
        // so today's documents are included.
        var end = scope.To ?? clock.GetUtcNow().AddDays(1);
        var start = scope.From ?? end.AddYears(-50);
        if (start >= end) throw new RuleException("INVALID_PERIOD", "Période invalide. / الفترة غير صالحة.", 422);
        await using var uow = await _dataStore.BeginReadAsync(scope, ct);

        var suppliers = (await uow.SuppliersAsync(ct)).ToDictionary(s => s.Id, s => s.Name);
        var orders = await uow.PurchaseOrdersForListAsync(start, ct);
        var orderIds = orders.Select(o => o.Id).ToArray();
        var receiptsByOrder = (await uow.PurchaseReceiptsOfOrdersAsync(orderIds, ct)).GroupBy(r => r.PurchaseOrderId).ToDictionary(g => g.Key, g => (IReadOnlyList<PurchaseReceipt>)g.ToArray());
        var invoicesByOrder = (await uow.PurchaseInvoicesOfOrdersAsync(orderIds, ct)).GroupBy(i => i.PurchaseOrderId).ToDictionary(g => g.Key, g => (IReadOnlyList<SupplierInvoice>)g.ToArray());
        var returnsByReceipt = (await uow.SupplierReturnsOfReceiptsAsync(receiptsByOrder.Values.SelectMany(x => x).Select(r => r.Id).ToArray(), ct)).GroupBy(x => x.PurchaseReceiptId).ToDictionary(g => g.Key, g => (IReadOnlyList<SupplierReturn>)g.ToArray());
        var creditedByInvoice = new Dictionary<Guid, long>();
        // Credits for every supplier on the listed orders are summed per invoice; several credits
        // on one invoice add up.
        foreach (var cr in await uow.SupplierCreditsOfSuppliersAsync(orders.Select(o => o.SupplierId).Distinct().ToArray(), ct))
            creditedByInvoice[cr.InvoiceId] = creditedByInvoice.GetValueOrDefault(cr.InvoiceId) + cr.AmountMinor;
        var rows = new List<PurchaseDocumentRow>();
        foreach (var o in orders)
        {
            var receipts = receiptsByOrder.GetValueOrDefault(o.Id) ?? [];
            var invoices = invoicesByOrder.GetValueOrDefault(o.Id) ?? [];
            // Quantities are summed per product across all receipts of the order; cancelled
            // invoices do not count toward the invoiced quantities.
            var received = receipts.SelectMany(r => r.Lines).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.ReceivedMilli));
            var invoiced = invoices.Where(i => i.Status != "Cancelled").SelectMany(i => i.Lines).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityMilli));
            // An order counts as lacking an invoice if any product was received in larger quantity
            // than invoiced, e.g. 5000 milli received against 3000 invoiced.
            var lacking = received.Any(r => r.Value > invoiced.GetValueOrDefault(r.Key));
            // Falls back to the name stored on the order when the supplier is not in the
            // directory.
            var supplier = suppliers.GetValueOrDefault(o.SupplierId, o.SupplierName);
            // The order total adds the tax-inclusive amount of each line. It still awaits receipt
            // only while its status is Ordered or PartiallyReceived.
            rows.Add(new("Order", o.Id, o.Number, o.OrderedAt, o.SupplierId, supplier, o.Lines.Sum(l => PurchaseDocumentRules.Ttc(l.OrderedMilli, l.UnitCostMinor, l.TaxBps)), o.Status, o.Id, o.Number, 0, null, null, o.Status is "Ordered" or "PartiallyReceived", lacking, o.Version, o.ExpectedOn));
            foreach (var rc in receipts)
            {
                var amount = rc.Lines.Sum(l =>
                {
                    // The tax rate comes from the first order line with the same product, or 0 if
                    // there is none.
                    var ol = o.Lines.FirstOrDefault(x => x.ProductId == l.ProductId);
                    return PurchaseDocumentRules.Ttc(l.ReceivedMilli, l.UnitCostMinor, ol?.TaxBps ?? 0);
                });
                rows.Add(new("Receipt", rc.Id, rc.Reference, rc.ReceivedAt, o.SupplierId, supplier, amount, lacking ? "ToInvoice" : "Invoiced", o.Id, o.Number, 0, null, null, false, lacking, 0));
                foreach (var rt in returnsByReceipt.GetValueOrDefault(rc.Id) ?? [])
                    rows.Add(new("Return", rt.Id, rt.Reference, rt.At, o.SupplierId, supplier, null, rt.Cancel is null ? "Returned" : "Cancelled", o.Id, o.Number, 0, null, null, false, false, 0, null, rc.Id));
            }
            foreach (var iv in invoices)
            {
                var credited = creditedByInvoice.GetValueOrDefault(iv.Id);
                // The amount left to pay is total minus paid minus credited, floored at zero and
                // forced to 0 for cancelled invoices. For example, 10000 − 6000 − 5000 gives 0.
                rows.Add(new("Invoice", iv.Id, iv.Number, iv.InvoiceDate, o.SupplierId, supplier, iv.TotalMinor, iv.Status, o.Id, o.Number, iv.PaidMinor,
                    iv.Status == "Cancelled" ? 0 : Math.Max(0, iv.TotalMinor - iv.PaidMinor - credited), iv.DueDate, false, false, iv.Version));
            }
        }
        // Réceptions annulées : trace horodatée de chaque annulation.
        if (await uow.ReceiptReversalsReadyAsync(ct))
            foreach (var rv in await uow.ReceiptReversalsAsync(start, 1000, ct))
            {
                // A reversal whose order is not among the loaded orders gets Guid.Empty as
                // supplier id and the supplier name carried by the reversal.
                var o = orders.FirstOrDefault(x => x.Id == rv.Receipt.PurchaseOrderId);
                var amount = rv.Receipt.Lines.Sum(l => { var ol = o?.Lines.FirstOrDefault(x => x.ProductId == l.ProductId); return PurchaseDocumentRules.Ttc(l.ReceivedMilli, l.UnitCostMinor, ol?.TaxBps ?? 0); });
                rows.Add(new("Receipt", rv.Receipt.Id, rv.Receipt.Reference, rv.Receipt.ReceivedAt, o?.SupplierId ?? Guid.Empty, o is null ? rv.SupplierName : suppliers.GetValueOrDefault(o.SupplierId, rv.SupplierName), amount, "Cancelled", rv.Receipt.PurchaseOrderId, rv.OrderNumber, 0, null, null, false, false, 0));
            }
        var windowed = rows.Where(r => r.Status != "Cancelled" && r.At >= start && r.At < end);
        // Action rows are orders awaiting receipt, and receipts or orders with uninvoiced
        // quantities. historyOnly is exactly the complement.
        var act = windowed.Where(r => (r.Kind == "Order" && r.ToReceive) || r.ToInvoice && r.Kind is "Receipt" or "Order")
            .ToArray();
        var historyOnly = windowed.Where(r => !(r.Kind == "Order" && r.ToReceive) && !(r.ToInvoice && r.Kind is "Receipt" or "Order"))
            .OrderByDescending(r => r.At).ThenByDescending(r => r.Number).ToArray();
        // Action rows come first, so the cap drops history rows before any action row; the result
        // is then re-sorted by date and number.
        var all = act.Concat(historyOnly).Take(KioskMax).OrderByDescending(r => r.At).ThenByDescending(r => r.Number).ToArray();
        return new(all, act.Length + historyOnly.Length > KioskMax);
    }
}
