/*
 * Immutable correction outcome: the resulting document, its source, an optional credit, and
 * reallocated and remaining amounts that default to zero.
 */
using System;

namespace Evsaria.Core;

public sealed record SalesDocumentCorrection(
    SalesDocumentResult Document,
    Guid SourceId,
    string SourceNumber,
    Guid? CreditId,
    string? CreditNumber,
    long ReallocatedMinor = 0,
    long RemainingCreditMinor = 0);
