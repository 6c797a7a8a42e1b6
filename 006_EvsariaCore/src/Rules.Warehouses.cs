using System.Text.RegularExpressions;

namespace Evsaria.Core;

/// <summary>Une ligne de stock par dépôt. / سطر مخزون على مستودع.</summary>
public sealed record WarehouseStockLine(Guid ProductId, string Reference, string Name, string Unit,
    bool Archived, long QuantityMilli);

/// <summary>Stock d’un dépôt pour un article. / مخزون مستودع لصنف.</summary>
public sealed record WarehouseBalance(Guid WarehouseId, string Code, string Name, long QuantityMilli);

/// <summary>Ventilation du stock d’un article entre dépôts. / توزيع مخزون صنف بين المستودعات.</summary>
public sealed record WarehouseProductRow(Guid ProductId, string Reference, string Name, string Unit,
    long TotalMilli, IReadOnlyList<WarehouseBalance> Balances);

/// <summary>Tableau des stocks par dépôt. / جدول المخزون حسب المستودع.</summary>
public sealed record WarehouseOverview(IReadOnlyList<Warehouse> Warehouses,
    IReadOnlyList<WarehouseProductRow> Products, bool Truncated);

/// <summary>Journal de stock paginé avec dépôt. / يومية مخزون مع المستودع.</summary>
public sealed record WarehouseDocuments(IReadOnlyList<WarehouseDocument> Items, int Total, int Page, int PageSize);

public static class WarehouseRules
{
    public const string PrincipalCode = "PRINCIPAL";
    public const string PrincipalName = "Dépôt principal";
    public const int MaxLines = 100;

    /// <summary>Le dépôt principal est l’id sentinelle. / المستودع الرئيسي هو المعرف الفارغ.</summary>
    public static bool IsPrincipal(Guid id) => id == Guid.Empty;

    public static string Code(string value)
    {
        var v = Rules.Text(value, "Code du dépôt", 20).ToUpperInvariant();
        // Runs after upper-casing, so lower-case input is accepted and stored in upper case; the
        // first character cannot be a dash or underscore.
        if (!Regex.IsMatch(v, @"\A[A-Z0-9][A-Z0-9_-]{0,19}\z"))
            throw new RuleException("INVALID_WAREHOUSE_CODE",
                "Code du dépôt : lettres, chiffres, tiret ou souligné (20 caractères au plus). / " +
                "رمز المستودع: حروف، أرقام، شرطة أو خط سفلي (20 حرفا على الأكثر).",
                422);
        // The principal depot has no row of its own and is identified by the empty id, so its code
        // is kept out of user-created depots.
        if (v == PrincipalCode)
            throw new RuleException("RESERVED_WAREHOUSE_CODE",
                "Ce code est réservé au dépôt principal. / هذا الرمز محجوز للمستودع الرئيسي.",
                422);
        return v;
    }

    public static string? Address(string? value)
    {
        // Blank or whitespace input stores no address at all rather than an empty string.
        if (string.IsNullOrWhiteSpace(value)) return null;
        return Rules.Text(value, "Adresse", 240);
    }

    /// <summary>Au plus MaxLines lignes, chacune sur un article distinct — partagé par les transferts et
    /// les comptes. / حتى MaxLines سطرا، كل منها على صنف مختلف.</summary>
    public static void Lines<T>(IReadOnlyList<T>? lines, Func<T, Guid> product)
    {
        // Null entries are rejected here so the later product selector never receives a null line.
        if (lines is null || lines.Count is < 1 or > MaxLines || lines.Any(x => x is null))
            throw new RuleException("INVALID_LINES",
                $"De 1 à {MaxLines} lignes sont requises. / مطلوب من 1 إلى {MaxLines} سطر.", 422);
        if (lines.Any(x => product(x) == Guid.Empty))
            throw new RuleException("INVALID_LINE", "Article requis sur chaque ligne. / المادة مطلوبة في كل سطر.", 422);
        // Duplicate products are refused instead of summed; three lines on two products fail
        // because 2 differs from 3.
        if (lines.Select(product).Distinct().Count() != lines.Count)
            throw new RuleException("DUPLICATE_LINE",
                "Un article ne peut figurer qu’une fois : modifiez sa quantité. / " +
                "لا يمكن أن تظهر المادة إلا مرة واحدة: عدّل كميتها.",
                422);
    }

    public static void Transfer(TransferStock? request)
    {
        if (request is null || request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant de transfert requis. / معرف التحويل مطلوب.", 422);
        if (request.FromWarehouseId == request.ToWarehouseId)
            throw new RuleException("SAME_WAREHOUSE",
                "Choisissez deux dépôts différents. / اختر مستودعين مختلفين.", 422);
        Lines(request.Lines, x => x.ProductId);
        // Lines are checked first so the loop runs over a non-null list with distinct products.
        foreach (var line in request.Lines) Rules.Quantity(line.QuantityMilli);
    }

    public static void Count(CountWarehouse? request)
    {
        if (request is null || request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant d’inventaire requis. / معرف الجرد مطلوب.", 422);
        Lines(request.Lines, x => x.ProductId);
        // Both the counted and expected quantities go through the stock count check.
        foreach (var line in request.Lines) { StockRules.Count(line.CountedMilli); StockRules.Count(line.ExpectedMilli); }
    }

    /// <summary>Ce qui reste assignable à un dépôt : pour le principal, ce qui n’est pas déjà envoyé ailleurs
    /// — la règle total = somme des dépôts secondaires + principal tient toujours. / المتاح هو ما لم تُرسل
    /// أصلا إلى مستودع آخر — قاعدة الإجمالي تبقى محفوظة دائما.</summary>
    public static long Available(Guid warehouseId, long totalMilli, long secondaryMilli, long ownMilli)
    {
        // Negative principal stock would mean the depot split no longer matches the total, so it
        // is refused with 409 instead of returning a negative availability.
        if (secondaryMilli > totalMilli)
            throw new RuleException("WAREHOUSE_INCONSISTENT",
                "Répartition par dépôt incohérente : contrôle requis avant toute écriture. / " +
                "توزيع المخزون حسب المستودع غير متناسق: يلزم فحص قبل أي تسجيل.",
                409);
        // Example: total 10000, secondary depots 3500 gives 6500 available on the principal; a
        // secondary depot only has its own quantity.
        return IsPrincipal(warehouseId) ? totalMilli - secondaryMilli : ownMilli;
    }

    /// <summary>
    /// Quantities are held in thousandths; 1500 formats as "1,5" and 2000 as "2" with French
    /// separators.
    /// </summary>
    public static string FormatMilli(long milli) => (milli / 1000m).ToString("0.###",
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>
    /// Example: prefix "TR", year 2024, n 42 gives "TR-2024-000042"; n above six digits is written
    /// in full, not cut.
    /// </summary>
    public static string Number(string prefix, int year, long n) => $"{prefix}-{year}-{n:000000}";
}
