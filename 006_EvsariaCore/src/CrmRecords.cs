/*
 * Declares immutable records for stocktakes: one worksheet line per product plus three commands,
 * where each line's PreparedCount and PreparedSnapshot are omitted from JSON output when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>One product row inside a stocktake's worksheet.</summary>
public sealed record StocktakeLine(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    string Family,
    long ExpectedStartMilli,
    long? CountedMilli,
    long? ExpectedAtCountMilli,
    DateTimeOffset? CountedAt,
    Guid? CountedBy,
    string CountedByName,
    int Passes,
    bool Added,
    long CostMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CountIdentifiedWarehouse PreparedCount = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string PreparedSnapshot = null);

/// <summary>
/// Carries only settings; Family is a plain string of the same type as StocktakeLine.Family.
/// </summary>
public sealed record StartStocktake(Guid Id, string Name, Guid WarehouseId, string Family, bool OnlyInStock, bool Blind);

/// <summary>
/// Mode is an unconstrained string here, and QuantityMilli is a long like
/// StocktakeLine.CountedMilli.
/// </summary>
public sealed record RecordStocktakeCount(Guid StocktakeId, Guid ProductId, string Mode, long QuantityMilli);

/// <summary>
/// Count uses the same type that StocktakeLine holds as PreparedCount.
/// </summary>
public sealed record PrepareStocktakeCount(Guid StocktakeId, int ExpectedPasses, CountIdentifiedWarehouse Count);
