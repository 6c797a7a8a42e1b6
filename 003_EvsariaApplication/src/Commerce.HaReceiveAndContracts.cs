/*
 * Records the receipt of a transfer against what was sent, and creates or ends an employment
 * contract. Receiving reads the sent lines from the last ledger event and checks each counted
 * line. It then adds the received and remaining quantities to each line and to the transfer
 * document, and returns an operation from the transit warehouse to the destination. A contract
 * change locks the employee first and checks the contract version. It then applies the create or
 * end rules and appends a history event before saving.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{

    private static HaTransferOperation ReceiveHabillementTransferOperation(ReceiveHabillementTransfer q, HaTransferState state, DateTimeOffset at)
    {
        HaTransferOpen(state, "envoye", "transit");
        IReadOnlyList<HaTransferEvent> events = state.Ledger.Events;
        // The sent quantities come from the latest ledger event, so the ledger must hold at least
        // one event.
        IReadOnlyList<HaTransferLineResult> sent = events[events.Count - 1].Result.Lines;
        // The distinct-index count equal to the sent count, together with the equal line count,
        // means each line is counted exactly once. For example, with sent quantities 5, 2 and 4,
        // the counts {0:5, 1:1, 2:4} pass, while indexes 0, 1, 1 fail.
        HaTransferRequire(q.Lines != null && q.Lines.Count == sent.Count
            && q.Lines.All(x => x != null && x.LineIndex >= 0 && x.LineIndex < sent.Count && x.Quantity >= 0 && x.Quantity <= sent[x.LineIndex].Sent)
            && q.Lines.Select(x => x.LineIndex).Distinct().Count() == sent.Count,
            "Comptez chaque ligne une fois, entre zéro et sa quantité envoyée.", "عد كل سطر مرة واحدة بين الصفر وكميته المرسلة.",
            "HA_TRANSFER_INVALID", 422);
        // This runs only after the distinct check, because ToDictionary throws on duplicate keys.
        Dictionary<int, int> quantities = q.Lines.ToDictionary(x => x.LineIndex, x => x.Quantity);
        // Remaining is sent minus received. For example, 5 sent and 3 counted gives Received 3 and
        // Remaining 2.
        HaTransferLineResult[] lines = sent.Select(x => x with { Received = quantities[x.LineIndex], Remaining = x.Sent - quantities[x.LineIndex] }).ToArray();
        JsonObject document = HaTransferNode(state);
        JsonArray documentLines = document["lines"]!.AsArray();
        // Each document line gets its received count appended, pairing document lines with sent
        // lines by position.
        for (int i = 0; i < documentLines.Count; i++) documentLines[i]!.AsArray().Add(JsonValue.Create(lines[i].Received));
        document["status"] = "recu";
        document["rec"] = CashDayRules.Day(at).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        document["recBy"] = Rules.Text(q.ReceivedBy, "Réceptionné par", 120);
        document["recNote"] = HaTransferOptional(q.Note, 240) ?? "";
        // The transfer closes only when every line has Remaining 0, so a single short line keeps
        // it open.
        document["closed"] = lines.All(x => x.Remaining == 0);
        return new HaTransferOperation("received", document, lines, "transfer", HabillementTransferTransit.WarehouseId, state.Ledger.Origin.ToWarehouseId, null, null);
    }

    private async Task<(EmploymentContract Contract, Guid Id)> ChangeContractCoreAsync(IUnitOfWork tx, ChangeContract request, Scope scope, CancellationToken ct)
    {
        await RequireHrAsync(tx, ct);
        if (request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant de contrat requis. / معرف العقد مطلوب.", 422);
        // An existing contract's employee takes precedence over the employee named in the request.
        EmploymentContract? found = await tx.ContractAsync(request.Id, ct);
        Guid employeeId = found?.EmployeeId ?? request.EmployeeId
            ?? throw new RuleException("EMPLOYEE_NOT_FOUND", "Salarié requis. / الموظف مطلوب.", 404);
        // The contract is read again after locking the employee, so the version check sees the
        // state no concurrent change can alter.
        await tx.LockAsync($"hr:employee:{employeeId}", ct);
        EmploymentContract? prior = await tx.ContractAsync(request.Id, ct);
        // A new contract expects version 0. For an existing one, expected version 3 passes when
        // stored at 3, and ending it then saves version 4.
        if ((prior?.Version ?? 0) != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le contrat a changé. Rechargez-le. / تغير العقد. أعد تحميله.", 409);
        Employee employee = await tx.EmployeeAsync(employeeId, ct)
            ?? throw new RuleException("EMPLOYEE_NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
        DateTimeOffset at = clock.GetUtcNow();
        string? reason = HrRules.Optional(request.Reason, "Motif", 240);
        EmploymentContract contract;
        // Actions are matched as exact, case-sensitive strings, and anything else is rejected
        // below.
        if (request.Action == "Create")
        {
            if (prior is not null)
                throw new RuleException("CONTRACT_EXISTS", "Ce contrat existe déjà. / هذا العقد موجود مسبقا.", 409);
            if (employee.Status != "Active")
                throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.", 409);
            string kind = HrRules.ContractKind(request.Kind);
            DateOnly start = HrRules.Date(request.StartDate, "Début du contrat");
            DateOnly? end = request.EndDate is null ? null : HrRules.Date(request.EndDate, "Fin du contrat");
            if (start < employee.HireDate)
                throw new RuleException("INVALID_PERIOD", "Le contrat ne peut pas commencer avant l’embauche. / لا يمكن أن يبدأ العقد قبل التوظيف.", 422);
            // Only a CDI may lack an end date, and it must not have one at signature.
            if (kind != "CDI" && end is null)
                throw new RuleException("END_DATE_REQUIRED", $"Un contrat {kind} doit avoir une date de fin. / يجب أن يكون لعقد {kind} تاريخ نهاية.", 422);
            if (kind == "CDI" && end is not null)
                throw new RuleException("CDI_END_DATE", "Un CDI n’a pas de date de fin à la signature. / العقد غير محدد المدة ليس له تاريخ نهاية عند التوقيع.", 422);
            // When end is null this comparison is false, so an open-ended CDI passes.
            if (end < start)
                throw new RuleException("INVALID_PERIOD", "La fin du contrat précède son début. / نهاية العقد تسبق بدايته.", 422);
            IReadOnlyList<EmploymentContract> existing = await tx.ContractsAsync(employeeId, ct);
            // Only active contracts block a new period, so an ended contract may overlap.
            if (existing.Any(c => c.Status == "Active" && HrRules.Overlaps(c.StartDate, c.EndDate, start, end)))
                throw new RuleException("CONTRACT_OVERLAP", "Un contrat en cours couvre déjà cette période : clôturez-le d’abord. / يوجد عقد جار يغطي هذه الفترة مسبقا: أقفله أولا.", 409);
            contract = new EmploymentContract(request.Id, 1, employeeId, kind, Rules.Text(request.Position, "Poste", 120),
                start, end, HrRules.Salary(request.MonthlyBaseMinor), "Active", at, []);
        }
        else if (request.Action == "End")
        {
            if (prior is null)
                throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
            if (prior.Status != "Active")
                throw new RuleException("CONTRACT_TRANSITION", "Ce contrat est déjà clôturé. / هذا العقد مقفل مسبقا.", 409);
            // Ending a contract makes the reason mandatory, replacing the optional value read
            // earlier.
            reason = Rules.Text(request.Reason, "Motif de fin de contrat", 240);
            DateOnly end = HrRules.Date(request.EndDate, "Date de fin");
            if (end < prior.StartDate)
                throw new RuleException("INVALID_PERIOD", "La fin du contrat précède son début. / نهاية العقد تسبق بدايته.", 422);
            contract = prior with { Version = prior.Version + 1, EndDate = end, Status = "Ended" };
        }
        else
        {
            throw new RuleException("CONTRACT_TRANSITION", "Action inconnue. / إجراء غير معروف.", 409);
        }
        // Both actions append an event with the acting user, the time and the reason, keeping the
        // earlier history.
        contract = contract with { History = [.. contract.History, new HrEvent(request.Action, scope.UserId, at, reason)] };
        await tx.SaveContractAsync(contract, ct);
        return (contract, contract.Id);
    }
}
