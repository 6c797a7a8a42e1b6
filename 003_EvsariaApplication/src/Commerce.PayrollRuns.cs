/*
 * Three payroll commands (start a month, edit one draft payslip, and change a run's state) share
 * one pattern: demand PayrollWrite, run the work through ExecuteAsync with the command id and an
 * event name, and return the saved run with its id. Start and close take the "payroll" lock before
 * reading runs, and every save stores the run under a version one higher than the one read. A run
 * moves from Draft to Validated and back, or from Draft to Cancelled, and a cancelled run no
 * longer blocks its month.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Ouvre la paie du mois : un brouillon de bulletin par salarié dont le contrat, avec un
    /// salaire de base, couvre ce mois.
    /// </summary>
    public async Task<PayrollRun> StartPayrollAsync(Scope scope, Guid commandId, StartPayroll request, CancellationToken ct = default)
    {
        // Permission is checked before the unit of work opens, so an unauthorised caller never
        // starts a transaction.
        scope.Demand(Permission.PayrollWrite);
        return await ExecuteAsync(scope, Permission.PayrollWrite, commandId, "payroll.started", request, async tx =>
        {
        await RequirePayrollAsync(tx, ct);
        // The request itself is checked for null before its period is read, so a missing body
        // yields INVALID_ID rather than a null dereference.
        if (request == null || request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        // Both bounds are inclusive: 2020-01 and 2100-12 pass, Month 0 or 13 fails.
        if (request.Year is < 2020 or > 2100 || request.Month is < 1 or > 12) throw new RuleException("INVALID_PERIOD", "Mois invalide. / الشهر غير صالح.", 422);
        // The lock is taken before existing runs are read, so the duplicate-month check below runs
        // under it.
        await tx.LockAsync("payroll", ct);
        IReadOnlyList<PayrollRun> existing = await tx.PayrollRunsAsync(ct);
        // Only Cancelled runs are ignored, so a Draft or Validated run for the same year and month
        // blocks a new start, while a cancelled month can be started again.
        if (existing.Any(r => r.Year == request.Year && r.Month == request.Month && r.Status != "Cancelled")) throw new RuleException("PAYROLL_EXISTS", "Une paie existe déjà pour ce mois : ouvrez-la, ou annulez-la d’abord. / يوجد كشف أجور لهذا الشهر: افتحه أو ألغه أولا.", 409);
        // Rates are read once and stored on the run; later edits and refreshes compute with
        // run.Rates, not with the settings of that moment.
        PayrollSettings rates = await tx.PayrollSettingsAsync(ct);
        // Null means there are no earlier payslips to carry over; Refresh passes the run's current
        // ones instead.
        IReadOnlyList<Payslip> slips = await DraftPayslipsAsync(tx, request.Year, request.Month, null, rates, ct);
        // An empty draft is refused rather than saved, so every stored run has at least one
        // payslip.
        if (slips.Count == 0) throw new RuleException("NO_CONTRACT", "Aucun contrat avec un salaire de base sur ce mois (Personnel > Contrats). / لا يوجد عقد بأجر قاعدي في هذا الشهر (الموظفون › العقود).", 409);
        DateTimeOffset at = clock.GetUtcNow();
        // A new run starts at version 1 in Draft, with a single Start event in its history.
        var run = new PayrollRun(request.Id, 1, request.Year, request.Month, "Draft", rates, slips, at, scope.UserId, null, null, [new HrEvent("Start", scope.UserId, at, null)], null);
        await tx.SavePayrollRunAsync(run, ct);
        return (run, run.Id);
        }, ct);
    }

    /// <summary>
    /// Corrige un bulletin de brouillon : régime de travail spécial, jours d’absence non
    /// payés, ou une ligne ponctuelle. Le reste est recalculé d’un bloc.
    /// </summary>
    public async Task<PayrollRun> EditPayslipAsync(Scope scope, Guid commandId, EditPayslip request, CancellationToken ct = default)
    {
        scope.Demand(Permission.PayrollWrite);
        return await ExecuteAsync(scope, Permission.PayrollWrite, commandId, "payroll.payslip.edited", request, async tx =>
        {
        await RequirePayrollAsync(tx, ct);
        PayrollRun run = await DraftRunAsync(tx, request.RunId, request.ExpectedVersion, ct);
        var slips = run.Payslips.ToList();
        // Payslips are matched by employee id, and the first match is the one edited.
        int at = slips.FindIndex(s => s.EmployeeId == request.EmployeeId);
        if (at < 0) throw new RuleException("NOT_FOUND", "Bulletin introuvable dans cette paie. / قسيمة الأجر غير موجودة في هذا الكشف.", 404);
        Payslip current = run.Payslips[at];
        // Example: 22 paid working days with 3 sick days give a cap of 19, so UnpaidDays must be
        // from 0 to 19.
        int cap = current.PaidWorkingDays - current.SickDays;
        if (request.UnpaidDays < 0 || request.UnpaidDays > cap) throw new RuleException("INVALID_DAYS", $"Jours d’absence non payés : de 0 à {cap}. / أيام الغياب غير المدفوعة: من 0 إلى {cap}.", 422);
        // Only the regime, unpaid days and lines are replaced; every other figure is recomputed by
        // Compute from the run's frozen rates.
        Payslip edited = PayrollRules.Compute(current with { SpecialRegime = request.SpecialRegime, UnpaidDays = request.UnpaidDays, Lines = PayrollRules.Lines(request.Lines) }, run.Rates);
        // The check comes before the save, so a rejected edit leaves the stored run unchanged.
        if (edited.NetMinor < 0) throw new RuleException("NEGATIVE_NET", "Le net à payer deviendrait négatif : réduisez les retenues. / سيصبح الصافي للدفع سالبا: خفّض الاقتطاعات.", 422);
        slips[at] = edited;
        // The slips list is a copy, so the loaded run is not mutated; the new version is one above
        // the loaded one.
        PayrollRun next = run with { Version = run.Version + 1, Payslips = [.. slips] };
        await tx.SavePayrollRunAsync(next, ct);
        return (next, next.Id);
        }, ct);
    }

    /// <summary>
    /// Recalcule, valide, rouvre ou annule une paie. Valider fige le brouillon et ne le modifie
    /// plus ; rouvrir revient au brouillon — et refuse une paie encore imputée en trésorerie,
    /// qu’il faudra d’abord annuler. Annuler libère le mois : la paie peut être reprise.
    /// </summary>
    public async Task<PayrollRun> ClosePayrollAsync(Scope scope, Guid commandId, ClosePayroll request, CancellationToken ct = default)
    {
        scope.Demand(Permission.PayrollWrite);
        return await ExecuteAsync(scope, Permission.PayrollWrite, commandId, "payroll.changed", request, async tx =>
        {
        await RequirePayrollAsync(tx, ct);
        if (request == null || request.RunId == Guid.Empty) throw new RuleException("INVALID_ID", "Paie requise. / كشف الأجور مطلوب.", 422);
        await tx.LockAsync("payroll", ct);
        PayrollRun? current = await tx.PayrollRunAsync(request.RunId, true, ct);
        if (current == null) throw new RuleException("NOT_FOUND", "Paie introuvable. / كشف الأجور غير موجود.", 404);
        // A stale ExpectedVersion, for example 3 when the stored run is at 4, is rejected with 409
        // before any change.
        if (current.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La paie a changé. Rechargez-la. / تغير كشف الأجور. أعد تحميله.", 409);
        DateTimeOffset at = clock.GetUtcNow();
        string? reason = null;
        PayrollRun next;
        // Only four action and status pairs are accepted; Validate on an already Validated run,
        // for example, falls to the default and throws.
        switch (request.Action, current.Status)
        {
            case ("Refresh", "Draft"):
                // Refresh keeps the status and the frozen rates and rebuilds the slips, passing
                // the current ones in.
                next = current with
                {
                    Payslips = await DraftPayslipsAsync(tx, current.Year, current.Month, current.Payslips, current.Rates, ct)
                };
                break;
            case ("Validate", "Draft"):
                next = current with { Status = "Validated", ValidatedAt = at, ValidatedBy = scope.UserId };
                break;
            case ("Reopen", "Validated"):
                // Payments may be null; only entries whose status is Active block reopening.
                if (current.Payments is { } pays && pays.Any(p => p.Status == "Active")) throw new RuleException("PAYROLL_PAID", "Des paiements sont enregistrés en trésorerie pour cette paie : annulez-les d’abord. / توجد تسديدات مسجلة في الخزينة لهذا الكشف: ألغها أولا.", 409);
                // Reopen and Cancel record a reason read through Rules.Text with a 240 limit;
                // Refresh and Validate record none.
                reason = Rules.Text(request.Reason, "Motif de la réouverture", 240);
                // Clearing the validation stamps lets a later Validate set fresh ones.
                next = current with { Status = "Draft", ValidatedAt = null, ValidatedBy = null };
                break;
            case ("Cancel", "Draft"):
                reason = Rules.Text(request.Reason, "Motif de l’annulation", 240);
                next = current with { Status = "Cancelled" };
                break;
            default:
                throw new RuleException("PAYROLL_TRANSITION", "Action impossible dans l’état actuel de la paie. / العملية غير ممكنة في الحالة الحالية لكشف الأجور.", 409);
        }
        // Every accepted action bumps the version and appends one event; a null History counts as
        // empty.
        next = next with { Version = current.Version + 1, History = [.. current.History ?? [], new HrEvent(request.Action, scope.UserId, at, reason)] };
        await tx.SavePayrollRunAsync(next, ct);
        return (next, next.Id);
        }, ct);
    }
}
