namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>Un ticket de caisse éligible à la facturation par sélection, tel que rapporté par la lecture.</summary>
public sealed record TicketCandidate(
    Guid SaleId,
    string Number,
    DateTimeOffset PostedAt,
    Guid? CustomerId,
    string? CustomerName,
    long TotalMinor,
    string InvoicedBy,
    bool HasReturns,
    bool HasCredits = false);

/// <summary>Demande de facturation par sélection.</summary>
public sealed record CreateTicketInvoice(
    IReadOnlyList<Guid> SaleIds,
    Guid? CustomerId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null);

/// <summary>Facturer le pro forma issu d'un devis.</summary>
public sealed record IssueProforma(Guid QuoteId);
