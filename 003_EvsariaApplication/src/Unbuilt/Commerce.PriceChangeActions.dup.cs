// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy on another supplier-policy model (Raw/LeadDays/BlockingValueMinor); built: runs Commerce.TradeDocClosures's SupplierPolicySave:211
    /// <summary>Politique fournisseur (produits frais) et valeur bloquante ; tout changement est tracé.</summary>
    public Task<SupSupplierPolicy> SaveSupSupplierPolicyAsync(
        Scope scope, Guid commandId, SaveSupSupplierPolicy request, CancellationToken ct = default) =>
        ExecuteAsync<SupSupplierPolicy>(scope, Permission.FinanceEdit, commandId, "sup.supplier.policy", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                var sup = await tx.SupplierAsync(request.SupplierId, false, ct)
                    ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / مزود غير موجود.", 404);
                if (sup.Archived)
                    throw new RuleException("SUPPLIER_ARCHIVED", "Fournisseur archivé : rétablissez-le d’abord. / المزود محفوظ: استرجعه أولا.", 409);
                if (sup.Version != request.ExpectedVersion)
                    throw new RuleException("VERSION_CONFLICT", "Fournisseur modifié entre-temps. Rechargez la page. / تغير المزود في الأثناء. أعد تحميل الصفحة.", 409);
                var old = (await SupPoliciesAsync(tx, ct)).GetValueOrDefault(request.SupplierId);
                // Merge : champs absents côté requête = on conserve l'existant (mêmes clés que l'ancien form SUP n26). null explicite = efface.
                var present = request.Raw is JsonElement el && el.ValueKind == JsonValueKind.Object
                    ? el.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal)
                    : new HashSet<string>();
                var leadDays = present.Contains(nameof(SaveSupSupplierPolicy.LeadDays)) ? request.LeadDays : old?.LeadDays;
                // Politique de reprise : toujours la valeur de la requête, sans merge.
                var returnPolicy = request.ReturnPolicy;
                var returnReasonCode = present.Contains(nameof(SaveSupSupplierPolicy.ReturnReasonCode)) ? request.ReturnReasonCode : old?.ReturnReasonCode;
                var invoiceBasis = present.Contains(nameof(SaveSupSupplierPolicy.InvoiceBasis)) ? request.InvoiceBasis : old?.InvoiceBasis;
                var minOrderMinor = present.Contains(nameof(SaveSupSupplierPolicy.MinOrderMinor)) ? request.MinOrderMinor : old?.MinOrderMinor;
                // A missing return reason code is stored as "other", so the merged policy never
                // holds a null code.
                var reasonCode = returnReasonCode ?? "other";
                var merged = new SupSupplierPolicy(request.SupplierId, leadDays, returnPolicy, null, reasonCode, invoiceBasis, minOrderMinor);
                // Audit si la politique OU la valeur bloquante change.
                if (old != merged || sup.BlockingValueMinor != request.BlockingValueMinor)
                {
                    // Saving through the supplier entity with sup.Version bumps the supplier
                    // version, which is why the request's ExpectedVersion check sits before it.
                    await tx.SaveEntityAsync("supplier", request.SupplierId, sup.Version, (next, actor) =>
                    {
                        next.Set(nameof(Supplier.BlockingValueMinor), request.BlockingValueMinor);
                        return [new AuditEntry(actor, "sup.supplier.policy", new
                        {
                            policy = new { old?.LeadDays, old?.ReturnPolicy, old?.ReturnReasonCode, old?.InvoiceBasis, old?.MinOrderMinor },
                            blockingValue = new { from = sup.BlockingValueMinor, to = request.BlockingValueMinor }
                        })];
                    }, ct);
                    await tx.SaveSupFlagAsync("supplier", request.SupplierId, JsonSerializer.Serialize(merged, Wire.Json), ct);
                }
                return (merged, request.SupplierId);
            }, ct);

    // from second copy (SupRules.Label exists nowhere); built: runs Commerce.TradeDocClosures's ShelfLabelSave:125
    public Task<ShelfLabel> SaveShelfLabelAsync(
        Scope scope, Guid commandId, SaveShelfLabel request, CancellationToken ct = default) =>
        ExecuteAsync<ShelfLabel>(scope, Permission.PrixEdit, commandId, "shelf-label.saved", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                var label = SupRules.Label(request);
                await tx.SaveShelfLabelAsync(label, ct);
                return (label, label.ProductId);
            }, ct);
}
