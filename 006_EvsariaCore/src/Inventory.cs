namespace Evsaria.Core;

/// <summary>
/// The traceability of one lot: every movement it has seen plus, for the lots this one was
/// won from, where those came from (backward trace) — the answer to recalls, FEFO disputes and
/// composition proofs. <paramref name="Sources"/> is null unless the caller asked for the
/// backward trace.
/// </summary>
public sealed record LotTrace(
    Lot Lot,
    string Reference,
    string Name,
    string Unit,
    IReadOnlyList<LotMovement> Movements,
    IReadOnlyList<LotSourceInfo>? Sources = null);

/// <summary>A lot this one was won from, with the document and party it came from.</summary>
public sealed record LotSourceInfo(
    Guid SourceId,
    string Kind,
    string? Document,
    string? Party,
    DateTimeOffset? At);
