using System;
using System.Collections.Generic;

namespace Evsaria.Postgres;

/// <summary>Ligne de produit mode Net.</summary>
public sealed record NetProductRow(
    Guid ProductId, string? Reference, string Name, string Unit,
    long SoldMilli, long ReturnedMilli,
    long SalesNetMinor, long CreditsNetMinor, long NetRevenueMinor,
    long UnitCostMinor, long CostMinor, long MarginMinor);

/// <summary>Point de série mode Net (période).</summary>
public sealed record NetPoint(DateOnly Period, long SalesNetMinor, long CreditsNetMinor,
    long NetRevenueMinor, long CostMinor);

/// <summary>Résultat du rapport mode Net.</summary>
public sealed record NetReportResult(
    DateOnly From, DateOnly To, string Granularity,
    NetTotals Totals, IReadOnlyList<NetPoint> Series,
    IReadOnlyList<NetProductRow> Products, bool ProductsTruncated);
