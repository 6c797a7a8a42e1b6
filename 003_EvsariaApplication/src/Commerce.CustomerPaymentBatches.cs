/*
 * Records one customer payment spread over several of that customer's sales and reads the
 * resulting documents back. The batch command locks the customer, then each sale in Id order, and
 * rebuilds every sale's due from its payments and active credits. It validates all allocations
 * before anything is written, then computes stamp duty and a receipt number, and stores the batch,
 * one payment per allocation and any stamp rows. The read methods rebuild receipts, a sale's
 * payment list with its stamp share, and the account balances, using the same CustomerCreditRules
 * calls as the batch. A schedule command uses the same paid and credit inputs to build a per-sale
 * schedule.
 */
using Evsaria.Core;
using static Evsaria.Core.Rules;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Runs inside ExecuteAsync under the command id and returns the built batch, paired with its
    /// Id, from the callback.
    /// </summary>
    public async Task<CustomerPaymentBatch> ReceiveCustomerPaymentBatchAsync(
        Scope scope,
        Guid commandId,
        ReceiveCustomerPaymentBatch request,
        CancellationToken ct = default)
    {
        return await ExecuteAsync<CustomerPaymentBatch>(scope, Permission.SalesPosting, commandId,
            "customer.payment-batch", request,
            async tx =>
            {
                // Validation runs before any lock or read, and its returned total becomes the
                // batch amount rather than a sum taken here.
                long total = CustomerPaymentBatchRules.Validate(request);
                // The customer lock is taken before any sale lock, so every batch for this
                // customer locks in the same order: customer first, then sales.
                await tx.LockAsync("customer-receivables:" + request.CustomerId, ct);

                Customer customer = await tx.CustomerAsync(request.CustomerId, ct)
                   ?? throw new RuleException("CUSTOMER_NOT_FOUND",
                        "Client introuvable. / الزبون غير موجود.", 404);

                IReadOnlyList<Sale> customerSales = await tx.CustomerSalesAsync(customer.Id, ct);
                // Sorting by Id gives a fixed lock order, so two commands touching overlapping
                // sales request their locks in the same sequence.
                Sale[] candidates = customerSales.OrderBy(x => x.Id).ToArray();
                foreach (Sale candidate in candidates)
                    await tx.LockAsync("sale:" + candidate.Id, ct);

                var sales = new Dictionary<Guid, Sale>();
                var receivables = new Dictionary<Guid, Receivable>();
                foreach (Sale candidate in candidates)
                {
                    // Each sale is read again after its lock, so the values used below come from
                    // under the lock and not from the unlocked list. A sale that disappeared in
                    // between fails the whole batch.
                    Sale sale = await tx.SaleAsync(candidate.Id, true, ct)
                     ?? throw new RuleException("NOT_FOUND",
                            "Une vente du compte client est introuvable. / أحد مبيعات حساب الزبون غير موجود.", 404);
                    sales.Add(sale.Id, sale);
                    IReadOnlyList<Payment> payments = await tx.PaymentsAsync(sale.Id, ct);
                    long paid = payments.Sum(x => x.AmountMinor);
                    IReadOnlyList<CustomerCredit> credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
                    long creditMinor = credits.Sum(x => x.TotalMinor);
                    // Paid is the plain sum of stored payments, while due and refundable come from
                    // CustomerCreditRules with the sum of active credits, as in
                    // CustomerAccountAsync.
                    receivables.Add(sale.Id, new Receivable(
                        sale.Id, sale.Number, sale.Totals.TotalMinor, paid,
                        CustomerCreditRules.Due(sale, paid, creditMinor), sale.Status,
                        creditMinor, CustomerCreditRules.Refundable(sale, paid, creditMinor), sale.PostedAt));
                }

                // Sums the due of every sale of the customer, not only the ones named in the
                // request.
                long dueBefore = receivables.Values.Sum(x => x.DueMinor);

                // This loop only checks and writes nothing, so one bad allocation rejects the
                // whole request before any payment exists.
                foreach (CustomerPaymentAllocationRequest allocation in request.Allocations)
                {
                    // An allocation for a sale outside this customer's list, or owned by another
                    // customer, is reported as not found.
                    if (!sales.TryGetValue(allocation.SaleId, out Sale? sale)
                        || sale.CustomerId != customer.Id)
                        throw new RuleException("NOT_FOUND",
                            "Vente introuvable pour ce client. / البيع غير موجود لهذا الزبون.", 404);

                    Receivable current = receivables[sale.Id];
                    if (current.Status != "Posted")
                        throw new RuleException("SALE_CLOSED",
                            "Une vente sélectionnée est annulée. / أحد المبيعات المختارة ملغى.", 409);
                    // The expected due is optional, and a null value skips this check. If a client
                    // saw 5000 due but the stored due is now 3000, the request fails with 409
                    // instead of paying against a stale balance.
                    if (allocation.ExpectedDueMinor is long expected && expected != current.DueMinor)
                        throw new RuleException("PAYMENT_BALANCE_CHANGED",
                            "Le reste dû a changé depuis l’ouverture du règlement. Actualisez puis vérifiez le montant. / تغير المبلغ المتبقي منذ فتح التسديد. حدّث ثم تحقق من المبلغ.", 409);
                    // An amount equal to the due is accepted and brings that sale to zero; only
                    // amounts above it are refused.
                    if (allocation.AmountMinor > current.DueMinor)
                        throw new RuleException("OVERPAYMENT",
                            "Une affectation dépasse le reste dû de sa vente. / أحد التوزيعات يتجاوز المبلغ المتبقي لبيعه.", 409);
                }

                // A single timestamp is shared by every payment, the batch, the stamp rows and the
                // receipt year.
                DateTimeOffset at = _timeProvider.GetUtcNow();
                var allocations = new List<CustomerPaymentAllocation>();
                foreach (CustomerPaymentAllocationRequest item in request.Allocations)
                {
                    Receivable current = receivables[item.SaleId];
                    // This Payment only supplies a new Id; the stored payment is built again from
                    // the allocation further down with that same Id.
                    var payment = new Payment(
                        Guid.NewGuid(), current.SaleId, item.AmountMinor, request.Method,
                        at, commandId);
                    // Each allocation records the due before and after. For example, a due of
                    // 10000 with an allocation of 4000 gives 10000 and 6000.
                    allocations.Add(new CustomerPaymentAllocation(
                        payment.Id, current.SaleId, current.Number, item.AmountMinor,
                        current.DueMinor, current.DueMinor - item.AmountMinor));
                    // The snapshot is updated so the after-sum and the open list below reflect
                    // this batch; checked makes an overflowing paid total throw.
                    receivables[current.SaleId] = current with
                    {
                        PaidMinor = checked(current.PaidMinor + item.AmountMinor),
                        DueMinor = current.DueMinor - item.AmountMinor
                    };
                }

                // Same sum as the before-total, taken after the in-memory updates, so the
                // difference equals the allocated amounts.
                long dueAfter = receivables.Values.Sum(x => x.DueMinor);
                // The open list keeps only Posted sales that still owe something, ordered by
                // posting time and then by number with ordinal comparison.
                var batch = new CustomerPaymentBatch(commandId, customer.Id, customer.Code, customer.Name,
                    total, request.Method, at, dueBefore, dueAfter, allocations,
                    receivables.Values.Where(x => x.Status == "Posted" && x.DueMinor > 0)
                        .OrderBy(x => x.PostedAt).ThenBy(x => x.Number, StringComparer.Ordinal)
                        .ToArray());

                // Droit de timbre sur chaque part (cumul des règlements
                // encaissés plus tôt sur la vente). Calculé AVANT les écritures.
                (bool pm, bool tmp) policy = await StampPolicyAsync(tx, ct);
                // Both maps are keyed by payment Id; the second holds the StampVersion of the
                // fiscal context used for that payment's stamp.
                var stamps = new Dictionary<Guid, long>();
                var stampScale = new Dictionary<Guid, string>();
                foreach (CustomerPaymentAllocation allocation in allocations)
                {
                    // Whether stamp duty applies is decided per allocation from its sale and the
                    // request method. Only the first element of the cumulative result is kept as
                    // the stamp amount.
                    if ((await StampAppliesAsync(tx, policy, sales[allocation.SaleId], request.Method, ct)))
                    {
                        (long t, long _, _, Evsaria.Core.FiscalContext ctx) =
                            await CumulativeStampAsync(tx, sales[allocation.SaleId], allocation.AmountMinor, ct);
                        stamps[allocation.PaymentId] = t;
                        stampScale[allocation.PaymentId] = ctx.StampVersion;
                    }
                }
                // When the caller sends the previewed stamp total, it must equal the computed sum.
                // For example, a preview of 300 against a computed 450 fails with 409.
                if (request.ExpectedStampDutyMinor is long expectedStamp
                    && expectedStamp != stamps.Values.Sum())
                    throw new RuleException("PAYMENT_PREVIEW_CHANGED",
                        "Le droit de timbre a changé depuis l’aperçu. Actualisez puis vérifiez le total à recevoir. / تغير حق الطابع منذ المعاينة. حدّث ثم تحقق من المجموع المستلم.", 409);
                // StampDutyMinor is set on the batch only when the sum is positive; otherwise it
                // keeps its default.
                if (stamps.Values.Sum() > 0)
                    batch = batch with { StampDutyMinor = stamps.Values.Sum() };

                // Référence libre du règlement (optionnelle, ≤ 80).
                if (!string.IsNullOrWhiteSpace(request.Reference))
                    batch = batch with { Reference = Rules.Text(request.Reference!, "Référence du règlement", 80) };

                // v1.10.28 : numéro RGL-<an>-<n>.
                string? receiptNumber = await ReceiptNumberAsync(tx, at, ct);
                // A null result leaves the batch Number unset, which the receipt view later
                // replaces with a fallback label.
                if (receiptNumber is not null) batch = batch with { Number = receiptNumber };

                // The batch is added first, then each payment followed by its stamp row if one was
                // computed.
                await tx.AddCustomerPaymentBatchAsync(batch, ct);
                foreach (CustomerPaymentAllocation allocation in allocations)
                {
                    // Rebuilt with the allocation's PaymentId, so the stored payment and its stamp
                    // row share the Id recorded in the batch.
                    await tx.AddPaymentAsync(new Payment(
                        allocation.PaymentId, allocation.SaleId, allocation.AmountMinor,
                        request.Method, at, commandId), ct);
                    // Le timbre part en recette du mois.
                    if (stamps.TryGetValue(allocation.PaymentId, out long t))
                        await tx.AddStampDutyAsync(new StampDuty(Guid.NewGuid(), allocation.SaleId,
                            allocation.PaymentId, at, allocation.AmountMinor, t, "Payment", stampScale[allocation.PaymentId]), ct);
                }
                // Only cash batches go through the cash ceiling, with the sum of allocations and
                // the joined sale numbers; it runs after the rows are added, inside the same unit
                // of work.
                if (request.Method == "Cash")
                    await CashCeilingAsync(tx, scope, allocations.Sum(a => a.AmountMinor), "Règlement client",
                        string.Join(", ", allocations.Select(a => a.SaleNumber)), customer.Name, ct);
                _faults.Hit("after-customer-payment-batch");
                // The batch is the result, and its Id is handed back to ExecuteAsync alongside it.
                return (batch, batch.Id);
            }, ct);
    }

    /// <summary>v1.10.28 : numéro d’un bon de règlement, RGL-&lt;an&gt;-&lt;n&gt;
    /// d’un compteur annuel. Null tant que les documents et contrôles fiscaux
    /// ne sont pas prêts.</summary>
    async Task<string?> ReceiptNumberAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
    {
        // The counter is consulted only when both checks pass, so no number is consumed while
        // either one is not ready; the second check is skipped when the first fails.
        if (!await tx.FiscalDocsReadyAsync(ct) || !await tx.FiscalControlsReadyAsync(ct)) return null;
        // The year comes from CashDayRules.Day applied to the timestamp rather than straight from
        // the UTC value.
        int year = CashDayRules.Day(at).Year;
        // Counter 42 in year Y gives "RGL-Y-000042"; D6 pads to six digits, and larger counters
        // are not cut.
        long n = await tx.NextDocCounterAsync("RGL", year, ct);
        return $"RGL-{year}-{n:D6}";
    }

    /// <summary>Bon de règlement global d’un versement client.</summary>
    public async Task<ReceiptView> BatchReceiptAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        // The permission check and the not-found error come from CustomerPaymentBatchAsync.
        CustomerPaymentBatch b = await CustomerPaymentBatchAsync(scope, id, ct);
        // v1.10.28 : bons <= v1.10.26 sans numéro -> repère de secours de la liste, honnêtement marqué.
        string number = b.Number ?? $"N° {b.Id.ToString("N")[..8].ToUpperInvariant()} (sans numéro : antérieur à 1.10.27)";
        return new ReceiptView(
            Number: number,
            At: b.At,
            CustomerName: b.CustomerName,
            CustomerCode: b.CustomerCode,
            Method: b.Method,
            Reference: b.Reference,
            AmountMinor: b.AmountMinor,
            StampMinor: b.StampDutyMinor,
            Allocations: [.. b.Allocations.Select(a => new ReceiptAllocation(a.SaleNumber, a.AmountMinor, a.DueAfterMinor))],
            DueBeforeMinor: b.CustomerDueBeforeMinor,
            DueAfterMinor: b.CustomerDueAfterMinor);
    }

    /// <summary>Bon de règlement d’un règlement unitaire d’une vente.</summary>
    public async Task<ReceiptView> PaymentReceiptAsync(Scope scope, Guid saleId, Guid paymentId,
        CancellationToken ct = default)
    {
        // Same permission as the batch command, checked before the read unit of work opens.
        scope.Demand(Permission.SalesPosting);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        Sale sale = await tx.SaleAsync(saleId, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        IReadOnlyList<Payment> pays = await tx.PaymentsAsync(sale.Id, ct);
        Payment p = pays.FirstOrDefault(x => x.Id == paymentId)
            ?? throw new RuleException("NOT_FOUND", "Règlement introuvable. / التسديد غير موجود.", 404);
        IReadOnlyList<StampDuty> stampDuties = await tx.StampDutiesAsync(sale.Id, ct);
        long stamp = stampDuties.Where(d => d.PaymentId == p.Id).Sum(d => d.AmountMinor);
        long creditMinor = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
        // Counts payments strictly earlier than p plus p itself; other payments with the same
        // timestamp are left out. With 1000 earlier and p of 2000, paidAfter is 3000.
        long paidAfter = pays.Where(x => x.At < p.At || (x.At == p.At && x.Id == p.Id)).Sum(x => x.AmountMinor);
        // The due is derived with the credits active now, not those active when the payment was
        // made.
        long dueAfter = CustomerCreditRules.Due(sale, paidAfter, creditMinor);
        // Code client : absent pour une vente sans client ou un client
        // supprimé -> nom seul.
        Customer? cu = sale.CustomerId is { } cid
            ? await tx.CustomerAsync(cid, ct)
            : null;
        string? code = cu is null ? null : cu.Code;
        // A stored receipt number wins; otherwise the label is built from the first eight hex
        // digits of the payment Id in upper case.
        string number = await tx.PaymentReceiptAsync(p.Id, ct)
            ?? $"N° {p.Id.ToString("N")[..8].ToUpperInvariant()} (sans numéro : antérieur à 1.10.27)";
        // A single-payment receipt has one allocation line and no customer-wide before and after
        // totals; the method shown is the payment's Kind.
        return new ReceiptView(
            Number: number,
            At: p.At,
            CustomerName: sale.CustomerName ?? "",
            CustomerCode: code,
            Method: p.Kind,
            Reference: null,
            AmountMinor: p.AmountMinor,
            StampMinor: stamp,
            Allocations: [new ReceiptAllocation(sale.Number, p.AmountMinor, dueAfter)],
            DueBeforeMinor: null,
            DueAfterMinor: null);
    }

    /// <summary>
    /// Shared read used by BatchReceiptAsync; a missing batch gives a 404.
    /// </summary>
    public async Task<CustomerPaymentBatch> CustomerPaymentBatchAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesPosting);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.CustomerPaymentBatchAsync(id, ct)
            ?? throw new RuleException("NOT_FOUND", "Bon de versement introuvable. / وصل التسديد غير موجود.", 404);
    }

    /// <summary>Règlements d’une vente, avec leur part de droit de timbre.</summary>
    public async Task<IReadOnlyList<Payment>> SalePaymentsAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesPosting);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // The sale lookup only confirms the sale exists before its payments are listed.
        if (await tx.SaleAsync(id, false, ct) is not { } sale)
            throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        IReadOnlyList<Payment> payments = await tx.PaymentsAsync(id, ct);
        // Part de droit de timbre de chaque règlement
        // (StampDuty porte le PaymentId).
        IReadOnlyList<StampDuty> stampDuties = await tx.StampDutiesAsync(id, ct);
        // Stamp rows without a PaymentId or with a zero amount are dropped, and the rest are
        // summed per payment.
        var stamps = stampDuties.Where(x => x.PaymentId is not null && x.AmountMinor > 0)
            .GroupBy(x => x.PaymentId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.AmountMinor));
        // With no stamp shares the payment list is returned as read; otherwise each matching
        // payment is copied with its StampDutyMinor.
        return stamps.Count == 0 ? payments
            : [.. payments.Select(p => stamps.TryGetValue(p.Id, out long t)
                ? p with { StampDutyMinor = t } : p)];
    }

    /// <summary>
    /// Compte client d’encours, en lecture seule : les ventes du client sont
    /// relues et le reste dû de chacune est CALCULÉ par les mêmes
    /// CustomerCreditRules que l’encaissement.
    /// </summary>
    public async Task<CustomerAccount> CustomerAccountAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesPosting);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        Customer customer = await tx.CustomerAsync(id, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        var rows = new List<Receivable>();
        IReadOnlyList<Sale> sales = await tx.CustomerSalesAsync(id, ct);
        _faults.Hit("after-customer-account-snapshot");
        // Same Id order and the same rule calls as the batch, so the dues shown here match those
        // the batch checks allocations against.
        foreach (Sale sale in sales.OrderBy(s => s.Id))
        {
            IReadOnlyList<Payment> payments = await tx.PaymentsAsync(sale.Id, ct);
            long paid = payments.Sum(p => p.AmountMinor);
            IReadOnlyList<CustomerCredit> credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            long creditMinor = credits.Sum(c => c.TotalMinor);
            rows.Add(new Receivable(
                sale.Id, sale.Number, sale.Totals.TotalMinor, paid,
                CustomerCreditRules.Due(sale, paid, creditMinor), sale.Status,
                creditMinor, CustomerCreditRules.Refundable(sale, paid, creditMinor), sale.PostedAt));
        }
        // Both totals sum every row, whatever the sale's status.
        return new CustomerAccount(customer, rows,
            rows.Sum(r => r.DueMinor), rows.Sum(r => r.RefundableMinor));
    }

    /// <summary>Échéancier client sur le même reste dû que l’encaissement
    /// (CustomerScheduleRules).</summary>
    public async Task<CustomerSchedule> CreateCustomerScheduleAsync(Scope scope, Guid commandId,
        CreateCustomerSchedule request, CancellationToken ct = default)
    {
        return await ExecuteAsync<CustomerSchedule>(scope, Permission.SalesPosting, commandId,
            "customer.schedule.created", request,
            async tx =>
            {
                // The sale lock is taken before reading the sale, so the existing-schedule check
                // and the insert happen under it.
                await tx.LockAsync("sale:" + request.SaleId, ct);
                Sale sale = await tx.SaleAsync(request.SaleId, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
                // Each sale can hold one schedule; a second attempt fails with 409.
                if (await tx.CustomerScheduleAsync(sale.Id, ct) is not null)
                    throw new RuleException("SCHEDULE_EXISTS",
                        "Un échéancier existe déjà pour cette facture. / يوجد جدول استحقاقات مسبقا لهذه الفاتورة.", 409);
                long paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                DateTimeOffset now = _timeProvider.GetUtcNow();
                IReadOnlyList<CustomerCredit> credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
                // The schedule gets the sum of stored payments and of active credits, the same
                // inputs the due calculation uses elsewhere.
                CustomerSchedule schedule = CustomerScheduleRules.Create(
                    sale, paid, request, now,
                    credits.Sum(c => c.TotalMinor));
                await tx.AddCustomerScheduleAsync(schedule, ct);
                _faults.Hit("after-customer-schedule");
                return (schedule, sale.Id);
            }, ct);
    }

}
