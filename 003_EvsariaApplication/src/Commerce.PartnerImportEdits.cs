/*
 * Handles four groups of edits: undoing imported opening balances for clients or suppliers,
 * editing or cancelling customer and purchase orders, editing or archiving production recipes, and
 * importing partners or editing their details. Most writes go through ExecuteAsync with a
 * permission, a command id, an event name and a lambda over a transaction. That lambda locks a
 * key, loads the record, checks its version, builds a copy with Version + 1 and updates it on the
 * old version. The undo loop is different: for each partner it opens a short read unit, disposes
 * it, then issues a separate cancel or set command. The partner check and the real import share
 * PlanPartnersAsync; only the import writes, and only when the plan has no errors.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // The undo button may only take back imported balances. / زر الإلغاء: لا يلغي إلا الأرصدة المستوردة.
    public async Task<OpeningUndoResult> UndoImportedOpeningsAsync(Scope scope, UndoImportedOpenings request, CancellationToken ct = default)
    {
        // A null request also lands here, because request?.Kind is then null and differs from both
        // values. Only the exact strings "Clients" and "Fournisseurs" are accepted, and anything
        // else gets a 422.
        if ((request?.Kind != "Clients" && request?.Kind != "Fournisseurs")) throw new RuleException(
              "INVALID_REQUEST", "Type d’import inconnu : clients ou fournisseurs. / نوع استيراد غير معروف: الزبائن أو الموردون.", 422);
        bool customers = request.Kind == "Clients";
        // The right needed follows the kind: SalesWrite to undo client openings, PurchasesWrite
        // for suppliers.
        scope.Demand(customers ? Permission.SalesWrite : Permission.PurchasesWrite);

        // A null list counts as empty, Guid.Empty is dropped, duplicates are removed and at most
        // KioskMax ids are kept. For example, [a, Empty, a, b] becomes [a, b]. Ids past the cap
        // are ignored without being counted.
        Guid[] ids = [.. (request.PartnerIds ?? [])
            .Where(x => x != Guid.Empty)
            .Distinct().Take(KioskMax)];
        // cancelled counts balances taken back. kept counts balances left in place because money
        // was paid or a rule refused the undo. refused keeps only the first refusal message.
        int cancelled = 0, kept = 0;
        string? refused = null;
        foreach (Guid id in ids)
        {
            try
            {
                if (customers)
                {
                    // The read unit is disposed before CancelAsync runs, so the cancel runs as its
                    // own command and not inside this read.
                    IUnitOfWork read = await _dataStore.BeginReadAsync(scope, ct);
                    Sale sale;
                    long paid;
                    try
                    {
                        (sale, _) = await CustomerOpeningAsync(read, id, ct);
                        // Adds up every payment recorded against the opening sale; when there is
                        // no opening sale, paid stays 0.
                        paid = sale is null ? 0 : (await read.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                    }
                    finally { if (read is not null) await read.DisposeAsync(); }
                    // A missing opening, or one that is not Posted (for example already
                    // cancelled), is skipped and counts as neither cancelled nor kept.
                    if (sale is null || sale.Status != "Posted") continue;
                    if (paid != 0) { kept++; continue; }            // money arrived later: never erase it / دُفع بعد ذلك: لا يمس
                    // The cancel command id is built from the label "annulation" and the sale id.
                    await CancelAsync(scope, OpeningBalanceRules.Id("annulation", sale.Id),
                        new CancelSale(sale.Id, "Annulation de l’import (solde initial) / إلغاء الاستيراد (رصيد افتتاحي)"), ct);
                    cancelled++;
                }
                else
                {
                    IUnitOfWork read = await _dataStore.BeginReadAsync(scope, ct);
                    SupplierInvoice? inv;
                    // The supplier opening invoice is found through StableId of "solde-initial|"
                    // plus the supplier id.
                    try { inv = await read.SupplierInvoiceAsync(StableId("solde-initial|" + id), false, ct); }
                    finally { if (read is not null) await read.DisposeAsync(); }
                    // A zero total means there is nothing to take back, which also covers an
                    // opening already set to zero by an earlier undo.
                    if (inv is null || inv.TotalMinor == 0) continue;
                    if (inv.PaidMinor != 0) { kept++; continue; }
                    // The opening is set back to 0, with inv.Version as the expected version.
                    // Because the command id includes that version, undoing a later re-import of
                    // the same supplier gets a new id.
                    await SetSupplierOpeningAsync(scope,
                        OpeningBalanceRules.Id($"annulation-{inv.Version}", id),
                        new SetSupplierOpening(id, 0, null, inv.Version), ct);
                    cancelled++;
                }
            }
            catch (RuleException rx) { kept++; refused ??= rx.Message; }
        }
        return new OpeningUndoResult(cancelled, kept, refused);
    }
    public Task<CustomerOrder> EditCustomerOrderAsync(Scope scope, Guid commandId, EditCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomerOrdersWrite, commandId, "customer.order.edited", request, async tx =>
        {
            // The lines are rebuilt from the request using the stored order id and customer id, so
            // an edit can change the lines but not the customer.
            CustomerOrder order = await OpenOrderAsync(tx, request.Id, request.ExpectedVersion, ct);
            (Customer customer, List<SaleLine> lines) = await BuildCustomerOrderLinesAsync(tx,
                new NewCustomerOrder(order.Id, order.CustomerId, request.Lines, null), custom: false, ct);
            // The version goes up by one and the update is conditioned on the old one, so two
            // concurrent edits cannot both succeed. The totals follow the new lines.
            CustomerOrder next = order with { Lines = lines, Totals = new QuoteTotals(lines.Sum(l => l.NetMinor), lines.Sum(l => l.TaxMinor), lines.Sum(l => l.TotalMinor), TaxSummary.Rates(lines)), Version = order.Version + 1 };
            await tx.UpdateCustomerOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<PurchaseOrder> EditPurchaseOrderAsync(Scope scope, Guid commandId, EditPurchaseOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PurchasesWrite, commandId, "purchase.edited", request, async tx =>
        {
            // This uses the same lock, version and status checks as cancelling. Unlike customer
            // orders, no totals are recomputed here, only Lines and Version change.
            PurchaseOrder order = await OpenPurchaseOrderAsync(tx, request.Id, request.ExpectedVersion, ct);
            (Supplier supplier, List<PurchaseOrderLine> lines) = await BuildPurchaseLinesAsync(tx,
                new NewPurchaseOrder(order.Id, order.SupplierId, request.Lines, null), ct);
            PurchaseOrder next = order with { Lines = lines, Version = order.Version + 1 };
            await tx.UpdatePurchaseOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<PurchaseOrder> CancelPurchaseOrderAsync(Scope scope, Guid commandId, CancelPurchaseOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PurchasesWrite, commandId, "purchase.cancelled", request, async tx =>
        {
            PurchaseOrder order = await OpenPurchaseOrderAsync(tx, request.Id, request.ExpectedVersion, ct);
            // The reason is only checked, with a limit of 240, when it is not blank. A null or
            // blank reason is accepted, and the reason is not copied into the cancelled order.
            if (request.Reason is not null && request.Reason.Trim() != "")
                Rules.Text(request.Reason, "Motif", 240);
            PurchaseOrder next = order with { Status = "Cancelled", Version = order.Version + 1 };
            await tx.UpdatePurchaseOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    private static async Task<PurchaseOrder> OpenPurchaseOrderAsync(IUnitOfWork tx, Guid id, int expected, CancellationToken ct)
    {
        // The lock is taken before the read, so edits and cancels of the same purchase order run
        // one after another.
        await tx.LockAsync($"purchase:{id}", ct);
        PurchaseOrder order = await tx.PurchaseOrderAsync(id, true, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        // A stale ExpectedVersion fails with 409 before any status check, and the client must
        // reload.
        if (order.Version != expected)
            throw new RuleException("VERSION_CONFLICT", "La commande fournisseur a changé. Rechargez-la. / تغيرت طلبية الشراء. أعد تحميلها.", 409);
        // Cancelled is tested first, so a cancelled order reports PURCHASE_CANCELLED rather than
        // the more general ORDER_NOT_EDITABLE.
        if (order.Status == "Cancelled")
            throw new RuleException("PURCHASE_CANCELLED", "Cette commande fournisseur est annulée. / طلبية الشراء هذه ملغاة.", 409);
        // « Received » alone is wrong: after a supplier return the order must stay frozen.
        if (order.Status != "Ordered" || (await tx.PurchaseReceiptsAsync(order.Id, ct)).Count > 0)
            throw new RuleException("ORDER_NOT_EDITABLE", "Une partie de la commande a déjà été reçue : elle ne se modifie plus et ne s’annule plus. Faites un retour fournisseur si besoin. / تم استلام جزء من الطلبية: لم يعد تعديلها أو إلغاؤها ممكنا. قم بإرجاع إلى المورد عند الحاجة.", 409);
        return order;
    }

    public Task<ProductionRecipe> EditProductionRecipeAsync(Scope scope, Guid commandId, EditProductionRecipe request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductionWrite, commandId, "production.recipe.edited", request, async tx =>
        {
            // This uses the same lock key as archiving, so an edit and an archive of one recipe
            // cannot interleave.
            await tx.LockAsync($"production-recipe:{request.Id}", ct);
            ProductionRecipe? found = await tx.ProductionRecipeAsync(request.Id, true, ct);
            ProductionRecipe prev = found ?? throw new RuleException("RECIPE_NOT_FOUND", "Recette introuvable. / الوصفة غير موجودة.", 404);
            if (prev.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La recette a changé entre-temps. Rechargez la page. / تغيرت الوصفة في الأثناء. أعد تحميل الصفحة.", 409);
            Product? produced = await tx.ProductAsync(prev.ProductId, false, ct);
            Product output = produced ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article fabriqué introuvable. / المادة المصنعة غير موجودة.", 404);
            // The map is seeded with the produced article, so ProductionRules.Recipe sees it next
            // to the components.
            var products = new Dictionary<Guid, Product> { [output.Id] = output };
            // Null components count as empty. Component ids are deduplicated and loaded in sorted
            // order, and the first one missing fails the whole edit with 404.
            foreach (Guid componentId in (request.Components ?? []).Select(x => x.ProductId).Distinct().Order())
            {
                Product? component = await tx.ProductAsync(componentId, false, ct);
                products[componentId] = component ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un composant est introuvable. / أحد المكونات غير موجود.", 404);
            }
            // The draft reuses the stored id and produced product id, so only the name and
            // components can change.
            ProductionRecipe draft = ProductionRules.Recipe(new CreateProductionRecipe(prev.Id, prev.ProductId, request.Name, request.Components), output, products);
            // Archived is carried over from the stored recipe, so editing never changes whether a
            // recipe is archived.
            ProductionRecipe next = draft with { Version = prev.Version + 1, Archived = prev.Archived };
            await tx.UpdateProductionRecipeAsync(next, prev.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<ProductionRecipe> ArchiveProductionRecipeAsync(Scope scope, Guid commandId, ArchiveEntity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductionWrite, commandId, request.Archived ? "production.recipe.archived" : "production.recipe.reactivated", request, async tx =>
        {
            await tx.LockAsync($"production-recipe:{request.Id}", ct);
            ProductionRecipe prev = await tx.ProductionRecipeAsync(request.Id, true, ct)
                ?? throw new RuleException("RECIPE_NOT_FOUND", "Recette introuvable. / الوصفة غير موجودة.", 404);
            ArchivingRules.Check(prev.Id, prev.Version, request.Id, request.ExpectedVersion);
            // Asking for the state the recipe already has is refused with NO_CHANGE (422) instead
            // of raising the version.
            if (prev.Archived == request.Archived)
                throw new RuleException("NO_CHANGE", request.Archived ? "Cette recette est déjà archivée. / هذه الوصفة مؤرشفة مسبقا." : "Cette recette est déjà active. / هذه الوصفة نشطة مسبقا.", 422);
            ProductionRecipe next = prev with { Archived = request.Archived, Version = prev.Version + 1 };
            await tx.UpdateProductionRecipeAsync(next, prev.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<Customer> EditCustomerDetailsAsync(Scope scope, Guid commandId, EditPartnerDetails request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SalesWrite, commandId, "customer.details.updated", request, async tx =>
        {
            await tx.LockAsync($"customer-details:{request.Id}", ct);
            Customer prev = await tx.CustomerAsync(request.Id, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // The default client's fixed name and phone must never be editable. / لا يمكن تعديل اسم الزبون العابر وهاتفه الثابتين.
            if (WalkInRules.Is(prev)) throw WalkInRules.ReadOnly();
            // The walk-in check above runs before Apply, so that customer's details never reach
            // the update.
            Customer updated = PartnerDetailsRules.Apply(prev, request);
            await tx.UpdateCustomerDetailsAsync(updated, prev.Version, ct);
            _faults.Hit("after-partner-details");
            return (updated, updated.Id);
        }, ct);

    public Task<Supplier> EditSupplierDetailsAsync(Scope scope, Guid commandId, EditPartnerDetails request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PurchasesWrite, commandId, "supplier.details.updated", request, async tx =>
        {
            // Unlike the customer path, no named lock is taken before the read. The update is
            // conditioned on prev.Version.
            Supplier prev = await tx.SupplierAsync(request.Id, true, ct)
                ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            Supplier updated = PartnerDetailsRules.Apply(prev, request);
            await tx.UpdateSupplierDetailsAsync(updated, prev.Version, ct);
            _faults.Hit("after-partner-details"); return (updated, updated.Id);
        }, ct);

    // A batch that carries balances moves money, so it needs the right right too — a purchases operator
    // must never open balances on clients. / دفعة فيها أرصدة تحرك مالا: تحتاج الحق المناسب أيضا.
    private static void DemandOpening(Scope scope, ImportPartners? r)
    {
        // Only a client batch with at least one non-zero opening needs ReceivablesWrite. For
        // example, rows with OpeningMinor null and 0 need nothing extra, but one row with 1500
        // does. Supplier batches never trigger it.
        if (r?.Kind == "Clients" && r.Rows?.Any(x => (x.OpeningMinor ?? 0) != 0) == true)
            scope.Demand(Permission.ReceivablesWrite);
    }
    private static Permission PartnerPermission(ImportPartners? r)
        => r?.Kind == "Fournisseurs" ? Permission.PurchasesWrite : Permission.SalesWrite;

    // Same preparation, no writes. / نفس التحضير بلا كتابة.
    public async Task<ImportResult> CheckPartnerImportAsync(Scope scope, ImportPartners request, CancellationToken ct = default)
    {
        // The base right is demanded first, then the request is checked, then the opening right is
        // demanded, the same order as in the import.
        scope.Demand(PartnerPermission(request));
        PartnerImportRules.Check(request);
        DemandOpening(scope, request);
        IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        try
        {
            // DryRun is forced to true and the plan date comes from the UTC clock through
            // PromotionRules.Today. The read unit is disposed in finally.
            PartnerPlan plan = await PlanPartnersAsync(tx, request with { DryRun = true }, PromotionRules.Today(_timeProvider.GetUtcNow()), ct);
            return plan.Result;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }


    public Task<ImportResult> ImportPartnersAsync(Scope scope, Guid commandId, ImportPartners request, CancellationToken ct = default)
        => ExecuteAsync(scope, PartnerPermission(request), commandId, "partners.imported", request, async tx =>
        {
            PartnerImportRules.Check(request);
            DemandOpening(scope, request);
            // A request flagged DryRun is refused here, because trial runs must go through
            // CheckPartnerImportAsync.
            if (request.DryRun) throw new RuleException("INVALID_REQUEST", "Utilisez la vérification pour un essai. / استعمل التحقق للتجربة.", 422);
            // A single batch-wide lock key serializes imports, so two batches never plan against
            // the same partner state at once.
            await tx.LockAsync("partner-import", ct);
            PartnerPlan plan = await PlanPartnersAsync(tx, request, PromotionRules.Today(_timeProvider.GetUtcNow()), ct);
            // Any row in error rejects the whole batch before the first write, so a batch is
            // imported in full or not at all.
            if (plan.Result.Errors > 0)
                throw new RuleException("IMPORT_INVALID", $"{plan.Result.Errors} ligne(s) en erreur : rien n’a été importé. Relancez « Vérifier » pour voir le détail. / {plan.Result.Errors} سطر فيه خطأ: لم يستورد أي شيء. أعد « تحقق » لرؤية التفاصيل.", 409);
            // Partners are added and updated before any opening is written, so each opening comes
            // after the partner it belongs to.
            foreach (Customer customer in plan.NewCustomers) await tx.AddCustomerAsync(customer, ct);
            foreach ((Customer prev, Customer updated) in plan.CustomerUpdates)
                await tx.UpdateCustomerDetailsAsync(updated, prev.Version, ct);
            foreach (Supplier supplier in plan.NewSuppliers) await tx.AddSupplierAsync(supplier, ct);
            foreach ((Supplier prev, Supplier updated) in plan.SupplierUpdates)
                await tx.UpdateSupplierDetailsAsync(updated, prev.Version, ct);
            foreach (OpeningPlan op in plan.Openings)
                await AddOpeningAsync(tx, request.Kind == "Clients", op, ct);
            _faults.Hit("after-partner-import");
            // The planned result is returned with DryRun cleared, keyed by the command id and not
            // by any partner id.
            return (plan.Result with { DryRun = false }, commandId);
        }, ct);
}
