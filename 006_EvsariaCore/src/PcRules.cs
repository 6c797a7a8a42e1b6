/*
 * Holds fixed code lists (fuels, qualities, core types with their credit and label, special
 * statuses, Pays) and validators that either return a normalized value or throw a RuleException
 * with a French/Arabic message and status 422. Phone, plate, location and reference checks match a
 * regex against a trimmed or reduced form and return that form. Vehicle and Equiv check codes and
 * list membership first, then pass free text through Rules.Text with a field name and length
 * limit. MonthsOf picks the warranty length; InWarranty adds months × 30.4 rounded days, so 12
 * months gives 365 days and 6 gives 182, with the last day still covered.
 */
using System.Text.RegularExpressions;

namespace Evsaria.Core;

// Pièces & consommables — règles pures, testables sans IO.
public static class PcRules
{
    /// <summary>
    /// Vehicle tests Fuel against this array with exact, case-sensitive equality, so "Diesel" is
    /// rejected.
    /// </summary>
    public static readonly string[] Fuels = { "essence", "diesel", "gpl", "hybride" };
    /// <summary>
    /// Equiv tests Quality against this array the same case-sensitive way.
    /// </summary>
    public static readonly string[] Qualities = { "oe", "pm", "adapt" };
    /// <summary>
    /// Same keys as CoreCredit and TypeName.
    /// </summary>
    public static readonly string[] Types = { "bat", "gaz", "alt", "dem" };
    public static readonly string[] SpecialStatus = { "commandee", "recue", "prevenu", "retiree", "annulee" };
    public static readonly string[] Pays = { "esp", "cib", "chq", "vir" };

    // Noyau : crédit é-c standard par type (dz). gaz = aucun.
    public static readonly IReadOnlyDictionary<string, long> CoreCredit = new Dictionary<string, long>
        { ["bat"] = 120000, ["gaz"] = 0, ["alt"] = 350000, ["dem"] = 250000 };

    public static readonly IReadOnlyDictionary<string, string> TypeName = new Dictionary<string, string>
        { ["bat"] = "Batterie", ["gaz"] = "Bouteille gaz B13", ["alt"] = "Alternateur (éch. std)", ["dem"] = "Démarreur (éch. std)" };

    /// <summary>
    /// Applied to digits only, with no country prefix: "+213 551 23 45 67" reduces to digits
    /// starting with 2 and fails.
    /// </summary>
    private static readonly Regex Mobile = new(@"^0[567]\d{8}$");
    /// <summary>
    /// First group takes five or six digits, e.g. "12345-116-09" or "123456-116-09".
    /// </summary>
    private static readonly Regex Plate = new(@"^\d{5,6}-\d{3}-\d{2}$");
    /// <summary>
    /// Tested on the uppercased value, so "r2-04" passes and is returned as "R2-04".
    /// </summary>
    private static readonly Regex Loc = new(@"^[A-Z]{1,3}\d?-\d{1,2}$");
    private static readonly Regex Ref = new(@"^CP-\d{4}$");

    /// <summary>
    /// Uppercases, then keeps letters and digits only: " ab-12 c" becomes "AB12C", and null gives
    /// an empty string.
    /// </summary>
    public static string Norm(string s)
        => new((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // Téléphone : 10 chiffres, validé, normalisé « 0551 23 45 67 ».
    public static string Phone(string v)
    {
        // Strips every non-digit, so "06.61-22 33 44" becomes "0661223344" before matching.
        var d = new string((v ?? "").Where(char.IsDigit).ToArray());
        if (!Mobile.IsMatch(d))
            throw new RuleException("INVALID_PHONE",
                "Téléphone mobile : 05, 06 ou 07 + 8 chiffres. / الهاتف النقال: 05 أو 06 أو 07 + 8 أرقام.", 422);
        // The match above guarantees exactly ten digits, so these 4-2-2-2 slices stay in range.
        return $"{d[..4]} {d.Substring(4, 2)} {d.Substring(6, 2)} {d[8..]}";
    }

    public static string? PlateOf(string? v)
    {
        // Blank or whitespace-only input means no plate and yields null instead of an error.
        if (string.IsNullOrWhiteSpace(v)) return null;
        if (!Plate.IsMatch(v.Trim()))
            throw new RuleException("INVALID_PLATE",
                "Immatriculation au format 12345-116-09. / رقم التسجيل بالصيغة 12345-116-09.", 422);
        return v.Trim();
    }

    public static string? Location(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        if (!Loc.IsMatch(v.Trim().ToUpperInvariant()))
            throw new RuleException("INVALID_LOCATION", "Emplacement au format R2-04. / الموضع بالصيغة R2-04.", 422);
        return v.Trim().ToUpperInvariant();
    }

    public static string Reference(string v)
    {
        // Null becomes empty and fails the pattern, so the v! below is reached only with a
        // non-null value.
        if (!Ref.IsMatch((v ?? "").Trim().ToUpperInvariant()))
            throw new RuleException("INVALID_REFERENCE", "Réf. interne au format CP-0001. / المرجع الداخلي بالصيغة CP-0001.", 422);
        return v!.Trim().ToUpperInvariant();
    }

    // Garantie effective : article surchargé ou défaut famille (6 mois élec. hors batteries, 12 sinon).
    public static int MonthsOf(int? wm, string family, string name)
    {
        // An explicit per-article value wins, including 0.
        if (wm is { } m) return m;
        // Family comparison ignores case but needs the accents; "atter" anywhere in the name keeps
        // 12 months. Example: family "électricité", name "Alternateur" gives 6.
        return string.Equals(family, "Électricité", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("atter", StringComparison.OrdinalIgnoreCase) ? 6 : 12;
    }

    // Dans la garantie (bords inclus) : conso ⇔ now ≤ sold + wm·30,4 j.
    public static bool InWarranty(int months, DateOnly sold, DateOnly at)
        => sold.AddDays((int)Math.Round(months * 30.4)) >= at;

    public static PcVehicle Vehicle(PcVehicle v)
    {
        // Stored trimmed and uppercased, the same form that was matched.
        var code = (v.Code ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, @"^[A-Z0-9]{2,4}$"))
            throw new RuleException("INVALID_CODE", "Code véhicule : 2 à 4 lettres ou chiffres. / رمز المركبة: من 2 إلى 4 حروف أو أرقام.", 422);
        if (v.Y1 is < 1970 or > 2030)
            throw new RuleException("INVALID_YEAR", "Année de début invalide. / سنة البداية غير صالحة.", 422);
        // Y2 may be absent; when set it must lie between Y1 and 2030 inclusive.
        if (v.Y2 is { } y2 && (y2 < v.Y1 || y2 > 2030))
            throw new RuleException("INVALID_YEAR", "Année de fin invalide. / سنة النهاية غير صالحة.", 422);
        if (!Fuels.Contains(v.Fuel))
            throw new RuleException("INVALID_FUEL", "Carburant inconnu. / نوع الوقود غير معروف.", 422);
        // Only text fields are rewritten; years and fuel pass through unchanged, and a blank
        // Engine becomes null without going through Rules.Text.
        return v with
        {
            Code = code,
            Brand = Rules.Text(v.Brand, "Marque", 40),
            Model = Rules.Text(v.Model, "Modèle", 60),
            Engine = string.IsNullOrWhiteSpace(v.Engine) ? null : Rules.Text(v.Engine, "Motorisation", 60),
            NameAr = Rules.Text(v.NameAr, "Nom arabe", 80),
        };
    }

    public static PcEquiv Equiv(PcEquiv e)
    {
        // Length is counted after Norm, so "A-1" (two significant characters) fails, while the
        // stored Ref below is the raw value passed to Rules.Text.
        if (Norm(e.Ref).Length < 3)
            throw new RuleException("INVALID_REF", "Référence de la marque : 3 caractères au moins. / مرجع العلامة: 3 أحرف على الأقل.", 422);
        if (!Qualities.Contains(e.Quality))
            throw new RuleException("INVALID_QUALITY", "Qualité inconnue. / الجودة غير معروفة.", 422);
        // Note is optional: blank becomes null, otherwise it goes through Rules.Text with limit
        // 120.
        return e with
        {
            Oem = Rules.Text(e.Oem, "Référence OEM", 40),
            Brand = Rules.Text(e.Brand, "Marque", 40),
            Ref = Rules.Text(e.Ref, "Référence", 40),
            Note = string.IsNullOrWhiteSpace(e.Note) ? null : Rules.Text(e.Note, "Remarque", 120),
        };
    }
}
