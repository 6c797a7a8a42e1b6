/*
 * Defines cash-session request and view records, plus helpers that bound money amounts and total a
 * session's moves into a summary. The summary's expected drawer cash is the opening float plus
 * cash inflows, minus cash outflows and withdrawals.
 */
namespace Evsaria.Core;

public sealed record CashSessionCashMove(Guid SessionId, string Kind, long AmountMinor, string Reason);

public sealed record CloseCashSession(Guid SessionId, int ExpectedVersion, long CountedMinor, string? Note = null, long? NextFloatMinor = null);
public sealed record CashSessionView(CashSession Session, CashSessionSummary Summary, IReadOnlyList<CashSessionMove> Moves);
public sealed record CashSessionState(bool Installed, bool Required, CashSessionView? Current);

public static class CashSessionRules
{
    public static long Money(long v, string label)
    {
        // Accepts 0 through 100_000_000_000 inclusive; anything else throws INVALID_AMOUNT with
        // status 422.
        if (v is < 0 or > 100_000_000_000L) throw new RuleException("INVALID_AMOUNT", $"{label} invalide. / {label} غير صالح.", 422);
        return v;
    }

    public static CashSessionSummary Summarize(long openingFloat, IReadOnlyList<CashSessionMove> moves)
    {
        // Sums AmountMinor over moves matching the predicate; no matches yields 0.
        long S(Func<CashSessionMove, bool> k) => moves.Where(k).Sum(m => m.AmountMinor);
        var sales = moves.Where(m => m.Kind == "Sale").ToArray();
        var cashSales = S(m => m.Kind == "Payment" && m.Method == "Cash" && m.AmountMinor > 0);
        // Negative cash payments stay negative, so adding them lowers expected cash.
        var outflows = S(m => m.Kind == "Payment" && m.Method == "Cash" && m.AmountMinor < 0);
        var stampSales = S(m => m.Kind == "Stamp");
        var transfer = S(m => m.Kind == "Payment" && m.Method == "Transfer");
        var cheque = S(m => m.Kind == "Payment" && m.Method == "Cheque");
        var dep = S(m => m.Kind == "Deposit");
        var wd = S(m => m.Kind == "Withdrawal");
        var vouch = S(m => m.Kind == "Payment" && m.Method == "Voucher" && m.AmountMinor > 0);
        // Example: float 1000, cash sales 500, outflows -200, stamps 100, deposits 50, withdrawals
        // 30 gives 1420; transfer, cheque and voucher totals are excluded.
        return new CashSessionSummary(sales.Length, sales.Sum(m => m.AmountMinor), cashSales, outflows, stampSales, transfer, cheque, dep, wd, openingFloat + cashSales + outflows + stampSales + dep - wd, vouch);
    }
}
