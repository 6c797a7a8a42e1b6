namespace Evsaria.Core;

/// <summary>Annuler un paiement de paie.</summary>
public sealed record CancelPayrollPayment(
    Guid RunId,
    int ExpectedVersion,
    string Kind,
    string Reason);
