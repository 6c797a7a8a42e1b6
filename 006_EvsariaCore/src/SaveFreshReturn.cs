using System.Collections.Immutable;

namespace Evsaria.Core;

/// <summary>
/// Upsert a draft fresh merchandise return for a supplier.
/// </summary>
public sealed record SaveFreshReturn(
    Guid Id,
    int ExpectedVersion,
    Guid SupplierId,
    DateOnly Date,
    IReadOnlyList<FreshReturnLine> Lines,
    string Driver,
    string Note);
