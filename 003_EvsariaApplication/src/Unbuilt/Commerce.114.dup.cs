using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(ProductModelView View, Guid Id)> CreateModelAsync(SaveProductModelRequest request, int scope, CancellationToken ct)
    {
        await using var tx = await _uow.BeginTransactionAsync(ct);
        // Variant support must be ready before the model is read.
        RequireVariants(await tx.VariantsReadyAsync(ct));
        var model = await tx.ProductModelAsync(request.Id, include: true, ct)
            ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
        // A stale request is rejected with 409 before any variant is created, so nothing is
        // written for it.
        if (model.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
        var axes = VariantRules.Axes(request.Axes);
        var lists = VariantRules.Added(model, axes);
        var seeds = VariantRules.Seeds(request.Seeds, lists);
        // The current variant count is passed so the new variants are placed after the existing
        // ones.
        var created = await CreateVariantsAsync(tx, scope, model.Reference, model.Name, model.Unit,
            request.PriceMinor, request.CostMinor, request.TaxBps, lists, seeds, model.Variants.Count, ct);
        var changed = model with
        {
            Version = model.Version + 1,
            Axes = axes,
            Variants = model.Variants.Concat(created).ToArray()
        };
        // The save is checked against the version read at the start, while the stored model
        // carries that version plus one.
        await tx.SaveProductModelAsync(changed, expectedVersion: model.Version, ct);
        return (await ModelViewAsync(tx, changed, ct), changed.Id);
    }

    public async Task<(ModelChangeResult Result, Guid Id)> ChangeModelAsync(EditProductModel request, CancellationToken ct)
    {
        await using var tx = await _uow.BeginTransactionAsync(ct);
        RequireVariants(await tx.VariantsReadyAsync(ct));
        if (request is null)
            throw new RuleException("INVALID_REQUEST",
                "Modification requise. / التعديل مطلوب.", 422);
        var model = await tx.ProductModelAsync(request.Id, include: true, ct)
            ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
        var edit = VariantRules.Edit(model, request);
        // Removed variants are retired before any rename, and their counts are returned in the
        // result.
        var (affected, retirable) = await RetireVariantsAsync(tx, edit.Removed, ct);
        var updated = 0;
        // Renames run in key order and apply only while the stored name still equals the old one,
        // so a variant renamed elsewhere in the meantime is skipped and not counted.
        foreach (var (id, names) in edit.Names.OrderBy(x => x.Key))
        {
            var variant = await tx.ProductAsync(id, include: true, ct);
            if (variant is not null && variant.Name == names.Old)
            {
                // Each rename bumps the variant's version and is checked against the version just
                // read.
                await tx.UpdateProductAsync(variant with { Name = names.New, Version = variant.Version + 1 }, variant.Version, ct);
                updated++;
            }
        }
        await tx.SaveProductModelAsync(edit.Next, expectedVersion: model.Version, ct);
        return (new ModelChangeResult(await ModelViewAsync(tx, edit.Next, ct), updated,
            affected, retirable, edit.Next.Variants.Count), model.Id);
    }

    public async Task<(FreshReturn Value, Guid Id)> SaveFreshReturnAsync(SaveFreshReturn request, CancellationToken ct)
    {
        var customers = await _uow.SuppliersAsync(request.CustomerId, locked: true, ct);
        var customer = customers.SingleOrDefault(s => s.Id == request.SupplierId)
            ?? throw new RuleException("RETURN_INVOICE_MISMATCH", "Client ou facture incohérent. / العميل أو الفاتورة غير متسقين.", 409);
        // A default date falls back to today before the date check.
        var day = request.Date == default ? FreshRules.Today() : request.Date;
        var enteredAt = DateOnly.FromDateTime(customer.CreatedAt);
        FreshCatalog.AssertDateConsistency(day, enteredAt,
            FreshRules.Today());
        // Lines are built with zero ids and take the request's tenant.
        var lines = request.Lines.Select(l => new FreshReturnLine(0, request.TenantId, 0,
            l.Product, l.Quantity, l.Price, l.LotId, l.BatchNo)).ToArray();
        var saved = await SaveDraftReturnAsync(new FreshReturn(0, request.TenantId, null,
            request.CustomerId, request.InvoiceId, day, FreshReturnRules.LedgerStatus.Draft,
            request.Reason, null, null, lines), request.ExpectedVersion, ct);
        return (saved, saved.Id);
    }
}
