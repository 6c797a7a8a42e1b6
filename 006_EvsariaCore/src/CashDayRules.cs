namespace Evsaria.Core;

/// <summary>
/// Pure financial rules for the Z-report (cash-day close). No IO
/// (Algeria is UTC+1 with no DST).
/// </summary>
public static class CashDayRules
{
    /// <summary>Fixed Algeria offset — intentional.</summary>
    public static readonly TimeSpan Algiers = TimeSpan.FromHours(1);

    /// <summary>The calendar day (Algeria) an instant falls in.</summary>
    public static DateOnly Day(DateTimeOffset at)
        => DateOnly.FromDateTime(at.ToOffset(Algiers).DateTime);

    /// <summary>The business day of an instant: its cash day.</summary>
    public static DateOnly BusinessDate(DateTimeOffset at) => Day(at);

    /// <summary>Z-report number Z-YYYY-NNNN (zero-padded, in-year sequence).</summary>
    public static string Number(int year, long sequence)
        => $"Z-{year}-{sequence:D4}";

    /// <summary>
    /// The counted drawer: always computed; null cashier amount = no difference.
    /// Expected = opening float + cash in + cash out.
    /// </summary>
    public static (long ExpectedMinor, long? DifferenceMinor) Count(
        CashSummaryResult s, long floatMinor, long? counted)
    {
        if (floatMinor < 0 || floatMinor > Rules.MaxMoney)
            throw new RuleException("INVALID_MONEY", "Fond de caisse invalide. / رصيد الافتتاح غير صالح.", 422);
        // A null count passes this check and yields no difference.
        if (counted is < 0 or > Rules.MaxMoney)
            throw new RuleException("INVALID_MONEY", "Montant compté invalide. / المبلغ المعدود غير صالح.", 422);
        // checked makes an overflowing sum throw instead of wrapping. The sum adds CashOutMinor,
        // so cash out must arrive as a negative amount; e.g. float 500000 + in 120000 + out -30000
        // = 590000.
        long expected = checked(floatMinor + s.CashInMinor + s.CashOutMinor);
        // Positive difference means surplus, negative means shortage; counted 580000 against
        // 590000 gives -10000.
        return (expected, counted is { } c ? c - expected : null);
    }
}
