namespace Evsaria.Core;

/// <summary>Extourne d'un règlement client.</summary>
public sealed record ReverseCustomerPayment(Guid SaleId, Guid PaymentId, string? Reason);
