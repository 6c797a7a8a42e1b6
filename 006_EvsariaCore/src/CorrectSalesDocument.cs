/*
 * Immutable correction request for a source sales document, carrying its expected version,
 * replacement, reason and optional expected totals. ExpectedPaidMinor is left out of serialized
 * JSON when null.
 */
using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record CorrectSalesDocument(
    Guid SourceId,
    string Kind,
    int ExpectedVersion,
    NewSalesDocument Document,
    string Reason,
    long? ExpectedTotalMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExpectedPaidMinor = null);
