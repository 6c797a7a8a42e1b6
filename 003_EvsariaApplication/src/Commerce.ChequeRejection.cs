/*
 * Rejects a customer's cheque: it checks the cheque payments named in the request, optionally
 * records the bank return transfer, reverses each payment and reports the last same-customer
 * invoice each one now leaves owing. RecallChequeAllocationsAsync walks, breadth first and under
 * per-sale locks, every document transfer that carries a fragment of one cheque payment, then
 * undoes those allocations in reverse order with paired internal CreditTransfer payments.
 * ChequePaymentSuccessorsCoreAsync follows invoice correction links to the chain's last
 * replacement and caps the cheque amount by what that invoice still owes. The file also holds
 * document date and number issuing and the sales document correction command, which reads, plans
 * and checks a chain before correcting it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Evsaria.Core;
using static Evsaria.Core.Rules;
namespace Evsaria.Application;
public sealed partial class Commerce
{
    /// <summary>
    /// Runs in two phases: the walk only reads and locks, and writes begin only in the reversal
    /// loop. The walk refuses the whole recall if any reached sale is unposted, belongs to another
    /// customer, or carries refunds, a schedule or refund payments.
    /// </summary>
    async Task RecallChequeAllocationsAsync(IUnitOfWork tx, Scope scope, Sale root,
        Payment payment, string reason, CancellationToken ct)
    {
        // External financing (cash, transfer, card, legacy/non-cheque) remains
        // reversible. Any disbursed cheque allocation invokes the exact
        // allocation-bound path below.
        if (!(await tx.DocumentTransfersAsync(root.Id, ct)).Any(x => x.SourceId == root.Id && x.Parts.Any(p =>
            p.Kind == "Cheque" && p.PaymentId == payment.Id)))
        {
            // No outgoing transfer from the root carries a Cheque part of this payment, so there
            // is nothing to recall and nothing is written.
            return;
        }

        // The root's reversals are read once and serve both the ledger check and the refusal of a
        // payment already reversed on the root.
        var rootReversals = await tx.CustomerPaymentReversalsAsync(root.Id, ct);
        PaymentReversalRules.ValidateLedger(root, await tx.PaymentsAsync(root.Id, ct), rootReversals);
        if (rootReversals.Any(x => x.PaymentId == payment.Id))
        {
            throw new RuleException("PAYMENT_REVERSED",
                "Ce règlement est déjà corrigé. / هذا التسديد مصحح من قبل.", 409);
        }

        // Breadth-first queue of sales still to visit; nodes holds the sales already visited, and
        // edges records the cheque-carrying transfers in discovery order.
        var todo = new Queue<Guid>();
        todo.Enqueue(root.Id);
        var nodes = new HashSet<Guid>();
        var edges = new List<DocumentPaymentTransfer>();
        while (todo.Count > 0)
        {
            var id = todo.Dequeue();
            // A sale reached twice, through a cycle or through two edges to the same target,
            // aborts the recall instead of having its fragment reversed twice.
            if (!nodes.Add(id)) throw ChequeRecallRefused(); // no cycle/double visit
            // HaLinksMax bounds how many distinct sales one recall may touch, so a long or
            // fanned-out graph is refused instead of being walked in full.
            if (nodes.Count > HaLinksMax) throw ChequeRecallRefused();
            // The lock is taken before the sale is read, and in visiting order, so the reversal
            // loop later works on sales this command already holds.
            await tx.LockAsync("sale:" + id, ct);
            var sale = await tx.SaleAsync(id, true, ct) ?? throw ChequeRecallRefused();
            // Commercial corrections never retarget payments. Their credit lines
            // may later be used in another invoice, but the transferred root
            // invoice remains the document that carries the cheque settlement.
            // Recursing into a cross-customer successor could therefore credit
            // the wrong customer account or unrelated same-customer documents
            // after an ordinary correction. Fail closed at the boundary.
            if (sale.Status != "Posted" || sale.CustomerId != root.CustomerId)
            {
                throw ChequeRecallRefused();
            }
            // A successor that has refunded money or moved the debt onto a schedule can no longer
            // give the fragment back, so the recall stops here.
            if ((await tx.CustomerRefundsAsync(id, ct)).Count > 0
                || await tx.CustomerScheduleAsync(id, ct) is not null)
            {
                throw ChequeRecallRefused();
            }
            if ((await tx.PaymentsAsync(id, ct)).Any(x => x.Kind is "Refund" or "CreditRefund"))
            {
                throw ChequeRecallRefused();
            }
            // The edges out of this node that carry a fragment of the cheque.
            foreach (var e in (await tx.DocumentTransfersAsync(id, ct)).Where(x => x.SourceId == id
                && x.Parts.Any(p => p.Kind == "Cheque" && p.PaymentId == payment.Id)))
            {
                edges.Add(e);
                // Targets are queued without being checked; a duplicate is caught when it is
                // dequeued.
                todo.Enqueue(e.TargetId);
            }
        }

        // Edges are undone in reverse discovery order, farthest from the root first, so each
        // edge's In payment lands on its source before the edge into that source is checked. For
        // root→A→B, A→B is reversed before root→A.
        foreach (var edge in edges.AsEnumerable().Reverse())
        {
            var original = edge.Parts.Where(p => p.Kind == "Cheque" && p.PaymentId == payment.Id)
                .Sum(p => p.AmountMinor);
            var reversed = (await tx.DocumentTransferReversalsAsync(edge.TargetId, ct))
                .Where(r => r.TransferId == edge.Id && r.RootPaymentId == payment.Id)
                .Sum(r => r.AmountMinor);
            // Outstanding amount is the edge's cheque fragment minus earlier reversals of the same
            // edge and payment; e.g. 5000 sent and 2000 already reversed gives 3000. Zero means
            // fully reversed, as on a retry, and is skipped; a negative value means the ledger
            // over-reversed it and refuses. checked throws on overflow.
            var amount = checked(original - reversed);
            if (amount < 0) throw ChequeRecallRefused();
            if (amount == 0) continue;
            // The installation check runs only when an edge still has something to reverse, so a
            // fully reversed graph needs no reversal table.
            if (!await tx.DocumentTransferReversalsReadyAsync(ct))
            {
                throw new RuleException("DOCUMENT_TRANSFERS_NOT_INSTALLED",
                    "L’annulation des réaffectations n’est pas installée. / إلغاء إعادة التخصيص غير مثبت.",
                    409);
            }
            // The target node was locked in the same busy-safe order above; this
            // is a fresh read of the successor-local ledger under that lock.
            var sale = await tx.SaleAsync(edge.TargetId, true, ct);
            // Payments and reversals are re-read after earlier loop iterations may have added
            // CreditTransfer lines to this sale.
            var payments = await tx.PaymentsAsync(sale.Id, ct);
            var reversals = await tx.CustomerPaymentReversalsAsync(sale.Id, ct);
            PaymentReversalRules.ValidateLedger(sale, payments, reversals);
            // What the target can still give back is its available cheque fragments for this same
            // root payment; it must cover the whole outstanding amount.
            var available = DocumentPaymentRules.Available(payments, reversals)
                .Where(p => p.Kind == "Cheque" && p.PaymentId == payment.Id)
                .Sum(p => p.AmountMinor);
            // The successor can never reduce its receivable. If its own allocation
            // is already spent or rescheduled, the root cheque may plainly say so.
            if (available < amount) throw ChequeRecallRefused();
            // The reversal records the edge, the root payment, two fresh payment ids it exposes as
            // OutPaymentId and InPaymentId, the amount and the bounded reason text.
            var used = new SettlementPart[] { new(payment.Id, "Cheque", amount) };
            var at = _timeProvider.GetUtcNow();
            var reversal = new DocumentPaymentTransferReversal(
                Guid.NewGuid(), edge.Id, payment.Id, Guid.NewGuid(), Guid.NewGuid(),
                amount, used, at, scope.UserId, Text(reason, "Motif", 240));
            await tx.AddDocumentTransferReversalAsync(reversal, ct);
            // These are internal cancellation accounting lines, never new external
            // cash. They must not enter cash/deposit totals.
            await tx.AddPaymentAsync(new Payment(reversal.OutPaymentId, edge.TargetId, -amount,
                "CreditTransfer", at), ct);
            // The two CreditTransfer lines net to zero: -amount leaves the edge's target and
            // +amount returns to its source.
            await tx.AddPaymentAsync(new Payment(reversal.InPaymentId, edge.SourceId, amount,
                "CreditTransfer", at), ct);
            await tx.AuditAsync("document.payment.reallocation-reversed", reversal.Id, ct);
            // Fault injection point reached after each edge's reversal has been written.
            _faults.Hit("after-cheque-allocation-reversal");
        }
    }

    /// <summary>
    /// Every refused recall condition shares this 409 code; its message states that no balance or
    /// account changed.
    /// </summary>
    static RuleException ChequeRecallRefused() => new("CHEQUE_ALLOCATION_SPENT",
        "Ce chèque finance des fonds déjà remboursés, utilisés ou rééchelonnés. Le rejet n’a pas été enregistré ; aucun solde ni compte n’a changé. / يمول هذا الصك مبالغ مستردة أو مستعملة أو مجدولة من جديد. لم يسجل الرفض ولم يتغير أي رصيد أو حساب.",
        409);

    /// <summary>
    /// A bank return demands CashManage before the command starts; the command itself requires
    /// PaymentEdit and is keyed by commandId.
    /// </summary>
    public Task<CustomerChequeRejection> RejectCustomerChequeAsync(Scope scope, Guid commandId,
        RejectCustomerCheque? request, CancellationToken ct = default)
    {
        if (request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        if (request.BankReturn is not null) scope.Demand(Permission.CashManage);
        return ExecuteAsync(scope, Permission.PaymentEdit, commandId, "customer.cheque.rejected", request,
            async tx =>
            {
                var targets = request.Payments ?? [];
                // && binds tighter than ||, so the request is refused when it has more than 100
                // targets, has no target and no bank return, or repeats a target. An empty target
                // list with a bank return is accepted.
                if (targets.Count > 100 || targets.Count == 0 && request.BankReturn is null
                    || targets.Distinct().Count() != targets.Count)
                {
                    throw new RuleException("INVALID_REQUEST",
                        "Règlements du chèque invalides. / تسديدات الصك غير صالحة.", 422);
                }

                // A cheque's origin bank account is immutable. This lets the
                // one-step rejection distinguish a mistaken bank-to-bank return
                // from a new cashier error while still rejecting conflicting
                // targets or an account changed by an earlier command/retry.
                var reason = Text(request.Reason, "Motif", 240);
                // Sum of the named cheque payments in minor units, used only to match a bank
                // return's amount.
                long total = 0L;
                foreach (var pending in targets)
                {
                    var pendingPayments = await tx.PaymentsAsync(pending.SaleId, ct);
                    var pendingRoot = pendingPayments.SingleOrDefault(x => x.Id == pending.PaymentId);
                    if (pendingRoot is null || pendingRoot.Kind != "Cheque")
                    {
                        throw new RuleException("PAYMENT_NOT_CHEQUE",
                            "Le règlement d’origine doit être un chèque. / التسديد الأصلي يجب أن يكون صكا.", 409);
                    }
                    total = checked(total + pendingRoot.AmountMinor);
                    // With a bank return, every target must report an origin account, and it must
                    // equal the return's ToAccountId; otherwise the command stops with
                    // ChequeAccountChanged. Without one, the returned id is not used here.
                    var changedOriginAccountId =
                        await RequireStableChequeAccountAsync(tx, pendingRoot,
                            request.ExpectedChequeAccountId, ct);
                    if (request.BankReturn is { } cheque
                        && (changedOriginAccountId is not Guid originId || cheque.ToAccountId != originId))
                    {
                        throw ChequeAccountChanged();
                    }
                }

                // With targets, the bank amount must equal their total; with none, any amount
                // passes. The transfer is recorded before any payment is reversed.
                if (request.BankReturn is { } bank)
                {
                    scope.Demand(Permission.CashManage);
                    // A returned bank transfer must represent exactly the same
                    // amount as every cheque payment being reversed. An unrelated
                    // valid transfer may not be attached to this command.
                    if (targets.Count > 0 && bank.AmountMinor != total)
                    {
                        throw new RuleException("CHEQUE_AMOUNT_MISMATCH",
                            "Le montant bancaire ne correspond pas aux règlements du chèque. / المبلغ البنكي لا يطابق تسديدات الصك.",
                            409);
                    }
                    await AddInternalTransferCoreAsync(tx, scope, bank, ct);
                    _faults.Hit("after-cheque-bank-return");
                }

                // Each target is reversed through the ordinary reversal path with the same reason
                // text, in request order.
                var results = new List<CustomerPaymentReversal>();
                foreach (var target in targets)
                {
                    results.Add(await ReverseCustomerPaymentCoreAsync(tx, scope,
                        new ReverseCustomerPayment(target.SaleId, target.PaymentId, reason), ct));
                    _faults.Hit("after-cheque-payment-reversal");
                }

                // Successors are read after every reversal, so their dues reflect the reversed
                // payments.
                var affected = new List<ChequePaymentSuccessor>();
                foreach (var target in targets)
                {
                    affected.AddRange(await ChequePaymentSuccessorsCoreAsync(tx,
                        target.SaleId, target.PaymentId, ct));
                }
                // Successors found through several payments are merged per sale and capped at that
                // sale's due; e.g. 3000 and 4000 against a due of 5000 report 5000.
                var consolidated = affected.GroupBy(x => x.SaleId).Select(g =>
                    g.First() with { AmountMinor = Math.Min(g.Sum(x => x.AmountMinor),
                    g.First().DueMinor) }).ToArray();
                // The rejection result is paired with commandId for the command's own record.
                return (new CustomerChequeRejection(results, request.BankReturn?.Id, consolidated),
                    commandId);
            }, ct);
    }

    /// <summary>
    /// Read-only query over a read transaction; it still requires PaymentEdit.
    /// </summary>
    public async Task<IReadOnlyList<ChequePaymentSuccessor>> ChequePaymentSuccessorsAsync(
        Scope scope, Guid saleId, Guid paymentId, CancellationToken ct = default)
    {
        scope.Demand(Permission.PaymentEdit);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await ChequePaymentSuccessorsCoreAsync(tx, saleId, paymentId, ct);
    }

    /// <summary>
    /// The root must be a known sale and the payment a Cheque on it; either missing gives 404.
    /// </summary>
    async Task<IReadOnlyList<ChequePaymentSuccessor>> ChequePaymentSuccessorsCoreAsync(
        IUnitOfWork tx, Guid saleId, Guid paymentId, CancellationToken ct)
    {
        var root = await tx.SaleAsync(saleId, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        var payment = (await tx.PaymentsAsync(saleId, ct)).SingleOrDefault(p =>
            p.Id == paymentId && p.Kind == "Cheque")
            ?? throw new RuleException("NOT_FOUND",
                "Règlement par chèque introuvable. / التسديد بالصك غير موجود.", 404);
        var seen = new HashSet<Guid>();
        // A head-only correction link must not make a completed same-customer
        // successor owe its full old line. Each successor must verify its current
        // payment funds and obligation separately.
        var current = root;
        // Each step follows the single outgoing "Invoice" correction of the current sale;
        // SingleOrDefault throws if there are several. A repeated sale, more than HaLinksMax
        // links, a missing replacement or another customer refuses.
        do
        {
            if (!seen.Add(current.Id) || seen.Count > HaLinksMax) throw ChequeRecallRefused();
            var outgoing = (await tx.DocumentCorrectionsAsync(current.Id, ct))
                .SingleOrDefault(x => x.SourceId == current.Id && x.Kind == "Invoice");
            if (outgoing is null) break;
            current = await tx.SaleAsync(outgoing.ReplacementId, false, ct) ?? throw ChequeRecallRefused();
            if (current.CustomerId != root.CustomerId) throw ChequeRecallRefused();
        } while (true);

        // The due is taken from the chain's last sale, over all its payments and active credits;
        // the reported amount is the cheque amount capped by it, e.g. cheque 8000 against due 5000
        // gives 5000.
        var successorPayments = await tx.PaymentsAsync(current.Id, ct);
        var paid = successorPayments.Sum(x => x.AmountMinor);
        var credited = (await tx.ActiveCustomerCreditsAsync(current.Id, ct)).Sum(x => x.TotalMinor);
        return [new ChequePaymentSuccessor(current.Id, current.Number, current.CustomerId,
            Math.Min(payment.AmountMinor, CustomerCreditRules.Due(current, paid, credited)),
            CustomerCreditRules.Due(current, paid, credited))];
    }
    /// <summary>
    /// Dates more than one minute ahead or before 2000 are refused. A date on today's Algiers
    /// calendar day becomes now, e.g. an issue dated this morning gets the current time; any
    /// earlier day keeps its given time.
    /// </summary>
    DateTimeOffset IssueDate(DocumentIssue? issue)
    {
        var now = _timeProvider.GetUtcNow();
        var date = issue?.Date ?? now;
        if (date > now.AddMinutes(1) || date.Year < 2000)
            throw new RuleException("INVALID_DOCUMENT_DATE",
                "Date de document invalide ou future. / تاريخ الوثيقة غير صالح أو مستقبلي.", 422);
        // Normal same-day transactions retain the precise completion time. A
        // retrospective document may legitimately carry its full original
        // date/time; always clamping retrospective edits to 12:00 would change
        // aging beyond the authorized day and misstate the audit trail.
        var local = date.ToOffset(CashDayRules.Algiers);
        var sameDay = now.ToOffset(CashDayRules.Algiers).Date == local.Date;
        return sameDay ? now : date;
    }
    /// <summary>
    /// For F, AC and BL the generator's number is the official one and is always returned; a manual
    /// number must match it exactly. Other kinds lock per kind and check against the numbers of
    /// quotes for DV, or of customer orders otherwise, excluding sameId.
    /// </summary>
    static async Task<string> IssueNumberAsync(IUnitOfWork tx, string kind, DocumentIssue? issue,
        Func<Task<string>> generate, CancellationToken ct, Guid? sameId = null)
    {
        var manual = !string.IsNullOrWhiteSpace(issue?.Number);
        var number = manual ? Text(issue!.Number, "Numéro", 80) : "";
        if (number.Any(char.IsControl))
            throw new RuleException("INVALID_NUMBER", "Numéro invalide. / رقم غير صالح.", 422);
        if (kind is "F" or "AC" or "BL")
        {
            var official = await generate();
            if (manual && number != official)
            {
                throw new RuleException("NUMBER_SEQUENCE",
                    $"Le prochain numéro officiel est {official}. Réglez la numérotation avant émission. / الرقم الرسمي الموالي هو {official}. اضبط الترقيم قبل الإصدار.", 409);
            }
            return official;
        }
        await tx.LockAsync("commercial-number:" + kind, ct);
        var used = kind == "DV" ? (await tx.QuotesAsync(ct)).Where(x => x.Id != sameId)
            .Select(x => x.Number).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : (await tx.CustomerOrdersAsync(ct)).Where(x => x.Id != sameId).Select(x => x.Number)
              .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without a manual number, up to 1000 generated numbers are tried, and each collision is
        // audited before the next try.
        if (!manual)
        {
            for (var i = 0; i < 1000; i++)
            {
                var candidate = await generate();
                if (!used.Contains(candidate)) return candidate;
                await tx.AuditAsync("numbering.already-used:" + kind + ":" + candidate,
                    sameId ?? Guid.Empty, ct);
            }
            throw new RuleException("NUMBERING_EXHAUSTED",
                "Réglez le prochain numéro du document. / اضبط الرقم الموالي للوثيقة.", 409);
        }
        // Comparison ignores case, so a manual "dv-12" collides with an existing "DV-12".
        if (used.Contains(number))
        {
            throw new RuleException("DUPLICATE_DOCUMENT_NUMBER",
                "Ce numéro est déjà utilisé. / هذا الرقم مستعمل من قبل.", 409);
        }
        return number;
    }

    // A sales document is corrected through the linked chain correction (Commerce.SalesChainEdits, Commerce.Chains):
    // the chain is read and planned inside the command, the caller's expected version, total and paid
    // amount stand for the snapshot it saw, and the replacement, credit note and reallocation of the
    // source document are what the answer reports.
    public Task<SalesDocumentCorrection> CorrectSalesDocumentAsync(Scope scope, Guid commandId,
        CorrectSalesDocument? request, CancellationToken ct = default)
    {
        // A missing request or document is refused with 400, and read rights are checked before
        // the command starts; invoices also need PaymentEdit.
        if (request is null || request.Document is null)
            throw new RuleException("INVALID_REQUEST", "Correction requise. / التصحيح مطلوب.", 400);
        scope.Demand(Permission.StockRead);
        scope.Demand(Permission.PaymentRead);
        if (request.Kind == "Invoice") scope.Demand(Permission.PaymentEdit);
        var edit = new SalesChainEdit(request.Kind, request.SourceId, "", null, request.Document, Text(request.Reason, "Motif", 1000));
        ChainRights(scope, edit);
        return ExecuteAsync(scope, Permission.SaleWrite, commandId, "sales.document.corrected", request, async tx =>
        {
            // A recap graph takes precedence; its order group is the one containing the source
            // document, falling back to the first group when none matches.
            var recap = await RecapChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct);
            var graph = recap is null ? await ChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct)
                : recap.Orders.FirstOrDefault(g => g.Order?.Id == request.SourceId || g.Deliveries.Any(d => d.Id == request.SourceId)
                    || g.Invoices.Any(i => i.Id == request.SourceId)) ?? recap.Orders.FirstOrDefault();
            // The version the caller saw is the quote's for a quote, else the chain's order's.
            if ((request.Kind == "Quote" ? graph?.Quote?.Version : graph?.Order?.Version) != request.ExpectedVersion) throw ChainChanged();
            // The snapshot comes from the recap when present, and only the non-recap path carries
            // the quote id into the edit.
            edit = edit with { Snapshot = recap?.Snapshot ?? graph!.Snapshot, QuoteId = recap is null ? graph!.Quote?.Id : null };
            var plan = recap is null ? await ChainPlanAsync(tx, scope, graph!, edit, ct)
                : (await BuildRecapChainAsync(tx, scope, recap, edit, ct)).Plan;
            // The source must appear among the planned changes, and the caller's expected total
            // and paid amount, when given, must match its planned before-values.
            var source = plan.Changes.FirstOrDefault(c => c.Id == request.SourceId) ?? throw ChainChanged();
            if (request.ExpectedTotalMinor is { } total && total != source.BeforeMinor) throw ChainChanged();
            if (request.ExpectedPaidMinor is { } paid && paid != source.PaidMinor) throw ChainChanged();
            // The edit passed to the core carries the hash of the plan just checked.
            edit = edit with { PlanHash = plan.PlanHash };
            var chain = recap is null ? await CorrectSalesChainCoreAsync(tx, scope, commandId, edit, ct)
                : await CorrectRecapChainCoreAsync(tx, scope, commandId, edit, recap, ct);
            // Delivery and invoice links are narrowed to the source only when the request is of
            // that kind; an InvoiceClosed link gives no replacement invoice but still supplies
            // credit note fields.
            DocumentCorrectionLink? Link(string kind) => chain.Links.FirstOrDefault(l => l.Kind == kind);
            var order = Link("Order");
            var delivery = chain.Links.FirstOrDefault(l => l.Kind == "Delivery" && (request.Kind != "Delivery" || l.SourceId == request.SourceId));
            var invoice = chain.Links.FirstOrDefault(l => l.Kind is "Invoice" or "InvoiceClosed" && (request.Kind != "Invoice" || l.SourceId == request.SourceId));
            var own = chain.Links.FirstOrDefault(l => l.SourceId == request.SourceId);
            // The credit note, the reallocated amount and the remaining credit are read from the invoice's link together.
            var document = new SalesDocumentResult(request.Kind, order?.ReplacementId ?? chain.OrderId, order?.ReplacementNumber ?? "",
                delivery?.ReplacementId, delivery?.ReplacementNumber, invoice?.Kind == "Invoice" ? invoice.ReplacementId : null,
                invoice?.Kind == "Invoice" ? invoice.ReplacementNumber : null, Link("Quote")?.ReplacementId ?? chain.QuoteId);
            // Reallocated and remaining credit come from the invoice link, else the source's own
            // link, else the plan; the second tuple element is the chain id.
            return (new SalesDocumentCorrection(document, request.SourceId, own?.SourceNumber ?? chain.SourceNumber, invoice?.CreditId, invoice?.CreditNumber,
                (invoice ?? own)?.ReallocatedMinor ?? source.ReallocatedMinor, (invoice ?? own)?.RemainingCreditMinor ?? 0), chain.Id);
        }, ct);
    }

    /// <summary>
    /// Builds a 409 error whose message joins the French and Arabic texts with " / ".
    /// </summary>
    static RuleException CorrectionPath(string fr, string ar) =>
        new("CORRECTION_DEDICATED_PATH", fr + " / " + ar, 409);
}
