/*
 * Immutable records for customer payments: one payment against a single sale, a batch split across
 * several sales of one customer, and the per-sale allocation that results.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record ReceiveCustomerPayment(Guid SaleId, long AmountMinor, string Method);

public sealed record CustomerPaymentAllocationRequest(Guid SaleId, long AmountMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExpectedDueMinor = null);

/// <summary>
/// Null Reference is still written, but a null ExpectedStampDutyMinor is left out of the JSON.
/// </summary>
public sealed record ReceiveCustomerPaymentBatch(
    Guid CustomerId,
    IReadOnlyList<CustomerPaymentAllocationRequest> Allocations,
    string Method,
    string? Reference = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExpectedStampDutyMinor = null);

/// <summary>
/// The record holds DueBeforeMinor and DueAfterMinor as given and does not check that their
/// difference equals AmountMinor.
/// </summary>
public sealed record CustomerPaymentAllocation(
    Guid PaymentId,
    Guid SaleId,
    string SaleNumber,
    long AmountMinor,
    long DueBeforeMinor,
    long DueAfterMinor);
