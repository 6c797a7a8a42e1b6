using System;
using System.Collections.Generic;

namespace Evsaria.Documents;

/// <summary>Unit label rendering for documents. The stored label is always French; in an Arabic-script
/// language the unit is written in Arabic. A table miss returns the label unchanged (substitution, not refusal).</summary>
public static class UnitsAr
{
    /// <summary>
    /// Ordinal ignore-case matches "KG" to "kg" but doesn't fold accents, so "piece" needs its own
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pièce"] = "قطعة", ["piece"] = "قطعة", ["pc"] = "قطعة", ["u"] = "قطعة", ["unité"] = "قطعة",
        ["kg"] = "كغ", ["g"] = "غ", ["l"] = "ل", ["litre"] = "ل", ["ml"] = "مل",
        ["m"] = "م", ["mètre"] = "م", ["m2"] = "م²", ["m²"] = "م²", ["cm"] = "سم",
        ["carton"] = "كرتون", ["paquet"] = "علبة", ["boîte"] = "علبة", ["bouteille"] = "قارورة",
        ["sac"] = "كيس", ["bidon"] = "دلو", ["pack"] = "حزمة",
        ["service"] = "خدمة", ["heure"] = "ساعة", ["jour"] = "يوم", ["paire"] = "زوج", ["rouleau"] = "لفة",
        ["séance"] = "جلسة",
    };

    /// <summary>
    /// Lookup trims, but a miss returns the untrimmed input, so " xyz " keeps its spaces; null
    /// gives "". " KG " yields "كغ".
    /// </summary>
    public static string Of(string? unit) => unit is not null && Map.TryGetValue(unit.Trim(), out var ar) ? ar : unit ?? "";
}
