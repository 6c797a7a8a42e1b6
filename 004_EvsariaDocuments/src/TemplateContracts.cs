/*
 * Immutable records for versioned template layouts, saving a layout against an expected version,
 * and issuing or previewing a sale's document.
 */
using Evsaria.Core;

namespace Evsaria.Documents;

public sealed record TemplateVersion(Guid Id, int Version, Layout Layout,
                                     DateTimeOffset CreatedAt, Guid CreatedBy);

public sealed record SaveTemplate(Guid Id, int ExpectedVersion, Layout Layout);

/// <summary>
/// Extras and Paper default to null, so callers may leave them out.
/// </summary>
public sealed record IssueDocument(Guid SaleId, Guid TemplateId, int TemplateVersion,
                                   DocExtras? Extras = null, string? Paper = null);

public sealed record PreviewDocument(Guid SaleId, Layout Layout);
