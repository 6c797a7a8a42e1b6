namespace Evsaria.Core;

// Vente au-dessous du prix d'achat HT — alerte non bloquante.
public static class BelowCostRules
{
    /// <summary>
    /// Unit net and cost are both in minor units per whole unit, so the two compare directly.
    /// </summary>
    public sealed record Hit(Guid ProductId, string Reference, string? Name,
        long UnitNetMinor, long CostMinor, long QuantityMilli);

    // Lignes produit dont le prix unitaire net est inférieur au prix d'achat HT
    // connu. Les consignes sont exclues.
    public static IReadOnlyList<Hit> Find(IEnumerable<SaleLine> lines,
        IReadOnlyDictionary<Guid, Product> products) =>
        lines.Where(l => l.QuantityMilli > 0 && products.TryGetValue(l.ProductId, out var p)
                && p.CostMinor > 0 && !DepositRules.IsDeposit(p))
            .Select(l => { var p = products[l.ProductId];
                // Quantity is in thousandths, so the net total is scaled by 1000, e.g. net 5 000
                // over 2 500 milli gives a unit of 2 000.
                var unit = Rules.Round(l.NetMinor * 1000m / l.QuantityMilli); // net/quantité
                return new { l, p, unit }; })
            .Where(x => x.unit < x.p.CostMinor)
            .Select(x => new Hit(x.l.ProductId, x.l.Reference, x.l.Name, x.unit, x.p.CostMinor, x.l.QuantityMilli))
            .ToArray();
}
