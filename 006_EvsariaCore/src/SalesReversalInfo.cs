using Evsaria.Core;

namespace Evsaria.Core
{
    /// <summary>Ligne du journal des annulations : remboursement client (crédit rejeté) ou avoir client.</summary>
    public sealed record SalesReversalInfo(string Kind, Guid DocumentId, string Number, string Reason, DateTimeOffset At, Guid By,
        Guid SaleId, string ReversalNumber, DateTimeOffset? DocAt, long? AmountMinor, Guid? CustomerId, string CustomerName, string SaleNumber);
}
