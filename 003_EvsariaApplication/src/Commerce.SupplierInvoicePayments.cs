using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private IStore _store => _dataStore;
    private TimeProvider _time => _timeProvider;
    private readonly IFaultProbe _faults;

    // The purchase "saisie unifiée" (commande · bon de livraison · facture | أمر شراء · سند تسليم · فاتورة): ONE write under
    // ONE transaction. The order is always built from the typed lines; unless the kind is a plain order, the goods are then
    // received with the batches and expiries of the lines that carry a lot, and when a supplier invoice number is given the
    // invoice is posted last, against the order. The operation is recorded under the order's identifier.
    public Task<PurchaseDocumentResult> CreatePurchaseDocumentAsync(Scope scope, Guid commandId, NewPurchaseDocument request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SettingsManage, commandId, "purchase.document.created", request, async tx =>
        {
            // The shape is one of the document wire codes; everything that follows is decided by it.
            var kind = PurchaseDocumentRules.Kind(request.Kind);

            // A missing list and an empty list are rejected the same way, before anything is
            // written.
            if (request.Lines is null || request.Lines.Count == 0)
                throw new RuleException("INVALID_LINES",
                    "Ajoutez au moins un article. / أضف مادة واحدة على الأقل.",
                    422);

            // The stamp duty is only ever declared with the supplier invoice's number.
            if (request.StampMinor != 0 && string.IsNullOrWhiteSpace(request.InvoiceNumber))
                throw new RuleException("INVALID_STAMP",
                    "Le droit de timbre se saisit avec le n° de la facture du fournisseur. / تُدخل حقوق الطابع مع رقم فاتورة المورد.",
                    422);

            // A plain order carries no invoice: the invoice is entered on receipt.
            if (kind == "Order" && !string.IsNullOrWhiteSpace(request.InvoiceNumber))
                throw new RuleException("INVALID_REQUEST",
                    "La facture se saisit à la réception. / الفاتورة تُدخل عند الاستلام.",
                    422);

            // The expected date is only kept for a plain order. Delivery kinds receive at once, so
            // they pass null.
            var order = await BuildPurchaseOrderAsync(tx, new NewPurchaseOrder(
                request.Id,
                request.SupplierId,
                request.Lines.Select(l => new NewPurchaseOrderLine(l.ProductId, l.QuantityMilli, l.UnitCostMinor, l.TaxBps)).ToArray(),
                kind == "Order" ? request.ExpectedOn : null), ct);

            // A simple order stops here.
            if (kind == "Order")
                return (new PurchaseDocumentResult(kind, order.Id, order.Number, null, null, null, null), order.Id);

            // A delivery, with or without its invoice, takes the goods in first: the typed lines, plus one batch per line
            // that carries a lot number.
            var received = await ReceiveWithLotsCoreAsync(tx, scope, new ReceivePurchaseWithLots(
                new PostPurchaseReceipt(order.Id, order.Version,
                    request.Reference ?? string.Empty,
                    request.Lines.Select(l => new ReceiptLine(l.ProductId, l.QuantityMilli, l.UnitCostMinor)).ToArray()),
                request.Lines
                    .Where(l => !string.IsNullOrWhiteSpace(l.LotNumber))
                    .Select(l => new ReceiptLot(Guid.NewGuid(), l.ProductId, l.LotNumber, l.ExpiryDate, l.QuantityMilli, null))
                    .ToArray()), ct);

            // With a supplier invoice number, the invoice is posted against the order with the delivered lines; the due date
            // defaults to the invoice date.
            SupplierInvoice? invoice = null;
            // The invoice is posted after the receipt, inside the same transaction. This way the
            // goods just received count in what is left to bill.
            if (!string.IsNullOrWhiteSpace(request.InvoiceNumber))
            {
                // When no invoice date is given, the current UTC time is used. The due date below
                // then defaults to that same value.
                var invoiceDate = request.InvoiceDate ?? _time.GetUtcNow();
                invoice = await PostSupplierInvoiceCoreAsync(tx, new PostSupplierInvoice(
                    Guid.NewGuid(), order.Id, request.InvoiceNumber,
                    invoiceDate,
                    request.DueDate ?? invoiceDate,
                    request.Lines.Select(l => new InvoiceInputLine(l.ProductId, l.QuantityMilli, l.UnitCostMinor, l.TaxBps)).ToArray(),
                    request.StampMinor), ct);
            }

            // The receipt is always present on this path, since every non-order kind receives. The
            // invoice fields stay null when no invoice number was given.
            return (new PurchaseDocumentResult(kind, order.Id, order.Number,
                received.Receipt.Id, received.Receipt.Reference, invoice?.Id, invoice?.Number), order.Id);
        }, ct);

    // Purchases — supplier invoices and payments. Permission: settings.manage.

    // A supplier invoice is posted against a purchase order, within what has been received and not yet billed.
    public Task<SupplierInvoice> PostSupplierInvoiceAsync(Scope scope, Guid commandId, PostSupplierInvoice request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SettingsManage, commandId, "supplier.invoice.posted", request,
            async tx =>
            {
                var invoice = await PostSupplierInvoiceCoreAsync(tx, request, ct);
                return (invoice, invoice.Id);
            }, ct);

    // The supplier invoice's posting / تسجيل فاتورة المورد, inside the caller's `tx` — shared by the standalone call above (which
    // opens the transaction itself) and `CreatePurchaseDocumentAsync` (which opens ONE for the whole unified entry and posts its
    // invoice last).
    private async Task<SupplierInvoice> PostSupplierInvoiceCoreAsync(IUnitOfWork tx, PostSupplierInvoice request, CancellationToken ct)
    {
        // The named lock is taken before the order is read for update. Two invoices posted at once
        // on the same order then see each other's billed quantities and cannot both consume the
        // same received units.
        await tx.LockAsync("purchase:" + request.PurchaseOrderId, ct);
        var order = await tx.PurchaseOrderAsync(request.PurchaseOrderId, true, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);

        // Received so far per product.
        var receipts = await tx.PurchaseReceiptsAsync(order.Id, ct);
        var received = receipts.SelectMany(x => x.Lines)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.ReceivedMilli));
        // Units already billed per product on this order's invoices that are not cancelled.
        var bills = (await tx.PurchaseInvoicesAsync(order.Id, ct))
            .Where(x => x.Status != "Cancelled").ToArray();
        var alreadyInvoiced = bills.SelectMany(x => x.Lines)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityMilli));
        // Units still billable per product are received minus already billed. A product billed but
        // never received gets no entry here. Example: 5000 milli received and 3000 milli billed
        // leaves 2000 milli. The subtraction is checked, so an overflow throws instead of
        // wrapping.
        var left = received.ToDictionary(x => x.Key, x => checked(x.Value - alreadyInvoiced.GetValueOrDefault(x.Key)));

        var invoice = PurchaseFinanceRules.Invoice(request, order, left);
        // Once fiscal mode is ready, the invoice carries the fiscal regime in force on its invoice day.
        if (await tx.FiscalReadyAsync(ct))
        {
            var feFile = await tx.FiscalRegimesAsync(ct);
            // The regime is looked up for the cash day of the invoice date, not the posting time.
            // When no regime applies on that day, a null regime is passed on.
            invoice = PurchaseFinanceRules.WithFiscal(invoice, FiscalRules.RegimeAt(feFile, CashDayRules.Day(invoice.InvoiceDate))?.Regime);
        }
        await tx.AddSupplierInvoiceAsync(invoice, ct);
        return invoice;
    }

    // Settling a supplier invoice posts a `SupplierPayment` and updates the invoice's paid amount and status.
    public Task<SupplierPayment> PaySupplierInvoiceAsync(Scope scope, Guid commandId, PaySupplierInvoice request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SettingsManage, commandId, "supplier.payment.posted", request,
            async tx =>
            {
                var payment = await PaySupplierCoreAsync(tx, scope, request, ct);
                return (payment, payment.Id);
            }, ct);

    // The supplier invoice's payment / تسديد, inside the caller's `tx` — used by the standalone call above (which opens the
    // transaction itself). Returns the posted `SupplierPayment`.
    private async Task<SupplierPayment> PaySupplierCoreAsync(IUnitOfWork tx, Scope scope, PaySupplierInvoice request, CancellationToken ct)
    {
        // The invoice row is serialised per invoice. Concurrent payments on it then cannot both
        // start from the same paid amount.
        await tx.LockAsync("supplier-invoice:" + request.InvoiceId, ct);
        var invoice = await tx.SupplierInvoiceAsync(request.InvoiceId, true, ct)
            ?? throw new RuleException("INVOICE_NOT_FOUND", "Facture fournisseur introuvable. / فاتورة المورد غير موجودة.", 404);
        // A cancelled invoice is refused before any payment or cash check is recorded.
        if (invoice.Status == "Cancelled")
            throw new RuleException("INVOICE_CANCELLED",
                "Cette facture fournisseur est annulée : elle ne se règle plus. / فاتورة المورد هذه ملغاة: لا تُسدد بعد الآن.",
                409);
        // répartition de facture / توزيع الفاتورة — a supplier credit covers a bill the way cash settles it: only this bill's
        // share of the supplier's credits is counted towards what the bill has left.
        var credits = await tx.SupplierCreditsAsync(invoice.SupplierId, ct);
        // Only credits allocated to this invoice count. The supplier's other credits are left out
        // of this bill's remaining amount.
        var credited = credits.Where(c => c.InvoiceId == invoice.Id).Sum(c => c.AmountMinor);
        var payment = PurchaseFinanceRules.Payment(Guid.NewGuid(), request, invoice, invoice.SupplierId, _time.GetUtcNow(), credited);
        await tx.AddSupplierPaymentAsync(payment, ct);
        // The fault probe fires after the payment row is added but before the cash check and the
        // invoice update. A failure there must roll back the whole transaction, payment included.
        _faults.Hit("after-supplier-payment");
        // Only cash payments go through the cash-ceiling check. It runs inside the same
        // transaction, so exceeding the limit undoes the payment just added.
        if (payment.Method == "Cash")
            await CashCeilingAsync(tx, scope, payment.AmountMinor,
                "Règlement fournisseur", invoice.Number, (await tx.SupplierAsync(invoice.SupplierId, false, ct))?.Name, ct);

        var paid = checked(invoice.PaidMinor + payment.AmountMinor);
        // Credits count toward settlement as cash does, so the bill is Paid once payments plus
        // this bill's credits reach the total. Example: total 10000, paid 6000, credited 4000
        // gives Paid.
        var status = paid + credited >= invoice.TotalMinor ? "Paid" : "PartiallyPaid";
        // The update passes the version that was read and writes it plus one. The status and paid
        // amount are derived from the row locked above.
        await tx.UpdateSupplierInvoiceAsync(invoice with { PaidMinor = paid, Status = status, Version = invoice.Version + 1 }, invoice.Version, ct);
        return payment;
    }

    // Reads.
    public async Task<IReadOnlyList<Supplier>> SuppliersAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.SettingsManage);
        await using var tx = await _store.BeginAsync(scope, ct);
        return await tx.SuppliersAsync(ct);
    }

    public async Task<IReadOnlyList<PurchaseOrder>> PurchaseOrdersAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.SettingsManage);
        await using var tx = await _store.BeginAsync(scope, ct);
        return await tx.PurchaseOrdersAsync(ct);
    }

    // One purchase order with the deliveries received against it.
    public async Task<object> PurchaseOrderViewAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.SettingsManage);
        await using var tx = await _store.BeginAsync(scope, ct);
        var order = await tx.PurchaseOrderAsync(id, false, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        // The order is read without an update lock. This view is a snapshot and takes no write.
        return new
        {
            order,
            // The deliveries as stored — lines and quantities exactly as received.
            receipts = await tx.PurchaseReceiptsAsync(id, ct),
        };
    }

    // Whole-supplier finance view: the supplier, its balance, orders, receipts, invoices, payments, returns and credits.
    public async Task<object> SupplierFinanceViewAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.SettingsManage);
        await using var tx = await _store.BeginAsync(scope, ct);

        var supplier = await tx.SupplierAsync(id, false, ct)
            ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);

        // The supplier's documents.
        var invoices = await tx.SupplierInvoicesAsync(id, ct);
        var payments = await tx.SupplierPaymentsAsync(id, ct);
        var credits = await tx.SupplierCreditsAsync(id, ct);
        var allOrders = await tx.PurchaseOrdersAsync(ct);
        // All purchase orders are loaded and then filtered here in memory by supplier.
        var orders = allOrders.Where(o => o.SupplierId == id).ToArray();

        // Purchase receipts for the supplier — one read per order.
        var receiptRows = new List<PurchaseReceipt>();
        // There is one store read per order, so the cost grows with the supplier's order count.
        foreach (var o in orders) receiptRows.AddRange(await tx.PurchaseReceiptsAsync(o.Id, ct));

        // Supplier returns, across the supplier's deliveries.
        var returnRows = new List<SupplierReturn>();
        // Returns are read per receipt, so the supplier's deliveries must be gathered first.
        foreach (var r in receiptRows) returnRows.AddRange(await tx.SupplierReturnsAsync(r.Id, ct));

        return new
        {
            returns = returnRows,
            supplier,
            balance = SupplierCreditRules.Balance(id, invoices, payments, credits),
            orders,
            receipts = receiptRows,
            invoices,
            payments,
            credits,
        };
    }

    public async Task<IReadOnlyList<PurchaseRequest>> PurchaseRequestsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.SettingsManage);
        // Unlike the other reads, this one opens a read-only unit of work.
        await using var tx = await _store.BeginReadAsync(scope, ct);
        return await tx.PurchaseRequestsAsync(ct);
    }
}
