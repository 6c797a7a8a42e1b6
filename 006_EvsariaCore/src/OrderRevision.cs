/*
 * Immutable order snapshot holding number, date, lines and totals, with who changed it, when and
 * why.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record OrderRevision(
    string Number,
    DateTimeOffset Date,
    IReadOnlyList<SaleLine> Lines,
    QuoteTotals Totals,
    DateTimeOffset ChangedAt,
    Guid ChangedBy,
    string Reason);
