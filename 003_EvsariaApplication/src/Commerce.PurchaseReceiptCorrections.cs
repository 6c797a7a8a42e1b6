/*
 * Reverses and corrects purchase receipts, and builds read-only receivable views for invoices,
 * customers and the receivables report. PurchaseReceiptViewAsync previews a reversal inside a read
 * transaction, or shows the archived reversal once the live receipt is gone.
 * ReversePurchaseReceiptAsync and CorrectPurchaseReceiptAsync run through ExecuteAsync under a
 * command id and an event name, and both end up in ReverseCoreAsync. That method locks the order,
 * undoes stock, cost and lot quantities, archives the receipt and recomputes the order status; a
 * correction then posts a new receipt against the same order. The receivable methods add up
 * payments, credits and schedules per sale.
 */
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<PurchaseReceiptView> PurchaseReceiptViewAsync(Scope scope, Guid receiptId, CancellationToken ct = default)
    {
        // The view demands PurchaseWrite rather than a read permission, and it only opens a read
        // transaction.
        scope.Demand(Permission.PurchaseWrite); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var installed = await tx.ReceiptReversalsReadyAsync(ct);
        var receipt = await tx.PurchaseReceiptAsync(receiptId, false, ct);
        if (receipt is null)
        {
            // Once a receipt has been reversed it is no longer readable as a live receipt, so the
            // archived reversal is looked up instead, but only when the reversal module is
            // installed.
            var rev = installed ? await tx.ReceiptReversalAsync(receiptId, ct) : null;
            if (rev is null) throw new RuleException("RECEIPT_NOT_FOUND", "Réception introuvable. / الاستلام غير موجود.", 404);
            var oo = await tx.PurchaseOrderAsync(rev.Receipt.PurchaseOrderId, false, ct);
            // Archived lines carry no name, so the ordered quantity and tax rate come from the
            // current order line with the same product. Value is milli-quantity times unit cost
            // over 1000, for example 2500 × 400 / 1000 = 1000 minor.
            var ol = rev.Receipt.Lines.Select(x => new ReceiptLineView(x.ProductId, "", null, null, oo?.Lines.FirstOrDefault(o => o.ProductId == x.ProductId)?.OrderedMilli ?? 0, x.ReceivedMilli, x.UnitCostMinor, oo?.Lines.FirstOrDefault(o => o.ProductId == x.ProductId)?.TaxBps ?? 0, x.ReceivedMilli * x.UnitCostMinor / 1000, 0)).ToList();
            // The taxed total adds rounded tax to each line, for example 1000 at 1900 bps gives
            // 1000 + 190 = 1190. The fixed warning marks the receipt as already reversed.
            return new PurchaseReceiptView(rev.Receipt, rev.OrderNumber, oo?.Status ?? "", rev.SupplierName, ol, rev.Lots, ol.Sum(x => x.ValueMinor), ol.Sum(x => x.ValueMinor + Rules.Round((decimal)x.ValueMinor * x.TaxBps / 10000m)), ["Réception déjà annulée. / الاستلام ملغى مسبقا."], installed, rev);
        }
        // This is the same computation ReverseCoreAsync uses, here called with the flag false and
        // without taking the order lock.
        var (payload, order, lines, reversedLots, warnings) = await ReverseReceiptAsync(tx, receiptId, false, ct);
        // The preview is still returned when the module is missing; the install notice is put
        // first among the warnings.
        if (!installed) warnings.Insert(0, "L’annulation des réceptions s’installe avec la mise à jour. / إلغاء الاستلامات يُثبّت مع التحديث.");
        return new PurchaseReceiptView(payload, order.Number, order.Status, order.SupplierName, lines, reversedLots, lines.Sum(x => x.ValueMinor), lines.Sum(x => x.ValueMinor + Rules.Round((decimal)x.ValueMinor * x.TaxBps / 10000m)), warnings, installed, null);
    }
    /// <summary>
    /// The lambda returns the reversal together with the receipt id, which ExecuteAsync records
    /// under the event name.
    /// </summary>
    public Task<PurchaseReceiptReversal> ReversePurchaseReceiptAsync(Scope scope, Guid commandId, ReversePurchaseReceipt request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PurchaseWrite, commandId, "purchase.receipt.reversed", request, async tx => (await ReverseCoreAsync(tx, scope, request, ct), request.ReceiptId), ct);
    public Task<PurchaseReceipt> CorrectPurchaseReceiptAsync(Scope scope, Guid commandId, CorrectPurchaseReceipt request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.PurchaseWrite, commandId, "purchase.receipt.corrected", request, async tx =>
    {
        if (request.Receipt is null) throw new RuleException("INVALID_LINES", "Nouvelle réception requise. / الاستلام الجديد مطلوب.", 422);
        await RefuseImportDocumentAsync(tx, request.ReceiptId, ct);
        // The old receipt is reversed first, in the same transaction, with a default reason when
        // the caller gives none.
        var reversal = await ReverseCoreAsync(tx, scope, new(request.ReceiptId, request.Reason ?? "Réception corrigée"), ct);
        // The order is reloaded after the reversal because the reversal has just changed its
        // status and version.
        var order = await tx.PurchaseOrderAsync(reversal.Receipt.PurchaseOrderId, true, ct) ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        if (request.Receipt.PurchaseOrderId != order.Id) throw new RuleException("INVALID_ID", "La correction doit viser la même commande. / يجب أن يخص التصحيح نفس الطلبية.", 422);
        // The new receipt is checked against the version the reversal just wrote, not the one the
        // caller saw before the reversal.
        var next = request.Receipt with { ExpectedOrderVersion = order.Version };
        PurchaseReceipt receipt;
        if (request.Lots is { Count: > 0 }) receipt = (await ReceiveWithLotsCoreAsync(tx, scope, new(next, request.Lots), ct)).Receipt;
        else
        {
            // Without lots, the coverage check runs against an empty lot list before the plain
            // receive path is taken.
            await RequireLotCoverageAsync(tx, next, Array.Empty<ReceiptLot>(), ct);
            receipt = await ReceiveCoreAsync(tx, next, ct);
        }
        return (receipt, receipt.Id);
    }, ct);
    async Task<PurchaseReceiptReversal> ReverseCoreAsync(IUnitOfWork tx, Scope scope, ReversePurchaseReceipt request, CancellationToken ct)
    {
        // Reversal is refused with a 409 until the module is installed.
        if (!await tx.ReceiptReversalsReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "L’annulation des réceptions s’installe avec la mise à jour. / إلغاء الاستلامات يُثبّت مع التحديث.", 409);
        var reason = ReceiptReversalRules.Reason(request.Reason);
        var receipt = await tx.PurchaseReceiptAsync(request.ReceiptId, false, ct) ?? throw new RuleException("RECEIPT_NOT_FOUND", "Réception introuvable (déjà annulée ?). / الاستلام غير موجود (ملغى مسبقا؟).", 404);
        // The order is locked before the reversal is computed with the flag true, so reversals on
        // the same order run one at a time.
        await tx.LockAsync($"purchase:{receipt.PurchaseOrderId}", ct);
        var (payload, order, lines, lots, warnings) = await ReverseReceiptAsync(tx, request.ReceiptId, true, ct);
        // Any warning blocks the reversal. Each warning is split into its French and Arabic
        // halves, which are joined on either side of " / ".
        if (warnings.Count > 0) throw new RuleException("RECEIPT_LOCKED", string.Join(" ", warnings.Select(Bilingue.Fr)) + " / " + string.Join(" ", warnings.Select(Bilingue.Ar)), 409);
        // One timestamp and one reversal id are shared by every stock move, lot history entry and
        // the archived record.
        var at = _timeProvider.GetUtcNow(); var id = Guid.NewGuid();
        var costs = new List<CostChange>();
        var method = (await tx.StockSettingsAsync(ct)).CostMethod;
        // Lines are handled in product-id order, so products are always loaded in the same order.
        foreach (var row in payload.Lines.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(row.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var restored = lots.Where(x => x.ProductId == product.Id).Select(x => (x.LotId, x.QuantityMilli)).ToList();
            if (restored.Count > 0) tx.DirectLotConsumption(product.Id, restored);
            // The received quantity is taken back out of stock as a negative move, referenced by
            // the reversal id.
            await tx.AdjustStockAsync(new(Guid.NewGuid(), product.Id, id, "PurchaseReceipt", -row.ReceivedMilli, at, null), ct);
            if (row.UnitCostMinor <= 0) continue;
            // If this receipt recorded a cost change and the product still holds the after value,
            // the before value comes back; for example 500→620 with the cost still at 620 returns
            // to 500. Otherwise, under "Last", the cost is the last other receipt's cost, falling
            // back to the current cost. Any other method keeps the current cost.
            var after = payload.Costs?.FirstOrDefault(c => c.ProductId == product.Id) is { } c && c.AfterMinor == product.CostMinor ? c.BeforeMinor : method == "Last" ? await tx.LastReceiptCostAsync(product.Id, payload.Id, ct) ?? product.CostMinor : product.CostMinor;
            // Only real changes are saved and listed, each save guarded by the product version
            // read above.
            if (after != product.CostMinor) { costs.Add(new(product.Id, product.CostMinor, after)); await tx.UpdateProductAsync(product with { CostMinor = after }, product.Version, ct); }
        }
        foreach (var lot in lots)
        {
            var source = await tx.LotAsync(lot.LotId, ct);
            // The lot's initial quantity shrinks by the reversed amount, never below zero. The
            // version is bumped and a history entry is appended.
            if (source is not null) await tx.SaveLotAsync(source with { InitialMilli = Math.Max(0L, source.InitialMilli - lot.QuantityMilli), Version = source.Version + 1, History = [.. source.History.Append(new("ReceiptReversal", scope.UserId, at, "Annulation de la réception " + payload.Reference))] }, ct);
        }
        var rev = new PurchaseReceiptReversal(id, payload, order.Number, order.SupplierName, reason, at, scope.UserId, lots, costs);
        await tx.ArchiveReceiptAsync(rev, ct);
        // The receipts are read after archiving, so the reversed receipt is not counted.
        var remaining = await tx.PurchaseReceiptsAsync(order.Id, ct);
        var got = remaining.SelectMany(x => x.Lines).GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(r => r.ReceivedMilli));
        // Cancelled orders keep their status. With no receipts left the order is Ordered, and it
        // is Received only when every order line's remaining received total equals its ordered
        // quantity; otherwise it is PartiallyReceived.
        var status = order.Status == "Cancelled" ? "Cancelled" : remaining.Count == 0 ? "Ordered"
            : order.Lines.All(l => got.GetValueOrDefault(l.ProductId) == l.OrderedMilli) ? "Received" : "PartiallyReceived";
        await tx.UpdatePurchaseOrderAsync(order with { Status = status, Version = order.Version + 1 }, order.Version, ct);
        return rev;
    }
    public async Task<IReadOnlyList<PurchaseReceiptReversal>> ReceiptReversalsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.PurchaseWrite); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Reversals are listed from a cutoff 366 days back; an empty list is returned when the
        // module is missing.
        return await tx.ReceiptReversalsReadyAsync(ct) ? await tx.ReceiptReversalsAsync(_timeProvider.GetUtcNow().AddDays(-366), 40, ct) : [];
    }
    async Task<CustomerStatement> ReadCustomerStatementAsync(IUnitOfWork tx, Customer customer, CancellationToken ct)
    {
        var rows = new List<CustomerStatementSource>();
        // Each sale brings its payments, credits, credit reversals and payment reversals into the
        // statement.
        foreach (var sale in await tx.CustomerSalesAsync(customer.Id, ct)) rows.Add(new(sale, await tx.PaymentsAsync(sale.Id, ct), await tx.CustomerCreditsAsync(sale.Id, ct), await tx.CustomerCreditReversalsAsync(sale.Id, ct), await tx.CustomerPaymentReversalsAsync(sale.Id, ct)));
        return CustomerStatementRules.Build(customer, rows, _timeProvider.GetUtcNow());
    }
    async Task<InvoiceReceivableContext> ReadInvoiceReceivableAsync(IUnitOfWork tx, Sale sale, long paid, long credited, DateOnly today, Customer? customer, CompanyProfile company, CancellationToken ct)
    {
        var plan = await tx.CustomerScheduleAsync(sale.Id, ct);
        // Schedule revisions are fetched only when a schedule exists.
        var revisions = plan is null ? [] : await tx.CustomerScheduleHistoryAsync(sale.Id, ct);
        var balance = CustomerScheduleRules.Balance(sale, paid, plan, today, credited);
        // A default due date is worked out only when there is no schedule and something is still
        // due. The posting time is shifted to UTC+1 before its date is taken, so 23:30 UTC on the
        // 1st counts as the 2nd.
        var receiptDate = plan is null && balance.DueMinor > 0 ? DateOnly.FromDateTime(sale.PostedAt.ToOffset(TimeSpan.FromHours(1)).DateTime) : null as DateOnly?;
        // The customer's payment terms are passed along with the company's DueDays.
        var defaultDue = receiptDate is null ? null as DateOnly? : PaymentTermsRules.DueOn(receiptDate.Value, customer?.Details?.PaymentTerms, company.DueDays);
        // The schedule version is the last revision's version, or 0 when there are none.
        return new(sale.Id, sale.Number, sale.CustomerId, sale.CustomerName, sale.Status, sale.PostedAt, paid, credited, balance, revisions.LastOrDefault()?.Version ?? 0, revisions, defaultDue);
    }
    public async Task<InvoiceReceivableContext> InvoiceReceivableContextAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleRead); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        var customer = sale.CustomerId is { } cid ? await tx.CustomerAsync(cid, ct) : null;
        // Paid is the sum of all payments, and credited is the sum of active credits only.
        return await ReadInvoiceReceivableAsync(tx, sale, (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor), (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor), PromotionRules.Today(_timeProvider.GetUtcNow()), customer, await tx.CompanyAsync(ct), ct);
    }
    public async Task<CustomerReceivableContext> CustomerReceivableContextAsync(Scope scope, Guid customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleRead); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var customer = await tx.CustomerAsync(customerId, ct) ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        var statement = await ReadCustomerStatementAsync(tx, customer, ct);
        var company = await tx.CompanyAsync(ct);
        var today = PromotionRules.Today(_timeProvider.GetUtcNow());
        var balances = new List<InvoiceReceivableContext>();
        // Each invoice reuses the paid and credited amounts already in the statement instead of
        // querying them again.
        foreach (var invoice in statement.Invoices) balances.Add(await ReadInvoiceReceivableAsync(tx, invoice.Sale, invoice.PaidMinor, invoice.CreditedMinor, today, customer, company, ct));
        return new(statement, balances);
    }
    public async Task<ReceivableReport> ReceivablesAsync(Scope scope, DateOnly evaluationOn, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleRead); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The fault hook marks the point just after the customer list is read.
        var customers = await tx.CustomersAsync(ct); _faults.Hit("after-receivables-snapshot");
        var accounts = new List<(Customer customer, IReadOnlyList<DebtInvoice> invoices)>();
        foreach (var customer in customers)
        {
            var invoices = new List<DebtInvoice>();
            foreach (var sale in await tx.CustomerSalesAsync(customer.Id, ct))
            {
                var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                var plan = await tx.CustomerScheduleAsync(sale.Id, ct);
                // Each balance is evaluated at the requested date, not at today's date.
                invoices.Add(ReceivableReportRules.Invoice(sale, CustomerScheduleRules.Balance(sale, paid, plan, evaluationOn, (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor))));
            }
            accounts.Add((customer, invoices));
        }
        return ReceivableReportRules.Build(evaluationOn, accounts);
    }
}
