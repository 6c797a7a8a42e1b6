/*
 * Cancels purchase documents (supplier payments, supplier invoices, supplier returns) and sales
 * documents (customer deliveries, customer orders) inside one unit of work, and lists recent sales
 * cancellations. The purchase helpers first read the document with false as the second argument to
 * learn a related key, lock on that key, then reread it with true before checking that it is not
 * already cancelled. They then write compensating records, such as a negated payment or stock and
 * lot movements, mark the source cancelled, and return a PurchaseStockCancellation with French and
 * Arabic messages. The public sales methods run through ExecuteAsync with a command id and an
 * event name and return a SalesCancellation.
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
    /// Cancels one supplier payment. It adds a reversal payment that carries the negated amount and
    /// points back to the original, marks the original cancelled, then recomputes the invoice's
    /// paid total and status. It fails with 409 when reversals are not ready or the invoice's paid
    /// total is below this payment, and with 404 when the payment or its invoice is missing.
    /// </summary>
    private async Task<PurchaseStockCancellation> CancelSupplierPaymentAsync(
        IUnitOfWork tx, Scope scope, Guid id, DocCancel cancel, CancellationToken ct)
    {
        var u = Pcu(tx);
        if (!await u.SupplierPaymentReversalsReadyAsync(ct))
        {
            throw new RuleException(
                "MODULE_NOT_INSTALLED",
                "L’annulation des règlements fournisseur s’installe avec la mise à jour (étape --init-purchase-cancellations). / إلغاء تسديدات الموردين يُثبّت مع التحديث.",
                409);
        }
        // This first read only supplies the invoice id, so the invoice lock is taken before the
        // payment is read again for the checks below.
        var preview = await u.SupplierPaymentAsync(id, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Règlement fournisseur introuvable. / تسديد المورد غير موجود.", 404);
        await tx.LockAsync($"supplier-invoice:{preview.InvoiceId}", ct);
        var payment = await u.SupplierPaymentAsync(id, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Règlement fournisseur introuvable. / تسديد المورد غير موجود.", 404);
        // Without a reference, the label is the payment day from CashDayRules.Day in dd/MM/yyyy,
        // formatted with the invariant culture so it does not depend on the server culture.
        var label = string.IsNullOrWhiteSpace(payment.Reference)
            ? "Règlement du " + CashDayRules.Day(payment.At).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : payment.Reference!;
        if (payment.Cancel is not null) throw AnnulationAchatsRules.Already(label);
        var inv = await tx.SupplierInvoiceAsync(payment.InvoiceId, true, ct)
            ?? throw new RuleException("INVOICE_NOT_FOUND", "Facture fournisseur introuvable. / فاتورة المورد غير موجودة.", 404);
        // Sums only this supplier's credits that are applied to this invoice. The total feeds the
        // status computation and not PaidMinor.
        var credited = (await tx.SupplierCreditsAsync(inv.SupplierId, ct))
            .Where(c => c.InvoiceId == inv.Id).Sum(l => l.AmountMinor);
        // Example: an invoice with PaidMinor 50000 and a payment of 20000 leaves paid = 30000. A
        // negative result means the stored paid total is smaller than this payment, and nothing is
        // written.
        var paid = inv.PaidMinor - payment.AmountMinor;
        if (paid < 0)
        {
            throw new RuleException("SUPPLIER_BALANCE_INVALID", "Solde de la facture incohérent : rechargez. / رصيد الفاتورة غير متناسق: أعد التحميل.", 409);
        }
        // The fresh ReversalId becomes the reversal payment's id. The same canonical record is
        // stored on the reversal and in the original's cancel mark.
        var canonical = cancel with { ReversalId = Guid.NewGuid() };
        var reversal = new SupplierPayment(
            canonical.ReversalId!.Value, payment.SupplierId, payment.InvoiceId,
            canonical.At, -payment.AmountMinor, payment.Method, payment.Reference,
            canonical, payment.Id);
        await u.AddSupplierPaymentReversalAsync(reversal, ct);
        await u.MarkCancelledAsync("supplier_payments", payment.Id, canonical, ct);
        // Example with TotalMinor 100000: paid 30000 and credited 0 gives PartiallyPaid; paid 0
        // and credited 10000 gives PartiallyCredited; paid 0 and credited 0 gives Unpaid; paid
        // 70000 and credited 30000 gives Paid.
        var invStatus = paid + credited >= inv.TotalMinor ? "Paid"
            : paid > 0 ? "PartiallyPaid" : credited > 0 ? "PartiallyCredited" : "Unpaid";
        // The version that was read is passed next to the record carrying the incremented version.
        await tx.UpdateSupplierInvoiceAsync(
            inv with
            {
                PaidMinor = paid,
                Status = invStatus,
                Version = inv.Version + 1,
            },
            inv.Version, ct);
        // Minor units are divided by 100 and formatted with fr-FR N2, so 12345 becomes 123,45.
        var amount = (payment.AmountMinor / 100m).ToString(
            "N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        // The message says cash goes back to the till only when the payment method is "Cash".
        return new PurchaseStockCancellation(
            "SupplierPayment", payment.Id, label, canonical,
            $"Règlement de {amount} DA annulé : la facture {inv.Number} redevient due" +
                (payment.Method == "Cash" ? " et les espèces reviennent en caisse aujourd’hui." : "."),
            $"أُلغي تسديد {amount} دج: تعود الفاتورة {inv.Number} مستحقة" +
                (payment.Method == "Cash" ? " وتعود النقود إلى الصندوق اليوم." : "."));
    }

    /// <summary>
    /// Cancels a supplier invoice only when it is not already cancelled, its period is not closed
    /// for the cancel date, it has no paid amount and no credit is applied to it. It then sets
    /// Status to Cancelled with the cancel record and frees the invoice number.
    /// </summary>
    private async Task<PurchaseStockCancellation> CancelSupplierInvoiceAsync(
        IUnitOfWork tx, Guid id, DocCancel cancel, CancellationToken ct)
    {
        var u = Pcu(tx);
        var preview = await tx.SupplierInvoiceAsync(id, false, ct)
            ?? throw new RuleException("INVOICE_NOT_FOUND", "Facture fournisseur introuvable. / فاتورة المورد غير موجودة.", 404);
        // Two locks are taken: the purchase order from the preview first, then the invoice.
        await tx.LockAsync($"purchase:{preview.PurchaseOrderId}", ct);
        await tx.LockAsync($"supplier-invoice:{id}", ct);
        var inv = await tx.SupplierInvoiceAsync(id, true, ct)
            ?? throw new RuleException("INVOICE_NOT_FOUND", "Facture fournisseur introuvable. / فاتورة المورد غير موجودة.", 404);
        if (inv.Status == "Cancelled") throw AnnulationAchatsRules.Already(inv.Number);
        if (AnnulationAchatsRules.PeriodClosed(inv.InvoiceDate, cancel.At)) throw AnnulationAchatsRules.PeriodClosedError(inv.Number);
        // Payments have to be cancelled one by one first. Each CancelSupplierPaymentAsync call
        // lowers PaidMinor, and this check passes only once PaidMinor is back to 0.
        if (inv.PaidMinor > 0)
        {
            throw new RuleException(
                "INVOICE_PAID",
                $"La facture {inv.Number} a des règlements : annulez d’abord chaque règlement (bouton « Annuler » à côté du règlement), puis la facture. / للفاتورة {inv.Number} تسديدات: ألغِ أولا كل تسديد (زر « إلغاء » بجانب التسديد)، ثم الفاتورة.",
                409);
        }
        var credits = await tx.SupplierCreditsAsync(inv.SupplierId, ct);
        // Any credit pointing at this invoice blocks the cancellation, whatever its amount.
        if (credits.Any(c => c.InvoiceId == inv.Id))
        {
            throw new RuleException(
                "INVOICE_CREDITED",
                $"Un avoir fournisseur est imputé sur la facture {inv.Number} : elle ne peut plus être annulée. Pour le reste, demandez un autre avoir au fournisseur. / إشعار دائن مسجل على الفاتورة {inv.Number}: لم يعد إلغاؤها ممكنا. للباقي اطلب إشعارا دائنا آخر من المورد.",
                409);
        }
        await tx.UpdateSupplierInvoiceAsync(
            inv with { Status = "Cancelled", Cancel = cancel, Version = inv.Version + 1 },
            inv.Version, ct);
        // The number is freed only after the invoice row has been updated to Cancelled.
        await u.FreeSupplierInvoiceNumberAsync(inv.Id, ct);
        return new PurchaseStockCancellation(
            "SupplierInvoice", inv.Id, inv.Number, cancel,
            "Facture " + inv.Number + " annulée : elle sort du solde fournisseur et la marchandise reçue " +
                "redevient « à facturer ». Le prix de revient ne change pas (il vient de la réception).",
            "أُلغيت الفاتورة " + inv.Number + ": تخرج من رصيد المورد وتعود السلعة المستلمة " +
                "« للفوترة ». سعر التكلفة لا يتغير (يأتي من الاستلام).");
    }

    /// <summary>
    /// Cancels a supplier return by putting each line's quantity back into product stock and
    /// restoring the lots the return drew from. Every movement uses the new ReversalId as its
    /// source, and the lock is taken on the return's purchase receipt.
    /// </summary>
    private async Task<PurchaseStockCancellation> CancelSupplierReturnAsync(
        IUnitOfWork tx, Guid id, DocCancel cancel, CancellationToken ct)
    {
        var u = Pcu(tx);
        var preview = await u.SupplierReturnAsync(id, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Retour fournisseur introuvable. / الإرجاع إلى المورد غير موجود.", 404);
        await tx.LockAsync($"purchase-receipt:{preview.PurchaseReceiptId}", ct);
        var ret = await u.SupplierReturnAsync(id, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Retour fournisseur introuvable. / الإرجاع إلى المورد غير موجود.", 404);
        if (ret.Cancel is not null) throw AnnulationAchatsRules.Already(ret.Reference);
        var at = cancel.At;
        var canonical = cancel with { ReversalId = Guid.NewGuid() };
        var src = canonical.ReversalId!.Value;
        // For each lot linked to the return, the sum of the return's lot movements is negated. A
        // return that took -3000 and -2000 milli from a lot gives q = 5000, and lots with no
        // positive result are skipped.
        var lots = new List<(Lot Lot, long Q)>();
        // When lots are not ready, only product stock is restored.
        if (await tx.LotsReadyAsync(ct))
        {
            foreach (var lotId in await tx.LotIdsBySourceAsync(ret.Id, ct))
            {
                // A lot id whose lot can no longer be read is skipped.
                if (await tx.LotAsync(lotId, ct) is not { } lot) continue;
                var q = -(await tx.LotMovementsAsync(lotId, ct))
                    .Where(m => m.SourceId == ret.Id).Sum(m => m.QuantityMilli);
                if (q > 0) lots.Add((lot, q));
            }
        }
        // Lines are handled in product id order. A missing product throws 404 before its movement
        // is written.
        foreach (var line in ret.Lines.OrderBy(x => x.ProductId))
        {
            if (await tx.ProductAsync(line.ProductId, true, ct) is null)
            {
                throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            }
            await tx.AdjustStockAsync(new Movement(
                Guid.NewGuid(), line.ProductId, src, "SupplierReturn",
                line.QuantityMilli, at), ct);
        }
        foreach (var (lot, q) in lots)
        {
            // The lot is read again so the addition uses the current remaining quantity, falling
            // back to the copy collected above. A checked addition raises OverflowException
            // instead of wrapping around.
            var cur = await tx.LotAsync(lot.Id, ct) ?? lot;
            await tx.SaveLotAsync(cur with { RemainingMilli = checked(cur.RemainingMilli + q) }, ct);
            await tx.AddLotMovementAsync(new LotMovement(
                Guid.NewGuid(), cur.Id, cur.ProductId, src, "SupplierReturn", q, at), ct);
        }
        // The cancel mark stores the same canonical record whose ReversalId sourced the movements
        // above.
        await u.MarkCancelledAsync("supplier_returns", ret.Id, canonical, ct);
        return new PurchaseStockCancellation(
            "SupplierReturn", ret.Id, ret.Reference, canonical,
            "Retour " + ret.Reference + " annulé : la marchandise est revenue en stock. Si un avoir a été saisi pour ce retour, il reste en place.",
            "أُلغي الإرجاع " + ret.Reference + ": عادت السلعة إلى المخزون. إذا سُجل إشعار دائن لهذا الإرجاع فإنه يبقى قائما.");
    }

    /// <summary>
    /// Requires SaleEdit through ExecuteAsync and hands the core result and its id back to it.
    /// </summary>
    public Task<SalesCancellation> CancelCustomerDeliveryAsync(Scope scope, Guid commandId, CancelCustomerDelivery request, CancellationToken ct = default) => ExecuteAsync(
        scope, Permission.SaleEdit, commandId, "customer.delivery.cancelled", request,
        async tx =>
        {
            var cancellation = await CancelCustomerDeliveryCoreAsync(tx, scope, request, ct);
            return (cancellation, cancellation.Id);
        }, ct);

    /// <summary>
    /// Also demands StockEdit. The delivery is refused when it is already cancelled, has an invoice
    /// that CancelledIdentifiedInvoicesAsync does not accept, or has any active customer return.
    /// The code then reverses its stock movements, serials and regularizations and updates the
    /// order's status.
    /// </summary>
    private async Task<SalesCancellation> CancelCustomerDeliveryCoreAsync(IUnitOfWork tx, Scope scope, CancelCustomerDelivery request, CancellationToken ct)
    {
        scope.Demand(Permission.StockEdit);
        if (!await tx.SalesCancellationsReadyAsync(ct))
        {
            throw SalesCancellationRules.NotInstalled();
        }
        var reason = SalesCancellationRules.Reason(request.Reason);
        // The lock key is built from the requested id, so it is taken before the delivery is read.
        await tx.LockAsync($"customer-delivery-return:{request.DeliveryId}", ct);
        var delivery = await tx.CustomerDeliveryAsync(request.DeliveryId, ct)
            ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        var order = await tx.CustomerOrderAsync(delivery.OrderId, true, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        if (await tx.SalesCancellationAsync("Delivery", delivery.Id, ct) is not null)
        {
            throw SalesCancellationRules.AlreadyCancelled(delivery.Number);
        }
        var invoice = await tx.DeliveryInvoiceNumberAsync(delivery.Id, order.Id, ct);
        if (invoice is not null && !await CancelledIdentifiedInvoicesAsync(tx, delivery, ct))
        {
            throw SalesCancellationRules.Invoiced(delivery.Number, invoice);
        }
        // Returns count only when CustomerReturnReversalRules.Active keeps them after their
        // reversals are applied. One remaining return is enough to block.
        if (CustomerReturnReversalRules.Active(
                delivery,
                await tx.CustomerReturnsAsync(delivery.Id, ct),
                await tx.CustomerReturnReversalsAsync(delivery.Id, ct)).Count > 0)
        {
            throw SalesCancellationRules.HasReturn(delivery.Number);
        }
        var at = _timeProvider.GetUtcNow();
        // This id is both the cancellation record's id and the source of every reverse movement.
        var id = Guid.NewGuid();
        // These container and lot steps are registered on the unit of work before any stock
        // movement is written.
        ContainerRules.Active(await tx.ContainerSourceAsync([delivery.Id], ct));
        tx.BindContainerCorrectionReturn(delivery.Id, id);
        tx.RestoreLotsFrom(delivery.Id);
        // Only CustomerDelivery movements count, and each product gets one Cancellation movement
        // with the negated total. Movements of -2000 and -1000 for one product produce a single
        // movement of +3000.
        foreach (var movement in (await tx.MovementsAsync(delivery.Id, ct))
            .Where(m => m.Kind == "CustomerDelivery")
            .GroupBy(m => m.ProductId)
            .OrderBy(g => g.Key))
        {
            await tx.AdjustStockAsync(new Movement(
                Guid.NewGuid(), movement.Key, id, "Cancellation",
                -movement.Sum(m => m.QuantityMilli), at), ct);
        }
        await CancelDeliverySerialsAsync(tx, scope, delivery, ct);
        await CancelRegularizationsAsync(tx, scope, delivery.Id, delivery.Number, ct);
        var deliveries = await tx.CustomerDeliveriesAsync(order.Id, ct);
        var others = deliveries.Where(d => d.Id != delivery.Id).ToArray();
        var invoices = await tx.CustomerOrderInvoicesAsync(order.Id, ct);
        var orderCancelled = false;
        // An order that is already Closed stays Closed. Without KeepOrderOpen it becomes Closed.
        // Otherwise it becomes Ordered when no other delivery remains, or PartiallyDelivered when
        // one does.
        var status = order.Status == "Closed" ? "Closed"
            : !request.KeepOrderOpen ? "Closed"
            : others.Length == 0 ? "Ordered" : "PartiallyDelivered";
        // The order counts as cancelled only when this call closes it and it has no other
        // deliveries and no invoices. In that case the delivery record gets status Cancelled and a
        // second Order cancellation is added.
        if (order.Status != "Closed" && request.KeepOrderOpen == false &&
            others.Length == 0 && invoices.Count == 0)
        {
            orderCancelled = true;
        }
        var reasonShort = SvCut("BL " + delivery.Number + " annulé : " + reason) ;
        // CloseReason is replaced only when this call moves the order into Closed.
        var updatedOrder = order with
        {
            Status = status,
            Version = order.Version + 1,
            CloseReason = status == "Closed" && order.Status != "Closed" ? reasonShort : order.CloseReason,
        };
        await tx.UpdateCustomerOrderAsync(updatedOrder, order.Version, ct);
        var cancellation = new SalesCancellation(
            id, "Delivery", delivery.Id, delivery.Number, order.Id,
            reason, at, scope.UserId, delivery.Lines,
            orderCancelled ? "Cancelled" : status, null);
        await tx.AddSalesCancellationAsync(cancellation, ct);
        if (orderCancelled)
        {
            await tx.AddSalesCancellationAsync(new SalesCancellation(
                Guid.NewGuid(), "Order", order.Id, order.Number, order.Id, reasonShort, at, scope.UserId,
                Array.Empty<CustomerDeliveryLine>(), "Closed", null), ct);
        }
        _faults.Hit("after-customer-delivery-cancel");
        return cancellation;
    }

    /// <summary>
    /// Cancels an order only when it is open, its version matches ExpectedVersion, and it has no
    /// deliveries and no invoices. The order is then closed with the reason, and an Order
    /// cancellation record is added.
    /// </summary>
    public Task<SalesCancellation> CancelCustomerOrderAsync(Scope scope, Guid commandId, CancelCustomerOrder request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaleEdit, commandId, "customer.order.cancelled", request, async tx =>
        {
            scope.Demand(Permission.StockEdit);
            if (!await tx.SalesCancellationsReadyAsync(ct))
            {
                throw SalesCancellationRules.NotInstalled();
            }
            var reason = SalesCancellationRules.Reason(request.Reason);
            var order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            if (await tx.SalesCancellationAsync("Order", order.Id, ct) is not null)
            {
                throw SalesCancellationRules.AlreadyCancelled(order.Number);
            }
            if (order.Status == "Closed")
            {
                throw new RuleException("CUSTOMER_ORDER_CLOSED", $"La commande {order.Number} est déjà clôturée. / الطلبية {order.Number} مقفلة من قبل.", 409);
            }
            if (order.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "La commande client a changé. / تغيرت طلبية الزبون.", 409);
            }
            if ((await tx.CustomerDeliveriesAsync(order.Id, ct)).Count > 0)
            {
                throw SalesCancellationRules.OrderHasDeliveries(order.Number);
            }
            var invoices = await tx.CustomerOrderInvoicesAsync(order.Id, ct);
            if (invoices.Count > 0)
            {
                // The error names only the first invoice.
                throw SalesCancellationRules.OrderInvoiced(order.Number, invoices[0].Number);
            }
            var at = _timeProvider.GetUtcNow();
            await tx.UpdateCustomerOrderAsync(
                order with { Status = "Closed", Version = order.Version + 1, CloseReason = reason },
                order.Version, ct);
            var cancellation = new SalesCancellation(
                Guid.NewGuid(), "Order", order.Id, order.Number, order.Id,
                reason, at, scope.UserId, Array.Empty<CustomerDeliveryLine>(), "Closed", null);
            await tx.AddSalesCancellationAsync(cancellation, ct);
            return (cancellation, cancellation.Id);
        }, ct);

    /// <summary>
    /// Merges the sales cancellations and the sale reversals since from into one list, sorted
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<SalesCancellationRow>> SalesCancellationListAsync(Scope scope, DateTimeOffset from, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var names = await BoUsersAsync(tx, ct);
        // A user id is named from the users map first, then from SvWho, and otherwise gets an
        // empty string.
        string Person(Guid u) => names.GetValueOrDefault(u) ?? SvWho(u) ?? "";
        var rows = (await tx.SalesCancellationsAsync(from, ct))
            .Select(x => new SalesCancellationRow(x.Kind, x.DocumentId, x.Number, x.Reason, x.At, x.CancelledByName ?? Person(x.CancelledBy)))
            .ToList();
        // Without sale delete permission the amounts of sale reversals are hidden.
        var hide = !scope.Can(Permission.SaleDelete);
        // Reversal rows carry the sale, reversal number, document date, customer and amount. The
        // amount is null when hidden.
        rows.AddRange((await tx.SalesReversalsAsync(from, ct)).Select(x =>
            new SalesCancellationRow(x.Kind, x.DocumentId, x.Number, x.Reason, x.At, Person(x.By),
                x.SaleId, x.ReversalNumber, x.DocAt, hide ? null : x.AmountMinor, x.CustomerId, x.CustomerName, x.SaleNumber)));
        return rows.OrderByDescending(x => x.At).ToArray();
    }
}
