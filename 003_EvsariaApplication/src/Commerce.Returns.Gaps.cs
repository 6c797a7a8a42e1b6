namespace Evsaria.Application;

// Names that Commerce.ProductionArchive, .188 and .189 use, joined to what the built code has.
public sealed partial class Commerce
{
    // .180 ProductionArchive reads through the local store, the one the constructor sets.
    IStore OpenLocal => _dataStore;

    // .188: the uninvoiced (delivery) serials of a reversed customer return are restored by .189.
    Task ReverseUninvoicedSerialsAsync(IUnitOfWork tx, Scope scope, CustomerReturn target, CustomerReturnReversal reversal, CustomerDelivery delivery, CancellationToken ct) =>
        RestoreVoidReturnIdentityAsync(tx, scope, new(target.Id, target.Number, target.Reason, target.At, target.Lines, target.Identification!),
            new(reversal.Id, reversal.Number, reversal.At), delivery, ct);

    // .189: a one-item list of serials to save.
    private sealed class du<T>(T item) : List<T>([item]);
}
