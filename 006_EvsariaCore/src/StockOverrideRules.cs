/*
 * Checks stock-override input: PINs must be 4 to 8 digits and not trivially guessable, and
 * sale-override settings are normalised and bounded before becoming a StockOverrideSettings.
 * IsFree then tells whether a product falls under those settings, either by its id or by its
 * family. Failures throw RuleException with a code, a bilingual message and status 422.
 */
using System.Text.RegularExpressions;
using static Evsaria.Core.WarehouseRules;
namespace Evsaria.Core;
public static partial class StockOverrideRules
{
    public static readonly string[] Modes = ["Pin", "Manager", "Free", "Auto", "Driver"];
    /// <summary>
    /// The only modes Validate accepts.
    /// </summary>
    public static readonly string[] SaleModes = ["Forbid", "Approval", "Allow"];
    public static readonly string[] Decisions = ["Keep", "Reverse", "Close"];
    public static readonly string[] CountKinds = ["Inventory", "WarehouseCount"];
    [GeneratedRegex(@"\A[0-9]{4,8}\z")] private static partial Regex PinRx();
    public static string Pin(string? p)
    {
        if (p is null || !PinRx().IsMatch(p)) throw new RuleException("INVALID_PIN", "Le code doit contenir de 4 à 8 chiffres. / يجب أن يحتوي الرمز على 4 إلى 8 أرقام.", 422);
        // Rejects one repeated digit such as 1111, and any run taken from the ascending or
        // descending digit strings, so 3456 and 6543 fail while 1357 passes.
        if (p.Distinct().Count() == 1 || "0123456789".Contains(p) || "9876543210".Contains(p)) throw new RuleException("WEAK_PIN", "Code trop facile à deviner (1111, 1234…) : choisissez-en un autre. / رمز سهل التخمين جدا (1111، 1234…): اختر رمزا آخر.", 422);
        return p;
    }
    public static bool CanApprove(Scope s) => s.Can(Permission.ManageStock);
    public static StockOverrideSettings Validate(ChangeStockOverrideSettings? r, int version, string currentMode = "Approval")
    {
        // The mode is checked before the null request, so a null request with a valid current mode
        // reports INVALID_REQUEST.
        string mode = r?.Mode ?? currentMode;
        if (!SaleModes.Contains(mode)) throw new RuleException("INVALID_MODE", "Choisissez : interdire, autoriser avec l’accord d’un responsable, ou autoriser sans accord. / اختر: منع، أو سماح بموافقة المسؤول، أو سماح بدون موافقة.", 422);
        if (r is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        // Trims, drops blanks, removes case-insensitive duplicates and sorts, so [" Sirop",
        // "sirop", ""] becomes ["Sirop"]; the size limits below apply after this step.
        var f = (r.Families ?? []).Select(f => (f ?? "").Trim()).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        var p = (r.Products ?? []).Where(p => p != Guid.Empty).Distinct().Order().ToArray();
        if (f.Length > 200 || f.Any(f => f.Length > 80)) throw new RuleException("INVALID_SETTING", "Liste de familles invalide. / قائمة العائلات غير صالحة.", 422);
        if (p.Length > 2000) throw new RuleException("INVALID_SETTING", "Trop d'articles dans la liste. / مواد كثيرة جدا في القائمة.", 422);
        return new StockOverrideSettings(version, f, p, mode);
    }
    /// <summary>
    /// Stored families were trimmed in Validate, so only the product's family is trimmed here, and
    /// both sides are compared ignoring case.
    /// </summary>
    public static bool IsFree(StockOverrideSettings s, Product p) => s.Products.Contains(p.Id) || (p.Classification?.Family is { } f && s.Families.Any(x => string.Equals(x, f.Trim(), StringComparison.OrdinalIgnoreCase)));
    public static string Qty(long milli, string unit) => FormatMilli(milli) + " " + unit;
}
