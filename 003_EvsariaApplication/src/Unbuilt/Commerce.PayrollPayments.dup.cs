// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy, written on another payroll model (CNAM/pension/liability groups); built: Core-shaped body (Start/Edit/Close forward to Commerce.PayrollRuns):207
    public Task<PayrollRun> CancelPayrollPaymentAsync(Scope scope, Guid commandId, CancelPayrollPayment request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.payment.cancelled", request, async tx =>
        {
            // Taking the "payroll" lock before reading the run makes payroll commands that take
            // this lock run one after another. A run that is not found gives 404.
            await tx.LockAsync("payroll", ct); var run = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            // Only a Paid run can be cancelled, and ExpectedVersion must match exactly. Either
            // failure gives 409.
            if (run.Status != "Paid") throw new RuleException("PAYROLL_NOT_PAID", "Paie non payée. / كشف غير مدفوع.", 409); if (run.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            // A run that has a Settlement, or any treasury move that has a payment account, is not
            // a reversal and has a line on the PensionDue account (compared without case), is
            // handed to CancelCorrectableSalaryPaymentAsync. It returns at once, and the run
            // record here is left unchanged.
            var correctionMove = await tx.TreasuryMovesAsync(ct); if (run.Settlement is not null || correctionMove.Any(m => m.PaymentAccountId is { } && m.ReversesMoveId is null && m.Lines.Any(l => string.Equals(l.AccountNumber, PayrollRules.PensionDue, StringComparison.OrdinalIgnoreCase)))) { await tx.CancelCorrectableSalaryPaymentAsync(run, request.Reason, ct); return (run, run.Id); }
            // On the other path, the advance deductions tied to this run are released and its
            // salary liability group is cancelled at tx.Now.
            await tx.ReleaseAdvanceDeductionsAsync(PayrollAdvanceRules.ForPayroll(run), ct); await tx.CancelSalaryLiabilityGroupAsync(run, tx.Now, ct);
            // The run goes back to Closed with its version raised by one, and _faults.Hit marks
            // the named point after that update.
            await tx.UpdatePayrollRunAsync(run with { Status = "Closed", Version = run.Version + 1 }, ct); _faults.Hit("after-payroll-cancel"); return (run, run.Id);
        }, ct);

    // from second copy, written on another payroll model (CNAM/pension/liability groups); built: Core-shaped body (Start/Edit/Close forward to Commerce.PayrollRuns):135
    public Task<PayrollRun> PayPayrollAsync(Scope scope, Guid commandId, PayPayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.paid", request, async tx =>
        {
            await tx.LockAsync("payroll", ct); var before = await tx.PayrollRunAsync(request.RunId, true, ct) ?? throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
            // Only a Closed run can be paid, and its version must match the request.
            if (before.Status != "Closed") throw new RuleException("PAYROLL_NOT_CLOSED", "Validez d’abord. / أكد أولاً.", 409); if (before.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Paie changée. Rechargez. / تغير كشف الأجور. أعد التحميل.", 409);
            // When treasury is not ready, paymentAccountId stays null, which later selects the
            // LegacyMemorial settlement mode.
            var treasuryReady = await tx.TreasuryReadyAsync(ct); Guid? paymentAccountId = null;
            if (treasuryReady)
            {
                // A null PaymentAccountId, an unknown account or an inactive account all give the
                // same 404.
                var account = request.PaymentAccountId is { } id ? await tx.TreasuryAccountAsync(id, true, ct) : null;
                if (account is not { Active: true }) throw new RuleException("NOT_FOUND", "Compte de paiement introuvable. / حساب الدفع غير موجود.", 404);
                paymentAccountId = account.Id;
            }
            // duesTotals gathers, for each payslip, its PensionAmountMinor plus the sum of its
            // quotity deductions.
            decimal totals = 0m, duesTotals = 0m; var draft = new List<Payslip>();
            foreach (var s in before.Payslips)
            {
                // The EditionDue lines must add up to a whole number that is not negative. For
                // example, 12.5 is rejected.
                var editionDue = s.Lines.Where(l => l.Code == PayrollRules.EditionDue).Sum(l => l.Amount); if (editionDue < 0m || decimal.Floor(editionDue) != editionDue) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                // A quotity applies only in the run's own year and month, and only when the
                // seniority computed from its apply year and month reaches ApplyYearsService.
                var quotities = HrRules.Quotities().Where(q => q.Year == before.Year && q.Month == before.Month
                    && PayrollRules.Seniority(s.Seniority, q.ApplyYear, q.ApplyMonth) >= q.ApplyYearsService);
                // Salary plus taxable line amounts, scaled by 0.001. For example, 100000 plus
                // 20000 gives 120.
                var gross = (s.SalaryMinor + s.Lines.Where(l => l.Taxable).Sum(l => l.Amount)) * .001m;
                // Each deduction is the ceiling of gross × Percent / 100, capped at MaxMinor ×
                // 0.001. For example, gross 120 at 5% gives 6, and with MaxMinor 4000 it becomes
                // 4.
                var quotityDeductions = quotities.Select(q => new { Quotity = q, DeductionMinor = Math.Min(decimal.Ceiling(gross * q.Percent / 100m), q.MaxMinor * .001m) }).ToArray();
                if (quotityDeductions.Any(q => q.DeductionMinor < 0m || decimal.Floor(q.DeductionMinor) != q.DeductionMinor)) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                // regularDue adds the scaled minor fields plus the parsed CnamBase9019 ×
                // WorkedDays / 26. decimal.Parse throws on text that is not a number, and a result
                // that is negative or not whole gives 409.
                var regularDue = s.NetMinor * .001m + s.CnamEmployerMinor * .001m + s.StateRetentionMinor * .001m + s.Pension.TotalMinor * .001m + s.TaxAmountMinor * .001m + s.HealthAmountMinor * .001m + decimal.Parse(s.Rates.CnamBase9019) * s.WorkedDays / 26m; if (regularDue < 0m || decimal.Floor(regularDue) != regularDue) throw new RuleException("INVALID_TOTAL", "Montant impayable. / مبلغ غير صالح.", 409);
                var quotityTotal = quotityDeductions.Sum(q => q.DeductionMinor);
                // Each payslip gains one PensionDue line split into staff and employer parts, plus
                // one deduction line per quotity coded "SalaireRetenueQu-" followed by its
                // Priority.
                draft.Add(s with { Lines = s.Lines.Append(new(PayrollRules.PensionDue, "Tra", LineRole.Taxable, s.PensionAmountMinor * .001m, 0, null) { Staff = s.PensionStaffMinor * .001m, Employer = s.PensionEmployerMinor * .001m }).Concat(quotityDeductions.Select(q => new PayLine("SalaireRetenueQu-" + q.Quotity.Priority, "Reten", LineRole.Deduction, q.DeductionMinor, 0, null) { Staff = q.DeductionMinor }) ).ToArray() }); totals += regularDue; duesTotals += (decimal)s.PensionAmountMinor + quotityTotal;
            }
            // Settlement is dated tx.CurrentDay, and its mode is Treasury only when an account was
            // chosen.
            var paid = before with { Status = "Paid", Version = before.Version + 1, Payslips = draft, PaidAccountId = paymentAccountId, Settlement = new(tx.CurrentDay, paymentAccountId is null ? PayrollRules.SettlementMode.LegacyMemorial : PayrollRules.SettlementMode.Treasury) };
            if (treasuryReady)
            {
                if (paymentAccountId is not { } accountId) throw new RuleException("TREASURY_NOT_READY", "Comptes de trésorerie requis. / حسابات الخزينة مطلوبة.", 409);
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, duesTotals, "PayrollPayment");
                decimal reversal = 0m;
                // The three tax and CNAM codes repeat once for each payslip, followed by the fixed
                // pension, retention, credit and advance codes.
                IReadOnlyList<(string Code, string Lang)> reversalRefs = [.. before.Payslips.SelectMany(s => new[] { ("ImpotDirectEmployeet", "هم"), ("ImpotDirectEmployeurEtat", "هم"), ("CnamEmployeur", "هم") }), (PayrollRules.PensionDue, "Tra"), ("105214411102", "هـ"), ("SalaireRetenueQuO", "هـ"), ("SalaireRetenueQu2", "هـ"), ("SalaireRetenueQu3", "هـ"), ("SalaireRetenueQu4", "هـ"), ("SalaireRetenueQu5", "هـ"), ("SalaireRetenueQu6", "هـ"), ("SalaireRetenueQu7", "هـ"), ("SalaireRetenueQu8", "هـ"), ("SalaireRetenueQu9", "هـ"), ("SalaireRetenueQu10", "هـ"), ("credit-impot", "هم"), ("AvanceRetenueRem", "هم")];
                // legacyPayables maps each employee to the remaining amount that CorrectionRules
                // returns for the summed EditionDue payable and remaining values.
                var liabilities = await tx.LiabilityAccountsAsync(reversalRefs.Select(r => r.Code).ToArray(), ct); var balances = await tx.LiabilityAccountBalancesAsync(ct); var legacyPayables = before.Payslips.SelectMany(s => s.Lines.Where(l => l.Code == PayrollRules.EditionDue).Select(l => (Employee: s.EmployeeId, Payable: (long)l.Amount, Remaining: CorrectionRules.RemainingPayrollMinor(s.EmployeeId, (long)l.Amount, l.Amount)))).GroupBy(x => x.Employee, x => (x.Payable, x.Remaining)).ToDictionary(g => g.Key, g => CorrectionRules.RemainingPayrollMinor(g.Key, g.Sum(x => x.Payable), g.Sum(x => x.Remaining)));
                // A liability account missing for a code is created on the spot. Only positive
                // remaining balances add to the reversal, scaled by 0.001.
                foreach (var (Code, Lang) in reversalRefs) { var account = liabilities.GetValueOrDefault(Code) ?? await tx.CreateLiabilityAccountAsync(Code, Lang, ct); var balance = CorrectionRules.RemainingSalaryLiabilityMinor((decimal)balances.GetValueOrDefault(account.Code), tx.Now.Year); if (balance > 0m) reversal += balance * .001m; }
                foreach (var item in legacyPayables) if (item.Value > 0L) reversal += (decimal)item.Value * .001m;
                // The reversal is rounded to three decimals with banker's rounding. When the
                // payslips' NetMinor total exceeds it, payment stops with NetSettlementCode.
                reversal = decimal.Round(reversal, 3, MidpointRounding.ToEven); if (paid.Payslips.Sum(s => s.NetMinor) > reversal) throw new RuleException(CorrectionRules.NetSettlementCode, "Le net de paie ne peut pas dépasser le passif salarial restant.", 409);
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, reversal, "PayrollPayment");
                // The treasury move carries two lines, the net total and duesTotals, each scaled
                // by 0.001 and dated paid.PaidAt.
                await tx.CreateTreasuryMoveAsync(new TreasuryMove(Guid.NewGuid(), "PayrollPayment", paid.Id, accountId, "TKHL", false, [new("105211250101", paid.Payslips.Sum(s => s.NetMinor) * .001m, 0), new("105214411102", duesTotals * .001m, 0)], paid.PaidAt), ct: ct); _faults.Hit("after-payroll-treasury");
            }
            else
            {
                // Without treasury, only the dues liability group is created, and no reversal or
                // treasury move follows.
                await tx.CreateSalaryLiabilityGroupAsync(paid, 0L, duesTotals, "PayrollPayment"); _faults.Hit("after-payroll-pay");
            }
            // The id returned is before.Id, which is the same run id as paid.
            return (paid, before.Id);
        }, ct);

    // from second copy, written on another payroll model (CNAM/pension/liability groups); built: Core-shaped body (Start/Edit/Close forward to Commerce.PayrollRuns):113
    public Task<PayrollRun> ClosePayrollAsync(Scope scope, Guid commandId, ClosePayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.changed", request, async tx =>
        {
            // The run is loaded through DraftRunAsync with the expected version.
            var run = await DraftRunAsync(tx, request.RunId, request.ExpectedVersion, ct);
            var payslips = await DraftPayslipsAsync(tx, run.Year, run.Month, run.Payslips, run.Settings, ct);
            decimal totals = 0m;
            // Each payslip must have a NetMinor that is not negative and a CnamBase9019 that
            // parses as an int, and each of its lines must have a whole amount that is not
            // negative and a quantity that is not negative. Any failure rejects the whole close
            // with NEGATIVE_NET. Otherwise totals adds the scaled minor fields plus cnam ×
            // WorkedDays / 26.
            foreach (var s in payslips) { if (s.NetMinor < 0L || !int.TryParse(s.Rates.CnamBase9019, out var cnam) || s.Lines.Any(l => l.Amount < 0m || decimal.Floor(l.Amount) != l.Amount || l.QuantityMilli < 0L)) throw new RuleException("NEGATIVE_NET", "Bulletin impayable. / كشف غير قابل للدفع.", 409); totals += s.NetMinor * .001m + s.CnamEmployerMinor * .001m + s.StateRetentionMinor * .001m + s.Pension.TotalMinor * .001m + s.TaxAmountMinor * .001m + s.HealthAmountMinor * .001m + cnam * s.WorkedDays / 26m; }
            var closed = run with { Payslips = payslips, Status = "Closed", Version = run.Version + 1 };
            // Each payslip adds three liability entries: income tax, employer CNAM and state
            // retention, each scaled by 0.001.
            IReadOnlyList<(string, string, decimal, string)> liabilities = payslips.SelectMany(s => new[] { ("ImpotDirectEmployeet", "هم", s.TaxAmountMinor * .001m, (null as string)!), ("CnamEmployeur", "هم", (decimal)s.CnamEmployerMinor * .001m, (null as string)!), ("ImpotDirectEmployeurEtat", "هم", (decimal)s.StateRetentionMinor * .001m, (null as string)!) }).ToArray();
            // The group is created against the run as loaded, with totals and the
            // "avances-salariales" tag, before the Closed run is saved.
            await tx.CreateSalaryLiabilityGroupAsync(run, 0L, totals, "PayrollClose", [], ["avances-salariales"], ct, liabilities);
            await tx.UpdatePayrollRunAsync(closed, ct); _faults.Hit("after-payroll-close"); return (closed, run.Id);
        }, ct);

    // from second copy, written on another payroll model (CNAM/pension/liability groups); built: Core-shaped body (Start/Edit/Close forward to Commerce.PayrollRuns):102
    public Task<PayrollRun> EditPayslipAsync(Scope scope, Guid commandId, EditPayslip request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.payslip.edited", request, async tx =>
        {
            var run = await DraftRunAsync(tx, request.RunId, request.ExpectedVersion, ct);
            // The employee must match exactly one payslip. Both zero and duplicate matches give
            // 404.
            if (run.Payslips.Count(s => s.EmployeeId == request.EmployeeId) != 1) throw new RuleException("NOT_FOUND", "Bulletin introuvable. / الكشف غير موجود.", 404);
            // Only the matching payslip is rebuilt and recomputed with the run's Settings. The
            // null-forgiving casts let null request fields through, and .Value on a null
            // AvantageMinor or WorkedDays throws.
            var payslips = run.Payslips.Select(s => s.EmployeeId != request.EmployeeId ? s : PayrollRules.Compute(s with { Kind = request.Kind!, AvantageNote = request.AvantageNote!, AvantageMinor = request.AvantageMinor!.Value, Lines = request.Lines!, WorkedDays = request.WorkedDays!.Value, Rates = request.Rates! }, run.Settings)).ToArray();
            var edited = run with { Version = run.Version + 1, Payslips = payslips }; await tx.UpdatePayrollRunAsync(edited, ct); return (edited, run.Id);
        }, ct);

    // from second copy, written on another payroll model (CNAM/pension/liability groups); built: Core-shaped body (Start/Edit/Close forward to Commerce.PayrollRuns):91
    public Task<PayrollRun> StartPayrollAsync(Scope scope, Guid commandId, StartPayroll request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Achats, commandId, "payroll.started", request, async tx =>
        {
            // The payroll requirement is checked before the month lookup.
            await RequirePayrollAsync(tx, ct);
            // Only one run is allowed per year and month, and a second start gives 409.
            if (await tx.PayrollRunByMonthAsync(request.Year, request.Month, false, ct) is not null) throw new RuleException("PAYROLL_EXISTS", "Paie déjà créée. / كشف الأجور موجود.", 409);
            var run = new PayrollRun(Guid.NewGuid(), request.Year, request.Month, "Draft", 1, null, null, [], tx.Now);
            // Passing null as the earlier payslips makes the drafts come from scratch for the new
            // month.
            var payslips = await DraftPayslipsAsync(tx, run.Year, run.Month, null, run.Settings, ct);
            // The run is stored and returned with its drafted payslips, at version 1 in Draft
            // status.
            await tx.AddPayrollRunAsync(run with { Payslips = payslips }, ct); _faults.Hit("after-payroll-start"); return (run with { Payslips = payslips }, run.Id);
        }, ct);
}
