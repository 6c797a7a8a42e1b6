/*
 * Immutable record holding a cheque's minor-unit amounts, allocations, affected invoices, lines,
 * timestamp, actor identifier, reference and number.
 */
namespace Evsaria.Core;

/// <summary>
/// Generated record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record CustomerChequeRepresentation(
    Guid Id,
    long AmountMinor,
    long CreditMinor,
    IReadOnlyList<CustomerPaymentAllocation> Allocations,
    IReadOnlyList<ChequePaymentSuccessor> AffectedInvoices,
    IReadOnlyList<ChequeRepresentationLine> Lines,
    DateTimeOffset At,
    Guid By,
    string Reference,
    string Number);
