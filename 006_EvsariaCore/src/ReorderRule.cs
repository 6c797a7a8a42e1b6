/*
 * Immutable record of a product's minimum and target milli quantities, an optional supplier, and a
 * version stamp.
 */
namespace Evsaria.Core;

public sealed record ReorderRule(
    Guid ProductId, long MinMilli, long TargetMilli, Guid? SupplierId,
    int Version, DateTimeOffset UpdatedAt, Guid UpdatedBy);
