using Evsaria.Core;

namespace Evsaria.Core;

/// <summary>Page du catalogue / صفحة الكتالوج.</summary>
public sealed record CataloguePage(IReadOnlyList<ProductView> Items, long Total, int Offset, int Limit);

/// <summary>Pastilles des onglets du catalogue (sujet national) / تسميات علامات الكتالوج (الموضوع الوطني).</summary>
public sealed record CatalogueBoardCounts(
    long Active, long Archived, long Unclassified, long Services, long OutOfStock, long NoCost, long LowMargin);

/// <summary>Règles du catalogue client copié (sujet national) / قواعد كتالوج الزبون المنسوخ (الموضوع الوطني).</summary>
public static class CatalogueQueryRules
{
    public const int DefaultMarginBps = 2500;

    /// <summary>Marge ciblée : défaut 25 % ; 1–95 % / الهامش المستهدف : الافتراضي 25 % ; من 1 إلى 95.</summary>
    public static int Margin(int? bps)
    {
        // Null or 0 selects the default 25 %; otherwise basis points from 100 to 9500 are allowed.
        if (bps is null or 0) return DefaultMarginBps;
        if (bps is < 100 or > 9500)
            throw new RuleException("INVALID_FILTER",
                "Seuil de marge invalide (de 1 % à 95 %). / حد الهامش غير صالح (من 1 % إلى 95 %).", 422);
        return bps.Value;
    }

    internal static string Txt(string s, int max)
    {
        var r = Rules.Normalize(s);
        if (r.Length > max || r.Any(char.IsControl))
            throw new RuleException("INVALID_FILTER", "Filtre invalide. / عامل التصفية غير صالح.", 422);
        return r;
    }

    /// <summary>Validation du filtre serveur (source de vérité) ; erreur métier explicitée / التحقق من الفلتر في الخدمة مع خطأ مفسر.</summary>
    public static CatalogueQuery Normalize(CatalogueQuery q)
    {
        if (q is null) throw new RuleException("INVALID_REQUEST", "Filtres requis. / عوامل التصفية مطلوبة.", 422);
        if (q.Offset is < 0 or > 1_000_000 || q.Limit is < 1 or > 100)
            throw new RuleException("INVALID_PAGINATION", "Pagination invalide. / ترقيم الصفحات غير صالح.", 422);
        // Text filters are normalized before the state checks, and each rejects over-length or
        // control characters.
        q = q with
        {
            Search = Txt(q.Search, 100), Family = Txt(q.Family, 80), Spec1 = Txt(q.Spec1, 120),
            Spec2 = Txt(q.Spec2, 120), Spec3 = Txt(q.Spec3, 120),
        };
        if (q.Archived is not (null or "" or "exclude" or "include" or "only"))
            throw new RuleException("INVALID_FILTER", "Filtre invalide. / عامل التصفية غير صالح.", 422);
        // An empty or null archive filter means archived items are excluded.
        q = q with { Archived = string.IsNullOrEmpty(q.Archived) ? "exclude" : q.Archived };
        if (q.State is not (null or "" or "rupture" or "sans-cout" or "marge"))
            throw new RuleException("INVALID_FILTER", "Filtre invalide. / عامل التصفية غير صالح.", 422);
        // Target margin is kept only for the "marge" state; every other state gets 0.
        q = q with { State = q.State ?? "", MarginBps = q.State == "marge" ? Margin(q.MarginBps) : 0 };
        // A family filter and the unclassified flag cannot both be set; this runs after trimming,
        // so a blank family passes.
        if (q.Unclassified && q.Family != "")
            throw new RuleException("INVALID_FILTER",
                "Choisir une famille ou les articles sans famille. / اختر عائلة أو المواد بدون عائلة.", 422);
        return q;
    }

    /// <summary>État dérivé pour la liste (l’état "" n’exclut rien : l’onglet Unclassified est calculé côté appelant via <see cref="FamilyRules.System"/>).</summary>
    public static bool InState(CatalogueQuery q, bool trackStock, long priceMinor, long costMinor, int taxBps,
        string family, long stockMilli)
    {
        if (string.IsNullOrEmpty(q.State)) return true;
        // Items in a system family never match a stock, cost or margin state, compared by family
        // key.
        if (!string.IsNullOrEmpty(family) && FamilyRules.System.Any(s => FamilyRules.Key(s) == FamilyRules.Key(family)))
            return false;
        if (q.State == "rupture") return trackStock && stockMilli <= 0;
        // Zero cost counts only for stock-tracked items.
        if (q.State == "sans-cout") return trackStock && costMinor == 0;
        // With VAT extraction the tax is removed from the price first: price 1200 at 2000 bps
        // gives net 1000.
        decimal net = q.ExtractVat && taxBps > 0
            ? Math.Round(priceMinor * 10000m / (10000 + taxBps), MidpointRounding.AwayFromZero) : priceMinor;
        // Margin test without division: net margin (net − cost)/net below bps/10000,
        // cross-multiplied. Example: net 1000, cost 800, 2500 bps → 200×10000 = 2,000,000 <
        // 2,500,000, so flagged.
        return costMinor > 0 && net > 0 && (net - costMinor) * 10000m < q.MarginBps * net;
    }
}
