using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<PayrollRunView> PayrollRunAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.Achats); await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequirePayrollAsync(tx, ct); var run = await tx.PayrollRunAsync(id, false, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
        var treasury = await tx.TreasuryReadyAsync(ct);
        // Only active accounts are offered. The list is empty when treasury is not ready.
        var accounts = treasury ? (await tx.TreasuryAccountsAsync(ct)).Where(a => a.Active).Select(a => new PaymentAccountChoice(a.Id, a.Code, a.Name, a.Kind)).ToArray() : [];
        return new(run, PayrollRules.Totals(run.Payslips), PayrollRules.Dues(run), accounts, treasury);
    }

    public async Task<AnnualPayroll> AnnualPayrollAsync(Scope scope, int year, CancellationToken ct = default)
    {
        scope.Demand(Permission.Achats);
        // The year must be between 2020 and 2100, both included.
        if (year is < 2020 or > 2100) throw new RuleException("INVALID_PERIOD", "Année invalide. / السنة غير صالحة.", 422);
        await using var tx = await coj.BeginReadAsync(scope, ct); await RequirePayrollAsync(tx, ct); return PayrollRules.Annual(year, await tx.PayrollRunsAsync(ct));
    }

    public Task<PayrollSettings> SavePayrollSettingsAsync(Scope scope, Guid commandId, SavePayrollSettings request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.settings.saved", request, async tx =>
    {
        // The settings lock together with the version check makes concurrent saves fail with a
        // conflict instead of overwriting each other.
        await RequirePayrollAsync(tx, ct); await tx.LockAsync("payroll-settings", ct); var current = await tx.PayrollSettingsAsync(ct);
        if (current.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Les taux ont changé. Rechargez la page. / تغيرت النسب. أعد تحميل الصفحة.", 409);
        var next = PayrollRules.Settings(request, current) with { Version = current.Version + 1, UpdatedAt = cok.GetUtcNow() };
        await tx.SavePayrollSettingsAsync(next, ct); return (next, Guid.Empty);
    }, ct);

    static async Task<IReadOnlyList<Payslip>> DraftPayslipsAsync(IUnitOfWork tx, int year, int month,
        IReadOnlyList<Payslip>? keep, PayrollSettings rates, CancellationToken ct)
    {
        var first = new DateOnly(year, month, 1); var last = first.AddMonths(1).AddDays(-1);
        var monthDays = PayrollRules.WorkingDays(first, last);
        var employees = (await tx.EmployeesAsync(ct)).ToDictionary(e => e.Id);
        // A contract counts when it overlaps the month at all. An employee with several
        // overlapping contracts gets one payslip, from the contract with the latest start date.
        var contracts = (await tx.ContractsAsync(null, ct)).Where(c => c.StartDate <= last && (c.EndDate == null || c.EndDate >= first)).GroupBy(c => c.EmployeeId).Select(g => g.OrderByDescending(c => c.StartDate).First()).ToArray();
        var absences = await tx.AbsencesAsync(null, ct);
        var result = new List<Payslip>();
        foreach (var contract in contracts)
        {
            if (!employees.TryGetValue(contract.EmployeeId, out var e)) continue;
            // The paid window is the month clamped to the contract's dates. For example, a
            // contract starting on the 10th and ending after the month gives the 10th to the last
            // day.
            var from = contract.StartDate > first ? contract.StartDate : first;
            var to = contract.EndDate is { } end && end < last ? end : last;
            // A leaving date inside the window shortens it again, so no working days are counted
            // after the employee left.
            if (e.LeftDate is { } gone && gone < to) to = gone;
            var days = PayrollRules.WorkingDays(from, to);
            // Absences are capped in a fixed order: unpaid first, then sick, then annual leave,
            // each limited to the days still left. Their sum therefore never exceeds the working
            // days. With 20 days and 5 unpaid, 18 sick and 4 leave, the result is 5 unpaid, 15
            // sick and 0 leave.
            var unpaid = Math.Min(CountOf(absences, e.Id, "SansSolde", from, to), days);
            var sick = Math.Min(CountOf(absences, e.Id, "Maladie", from, to), days - unpaid);
            var leave = Math.Min(CountOf(absences, e.Id, "CongeAnnuel", from, to), days - unpaid - sick);
            // When the run is redrafted, the special regime flag and the manual lines are carried
            // over from the earlier payslip. Everything else is rebuilt from the current contract
            // and absences.
            var kept = keep?.FirstOrDefault(s => s.EmployeeId == e.Id);
            var source = new Payslip(e.Id, e.Code, e.LastName + " " + e.FirstName, contract.Position,
                contract.Kind, kept?.SpecialRegime ?? false, contract.MonthlyBaseMinor, monthDays, days,
                unpaid, 0L, kept?.Lines ?? [], 0L, 0L, 0L, 0L, 0L, 0L, 0L, 0L, leave, sick,
                HrRules.Balance(e, absences, year).RemainingDays,
                PayrollRules.Seniority(e.HireDate, last), 0L);
            result.Add(PayrollRules.Compute(source, rates));
        }
        // Ordinal ordering by code gives the same payslip order on every redraft, whatever the
        // culture.
        return result.OrderBy(s => s.Code, StringComparer.Ordinal).ToArray();

        // Jours ouvrés d’absence posés dans les bornes.
        static int CountOf(IReadOnlyList<Absence> all, Guid employee, string kind, DateOnly from, DateOnly to)
            => all.Where(a => a.EmployeeId == employee && a.Kind == kind && a.StartDate <= to && a.EndDate >= from).Sum(a =>
            {
                // The absence is cut to the window before its working days are counted, so an
                // absence that spills over the month counts only its part inside.
                var s = a.StartDate < from ? from : a.StartDate; var e = a.EndDate > to ? to : a.EndDate;
                return PayrollRules.WorkingDays(s, e);
            });
    }

    public Task<PayrollRun> StartPayrollAsync(Scope scope, Guid commandId, StartPayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.started", request, async tx =>
        {
            await RequirePayrollAsync(tx, ct);
            // Only one run is allowed per month. Payslips are drafted from the run's own settings.
            if (await tx.PayrollRunByMonthAsync(request.Year, request.Month, false, ct) is not null) throw new RuleException("PAYROLL_EXISTS", "Paie déjà créée. / كشف الأجور موجود.", 409);
            var run = new PayrollRun(Guid.NewGuid(), request.Year, request.Month, "Draft", 1, null, null, [], tx.Now);
            var payslips = await DraftPayslipsAsync(tx, run.Year, run.Month, null, run.Settings, ct);
            await tx.AddPayrollRunAsync(run with { Payslips = payslips }, ct); _faults.Hit("after-payroll-start"); return (run with { Payslips = payslips }, run.Id);
        }, ct);

    public Task<PayrollRun> EditPayslipAsync(Scope scope, Guid commandId, EditPayslip request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.payslip.edited", request, async tx =>
        {
            var run = await DraftRunAsync(tx, request.RunId, request.ExpectedVersion, ct);
            // Exactly one payslip must match. A missing employee or a duplicate entry is rejected
            // rather than editing several slips.
            if (run.Payslips.Count(s => s.EmployeeId == request.EmployeeId) != 1) throw new RuleException("NOT_FOUND", "Bulletin introuvable. / الكشف غير موجود.", 404);
            var payslips = run.Payslips.Select(s => s.EmployeeId != request.EmployeeId ? s : PayrollRules.Compute(s with { Kind = request.Kind!, AvantageNote = request.AvantageNote!, AvantageMinor = request.AvantageMinor!.Value, Lines = request.Lines!, WorkedDays = request.WorkedDays!.Value, Rates = request.Rates! }, run.Settings)).ToArray();
            var edited = run with { Version = run.Version + 1, Payslips = payslips }; await tx.UpdatePayrollRunAsync(edited, ct); return (edited, run.Id);
        }, ct);

    public Task<PayrollRun> ClosePayrollAsync(Scope scope, Guid commandId, ClosePayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.changed", request, async tx =>
        {
            var run = await DraftRunAsync(tx, request.RunId, request.ExpectedVersion, ct);
            var payslips = await DraftPayslipsAsync(tx, run.Year, run.Month, run.Payslips, run.Settings, ct);
            decimal totals = 0m;
            // Closing redrafts every payslip and refuses the whole run if any slip has a negative
            // net, a non-numeric CNAM base, or a line with a negative or fractional amount or a
            // negative quantity. Amounts are kept in thousandths, so each term is multiplied by
            // .001. The CNAM term is prorated on 26 days: a base of 2600 with 13 worked days adds
            // 1300.
            foreach (var s in payslips) { if (s.NetMinor < 0L || !int.TryParse(s.Rates.CnamBase9019, out var cnam) || s.Lines.Any(l => l.Amount < 0m || decimal.Floor(l.Amount) != l.Amount || l.QuantityMilli < 0L)) throw new RuleException("NEGATIVE_NET", "Bulletin impayable. / كشف غير قابل للدفع.", 409); totals += s.NetMinor * .001m + s.CnamEmployerMinor * .001m + s.StateRetentionMinor * .001m + s.Pension.TotalMinor * .001m + s.TaxAmountMinor * .001m + s.HealthAmountMinor * .001m + cnam * s.WorkedDays / 26m; }
            var closed = run with { Payslips = payslips, Status = "Closed", Version = run.Version + 1 };
            // One liability entry per payslip for each of the three employer and state charges,
            // converted from thousandths.
            IReadOnlyList<(string, string, decimal, string)> liabilities = payslips.SelectMany(s => new[] { ("ImpotDirectEmployeet", "هم", s.TaxAmountMinor * .001m, (null as string)!), ("CnamEmployeur", "هم", (decimal)s.CnamEmployerMinor * .001m, (null as string)!), ("ImpotDirectEmployeurEtat", "هم", (decimal)s.StateRetentionMinor * .001m, (null as string)!) }).ToArray();
            // The liability group is written before the run is saved as Closed, so both land in
            // the same unit of work or neither does.
            await tx.CreateSalaryLiabilityGroupAsync(run, 0L, totals, "PayrollClose", [], ["avances-salariales"], ct, liabilities);
            await tx.UpdatePayrollRunAsync(closed, ct); _faults.Hit("after-payroll-close"); return (closed, run.Id);
        }, ct);

    public Task<PayrollRun> PayPayrollAsync(Scope scope, Guid commandId, PayPayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.paid", request, async tx =>
        {
            await tx.LockAsync("payroll", ct); var before = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            if (before.Status != "Closed") throw new RuleException("PAYROLL_NOT_CLOSED", "Validez d’abord. / أكد أولاً.", 409); if (before.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            var treasuryReady = await tx.TreasuryReadyAsync(ct); Guid? paymentAccountId = null;
            if (treasuryReady)
            {
                // With treasury enabled, an active payment account is required. A missing id is
                // treated the same as an unknown or inactive account.
                var account = request.PaymentAccountId is { } id ? await tx.TreasuryAccountAsync(id, true, ct) : null;
                if (account is not { Active: true }) throw new RuleException("NOT_FOUND", "Compte de paiement introuvable. / حساب الدفع غير موجود.", 404);
                paymentAccountId = account.Id;
            }
            decimal totals = 0m, duesTotals = 0m; var draft = new List<Payslip>();
            foreach (var s in before.Payslips)
            {
                // Every due-edition line must add up to a whole, non-negative amount, or the run
                // cannot be paid.
                var editionDue = s.Lines.Where(l => l.Code == PayrollRules.EditionDue).Sum(l => l.Amount); if (editionDue < 0m || decimal.Floor(editionDue) != editionDue) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                // Only quotities for this run's month apply, and only those whose service-years
                // threshold is met by the payslip's seniority at the quotity's own apply month.
                var quotities = HrRules.Quotities().Where(q => q.Year == before.Year && q.Month == before.Month
                    && PayrollRules.Seniority(s.Seniority, q.ApplyYear, q.ApplyMonth) >= q.ApplyYearsService);
                var gross = (s.SalaryMinor + s.Lines.Where(l => l.Taxable).Sum(l => l.Amount)) * .001m;
                // Each deduction is the percentage of taxable gross rounded up, then capped by the
                // quotity maximum. For example, 10% of 1234.5 is 123.45, which rounds up to 124,
                // and a maximum of 100 brings it down to 100.
                var quotityDeductions = quotities.Select(q => new { Quotity = q, DeductionMinor = Math.Min(decimal.Ceiling(gross * q.Percent / 100m), q.MaxMinor * .001m) }).ToArray();
                if (quotityDeductions.Any(q => q.DeductionMinor < 0m || decimal.Floor(q.DeductionMinor) != q.DeductionMinor)) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                // The regular due uses the same formula as at closing and must come out as a
                // whole, non-negative amount.
                var regularDue = s.NetMinor * .001m + s.CnamEmployerMinor * .001m + s.StateRetentionMinor * .001m + s.Pension.TotalMinor * .001m + s.TaxAmountMinor * .001m + s.HealthAmountMinor * .001m + decimal.Parse(s.Rates.CnamBase9019) * s.WorkedDays / 26m; if (regularDue < 0m || decimal.Floor(regularDue) != regularDue) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                var quotityTotal = quotityDeductions.Sum(q => q.DeductionMinor);
                // Payment appends the pension line and one deduction line per quotity, coded by
                // its priority. The stored slips in the run are not changed until the paid run is
                // saved.
                draft.Add(s with { Lines = s.Lines.Append(new(PayrollRules.PensionDue, "Tra", LineRole.Taxable, s.PensionAmountMinor * .001m, 0, null) { Staff = s.PensionStaffMinor * .001m, Employer = s.PensionEmployerMinor * .001m }).Concat(quotityDeductions.Select(q => new PayLine("SalaireRetenueQu-" + q.Quotity.Priority, "Reten", LineRole.Deduction, q.DeductionMinor, 0, null) { Staff = q.DeductionMinor }) ).ToArray() }); totals += regularDue; duesTotals += (decimal)s.PensionAmountMinor + quotityTotal;
            }
            // The settlement records the current day and whether the run was paid through treasury
            // or in the legacy memorial mode. Having a settlement later sends a cancellation down
            // the corrective path.
            var paid = before with { Status = "Paid", Version = before.Version + 1, Payslips = draft, PaidAccountId = paymentAccountId, Settlement = new(tx.CurrentDay, paymentAccountId is null ? PayrollRules.SettlementMode.LegacyMemorial : PayrollRules.SettlementMode.Treasury) };
            if (treasuryReady)
            {
                if (paymentAccountId is not { } accountId) throw new RuleException("TREASURY_NOT_READY", "Comptes de trésorerie requis. / حسابات الخزينة مطلوبة.", 409);
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, duesTotals, "PayrollPayment");
                decimal reversal = 0m;
                // The pension-due and quotity liability codes are checked for leftover balances.
                // Any missing liability account is created in the next loop.
                IReadOnlyList<(string Code, string Lang)> reversalRefs = [.. before.Payslips.SelectMany(s => new[] { ("ImpotDirectEmployeet", "هم"), ("ImpotDirectEmployeurEtat", "هم"), ("CnamEmployeur", "هم") }), (PayrollRules.PensionDue, "Tra"), ("105214411102", "هـ"), ("SalaireRetenueQuO", "هـ"), ("SalaireRetenueQu2", "هـ"), ("SalaireRetenueQu3", "هـ"), ("SalaireRetenueQu4", "هـ"), ("SalaireRetenueQu5", "هـ"), ("SalaireRetenueQu6", "هـ"), ("SalaireRetenueQu7", "هـ"), ("SalaireRetenueQu8", "هـ"), ("SalaireRetenueQu9", "هـ"), ("SalaireRetenueQu10", "هـ"), ("credit-impot", "هم"), ("AvanceRetenueRem", "هم")];
                // Due-edition lines are grouped per employee, and the amount still to pay is
                // worked out from the summed payable and remaining amounts.
                var liabilities = await tx.LiabilityAccountsAsync(reversalRefs.Select(r => r.Code).ToArray(), ct); var balances = await tx.LiabilityAccountBalancesAsync(ct); var legacyPayables = before.Payslips.SelectMany(s => s.Lines.Where(l => l.Code == PayrollRules.EditionDue).Select(l => (Employee: s.EmployeeId, Payable: (long)l.Amount, Remaining: CorrectionRules.RemainingPayrollMinor(s.EmployeeId, (long)l.Amount, l.Amount)))).GroupBy(x => x.Employee, x => (x.Payable, x.Remaining)).ToDictionary(g => g.Key, g => CorrectionRules.RemainingPayrollMinor(g.Key, g.Sum(x => x.Payable), g.Sum(x => x.Remaining)));
                foreach (var (Code, Lang) in reversalRefs) { var account = liabilities.GetValueOrDefault(Code) ?? await tx.CreateLiabilityAccountAsync(Code, Lang, ct); var balance = CorrectionRules.RemainingSalaryLiabilityMinor((decimal)balances.GetValueOrDefault(account.Code), tx.Now.Year); if (balance > 0m) reversal += balance * .001m; }
                foreach (var item in legacyPayables) if (item.Value > 0L) reversal += (decimal)item.Value * .001m;
                // The reversal is rounded to three decimals with banker's rounding. The total net
                // paid may not exceed it, which stops payment from settling more than the salary
                // liability that remains.
                reversal = decimal.Round(reversal, 3, MidpointRounding.ToEven); if (paid.Payslips.Sum(s => s.NetMinor) > reversal) throw new RuleException(CorrectionRules.NetSettlementCode, "Le net de paie ne peut pas dépasser le passif salarial restant.", 409);
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, reversal, "PayrollPayment");
                // The treasury move debits the net and the dues from the chosen account, dated at
                // the run's paid time.
                await tx.CreateTreasuryMoveAsync(new TreasuryMove(Guid.NewGuid(), "PayrollPayment", paid.Id, accountId, "TKHL", false, [new("105211250101", paid.Payslips.Sum(s => s.NetMinor) * .001m, 0), new("105214411102", duesTotals * .001m, 0)], paid.PaidAt), ct: ct); _faults.Hit("after-payroll-treasury");
            }
            else
            {
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, duesTotals, "PayrollPayment"); _faults.Hit("after-payroll-pay");
            }
            return (paid, before.Id);
        }, ct);

    public Task<PayrollRun> CancelPayrollPaymentAsync(Scope scope, Guid commandId, CancelPayrollPayment request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.payment.cancelled", request, async tx =>
        {
            await tx.LockAsync("payroll", ct); var run = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            if (run.Status != "Paid") throw new RuleException("PAYROLL_NOT_PAID", "Paie non payée. / كشف غير مدفوع.", 409); if (run.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            // A run that has a settlement, or any treasury move carrying a non-reversed
            // pension-due line, is cancelled through the corrective path. The run is returned
            // unchanged and is not reopened here.
            var correctionMove = await tx.TreasuryMovesAsync(ct); if (run.Settlement is not null || correctionMove.Any(m => m.PaymentAccountId is { } && m.ReversesMoveId is null && m.Lines.Any(l => string.Equals(l.AccountNumber, PayrollRules.PensionDue, StringComparison.OrdinalIgnoreCase)))) { await tx.CancelCorrectableSalaryPaymentAsync(run, request.Reason, ct); return (run, run.Id); }
            // Otherwise, advance deductions are released and the liability group is cancelled
            // before the run goes back to Closed with a new version.
            await tx.ReleaseAdvanceDeductionsAsync(PayrollAdvanceRules.ForPayroll(run), ct); await tx.CancelSalaryLiabilityGroupAsync(run, tx.Now, ct);
            await tx.UpdatePayrollRunAsync(run with { Status = "Closed", Version = run.Version + 1 }, ct); _faults.Hit("after-payroll-cancel"); return (run, run.Id);
        }, ct);

    private static async Task<PayrollRun> DraftRunAsync(IUnitOfWork tx, Guid id, int version, CancellationToken ct)
    {
        // This takes the same payroll lock as payment and cancellation, so edits, closing and
        // payment never interleave. Only a Draft run at the expected version may change.
        await tx.LockAsync("payroll", ct); var run = await tx.PayrollRunAsync(id, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
        if (run.Status != "Draft") throw new RuleException("PAYROLL_CLOSED", "Paie validée : rouvrez-la pour la modifier. / كشف الأجور مؤكد: أعد فتحه لتعديله.", 409); if (run.Version != version) throw new RuleException("VERSION_CONFLICT", "La paie a changé. Rechargez-la. / تغير كشف الأجور. أعد تحميله.", 409);
        return run;
    }

    // ---------- Caisse : prix POS HT+TVA ----------

    public async Task<PosPricing> PosPricingAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Caisse);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        return await EffectivePricingAsync(tx, ct);
    }

    internal async Task<PosPricing> EffectivePricingAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var current = await tx.PosPricingAsync(ct);
        // Any stored mode other than the three known ones is replaced by "final" and saved, so
        // callers always get a valid mode.
        if (current.Mode is "ht" or "final" or "exempt") return current;
        var fallback = current with { Mode = "final" };
        await tx.SavePosPricingAsync(fallback, ct);
        _faults.Hit("after-pos-pricing-fallback");
        return fallback;
    }

    public Task<PosPricing> ChangePosPricingAsync(Scope scope, Guid commandId, ChangePosPricing request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Reglages, commandId, "pos.pricing.changed", request, async tx =>
        {
            if (request.Mode is not ("ht" or "final" or "exempt")) throw new RuleException("INVALID_PRICING_MODE", "Choisissez HT avec TVA ou prix final sans TVA détaillée. / اختر خارج الرسم مع الرسم على القيمة المضافة أو السعر النهائي دون تفصيل الرسم.", 422);
            await tx.LockAsync("pos-pricing", ct);
            // "exempt" is refused when the regime active today carries VAT. Without fiscal setup,
            // or with no active regime, it is allowed.
            if (request.Mode == "exempt" && await tx.FiscalReadyAsync(ct))
            {
                var regimes = await tx.FiscalRegimesAsync(ct);
                var active = FiscalRules.RegimeAt(regimes, CashDayRules.Day(cok.GetUtcNow()));
                if (active is not null && !FiscalRules.NoVat(active.Regime))
                    throw new RuleException("FISCAL_VAT_PRICING", $"Votre régime fiscal ({FiscalRules.Label(active.Regime)}) porte la TVA : le mode « exonéré » ne s’applique pas. Choisissez prix HT ou TVA comprise ; une entreprise sans TVA se déclare dans Réglages › Fiscalité. / نظامك الجبائي ({FiscalRules.Label(active.Regime)}) خاضع للرسم على القيمة المضافة: وضع « معفى » لا ينطبق. اختر السعر خارج الرسم أو مع احتساب الرسم؛ المؤسسة غير الخاضعة للرسم تصرّح بذلك في الإعدادات › الجباية.", 409);
            }
            // Régime sans TVA confirmé : les prix sont déjà des prix sans TVA.
            if (request.Mode != "exempt" && await tx.FiscalReadyAsync(ct))
            {
                var regimes = await tx.FiscalRegimesAsync(ct);
                var active = FiscalRules.RegimeAt(regimes, CashDayRules.Day(cok.GetUtcNow()));
                // The other modes are refused only when the active no-VAT regime is confirmed. An
                // unconfirmed no-VAT regime still accepts them.
                if (active is not null && active.Status == "confirme" && FiscalRules.NoVat(active.Regime))
                    throw new RuleException("FISCAL_NOVAT_PRICING", $"Votre régime fiscal ({FiscalRules.Label(active.Regime)}) est sans TVA : vos prix sont des prix sans TVA, le choix « prix HT » ou « TVA comprise » ne s’applique pas. Pour passer au réel, changez de régime dans Réglages › Fiscalité. / نظامك الجبائي ({FiscalRules.Label(active.Regime)}) بدون الرسم على القيمة المضافة: أسعارك بدون رسم، واختيار « خارج الرسم » أو « مع احتساب الرسم » لا ينطبق. للانتقال إلى النظام الحقيقي، غيّر النظام في الإعدادات › الجباية.", 409);
            }
            var current = await tx.PosPricingAsync(ct);
            current.RequireVersion(request.ExpectedVersion);
            // Choosing the current mode again keeps the same version, after the version check has
            // passed.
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

    private async Task<PosReturnReversal> ReversePosReturnInTxAsync(IUnitOfWork tx, Scope scope,
        ReversePosReturn request, CancellationToken ct, HaPosContext? ha = null, Guid? originatingCreditId = null)
    {
        // The native mutation guard runs only when no HA context is passed.
        if (ha is null) await HaPosGuardNativeMutationAsync(tx, request.SaleId, ct);
        // The per-sale lock serialises every reversal of the same sale, so the checks below see a
        // stable set of returns.
        await tx.LockAsync("sale:" + request.SaleId, ct);
        var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        // Returns that belong to a document correction must be changed through the active invoice,
        // not reversed here.
        if ((await tx.DocumentCorrectionsAsync(sale.Id, ct)).Any(c => c.SourceId == sale.Id)) throw CorrectionPath("Ce retour appartient à une correction. Modifiez la facture active.", "هذا الإرجاع تابع لتصحيح. عدّل الفاتورة السارية.");
        var at = cok.GetUtcNow();
        var target = PosReturnReversalRules.Check(sale, request, await tx.PosReturnsAsync(sale.Id, ct), await tx.PosReturnReversalsAsync(sale.Id, ct), at);
        if (target.Identification is not null)
        {
            var creditsForNote = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Where(c => c.Reference == target.Number).ToArray();
            // A return linked to a credit note can only be reversed when the call comes from
            // cancelling that exact credit note, and the note has exactly one active credit.
            if (originatingCreditId is null || creditsForNote.Length != 1 || creditsForNote[0].Id != originatingCreditId.Value)
                throw ReturnIdentityError("POS_RETURN_HAS_CREDIT", "Annulez l’avoir lié pour annuler ensemble son retour physique.", "ألغ الإشعار الدائن المرتبط لإلغاء إرجاعه الفعلي معه.");
        }
        if (ha is not null) await HaPosPrepareExistingStockAsync(tx, scope, ha, ct);
        var movements = await tx.MovementsAsync(target.Id, ct);
        // The original restocking must match the return exactly: the same number of movements, and
        // for each line exactly one PosReturn movement with the same product and quantity.
        if (movements.Count != target.Lines.Count || target.Lines.Any(line => movements.Count(m => m.Kind == "PosReturn" && m.SourceId == target.Id && m.ProductId == line.ProductId && m.QuantityMilli == line.QuantityMilli) != 1))
            throw new RuleException("RETURN_INTEGRITY", "La remise en stock d’origine est incohérente. / الإرجاع الأصلي إلى المخزون غير متسق.", 409);
        // Products are checked and adjusted in ProductId order, so the work happens in a fixed
        // order on every call.
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // The reversal is refused if the article's unit or stock tracking has changed since
            // the return, because the quantities would no longer mean the same thing.
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }
        var number = await CustomerNumberAsync(tx, "ERP", at, ct);
        var reversal = new PosReturnReversal(Guid.NewGuid(), sale.Id, target.Id, number, Rules.Text(request.Reason, "Motif", 240), at, scope.UserId, target.Lines);
        await tx.AddPosReturnReversalAsync(reversal, ct);
        await ReverseSourceReturnIdentificationAsync(tx, scope, new(target.Id, target.Number, target.Reason, target.At, target.Lines, target.Identification), new(reversal.Id, reversal.Number, reversal.At), "PosReturnReversal", null, ct);
        if (ha is not null) await HaPosBeforeNativeStockAsync(tx, scope, ha, [.. target.Lines.Select(x => (x.ProductId, -x.QuantityMilli))], ct);
        foreach (var line in target.Lines.OrderBy(x => x.ProductId))
        {
            // Each reversal movement takes back the quantity the return put into stock.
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
        await using var tx = await coj.BeginReadAsync(scope, ct);
        if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        return await tx.PosReturnReversalsAsync(saleId, ct);
    }
}
