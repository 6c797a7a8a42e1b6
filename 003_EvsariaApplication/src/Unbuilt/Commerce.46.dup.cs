// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):84
    public Task<CustomerOrder> EditCustomerOrderAsync(Scope scope, Guid commandId, EditCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomerOrdersWrite, commandId, "customer.order.edited", request, async tx =>
        {
            // Opening with the expected version stops the edit from overwriting changes made since
            // the client loaded the order.
            CustomerOrder order = await OpenOrderAsync(tx, request.Id, request.ExpectedVersion, ct);
            (Customer customer, List<CustomerOrderLine> lines) = await BuildCustomerOrderLinesAsync(tx,
                new NewCustomerOrder(order.Id, order.CustomerId, request.Lines, null), custom: false, ct);
            // The version goes up by one and the update is conditioned on the old one, so two
            // concurrent edits cannot both succeed.
            CustomerOrder next = order with { Lines = lines, Version = order.Version + 1 };
            await tx.UpdateCustomerOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    // from dead code: nothing calls it (missing: AddOpeningAsync):224
    public Task<ImportResult> ImportPartnersAsync(Scope scope, Guid commandId, ImportPartners request, CancellationToken ct = default)
        => ExecuteAsync(scope, PartnerPermission(request), commandId, "partners.imported", request, async tx =>
        {
            PartnerImportRules.Check(request);
            DemandOpening(scope, request);
            // Real imports refuse dry runs, so a trial never leaves a stored command behind.
            if (request.DryRun) throw new RuleException("INVALID_REQUEST", "Utilisez la vérification pour un essai. / استعمل التحقق للتجربة.", 422);
            // One global lock serialises all partner imports, so two batches cannot both plan the
            // same new partner.
            await tx.LockAsync("partner-import", ct);
            PartnerPlan plan = await PlanPartnersAsync(tx, request, PromotionRules.Today(cok.GetUtcNow()), ct);
            // The import is all or nothing: a single bad row aborts the whole batch before
            // anything is written.
            if (plan.Result.Errors > 0)
                throw new RuleException("IMPORT_INVALID", $"{plan.Result.Errors} ligne(s) en erreur : rien n’a été importé. Relancez « Vérifier » pour voir le détail. / {plan.Result.Errors} سطر فيه خطأ: لم يستورد أي شيء. أعد « تحقق » لرؤية التفاصيل.", 409);
            // Partners are written before openings, because an opening refers to a partner that
            // may have been created in this same batch.
            foreach (Customer customer in plan.NewCustomers) await tx.AddCustomerAsync(customer, ct);
            foreach ((Customer prev, Customer updated) in plan.CustomerUpdates)
                await tx.UpdateCustomerDetailsAsync(updated, prev.Version, ct);
            foreach (Supplier supplier in plan.NewSuppliers) await tx.AddSupplierAsync(supplier, ct);
            foreach ((Supplier prev, Supplier updated) in plan.SupplierUpdates)
                await tx.UpdateSupplierDetailsAsync(updated, prev.Version, ct);
            foreach (OpeningPlan op in plan.Openings)
                await AddOpeningAsync(tx, request.Kind == "Clients", op, ct);
            _faults.Hit("after-partner-import");
            // The stored result reports DryRun false even though the plan was built from the
            // request as sent.
            return (plan.Result with { DryRun = false }, commandId);
        }, ct);
}
