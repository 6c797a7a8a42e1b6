namespace Evsaria.Core;

/// <summary>
/// Prix réglementé: un produit peut porter un prix plafond légal.
/// Au-dessus du plafond la vente est bloquée.
/// Référence plafond = prix unitaire payé —
/// comparaison TTC propre de la ligne vs plafond*qté + arrondi d'unité
/// (max(1 centime, qté*0,5 centime)) pour absorber l'arrondi arithmétique des 2 sens.
/// </summary>
public static class RegulatedPriceRules
{
    public const string Code = "REGULATED_PRICE";

    private static string Da(long m) =>
        ((m / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))) + " DA";

    public static string Message(string reference, long ceiling) =>
        $"Prix réglementé : {reference} ne peut pas être vendu au-dessus du prix plafond de {Da(ceiling)} (prix unitaire payé). Vendre moins cher est permis.";

    public static string MessageAr(long ceiling) =>
        "سعر مقنن: لا يباع فوق السعر الأقصى " + Da(ceiling) + ".";

    /// <summary>Prix de vente du catalogue, taxe ajoutée sauf en mode final ou
    /// exempt ou pour un produit sans taxe.</summary>
    public static long CatalogueTtc(Product p, string mode)
        => (mode == "final" || mode == "exempt" || p.TaxBps == 0)
            ? p.PriceMinor
            : Rules.Round((decimal)p.PriceMinor * (10000 + p.TaxBps) / 10000);

    /// <summary>Fixation manuelle du plafond: null = prix catalogue.</summary>
    public static long Ceiling(SupProductFlag f, Product p, string mode)
        => f.CeilingMinor ?? CatalogueTtc(p, mode);

    /// <summary>TTC propre de la ligne: net + taxe recalculée, sans jamais
    /// dépasser TotalMinor.</summary>
    public static long OwnTtc(SaleLine l) => l.TaxBps > 0
        ? Math.Min(l.TotalMinor, l.NetMinor + Rules.Round((decimal)l.NetMinor * l.TaxBps / 10000))
        : l.TotalMinor;

    /// <summary>Vente POS: bloque toute ligne au-dessus du plafond.
    /// ceilings: productId → (référence, plafond unitaire).</summary>
    public static void Check(IEnumerable<SaleLine> lines,
        IReadOnlyDictionary<Guid, (string Ref, long Ceiling)> ceilings, string? message = null)
    {
        // Without any ceilings there is nothing to check.
        if (ceilings.Count == 0) return; // hot path: aucun plafond → no-op
        foreach (var l in lines)
        {
            // Lines with no positive quantity or with a product that has no ceiling are skipped.
            if (l.QuantityMilli <= 0 || !ceilings.TryGetValue(l.ProductId, out var c)) continue;
            // Quantity is in thousandths. The allowed total is ceiling × quantity plus half a
            // minor unit per unit, at least 1. Example: ceiling 1000, 3 units (3000) gives 3000 +
            // max(1, ceil(1.5)) = 3002.
            long cap = Rules.Round((decimal)c.Ceiling * l.QuantityMilli / 1000m)
                     + Math.Max(1, (long)Math.Ceiling(l.QuantityMilli / 2000m));
            // The line's own TTC is compared, so tax rounding above the line total cannot trigger
            // the block.
            if (OwnTtc(l) > cap)
                throw new RuleException(Code, (message ?? Message(c.Ref, c.Ceiling)) + " / " + MessageAr(c.Ceiling), 409)
                    { Details = new { productId = l.ProductId, plafondMinor = c.Ceiling } };
        }
    }

    /// <summary>Fiche produit: le prix de vente saisi ne peut pas être au-dessus du plafond.</summary>
    public static void CheckCatalogue(Product p, long ceiling, string mode)
    {
        // The catalogue price is checked with no rounding margin, unlike sale lines.
        long ttc = CatalogueTtc(p, mode);
        if (ttc > ceiling)
            throw new RuleException(Code,
                $"Prix réglementé : le prix de la fiche de {p.Reference} ({Da(ttc)}) dépasse le prix plafond de {Da(ceiling)}. Baissez le prix, ou changez le plafond dans la fiche. / سعر مقنن: سعر بطاقة {p.Reference} ({Da(ttc)}) يتجاوز السعر الأقصى {Da(ceiling)}. اخفض السعر، أو غيّر السعر الأقصى في البطاقة.", 409)
                { Details = new { productId = p.Id, plafondMinor = ceiling } };
    }
}
