/*
 * Immutable records hold a stock quantity with its revision, alone or with product details.
 */
namespace Evsaria.Core;

public sealed record StockBalance(long QuantityMilli, long Revision);

public sealed record StockSnapshot(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    int ProductVersion,
    long QuantityMilli,
    long Revision);
