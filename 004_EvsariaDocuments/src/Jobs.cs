/*
 * Defines immutable records for a generated quote print job and a flattened summary of one; only
 * the job record uses System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Documents;

/// <summary>
/// Edition is left out of serialized JSON while it holds its default of 0, and the optional extras
/// default to null.
/// </summary>
public sealed record QuotePrintJob(
    Guid Id,
    Core.Quote Snapshot,
    TemplateVersion Template,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    string Html,
    string Sha256,
    Core.PrintIdentity? Identity = null,
    Core.PrintTerms? Terms = null,
    IReadOnlyList<Core.PackHint>? Packs = null,
    IReadOnlyList<Core.LineDetail>? Details = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int Edition = 0);

public sealed record QuoteJobSummary(
    Guid Id,
    Guid QuoteId,
    string Number,
    int QuoteVersion,
    string StatusAtGeneration,
    string TemplateName,
    int TemplateVersion,
    DateTimeOffset CreatedAt,
    string Sha256);
