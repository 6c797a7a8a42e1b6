/*
 * Reads fields from a parsed JSON object and checks them, throwing a 422 RuleException with code
 * INVALID_VALUE and a French and Arabic message that starts with the field label. Get is the base:
 * a missing key, a JSON null or an element that is not an object all read as absent. Str, Num and
 * Arr build on it, In and Date go through Str, and Lines goes through Arr.
 */
using System.Globalization;
using System.Text.Json;

namespace Evsaria.Core;

public static class Jr
{
    private static RuleException E(string label, string what, string whatAr)
        => new("INVALID_VALUE", $"{label} : {what}. / {label}: {whatAr}.", 422);

    public static JsonElement? Get(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        return v;
    }

    public static void Obj(JsonElement e, string label)
    {
        if (e.ValueKind != JsonValueKind.Object) throw E(label, "objet attendu", "مطلوب كائن");
    }

    public static string Str(JsonElement e, string k, string label, int max, bool req = true)
    {
        var p = Get(e, k);
        // An optional field that is missing returns an empty string.
        if (p is null) { if (req) throw E(label, "obligatoire", "إجباري"); return ""; }
        if (p.Value.ValueKind != JsonValueKind.String) throw E(label, "texte attendu", "مطلوب نص");
        // Trimmed before the length check; only newline and tab pass the control-character check.
        var s = p.Value.GetString()!.Trim();
        if (req && s.Length == 0) throw E(label, "obligatoire", "إجباري");
        if (s.Length > max) throw E(label, $"{max} caractères au plus", $"{max} حرفا على الأكثر");
        if (s.Any(c => char.IsControl(c) && c != '\n' && c != '\t')) throw E(label, "caractères non autorisés", "حروف غير مسموحة");
        return s;
    }
    public static decimal Num(JsonElement e, string k, string label, decimal min, decimal max, bool req = true)
    {
        var p = Get(e, k);
        // An optional number that is missing returns 0 without being checked against min and max.
        if (p is null) { if (req) throw E(label, "obligatoire", "إجباري"); return 0; }
        // TryGetDecimal also refuses numbers too large for decimal.
        if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetDecimal(out var v)) throw E(label, "nombre attendu", "مطلوب رقم");
        if (v < min || v > max) throw E(label, $"de {min} à {max}", $"من {min} إلى {max}");
        return v;
    }

    /// <summary>
    /// Exact, case-sensitive match on the trimmed text, at most 40 characters.
    /// </summary>
    public static string In(JsonElement e, string k, string label, params string[] allowed)
    {
        var v = Str(e, k, label, 40)!;
        return allowed.Contains(v) ? v : throw E(label, "valeur inconnue", "قيمة غير معروفة");
    }

    public static DateOnly Date(JsonElement e, string k, string label, bool req = true)
    {
        var s = Str(e, k, label, 40, req)!;
        // An optional empty date returns default(DateOnly).
        if (s.Length == 0) return default;
        // Parses only the first 10 characters, so "2024-05-10T08:00:00Z" reads as 2024-05-10.
        return DateOnly.TryParse(s.Length >= 10 ? s[..10] : s, CultureInfo.InvariantCulture, out var d) ? d : throw E(label, "date invalide", "تاريخ غير صالح");
    }

    public static JsonElement Arr(JsonElement e, string k, string label, int min, int max)
    {
        var p = Get(e, k);
        if (p is null || p.Value.ValueKind != JsonValueKind.Array)
        {
            // A missing array with min 0 becomes an empty array; a present value of the wrong kind
            // is still refused.
            if (min == 0 && p is null) return JsonDocument.Parse("[]").RootElement;
            throw E(label, "liste attendue", "مطلوب قائمة");
        }
        var n = p.Value.GetArrayLength();
        if (n < min || n > max) throw E(label, $"{min} à {max} éléments", $"من {min} إلى {max} عناصر");
        return p.Value;
    }

    /// <summary>
    /// Checks only and returns nothing: 1 to 40 items, each a pair of a string and a positive
    /// number, with no string used twice.
    /// </summary>
    public static void Lines(JsonElement e, string k, string label)
    {
        var arr = Arr(e, k, label, 1, 40);
        var seen = new HashSet<string>();
        foreach (var line in arr.EnumerateArray())
        {
            if (line.ValueKind != JsonValueKind.Array || line.GetArrayLength() != 2 ||
                line[0].ValueKind != JsonValueKind.String || line[1].ValueKind != JsonValueKind.Number ||
                line[1].GetDecimal() <= 0
            ) throw E(label, "composant et quantité positive", "مكون وكمية موجبة");
            if (!seen.Add(line[0].GetString()!)) throw E(label, "composant en double", "مكون مكرر");
        }
    }
}
