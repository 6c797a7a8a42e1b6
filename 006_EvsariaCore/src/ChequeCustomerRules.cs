namespace Evsaria.Core;

/// <summary>Ligne source débit+crédit avec ses cibles actuelles / سجل مصدر مدين+دائن مع أهدافه الحالية.</summary>
public sealed record ChequeRepresentationLine(
    Guid SourceId,
    Guid PreviousPaymentId,
    Guid PaymentId,
    Guid TargetId,
    string TargetNumber,
    long AmountMinor,
    long AppliedMinor,
    long CreditMinor,
    Guid? AllocationPaymentId);

/// <summary>Représentation préverrouillée d’un chèque client / تمثيل شيك الزبون المقفل مسبقاً.</summary>
public sealed record RepresentCustomerCheque(
    IReadOnlyList<ChequePaymentTarget> Payments,
    long ExpectedAmountMinor,
    IReadOnlyList<CustomerPaymentAllocationRequest> ExpectedAllocations,
    string Reference,
    Guid? ExpectedChequeAccountId = null);
