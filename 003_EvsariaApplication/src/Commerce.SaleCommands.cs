/*
 * Wraps AttachSaleSerialsInTxAsync in a scoped transaction and returns the SerialSale with its
 * SaleId, which serves as the audit row id.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Attach sale serials in one transaction.</summary>
    public Task<(SerialSale SerialSale, Guid SaleId)> AttachSaleSerialsAsync(
        Scope scope, AttachSaleSerials request, CancellationToken ct) =>
        InTransactionAsync(scope, async tx =>
        {
            var serialSale = await AttachSaleSerialsInTxAsync(tx, scope, request, ct);
            return (serialSale, serialSale.SaleId);
        }, ct);
}
