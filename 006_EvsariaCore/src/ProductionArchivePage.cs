/*
 * Immutable records for recipe components and paged production-archive results; both page records
 * carry the same Total, Page, Pages and PageSize fields.
 */
namespace Evsaria.Core;

/// <summary>
/// Reference, Name and Unit default to empty strings, so only ProductId and QuantityPerUnitMilli
/// must be given.
/// </summary>
public sealed record RecipeComponent(
    Guid ProductId,
    long QuantityPerUnitMilli,
    string Reference = "",
    string Name = "",
    string Unit = "");

public sealed record ProductionArchiveUse(Guid SourceId, LineLot Line);

public sealed record ProductionArchivePage(
    IReadOnlyList<ProductionArchiveLot> Lots,
    IReadOnlyList<ProductionArchiveStat> Stats,
    ProductionArchiveSummary Summary,
    IReadOnlyList<ProductionArchiveArticle> Products,
    int Total,
    int Page,
    int Pages,
    int PageSize);

public sealed record ProductionArchiveRoute(
    IReadOnlyList<TdItem> Orders,
    IReadOnlyList<ProductionArchiveUse> Uses,
    IReadOnlyList<ProductionArchiveArticle> Products,
    IReadOnlyList<LotTrace> Traces,
    int Total,
    int Page,
    int Pages,
    int PageSize);
