/*
 * ReorderRules turns per-product stock facts and an optional min/target rule into a ReorderRow
 * with daily consumption, days of cover, safety and target levels, a status and a suggested
 * quantity, all in milli units. Window checks the analysis length, Validate checks rule input
 * before use, and Rank orders rows by risk.
 */
namespace Evsaria.Core;

// Per product: stock, on-order, outgoing consumption over a window, days of
// cover and suggested reorder quantity.

public sealed record ReorderOverview(DateOnly Today, int WindowDays, int SafetyDays, int TargetDays,
    string Basis, IReadOnlyList<ReorderRow> Rows, IReadOnlyList<ReorderSupplier> Suppliers,
    int Stockouts, int ToOrder, long ToOrderCostMinor, bool Truncated);

public static class ReorderRules
{
    public const int SafetyDays = 7, TargetDays = 21, MaxRows = 500;

    /// <summary>
    /// Null takes the fallback, which is not range-checked; any other value outside 7–365 throws
    /// with status 422.
    /// </summary>
    public static int Window(int? days, int fallback = 30)
        => days is null ? fallback : days is >= 7 and <= 365 ? days.Value : throw new RuleException("INVALID_WINDOW",
            "Période d’analyse : entre 7 et 365 jours. / فترة التحليل: بين 7 و365 يوما.", 422);

    /// Rounds a milli quantity up to whole units (1000 milli).
    public static long CeilUnit(long milli) => milli <= 0 ? 0 : (milli + 999) / 1000 * 1000;

    public static void Validate(ReorderRuleInput r)
    {
        if (r.ProductId == Guid.Empty)
            throw new RuleException("INVALID_LINE", "Article invalide. / مادة غير صالحة.", 422);
        // A removal needs only a valid product id, so its thresholds are never checked.
        if (r.Remove) return;
        if (r.MinMilli < 0 || r.TargetMilli <= 0 || r.MinMilli > 1_000_000_000 || r.TargetMilli > 1_000_000_000)
            throw new RuleException("INVALID_QUANTITY",
                "Seuils invalides : minimum ≥ 0 et niveau cible > 0. / عتبات غير صالحة: الحد الأدنى ≥ 0 والمستوى المستهدف > 0.", 422);
        // Equal minimum and target are accepted.
        if (r.TargetMilli < r.MinMilli)
            throw new RuleException("INVALID_THRESHOLDS",
                "Le niveau cible doit être supérieur ou égal au minimum. / يجب أن يكون المستوى المستهدف أكبر من الحد الأدنى أو مساويا له.", 422);
    }

    // OnOrder while stock < min is informational, it never suppresses a fresh
    // suggestion; without a rule, stock 0 + no consumption is NoRule, not Stockout.
    public static ReorderRow Row(ReorderFacts f, ReorderRule? rule, int window, int safetyDays = 7,
        int targetDays = 21, bool roundUnits = true)
    {
        // With roundUnits, 1001 milli becomes 2000; without it, only negatives are clamped to 0.
        long R(long v) => roundUnits ? CeilUnit(v) : Math.Max(v, 0);
        // Integer division truncates: 45000 out over 30 days gives 1500 per day.
        var daily = f.OutMilli <= 0 ? 0 : f.OutMilli / window;
        // Cover is null without consumption, treats negative stock as 0 and caps at 9999: 10000
        // stock / 1500 daily gives 6 days.
        int? cover = daily <= 0 ? null : (int?)Math.Min(9999, Math.Max(0, f.StockMilli) / daily);
        var safety = R(daily * safetyDays);
        // The target level is never below the safety level.
        var target = Math.Max(R(daily * targetDays), safety);
        var position = f.StockMilli + f.PendingMilli;
        long suggest = 0;
        string status;
        if (rule is null)
            status = f.StockMilli <= 0 && f.OutMilli > 0 ? "Stockout" : "NoRule";
        else
        {
            // A minimum of 0 triggers only when the position is zero or negative.
            var below = position < rule.MinMilli || (rule.MinMilli == 0 && position <= 0);
            // The suggestion tops the position up to the rule target: 20000 − 3500 = 16500,
            // rounded to 17000.
            if (below) suggest = R(rule.TargetMilli - position);
            // Stockout takes priority even when a suggestion was made.
            status = f.StockMilli <= 0 ? "Stockout" : below ? "ToOrder" : f.StockMilli < rule.MinMilli ? "OnOrder" : "Ok";
        }
        return new ReorderRow(f.ProductId, f.Reference, f.Name, f.Unit, f.CostMinor, f.TaxBps,
            f.StockMilli, f.PendingMilli, f.OutMilli, daily, cover, rule, f.LastSupplierId, status, suggest, safety, target);
    }

    // Risk first (Stockout, ToOrder, OnOrder, NoRule, Ok), ties alphabetical
    // by the caller.
    public static int Rank(string status) => status switch
    {
        "Stockout" => 0,
        "ToOrder" => 1,
        "OnOrder" => 2,
        "NoRule" => 3,
        _ => 4,
    };

    public static readonly string[] OutKinds =
    [
        "Sale", "CustomerDelivery", "Cancellation",
        "PosReturn", "CustomerReturn", "PosReturnReversal", "CustomerReturnReversal",
        "ProductionConsumption", "ProductionReversalConsumption",
    ];
}
