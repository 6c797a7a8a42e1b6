/*
 * Immutable records carry stocktake data: a command to close a stocktake, one line's view with
 * counted and expected figures, and a stocktake's progress totals with its summary.
 */
namespace Evsaria.Core;

/// <summary>
/// Only Id and ExpectedVersion are required; System.Text.Json writes no ExpectedCountsSnapshot
/// property while it is null.
/// </summary>
public sealed record CloseStocktake(Guid Id, int ExpectedVersion, bool UncountedAsZero = false, string? Reason = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ExpectedCountsSnapshot = null);

/// <summary>
/// The trailing expected, gap and PreparedCount members default to null so callers may omit them;
/// PreparedCount is left out of JSON output when null.
/// </summary>
public sealed record StocktakeLineView(Guid ProductId, string? Reference, string? Name, string? Unit, string? Family, string[]? Barcodes,
    long? CountedMilli, DateTimeOffset? CountedAt, string? CountedByName, int Passes, bool Added,
    long? ExpectedMilli = default,
    long? GapMilli = default,
    long? GapValueMinor = default,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    CountIdentifiedWarehouse? PreparedCount = default);

/// <summary>
/// A stocktake's figures: the progress screen's and the Close dialog's totals.
/// </summary>
public sealed record StocktakeProgress(int Lines, int Counted, int WithGap, long GapPlusMilli, long GapMinusMilli, long? GapValueMinor);

/// <summary>The read card's outcome: the stocktake and its progress.</summary>
public sealed record StocktakeSummary(Stocktake Stocktake, StocktakeProgress Progress);
