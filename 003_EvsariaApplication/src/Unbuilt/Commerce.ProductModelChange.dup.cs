/*
 * Holds two write paths. CreateModelAsync opens its own transaction and rejects a stale
 * ExpectedVersion. It then builds axes, the added variant lists and seeds from the request,
 * creates the variants and saves the model with them appended. SaveFreshReturnAsync resolves the
 * customer and return date, checks the date, then stores a draft return with the request's lines.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(ProductModelView View, Guid Id)> CreateModelAsync(SaveProductModelRequest request, int scope, CancellationToken ct)
    {
        await using var tx = await _uow.BeginTransactionAsync(ct);
        RequireVariants(await tx.VariantsReadyAsync(ct));
        var model = await tx.ProductModelAsync(request.Id, include: true, ct)
            ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
        // This check returns 409 before any variants are created; the save also passes the read
        // version.
        if (model.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
        var axes = VariantRules.Axes(request.Axes);
        var lists = VariantRules.Added(model, axes);
        var seeds = VariantRules.Seeds(request.Seeds, lists);
        var created = await CreateVariantsAsync(tx, scope, model.Reference, model.Name, model.Unit,
            request.PriceMinor, request.CostMinor, request.TaxBps, lists, seeds, model.Variants.Count, ct);
        // With a stored version of 4, the model is saved as 5 while expecting 4, with the new
        // variants after the existing ones.
        var changed = model with
        {
            Version = model.Version + 1,
            Axes = axes,
            Variants = model.Variants.Concat(created).ToArray()
        };
        await tx.SaveProductModelAsync(changed, expectedVersion: model.Version, ct);
        return (await ModelViewAsync(tx, changed, ct), changed.Id);
    }

    public async Task<(FreshReturn Value, Guid Id)> SaveFreshReturnAsync(SaveFreshReturn request, CancellationToken ct)
    {
        var customers = await _uow.SuppliersAsync(request.CustomerId, locked: true, ct);
        // No match gives a 409, and more than one matching row makes SingleOrDefault throw.
        var customer = customers.SingleOrDefault(s => s.Id == request.CustomerId)
            ?? throw new RuleException("RETURN_INVOICE_MISMATCH", "Client ou facture incohérent. / العميل أو الفاتورة غير متسقين.", 409);
        // An unset date falls back to today.
        var day = request.Date == default ? FreshRules.Today() : request.Date;
        var enteredAt = DateOnly.FromDateTime(customer.CreatedAt);
        FreshCatalog.AssertDateConsistency(day, enteredAt,
            FreshRules.Today());
        var lines = request.Lines.Select(l => new FreshReturnLine(0, request.TenantId, 0,
            l.Product, l.Quantity, l.Price, l.LotId, l.BatchNo)).ToArray();
        // The return is always stored as a Draft with id 0, and the caller's ExpectedVersion is
        // passed to the save.
        var saved = await SaveDraftReturnAsync(new FreshReturn(0, request.TenantId, null,
            request.CustomerId, request.InvoiceId, day, FreshReturnRules.LedgerStatus.Draft,
            request.Reason, null, null, lines), request.ExpectedVersion, ct);
        return (saved, saved.Id);
    }
}
