using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Verweis zwischen einem Quelldokument und seinem Ersatz bzw. seiner Korrektur, optional mit
/// zugehöriger Gutschrift, umgebuchtem Betrag und verbleibendem Guthaben (in kleinster Währungseinheit).
/// </summary>
public sealed record DocumentCorrectionLink(string Kind, Guid SourceId, string SourceNumber, Guid ReplacementId,
                                            string ReplacementNumber, Guid? CreditId, string? CreditNumber,
                                            DateTimeOffset At, string? Reason,
                                            long ReallocatedMinor = 0, long RemainingCreditMinor = 0,
                                            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                                            IReadOnlyList<DocumentCreditRef>? RelatedCredits = null);
