using Evsaria.Core;

namespace Evsaria.Application;

// Members Commerce.ContainersAndWarranties's container count calls that PgUnit already has (PgUnit.StockLedgerAndContainers.cs).
public partial interface IUnitOfWork
{
    void PermitContainerCount(Guid productId, Guid sourceId, long delta);
}
