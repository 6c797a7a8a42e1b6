using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Enregistre la fiche article en gros en y appliquant les options activées.</summary>
    public async Task<CatalogueSaved> SaveCatalogueGrosAsync(
        SaveCatalogueProduct request, ArticleOptions o, Scope scope, IUnitOfWork tx, CancellationToken ct)
    {
        var sheet = request.Sheet;
        var identifiers = sheet.Identifiers.ToList();
        if (o.Enabled.Contains("parts"))
            UpsertIdentifier(identifiers, "oem", ArticleOptionRules.Text(o, "parts", "oem"), "Fiche article : OEM");
        if (o.Enabled.Contains("fresh"))
            UpsertIdentifier(identifiers, "scale", ArticleOptionRules.Text(o, "fresh", "plu"), "Fiche article : PLU");
        // Identifiers are copied to a list first so the upserts never touch the incoming sheet.
        request = request with { Sheet = sheet with { Identifiers = identifiers } };

        // Le traçage des marques : le texte que l’utilisateur y a mis devient la marque de la fiche produit.
        var optionInfo = request.Info;
        if (o.Enabled.Contains("measure"))
            optionInfo = optionInfo with
            {
                WeightGrams = (int)ArticleOptionRules.Num(o, "measure", "weightGrams", 0m),
                VolumeCm3 = (int)ArticleOptionRules.Num(o, "measure", "volumeCm3", 0m),
            };
        if (o.Enabled.Contains("lots"))
            optionInfo = optionInfo with
            {
                ShelfLifeDays = ArticleOptionRules.Num(o, "lots", "shelfLifeDays", 0m) > 0
                    ? (int)ArticleOptionRules.Num(o, "lots", "shelfLifeDays", 0m) : null,
            };
        if (o.Enabled.Contains("paint"))
            optionInfo = optionInfo with { Brand = ArticleOptionRules.Text(o, "paint", "brand") };
        // Parts runs after paint, so when both are enabled the parts brand wins.
        if (o.Enabled.Contains("parts"))
            optionInfo = optionInfo with
            {
                Brand = ArticleOptionRules.Text(o, "parts", "brand"),
                Location = ArticleOptionRules.Text(o, "parts", "location"),
            };
        // Frais : la date qu’on doit avoir à portée de main. La durée, on l’a souvent sous les yeux.
        // Et les lots ont, eux aussi, leur option de durée : la livraison porte alors la date du fournisseur.
        if (o.Enabled.Contains("fresh") && (ArticleOptionRules.Num(o, "fresh", "shelfLifeDays", 0m) > 0 || !o.Enabled.Contains("lots")))
            optionInfo = optionInfo with
            {
                ShelfLifeDays = ArticleOptionRules.Num(o, "fresh", "shelfLifeDays", 0m) > 0
                    ? (int)ArticleOptionRules.Num(o, "fresh", "shelfLifeDays", 0m) : null,
            };

        // Les lots prennent le relais du seuil unique : ce sont eux qui pilotent le réappro désormais.
        var stock = request.Stock;
        if (o.Enabled.Contains("lots"))
        {
            // Permission and installation checks come before any write, so a refused lot request
            // leaves nothing saved.
            scope.Demand(Permission.Settings);
            if (!await tx.LotsReadyAsync(ct)) throw new RuleException("LOTS_NOT_INSTALLED",
                "Le suivi des lots n’est pas installé. / متابعة الحصص غير مثبتة.", 409);
            var legacy = await tx.ReorderRuleAsync(request.Sheet.Id, ct);
            // Without a stock section in the request, one is built from the existing reorder rule
            // so its min and target thresholds and version carry over; with no rule, thresholds
            // stay null and version starts at 0.
            stock = (stock ?? new CatalogueStock(legacy?.MinMilli, legacy?.TargetMilli, legacy?.Version ?? 0)) with { TrackLots = true };
        }

        var saved = await ApplyCatalogueGrosAsync(tx, scope,
            request with { Info = optionInfo, Stock = stock }, ct);

        // Les numéros de série : l’historique vit avec la sortie ; la fiche, à côté.
        if (o.Enabled.Contains("serial"))
        {
            scope.Demand(Permission.Settings);
            await RequireSerialsAsync(tx, ct);
            var p = await tx.ProductAsync(saved.Id, false, ct) ?? throw new InvalidOperationException();
            // Serial numbers need a stocked article; this check runs after the save, so the
            // article is already stored when it throws.
            if (!p.TrackStock)
                throw new RuleException("SERVICE_STOCK",
                    "Les numéros de série demandent un article stocké. / الأرقام التسلسلية تتطلب مادة مخزنة.", 422);
            var old = await tx.SerialProductAsync(p.Id, ct);
            var warranty = SerialRules.Warranty((int)ArticleOptionRules.Num(o, "serial", "warrantyMonths", 0m));
            // The serial record is written only when tracking is off or the warranty changed; a
            // new write keeps the original start date and bumps the version by one.
            if (old?.Enabled != true || old.WarrantyMonths != warranty)
                await tx.SaveSerialProductAsync(new SerialProduct(p.Id, true, warranty,
                    old?.Since ?? clock.GetUtcNow(), (old?.Version ?? 0) + 1), ct);
        }

        return saved;
    }
}
