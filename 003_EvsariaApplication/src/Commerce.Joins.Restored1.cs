namespace Evsaria.Application;

// Names that entries brought back from Unbuilt/ (README entries 1-26) use, joined to what the built code has.
public sealed partial class Commerce
{
    // .36 CancelHabillementReceiptInternallyAsync: whole-piece balance check = HaTransferWhole (as .31 checks the same balances).
    private static bool coy(long q) => HaTransferWhole(q);
    // .36: one trade-document kind locked as Commerce.72's TdLocksAsync locks a list.
    private static Task TdLocksAsync(IUnitOfWork tx, string kind, CancellationToken ct) => TdLocksAsync(tx, [kind], ct);
    // .14 AbandonCommandAsync: the marker stored as a command's hash when its id is given up (never a 64-hex SHA-256,
    // so ExecuteAsync refuses the id as IDEMPOTENCY_CONFLICT and no result is replayed).
    private const string CommandAbandoned = "abandoned";
}
