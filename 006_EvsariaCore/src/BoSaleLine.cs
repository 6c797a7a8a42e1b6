/*
 * Holds one sold line's quantity in thousandths and its minor-unit money totals.
 */
namespace Evsaria.Core;

public sealed record BoSaleLine(Guid ProductId, long QuantityMilli,
    long TotalMinor, long NetMinor, long CostMinor);
