/*
 * Re-presents rejected customer cheques, and also hands out internal barcodes, builds the
 * catalogue board, and checks whether a correction chain may keep its document numbers. Each
 * cheque runs through its own sequence: lock and load the source sale, walk its invoice correction
 * chain, find the single successor sale, and record a fresh cheque payment on the source. When the
 * successor differs, a transfer moves the applied part to it. All per-cheque results are then
 * compared with the caller's expected totals before the representation record is written inside
 * the ExecuteAsync transaction.
 */
namespace Evsaria.Application;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

/// <summary>Sales ledger, customer quotes, and outbound deliveries.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// A missing fault probe becomes NoFault, so the _faults.Hit calls below need no null check.
    /// </summary>
    public Commerce(IStore store, TimeProvider clock, IFaultProbe? faults = null)
    {
        _dataStore = store; _timeProvider = clock; _faults = faults ?? new NoFault();
    }

    public async Task<InternalBarcode> NextInternalBarcodeAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogueWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return new InternalBarcode(await tx.NextInternalBarcodeAsync(ct));
    }

    /// <summary>
    /// Requires SaleWrite. The margin in basis points is normalised by CatalogueQueryRules.Margin
    /// and echoed back in the result.
    /// </summary>
    public async Task<CatalogueBoard> CatalogueBoardAsync(Scope scope, int? marginBps, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleWrite);
        var bps = CatalogueQueryRules.Margin(marginBps);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        // The store gets a flag that is true only when the effective pricing mode is "final".
        var c = await tx.CatalogueBoardAsync(bps, pricing.Mode == "final", ct);
        // Users without CataloguePrices get null instead of the no-cost and low-margin lists; the
        // other counts are always returned.
        var cost = scope.Can(Permission.CataloguePrices);
        return new CatalogueBoard(c.Active, c.Archived, c.Unclassified, c.Services, c.OutOfStock,
            cost ? c.NoCost : null, cost ? c.LowMargin : null, bps);
    }

    /// <summary>
    /// The same 409 error is raised by three checks: invoices in the graph, invoices on the order,
    /// and invoice history on a delivery.
    /// </summary>
    private static RuleException KeepNumbersInvoiced() =>
        new("NUMBER_RELEASE_INVOICED", "Une facture existe dans cette chaîne : les numéros ne peuvent pas être repris. Corrigez sans garder les numéros (nouveaux numéros), ou faites un avoir. / توجد فاتورة في هذه السلسلة: لا يمكن استرجاع الأرقام. صحّح دون الاحتفاظ بالأرقام (أرقام جديدة)، أو أنشئ إشعارا دائنا.", 409);

    /// <summary>
    /// Checks run in a fixed order and the first failure throws. The order is: numbering setting,
    /// manager role, no invoice anywhere in the chain, no typed issue date, every document in the
    /// current year, no typed number, and a reason of at least five characters.
    /// </summary>
    private static async Task RequireKeepChainAsync(IUnitOfWork tx, Scope scope, ChainGraph g, SalesChainEdit request, CancellationToken ct)
    {
        if (!(await tx.DocumentNumberingAsync(ct)).ReleaseNumbers)
            throw new RuleException("NUMBER_RELEASE_OFF", "Reprendre les numéros est désactivé. Le responsable peut l’activer dans Réglages › Numérotation des documents. / استرجاع الأرقام معطل. يمكن للمسؤول تفعيله في الإعدادات › ترقيم الوثائق.", 409);
        // Details carries the required role name so the caller can show which role is needed.
        if (scope.Role != Role.Manager)
            throw new RuleException("FORBIDDEN", "Reprendre les numéros est réservé au responsable. / استرجاع الأرقام مخصص للمسؤول.", 403)
            {
                Details = (IReadOnlyList<string>)["Manager"]
            };
        if (g.Invoices.Any()) throw KeepNumbersInvoiced();
        if ((await tx.CustomerOrderInvoicesAsync(g.Order.Id, ct)).Any()) throw KeepNumbersInvoiced();
        foreach (var delivery in g.Deliveries)
        {
            if (await tx.DeliveryHasInvoiceHistoryAsync(delivery.Id, g.Order.Id, ct)) throw KeepNumbersInvoiced();
        }
        if (request.Document.Issue?.Date is not null)
            throw new RuleException("NUMBER_RELEASE_DATE", "Les numéros sont repris : le nouveau document est daté d’aujourd’hui, ne tapez pas de date. / الأرقام مسترجعة: تؤرخ الوثيقة الجديدة باليوم، لا تكتب تاريخا.", 422);
        // The year of the current UTC instant is compared with the order, each delivery and the
        // quote. For example, an order from last year fails with NUMBER_RELEASE_YEAR even if every
        // delivery is from this year.
        var year = AlgYear(DateTimeOffset.UtcNow);
        if (AlgYear(g.Order.OrderedAt) != year
            || g.Deliveries.Any(d => AlgYear(d.DeliveredAt) != year)
            || (g.Quote is not null && AlgYear(g.Quote.IssuedAt) != year))
            throw new RuleException("NUMBER_RELEASE_YEAR", "Un document de cette chaîne est d’une autre année : son numéro ne peut pas être repris. Corrigez sans garder les numéros. / وثيقة من هذه السلسلة من سنة أخرى: لا يمكن استرجاع رقمها. صحّح دون الاحتفاظ بالأرقام.", 409);
        if (!string.IsNullOrWhiteSpace(request.Document.Issue?.Number))
            throw new RuleException("NUMBER_RELEASE_MANUAL", "Les numéros sont repris : ne tapez pas d’autre numéro. / الأرقام مسترجعة: لا تكتب رقما آخر.", 422);
        // A null reason counts as empty. A reason of " abcd " trims to four characters and is
        // rejected.
        if ((request.Reason ?? "").Trim().Length < 5)
            throw new RuleException("NUMBER_RELEASE_REASON", "Indiquez le motif (5 caractères au moins) : il est gardé au journal. / أدخل السبب (5 أحرف على الأقل): يُحفظ في السجل.", 422);
    }

    /// <summary>
    /// Raised whenever locked, current data no longer matches what the request described.
    /// </summary>
    private static RuleException ChequeRepresentationChanged() =>
        new("CHEQUE_REPRESENTATION_CHANGED", "Les factures ou le chèque ont changé. Rechargez avant de représenter ; aucun règlement n’a été enregistré. / تغيرت الفواتير أو الصك. أعد التحميل قبل إعادة التقديم؛ لم يسجل أي تسديد.", 409);

    public Task<CustomerChequeRepresentation> RepresentCustomerChequeAsync(Scope scope, Guid commandId, RepresentCustomerCheque request, CancellationToken ct = default)
    {
        // A null request is rejected before the transaction starts, so the lambda can dereference
        // it freely.
        if (request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        // Runs under PaymentWrite with the command id. The lambda returns the record together with
        // that id.
        return ExecuteAsync<CustomerChequeRepresentation>(scope, Permission.PaymentWrite, commandId, "customer.cheque.represented", request, async tx =>
        {
            // Allows 1 to 100 payments with non-empty ids and distinct PaymentIds, plus expected
            // allocations that are all positive with distinct SaleIds. Two entries sharing a
            // PaymentId fail here.
            if (request.Payments is not { Count: >= 1 and <= 100 }
                || request.Payments.Any(p => p is null || p.SaleId == Guid.Empty || p.PaymentId == Guid.Empty)
                || request.Payments.Select(p => p.PaymentId).Distinct().Count() != request.Payments.Count
                || request.ExpectedAllocations is null
                || request.ExpectedAllocations.Any(a => a is null || a.AmountMinor <= 0)
                || request.ExpectedAllocations.Select(a => a.SaleId).Distinct().Count() != request.ExpectedAllocations.Count)
                throw new RuleException("INVALID_REQUEST", "Règlements du chèque invalides. / تسديدات الصك غير صالحة.", 422);
            Rules.Money(request.ExpectedAmountMinor);
            var reference = Rules.Text(request.Reference, "Référence", 80);
            // Both the representation store and document transfer reversals must be installed
            // before anything is written.
            if (!await tx.ChequeRepresentationsReadyAsync(ct) || !await tx.DocumentTransferReversalsReadyAsync(ct))
                throw new RuleException("DOCUMENT_TRANSFERS_NOT_INSTALLED", "La représentation n’est pas installée. / إعادة التقديم غير مثبتة.", 409);

            // Holds the ids of cheque payments created earlier in this same request. This stops
            // the chain walk from treating them as unrelated later cheques when two requested
            // payments share a chain.
            var createdRoots = new HashSet<Guid>();
            var lines = new List<ChequeRepresentationLine>();
            var receipts = new List<CustomerPaymentAllocation>();
            // Maps each target sale id to the amount applied to it, for comparison with
            // ExpectedAllocations.
            var actual = new Dictionary<Guid, long>();
            long total = 0, creditTotal = 0;
            // One timestamp is used for every payment, transfer and receipt in the request.
            var at = _timeProvider.GetUtcNow();

            foreach (var old in request.Payments)
            {
                // The sale lock is taken before the sale and its ledger are read.
                await tx.LockAsync("sale:" + old.SaleId, ct);
                var source = await tx.SaleAsync(old.SaleId, true, ct) ?? throw ChequeRepresentationChanged();
                var payments = await tx.PaymentsAsync(source.Id, ct);
                var reversals = await tx.CustomerPaymentReversalsAsync(source.Id, ct);
                PaymentReversalRules.ValidateLedger(source, payments, reversals);
                // The payment must be a positive Cheque payment on this sale; anything else means
                // the data changed.
                var root = payments.SingleOrDefault(p => p.Id == old.PaymentId && p.Kind == "Cheque" && p.AmountMinor > 0)
                    ?? throw ChequeRepresentationChanged();
                // The cheque must already have a reversal (rejection) to be re-presented.
                if (!reversals.Any(r => r.PaymentId == root.Id))
                    throw new RuleException("CHEQUE_NOT_REJECTED", "Ce règlement n’est pas rejeté. / هذا التسديد غير مرفوض.", 409);
                if (await tx.ChequeRepresentationAsync(root.Id, ct) is not null)
                    throw new RuleException("CHEQUE_ALREADY_REPRESENTED", "Ce chèque a déjà été représenté. Rechargez sa fiche. / أعيد تقديم هذا الصك من قبل. أعد تحميل بطاقته.", 409);
                // Single requires exactly one reversal for the cheque; its time is the cutoff for
                // the scan below.
                var rejectedAt = reversals.Single(r => r.PaymentId == root.Id).At;

                // Walks from the source along "Invoice" corrections to each replacement sale. seen
                // stops cycles, and HaLinksMax caps the chain length.
                var seen = new HashSet<Guid>();
                var node = source;
                while (true)
                {
                    if (!seen.Add(node.Id) || seen.Count > HaLinksMax) throw ChequeRepresentationChanged();
                    // Any other cheque payment dated at or after the rejection on any sale in the
                    // chain stops the process, because it cannot be told apart from a re-payment
                    // of this cheque.
                    if ((await tx.PaymentsAsync(node.Id, ct)).Any(p => p.Kind == "Cheque" && p.Id != root.Id && !createdRoots.Contains(p.Id) && p.At >= rejectedAt))
                        throw new RuleException("CHEQUE_LEGACY_AMBIGUOUS", "Des règlements par chèque postérieurs ne sont pas reliés à ce rejet. La reprise automatique est suspendue pour éviter un double encaissement. / توجد تسديدات بصك لاحقة غير مرتبطة بهذا الرفض. علقت الإعادة الآلية لتجنب تحصيل مزدوج.", 409);
                    var link = (await tx.DocumentCorrectionsAsync(node.Id, ct)).SingleOrDefault(c => c.Kind == "Invoice" && c.SourceId == node.Id);
                    if (link is null) break;
                    node = await tx.SaleAsync(link.ReplacementId, false, ct) ?? throw ChequeRepresentationChanged();
                }

                await RequireStableChequeAccountAsync(tx, root, request.ExpectedChequeAccountId, ct);
                // Single requires exactly one successor sale to receive the money.
                var successor = (await ChequePaymentSuccessorsCoreAsync(tx, source.Id, root.Id, ct)).Single();
                await tx.LockAsync("sale:" + successor.SaleId, ct);
                var target = await tx.SaleAsync(successor.SaleId, true, ct) ?? throw ChequeRepresentationChanged();
                // Both sales must belong to the same non-null customer and both must be Posted.
                if (source.CustomerId is not { } customerId || target.CustomerId != customerId
                    || source.Status != "Posted" || target.Status != "Posted")
                    throw ChequeRepresentationChanged();

                // The receivables lock is per customer. Any refund, schedule, or Refund,
                // CreditRefund or Advance payment on either sale refuses the recall.
                await tx.LockAsync("customer-receivables:" + customerId, ct);
                foreach (var id in new[] { source.Id, target.Id }.Distinct())
                {
                    if ((await tx.CustomerRefundsAsync(id, ct)).Count > 0
                        || await tx.CustomerScheduleAsync(id, ct) is not null
                        || (await tx.PaymentsAsync(id, ct)).Any(p => p.Kind is "Refund" or "CreditRefund" or "Advance"))
                        throw ChequeRecallRefused();
                }

                var targetPayments = await tx.PaymentsAsync(target.Id, ct);
                var targetCredits = (await tx.ActiveCustomerCreditsAsync(target.Id, ct)).Sum(c => c.TotalMinor);
                // Applied is capped by what the target still owes, and the rest becomes credit.
                // For example, a 10000 cheque against 6000 due gives applied 6000 and credit 4000;
                // against 15000 due it gives applied 10000 and credit 0.
                var due = CustomerCreditRules.Due(target, targetPayments.Sum(p => p.AmountMinor), targetCredits);
                var applied = Math.Min(root.AmountMinor, due);
                var credit = root.AmountMinor - applied;
                // When the money moves to another sale, the source must be fully credited. When it
                // stays on the same sale, an excess is allowed only if the source is fully
                // credited and carries an InvoiceClosed correction.
                if (source.Id != target.Id)
                {
                    if ((await tx.ActiveCustomerCreditsAsync(source.Id, ct)).Sum(c => c.TotalMinor) != source.Totals.TotalMinor)
                        throw ChequeRepresentationChanged();
                }
                else if (credit > 0
                    && ((await tx.ActiveCustomerCreditsAsync(source.Id, ct)).Sum(c => c.TotalMinor) != source.Totals.TotalMinor
                        || !(await tx.DocumentCorrectionsAsync(source.Id, ct)).Any(l => l.Kind == "InvoiceClosed" && l.SourceId == source.Id)))
                {
                    throw new RuleException("CHEQUE_CREDIT_SOURCE_REQUIRED", "L’excédent exige la facture d’origine entièrement créditée par sa correction. Aucun règlement enregistré. / يتطلب الفائض الفاتورة الأصلية المصححة بإشعار دائن كامل. لم يسجل أي تسديد.", 409);
                }

                // The new cheque payment is always booked on the source for the full original
                // amount.
                var payment = new Payment(Guid.NewGuid(), source.Id, root.AmountMinor, "Cheque", at, null, 0, null, null, null, false, false);
                await tx.AddPaymentAsync(payment, ct);
                createdRoots.Add(payment.Id);
                // A receipt is added only when a receipt number is returned.
                var receiptNumber = await ReceiptNumberAsync(tx, at, ct);
                if (receiptNumber is not null)
                    await tx.AddPaymentReceiptAsync(payment.Id, receiptNumber, at, ct);
                // Fault hooks mark points between writes.
                _faults.Hit("after-cheque-representation-receipt");

                Guid? allocationPaymentId = null;
                // A transfer is made only when the target differs and something is applied. The
                // source gets a negative CreditTransfer and the target a matching positive one,
                // whose id becomes the allocation payment id.
                if (source.Id != target.Id && applied > 0)
                {
                    var transfer = new DocumentPaymentTransfer(Guid.NewGuid(), source.Id, target.Id, Guid.NewGuid(), Guid.NewGuid(), applied,
                        [new SettlementPart(payment.Id, "Cheque", applied)], at, scope.UserId);
                    allocationPaymentId = transfer.InPaymentId;
                    await tx.AddDocumentTransferAsync(transfer, ct);
                    await tx.AddPaymentAsync(new Payment(transfer.OutPaymentId, source.Id, -applied, "CreditTransfer", at, null, 0, null, null, null, false, false), ct);
                    await tx.AddPaymentAsync(new Payment(transfer.InPaymentId, target.Id, applied, "CreditTransfer", at, null, 0, null, null, null, false, false), ct);
                }
                _faults.Hit("after-cheque-representation-allocation");

                lines.Add(new ChequeRepresentationLine(source.Id, root.Id, payment.Id, target.Id, target.Number, root.AmountMinor, applied, credit, allocationPaymentId));
                receipts.Add(new CustomerPaymentAllocation(payment.Id, source.Id, source.Number, root.AmountMinor, 0, 0));
                // Checked sums throw OverflowException instead of wrapping.
                total = checked(total + root.AmountMinor);
                creditTotal = checked(creditTotal + credit);
                // Only targets with a positive applied amount enter actual, matching the rule that
                // expected allocations must be positive.
                if (applied > 0)
                    actual[target.Id] = checked(actual.GetValueOrDefault(target.Id) + applied);
            }

            // Totals are compared only after all writes. For example, an expected total of 10000
            // against an actual 12000 throws, and any expected sale missing from actual compares
            // as 0.
            if (total != request.ExpectedAmountMinor || actual.Count != request.ExpectedAllocations.Count
                || request.ExpectedAllocations.Any(a => actual.GetValueOrDefault(a.SaleId) != a.AmountMinor))
                throw ChequeRepresentationChanged();

            // Each target's due amount is recomputed after the new payments and transfers are in
            // place.
            var affected = new List<ChequePaymentSuccessor>();
            foreach (var group in lines.GroupBy(l => l.TargetId))
            {
                var sale = await tx.SaleAsync(group.Key, false, ct);
                var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                var credits = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
                affected.Add(new ChequePaymentSuccessor(sale.Id, sale.Number, sale.CustomerId,
                    group.Sum(l => l.AppliedMinor), CustomerCreditRules.Due(sale, paid, credits)));
            }

            var value = new CustomerChequeRepresentation(commandId, total, creditTotal, receipts, affected, lines, at, scope.UserId, reference, null);
            // The representation record is written last, after every payment, receipt and transfer
            // for the request.
            await tx.AddChequeRepresentationAsync(value, ct);
            _faults.Hit("after-cheque-representation-record");
            return (value, commandId);
        }, ct);
    }
}
