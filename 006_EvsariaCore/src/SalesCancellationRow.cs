/*
 * Immutable flat row for one cancellation, naming the user as text; sale, amount and customer
 * fields default to null.
 */
namespace Evsaria.Core;
public sealed record SalesCancellationRow(
    string Kind, Guid DocumentId, string Number, string Reason, DateTimeOffset At, string By,
    Guid? SaleId = null, string? ReversalNumber = null, DateTimeOffset? DocAt = null,
    long? AmountMinor = null, Guid? CustomerId = null, string? CustomerName = null,
    string? SaleNumber = null);
