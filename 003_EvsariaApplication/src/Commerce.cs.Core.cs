/*
 * Plans an import of customers or suppliers from file rows, and reverses customer payments on a
 * sale. Rows are matched to existing records by normalized code, or by name when no code is given.
 * New records, updates and opening balances are collected into a PartnerPlan with a per-row
 * report, rather than saved here. A payment reversal locks the sale and checks the cheque or
 * transfer state. It then records the reversal, adds a negative payment and reduces stamp duty.
 * Reads list reversals and summarize payroll, and payroll work is guarded by module checks.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Each row ends in exactly one outcome: a rejection, which increments errors, or a created,
    /// updated or unchanged line. A RuleException thrown while handling a row rejects only that
    /// row.
    /// </summary>
    static async Task<PartnerPlan> PlanPartnersAsync(IUnitOfWork tx, ImportPartners request, DateOnly today, CancellationToken ct)
    {
        // Only the exact value "Clients" selects customers; any other Kind is handled as
        // suppliers.
        var customers = request.Kind == "Clients";
        // Both kinds are flattened to one tuple shape so matching is shared. Supplier details fall
        // back to a PartnerDetails built from the Phone, Address and TaxId fields. The entity is
        // kept as object so the update branch can cast it back.
        var all = customers
            ? (await tx.CustomersAsync(ct)).Select(c => (c.Id, c.Code, c.Name, c.Details, (object)c)).ToList()
            : (await tx.AllSuppliersAsync(ct)).Select(s => (s.Id, s.Code, s.Name, Details: s.Details ?? new PartnerDetails(s.Phone, s.Address, null, null, null, s.TaxId, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null), (object)s)).ToList();
        // Codes are keyed one-to-one, so two stored codes that normalize alike would make
        // ToDictionary throw. Names are grouped instead, because several records may share one.
        var byCode = all.ToDictionary(x => Rules.Normalize(x.Code));
        var byName = all.GroupBy(x => Rules.Normalize(x.Name)).ToDictionary(g => g.Key, g => g.ToList());

        var prefix = PartnerImportRules.Prefix(request.Kind);
        // Seeded with every existing code so that codes generated by PartnerNewCode do not collide
        // with stored ones.
        var used = new HashSet<string>(byCode.Keys);
        var next = 1;
        var lines = new List<ImportLine>();
        var errors = 0;

        var newCustomers = new List<Customer>();
        var customerUpdates = new List<(Customer Old, Customer New)>();
        var newSuppliers = new List<Supplier>();
        var supplierUpdates = new List<(Supplier Old, Supplier New)>();

        var seenCodes = new Dictionary<string, int>();
        var seenNames = new Dictionary<string, int>();
        var created = 0; var updated = 0; var unchanged = 0;
        var openings = new List<OpeningPlan>();

        // Rows are sorted by line number, so the earlier line keeps a duplicated key and later
        // messages cite it.
        foreach (var r in request.Rows.OrderBy(x => x.Line))
        {
            var code = ImportRules.Clean(r.Code);
            var name = ImportRules.Clean(r.Name);
            if (code is null && name is null) { Reject(r, "Ni code ni nom : impossible de reconnaître la fiche. / لا رمز ولا اسم: يتعذر التعرف على البطاقة.", ref errors, lines); continue; }

            if (code is not null)
            {
                // The code is checked for duplicates before the name, so a row with a code is
                // never compared by name.
                var k = Rules.Normalize(code);
                if (seenCodes.TryGetValue(k, out var s0)) { Reject(r, $"Code déjà présent à la ligne {s0} du fichier. / الرمز موجود مسبقا في السطر {s0} من الملف.", ref errors, lines); continue; }
                seenCodes[k] = r.Line;
            }
            else
            {
                var k = Rules.Normalize(name!);
                if (seenNames.TryGetValue(k, out var s0)) { Reject(r, $"Nom déjà présent à la ligne {s0} du fichier (ajoutez un code pour les distinguer). / الاسم موجود مسبقا في السطر {s0} من الملف (أضف رمزا للتمييز بينهما).", ref errors, lines); continue; }
                seenNames[k] = r.Line;
            }

            try
            {
                (Guid Id, string Code, string Name, PartnerDetails Details, object Entity)? existing = null;
                // A code that is given but not found means a new record; the name is not used for
                // matching in that case.
                if (code is not null && byCode.TryGetValue(Rules.Normalize(code), out var ec)) existing = ec;
                else if (code is null && byName.TryGetValue(Rules.Normalize(name!), out var en))
                {
                    // Ambiguous name matches are refused so that the wrong record is never
                    // updated.
                    if (en.Count > 1) { Reject(r, "Plusieurs fiches portent ce nom : indiquez le code dans le fichier. / عدة بطاقات تحمل هذا الاسم: اذكر الرمز في الملف.", ref errors, lines); continue; }
                    existing = en[0];
                }

                // op is null when the row has no opening balance; otherwise it holds amount, date
                // and due date. A RuleException from Check becomes a row rejection.
                var op = OpeningBalanceRules.Check(r.OpeningMinor, r.OpeningOn, r.OpeningDueOn, today, customers);
                // This test uses the matched id, so it only catches a second opening balance for
                // an existing record within the file.
                if (op is not null && existing is { } opTarget && openings.Any(o => o.PartnerId == opTarget.Id))
                    { Reject(r, "Cette fiche a déjà un solde initial à une autre ligne du fichier. / لهذه البطاقة رصيد افتتاحي في سطر آخر من الملف.", ref errors, lines); continue; }

                if (existing is null)
                {
                    if (name is null) { Reject(r, "Nom manquant pour une nouvelle fiche. / الاسم ناقص لبطاقة جديدة.", ref errors, lines); continue; }
                    // Codes taken from the file are also added to used, so later generated codes
                    // skip them; a generated code is also seen, so a later row giving it is refused.
                    var assigned = code ?? PartnerNewCode(prefix, ref next, used);
                    used.Add(Rules.Normalize(assigned));
                    // When the code is generated, it is recorded as seen, so a later row that
                    // gives the same code explicitly is rejected.
                    if (code is null) seenCodes[Rules.Normalize(assigned)] = r.Line;
                    var details = PartnerImportRules.Merge(null, r);
                    Guid id = Guid.NewGuid();
                    if (customers)
                    {
                        // The record is built through the usual creation rules, and then its
                        // Details are replaced by the merged import details.
                        var c = CustomerRules.Create(new NewCustomer(id, assigned, name));
                        newCustomers.Add(c with { Details = details });
                    }
                    else
                    {
                        var s = PurchaseRules.Supplier(new NewSupplier(id, assigned, name, details.TaxId, details.Phone, details.Address));
                        newSuppliers.Add(s with { Details = details });
                    }
                    if (op is { } op0) openings.Add(new OpeningPlan(id, assigned, name, op0.Item1, op0.Item2, op0.Item3));
                    created++;
                    lines.Add(new ImportLine(r.Line, assigned, "Création", name + (code is null ? " (code attribué automatiquement) / " + name + " (رمز مُنح تلقائيا)" : "") + (op is { } op1 ? PartnerOpeningMessage(op1.Item1) : ""), id));
                    continue;
                }

                var (eId, eCode, eName, eDetails, eEntity) = existing.Value;
                // When updates are not requested, an existing record is counted as unchanged, and
                // any opening balance on the row is dropped.
                if (!request.UpdateExisting) { unchanged++; lines.Add(new ImportLine(r.Line, eCode, "Ignoré", "Fiche déjà existante (mise à jour non demandée)" + (op is null ? "." : " : son solde initial n’est pas repris.") + " / البطاقة موجودة مسبقا (التحديث غير مطلوب)" + (op is null ? "." : ": لا يسترجع رصيدها الافتتاحي."))); continue; }

                var opening = "";
                OpeningPlan? opPlan = null;
                if (op is not null)
                {
                    var (cents, od, odue) = op.Value;
                    // Walk-in customers cannot take an opening balance. The throw is caught below
                    // and becomes a rejection.
                    if (customers && WalkInRules.Is((Customer)eEntity))
                        throw new RuleException("OPENING_WALKIN", "Client de passage : pas de solde initial. / زبون عابر: لا رصيد افتتاحي.", 422);
                    // When an opening balance already exists, only its message is reported and no
                    // new OpeningPlan is made.
                    var there = await OpeningThereAsync(tx, customers, eId, ct);
                    if (there is not null) opening = there;
                    else
                    {
                        opPlan = new OpeningPlan(eId, eCode, eName, cents, od, odue);
                        // Suppliers ignore cancelled invoices and the invoice whose id is derived
                        // from "solde-initial|" plus the supplier id.
                        var hasPosted = customers
                            ? (await tx.CustomerSalesAsync(eId, ct)).Any(s => s.Status == "Posted")
                            : (await tx.SupplierInvoicesAsync(eId, ct)).Any(i => i.Status != "Cancelled" && i.Id != StableId("solde-initial|" + eId));
                        opening = PartnerOpeningMessage(cents) + (hasPosted ? (customers
                            ? " Attention : ce client a déjà des ventes dans Evsaria ; ce solde s’ajoute à ce qu’il doit déjà. / تنبيه: لهذا الزبون مبيعات في دوليسوفت؛ يضاف هذا الرصيد إلى ما عليه."
                            : " Attention : ce fournisseur a déjà des factures dans Evsaria ; ce solde s’ajoute à ce que vous lui devez déjà. / تنبيه: لهذا المورد فواتير في دوليسوفت؛ يضاف هذا الرصيد إلى ما تدينون له به.") : "");
                    }
                }

                var merged = PartnerImportRules.Merge(eDetails, r);
                var diffs = PartnerImportRules.Changes(eDetails, merged).ToList();
                // A differing name is only reported, because merged details never include the
                // name.
                var suffix = name is not null && Rules.Normalize(name) != Rules.Normalize(eName) ? " Le nom n’est pas modifié par l’import." : "";
                var suffixAr = suffix.Length > 0 ? " الاستيراد لا يغير الاسم." : "";
                // A row counts as unchanged only if no detail differs and no new opening balance
                // is planned.
                if (diffs.Count == 0 && opPlan is null) { unchanged++; lines.Add(new ImportLine(r.Line, eCode, "Inchangé", "Aucune différence." + suffix + " / لا يوجد اختلاف." + suffixAr + opening)); continue; }
                if (opPlan is not null) openings.Add(opPlan);
                // An opening balance alone counts as an update, with no change to the entity.
                if (diffs.Count == 0) { updated++; lines.Add(new ImportLine(r.Line, eCode, "Mise à jour", "Coordonnées inchangées." + suffix + " / الإحداثيات دون تغيير." + suffixAr + opening)); continue;
                }
                if (customers)
                {
                    var c = (Customer)eEntity;
                    if (WalkInRules.Is(c)) throw WalkInRules.ReadOnly();
                    // The old and new copies are kept together with Version incremented, for
                    // whoever applies the plan.
                    customerUpdates.Add((c, c with { Version = c.Version + 1, Details = merged }));
                }
                else
                {
                    var s = (Supplier)eEntity;
                    // The supplier's Phone, Address and TaxId fields are kept in step with the
                    // merged details.
                    supplierUpdates.Add((s, s with { Version = s.Version + 1, Details = merged, Phone = merged.Phone, Address = merged.Address, TaxId = merged.TaxId }));
                }
                updated++;
                lines.Add(new ImportLine(r.Line, eCode, "Mise à jour", "Modifié : " + string.Join(", ", diffs) + "." + suffix + " / تم التعديل: " + string.Join("، ", diffs) + "." + suffixAr + opening));
            }
            catch (RuleException e) { Reject(r, e.Message, ref errors, lines); }
        }

        // The opening totals are the sum and count of all planned OpeningPlans, new and existing
        // alike.
        var result = new ImportResult(request.DryRun, created, updated, unchanged, errors, lines, openings.Sum(o => o.Minor), openings.Count);
        return new PartnerPlan(result, newCustomers, customerUpdates, newSuppliers, supplierUpdates, openings);
    }

    /// <summary>
    /// Runs the core inside ExecuteAsync with the PosSell permission, the command id and the event
    /// name, and returns the reversal together with its id.
    /// </summary>
    public Task<CustomerPaymentReversal> ReverseCustomerPaymentAsync(Scope scope, Guid commandId, ReverseCustomerPayment request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.PosSell, commandId, "customer.payment.reversed", request, async tx =>
        {
            var reversal = await ReverseCustomerPaymentCoreAsync(tx, scope, request, ct);
            return (reversal, reversal.Id);
        }, ct);

    async Task<CustomerPaymentReversal> ReverseCustomerPaymentCoreAsync(IUnitOfWork tx, Scope scope, ReverseCustomerPayment request, CancellationToken ct)
    {
        // The lock is taken before the sale and payments are read, so other code that locks the
        // same key is serialized with this reversal.
        await tx.LockAsync("sale:" + request.SaleId, ct);
        var sale = await tx.SaleAsync(request.SaleId, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        // observed is null when the payment id is unknown to this sale. The non-cheque path is
        // then taken, and PaymentReversalRules.Check decides afterwards.
        var observed = (await tx.PaymentsAsync(sale.Id, ct)).SingleOrDefault(x => x.Id == request.PaymentId);
        if (observed?.Kind == "Cheque")
        {
            await RequireStableChequeAccountAsync(tx, observed, null, ct);
            await RecallChequeAllocationsAsync(tx, scope, sale, observed, request.Reason, ct);
        }
        else await RequireNoDocumentTransferAsync(tx, sale.Id, ct);
        var at = _timeProvider.GetUtcNow();
        // Ticks are 100 ns each, so dropping Ticks % 10 rounds down to whole microseconds. For
        // example, ticks ending in 1237 become 1230.
        at = at.AddTicks(-(at.Ticks % 10));
        var credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
        // The total of active credits on the sale is passed to Check alongside payments, reversals
        // and schedule.
        var credited = credits.Sum(x => x.TotalMinor);
        // Payments are read again here, after any cheque recall above.
        var target = PaymentReversalRules.Check(sale, request, await tx.PaymentsAsync(sale.Id, ct),
            await tx.CustomerPaymentReversalsAsync(sale.Id, ct),
            await tx.CustomerScheduleAsync(sale.Id, ct), credited, at);
        var number = await CustomerNumberAsync(tx, "EPC", at, ct);
        var reversal = new CustomerPaymentReversal(Guid.NewGuid(), sale.Id, target.Id, number, Rules.Text(request.Reason, "Motif", 240), at, scope.UserId, target.AmountMinor, target.Kind);
        await tx.AddCustomerPaymentReversalAsync(reversal, ct);
        _faults.Hit("after-payment-reversal-record");
        // The ledger entry reuses the reversal's id and carries the negated amount, so the sale's
        // payment sum drops by the reversed amount.
        await tx.AddPaymentAsync(new Payment(reversal.Id, sale.Id, -reversal.AmountMinor, "PaymentReversal", at), ct);
        _faults.Hit("after-payment-reversal-ledger");
        // Only stamp duty rows tied to the reversed payment are adjusted, by the negative sum of
        // their bases.
        var paymentDutyRows = (await tx.StampDutiesAsync(sale.Id, ct)).Where(x => x.PaymentId == target.Id).ToArray();
        if (paymentDutyRows.Length > 0)
            await StampAdjustAsync(tx, sale, -paymentDutyRows.Sum(x => x.BaseMinor), reversal.Id, at, "PaymentReversal", ct);
        return reversal;
    }
    public async Task<IReadOnlyList<CustomerPaymentReversal>> CustomerPaymentReversalsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        // The lookup passes false rather than the true used in the reversal path, and a missing
        // sale gives 404 instead of an empty list.
        scope.Demand(Permission.PosSell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        return await tx.CustomerPaymentReversalsAsync(saleId, ct);
    }
    // Le socle Paie exige le Personnel : les bulletins s'adossent aux salariés et à leurs contrats
    static async Task RequirePayrollAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // HR is checked before payroll, so a base with neither reports HR_NOT_INSTALLED first.
        if (!await tx.HrReadyAsync(ct)) throw new RuleException("HR_NOT_INSTALLED", "Module Personnel (RH) non installé : la paie s’appuie sur les salariés et leurs contrats. / وحدة الموظفين غير مثبتة: الأجور تعتمد على الموظفين وعقودهم.", 409);
        if (!await tx.PayrollReadyAsync(ct)) throw new RuleException("PAYROLL_NOT_INSTALLED", "Paie non installée sur cette base : lancer le serveur une fois avec --init-payroll après sauvegarde. / الأجور غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-payroll بعد النسخ الاحتياطي.", 409);
    }
    public async Task<PayrollOverview> PayrollOverviewAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.HrPayroll);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var hr = await tx.HrReadyAsync(ct);
        // Without payroll, the overview reports the HR state with fixed default settings and no
        // runs, instead of throwing.
        if (!await tx.PayrollReadyAsync(ct)) return new PayrollOverview(false, hr, new(900, 2500, 50, 0, null, 0, 25, false), Array.Empty<PayrollRunSummary>());
        var runs = (await tx.PayrollRunsAsync(ct)).Select(r => new PayrollRunSummary(r.Id, r.Year, r.Month, r.Status, r.Payslips.Count, PayrollRules.Totals(r.Payslips), r.CreatedAt, r.ValidatedAt)).ToArray();
        return new PayrollOverview(true, hr, await tx.PayrollSettingsAsync(ct), runs);
    }
}
