/*
 * Holds rules for price changes, markdowns, reason codes and lot numbers. Each check throws
 * RuleException with a code, a French/Arabic message and 422. Validate returns a normalized copy
 * of the request made with `with`, and it passes each line's extras through ValidateExtras.
 */
namespace Evsaria.Core;

public sealed record FreshReturnAction(Guid Id, int ExpectedVersion, string Action, long? CreditMinor = null);

public static class SupRules
{
    public static readonly string[] Reasons = { "invendu", "perime", "casse" };

    /// <summary>
    /// An unknown code is returned unchanged as its own label.
    /// </summary>
    public static string ReasonLabel(string r) => r switch
    {
        "invendu" => "Invendu",
        "perime" => "Périmé",
        "casse" => "Casse",
        _ => r,
    };

    /// <summary>Markdown floored to the denomination step (never free).</summary>
    public static long Markdown(long priceMinor, int pct) =>
        pct <= 0 ? priceMinor
        : Math.Max(500L, (long)Math.Floor((decimal)(priceMinor * (100 - pct)) / 100 / 500) * 500L);

    public static SavePriceChange Validate(SavePriceChange r, DateOnly today)
    {
        if (r is null || r.Id == Guid.Empty)
            throw new RuleException("INVALID_REQUEST", "Changement de prix invalide. / تغيير السعر غير صالح.", 422);
        // A change may take effect today but not earlier.
        if (r.EffectiveDate < today)
            throw new RuleException("INVALID_DATE", "Date d’effet passée. / تاريخ السريان قد مضى.", 422);
        var lines = r.Lines?.ToArray() ?? Array.Empty<PriceChangeLine>();
        // A null Lines counts as empty, and the request must have between 1 and 2000 lines.
        if (lines.Length is < 1 or > 2000)
            throw new RuleException("INVALID_LINES", "Aucun produit dans ce changement. / لا توجد أي مادة في هذا التغيير.", 422);
        // Each product may appear only once per change, compared by ProductId.
        if (lines.Select(l => l.ProductId).Distinct().Count() != lines.Length)
            throw new RuleException("DUPLICATE_PRODUCT", "Produit en double. / مادة مكررة.", 422);
        foreach (var l in lines)
        {
            Rules.Money(l.NewMinor);
            if (l.NewMinor <= 0)
                throw new RuleException("INVALID_PRICE", "Prix invalide. / السعر غير صالح.", 422);
        }
        // ValidateExtras turns an empty extras list into null and replaces a non-empty one with
        // its cleaned copy.
        lines = lines.Select(l => l.Extras is { } xs ? l with { Extras = ValidateExtras(xs) } : l).ToArray();
        return r with
        {
            Label = Rules.Text(r.Label, "Libellé", 120),
            Rule = string.IsNullOrWhiteSpace(r.Rule) ? "manuel" : Rules.Text(r.Rule, "Règle", 120),
            Lines = lines,
        };
    }

    /// Extra-price rows for one article: each tariff and each non-base packaging of the
    /// product.
    public static IReadOnlyList<PriceChangeExtra>? ValidateExtras(IReadOnlyList<PriceChangeExtra> extras)
    {
        var xs = extras.ToArray();
        // Null instead of an empty list, so the caller stores no extras.
        if (xs.Length == 0)
            return null;
        if (xs.Length > 40)
            throw new RuleException("INVALID_LINES", "Trop de tarifs ou de conditionnements sur un article. / عدد كبير جدا من التعريفات أو التعبئات في مادة واحدة.", 422);
        var cleaned = xs.Select(e =>
        {
            if (e is null || e.Kind is not ("tariff" or "pack"))
                throw new RuleException("INVALID_LINES", "Tarif ou conditionnement invalide. / تعريفة أو تعبئة غير صالحة.", 422);
            Rules.Money(e.NewMinor);
            if (e.NewMinor <= 0)
                throw new RuleException("INVALID_PRICE", "Prix invalide. / السعر غير صالح.", 422);
            return e with { Name = Rules.Text(e.Name, "Nom", 80) };
        }).ToArray();
        // Duplicates are keyed on kind plus normalized name, so a tariff and a pack may share a
        // name.
        if (cleaned.Select(e => e.Kind + "|" + Rules.Normalize(e.Name)).Distinct(StringComparer.Ordinal).Count() != cleaned.Length)
            throw new RuleException("DUPLICATE_PRODUCT", "Tarif ou conditionnement en double. / تعريفة أو تعبئة مكررة.", 422);
        return cleaned;
    }

    public static string LotNumber(string? v)
    {
        // Null becomes empty and then fails the pattern. For example, " ab-12 " becomes "AB-12"
        // and passes.
        var c = (v ?? "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(c, "^[A-Z0-9-]{4,20}$"))
            throw new RuleException("INVALID_LOT", "N° de lot : 4 à 20 caractères (lettres, chiffres, -). / رقم الحصة: من 4 إلى 20 حرفا (حروف، أرقام، -).", 422);
        return c;
    }

    public static readonly string[] Formats = { "gondole", "barre", "promo" };

    /// <summary>
    /// Only 0, 30 and 50 are accepted, and each is returned unchanged.
    /// </summary>
    public static int Pct(int v) => v is 0 or 30 or 50
        ? v
        : throw new RuleException("INVALID_MARKDOWN", "Démarque : aucune, −30 % ou −50 %. / التخفيض: بدون، −30 % أو −50 %.", 422);
}
