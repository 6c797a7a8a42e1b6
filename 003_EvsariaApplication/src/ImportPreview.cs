/*
 * Records that carry a preview of an import receipt: stock rows with their cost before and after,
 * alongside parties, debt plans and issues.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Application;

/// <summary>
/// Quantities and costs are held as whole long values, not decimals.
/// </summary>
public sealed record ImpStockRow(Guid ProductId, string Reference, string Name, string Unit, long QuantityMilli,
    long UnitCostMinor, long StockBeforeMilli, long CostBeforeMinor, long CostAfterMinor);

public sealed record ImpReceivePreview(bool Ready, bool Ok, IReadOnlyList<ImpParty> Parties,
    IReadOnlyList<ImpStockRow> Stock, IReadOnlyList<Evsaria.Core.ImpDebtPlan> Debts,
    IReadOnlyList<Evsaria.Core.ImpIssue> Issues);
