using System.Text.Json.Serialization;
namespace Evsaria.Core;

// =====================================================================
//  Customer order — the step of the commercial chain between the
//  quote and the shipment : quote -> order -> shipment.
//
//  An order freezes the commercial content of its originating quote,
//  the customer, the totals and an optimistic version.
// =====================================================================

/// <summary>
/// A customer order: the accepted quote's content, the firm's
/// commitment, before any delivery.
/// </summary>
public sealed record CustomerOrder(
    Guid Id,
    string Number,
    Guid CustomerId,
    string CustomerName,
    DateTimeOffset OrderedAt,
    string Status,
    int Version,
    IReadOnlyList<SaleLine> Lines,
    QuoteTotals Totals,
    Guid? QuoteId = null,
    string? CloseReason = null,
    // How the merchant composed the order; omitted from JSON
    // while unset.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PricingMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PaymentMode = null)
{
    // Operational metadata, omitted from JSON while empty.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<OrderRevision>? Revisions { get; init; }
    /// <summary>
    /// Like Revisions, left out of JSON while null; an empty list would still be written, so leave
    /// these null rather than empty to keep them out.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentCorrectionLink? Correction { get; init; }
    /// <summary>
    /// Correction metadata; omitted from JSON while null, so orders without a correction serialize
    /// without the field.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalNumber { get; init; }
}
