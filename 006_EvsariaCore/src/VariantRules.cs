namespace Evsaria.Core;

/// <summary>
/// Product models and their variants (written by 003-B from the callers in Commerce.UnifiedArticles/.83/.101/.113):
/// the axes of a model, the combinations of their values in axis order, and the reference, name
/// and product of each variant.
/// </summary>
public static partial class VariantRules
{
    private static RuleException Invalid(string fr, string ar) => new("INVALID_AXES", $"{fr} / {ar}", 422);

    /// <summary>The key of a combination: its values in axis order (Commerce.UnifiedArticles compares cells by it).</summary>
    public static string Key(IReadOnlyList<string> values) => string.Join("\u001f", values ?? []);

    /// <summary>Axes trimmed and checked: 1 to 3 axes, names unique, each with 1 to 50 unique values.</summary>
    public static IReadOnlyList<VariantAxis> Axes(IReadOnlyList<VariantAxis>? axes)
    {
        if (axes is null || axes.Count is < 1 or > 3 || axes.Any(a => a?.Values is null))
            throw Invalid("Indiquez de 1 à 3 axes de variantes.", "أدخل من 1 إلى 3 محاور للمتغيرات.");
        var result = axes.Select(a => new VariantAxis(Rules.Text(a.Name, "Nom de l’axe", 40),
            a.Values.Select(v => Rules.Text(v, "Valeur de l’axe", 40)).ToArray())).ToArray();
        if (result.Select(a => Rules.Normalize(a.Name)).Distinct().Count() != result.Length)
            throw Invalid("Deux axes portent le même nom.", "محوران يحملان نفس الاسم.");
        if (result.Any(a => a.Values.Count is < 1 or > 50 || a.Values.Select(Rules.Normalize).Distinct().Count() != a.Values.Count))
            throw Invalid("Chaque axe compte de 1 à 50 valeurs distinctes.", "لكل محور من 1 إلى 50 قيمة مختلفة.");
        return result;
    }

    /// <summary>Every combination of the axes' values, first axis slowest (3 sizes × 2 colours = 6).</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Combinations(IReadOnlyList<VariantAxis> axes)
    {
        IEnumerable<IReadOnlyList<string>> rows = [Array.Empty<string>()];
        foreach (var axis in axes)
            rows = rows.SelectMany(r => axis.Values.Select(v => (IReadOnlyList<string>)[.. r, v])).ToArray();
        var all = rows.ToArray();
        if (all.Length > 500)
            throw Invalid("Au maximum 500 variantes par modèle.", "500 متغير كحد أقصى لكل موديل.");
        return all;
    }

    /// <summary>Existing axes keep their values and order; new values and new axes go at the end.</summary>
    public static IReadOnlyList<VariantAxis> Extend(IReadOnlyList<VariantAxis> current, IReadOnlyList<VariantAxis> added)
    {
        var merged = current.Select(a => new VariantAxis(a.Name, a.Values.ToList())).ToList();
        foreach (var axis in Axes(added))
        {
            var same = merged.FirstOrDefault(a => Rules.Normalize(a.Name) == Rules.Normalize(axis.Name));
            if (same is null) merged.Add(axis);
            else ((List<string>)same.Values).AddRange(axis.Values.Where(v => same.Values.All(x => Rules.Normalize(x) != Rules.Normalize(v))));
        }
        return Axes(merged);
    }

    /// <summary>The model reference every variant reference starts with.</summary>
    public static string Prefix(string reference) => Rules.Text(reference, "Référence du modèle", 40);

    /// <summary>The n-th variant of a model: prefix-001, prefix-002… (numbered after the existing ones).</summary>
    public static string VariantReference(string prefix, IReadOnlyList<string> values, int index) => $"{prefix}-{index + 1:000}";

    /// <summary>The model name followed by the combination's values: "Chemise M / Bleu".</summary>
    public static string VariantName(string name, IReadOnlyList<string> values) => $"{name} {string.Join(" / ", values)}";

    /// <summary>The seeds (barcode, opening stock, price) by combination key; each seed must name a combination.</summary>
    public static IReadOnlyDictionary<string, VariantSeed> Seeds(IReadOnlyList<VariantSeed>? seeds,
        IReadOnlyList<IReadOnlyList<string>> combinations, bool allowIndependentNewAxes = false)
    {
        var keys = combinations.Select(Key).ToHashSet(StringComparer.Ordinal);
        var result = new Dictionary<string, VariantSeed>(StringComparer.Ordinal);
        foreach (var seed in seeds ?? [])
        {
            if (seed?.Values is null) throw Invalid("Variante invalide.", "متغير غير صالح.");
            var key = Key(seed.Values);
            // An extension may seed only the new combinations; others are skipped when allowed.
            if (!keys.Contains(key)) { if (allowIndependentNewAxes) continue; throw Invalid("Variante inconnue.", "متغير مجهول."); }
            if (!result.TryAdd(key, seed)) throw Invalid("Variante répétée.", "متغير مكرر.");
        }
        return result;
    }

    /// <summary>The new product of one combination, seeded with its barcode, stock and price.</summary>
    public static NewProduct Product(Guid id, string prefix, string name, string unit, long price, long cost, int tax,
        IReadOnlyList<string> values, int index, VariantSeed? seed) =>
        new(id, VariantReference(prefix, values, index), VariantName(name, values), unit, true,
            seed?.PriceMinor ?? price, cost, tax, seed?.OpeningStockMilli ?? 0,
            string.IsNullOrWhiteSpace(seed?.Barcode) ? [] : [new Identifier("barcode", seed.Barcode.Trim(), "")]);
}
