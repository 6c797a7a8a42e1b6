/*
 * Immutable record types for production planning: a paged planning page with counts and
 * per-station days, a purchase-preparation command made of shortage lines, and the result of that
 * command.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record ProductionPlanningStation(Guid Id, string Name, string Ar, IReadOnlyList<ProductionPlanningDay> Days);

/// <summary>
/// Four leading string parameters share one type, so a swapped argument order still compiles.
/// </summary>
public sealed record ProductionPlanningPage(
    string Today,
    string From,
    string To,
    string Mode,
    IReadOnlyList<ProductionPlanningRow> Rows,
    IReadOnlyList<ProductionArchiveArticle> Products,
    int TodayCount,
    int WeekCount,
    int LateCount,
    int Total,
    int Page,
    int Pages,
    int PageSize,
    IReadOnlyList<ProductionPlanningStation> Stations,
    int UntimedOrders,
    int OverloadedSlots);

/// <summary>
/// Cost and supplier are nullable, so a line may omit them.
/// </summary>
public sealed record ProductionPurchaseLine(
    Guid ProductId,
    long ExpectedShortageMilli,
    long? ExpectedCostMinor,
    Guid? ExpectedSupplierId);

/// <summary>
/// Record equality compares the Lines reference, not its items, so equal contents in separate lists
/// compare unequal.
/// </summary>
public sealed record PrepareProductionPurchases(bool IncludeMinimum, IReadOnlyList<ProductionPurchaseLine> Lines);

/// <summary>What one create action left behind: where it can be reached, and every request it created.</summary>
public sealed record ProductionPurchasesPrepared(Guid Id, IReadOnlyList<Guid> RequestIds);
