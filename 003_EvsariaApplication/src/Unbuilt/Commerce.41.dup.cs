// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs LedgerKeys, HrRules.StatusActive/OverlapsOrBridges, ChangeAbsence.Type:297
    /// <summary>Absence / congé : saisir / annuler. Refusée si elle chevauche une autre absence active.</summary>
    public Task<Absence> ChangeAbsenceAsync(Scope scope, Guid commandId, ChangeAbsence request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "hr.absence.changed", request, async tx =>
        {
            await RequireHrAsync(tx, ct);
            await tx.LockAsync(LedgerKeys.Absences, ct);
            var employee = await tx.EmployeeAsync(request.EmployeeId, ct) ?? throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
            var at = cok.GetUtcNow();
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            Absence next;
            switch (request.Action)
            {
                case "Create":
                    if (await tx.AbsenceAsync(request.Id, ct) is not null) throw new RuleException("ABSENCE_EXISTS", "Cette absence existe déjà. / هذا الغياب موجود مسبقا.");
                    if (employee.Status != HrRules.StatusActive) throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.");
                    var start = HrRules.Date(request.StartDate, "Date de début");
                    var end = HrRules.Date(request.EndDate, "Date de fin");
                    if (end < start) throw new RuleException("INVALID_PERIOD", "La date de fin précède le début. / تاريخ النهاية يسبق البداية.");
                    if (start < employee.HireDate) throw new RuleException("INVALID_PERIOD", "Une absence ne peut pas commencer avant l’embauche. / لا يمكن أن يبدأ الغياب قبل التوظيف.");
                    // A new absence is refused if it overlaps or bridges any stored absence of the
                    // employee, checked under the absences lock.
                    if ((await tx.AbsencesAsync(employee.Id, ct)).Any(a => HrRules.OverlapsOrBridges(a, start, end))) throw new RuleException("ABSENCE_OVERLAP", "Cette période chevauche, ou relie par une suite continue, une absence déjà enregistrée. / هذه الفترة تتقاطع أو تربط بسلسلة متصلة مع غياب مسجل مسبقا.");
                    next = new Absence(request.Id, 1, employee.Id, HrRules.Optional(request.Type, "Type d’absence", 80), start, end, reason, HrRules.StatusActive, at);
                    break;
                case "Cancel":
                    var prior = await tx.AbsenceAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Absence introuvable. / الغياب غير موجود.", 404);
                    // Only a cancel checks the version. A create is protected by the existence
                    // check on the id instead.
                    if ((prior.Version != request.ExpectedVersion)) throw new RuleException("VERSION_CONFLICT", "L’absence a changé. Rechargez-la. / تغير الغياب. أعد تحميله.", 409);
                    if (prior.Status != HrRules.StatusActive) throw new RuleException("ALREADY_CANCELLED", "Cette absence est déjà annulée. / هذا الغياب ملغى مسبقا.");
                    reason = Rules.Text(request.Reason, "Motif d’annulation", 240);
                    next = prior with { Version = prior.Version + 1, Status = HrRules.StatusCancelled };
                    break;
                default:
                    throw new RuleException("ABSENCE_TRANSITION", "Action inconnue. / إجراء غير معروف.");
            }
            await tx.SaveAbsenceAsync(next, ct);
            return (next, next.Id);
        }, ct);

    // from dead code: nothing calls it; needs LedgerKeys, HrRules.StatusActive, IUnitOfWork.ContractNumberAsync/NextContractNumberAsync:232
    /// <summary>Contrat de travail : démarrer / modifier / clôturer. <see cref="Permission.HrManage"/>.</summary>
    /// <remarks>Tout se joue sous le verrou des contrats.</remarks>
    public Task<EmploymentContract> ChangeContractAsync(Scope scope, Guid commandId, ChangeContract request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "hr.contract.changed", request, async tx =>
        {
            await RequireHrAsync(tx, ct);
            // Every check that follows depends on this single contracts lock.
            await tx.LockAsync(LedgerKeys.Contracts, ct);
            var prior = await tx.ContractAsync(request.Id, ct);
            if ((prior?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Le contrat a changé. Rechargez-le. / تغير العقد. أعد تحميله.", 409);
            var employee = await tx.EmployeeAsync(request.EmployeeId, ct) ?? throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
            var at = cok.GetUtcNow();
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            // Le numéro attendu ne doit pas déjà appartenir à un autre contrat.
            if (request.ExpectedNumber is not null)
            {
                // On a create, no other contract is looked up by number, and prior is null at this
                // point. So the number is checked for uniqueness only when a contract is updated
                // or terminated.
                var recorded = request.Action switch { "Create" => prior, _ => await tx.ContractNumberAsync(request.ExpectedNumber, ct) };
                if (recorded is not null && recorded.Id != prior?.Id) throw new RuleException("CONTRACT_NUMBER_CLAIMED", $"Le contrat n°{request.ExpectedNumber} porte déjà le n°{recorded.Number}. / العقد رقم {request.ExpectedNumber} يحمل رقم {recorded.Number}.");
            }
            EmploymentContract next;
            switch (request.Action)
            {
                case "Create":
                    if (prior is not null) throw new RuleException("CONTRACT_EXISTS", "Ce contrat existe déjà. / هذا العقد موجود مسبقا.");
                    if (employee.Status != HrRules.StatusActive) throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.");
                    var start = HrRules.Date(request.StartDate, "Date de début");
                    // A new contract is refused if it starts before the hire date or if the
                    // employee already has an active contract, so an employee has at most one
                    // active contract at a time.
                    if (start < employee.HireDate) throw new RuleException("INVALID_PERIOD", "Un contrat ne peut pas commencer avant l’embauche. / لا يمكن أن يبدأ العقد قبل التوظيف.");
                    if ((await tx.ContractsAsync(employee.Id, ct)).Any(c => c.Status == HrRules.StatusActive)) throw new RuleException("OVERLAPPING_CONTRACT", "Ce salarié a déjà un contrat en cours : clôturez-le d’abord. / لهذا الموظف عقد جار: أقفله أولا.");
                    // Without an expected number, the next number for the current UTC year is
                    // drawn.
                    next = new EmploymentContract(request.Id, 1, employee.Id, request.ExpectedNumber ?? await tx.NextContractNumberAsync(at.Year, ct), HrRules.Optional(request.Type, "Type de contrat", 80),
                        HrRules.Optional(request.JobTitle, "Fonction", 120), start, HrRules.Date(request.EndDate, "Date de fin"),
                        HrRules.LeaveDays(request.AnnualLeaveDays), HrRules.GrossCents(request.GrossMonthlyCents), "Active", null, at, []);
                    break;
                case "Update":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
                    next = prior with
                    {
                        Version = prior.Version + 1,
                        Type = HrRules.Optional(request.Type, "Type de contrat", 80),
                        JobTitle = HrRules.Optional(request.JobTitle, "Fonction", 120),
                        StartDate = prior.StartDate, EndDate = HrRules.Date(request.EndDate, "Date de fin"),
                        AnnualLeaveDays = HrRules.LeaveDays(request.AnnualLeaveDays),
                        GrossMonthlyCents = HrRules.GrossCents(request.GrossMonthlyCents),
                    };
                    break;
                case "Terminate":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
                    if (prior.Status != HrRules.StatusActive) throw new RuleException("ALREADY_TERMINATED", "Ce contrat est déjà clôturé. / هذا العقد مختوم مسبقا.");
                    reason = Rules.Text(request.Reason, "Motif de clôture", 240);
                    next = prior with { Version = prior.Version + 1, Status = "Terminated", TerminatedDate = HrRules.Date(request.TerminatedDate, "Date de clôture") };
                    break;
                default:
                    throw new RuleException("CONTRACT_TRANSITION", "Action inconnue. / إجراء غير معروف.");
            }
            await tx.SaveContractAsync(next, ct);
            return (next, next.Id);
        }, ct);
}
