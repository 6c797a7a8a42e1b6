/*
 * Covers the customer side of commerce: closing customer orders, reading order progress and
 * deliveries, previewing batch payments, receiving and reversing customer returns, creating and
 * listing customers, and recording single sale payments. Each write goes through ExecuteAsync with
 * a permission, a command id and an event name, and its lambda returns the result together with
 * the id it is recorded under; the read methods demand a permission and open their own store
 * transaction. Return receipt and return reversal take the same per-delivery lock, and the
 * reversal verifies and negates exactly the CustomerReturn stock movements that the receipt
 * writes, one per line. The payment and the batch preview both compute a sale's due from its
 * payments and active credits through CustomerCreditRules.Due and price stamp duty through
 * CumulativeStampAsync, but only the payment persists anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// Explicitly closes one open commitment. Cancellation and short delivery remain
    /// in the customer or supplier contracts respectively; neither invents a sales
    /// invoice nor changes posted documents or stock movements.
    public Task<CustomerOrder> CloseCustomerOrderAsync(Scope scope, System.Guid commandId, CloseCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.InvoiceValidate, commandId, "customer.order.closed", request, async tx =>
        {
            // Passing true reads the order for update, so the state and version checked next
            // cannot change before the update below.
            var order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // RequireOpen receives the caller's expected version as well as the order, so an order
            // edited or closed since the client loaded it is rejected here.
            CustomerOrderRules.RequireOpen(order, request.ExpectedVersion);
            // The closed copy bumps the version by one, so any later request still carrying the
            // old version is refused by RequireOpen; the reason is limited to 240 characters.
            var closed = order with
            {
                Status = "Closed",
                Version = order.Version + 1,
                CloseReason = Rules.Text(request.Reason, "Motif de clôture", 240)
            };
            // The pre-close version is passed as the expected version, so the store can refuse the
            // write if another transaction has moved the order on.
            await tx.UpdateCustomerOrderAsync(closed, order.Version, ct);
            // ExecuteAsync takes the result together with the id it is recorded under.
            return (closed, closed.Id);
        }, ct);
    /// Shows an open customer commitment's required, delivered, invoiced and
    /// closed quantities. The state is derived from posted linked documents; no
    /// delivery, invoice, payment or stock value is duplicated here.
    public async Task<IReadOnlyList<CustomerOrder>> CustomerOrdersAsync(Scope scope, CancellationToken ct = default)
    { scope.Demand(Permission.Read); await using var tx = await _dataStore.BeginAsync(scope, ct); return await tx.CustomerOrdersAsync(ct); }
    /// <summary>
    /// Progress is derived on each call from the order and its delivery notes; nothing here stores
    /// it.
    /// </summary>
    public async Task<CustomerOrderProgress> CustomerOrderProgressAsync(Scope scope, System.Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // Unlike the deliveries listing, this read passes true, so the order is read for update
        // while its deliveries are collected.
        var order = await tx.CustomerOrderAsync(id, true, ct) ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        var deliveries = await tx.CustomerDeliveriesAsync(id, ct); return CustomerOrderRules.Progress(order, deliveries);
    }
    /// <summary>
    /// An unknown order id gives a 404 instead of an empty list; the existence read passes false
    /// because only presence is checked.
    /// </summary>
    public async Task<IReadOnlyList<CustomerDelivery>> CustomerDeliveriesAsync(Scope scope, System.Guid orderId, CancellationToken ct = default)
    { scope.Demand(Permission.Read); await using var tx = await _dataStore.BeginAsync(scope, ct); if (await tx.CustomerOrderAsync(orderId, false, ct) is null) throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404); return await tx.CustomerDeliveriesAsync(orderId, ct); }
    /// Recomputes every posted sale's current receivable and every allotted
    /// amount, including sale and aggregate stamp duty. It persists nothing,
    /// consumes no command identity and leaves settlement remaining authoritative.
    public async Task<CustomerPaymentPreview> PreviewCustomerPaymentBatchAsync(Scope scope, ReceiveCustomerPaymentBatch request, CancellationToken ct = default)
    {
        scope.Demand(Permission.PaymentReceive);
        // A null request is refused before Validate, which would otherwise dereference it.
        if (request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        // Validate returns the batch total that the summary below compares against the customer's
        // due.
        var total = CustomerPaymentBatchRules.Validate(request);
        // The preview runs in a read transaction and never calls ExecuteAsync, so no command id is
        // consumed and nothing is written.
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var customer = await tx.CustomerAsync(request.CustomerId, ct) ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        // Every sale of the customer is keyed by id, so an allocation naming another customer's
        // sale is not found and fails with 404.
        var rows = new Dictionary<System.Guid, (Sale Sale, long Due)>();
        foreach (var sale in await tx.CustomerSalesAsync(customer.Id, ct))
        {
            var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
            var credits = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
            // The due of each sale is net of both recorded payments and active credit notes, using
            // the same rule as the single payment path.
            rows.Add(sale.Id, (sale, CustomerCreditRules.Due(sale, paid, credits)));
        }
        _faults.Hit("after-payment-preview-snapshot");
        var policy = await StampPolicyAsync(tx, ct);
        var allocations = new List<CustomerPaymentPreviewLine>();
        foreach (var allocation in request.Allocations)
        {
            if (!rows.TryGetValue(allocation.SaleId, out var row)) throw new RuleException("NOT_FOUND", "Vente introuvable pour ce client. / البيع غير موجود لهذا الزبون.", 404);
            // Cancelled or other non-posted sales stay in the snapshot for the due total but
            // cannot receive an allocation.
            if (row.Sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Une vente sélectionnée est annulée. / أحد المبيعات المختارة ملغى.", 409);
            // ExpectedDueMinor is optional; when the client sends the due it saw and that due has
            // moved, the whole preview is refused so the split is not reused against stale
            // balances.
            if (allocation.ExpectedDueMinor is long expected && expected != row.Due)
                throw new RuleException("PAYMENT_BALANCE_CHANGED", "Le reste dû a changé. Actualisez puis vérifiez la répartition. / تغير المبلغ المتبقي. حدّث ثم تحقق من التوزيع.", 409);
            // An allocation may equal the due but not exceed it; a sale due 2500 accepts 2500 but
            // refuses 2501.
            if (allocation.AmountMinor > row.Due) throw new RuleException("OVERPAYMENT", "Une affectation dépasse le reste dû. / أحد التوزيعات يتجاوز المبلغ المتبقي.", 409);
            var stamp = 0L;
            // Stamp duty is added only where the policy applies to this sale and payment method;
            // otherwise the line's stamp stays zero.
            if (await StampAppliesAsync(tx, policy, row.Sale, request.Method, ct))
                (stamp, _, _, _) = await CumulativeStampAsync(tx, row.Sale, allocation.AmountMinor, ct);
            // The remaining figure is due minus allocation: a sale due 2500 with 1000 allotted
            // shows 1500 remaining.
            allocations.Add(new(row.Sale.Id, row.Sale.Number, allocation.AmountMinor, row.Due, row.Due - allocation.AmountMinor, stamp));
        }
        var stampDuty = allocations.Sum(a => a.StampMinor);
        // The due figure sums every sale in the snapshot, not only the allocated ones, so
        // remaining is the customer's whole outstanding after this batch.
        var due = rows.Values.Sum(r => r.Due);
        // The payable amount is total plus stamp, computed with overflow checking: due 10000,
        // total 4000 and stamp 40 give 4040 payable and 6000 remaining.
        return new(customer.Id, customer.Name, request.Method, total, stampDuty, checked(total + stampDuty), due, due - total, allocations);
    }
    /// Restores stock from a complete, uninvoiced customer return through a second
    /// compensating movement document. Historical receipts and movements remain.
    public Task<CustomerReturnReversal> ReverseCustomerReturnAsync(Scope scope, System.Guid commandId, ReverseCustomerReturn request, CancellationToken ct = default)
    {
        // The caller needs PurchaseCommand here in addition to the InvoiceValidate permission that
        // ExecuteAsync demands.
        scope.Demand(Permission.PurchaseCommand);
        return ExecuteAsync(scope, Permission.InvoiceValidate, commandId, "customer.return.reversed", request,
            async tx => { var reversal = await ReverseReturnInTxAsync(tx, scope, request, ct); return (reversal, reversal.Id); }, ct);
    }
    /// <summary>
    /// Reverses one whole earlier return by writing a negative movement per line, after checking
    /// that the return is still undisturbed.
    /// </summary>
    private async Task<CustomerReturnReversal> ReverseReturnInTxAsync(IUnitOfWork tx, Scope scope, ReverseCustomerReturn request, CancellationToken ct)
    {
        // The same lock key is taken by ReceiveReturnInTxAsync, so receipts and reversals of one
        // delivery are serialised.
        await tx.LockAsync("customer-delivery-return:" + request.DeliveryId, ct);
        var delivery = await tx.CustomerDeliveryAsync(request.DeliveryId, ct)
            ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        var deliveryCorrections = await tx.DocumentCorrectionsAsync(delivery.Id, ct);
        // A delivery that is the source of a Delivery or DeliveryClosed correction must be changed
        // through that correction's active document.
        if (deliveryCorrections.Any(l => l.SourceId == delivery.Id && l.Kind is "Delivery" or "DeliveryClosed"))
            throw CorrectionPath("Ce retour appartient à une correction liée. Modifiez le document actif.",
                "هذا الإرجاع تابع لتصحيح مرتبط. عدّل الوثيقة السارية.");
        var at = _timeProvider.GetUtcNow();
        // Check picks the return to reverse from the delivery's returns and earlier reversals; the
        // single timestamp taken above dates both the reversal and its movements.
        var target = CustomerReturnReversalRules.Check(delivery, request,
            await tx.CustomerReturnsAsync(delivery.Id, ct),
            await tx.CustomerReturnReversalsAsync(delivery.Id, ct), at);
        // An identified return needs its order to still exist and its delivery to still be an
        // uninvoiced return source before it is reversed.
        if (target.Identification?.DeliveryId is not null)
        { if (await tx.CustomerOrderAsync(delivery.OrderId, true, ct) is null) throw UninvoicedReturnSourceChanged();
        await RequireUninvoicedReturnSourceAsync(tx, delivery, ct); }
        var invoices = await tx.CustomerOrderInvoicesAsync(delivery.OrderId, ct);
        // Only invoices billed from this very delivery matter; any correction sourced from one of
        // them sends the user to the active invoice.
        foreach (var invoice in invoices.Where(i => i.CustomerDeliveryId == delivery.Id))
        {
            var corrections = await tx.DocumentCorrectionsAsync(invoice.Id, ct);
            if (corrections.Any(c => c.SourceId == invoice.Id))
                throw CorrectionPath("Ce retour appartient à une correction. Modifiez la facture active.",
                    "هذا الإرجاع تابع لتصحيح. عدّل الفاتورة السارية.");
        }
        IReadOnlyList<Movement> movements = await tx.MovementsAsync(target.Id, ct);
        // The return's movements must be exactly one CustomerReturn movement per line with the
        // same product and quantity; for example, a line of 1500 milli against a 1000 milli
        // movement, or an extra movement, fails here.
        if (movements.Count != target.Lines.Count ||
            target.Lines.Any(line => movements.Count(m => m.Kind == "CustomerReturn" &&
                m.SourceId == target.Id && m.ProductId == line.ProductId &&
                m.QuantityMilli == line.QuantityMilli) != 1))
            throw new RuleException("RETURN_INTEGRITY", "La remise en stock d’origine est incohérente. / الإرجاع الأصلي إلى المخزون غير متسق.", 409);
        // Products are read in ascending id order, the same order as the stock adjustments below;
        // a change of unit or stock tracking since the return blocks the reversal.
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        { var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409); }
        var number = await CustomerNumberAsync(tx, "ERC", at, ct);
        // The reversal copies the target's lines as they are, so it always undoes the full
        // returned quantity and never part of it.
        var reversal = new CustomerReturnReversal(System.Guid.NewGuid(), delivery.Id, target.Id,
            number, Rules.Text(request.Reason, "Motif", 240), at, scope.UserId, target.Lines);
        await tx.AddCustomerReturnReversalAsync(reversal, ct);
        // Identified serials or lots are undone before stock moves, within the same transaction.
        await ReverseReturnIdentificationAsync(tx, scope, target, reversal, ct);
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        { await tx.AdjustStockAsync(new(System.Guid.NewGuid(), line.ProductId, reversal.Id,
                "CustomerReturnReversal", -line.QuantityMilli, at), ct);
            _faults.Hit("after-customer-return-reversal-line"); }
        _faults.Hit("after-customer-return-reversal-stock");
        return reversal;
    }
    public async Task<IReadOnlyList<CustomerReturnReversal>> CustomerReturnReversalsAsync(Scope scope, System.Guid deliveryId, CancellationToken ct = default)
    {
        // Listing reversals needs InvoiceValidate, the permission the reversal command itself is
        // executed under.
        scope.Demand(Permission.InvoiceValidate);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // An unknown delivery gives a 404 rather than an empty list.
        if (await tx.CustomerDeliveryAsync(deliveryId, ct) is null)
            throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        return await tx.CustomerReturnReversalsAsync(deliveryId, ct);
    }
    internal static async Task RequireUnidentifiedReturnAsync(IUnitOfWork tx, System.Guid productId, CancellationToken ct)
    {
        // Any unit-bearing article in a serial- or lot-controlled article needs the
        // exact lot or serial-number form. The closed sale return still receives the
        // quantity into ordinary stock through its existing atomic command.
        var serial = await tx.SerialsReadyAsync(ct) && (await tx.SerialProductAsync(productId, ct))?.Enabled == true;
        // The lot check runs only once the lot store is ready, and the serial check only when the
        // serial store is ready and the product's serial setting is enabled.
        if (serial || (await tx.LotsReadyAsync(ct) && await tx.LotTrackedAsync(productId, ct)))
            throw new RuleException("RETURN_IDENTIFICATION_REQUIRED", "Cet article exige un retour avec choix du lot ou du numéro de série. Ce formulaire ne remet pas ces unités en stock globalement. / تتطلب هذه المادة إرجاعا باختيار الحصة أو الرقم التسلسلي. لا يعيد هذا النموذج وحداتها إلى المخزون العام.", 409);
    }

    /// Records products returned against one complete delivery. Historical delivery
    /// stock is never edited; the delivery's credit status is derived from returns.
    /// Customer debit bookkeeping remains in the separately guarded legacy route.
    public Task<CustomerReturn> ReceiveCustomerReturnAsync(Scope scope, System.Guid commandId, ReceiveCustomerReturn request, CancellationToken ct = default)
    {
        // Naming serials or lots needs PurchaseCommand on top of the InvoiceValidate permission
        // that ExecuteAsync demands.
        if (request.Identification is not null) scope.Demand(Permission.PurchaseCommand);
        return ExecuteAsync(scope, Permission.InvoiceValidate, commandId, "customer.return.received", request,
            async tx => { var received = await ReceiveReturnInTxAsync(tx, scope, request, ct); return (received, received.Id); }, ct);
    }
    // Shared, transaction-local return receipt. The command permission lets the
    // optional batch return link stay inside the same atomic settlement.
    internal async Task<CustomerReturn> ReceiveReturnInTxAsync(IUnitOfWork tx, Scope scope, ReceiveCustomerReturn request, CancellationToken ct, System.Guid? originatingSaleId = null)
    {
        // Shares the per-delivery lock with ReverseReturnInTxAsync, so the active returns read
        // below cannot change under this receipt.
        await tx.LockAsync("customer-delivery-return:" + request.DeliveryId, ct);
        var delivery = await tx.CustomerDeliveryAsync(request.DeliveryId, ct)
            ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        // A return that names its delivery's serials or lots takes the identified path (Commerce.UninvoicedReturns).
        if (request.Identification?.DeliveryId is not null)
            return originatingSaleId is null ? await ReceiveUninvoicedReturnInTxAsync(tx, scope, request, delivery, ct) : throw UninvoicedReturnSourceChanged();
        // Read for update; a missing order is tolerated only when the return comes from a sale
        // that carries a delivery id, and then the delivery must still be an uninvoiced return
        // source.
        var order = await tx.CustomerOrderAsync(delivery.OrderId, true, ct);
        if (order is null)
        {
            if (originatingSaleId is null || (await tx.SaleAsync(originatingSaleId.Value, false, ct))?.CustomerDeliveryId is null)
                throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable.", 404);
            await RequireUninvoicedReturnSourceAsync(tx, delivery, ct);
        }
        var ordersByProduct = request.Lines.GroupBy(line => line.ProductId).ToDictionary(g => g.Key, _ => System.Guid.NewGuid());
        var number = await CustomerNumberAsync(tx, "RC", _timeProvider.GetUtcNow(), ct);
        // The return is checked against the returns still active (not reversed) on the delivery.
        var active = CustomerReturnReversalRules.Active(delivery,
            await tx.CustomerReturnsAsync(request.DeliveryId, ct), await tx.CustomerReturnReversalsAsync(request.DeliveryId, ct));
        // Receive validates the requested lines against the delivery and only the returns still
        // active, so quantity freed by a reversal can be returned again.
        var lines = CustomerReturnRules.Receive(request, delivery, active);
        // An identified return of an invoiced delivery is checked against the sale's serials and
        // lots under the serial locks, and stores the frozen selection.
        IReadOnlyList<ReturnProductIdentity> identities = [];
        if (request.Identification is not null)
        {
            // The sale's serial lock is taken before the shared IMEI lock; the sale itself is read
            // only when an originating sale id was passed, otherwise it stays null.
            await tx.LockAsync("serials:sale:" + request.Identification.SaleId, ct);
            await tx.LockAsync("serials:imei", ct);
            var sale = originatingSaleId is { } saleId ? await tx.SaleAsync(saleId, false, ct) : null;
            identities = await ReturnIdentityOptionsAsync(tx, sale, delivery, active, ct);
            await ValidateReturnIdentificationAsync(tx, sale, lines, identities, request.Identification, true, ct);
        }
        // Order, customer id and customer name come from the delivery, not from the request.
        var value = new CustomerReturn(System.Guid.NewGuid(), delivery.Id, delivery.OrderId, delivery.CustomerId, delivery.CustomerName, number,
            Rules.Text(request.Reference, "Référence du retour", 80), Rules.Text(request.Reason, "Motif du retour", 240),
            _timeProvider.GetUtcNow(), scope.UserId, lines, FreezeReturnIdentification(request.Identification, identities));
        foreach (var line in value.Lines.OrderBy(x => x.ProductId))
        {
            // A product whose unit or stock tracking changed since delivery cannot be returned
            // through this path.
            var product = await tx.ProductAsync(line.ProductId, true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }
        await tx.AddCustomerReturnAsync(value, ct);
        // Without identification, every line is refused if its product is serial- or
        // lot-controlled; with it, the frozen serials or lots are applied, both after the return
        // row is added in the same transaction.
        if (request.Identification is null)
            foreach (var line in value.Lines) await RequireUnidentifiedReturnAsync(tx, line.ProductId, ct);
        else
            await ApplyReturnIdentificationAsync(tx, scope, value, ct);
        foreach (var line in value.Lines.OrderBy(x => x.ProductId))
        {
            // One positive CustomerReturn movement per line, sourced from the return's id, in
            // product order; the reversal's integrity check expects exactly this shape.
            await tx.AdjustStockAsync(new(System.Guid.NewGuid(), line.ProductId, value.Id,
                "CustomerReturn", line.QuantityMilli, value.At), ct);
            _faults.Hit("after-customer-return-line");
        }
        _faults.Hit("after-customer-return-stock");
        return value;
    }
    public async Task<IReadOnlyList<CustomerReturn>> CustomerReturnsAsync(Scope scope, System.Guid deliveryId, CancellationToken ct = default)
    {
        // Reading returns needs the same InvoiceValidate permission as receiving them.
        scope.Demand(Permission.InvoiceValidate);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // An unknown delivery gives a 404 rather than an empty list.
        if (await tx.CustomerDeliveryAsync(deliveryId, ct) is null)
            throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        return await tx.CustomerReturnsAsync(deliveryId, ct);
    }

    /// Persists one reusable customer. Existing sales are read-only historical
    /// evidence; no tax identifier is synthesized when omitted.
    public Task<Customer> CreateCustomerAsync(Scope scope, System.Guid commandId, NewCustomer request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomerManage, commandId, "customer.created", request, async tx =>
        {
            // CustomerRules.Create builds the customer from the request; the store add then runs
            // under the command's transaction.
            var customer = CustomerRules.Create(request);
            await tx.AddCustomerAsync(customer, ct);
            return (customer, customer.Id);
        }, ct);

    /// Lists customers for new retail sales. Requires Read.
    public async Task<IReadOnlyList<Customer>> CustomersAsync(Scope scope, CancellationToken ct = default)
    {
        // Listing customers needs only Read.
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.CustomersAsync(ct);
    }

    /// Records exactly one payment against one posted sale. The complete posted
    /// sale lock, authoritative current total and history read are one serialisable
    /// transaction, and the insert itself is a second guard.
    public Task<Payment> ReceiveCustomerPaymentAsync(Scope scope, System.Guid commandId, ReceiveCustomerPayment request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PaymentReceive, commandId, "customer.payment", request, async tx =>
        {
            // A first read without update finds the customer so that customer's receivables lock
            // is taken before the sale lock; a sale with no customer skips that lock.
            if ((await tx.SaleAsync(request.SaleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404)).CustomerId is { } customerId)
                await tx.LockAsync("customer-receivables:" + customerId, ct);
            await tx.LockAsync("sale:" + request.SaleId, ct);
            // The sale is read again for update after the locks, so the checks below use its
            // current state.
            var sale = await tx.SaleAsync(request.SaleId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
            // The paid total sums every recorded payment of the sale before this one.
            var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
            CustomerRules.Payment(sale, paid, request);
            var activeCredits = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
            // The amount is compared with the due after payments and active credit notes; with
            // 3000 due, a 3500 request is refused.
            if (request.AmountMinor > CustomerCreditRules.Due(sale, paid, activeCredits))
                throw new RuleException("OVERPAYMENT", "Le règlement dépasse le reste dû après avoirs. / التسديد يتجاوز المبلغ المتبقي بعد الإشعارات الدائنة.", 409);
            var payment = new Payment(System.Guid.NewGuid(), sale.Id, request.AmountMinor,
                request.Method, _timeProvider.GetUtcNow());
            await tx.AddPaymentAsync(payment, ct);
            // Issue the payment receipt inside the settlement transaction so a rolled
            // back cash receipt cannot consume its supplementary document ceiling.
            if (await ReceiptNumberAsync(tx, payment.At, ct) is { } receipt)
            { await tx.AddPaymentReceiptAsync(payment.Id, receipt, payment.At, ct); payment = payment with { ReceiptNumber = receipt }; }
            // Only cash payments are checked against the cash ceiling, which receives the sale
            // number and customer name.
            if (request.Method == "Cash") await CashCeilingAsync(tx, scope, request.AmountMinor, "Règlement client", sale.Number, sale.CustomerName, ct);
            // Stamp duty uses the previous cumulative persisted cash total, so
            // splitting a payment cannot lower the tax. Allocation amounts are unchanged.
            var stampPolicy = await StampPolicyAsync(tx, ct);
            // When stamp duty applies, a duty row is written even if the computed stamp is zero,
            // but the payment carries StampDutyMinor only when it is positive.
            if (await StampAppliesAsync(tx, stampPolicy, sale, request.Method, ct))
            {
                // The stamp is computed from the sale's persisted cumulative cash total plus this
                // amount, and the row records the regime's stamp version.
                var (stamp, previous, revision, regime) = await CumulativeStampAsync(tx, sale, request.AmountMinor, ct);
                if (stamp > 0) payment = payment with { StampDutyMinor = stamp };
                await tx.AddStampDutyAsync(new StampDuty(System.Guid.NewGuid(), sale.Id, payment.Id,
                    payment.At, request.AmountMinor, stamp, "Payment", regime.StampVersion), ct);
            }
            _faults.Hit("after-customer-payment");
            return (payment, payment.Id);
        }, ct);
}
