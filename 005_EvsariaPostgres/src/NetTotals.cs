using Evsaria.Application;

namespace Evsaria.Postgres;

/// <summary>Totaux nets d'une plage de ventes.</summary>
public sealed record NetTotals(
    long SalesCount, long SalesNetMinor, long SalesTaxMinor, long SalesTotalMinor,
    long CancelledCount, long CancelledTotalMinor,
    long CreditsCount, long CreditsNetMinor, long CreditsTaxMinor, long CreditsTotalMinor,
    long NetRevenueMinor, long NetRevenueTotalMinor,
    long SoldCostMinor, long ReturnedCostMinor, long CostOfSalesMinor,
    long GrossMarginMinor, int? MarginBps, int ProductsWithoutCost);
