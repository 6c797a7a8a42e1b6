using System.Collections.Immutable;

namespace Evsaria.Core;

/// <summary>
/// Apply an explicit markdown percentage to a lot at its current version.
/// </summary>
public sealed record MarkdownLot(Guid LotId, int ExpectedVersion, int Pct);

/// <summary>
/// Declare part of the evening’s unsold stock as waste: a product, optionally from a given lot,
/// with its quantity, reason, whether it was returned, and a note.
/// </summary>
public sealed record DeclareWaste(
    Guid Id, Guid ProductId, Guid? LotId, long QuantityMilli,
    string Reason, bool Returned, string Note);

/// <summary>
/// Cancel a previously declared waste.
/// </summary>
public sealed record CancelWaste(Guid Id);

/// <summary>
/// The evening unsold-goods step as a single command carrying its waste lines.
/// </summary>
public sealed record EveningUnsold(IReadOnlyList<DeclareWaste> Lines);
