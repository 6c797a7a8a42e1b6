/*
 * Declares two immutable records for stock container data: a paged listing for one product with
 * status counts, and a single movement entry with quantities before and after.
 */
namespace Evsaria.Core;

/// <summary>
/// Total, Offset and Limit describe the window that Items covers, but nothing here checks them
/// against Items.
/// </summary>
public sealed record ContainerPage(
    StockIssueArticle Product,
    StockSnapshot Stock,
    IReadOnlyList<StockContainer> Items,
    int Total,
    int Offset,
    int Limit,
    int OpenedCount,
    int SealedCount,
    int EmptyCount,
    long AllocatedMilli,
    long UnassignedMilli);

/// <summary>
/// The trailing parameters have defaults, so positional construction can leave them out.
/// </summary>
public sealed record ContainerMovement(
    Guid Id,
    Guid ContainerId,
    Guid ProductId,
    Guid MovementId,
    Guid SourceId,
    Guid? OriginalSourceId,
    string Kind,
    DateTimeOffset At,
    Guid UserId,
    string Reference,
    string ProductName,
    string Label,
    string ContainerKind,
    string Unit,
    long CapacityMilli,
    long BeforeMilli,
    long AfterMilli,
    string? Reason = null,
    long? AllocationMilli = null,
    Guid? CarriedFromSourceId = null,
    bool Superseded = false,
    bool Preferred = false);
