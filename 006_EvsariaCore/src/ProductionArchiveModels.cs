/*
 * Immutable records carry production archive data: article and order records nest inside lot and
 * per-article stat records, and a summary holds four counts.
 */
using System;

namespace Evsaria.Core;

public sealed record ProductionArchiveArticle(Guid Id, string Code, string Name, string Ar, string Unit);

public sealed record ProductionArchiveOrder(Guid Id, string Num, string Status, string Start);

/// <summary>
/// Records compare by value, so two lots with equal fields, including equal nested article and
/// order records, are equal.
/// </summary>
public sealed record ProductionArchiveLot(
    string Kind,
    string Lot,
    Guid Art,
    ProductionArchiveArticle Article,
    ProductionArchiveOrder O,
    string Date,
    decimal Qty);

public sealed record ProductionArchiveStat(
    Guid Art,
    ProductionArchiveArticle Article,
    decimal Good,
    decimal Scrap,
    decimal Rate,
    int LotCount,
    int Declarations,
    decimal? Value,
    bool CostComplete);

public sealed record ProductionArchiveSummary(int Declarations, int Jobs, int Products, int Lots);
