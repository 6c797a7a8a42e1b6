using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>One sale the payment would settle, with before/after balances.</summary>
public sealed record CustomerPaymentPreviewLine(Guid SaleId, string Number, long AmountMinor, long DueBeforeMinor, long DueAfterMinor, long StampMinor);

/// <summary>What a customer payment would allocate and leave.</summary>
public sealed record CustomerPaymentPreview(Guid CustomerId, string CustomerName, string Method, long AmountMinor, long StampMinor, long ReceiveMinor, long CustomerDueBeforeMinor, long CustomerDueAfterMinor, IReadOnlyList<CustomerPaymentPreviewLine> Allocations);
