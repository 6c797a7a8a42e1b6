/*
 * Immutable records for reversing a payment transfer, and for the request and outcome of rejecting
 * a customer cheque that touched several sale payments.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record DocumentPaymentTransferReversal(
    Guid Id, Guid TransferId, Guid RootPaymentId, Guid OutPaymentId, Guid InPaymentId,
    long AmountMinor, IReadOnlyList<SettlementPart> Parts,
    DateTimeOffset At, Guid By, string Reason);
public sealed record ChequePaymentTarget(Guid SaleId, Guid PaymentId);
/// <summary>
/// Payments holds sale and payment id pairs; ExpectedChequeAccountId is left out of serialized JSON
/// when it is null.
/// </summary>
public sealed record RejectCustomerCheque(
    IReadOnlyList<ChequePaymentTarget> Payments, string Reason,
    AddInternalTransfer? BankReturn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ExpectedChequeAccountId = null);
/// <summary>
/// AffectedInvoices is likewise left out of JSON when it is null.
/// </summary>
public sealed record CustomerChequeRejection(
    IReadOnlyList<CustomerPaymentReversal> Reversals,
    Guid? BankTransferId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ChequePaymentSuccessor>? AffectedInvoices = null);

public sealed record ChequePaymentSuccessor(
    Guid SaleId, string SaleNumber, Guid? CustomerId, long AmountMinor, long DueMinor);
