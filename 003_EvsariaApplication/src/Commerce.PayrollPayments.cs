/*
 * Payroll and point-of-sale operations of the Commerce service. Read paths check a permission and
 * open a read transaction. Mutating paths run through ExecuteAsync with a command id and an event
 * name, lock named resources, compare the caller's expected version and save a copy with the
 * version raised by one. Paying a payroll due ties a validated run to a treasury entry holding the
 * negative amount, and cancelling marks both records instead of deleting them. Reversing a POS
 * return writes a reversal record plus stock movements that negate the original return lines.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Builds the run view from the run, its totals and its dues. Payment accounts are listed only
    /// when the treasury is ready, and only active ones. Otherwise the list is empty and the
    /// treasury flag is passed as false.
    /// </summary>
    public async Task<PayrollRunView> PayrollRunAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.Achats); await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequirePayrollAsync(tx, ct); var run = await tx.PayrollRunAsync(id, false, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
        var treasury = await tx.TreasuryReadyAsync(ct);
        var accounts = treasury ? (await tx.TreasuryAccountsAsync(ct)).Where(a => a.Active).Select(a => new PaymentAccountChoice(a.Id, a.Code, a.Name, a.Kind)).ToArray() : [];
        return new(run, PayrollRules.Totals(run.Payslips), PayrollRules.Dues(run), accounts, treasury);
    }

    public async Task<AnnualPayroll> AnnualPayrollAsync(Scope scope, int year, CancellationToken ct = default)
    {
        scope.Demand(Permission.Achats);
        // The range is inclusive at both ends, so 2020 and 2100 pass while 2019 is rejected with
        // 422.
        if (year is < 2020 or > 2100) throw new RuleException("INVALID_PERIOD", "Année invalide. / السنة غير صالحة.", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct); await RequirePayrollAsync(tx, ct); return PayrollRules.Annual(year, await tx.PayrollRunsAsync(ct));
    }

    public Task<PayrollSettings> SavePayrollSettingsAsync(Scope scope, Guid commandId, SavePayrollSettings request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.settings.saved", request, async tx =>
    {
        // The lock is taken before reading, so two concurrent saves cannot both read the same
        // current version.
        await RequirePayrollAsync(tx, ct); await tx.LockAsync("payroll-settings", ct); var current = await tx.PayrollSettingsAsync(ct);
        // Optimistic check: a request prepared against version 3 fails once another save has moved
        // the settings to 4.
        if (current.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Les taux ont changé. Rechargez la page. / تغيرت النسب. أعد تحميل الصفحة.", 409);
        // The new settings are derived from the request and the current values. The version is
        // bumped and the update time comes from the injected time provider.
        var next = PayrollRules.Settings(request, current) with { Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow() };
        await tx.SavePayrollSettingsAsync(next, ct); return (next, Guid.Empty);
    }, ct);

    /// <summary>
    /// Builds one computed payslip per employee with a contract overlapping the given month. When
    /// keep is given, each employee's special regime flag and lines are carried over from it.
    /// </summary>
    static async Task<IReadOnlyList<Payslip>> DraftPayslipsAsync(IUnitOfWork tx, int year, int month,
        IReadOnlyList<Payslip>? keep, PayrollSettings rates, CancellationToken ct)
    {
        // The month bounds are the 1st and the day before the next month's 1st, so month 2 of a
        // leap year ends on the 29th.
        var first = new DateOnly(year, month, 1); var last = first.AddMonths(1).AddDays(-1);
        var monthDays = PayrollRules.WorkingDays(first, last);
        var employees = (await tx.EmployeesAsync(ct)).ToDictionary(e => e.Id);
        // Only contracts overlapping the month are kept; an open end date counts as ongoing. When
        // an employee has several, the one with the latest start date wins, so each employee gets
        // at most one payslip.
        var contracts = (await tx.ContractsAsync(null, ct)).Where(c => c.StartDate <= last && (c.EndDate == null || c.EndDate >= first)).GroupBy(c => c.EmployeeId).Select(g => g.OrderByDescending(c => c.StartDate).First()).ToArray();
        var absences = await tx.AbsencesAsync(null, ct);
        var result = new List<Payslip>();
        foreach (var contract in contracts)
        {
            // A contract whose employee is missing from the employee list produces no payslip.
            if (!employees.TryGetValue(contract.EmployeeId, out var e)) continue;
            // The worked window is the month clipped to the contract's start and end.
            var from = contract.StartDate > first ? contract.StartDate : first;
            var to = contract.EndDate is { } end && end < last ? end : last;
            // A leaving date inside the window shortens it further. For example, a contract ending
            // on the 20th with a leaving date of the 15th gives a window ending on the 15th.
            if (e.LeftDate is { } gone && gone < to) to = gone;
            var days = PayrollRules.WorkingDays(from, to);
            // The caps apply in order (unpaid, then sick, then annual leave), so their sum never
            // exceeds the working days. With 10 days, 4 unpaid and 8 sick, sick becomes 6 and
            // leave 0.
            var unpaid = Math.Min(CountOf(absences, e.Id, "SansSolde", from, to), days);
            var sick = Math.Min(CountOf(absences, e.Id, "Maladie", from, to), days - unpaid);
            var leave = Math.Min(CountOf(absences, e.Id, "CongeAnnuel", from, to), days - unpaid - sick);
            // With no earlier payslip for the employee, the special regime defaults to false and
            // the lines start empty.
            var kept = keep?.FirstOrDefault(s => s.EmployeeId == e.Id);
            // Money fields start at zero. The slip added to the result is the one
            // PayrollRules.Compute returns for this source and the rates.
            var source = new Payslip(e.Id, e.Code, e.LastName + " " + e.FirstName, contract.Position,
                contract.Kind, kept?.SpecialRegime ?? false, contract.MonthlyBaseMinor, monthDays, days,
                unpaid, 0L, kept?.Lines ?? [], 0L, 0L, 0L, 0L, 0L, 0L, 0L, 0L, leave, sick,
                HrRules.Balance(e, absences, year).RemainingDays,
                PayrollRules.Seniority(e.HireDate, last), 0L);
            result.Add(PayrollRules.Compute(source, rates));
        }
        // Ordinal ordering by code gives the same order whatever the current culture.
        return result.OrderBy(s => s.Code, StringComparer.Ordinal).ToArray();

        // Jours ouvrés des absences non annulées posés dans les bornes.
        static int CountOf(IReadOnlyList<Absence> all, Guid employee, string kind, DateOnly from, DateOnly to)
            => all.Where(a => a.EmployeeId == employee && a.Kind == kind && a.Status != HrRules.StatusCancelled && a.StartDate <= to && a.EndDate >= from).Sum(a =>
            {
                // Each absence is clipped to the window, so an absence crossing the window edge
                // counts only its working days inside it.
                var s = a.StartDate < from ? from : a.StartDate; var e = a.EndDate > to ? to : a.EndDate;
                return PayrollRules.WorkingDays(s, e);
            });
    }

    /// <summary>Pays one due of a validated payroll (Salaires, CNAS or IRG) from a treasury account: one
    /// outgoing treasury entry for the whole due, recorded on the run as an active payment.</summary>
    public Task<PayrollRun> PayPayrollAsync(Scope scope, Guid commandId, PayPayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.paid", request, async tx =>
        {
            // Locks are taken payroll first, then treasury, the same order
            // CancelPayrollPaymentAsync uses.
            await RequirePayrollAsync(tx, ct); await RequireTreasuryAsync(tx, ct);
            await tx.LockAsync("payroll", ct); await tx.LockAsync("treasury", ct);
            var run = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            if (run.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            if (run.Status != "Validated") throw new RuleException("PAYROLL_NOT_VALIDATED", "Validez d’abord la paie. / أكد كشف الأجور أولاً.", 409);
            var category = PayrollRules.PaymentCategory(request.Kind);
            // At most one active payment per kind. A cancelled payment does not block paying the
            // same kind again.
            if (run.Payments?.Any(p => p.Kind == request.Kind && p.Status == "Active") == true)
                throw new RuleException("ALREADY_PAID", "Ce paiement est déjà enregistré. / هذا الدفع مسجل مسبقا.", 409);
            var amount = PayrollRules.Due(run, request.Kind);
            if (amount <= 0) throw new RuleException("NOTHING_DUE", "Rien à payer. / لا شيء للدفع.", 409);
            // The entry id comes from the request and must be non-empty and unused. A repeated
            // request with the same id is rejected instead of creating a second entry.
            if (request.EntryId == Guid.Empty || await tx.TreasuryEntryAsync(request.EntryId, ct) is not null)
                throw new RuleException("ENTRY_EXISTS", "Cette opération existe déjà. / هذه العملية موجودة مسبقا.", 409);
            var date = TreasuryRules.Date(request.Date, "Date");
            var account = await OpenAccountForEntryAsync(tx, request.AccountId, date, ct);
            var at = _timeProvider.GetUtcNow();
            // The amount is negated to record money leaving the account. The label pads the month
            // to two digits, so month 3 appears as 03.
            var entry = new TreasuryEntry(request.EntryId, account.Id, date, "Payroll", category,
                $"{PayrollRules.PaymentLabel(request.Kind)} {run.Month:00}/{run.Year}", -amount, run.Id, "Active", at, [new HrEvent("Create", scope.UserId, at, null)]);
            await tx.SaveTreasuryEntryAsync(entry, ct);
            // A null payment list is treated as empty before the new active payment is appended.
            var next = run with { Version = run.Version + 1, Payments = [.. run.Payments ?? [], new PayrollPayment(request.Kind, entry.Id, account.Id, account.Code, date, amount, "Active", at, scope.UserId)] };
            await tx.SavePayrollRunAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>Cancels the active payment of one due: its treasury entry is cancelled and the payment
    /// stays on the run as cancelled, with the reason.</summary>
    public Task<PayrollRun> CancelPayrollPaymentAsync(Scope scope, Guid commandId, CancelPayrollPayment request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.payment.cancelled", request, async tx =>
        {
            await RequirePayrollAsync(tx, ct); await RequireTreasuryAsync(tx, ct);
            await tx.LockAsync("payroll", ct); await tx.LockAsync("treasury", ct);
            var run = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            if (run.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            // When several active payments of the kind exist, the last one in the list is taken.
            var payment = run.Payments?.LastOrDefault(p => p.Kind == request.Kind && p.Status == "Active")
                ?? throw new RuleException("PAYROLL_NOT_PAID", "Aucun paiement actif. / لا يوجد دفع نشط.", 409);
            var reason = Rules.Text(request.Reason, "Motif de l’annulation", 240);
            var at = _timeProvider.GetUtcNow();
            // The treasury entry is cancelled only if it exists and is still active, with the
            // reason appended to its history. Otherwise only the run is updated.
            if (await tx.TreasuryEntryAsync(payment.EntryId, ct) is { Status: "Active" } entry)
                await tx.SaveTreasuryEntryAsync(entry with { Status = "Cancelled", History = [.. entry.History, new HrEvent("Cancel", scope.UserId, at, reason)] }, ct);
            // Records compare by value, so the matching payment is replaced by a cancelled copy
            // carrying the reason. All other payments keep their position.
            var next = run with { Version = run.Version + 1, Payments = run.Payments!.Select(p => p == payment ? p with { Status = "Cancelled", CancelReason = reason } : p).ToArray() };
            await tx.SavePayrollRunAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// Locks payroll and returns the run only if it is still a draft at the expected version.
    /// </summary>
    private static async Task<PayrollRun> DraftRunAsync(IUnitOfWork tx, Guid id, int version, CancellationToken ct)
    {
        await tx.LockAsync("payroll", ct); var run = await tx.PayrollRunAsync(id, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
        // Status is checked before version, so a validated run reports PAYROLL_CLOSED even when
        // the caller's version is also stale.
        if (run.Status != "Draft") throw new RuleException("PAYROLL_CLOSED", "Paie validée : rouvrez-la pour la modifier. / كشف الأجور مؤكد: أعد فتحه لتعديله.", 409); if (run.Version != version) throw new RuleException("VERSION_CONFLICT", "La paie a changé. Rechargez-la. / تغير كشف الأجور. أعد تحميله.", 409);
        return run;
    }

    // ---------- Caisse : prix POS HT+TVA ----------

    public async Task<PosPricing> PosPricingAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Caisse);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await EffectivePricingAsync(tx, ct);
    }

    /// <summary>
    /// A stored mode other than ht, final or exempt is replaced by final and saved, so later reads
    /// see a valid mode. The named fault point comes after that save.
    /// </summary>
    internal async Task<PosPricing> EffectivePricingAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var current = await tx.PosPricingAsync(ct);
        if (current.Mode is "ht" or "final" or "exempt") return current;
        var fallback = current with { Mode = "final" };
        await tx.SavePosPricingAsync(fallback, ct);
        _faults.Hit("after-pos-pricing-fallback");
        return fallback;
    }

    public Task<PosPricing> ChangePosPricingAsync(Scope scope, Guid commandId, ChangePosPricing request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Reglages, commandId, "pos.pricing.changed", request, async tx =>
        {
            // Only ht, final and exempt are accepted. Anything else is rejected before any lock or
            // read.
            if (request.Mode is not ("ht" or "final" or "exempt")) throw new RuleException("INVALID_PRICING_MODE", "Choisissez HT avec TVA ou prix final sans TVA détaillée. / اختر خارج الرسم مع الرسم على القيمة المضافة أو السعر النهائي دون تفصيل الرسم.", 422);
            await tx.LockAsync("pos-pricing", ct);
            // Exempt is refused when the fiscal setup is ready and the regime in force on the
            // current cash day carries VAT. With no regime found, exempt is allowed.
            if (request.Mode == "exempt" && await tx.FiscalReadyAsync(ct))
            {
                var regimes = await tx.FiscalRegimesAsync(ct);
                var active = FiscalRules.RegimeAt(regimes, CashDayRules.Day(_timeProvider.GetUtcNow()));
                if (active is not null && !FiscalRules.NoVat(active.Regime))
                    throw new RuleException("FISCAL_VAT_PRICING", $"Votre régime fiscal ({FiscalRules.Label(active.Regime)}) porte la TVA : le mode « exonéré » ne s’applique pas. Choisissez prix HT ou TVA comprise ; une entreprise sans TVA se déclare dans Réglages › Fiscalité. / نظامك الجبائي ({FiscalRules.Label(active.Regime)}) خاضع للرسم على القيمة المضافة: وضع « معفى » لا ينطبق. اختر السعر خارج الرسم أو مع احتساب الرسم؛ المؤسسة غير الخاضعة للرسم تصرّح بذلك في الإعدادات › الجباية.", 409);
            }
            // Régime sans TVA confirmé : les prix sont déjà des prix sans TVA.
            if (request.Mode != "exempt" && await tx.FiscalReadyAsync(ct))
            {
                var regimes = await tx.FiscalRegimesAsync(ct);
                var active = FiscalRules.RegimeAt(regimes, CashDayRules.Day(_timeProvider.GetUtcNow()));
                // A non-exempt mode is refused only for a confirmed no-VAT regime. An unconfirmed
                // no-VAT regime still allows ht or final.
                if (active is not null && active.Status == "confirme" && FiscalRules.NoVat(active.Regime))
                    throw new RuleException("FISCAL_NOVAT_PRICING", $"Votre régime fiscal ({FiscalRules.Label(active.Regime)}) est sans TVA : vos prix sont des prix sans TVA, le choix « prix HT » ou « TVA comprise » ne s’applique pas. Pour passer au réel, changez de régime dans Réglages › Fiscalité. / نظامك الجبائي ({FiscalRules.Label(active.Regime)}) بدون الرسم على القيمة المضافة: أسعارك بدون رسم، واختيار « خارج الرسم » أو « مع احتساب الرسم » لا ينطبق. للانتقال إلى النظام الحقيقي، غيّر النظام في الإعدادات › الجباية.", 409);
            }
            var current = await tx.PosPricingAsync(ct);
            current.RequireVersion(request.ExpectedVersion);
            // Choosing the mode already in place keeps the record and its version. Only a real
            // change raises the version.
            var next = current.Mode == request.Mode ? current : new(request.Mode, current.Version + 1);
            await tx.SavePosPricingAsync(next, ct);
            return (next, scope.SiteId);
        }, ct);

    public Task<PosReturnReversal> ReversePosReturnAsync(Scope scope, Guid commandId, ReversePosReturn request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Ventes, commandId, "pos.return.reversed", request, async tx =>
        {
            var reversal = await ReversePosReturnInTxAsync(tx, scope, request, ct);
            return (reversal, reversal.Id);
        }, ct);

    /// <summary>
    /// When ha is null, the native-mutation guard runs first. When ha is given, its stock hooks run
    /// around the stock adjustments instead.
    /// </summary>
    private async Task<PosReturnReversal> ReversePosReturnInTxAsync(IUnitOfWork tx, Scope scope,
        ReversePosReturn request, CancellationToken ct, HaPosContext? ha = null, Guid? originatingCreditId = null)
    {
        if (ha is null) await HaPosGuardNativeMutationAsync(tx, request.SaleId, ct);
        await tx.LockAsync("sale:" + request.SaleId, ct);
        var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        // A sale that is the source of a document correction cannot have its returns reversed
        // here.
        if ((await tx.DocumentCorrectionsAsync(sale.Id, ct)).Any(c => c.SourceId == sale.Id)) throw CorrectionPath("Ce retour appartient à une correction. Modifiez la facture active.", "هذا الإرجاع تابع لتصحيح. عدّل الفاتورة السارية.");
        var at = _timeProvider.GetUtcNow();
        var target = PosReturnReversalRules.Check(sale, request, await tx.PosReturnsAsync(sale.Id, ct), await tx.PosReturnReversalsAsync(sale.Id, ct), at);
        // A return with an identification can be reversed only when the call carries the
        // originating credit id. That id must also be the single active credit whose reference
        // equals the return number.
        if (target.Identification is not null)
        {
            var creditsForNote = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Where(c => c.Reference == target.Number).ToArray();
            if (originatingCreditId is null || creditsForNote.Length != 1 || creditsForNote[0].Id != originatingCreditId.Value)
                throw ReturnIdentityError("POS_RETURN_HAS_CREDIT", "Annulez l’avoir lié pour annuler ensemble son retour physique.", "ألغ الإشعار الدائن المرتبط لإلغاء إرجاعه الفعلي معه.");
        }
        if (ha is not null) await HaPosPrepareExistingStockAsync(tx, scope, ha, ct);
        var movements = await tx.MovementsAsync(target.Id, ct);
        // Each return line must match exactly one PosReturn movement with the same product and
        // quantity, and the movement count must equal the line count. For example, two lines with
        // three movements is rejected.
        if (movements.Count != target.Lines.Count || target.Lines.Any(line => movements.Count(m => m.Kind == "PosReturn" && m.SourceId == target.Id && m.ProductId == line.ProductId && m.QuantityMilli == line.QuantityMilli) != 1))
            throw new RuleException("RETURN_INTEGRITY", "La remise en stock d’origine est incohérente. / الإرجاع الأصلي إلى المخزون غير متسق.", 409);
        // Every product is checked for unchanged unit and stock tracking before anything is
        // written. Lines are visited in the same product order as the stock adjustments below.
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }
        var number = await CustomerNumberAsync(tx, "ERP", at, ct);
        var reversal = new PosReturnReversal(Guid.NewGuid(), sale.Id, target.Id, number, Rules.Text(request.Reason, "Motif", 240), at, scope.UserId, target.Lines);
        await tx.AddPosReturnReversalAsync(reversal, ct);
        await ReverseSourceReturnIdentificationAsync(tx, scope, new(target.Id, target.Number, target.Reason, target.At, target.Lines, target.Identification), new(reversal.Id, reversal.Number, reversal.At), "PosReturnReversal", null, ct);
        // The quantities passed to the HA hook are negated, matching the movements written next.
        if (ha is not null) await HaPosBeforeNativeStockAsync(tx, scope, ha, [.. target.Lines.Select(x => (x.ProductId, -x.QuantityMilli))], ct);
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        {
            // Each movement negates the original line, so a return of 1500 milli-units is undone
            // with -1500.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, reversal.Id, "PosReturnReversal", -line.QuantityMilli, at, null), ct);
            _faults.Hit("after-pos-return-reversal-line");
        }
        if (ha is not null) await HaPosAfterNativeStockAsync(tx, scope, ha, ct);
        _faults.Hit("after-pos-return-reversal-stock");
        return reversal;
    }

    public async Task<IReadOnlyList<PosReturnReversal>> PosReturnReversalsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Ventes);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The sale is checked first, so an unknown sale gives 404 rather than an empty list.
        if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        return await tx.PosReturnReversalsAsync(saleId, ct);
    }
}
