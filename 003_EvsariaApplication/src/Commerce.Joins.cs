namespace Evsaria.Application;

/// <summary>
/// The store, clock and fault probe that the constructor of Commerce.13.cs sets, and the other
/// names the Commerce files give them.
/// </summary>
public sealed partial class Commerce
{
    readonly IStore coj;
    readonly TimeProvider cok;

    IStore store => coj;
    IStore db => coj;
    IStore database => coj;
    IStore uow => coj;
    IStore _uow => coj;
    TimeProvider clock => cok;
    TimeProvider _clock => cok;

    /// <summary>The unit of work seen through its purchase-cancellation side (PgUnit is both).</summary>
    static IPurchaseCancellationUnit Pcu(IUnitOfWork tx) => (IPurchaseCancellationUnit)tx;

    /// <summary>
    /// Runs work in one write unit of the store and commits it; a throw leaves nothing written.
    /// The write wrappers of the other files (InTransactionAsync, WriteAsync, RunAtomicAsync, Tx,
    /// ExecuteTransactionAsync, ModifyAsync…) come here.
    /// </summary>
    async Task<T> InTransactionAsync<T>(Scope scope, Func<IUnitOfWork, Task<T>> work, CancellationToken ct)
    {
        await using var tx = await coj.BeginAsync(scope, ct);
        var result = await work(tx);
        _faults.Hit("before-commit");
        await tx.CommitAsync(ct);
        return result;
    }
}

public sealed partial class Commerce
{
    /// <summary>The sup_flags kind under which drawer openings are kept (Commerce.23.cs).</summary>
    private const string DrawerKind = "drawer";

    // Auto-parts price import (Commerce.7): the brand of a supplier reference, the reference without
    // its brand prefix and the family of a part name are Commerce.89's Credit, stripRef and pieceCat.
    private static string Brand(string reference, Supplier sup) { var c = new amn { sup = sup }; return Credit(reference, ref c); }
    private static string Con(string reference) => stripRef(reference);
    private static string Fam(string name) => pieceCat(name);
}
