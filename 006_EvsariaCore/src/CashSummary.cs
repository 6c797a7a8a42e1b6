namespace Evsaria.Core;

/// <summary>One movement line in the cashier summary — a payment-mode total or a money-out
/// expense for a type.</summary>
public sealed record CashLine(string Kind, long Count, long AmountMinor);

/// <summary>
/// The cashier's net for one day — sales, cash in, money out, and — once committed — the
/// persisted closing artefact. The day is bounded by <paramref name="From"/> and
/// <paramref name="To"/>.
/// </summary>
/// <param name="Day">The cash day these figures cover.</param>
/// <param name="From">Inclusive start of the day's window.</param>
/// <param name="To">Exclusive end of the day's window.</param>
/// <param name="Sales">Settled sales figures for the day.</param>
/// <param name="Receipts">Payment-mode receipt totals over the day's receipt payments.</param>
/// <param name="Outflows">Money-out expenses by type over the day's expense cash movements.</param>
/// <param name="CashInMinor">The day's cash in.</param>
/// <param name="CashOutMinor">The day's cash out — the cashier's money-out expenses.</param>
/// <param name="Closing">The committed closing for this day, or <c>null</c> when it is still open.</param>
/// <param name="StampDutyMinor">Stamp-duty revenue received on the day's receipts.</param>
public sealed record CashSummaryResult(
    DateOnly Day,
    DateTimeOffset From,
    DateTimeOffset To,
    CashSalesFigures Sales,
    IReadOnlyList<CashLine> Receipts,
    IReadOnlyList<CashLine> Outflows,
    long CashInMinor,
    long CashOutMinor,
    CashClosing? Closing = null,
    long StampDutyMinor = 0);
