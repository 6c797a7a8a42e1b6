/*
 * Immutable records for a credit issued against a sale, a request to refund it, and the resulting
 * refund, where a refund request may carry the balance terms it expects for its sale.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record CustomerCredit(
    Guid Id,
    Guid SaleId,
    Guid? CustomerId,
    string? Number,
    string? Reference,
    string Reason,
    DateTimeOffset At,
    Guid IssuedBy,
    IReadOnlyList<SaleLine> Lines,
    long TotalMinor);

/// <summary>
/// Optimistic-concurrency expectation of a sale's balance terms.
/// </summary>
public sealed record RefundBalanceExpectation(
    long PaidMinor,
    long CreditedMinor,
    long RefundableMinor,
    long? CashRefundableMinor = null);

/// <summary>
/// A null ExpectedBalance or ExpectedStampAdjustmentMinor is omitted when serializing, so a request
/// without expectations carries no such fields.
/// </summary>
public sealed record RefundCustomerCredit(
    Guid SaleId,
    long AmountMinor,
    string Method,
    string? Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RefundBalanceExpectation? ExpectedBalance = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ExpectedStampAdjustmentMinor = null);

/// <summary>
/// A null VoucherNumber is likewise left out of the JSON.
/// </summary>
public sealed record CustomerRefund(
    Guid Id,
    Guid SaleId,
    long AmountMinor,
    string Method,
    string Reason,
    DateTimeOffset At,
    Guid IssuedBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? VoucherNumber = null);
