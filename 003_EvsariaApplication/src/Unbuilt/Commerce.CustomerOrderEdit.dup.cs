/*
 * Three write commands run inside db.WriteAsync, keyed by the request's correlation id, and each
 * returns what it wrote. A supplier return from lots checks each chosen lot against the return's
 * lines, gives the transaction the lot consumption for each product, then writes the return
 * through SupplierReturnCoreAsync. Editing a customer order checks its version and that it is
 * still editable, re-prices the new lines and appends a revision snapshot of the old state.
 * Reversing a customer payment records a reversal and a negative register movement, then runs the
 * read-invalidation callback after the write.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;


namespace Evsaria.Application;


public sealed partial class Commerce
{
    public async Task<(SupplierReturn Value, Guid Version)> CreateSupplierReturnFromLotsAsync(CreateSupplierReturnFromLots request, CancellationToken ct)
    {
        return await db.WriteAsync(request.CorrelationId, async tx =>
        {
            if (request.Return is null || request.Lots is null) throw new RuleException("INVALID_LINES", "Retour incomplet. / الإرجاع ناقص.", 422);
            // More than 100 entries, or the same LotId twice, is rejected; two entries for one lot
            // give a distinct count of 1 against 2.
            if (request.Lots.Count > 100 || request.Lots.Select(l => l.LotId).Distinct().Count() != request.Lots.Count)
                throw new RuleException("INVALID_LINES", "Chaque lot ne peut figurer qu’une fois. / لا يمكن أن تظهر كل حصة إلا مرة واحدة.", 422);
            // With an empty lot list this check and the loop are skipped, and the return is
            // written without any lot consumption.
            if (request.Lots.Count > 0) await RequireLotsAsync(tx, ct);
            var wanted = new Dictionary<Guid, List<(Guid LotId, long Qty)>>();
            foreach (var entry in request.Lots)
            {
                Rules.Quantity(entry.QuantityMilli);
                var lot = await tx.LotAsync(entry.LotId, ct) ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
                // The lot is matched to the first return line with the same product, so a
                // product's lot quantities are capped by that one line.
                var receipt = request.Return.Lines?.FirstOrDefault(x => x.ProductId == lot.ProductId)
                    ?? throw new RuleException("PRODUCT_NOT_RECEIVED", "Le lot choisi ne correspond à aucun article du retour. / الحصة المختارة لا تطابق أي مادة في الإرجاع.", 409);
                if (!await tx.LotTrackedAsync(lot.ProductId, ct))
                    throw new RuleException("LOT_TRACKING_OFF", "Le suivi par lot n’est pas actif pour cet article. / المتابعة بالحصص غير مفعلة لهذه المادة.", 409);
                if (!wanted.TryGetValue(lot.ProductId, out var rows)) wanted[lot.ProductId] = rows = [];
                rows.Add((lot.Id, entry.QuantityMilli));
                // The running sum for the product is checked after each lot is added. For a 5000
                // milli line with lots of 3000 and 2500, the second lot makes 5500 and is
                // rejected.
                if (rows.Sum(x => x.Qty) > receipt.QuantityMilli)
                    throw new RuleException("LOTS_EXCEED_RETURN", "La quantité désignée dans les lots dépasse la quantité retournée. / الكمية المحددة في الحصص تتجاوز الكمية المرجعة.", 422);
            }
            // Lot consumption is handed to the transaction before the return itself is written.
            foreach (var (productId, rows) in wanted) tx.DirectLotConsumption(productId, rows);
            var value = await SupplierReturnCoreAsync(tx, request.Return, ct);
            // Named fault hook, hit after the lots and the return are written inside the
            // transaction.
            _faults.Hit("after-return-lots");
            return (value, value.Id);
        });
    }
    
    
    public async Task<(CustomerOrder Value, Guid Version)> EditCustomerOrderAsync(EditCustomerOrder request, CancellationToken ct)
    {
        var scope = await Authorize(User.CommandEditCustomerOrder, request.CorrelationId);
        return await db.WriteAsync(request.CorrelationId, async tx =>
        {
            var order = await tx.CustomerOrderAsync(request.Id, true, ct) ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // Optimistic concurrency: the caller must send the version it loaded, and any change
            // since then is a conflict.
            if (order.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La commande a changé. Rechargez-la avant de modifier. / تغيرت الطلبية. أعد تحميلها قبل التعديل.", 409);
            // Only an order still in the "Ordered" status, with no delivery and (below) no
            // invoice, can be edited.
            if (order.Status != "Ordered" || (await tx.CustomerDeliveriesAsync(order.Id, ct)).Count > 0)
                throw new RuleException("ORDER_NOT_EDITABLE", "La commande a déjà été livrée en partie ou en totalité : elle ne se modifie plus. Livrez le reste ou clôturez-la. / تم تسليم الطلبية جزئيا أو كليا: لم يعد تعديلها ممكنا. سلّم الباقي أو أغلقها.", 409);
            if ((await tx.CustomerOrderInvoicesAsync(order.Id, ct)).Count > 0)
                throw new RuleException("ORDER_NOT_EDITABLE", "La commande est déjà facturée : elle ne se modifie plus. / الطلبية مفوترة: لم يعد تعديلها ممكنا.", 409);
            var customer = await tx.CustomerAsync(order.CustomerId, ct);
            if (customer is null) throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            ArchivingRules.RequireActive(customer);
            // The new lines go through the same draft validation as a new document, bound to the
            // order's id and its customer.
            var draft = Rules.Draft(new SaveDraft(order.Id, 0, customer.Name, request.Lines, customer.Id));
            DiscountRules.AuthorizePrice(scope, draft.Lines);
            // The original order date is kept unless the issue carries a date. The fiscal context
            // below is built for this date.
            var orderedAt = request.Issue?.Date is null ? order.OrderedAt : IssueDate(request.Issue);
            var products = new Dictionary<Guid, Product>();
            // Products are loaded in sorted id order. Lines that share a product share one
            // dictionary entry.
            foreach (var id in draft.Lines.Select(l => l.ProductId).Order()) products[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var adjustments = NoReg;
            products = DocProductsFor(order.PricingMode, products);
            var fiscal = await FiscalContextAsync(tx, orderedAt, customer.Id, ct);
            products = ApplyFiscal(products, fiscal, customer.Id);
            var repriced = draft with { Lines = await DocumentLinesAsync(tx, draft.Lines, products, adjustments, ct) };
            var (lines, totals) = Rules.Price(repriced, products, 0, 0, false, adjustments, PosPricing.Included(order.PricingMode), true, fiscal);
            RequireNoVat(fiscal, lines);
            await CheckCeilingsAsync(tx, lines, ct);
            // The existing number is kept unless a new number is given. The fallback delegate also
            // returns the current number.
            var number = string.IsNullOrWhiteSpace(request.Issue?.Number) ? order.Number : await IssueNumberAsync(tx, "CC", request.Issue, () => Task.FromResult(order.Number), ct, order.Id);
            // Without a reason, a fixed bilingual text is stored. A given reason is checked as
            // text of at most 240 characters.
            var reason = string.IsNullOrWhiteSpace(request.Issue?.Reason) ? "Modification de commande / تعديل الطلبية" : Rules.Text(request.Issue.Reason, "Motif", 240);
            // An order that already has 1000 revisions takes no more edits.
            if ((order.Revisions?.Count ?? 0) >= 1000) throw new RuleException("REVISION_LIMIT", "Limite de révisions atteinte. / تم بلوغ حد النسخ.", 409);
            // The snapshot holds the number, date, lines and totals from before this edit, with
            // the editing user and time.
            var history = new OrderRevision(order.Number, order.OrderedAt, order.Lines, order.Totals, clock.GetUtcNow(), scope.UserId, reason);
            var value = order with
            {
                Number = number,
                OrderedAt = orderedAt,
                Lines = lines,
                Totals = new QuoteTotals(totals.NetMinor, totals.TaxMinor, totals.TotalMinor, totals.Rates),
                Version = order.Version + 1,
                Revisions = [.. order.Revisions ?? [], history]
            };
            // The old version is passed along with the new value, which carries Version + 1.
            await tx.UpdateCustomerOrderAsync(value, order.Version, ct);
            return (value, value.Id);
        });
    }
    
    public async Task<CustomerPaymentReversal> ReverseCustomerPaymentAsync(ReverseCustomerPayment request, CancellationToken ct)
    {
        var scope = await Authorize(User.CommandReverseCustomerPayment, request.CorrelationId);
        var (value, id) = await db.WriteAsync(request.CorrelationId, async tx =>
        {
            var payment = await tx.CustomerPaymentAsync(request.PaymentId, ct)
                ?? throw new RuleException("CUSTOMER_PAYMENT_NOT_FOUND", "Paiement client introuvable. / دفعة الزبون غير موجودة.", 404);
            var reversal = Rules.ReverseCustomerPayment(payment, request, Text(scope.UserId), clock.GetUtcNow());
            // The movement takes the payment amount back out of its source register. Its number is
            // "MV-" plus the first 8 hex digits of the correlation id in upper case, so an id
            // starting 3f2a9c10 gives MV-3F2A9C10.
            var movement = new Movement(payment.SiteId, new MovementLine[] { new(0, payment.SourceRegisterId, -payment.Amount) }, MovementType.Movement, request.CorrelationId, db.NextSequence(), Number: "MV-" + request.CorrelationId.ToString("N")[..8].ToUpperInvariant(), Reference: "Inverse paiement client / عكس دفعة الزبون");
            var applied = await tx.ReverseCustomerPaymentAsync(reversal, payment, movement, ct);
            // A false result from the store means the payment already has a reversal, so the write
            // is refused.
            if (!applied) throw new RuleException("PAYMENT_ALREADY_REVERSED", "Ce paiement a déjà été inversé. / تم عكس هذه الدفعة مسبقا.", 409);
            _faults.Hit("after-customer-receipt-reversal");
            return (reversal, reversal.Id);
        });
        // Runs only after WriteAsync has returned, and only when a callback is set.
        invalidateRead?.Invoke();
        return value;
    }
}
