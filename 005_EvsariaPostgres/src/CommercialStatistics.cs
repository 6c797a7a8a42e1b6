using Npgsql;

namespace Evsaria.Postgres;

/// <summary>The headline sales figures for a window, net of cancelled invoices.</summary>
/// <param name="Count">Number of non-cancelled invoices in the window.</param>
/// <param name="NetMinor">Net (ex-tax) total, in minor currency units.</param>
/// <param name="TaxMinor">Tax total, in minor currency units.</param>
/// <param name="TotalMinor">Gross total, in minor currency units.</param>
/// <param name="CancelledCount">How many invoices in the window were cancelled (excluded above).</param>
public sealed record SalesFigures(
    long Count,
    long NetMinor,
    long TaxMinor,
    long TotalMinor,
    long CancelledCount
);

/// <summary>One payment method's collected total within the window.</summary>
/// <param name="Kind">Payment mode code (<c>cash</c>, <c>card</c>, …), or <c>&quot;(unspecified)&quot;</c>.</param>
/// <param name="Count">Number of invoices settled by this method in the window.</param>
/// <param name="AmountMinor">Sum of those invoices' gross totals, in minor currency units.</param>
public sealed record PaymentFigure(string Kind, long Count, long AmountMinor);

/// <summary>
/// Commercial statistics over a time window — the headline sales figures and
/// payments collected by method.
/// </summary>
public sealed record CommercialStatisticsResult(
    DateTimeOffset From,
    DateTimeOffset To,
    SalesFigures Sales,
    IReadOnlyList<PaymentFigure> Payments
);
