using System.Text.Json;

namespace Evsaria.Application;

// Names that entries brought back from Unbuilt/ (README entries 1-26) use, joined to what the built code has.
public sealed partial class Commerce
{
    // .36 CancelHabillementReceiptInternallyAsync: whole-piece balance check = HaTransferWhole (as .31 checks the same balances).
    private static bool IsWholePieces(long q) => HaTransferWhole(q);
    // .36: one trade-document kind locked as Commerce.RestoKitchenKinds's TdLocksAsync locks a list.
    private static Task TdLocksAsync(IUnitOfWork tx, string kind, CancellationToken ct) => TdLocksAsync(tx, [kind], ct);
    // .14 AbandonCommandAsync: the marker stored as a command's hash when its id is given up (never a 64-hex SHA-256,
    // so ExecuteAsync refuses the id as IDEMPOTENCY_CONFLICT and no result is replayed).
    private const string CommandAbandoned = "abandoned";
    // .46 ImportPartnersAsync: a planned opening balance is written by .148's PostOpeningBalanceAsync.
    private Task AddOpeningAsync(IUnitOfWork tx, bool customers, OpeningPlan op, CancellationToken ct) => PostOpeningBalanceAsync(tx, customers, op, ct);
    // .32 CheckoutHabillementInternallyAsync: the POS context opened on a checkout (request) or on an existing ticket (its state).
    private sealed partial class HaPosContext
    {
        public HaPosContext(IUnitOfWork transaction, Scope scope, Guid commandId, CheckoutHabillement? checkoutRequest, HaPosState? state = null)
        {
            Transaction = transaction; Scope = scope; CommandId = commandId; CheckoutRequest = checkoutRequest!; State = state!;
            // An existing ticket's context starts from its ledger (Commerce.HaPosCheckout HaPosExistingAsync): its origin and, for a
            // v2 sale, its local ledger, so later events keep the v2 proof and a cancellation can close the open entries.
            if (state is not null) { Origin = state.Ledger.Origin; Local = state.Local is null ? null! : new HaLocalContext(null!, state.Local); }
        }
    }
    // .32: the POS ledger append is .169's HaPosCommitAsync (same arguments, the native result first).
    private Task<HabillementPosResult<TNative>> HaPosAppendAsync<TNative>(IUnitOfWork tx, Scope scope, HaPosContext ha, string action, TNative native, Guid? source, string kind, CancellationToken ct) =>
        HaPosCommitAsync(tx, scope, ha, action, source, kind, native, ct);
    // .29 CheckoutHabillementV2InternallyAsync: the plain trade-document context (no context takes suppliers apart; only false is passed).
    private IDisposable TdBegin(Scope scope, bool includeSuppliers, bool import = false) => TdBegin(scope, import);
    // .29: a local-stock grant as HaLocalIssueGrantAsync saves it (TdItem under HaLocalGrantKind), with its version;
    // Commerce.HaLocalReceipts consumes it against that version.
    private static async Task<(HaLocalGrant Grant, int Version)> HaLocalReadGrantAsync(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct)
    {
        var row = await tx.TradeDocAsync(HaLocalGrantKind, id, locked, ct);
        HaPosRequire(row.HasValue, "Accord local introuvable. Demandez un nouvel accord.", "الموافقة المحلية غير موجودة. اطلب موافقة جديدة.", "HA_LOCAL_STOCK_GRANT_INVALID", 409);
        var item = JsonSerializer.Deserialize<TdItem>(row.Value.Json, Wire.Json);
        HaPosCheck(item is not null && item.Id == id && item.Version == row.Value.Version && item.Version > 0);
        var grant = JsonSerializer.Deserialize<HaLocalGrant>(item.Data, Wire.Json);
        HaPosCheck(grant is not null && grant.Id == id && grant.Review is not null);
        return (grant, item.Version);
    }
    // .4 BoTicketAsync: a ticket as the back office's return screen takes it is Commerce.BackOfficeTicketView's TicketReturnAsync.
    private static Task<BoTicket> BoTicketOfAsync(IUnitOfWork tx, Sale sale, CancellationToken ct) => TicketReturnAsync(tx, sale, ct);
}
