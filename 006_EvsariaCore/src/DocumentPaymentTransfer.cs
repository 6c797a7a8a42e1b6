namespace Evsaria.Core;

/// <summary>One settlement fragment making up an amount transferred.</summary>
public sealed record SettlementPart(Guid PaymentId, string Kind, long AmountMinor);

/// <summary>
/// Record of a payment transfer between documents.
///
/// Permits correcting a settlement allocated to the wrong document: a
/// customer payment moves from one document to another. The payment is
/// taken out of the source then granted to the target for the same amount.
///
/// The record keeps both documents, both payments, the amount and the
/// settlement fragments (method and source payment) it is made of.
/// </summary>
public sealed record DocumentPaymentTransfer(
    Guid Id, Guid SourceId, Guid TargetId,
    Guid OutPaymentId, Guid InPaymentId, long AmountMinor,
    IReadOnlyList<SettlementPart> Parts,
    DateTimeOffset At, Guid By);
