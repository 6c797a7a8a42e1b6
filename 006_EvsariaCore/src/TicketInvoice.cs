using System.Text.Json.Serialization;
namespace Evsaria.Core;

/// <summary>
/// One entry per finalised sale ticket grouped into the invoice. Amounts are in minor currency
/// units as whole numbers, so TotalMinor and StampMinor carry exact values without rounding.
/// </summary>
public sealed record TicketInvoiceTicket(Guid SaleId, string Number, DateTimeOffset PostedAt, long NetMinor, long TaxMinor, long TotalMinor, long StampMinor);

/// <summary>Invoice document for one customer, built from finalised sale tickets. PaymentNote records how a ticket was paid; <see cref="DueMinor"/> is the outstanding settlement balance. PlannedPayment is left out of JSON output when null.</summary>
public sealed record TicketInvoice(Guid Id, string Number, DateTimeOffset At, Guid CustomerId, string CustomerName, IReadOnlyList<TicketInvoiceTicket> Tickets, IReadOnlyList<SaleLine> Lines, IReadOnlyList<TaxRateTotal> Rates, long NetMinor, long TaxMinor, long TotalMinor, long StampMinor, string FiscalRegime, string PricingMode, Guid By, string Status = "Posted", string? PaymentNote = null, long DueMinor = 0, bool StampNotCollected = false, DateTimeOffset? CancelledAt = null, string? CancelReason = null, Guid? CancelledBy = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PlannedPayment = null);

/// <summary>
/// Request to cancel the invoice with the given Id; Reason is the text stored as CancelReason.
/// </summary>
public sealed record CancelTicketInvoice(Guid Id, string Reason);
