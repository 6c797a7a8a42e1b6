/*
 * Defines the saved and view shapes of a unified article, and the rules that check its per-article
 * options. Validate is the entry point. It checks an ArticleOptions whose Enabled list names
 * features from Keys, and whose Values map holds one JSON object of detail fields per feature
 * listed in Fields, then returns a detached copy. Text and Num read fields back with an
 * empty-string or fallback default, and the private Number range check runs on the copy. Each
 * rejection throws a RuleException with code INVALID_ARTICLE_OPTIONS, a bilingual message and 422.
 */
using System.Text.Json;

namespace Evsaria.Core;

public sealed record UnifiedArticleSaved(
    Guid Id,
    int Version,
    int OptionsVersion,
    Guid? ModelId,
    IReadOnlyList<Guid> ProductIds);

public sealed record UnifiedArticleView(
    Guid Id,
    int OptionsVersion,
    ArticleOptions Options,
    ProductModelView? Model,
    IReadOnlyList<Product> Products,
    IReadOnlyList<WholesaleInfo> Infos,
    SerialProduct? Serial,
    bool LotTracked,
    IReadOnlyList<UnifiedLink> Links);

public static class ArticleOptionRules
{
    public const string Kind = "article.options";

    /// <summary>
    /// These are the 24 feature names an article can enable. The array length also caps how many
    /// Enabled and Values entries Validate accepts.
    /// </summary>
    public static readonly string[] Keys =
    [
        "variants", "packaging", "paint", "measure", "lots", "serial", "parts", "tools", "fresh", "recipe",
        "service", "textile", "pharmacy", "optical", "jewellery", "materials", "books", "furniture", "cosmetics",
        "production", "wholesale", "deposit", "repair", "laundry"
    ];

    /// <summary>
    /// These are the allowed detail fields per feature. variants and packaging are in Keys but not
    /// here, so they can be enabled with no details, and any Values entry for them is rejected.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Fields = new Dictionary<string, string[]>
    {
        ["paint"] = ["brand", "use", "finish", "yield", "coats", "dry", "recoat", "bases"],
        ["measure"] = ["weightGrams", "volumeCm3", "length", "width", "height"],
        ["lots"] = ["shelfLifeDays"],
        ["serial"] = ["warrantyMonths", "identifier"],
        ["parts"] = ["oem", "brand", "vehicles", "equivalents", "location"],
        ["tools"] = ["brand", "material", "size", "grain"],
        ["fresh"] = ["origin", "storage", "shelfLifeDays", "plu"],
        ["recipe"] = ["ingredients", "allergens", "preparation", "station"],
        ["service"] = ["duration", "billing", "booking"],
        ["textile"] = ["composition", "wash", "care"],
        ["pharmacy"] = ["dci", "form", "box", "laboratory", "list", "referencePrice"],
        ["optical"] = ["kind", "calibre", "bridge", "temple", "shape", "colour", "material"],
        ["jewellery"] = ["metal", "carats", "weight", "workmanship"],
        ["materials"] = ["material", "length", "width", "thickness", "density"],
        ["books"] = ["isbn", "author", "publisher", "level", "subject"],
        ["furniture"] = ["material", "length", "width", "height", "madeToOrder", "leadDays"],
        ["cosmetics"] = ["brand", "volume", "shade", "fragrance", "skin"],
        ["production"] = ["components", "leadDays", "madeToOrder"],
        ["wholesale"] = ["minimum", "location"],
        ["deposit"] = ["label", "amount"],
        ["repair"] = ["brand", "warrantyMonths", "instructions"],
        ["laundry"] = ["fabric", "treatment", "delay", "instructions"]
    };

    /// <summary>
    /// This builds a new instance on each read, so two callers never get the same options object.
    /// </summary>
    public static ArticleOptions Empty => new([], new Dictionary<string, JsonElement>());

    public static ArticleOptions Validate(ArticleOptions input)
    {
        // Once duplicate and unknown names are excluded, a count above Keys.Length (24) cannot be
        // valid, so it is rejected before any per-entry work.
        if (input?.Enabled == null || input.Values == null || input.Enabled.Count > Keys.Length ||
            input.Values.Count > Keys.Length)
            throw new RuleException("INVALID_ARTICLE_OPTIONS",
                "Options de l’article invalides. / خيارات المادة غير صالحة.", 422);
        // Ordinal comparison makes names case-sensitive, so "Paint" counts as an unknown option.
        if (input.Enabled.Distinct(StringComparer.Ordinal).Count() != input.Enabled.Count ||
            input.Enabled.Any(k => !Keys.Contains(k, StringComparer.Ordinal)))
            throw new RuleException("INVALID_ARTICLE_OPTIONS",
                "Option d’article inconnue ou répétée. / خيار مادة مجهول أو مكرر.", 422);
        foreach (var (key, value) in input.Values)
        {
            // A Values key must have a Fields entry, but it need not be in Enabled. Details for a
            // disabled feature are kept, yet they skip the range checks below.
            if (!Fields.TryGetValue(key, out var names) || value.ValueKind != JsonValueKind.Object ||
                value.GetRawText().Length > 16000)
                throw new RuleException("INVALID_ARTICLE_OPTIONS",
                    "Détails de l’article invalides. / تفاصيل المادة غير صالحة.", 422);
            // JsonElement keeps repeated property names, so seen catches an object like
            // {"brand":"a","brand":"b"}.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prop in value.EnumerateObject())
            {
                var unknown = !names.Contains(prop.Name, StringComparer.Ordinal) || !seen.Add(prop.Name);
                // Only scalars are accepted; arrays and nested objects fail. Strings are capped at
                // 4000 characters and may hold newline, CR and tab, but no other control
                // character.
                var scalar = prop.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number
                    or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;
                if (unknown || !scalar ||
                    (prop.Value.ValueKind == JsonValueKind.String &&
                     (prop.Value.GetString()!.Length > 4000 ||
                      prop.Value.GetString()!.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))))
                    throw new RuleException("INVALID_ARTICLE_OPTIONS",
                        "Champ d’option invalide. / حقل خيار غير صالح.", 422);
            }
        }

        // Clone detaches each element from its source JsonDocument, so the result stays usable
        // after the input's document is disposed.
        var normalized = new ArticleOptions(input.Enabled.ToArray(), input.Values.ToDictionary(
            static k => k.Key, static v => v.Value.Clone(), StringComparer.Ordinal));
        // An enabled feature that has detail fields must come with a Values object; variants and
        // packaging are exempt.
        foreach (var key in normalized.Enabled)
            if (Fields.ContainsKey(key) && !normalized.Values.ContainsKey(key))
                throw new RuleException("INVALID_ARTICLE_OPTIONS",
                    "Complétez les options sélectionnées. / أكمل الخيارات المحددة.", 422);

        // Ranges are inclusive and apply only to enabled features. For example, paint coats 5
        // passes and 6 fails.
        Number(normalized, "paint", "yield", 2, 20);
        Number(normalized, "paint", "coats", 1, 5);
        Number(normalized, "serial", "warrantyMonths", 0, 120);
        Number(normalized, "lots", "shelfLifeDays", 0, 3650);
        Number(normalized, "fresh", "shelfLifeDays", 0, 3650);
        Number(normalized, "measure", "weightGrams", 0, int.MaxValue);
        Number(normalized, "measure", "volumeCm3", 0, int.MaxValue);
        // This runs after Number, which already guaranteed the field exists for enabled features;
        // otherwise Num's fallback 0 would pass. For example, warrantyMonths 12.5 is within 0..120
        // but truncates to 12, so it is rejected.
        foreach (var (feature, field) in new[]
                 {
                     ("serial", "warrantyMonths"), ("lots", "shelfLifeDays"), ("fresh", "shelfLifeDays"),
                     ("measure", "weightGrams"), ("measure", "volumeCm3")
                 })
            if (normalized.Enabled.Contains(feature) &&
                decimal.Truncate(Num(normalized, feature, field)) != Num(normalized, feature, field))
                throw new RuleException("INVALID_ARTICLE_OPTIONS",
                    "Cette valeur doit être entière. / يجب أن تكون هذه القيمة عددا صحيحا.", 422);
        // Paint is the only feature with a required text field, and a whitespace-only brand counts
        // as missing.
        if (normalized.Enabled.Contains("paint") && string.IsNullOrWhiteSpace(Text(normalized, "paint", "brand")))
            throw new RuleException("INVALID_ARTICLE_OPTIONS",
                "Indiquez la marque de peinture. / أدخل علامة الدهان.", 422);
        return normalized;
    }

    /// <summary>
    /// This yields "" when the feature, the field or a string value is absent, so callers cannot
    /// tell missing from empty.
    /// </summary>
    public static string Text(ArticleOptions o, string key, string field) =>
        o.Values.TryGetValue(key, out var obj) && obj.TryGetProperty(field, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// TryGetDecimal fails for numbers outside the decimal range, such as 1e400, and those read as
    /// fallback.
    /// </summary>
    public static decimal Num(ArticleOptions o, string key, string field, decimal fallback = 0) =>
        o.Values.TryGetValue(key, out var obj) && obj.TryGetProperty(field, out var v) &&
        v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)
            ? d
            : fallback;

    private static void Number(ArticleOptions o, string key, string field, decimal min, decimal max)
    {
        // A disabled feature skips the check even when its details are present.
        if (!o.Enabled.Contains(key)) return;
        // A missing field, a non-number, or a value outside decimal or the inclusive min..max
        // range fails, and the message names the field.
        if (!o.Values.TryGetValue(key, out var obj) || !obj.TryGetProperty(field, out var v) ||
            v.ValueKind != JsonValueKind.Number || !v.TryGetDecimal(out var d) || d < min || d > max)
            throw new RuleException("INVALID_ARTICLE_OPTIONS",
                $"Valeur invalide : {field}. / قيمة غير صالحة: {field}.", 422);
    }
}
