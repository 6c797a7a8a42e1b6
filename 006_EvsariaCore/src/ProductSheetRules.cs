/*
 * Builds a product from a full sheet or applies a sheet to an existing product. Create needs
 * expected version 0, a unit and a stock nature, and builds the core through Rules.Product. Edit
 * refuses changes to unit, nature or opening stock and applies the core fields through
 * CatalogueRules.Apply. Both then run Extras, which adds classification, tariffs, packagings,
 * price breaks, tax code, fiscal nature and photo. The tariff rules check a tariff list and find a
 * sale's tariff by its normalized label.
 */
namespace Evsaria.Core;

public static class ProductSheetRules
{
    // The path that turns a full product sheet into a product. Creation and edition both go through it.
    public static Product Create(ProductSheet s)
    {
        if (s.ExpectedVersion != 0) throw new RuleException("INVALID_ID", "Version invalide pour une création. / نسخة غير صالحة للإنشاء.", 422);
        if (string.IsNullOrWhiteSpace(s.Unit) || !s.TrackStock.HasValue)
            throw new RuleException("INVALID_UNIT", "Indiquez l’unité et la nature (stocké ou prestation). / اذكر الوحدة والطبيعة (مخزنة أو خدمة).", 422);
        var product = Rules.Product(new NewProduct(s.Id, s.Reference, s.Name, s.Unit, s.TrackStock.Value, s.PriceMinor, s.CostMinor, s.TaxBps, s.OpeningStockMilli, s.Identifiers ?? []));
        return Extras(product, s, product.Version, null, null);
    }

    public static Product Edit(Product previous, ProductSheet s)
    {
        if (s.ExpectedVersion < 1) throw new RuleException("INVALID_ID", "Article ou version invalide. / مادة أو نسخة غير صالحة.", 422);
        // A null Unit or TrackStock means unchanged, and resending the same value is accepted. Any
        // non-zero opening stock is refused with 409, even on a product that tracks stock.
        if ((s.Unit != null && s.Unit != previous.Unit) || (s.TrackStock.HasValue && s.TrackStock != previous.TrackStock) || s.OpeningStockMilli != 0)
            throw new RuleException("IMMUTABLE_FIELD", "L’unité, la nature et le stock ne se modifient pas depuis la fiche. / الوحدة والطبيعة والمخزون لا تعدل من البطاقة.", 409);
        var core = CatalogueRules.Apply(previous, new EditProduct(s.Id, s.ExpectedVersion, s.Reference, s.Name, s.PriceMinor, s.CostMinor, s.TaxBps, s.Identifiers ?? [], s.Photo));
        return Extras(core, s, previous.Version + 1, previous.Packagings, previous.PriceBreaks);
    }

    /// <summary>
    /// Each step feeds its result to the next, and the classification and tariff steps each receive
    /// the version the previous step produced. The last line then overwrites Version with the given
    /// value, so increments such as tariff Apply's +1 are dropped. Editing a product at version 3
    /// therefore always yields version 4.
    /// </summary>
    private static Product Extras(Product p, ProductSheet s, int version, IReadOnlyList<ProductPackaging>? previousPackagings, IReadOnlyList<PriceBreak>? previousBreaks)
    {
        var classified = ProductClassificationRules.Apply(p, new EditProductClassification(p.Id, p.Version, s.Classification ?? new ProductClassification(null, null, null, null)));
        var withTariffs = ProductTariffRules.Apply(classified, new EditProductTariffs(p.Id, classified.Version, s.Tariffs ?? []));
        // A null list on the sheet keeps the previous packagings. On creation there are none to
        // keep. Price breaks on the next line follow the same rule.
        var withPackagings = PackagingRules.Attach(withTariffs, s.Packagings ?? previousPackagings);
        withPackagings = withPackagings with { PriceBreaks = s.PriceBreaks == null ? previousBreaks : PackagingRules.ValidateBreaks(s.PriceBreaks) };
        withPackagings = TaxCodeOf(withPackagings, s.TaxCode, s.TaxRef);
        if (s.FiscalNature != null) withPackagings = withPackagings with { FiscalNature = FiscalNatures.Check(s.FiscalNature) };
        // A sheet with expected version 0 is a creation, so its photo is checked from Base64 here.
        // On edit, the photo already set by CatalogueRules.Apply is kept.
        return withPackagings with { Version = version, Photo = s.ExpectedVersion == 0 ? s.Photo == null ? null : ProductPhotoRules.Validate(s.Photo.Base64) : withPackagings.Photo };
    }

    public static Product TaxCodeOf(Product p, string code, string legalRef)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            var c = TaxCodes.Check(code, p.TaxBps, legalRef, 1900, 900);
            return p with { TaxCode = c.TaxCode, TaxBps = c.TaxBps, TaxRef = c.TaxRef };
        }
        // Without a new code, the code already on the product is kept only while it still agrees
        // with the product's rate; otherwise code and reference are cleared.
        var valid = p.TaxCode switch
        {
            "TVA_19" => p.TaxBps >= 1500,
            "TVA_9" => p.TaxBps is > 0 and < 1500,
            _ => p.TaxCode is "EXONERE" or "NON_APPLICABLE" && p.TaxBps == 0,
        };
        // For example, "TVA_9" with a rate of 1500 bps fails its range, so code and reference are
        // cleared. A null code reaches the default arm and stays null.
        return valid ? p : p with { TaxCode = null, TaxRef = null };
    }
}

public sealed record ProductTariff(string Name, long PriceMinor);
public sealed record EditProductTariffs(Guid Id, int ExpectedVersion, IReadOnlyList<ProductTariff> Tariffs);

public static class ProductTariffRules
{
    public static string? SelectionKey(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : Rules.Normalize(Rules.Text(name.Normalize(System.Text.NormalizationForm.FormKC), "Tarif", 80));

    // A sale names a tariff by its label, compared after normalization. An unknown label is a
    // readable conflict, never a silent fall-back to the base price.
    public static ProductTariff? Resolve(Product product, string? name)
    {
        var key = SelectionKey(name);
        if (key == null) return null;
        // Stored names went through the same NFKC and Rules.Text steps in Apply, so both sides are
        // compared in the same form. Apply refuses duplicates, so SingleOrDefault finds at most
        // one match. A product with no tariffs also ends in TARIFF_NOT_FOUND.
        var match = product.Tariffs?.SingleOrDefault(t => Rules.Normalize(t.Name) == key);
        if (match == null) throw new RuleException("TARIFF_NOT_FOUND", "Le tarif sélectionné n’existe plus sur cet article. / التعريفة المختارة لم تعد موجودة في هذه المادة.", 409);
        Rules.Money(match.PriceMinor);
        return match;
    }

    public static Product Apply(Product previous, EditProductTariffs request)
    {
        if (request == null || request.Id == Guid.Empty || request.Id != previous.Id || request.ExpectedVersion < 1)
            throw new RuleException("INVALID_ID", "Article ou version invalide. / مادة أو نسخة غير صالحة.", 422);
        if (previous.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La fiche a changé. Rechargez-la. / تغيرت البطاقة. أعد تحميلها.", 409);
        // This guard stops the version + 1 below from overflowing.
        if (previous.Version == int.MaxValue) throw new RuleException("VERSION_LIMIT", "Limite de version atteinte. / تم بلوغ حد النسخ.", 409);
        if (request.Tariffs == null || request.Tariffs.Count > 20) throw new RuleException("INVALID_TARIFFS", "Au maximum vingt tarifs sont admis. / عشرون تعريفة على الأكثر.", 422);
        var tariffs = request.Tariffs.Select(t =>
        {
            if (t == null) throw new RuleException("INVALID_TARIFF", "Tarif requis. / التعريفة مطلوبة.", 422);
            var name = Rules.Text(t.Name?.Normalize(System.Text.NormalizationForm.FormKC), "Nom du tarif", 80);
            Rules.Money(t.PriceMinor);
            return new ProductTariff(name, t.PriceMinor);
        }).ToArray();
        // Names are compared after Rules.Normalize, with ordinal comparison. Two labels that
        // normalize to the same text count as duplicates even when they are spelled differently.
        if (tariffs.Select(t => Rules.Normalize(t.Name)).Distinct(StringComparer.Ordinal).Count() != tariffs.Length)
            throw new RuleException("DUPLICATE_TARIFF", "Chaque nom de tarif doit être unique sur cet article. / يجب أن يكون اسم كل تعريفة فريدا في هذه المادة.", 422);
        // An empty list is stored as null, not as an empty array. Resolve then reports any named
        // tariff as not found.
        return previous with { Version = previous.Version + 1, Tariffs = tariffs.Length == 0 ? null : Array.AsReadOnly(tariffs) };
    }
}
