namespace Evsaria.Core;

/// <summary>Summary of a till session: sales, payments and refunds by method, stamp duty,
/// deposits and withdrawals, and the cash expected in the drawer (amounts in centimes).</summary>
public sealed record CashSessionSummary(long SalesCount, long SalesTotalMinor, long CashPaymentsMinor, long CashRefundsMinor, long StampMinor,
    long TransferMinor, long ChequeMinor, long DepositsMinor, long WithdrawalsMinor, long ExpectedCashMinor, long VoucherMinor = 0);
