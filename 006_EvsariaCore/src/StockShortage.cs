/*
 * One product's shortage: its stock, needed and missing quantities, plus a Free flag.
 */
namespace Evsaria.Core;

public sealed record StockShortage(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long StockMilli,
    long NeededMilli,
    long MissingMilli,
    bool Free);
