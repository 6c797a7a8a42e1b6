/*
 * Applies habillement transfer operations to warehouse, transit and stock quantities and records
 * each one in a per-transfer ledger. The same part also manages HR records (employees, contracts,
 * absences) and holds guards for the imports module. Every HR change runs inside ExecuteAsync with
 * Permission.HrManage, a command id and an event name. Each change first checks that the HR module
 * is installed, then takes a lock, compares the stored version with the expected one, builds the
 * next record with a higher version and saves it. HrOverviewAsync only reads, inside a read
 * transaction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Business operations. Atomic, idempotent, optimistically concurrent mutations; read operations.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Works out a per-product quantity from the action, then moves stock according to op.Movement.
    /// A transfer shifts quantity between the two warehouses and collects warehouse lines. A loss
    /// takes quantity out of transit and lowers the stock balance. A restore raises both the
    /// balance and transit. It then writes a "TR" warehouse document and/or a stock document, and
    /// marks the reversed command cancelled if there is one. Finally it appends the event to the
    /// ledger, checks the ledger size, and saves the transfer data, the ledger and the transit
    /// state.
    /// </summary>
    private async Task<HabillementTransferResult> HaTransferApplyAsync(IUnitOfWork tx, Scope scope, Guid commandId, HaTransferOrigin origin, IReadOnlyList<HaTransferEvent> events, HaTransferOperation op, HaTransitState transit, IReadOnlyDictionary<Guid, HaTransferProduct> products, DateTimeOffset at, CancellationToken ct)
    {
        // previous is null when the transfer has no events yet. "gap-reopened" dereferences it, so
        // that action needs an earlier event.
        var previous = events.LastOrDefault();
        // gap-reopened moves back what the previous result had returned plus lost; for example
        // Returned 3 and Lost 2 give 5. An unknown action yields an empty map: no stock moves, but
        // the event is still recorded.
        var moved = op.Action switch { "sent" or "cancelled" => HaTransferQuantities(op.Lines, x => x.Sent), "received" => HaTransferQuantities(op.Lines, x => x.Received), "gap-return" => HaTransferQuantities(op.Lines, x => x.Returned), "gap-loss" => HaTransferQuantities(op.Lines, x => x.Lost), "gap-reopened" => HaTransferQuantities(previous!.Result.Lines, x => x.Returned + x.Lost), _ => new Dictionary<Guid, long>() };
        // Zero and negative quantities are dropped. Writes and document lines follow product id
        // order.
        var copies = moved.Where(x => x.Value > 0).OrderBy(x => x.Key).ToArray();
        WarehouseDocument? warehouseDocument = null;
        StockDocument? stockDocument = null;
        var warehouseLines = new List<WarehouseDocumentLine>();
        var stockLines = new List<StockDocumentLine>();
        // Warehouses are checked only for a transfer that actually moves something. Ids accepted
        // by HaTransferReserved skip the active-warehouse check.
        if (op.Movement == "transfer" && copies.Length > 0)
        {
            if (!HaTransferReserved(op.FromWarehouseId)) await ActiveWarehouseAsync(tx, op.FromWarehouseId, "Dépôt de départ", ct);
            if (!HaTransferReserved(op.ToWarehouseId)) await ActiveWarehouseAsync(tx, op.ToWarehouseId, "Dépôt d'arrivée", ct);
        }
        foreach (var (productId, quantity) in copies)
        {
            var product = products[productId];
            // Throws through HaTransferCheck unless the quantity is positive and HaTransferWhole
            // accepts it.
            HaTransferCheck(quantity > 0 && HaTransferWhole(quantity));
            if (op.Movement == "transfer")
            {
                // Both quantities come from Qty using the origin and the product snapshot, not
                // from a fresh read of the store.
                var available = Qty(op.FromWarehouseId, origin, product);
                var destination = Qty(op.ToWarehouseId, origin, product);
                // For example, available 10 and quantity 12 is refused with HA_TRANSFER_CONSUMED
                // (409).
                HaTransferRequire(available >= quantity, "Le stock du dépôt d'origine a été consommé ou déplacé. L'opération est refusée.", "استهلك مخزون المستودع الأصلي أو نقل. رفضت العملية.", "HA_TRANSFER_CONSUMED", 409);
                // The destination after the move must stay at or below Rules.MaxQuantity; 0 +
                // quantity is checked the same way.
                HaTransferRequire(destination + quantity <= Rules.MaxQuantity, "La quantité du dépôt d'arrivée dépasse sa limite.", "كمية مستودع الوصول تتجاوز حدها.", "STOCK_LIMIT", 409);
                // A Guid.Empty side gets no quantity write, but the line is still recorded from
                // the Qty values.
                if (op.FromWarehouseId != Guid.Empty) await tx.SetWarehouseQuantityAsync(op.FromWarehouseId, productId, available - quantity, ct);
                if (op.ToWarehouseId != Guid.Empty) await tx.SetWarehouseQuantityAsync(op.ToWarehouseId, productId, destination + quantity, ct);
                // The line keeps the source quantity before and after, plus the quantity moved:
                // available 10 and quantity 4 give 10, 6, 4.
                warehouseLines.Add(new(productId, product.Product.Reference, product.Product.Name, product.Product.Unit, available, available - quantity, quantity));
            }
            else if (op.Movement == "loss")
            {
                // Transit must hold the full quantity. Transit is lowered here in the loop, and
                // the stock line lowers the balance with checked arithmetic, so an overflow
                // throws.
                HaTransferCheck(product.Transit >= quantity);
                await tx.SetWarehouseQuantityAsync(HabillementTransferTransit.WarehouseId, productId, product.Transit - quantity, ct);
                stockLines.Add(StockRules.Line(product.Product, product.Balance, checked(product.Balance.QuantityMilli - quantity)));
            }
            else if (op.Movement == "restore")
            {
                // Both the stock balance and transit must stay within Rules.MaxQuantity after
                // adding the quantity.
                HaTransferRequire(product.Balance.QuantityMilli + quantity <= Rules.MaxQuantity && product.Transit + quantity <= Rules.MaxQuantity, "La remise en transit dépasse la limite du stock.", "تتجاوز الإعادة إلى العبور حد المخزون.", "STOCK_LIMIT", 409);
                // The transit increase for restore is not written here. It follows the stock
                // document.
                stockLines.Add(StockRules.Line(product.Product, product.Balance, checked(product.Balance.QuantityMilli + quantity)));
            }
            else throw HaTransferCorrupt();
        }
        if (warehouseLines.Count > 0)
        {
            // A sequence number is taken only when warehouse lines exist, numbered per year from
            // AlgYear(at) under the "TR" prefix.
            var year = AlgYear(at); var sequence = await tx.NextWarehouseNumberAsync("TR", year, ct); var number = WarehouseRules.Number("TR", year, sequence);
            // The reason text joins HaTransferReason, the origin code and the action. ReversalOf
            // links a reversing command to the one it undoes.
            warehouseDocument = new WarehouseDocument(commandId, number, "Transfer", at, scope.UserId, op.FromWarehouseId, op.ToWarehouseId, HaTransferReason + origin.Code + " · " + op.Action, warehouseLines, ReversalOf: op.ReversesCommandId);
            await tx.AddWarehouseDocumentAsync(warehouseDocument, ct);
        }
        if (stockLines.Count > 0)
        {
            // Only loss and restore produce stock lines, so the kind is "Issue" for loss and
            // "Receipt" for restore.
            stockDocument = new StockDocument(commandId, op.Movement == "loss" ? "Issue" : "Receipt", at, scope.UserId, scope.DeviceId, HaTransferReason + origin.Code + " · " + op.Action, stockLines, ReversalOf: op.ReversesCommandId);
            await WriteStockDocumentAsync(tx, stockDocument, ct);
            // For restore, transit quantities are raised only after WriteStockDocumentAsync has
            // returned.
            if (op.Movement == "restore") foreach (var (productId, quantity) in copies) await tx.SetWarehouseQuantityAsync(HabillementTransferTransit.WarehouseId, productId, products[productId].Transit + quantity, ct);
        }
        _faults.Hit("after-ha-transfer-stock");
        DocCancel? cancellation = null;
        // On a reversal, the original command is marked cancelled. The table is stock_documents
        // when this operation wrote a stock document, otherwise warehouse_documents. The
        // cancellation carries the new warehouse document number when there is one.
        if (op.ReversesCommandId is Guid originalCommand)
        {
            cancellation = new DocCancel(at, scope.UserId, null, op.CancellationReason, commandId, warehouseDocument?.Number);
            await Pcu(tx).MarkCancelledAsync(stockDocument is null ? "warehouse_documents" : "stock_documents", originalCommand, cancellation, ct);
        }
        // The version is the event count plus one: three earlier events give version 4. checked
        // throws on overflow.
        var version = checked(events.Count + 1);
        var data = J<JsonObject>(op.Data); var status = HaS(data, "status");
        // The result counts as closed when the status is "annule" or the data's "closed" field is
        // JSON true. SHA-256 hashes of the data and the origin are stored with it.
        var result = new HabillementTransferResult(origin.TransferDocumentId, version, version, status, status == "annule" || Jr.Get(data, "closed") is { ValueKind: JsonValueKind.True }, origin.FromWarehouseId, origin.ToWarehouseId, HabillementTransferTransit.WarehouseId, op.Lines, warehouseDocument, stockDocument) { Action = op.Action, TransferSha256 = HaTransferHash(data), OriginSha256 = HaTransferHash(J<HaTransferOrigin>(origin)), At = at, By = scope.UserId, DeviceId = scope.DeviceId };
        var current = new HaTransferEvent(commandId, at, scope.UserId, scope.DeviceId, result, data, op.ReversesCommandId, cancellation);
        // The transition is validated on the fully built event against the previous one, before
        // anything is saved to the ledger.
        HaTransferValidateTransition(origin, previous, current);
        // The new ledger holds the origin, every earlier event and the current one.
        var ledger = new HaTransferLedger(1, origin, [.. events, current]);
        var serialized = JsonSerializer.Serialize(new TdItem(origin.TransferDocumentId, version, J<HaTransferLedger>(ledger)), Wire.Json);
        // The whole serialized ledger must fit in 8,000,000 characters, otherwise
        // HA_TRANSFER_HISTORY_LIMIT (409) is thrown before either save.
        HaTransferRequire(serialized.Length <= 8_000_000, "Le registre du transfert a atteint sa limite. L'historique est conservé.", "بلغ سجل التحويل حده. يحفظ السجل كاملا.", "HA_TRANSFER_HISTORY_LIMIT", 409);
        // The transfer data and the ledger are saved under the same version, and both receive
        // events.Count as the prior count.
        await tx.SaveTradeDocAsync("ha.transfers", origin.TransferDocumentId, version, JsonSerializer.Serialize(new TdItem(origin.TransferDocumentId, version, data), Wire.Json), events.Count, ct);
        await tx.SaveTradeDocAsync(HaTransferKind, origin.TransferDocumentId, version, serialized, events.Count, ct);
        // Transit state is saved from the previous result's lines and the new operation lines.
        await HaTransitSaveAsync(tx, transit, previous?.Result.Lines, op.Lines, ct);
        _faults.Hit("after-ha-transfer-documents");
        return result;
    }

    /// <summary>Le tableau RH de l'année. Rôle : <see cref="Permission.HrManage"/>. Balance faite pour
    /// chaque salarié, prise du contrat en cours s'il y en a un.</summary>
    public async Task<HrOverview> HrOverviewAsync(Scope scope, int? year, CancellationToken ct = default)
    {
        // A missing year falls back to the current UTC year. Years outside 2000 to 2100 inclusive
        // are refused.
        scope.Demand(Permission.HrManage);
        var y = year ?? _timeProvider.GetUtcNow().Year;
        if (y < 2000 || y > 2100) throw new RuleException("INVALID_YEAR", "Année invalide. / سنة غير صالحة.");
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireHrAsync(tx, ct);
        var employees = await tx.EmployeesAsync(ct);
        var contracts = await tx.ContractsAsync(null, ct);
        var absences = await tx.AbsencesAsync(null, ct);
        // Each row takes the employee's Active contract with the latest start date, or null, plus
        // the leave balance that HrRules.Balance computes for year y over all absences.
        var rows = employees.Select(e => new EmployeeRow(e,
            contracts.Where(c => c.EmployeeId == e.Id && c.Status == "Active").OrderByDescending(c => c.StartDate).FirstOrDefault(),
            HrRules.Balance(e, absences, y))).ToArray();
        // An absence is listed when its start or end falls in y, so one running from December 2023
        // to January 2025 is not listed for 2024. Newest start comes first, and ties are broken by
        // Id.
        var shown = absences.Where(a => a.StartDate.Year == y || a.EndDate.Year == y).OrderByDescending(a => a.StartDate).ThenBy(a => a.Id).ToArray();
        // Contracts are passed unfiltered, across all years and statuses.
        return new HrOverview(y, rows, contracts, shown);
    }

    /// <summary>Salarié : créer / modifier / quitter / réintégrer. Historique toujours conservé.</summary>
    /// <remarks>Le quittage est refusé si un contrat est encore <c>Active</c> (clôturer d'abord) ou si des
    /// absences prévues tombent après la date de départ.</remarks>
    public Task<Employee> ChangeEmployeeAsync(Scope scope, Guid commandId, ChangeEmployee request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "hr.employee.changed", request, async tx =>
        {
            // Every HR operation starts by requiring the HR module to be installed.
            await RequireHrAsync(tx, ct);
            // The caller supplies the id even on Create.
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant de salarié requis. / معرف الموظف مطلوب.");
            // Deux verrous, dans cet ordre : un pour qui CRÉE (sans identifiant à viser au départ) et un
            // pour la fiche visée.
            await tx.LockAsync("hr:employees", ct);
            // The employee lock key is built from the requested id, so two commands on the same
            // employee wait for each other.
            await tx.LockAsync("hr:employee:" + request.Id.ToString(), ct);
            var prior = await tx.EmployeeAsync(request.Id, ct);
            // A missing record counts as version 0, so Create expects 0. An employee stored at
            // version 3 accepts only ExpectedVersion 3, otherwise 409.
            if ((prior?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La fiche a changé. Rechargez-la. / تغيرت البطاقة. أعد تحميلها.", 409);
            var at = _timeProvider.GetUtcNow();
            // The reason is optional here. Leave and Reinstate replace it with required text.
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            Employee next;
            switch (request.Action)
            {
                case "Create":
                    if (prior is not null) throw new RuleException("EMPLOYEE_EXISTS", "Ce salarié existe déjà. / هذا الموظف موجود مسبقا.", 409);
                    var code = HrRules.Code(request.Code);
                    // The code must be unique among all employees, including those who have left.
                    if ((await tx.EmployeesAsync(ct)).Any(e => e.Code == code)) throw new RuleException("DUPLICATE_EMPLOYEE_CODE", "Ce matricule est déjà utilisé. / رقم التسجيل هذا مستعمل مسبقا.", 409);
                    // A new employee starts at version 1, status Active, no leave date and empty
                    // history. The Create event is appended below.
                    next = new Employee(request.Id, 1, code,
                        Rules.Text(request.FirstName, "Prénom", 80), Rules.Text(request.LastName, "Nom", 80),
                        HrRules.Optional(request.JobTitle, "Fonction", 120), HrRules.Phone(request.Phone), HrRules.Email(request.Email),
                        HrRules.Date(request.HireDate, "Date d’embauche"), "Active", null,
                        HrRules.LeaveDays(request.AnnualLeaveDays), at, [], HrRules.Identity(request.Identity));
                    break;
                case "Update":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
                    // Contracts of any status that start before the new hire date block the
                    // update.
                    var hire = HrRules.Date(request.HireDate, "Date d’embauche");
                    // Un contrat antérieur à la nouvelle date d'embauche est interdit.
                    if ((await tx.ContractsAsync(prior.Id, ct)).Any(c => c.StartDate < hire))
                        throw new RuleException("HIRE_AFTER_CONTRACT", "Un contrat commence avant cette date d’embauche. / يوجد عقد يبدأ قبل تاريخ التوظيف هذا.", 409);
                    // Update leaves the code, status and leave date untouched.
                    next = prior with
                    {
                        Version = prior.Version + 1,
                        FirstName = Rules.Text(request.FirstName, "Prénom", 80),
                        LastName = Rules.Text(request.LastName, "Nom", 80),
                        JobTitle = HrRules.Optional(request.JobTitle, "Fonction", 120),
                        Phone = HrRules.Phone(request.Phone), Email = HrRules.Email(request.Email),
                        HireDate = hire, AnnualLeaveDays = HrRules.LeaveDays(request.AnnualLeaveDays),
                        // Une requête sans identité conserve celle déjà enregistrée.
                        Identity = request.Identity is null ? prior.Identity : HrRules.Identity(request.Identity),
                    };
                    break;
                case "Leave":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
                    if (prior.Status != "Active") throw new RuleException("EMPLOYEE_TRANSITION", "Ce salarié a déjà quitté l’entreprise. / هذا الموظف غادر المؤسسة مسبقا.", 409);
                    reason = Rules.Text(request.Reason, "Motif de départ", 240);
                    var left = HrRules.Date(request.LeftDate, "Date de départ");
                    if (left < prior.HireDate) throw new RuleException("INVALID_PERIOD", "La date de départ précède l’embauche. / تاريخ المغادرة يسبق التوظيف.");
                    // Any Active contract blocks leaving.
                    if ((await tx.ContractsAsync(prior.Id, ct)).Any(c => c.Status == "Active"))
                        throw new RuleException("ACTIVE_CONTRACT", "Clôturez d’abord le contrat en cours. / أقفل العقد الجاري أولا.", 409);
                    // Absences that HrRules.Counts keeps and that end after the leave date block
                    // leaving. An end on the leave date itself is allowed.
                    if ((await tx.AbsencesAsync(prior.Id, ct)).Any(a => HrRules.Counts(a) && a.EndDate > left))
                        throw new RuleException("FUTURE_ABSENCE", "Des absences prévues dépassent la date de départ : annulez-les d’abord. / توجد غيابات مبرمجة بعد تاريخ المغادرة: ألغها أولا.", 409);
                    // Status "Left" and the leave date are set together. Reinstate clears the
                    // date.
                    next = prior with { Version = prior.Version + 1, Status = "Left", LeftDate = left };
                    break;
                case "Reinstate":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
                    if (prior.Status != "Left") throw new RuleException("EMPLOYEE_TRANSITION", "Ce salarié est déjà actif. / هذا الموظف نشط مسبقا.", 409);
                    reason = Rules.Text(request.Reason, "Motif de réintégration", 240);
                    next = prior with { Version = prior.Version + 1, Status = "Active", LeftDate = null };
                    break;
                default:
                    throw new RuleException("EMPLOYEE_TRANSITION", "Action inconnue. / إجراء غير معروف.", 409);
            }
            // Every successful action appends one history event with the action, the user, the
            // time and the resolved reason. Nothing is removed.
            next = next with { History = [.. next.History, new HrEvent(request.Action, scope.UserId, at, reason)] };
            await tx.SaveEmployeeAsync(next, ct);
            // The record and its id go back to ExecuteAsync.
            return (next, next.Id);
        }, ct);

    /// <summary>Contrat de travail : démarrer / modifier / clôturer. <see cref="Permission.HrManage"/>.</summary>
    /// <remarks>Tout se joue sous le verrou des contrats.</remarks>
    public Task<EmploymentContract> ChangeContractAsync(Scope scope, Guid commandId, ChangeContract request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "hr.contract.changed", request, async tx =>
        {
            await RequireHrAsync(tx, ct);
            // A single lock covers all contracts, so contract changes run one at a time.
            await tx.LockAsync(LedgerKeys.Contracts, ct);
            var prior = await tx.ContractAsync(request.Id, ct);
            // A missing contract counts as version 0, so Create expects 0.
            if ((prior?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Le contrat a changé. Rechargez-le. / تغير العقد. أعد تحميله.", 409);
            // The employee comes from the request, else from the existing contract, else
            // Guid.Empty. Whichever is used must exist for every action, though only Create uses
            // it afterwards.
            var employee = await tx.EmployeeAsync(request.EmployeeId ?? prior?.EmployeeId ?? Guid.Empty, ct) ?? throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
            var at = _timeProvider.GetUtcNow();
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            // Le numéro attendu ne doit pas déjà appartenir à un autre contrat.
            if (request.ExpectedNumber is not null)
            {
                // The contract holding the number is looked up on every action. On a create, prior
                // is null at this point, so any contract already holding the number is refused.
                var recorded = await tx.ContractNumberAsync(request.ExpectedNumber, ct);
                // A number held by the same contract is accepted, so an update may restate its own
                // number.
                if (recorded is not null && recorded.Id != prior?.Id) throw new RuleException("CONTRACT_NUMBER_CLAIMED", $"Le contrat n°{request.ExpectedNumber} porte déjà le n°{recorded.Number}. / العقد رقم {request.ExpectedNumber} يحمل رقم {recorded.Number}.");
            }
            EmploymentContract next;
            switch (request.Action)
            {
                case "Create":
                    if (prior is not null) throw new RuleException("CONTRACT_EXISTS", "Ce contrat existe déjà. / هذا العقد موجود مسبقا.");
                    // Only an Active employee can get a new contract.
                    if (employee.Status != HrRules.StatusActive) throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.");
                    var start = HrRules.Date(request.StartDate, "Date de début");
                    if (start < employee.HireDate) throw new RuleException("INVALID_PERIOD", "Un contrat ne peut pas commencer avant l’embauche. / لا يمكن أن يبدأ العقد قبل التوظيف.");
                    // An employee may have at most one Active contract, so the current one must be
                    // terminated first.
                    if ((await tx.ContractsAsync(employee.Id, ct)).Any(c => c.Status == HrRules.StatusActive)) throw new RuleException("OVERLAPPING_CONTRACT", "Ce salarié a déjà un contrat en cours : clôturez-le d’abord. / لهذا الموظف عقد جار: أقفله أولا.");
                    // A new contract starts at version 1 and status Active. Its number is the
                    // requested one, or else the next in the sequence for the year of at.
                    next = new EmploymentContract(request.Id, 1, employee.Id, HrRules.Optional(request.Kind, "Type de contrat", 80),
                        HrRules.Optional(request.Position, "Fonction", 120), start, HrRules.Date(request.EndDate, "Date de fin"),
                        HrRules.Salary(request.MonthlyBaseMinor), "Active", at, [], request.ExpectedNumber ?? await tx.NextContractNumberAsync(at.Year, ct), HrRules.LeaveDays(request.AnnualLeaveDays));
                    break;
                case "Update":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
                    // Update keeps the start date, the employee and the status. It replaces the
                    // kind, position, end date, leave days and salary.
                    next = prior with
                    {
                        Version = prior.Version + 1,
                        Kind = HrRules.Optional(request.Kind, "Type de contrat", 80),
                        Position = HrRules.Optional(request.Position, "Fonction", 120),
                        StartDate = prior.StartDate, EndDate = HrRules.Date(request.EndDate, "Date de fin"),
                        AnnualLeaveDays = HrRules.LeaveDays(request.AnnualLeaveDays),
                        MonthlyBaseMinor = HrRules.Salary(request.MonthlyBaseMinor),
                    };
                    break;
                case "Terminate":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
                    if (prior.Status != HrRules.StatusActive) throw new RuleException("ALREADY_TERMINATED", "Ce contrat est déjà clôturé. / هذا العقد مختوم مسبقا.");
                    // Terminating requires a reason and sets the end date from the request.
                    reason = Rules.Text(request.Reason, "Motif de clôture", 240);
                    next = prior with { Version = prior.Version + 1, Status = "Terminated", EndDate = HrRules.Date(request.EndDate, "Date de clôture") };
                    break;
                default:
                    throw new RuleException("CONTRACT_TRANSITION", "Action inconnue. / إجراء غير معروف.");
            }
            await tx.SaveContractAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>Absence / congé : saisir / annuler. Refusée si elle chevauche une autre absence active.</summary>
    public Task<Absence> ChangeAbsenceAsync(Scope scope, Guid commandId, ChangeAbsence request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "hr.absence.changed", request, async tx =>
        {
            await RequireHrAsync(tx, ct);
            // A single lock covers all absences, so the overlap check and the save cannot race
            // with another absence change.
            await tx.LockAsync(LedgerKeys.Absences, ct);
            // The employee must exist for both Create and Cancel.
            var employee = await tx.EmployeeAsync(request.EmployeeId ?? Guid.Empty, ct) ?? throw new RuleException("NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
            var at = _timeProvider.GetUtcNow();
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            Absence next;
            switch (request.Action)
            {
                case "Create":
                    // Reusing an existing absence id is refused.
                    if (await tx.AbsenceAsync(request.Id, ct) is not null) throw new RuleException("ABSENCE_EXISTS", "Cette absence existe déjà. / هذا الغياب موجود مسبقا.");
                    if (employee.Status != HrRules.StatusActive) throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.");
                    var start = HrRules.Date(request.StartDate, "Date de début");
                    var end = HrRules.Date(request.EndDate, "Date de fin");
                    // An end equal to the start is allowed, which makes a one-day absence.
                    if (end < start) throw new RuleException("INVALID_PERIOD", "La date de fin précède le début. / تاريخ النهاية يسبق البداية.");
                    if (start < employee.HireDate) throw new RuleException("INVALID_PERIOD", "Une absence ne peut pas commencer avant l’embauche. / لا يمكن أن يبدأ الغياب قبل التوظيف.");
                    // The new period is checked against every absence of the employee through
                    // HrRules.OverlapsOrBridges, which decides which of them count.
                    if ((await tx.AbsencesAsync(employee.Id, ct)).Any(a => HrRules.OverlapsOrBridges(a, start, end))) throw new RuleException("ABSENCE_OVERLAP", "Cette période chevauche, ou relie par une suite continue, une absence déjà enregistrée. / هذه الفترة تتقاطع أو تربط بسلسلة متصلة مع غياب مسجل مسبقا.");
                    // Working days are computed once from the period and stored with the absence.
                    next = new Absence(request.Id, 1, employee.Id, HrRules.Optional(request.Kind, "Type d’absence", 80), start, end, HrRules.WorkingDays(start, end), HrRules.StatusActive, reason, at, []);
                    break;
                case "Cancel":
                    var prior = await tx.AbsenceAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Absence introuvable. / الغياب غير موجود.", 404);
                    // Only Cancel compares versions; Create relies on the id check.
                    if ((prior.Version != request.ExpectedVersion)) throw new RuleException("VERSION_CONFLICT", "L’absence a changé. Rechargez-la. / تغير الغياب. أعد تحميله.", 409);
                    if (prior.Status != HrRules.StatusActive) throw new RuleException("ALREADY_CANCELLED", "Cette absence est déjà annulée. / هذا الغياب ملغى مسبقا.");
                    reason = Rules.Text(request.Reason, "Motif d’annulation", 240);
                    // A cancelled absence stays stored with status cancelled and a higher version.
                    next = prior with { Version = prior.Version + 1, Status = HrRules.StatusCancelled };
                    break;
                default:
                    throw new RuleException("ABSENCE_TRANSITION", "Action inconnue. / إجراء غير معروف.");
            }
            await tx.SaveAbsenceAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// Throws HR_NOT_INSTALLED (409) unless the store reports the HR module ready. Every HR
    /// operation in this part calls it first.
    /// </summary>
    private static async Task RequireHrAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.HrReadyAsync(ct)) throw new RuleException("HR_NOT_INSTALLED", "Module RH non installé sur cette base : lancer le serveur une fois avec --init-hr après sauvegarde. / وحدة الموارد البشرية غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-hr بعد النسخ الاحتياطي.", 409);
    }

    // ----- Importations (module optionnel, payant) -----

    private static async Task<bool> ImportsEnabledAsync(IUnitOfWork tx, CancellationToken ct) =>
        LicensedSettings(await tx.ModuleSettingsAsync(ct)).Enabled.Contains("importations");

    /// <summary>
    /// Installation is checked before the licensed "importations" module setting, so an uninstalled
    /// base reports IMPORTS_NOT_INSTALLED even when the module is enabled.
    /// </summary>
    private static async Task RequireImportsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.ImportsReadyAsync(ct)) throw new RuleException("IMPORTS_NOT_INSTALLED", "Module « Importations » non installé sur cette base : lancer le serveur une fois avec --init-imports après sauvegarde. / وحدة « الاستيراد » غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-imports بعد النسخ الاحتياطي.", 409);
        if (!await ImportsEnabledAsync(tx, ct)) throw new RuleException("IMPORTS_OFF", "Le module « Importations » est désactivé : le responsable l’active dans Réglages › Activité et fonctionnalités. / وحدة « الاستيراد » معطلة: يفعّلها المسؤول في الإعدادات › النشاط والوظائف.", 409);
    }

    /// <summary>
    /// Imports require both the stock and the purchases permissions.
    /// </summary>
    private static void DemandImports(Scope scope)
    {
        scope.Demand(Permission.StockManage);
        scope.Demand(Permission.PurchasesManage);
    }

    /// <summary>
    /// The locked flag is passed straight to the store. A missing file throws IMPORT_NOT_FOUND
    /// (404).
    /// </summary>
    private static async Task<ImpFile> ImpLoadAsync(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct) =>
        await tx.ImpFileAsync(id, locked, ct) ?? throw new RuleException("IMPORT_NOT_FOUND", "Dossier d’importation introuvable. / ملف الاستيراد غير موجود.", 404);

    /// <summary>
    /// Looks up the fiscal regime in force on the given day. Regime is null when RegimeAt finds
    /// none, and FiscalRules.NoVat decides the flag from whatever it gets.
    /// </summary>
    private static async Task<(bool NoVat, string? Regime)> ImpVatAsync(IUnitOfWork tx, DateOnly day, CancellationToken ct)
    {
        var regime = FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), day)?.Regime;
        return (FiscalRules.NoVat(regime), regime);
    }
}
