/*
 * Validates and builds the wholesale catalogue data: GS1 barcodes, the per-product wholesale
 * record and the tier pricing grid. Every builder checks its input field by field and throws a
 * RuleException whose code names the failing field and whose message is bilingual; nothing is
 * partly accepted. Info and Settings return new records with cleaned text, and Settings stamps the
 * next version and passes the tiers it has just built to Breaks, so each discount step can only
 * name an existing tier. Landed and Suggested turn a cost into a price with basis-point rates (10
 * 000 = ×1) and an upward rounding step.
 */
namespace Evsaria.Core;

/// <summary>
/// Le «gros» :
/// - codes à barres : l'unité vendue à l'unité (GTIN-13) et le colis fermé (GTIN-14) ;
/// - la fiche gros : nom arabe, marque, frais d'approche, arrondi, tarif, fournisseur ;
/// - la grille des coefficients par niveau de prix.
/// </summary>
public static partial class CatalogueGrosRules
{
    /// <summary>Préfixe interne.</summary>
    public const string InternalPrefix = "290";

    /// <summary>Chiffre de contrôle GS1 d'une suite de chiffres.</summary>
    public static int CheckDigit(string body)
    {
        // Weights run from the rightmost digit of the body: 3, 1, 3, 1 and so on. For body "12":
        // 2×3 + 1×1 = 7, so the check digit is (10 − 7) % 10 = 3. An empty body gives 0.
        // Characters are not checked here, so callers must pass digits only.
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var digit = body[body.Length - 1 - i] - '0';
            sum += digit * (i % 2 == 0 ? 3 : 1);
        }

        // The outer % 10 turns a sum already ending in 0 into a check digit of 0 rather than 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// Accepts only the GS1 lengths 8, 12, 13 and 14 made entirely of ASCII digits.
    /// </summary>
    public static bool IsGtinShape(string? v) => v is { Length: 8 or 12 or 13 or 14 }
        && v.All(char.IsAsciiDigit);

    /// <summary>
    /// The last digit must equal the check digit computed over all the digits before it.
    /// </summary>
    public static bool GtinValid(string v) => IsGtinShape(v)
        && CheckDigit(v[..^1]) == v[^1] - '0';

    /// <summary>Code porté par l'unité vendue à l'unité.</summary>
    public static string Ean13(string body12)
    {
        // The 12-digit body is checked here because CheckDigit itself does not reject non-digits.
        if (body12.Length != 12 || !body12.All(char.IsAsciiDigit))
            throw new ArgumentException("12 chiffres attendus.");
        return body12 + CheckDigit(body12);
    }

    /// <summary>
    /// Code porté par le colis (GTIN-14) : indicateur 1 à 8, les 12 premiers chiffres
    /// de l'unité et un chiffre de contrôle.
    /// </summary>
    public static string Itf14(string ean13, int indicator)
    {
        // The 13-digit input must already carry a correct check digit; the indicator ranges from 1
        // to 8.
        if (indicator is < 1 or > 8 || !GtinValid(ean13) || ean13.Length != 13)
            throw new RuleException("INVALID_GTIN",
                "Code-barres de l'unité invalide. / الرمز الشريطي للوحدة غير صالح.");
        // The unit's own check digit is dropped, because the indicator shifts every position and
        // the 14-digit code needs a new one.
        var body = $"{indicator}{ean13[..12]}";
        return body + CheckDigit(body);
    }

    /// <summary>
    /// Un code ajouté est contrôlé : un code-barres imprimé qui ne passe pas son
    /// chiffre de contrôle coûte plus cher à détecter au passage en caisse.
    /// </summary>
    public static void RequireGtins(Product next, Product? previous)
    {
        // Barcodes already on the previous version are collected so that only newly added ones are
        // checked; codes saved earlier stay accepted as they are.
        var old = new HashSet<string>(
            previous?.Identifiers.Where(i => i.Kind == "barcode").Select(i => i.Value)
            ?? Array.Empty<string>(),
            StringComparer.Ordinal);
        foreach (var barcode in next.Identifiers.Where(i => i.Kind == "barcode" && !old.Contains(i.Value)))
        {
            // A code whose shape is not a GTIN (another length or non-digits) is let through
            // unchecked. For a GTIN-shaped code with a wrong final digit, the message states the
            // digit it should end with.
            if (IsGtinShape(barcode.Value) && !GtinValid(barcode.Value))
                throw new RuleException("INVALID_GTIN",
                    $"Code-barres {barcode.Value} : le chiffre de contrôle est faux "
                    + $"(il devrait finir par {CheckDigit(barcode.Value[..^1])}). "
                    + $"/ الرمز الشريطي {barcode.Value}: رقم التحقق خاطئ "
                    + $"(يجب أن ينتهي بـ {CheckDigit(barcode.Value[..^1])}).");
        }
    }

    /// <summary>
    /// Blank or null text becomes null; anything else is compatibility-normalised (NFKC), for
    /// example full-width digits to ASCII, before Rules.Text is applied with the label and length
    /// limit.
    /// </summary>
    private static string? Clean(string? v, string label, int max) =>
        string.IsNullOrWhiteSpace(v) ? null
            : Rules.Text(v.Normalize(System.Text.NormalizationForm.FormKC), label, max);

    public static WholesaleInfo Info(Guid productId, WholesaleInfoInput input,
        int version, DateTimeOffset at, Guid by)
    {
        if (input is null)
            throw new RuleException("INVALID_REQUEST",
                "Informations du gros requises. / معلومات البيع بالجملة مطلوبة.");
        // Basis points: 100 000 bps is 1 000 %.
        if (input.LandingBps is < 0 or > 100_000)
            throw new RuleException("INVALID_LANDING",
                "Frais d'approche : entre 0 et 1 000 %. / مصاريف الاقتناء: بين 0 و1 000 %.");
        if (input.RoundingMinor is < 0 or > 1_000_000)
            throw new RuleException("INVALID_ROUNDING",
                "Arrondi invalide. / التقريب غير صالح.");
        if (input.LeadDays is < 0 or > 365)
            throw new RuleException("INVALID_LEAD",
                "Délai fournisseur : entre 0 et 365 jours. / أجل المورد: بين 0 و365 يوما.");
        if (input.ShelfLifeDays is < 1 or > 3650)
            throw new RuleException("INVALID_SHELF_LIFE",
                "Durée de vie : entre 1 et 3 650 jours. / مدة الصلاحية: بين 1 و3 650 يوما.");

        // A null supplier list is treated as empty. The list-level rules are checked before any
        // link is rebuilt: at most ten links, no null link or empty id, no repeated supplier and
        // at most one main.
        var links = (input.Suppliers ?? Array.Empty<ProductSupplierLink>()).ToArray();
        if (links.Length > 10)
            throw new RuleException("INVALID_SUPPLIERS",
                "Dix fournisseurs au plus par article. / عشرة موردين على الأكثر لكل مادة.");
        if (links.Any(s => s is null || s.SupplierId == Guid.Empty))
            throw new RuleException("INVALID_SUPPLIERS",
                "Choisissez chaque fournisseur dans la liste. / اختر كل مورد من القائمة.");
        if (links.Select(s => s.SupplierId).Distinct().Count() != links.Length)
            throw new RuleException("INVALID_SUPPLIERS",
                "Un fournisseur figure deux fois. / مورد مذكور مرتين.");
        if (links.Count(s => s.Main) > 1)
            throw new RuleException("INVALID_SUPPLIERS",
                "Un seul fournisseur principal. / مورد رئيسي واحد فقط.");
        var cleanLinks = links.Select((s, i) =>
        {
            // A purchase price is optional; when present it must not be negative and is also
            // passed to Rules.Money.
            if (s.PriceMinor is { } price)
            {
                if (price < 0)
                    throw new RuleException("INVALID_SUPPLIERS",
                        "Prix d'achat négatif. / سعر الشراء سالب.");
                Rules.Money(price);
            }
            if (s.LeadDays is < 0 or > 365)
                throw new RuleException("INVALID_SUPPLIERS",
                    "Délai fournisseur : entre 0 et 365 jours. / أجل المورد: بين 0 و365 يوما.");
            // When no link is flagged main, the first link becomes main. For example, with three
            // links and none flagged, link 0 gets Main = true, so a non-empty list always ends
            // with exactly one main supplier.
            return new ProductSupplierLink(
                s.SupplierId, Clean(s.Reference, "Référence fournisseur", 60),
                s.PriceMinor, s.LeadDays,
                s.Main || (i == 0 && !links.Any(x => x.Main)));
        }).ToArray();

        // La marchandise vendue au poids (fruits, légumes…) porte un poids par
        // unité ; celle vendue au volume (huile, jus…), un volume. Les deux
        // permettent à l'étiquette d'afficher le prix au kilo ou au litre.
        if (input.WeightGrams is < 1 or > 1_000_000)
            throw new RuleException("INVALID_WEIGHT",
                "Poids par unité : de 1 g à 1 000 kg. / الوزن لكل وحدة: من 1 غ إلى 1 000 كغ.");
        if (input.VolumeCm3 is < 1 or > 10_000_000)
            throw new RuleException("INVALID_VOLUME",
                "Volume par unité : de 1 cm³ à 10 m³. / الحجم لكل وحدة: من 1 سم³ إلى 10 م³.");

        return new WholesaleInfo(productId,
            Clean(input.NameAr, "Désignation en arabe", 120),
            Clean(input.Brand, "Marque", 80),
            input.LandingBps, input.RoundingMinor,
            Clean(input.Location, "Emplacement", 40),
            input.LeadDays, input.ShelfLifeDays, cleanLinks, version, at, by,
            input.WeightGrams, input.VolumeCm3);
    }

    /// <summary>
    /// Returns null when there are no suppliers; otherwise it returns the single main supplier that
    /// Info guarantees.
    /// </summary>
    public static Guid? MainSupplier(WholesaleInfo info) =>
        info.Suppliers.FirstOrDefault(s => s.Main)?.SupplierId;

    /// <summary>
    /// One tier with an empty tariff name at ×1.21 (12 100 bps), a rounding step of 500 minor
    /// units, no landing charge and version 0.
    /// </summary>
    public static readonly CatalogueSettings Defaults = new(
        new[] { new TierCoefficient("", 12_100) }, 500, 0, 0);

    /// <summary>Enregistre la grille et ses paliers de remise.</summary>
    public static CatalogueSettings Settings(SaveCatalogueSettings s)
    {
        // La liste peut être absente à l'envoi : « opérande nulle » est du code
        // interne, « coefficients » est l'alerte utile.
        if (s?.Coefficients is null || s.Coefficients.Count is < 1 or > 12)
            throw new RuleException("INVALID_COEFFICIENTS",
                "Entre 1 et 12 coefficients. / بين 1 و12 معاملا.");
        // Each coefficient ranges from 10 000 to 100 000 bps, so prices run from cost ×1.00 to
        // ×10.00. A per-tier rounding step is optional and kept as given.
        var tiers = s.Coefficients.Select(c =>
        {
            if (c is null || c.CoefBps is < 10_000 or > 100_000)
                throw new RuleException("INVALID_COEFFICIENTS",
                    "Un coefficient va de 1,00 à 10,00. / المعامل من 1,00 إلى 10,00.");
            var tariff = string.IsNullOrWhiteSpace(c.Tariff) ? ""
                : Rules.Text(c.Tariff.Normalize(System.Text.NormalizationForm.FormKC), "Tarif", 80);
            if (c.RoundingMinor is { } r && r is < 0 or > 1_000_000)
                throw new RuleException("INVALID_ROUNDING",
                    "Arrondi invalide. / التقريب غير صالح.");
            return new TierCoefficient(tariff, c.CoefBps,
                Clean(c.NameAr, "Nom arabe du niveau", 80),
                Clean(c.Description, "Conditions d'accès", 240),
                c.RoundingMinor);
        }).ToArray();
        // Tariff names are compared after Rules.Normalize, so two names that differ only in ways
        // that normalisation removes count as duplicates.
        if (tiers.Select(c => Rules.Normalize(c.Tariff)).Distinct(StringComparer.Ordinal).Count() != tiers.Length)
            throw new RuleException("INVALID_COEFFICIENTS",
                "Un tarif figure deux fois. / تعريفة مذكورة مرتين.");
        if (s.RoundingMinor is < 0 or > 1_000_000)
            throw new RuleException("INVALID_ROUNDING",
                "Arrondi invalide. / التقريب غير صالح.");
        if (s.LandingBps is < 0 or > 100_000)
            throw new RuleException("INVALID_LANDING",
                "Frais d'approche : entre 0 et 1 000 %. / مصاريف الاقتناء: بين 0 و1 000 %.");
        // The saved grid takes the caller's expected version plus one. Its discount steps are
        // validated against the tiers just built, not against the previous grid.
        return new CatalogueSettings(tiers, s.RoundingMinor, s.LandingBps, s.ExpectedVersion + 1,
            Breaks(s.Breaks, tiers));
    }

    /// <summary>Paliers de remise : une quantité vendue bénéficie du plus grand seuil atteint.</summary>
    public static IReadOnlyList<TierBreak>? Breaks(IReadOnlyList<TierBreak>? breaks,
        IReadOnlyList<TierCoefficient> tiers)
    {
        // Both null and an empty list mean that no discount steps apply, and both are stored as
        // null.
        if (breaks is null || breaks.Count == 0) return null;
        if (breaks.Count > 20)
            throw new RuleException("INVALID_BREAKS",
                "20 paliers au plus. / 20 شريحة على الأكثر.");
        var names = tiers.Select(t => Rules.Normalize(t.Tariff)).ToHashSet(StringComparer.Ordinal);
        var list = breaks.Select(b =>
        {
            if (b is null || b.Id == Guid.Empty)
                throw new RuleException("INVALID_BREAKS", "Palier invalide. / الشريحة غير صالحة.");
            // Quantities are in thousandths, so 2 000 to 10 000 000 means from 2 to 10 000 units.
            // The discount ranges from 50 to 1 500 bps, that is 0.5 % to 15 %.
            if (b.MinMilli is < 2000 or > 10_000_000)
                throw new RuleException("INVALID_BREAKS",
                    "Seuil d'un palier : de 2 à 10 000 unités. / حد الشريحة: من 2 إلى 10 000 وحدة.");
            if (b.Bps is < 50 or > 1500)
                throw new RuleException("INVALID_BREAKS",
                    "Remise d'un palier : de 0,5 % à 15 %. / تخفيض الشريحة: من 0,5 % إلى 15 %.");
            // Null entries become empty strings; names are trimmed and deduplicated ignoring case
            // before each is matched, in normalised form, against the tier names.
            var tariffs = (b.Tariffs ?? Array.Empty<string>())
                .Select(x => (x ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (tariffs.Length == 0)
                throw new RuleException("INVALID_BREAKS",
                    "Choisissez au moins un niveau pour chaque palier. / اختر مستوى واحدا على الأقل لكل شريحة.");
            if (tariffs.Any(x => !names.Contains(Rules.Normalize(x))))
                throw new RuleException("INVALID_BREAKS",
                    "Un palier vise un niveau de prix inconnu. / شريحة تخص مستوى سعر غير معروف.");
            return new TierBreak(b.Id, b.MinMilli, b.Bps,
                Clean(b.Label, "Libellé du palier", 80), tariffs);
        }).OrderBy(b => b.MinMilli).ToArray();
        // Two steps may not share a threshold or an id.
        if (list.Select(b => b.MinMilli).Distinct().Count() != list.Length)
            throw new RuleException("INVALID_BREAKS",
                "Un palier existe déjà à ce seuil. / توجد شريحة من قبل عند هذا الحد.");
        if (list.Select(b => b.Id).Distinct().Count() != list.Length)
            throw new RuleException("INVALID_BREAKS",
                "Palier en double. / شريحة مكررة.");
        return list;
    }

    /// <summary>Prix de revient rendu = coût majoré des frais d'approche.</summary>
    public static long Landed(long costMinor, int landingBps) =>
        Rules.Round((decimal)costMinor * (10_000 + landingBps) / 10_000m);

    /// <summary>
    /// Conseil : le revient majoré par le coefficient, arrondi au multiple
    /// supérieur du palier — c'est cet arrondi qui évite un prix à 1 187,34.
    /// </summary>
    public static long Suggested(long landedMinor, int coefBps, long roundingMinor)
    {
        // For example, a landed cost of 115 000 at 12 100 bps gives a raw price of 139 150. With a
        // rounding step of 500, (139 150 + 499) / 500 = 279 in integer division, and 279 × 500 =
        // 139 500. A value already on a multiple stays unchanged, and a step of 0 returns the raw
        // price.
        var raw = Rules.Round((decimal)landedMinor * coefBps / 10_000m);
        return roundingMinor > 0
            ? (raw + roundingMinor - 1) / roundingMinor * roundingMinor
            : raw;
    }
}
