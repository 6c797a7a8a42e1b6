// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; gros tier editing on another model (Commerce.124 holds the Core-shaped recalc/breaks work):299
    public System.Threading.Tasks.Task<GrosPricesChanged> SaveGrosBreaksAsync(
        Scope scope, System.Guid commandId, SaveGrosBreaks request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.breaks.saved", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            // Only the breaks change here. Tiers, rounding and landing are carried over from the
            // current settings.
            var next = CatalogueGrosRules.Settings(new SaveCatalogueSettings(cur.Coefficients,
                cur.RoundingMinor, cur.LandingBps, request.ExpectedVersion, request.Breaks));
            await tx.SaveCatalogueSettingsAsync(next, request.ExpectedVersion, cok.GetUtcNow(), ct);
            return (new GrosPricesChanged(next), System.Guid.Empty);
        }, ct);

    // from dead code: nothing calls it; gros tier editing on another model (Commerce.124 holds the Core-shaped recalc/breaks work):280
    public System.Threading.Tasks.Task<GrosPricesChanged> RecalcGrosTierAsync(
        Scope scope, System.Guid commandId, RecalcGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.recalculated", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            // Recalculation neither locks nor rewrites the settings. It returns the settings as
            // they were read, along with the number of prices regenerated.
            var cur = await GrosSettingsAsync(tx, ct);
            var tier = cur.Coefficients.FirstOrDefault(t => Rules.Normalize(t.Tariff) == Rules.Normalize(request.Tariff));
            if (tier == null)
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            // Margin and rounding come from the stored tier and settings, not from the request.
            var (margin, rounding) = CatalogueGrosRules.TierEconomics(cur, tier);
            // A family narrows regeneration to that family. A null family, as used when saving a
            // tier, covers the whole catalogue.
            var count = await RegenerateAsync(tx, request.Tariff, margin, rounding, request.Family, ct);
            return (new GrosPricesChanged(cur, count), System.Guid.Empty);
        }, ct);

    // from dead code: nothing calls it; gros tier editing on another model (Commerce.124 holds the Core-shaped recalc/breaks work):261
    public System.Threading.Tasks.Task<GrosPricesChanged> DeleteGrosTierAsync(
        Scope scope, System.Guid commandId, DeleteGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.deleted", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            if (!cur.Coefficients.Any(t => Rules.Normalize(t.Tariff) == Rules.Normalize(request.Tariff)))
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            var next = CatalogueGrosRules.Settings(new SaveCatalogueSettings(
                cur.Coefficients.Where(t => Rules.Normalize(t.Tariff) != Rules.Normalize(request.Tariff)).ToArray(),
                cur.RoundingMinor, cur.LandingBps, request.ExpectedVersion, cur.Breaks));
            await tx.SaveCatalogueSettingsAsync(next, request.ExpectedVersion, cok.GetUtcNow(), ct);
            // The settings are saved before the tier's prices are deleted, both inside the same
            // transaction.
            await tx.DeleteGrosTierAsync(request.Tariff, ct);
            return (new GrosPricesChanged(next), System.Guid.Empty);
        }, ct);

    // from dead code: nothing calls it; gros tier editing on another model (Commerce.124 holds the Core-shaped recalc/breaks work):219
    public System.Threading.Tasks.Task<GrosPricesChanged> SaveGrosTierAsync(
        Scope scope, System.Guid commandId, SaveGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, request.Create ? "tier.created" : "tier.saved", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            // The lock is taken before the settings are read, so concurrent tier, break and
            // deletion edits are serialized against the same version.
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            var name = (request.Tariff ?? "").Trim();
            if (request.Create && name == "")
                throw new RuleException("INVALID_TIER", "Nom du niveau requis. / اسم المستوى مطلوب.", 422);
            // An empty name is allowed when updating. It then matches a tier whose normalized name
            // is empty.
            if (name != "") Rules.Text(name, "Nom du niveau", 80);
            // Rounding must be between 0 and 1,000,000 minor units inclusive.
            if (request.RoundingMinor is < 0 or > 1000000)
                throw new RuleException("INVALID_ROUNDING", "Arrondi invalide. / تقريب غير صالح.", 422);
            var exists = cur.Coefficients.Any(t => Rules.Normalize(t.Tariff) == Rules.Normalize(name));
            if (request.Create && exists)
                throw new RuleException("TIER_EXISTS", "Ce niveau existe déjà. / هذا المستوى موجود مسبقا.", 409);
            if (!request.Create && !exists)
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            // The 6-tier limit applies only when creating. Updates replace a tier in place.
            if (request.Create && cur.Coefficients.Count >= 6)
                throw new RuleException("TOO_MANY_TIERS", "6 niveaux maximum. / 6 مستويات على الأكثر.", 409);
            var tier = new TierCoefficient(name, GrosRules.CoefBps(request.MarginBps),
                request.NameAr, request.Description, request.RoundingMinor);
            var next = await SaveGrosSettingsCoreAsync(tx, cur,
                request.Create ? cur.Coefficients.Append(tier).ToArray()
                    : cur.Coefficients.Select(t => Rules.Normalize(t.Tariff) == Rules.Normalize(name)
                        ? tier with { Tariff = t.Tariff } : t).ToArray(),
                cur.Breaks, request.ExpectedVersion, cok.GetUtcNow(), ct);
            // The count is the number of regenerated prices. It stays 0 when regeneration is not
            // asked for.
            var count = request.Regenerate
                ? await RegenerateAsync(tx, name, request.MarginBps, request.RoundingMinor > 0 ? request.RoundingMinor : cur.RoundingMinor, null, ct)
                : 0;
            // Tier operations return an empty command id instead of the request's.
            return (new GrosPricesChanged(next, count), System.Guid.Empty);
        }, ct);

    // from dead code: nothing calls it; gros tier editing on another model (Commerce.124 holds the Core-shaped recalc/breaks work):195
    /// <summary>Fixe le prix d'un niveau Gros pour un produit.</summary>
    public System.Threading.Tasks.Task<Product> SetGrosPriceAsync(
        Scope scope, System.Guid commandId, SetGrosPrice request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<Product>(scope, Permission.Pricing, commandId, "product.tier.price", request, async tx =>
        {
            var (next, _) = await tx.SetTierPriceAsync(request.ProductId, request.Tariff, request.PriceMinor,
                request.ExpectedVersion, cok.GetUtcNow(), request.CommandId, ct);
            return (next, request.CommandId);
        }, ct);

    // from Commerce.5:SaveBoClientAsync (another SaveBoClient: Details/Code/CommandId, IUnitOfWork.SaveCustomerAsync; rewritten on Core's SaveBoClient):71
    /// <summary>Enregistre un client (fiche partenaire et tarif préféré).</summary>
    public System.Threading.Tasks.Task<Customer> SaveBoClientAsync(
        Scope scope, System.Guid commandId, SaveBoClient request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "customer.saved", request, async tx =>
        {
            // The displayed tariff name is checked before the client details are normalized.
            CatalogueRules.ClaimDisplay(request.Tariff, "Prix 1 à afficher");
            var d = request.Details == null ? null
                : PartnerDetailsRules.Normalize(request.Details with
                {
                    NameAr = CatalogueRules.ClaimDisplay(request.Details.NameAr, "Nom en arabe"),
                    Address = CatalogueRules.ClaimDisplay(request.Details.Address, "Adresse") ?? "",
                    City = CatalogueRules.ClaimDisplay(request.Details.City, "Ville") ?? "",
                    Phone = CatalogueRules.ClaimDisplay(request.Details.Phone, "Téléphone"),
                    Email = CatalogueRules.ClaimDisplay(request.Details.Email, "E-mail"),
                    TaxId = CatalogueRules.ClaimDisplay(request.Details.TaxId, "IF") ?? "",
                    Notes = CatalogueRules.ClaimDisplay(request.Details.Notes, "Note"),
                });
            var c = await tx.SaveCustomerAsync(new SaveCustomer(request.CustomerId, request.Code,
                    request.Name, PreferredTariffName: CatalogueRules.ClaimDisplay(request.Tariff, "Prix 1 à afficher") ?? "",
                    Details: d, Archived: request.Archived, ExpectedVersion: request.ExpectedVersion),
                cok.GetUtcNow(), request.CommandId, ct);
            return (c, request.CommandId);
        }, ct);
}
