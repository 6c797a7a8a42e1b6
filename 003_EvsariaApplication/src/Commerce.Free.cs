using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{

    /// <summary>Figée une seule fois à la validation, jamais lue avec la version courante du produit.</summary>
    private async Task<Sale> FreezeFiscalNaturesAsync(IUnitOfWork tx, Sale sale, CancellationToken ct)
    {
        // Lines that already have a nature keep it. If a product no longer resolves, its lines
        // stay unset.
        var ids = sale.Lines.Where(l => l.FiscalNature is null).Select(l => l.ProductId).Distinct();
        var map = new Dictionary<Guid, string>();
        foreach (var id in ids)
        {
            var product = await tx.ProductAsync(id, false, ct);
            if (product is not null)
            {
                map[id] = FiscalNatures.Of(product);
            }
        }
        // When nothing was resolved, the same sale instance is returned unchanged.
        return map.Count == 0
            ? sale
            : sale with
            {
                Lines = sale.Lines
                    .Select(l => l.FiscalNature is null && map.TryGetValue(l.ProductId, out var nature) ? l with { FiscalNature = nature } : l)
                    .ToArray(),
            };
    }

    private async Task<HaLocalStockProof> HaPosCheckoutStockAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, string action, int posLedgerVersion, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        var local = ha.Local;
        HaPosCheck(local is not null && ha.Origin is not null);
        // Checkout only accepts a context with no ledger yet, ledger version 1 and no pending
        // changes. Any other state fails the check instead of writing a second ledger.
        if (action == "checkout")
        {
            // POS-LEDGER-2 : seul l'état absent convient.
            HaPosCheck(local!.State is null && local.Request is not null && local.Origin is not null
                && posLedgerVersion == 1 && local.Changes.Count == 0 && local.Origin.SaleId == ha.CommandId
                && local.Origin.WarehouseId == ha.Origin!.WarehouseId
                && local.Origin.Receipts.Count == local.Receipts.Count);
            // The request hash covers only the serialized origin, so the same sale and warehouse
            // give the same hash whatever the event time.
            var requestHash = HaTransferHash(J(local.Origin!));
            var effect = _clock.GetUtcNow();
            var hash = HaLocalTransition(requestHash, null, ha.CommandId, 1, "checkout", effect,
                scope.UserId, scope.DeviceId, 1, Array.Empty<HaLocalChange>());
            var ledger = new HaLocalLedger(1, local.Origin!, new[] { new HaLocalEvent(ha.CommandId, 1, "checkout",
                effect, scope.UserId, scope.DeviceId, 1, Array.Empty<HaLocalChange>(), hash) });
            var ledgerJson = J(ledger);
            // The document is saved before the in-memory state is set. If saving throws,
            // local.State stays null and a retry still passes the checkout check.
            await HaLocalSaveDocAsync(tx, HaLocalKind, local.Origin!.SaleId, 1, ledgerJson, 0, ct);
            local.State = new HaLocalState(new TdItem(local.Origin.SaleId, 1, ledgerJson), ledger);
            _faults.Hit("after-ha-local-ledger");
            return new HaLocalStockProof(2, requestHash, hash);
        }
        HaPosCheck(local!.State is not null && ha.State is not null);
        var currentHash = HaTransferHash(J(local.State!.Ledger.Origin));
        // With no pending changes there is nothing to append, so the proof carries the current
        // origin hash and no movement hash.
        if (local.Changes.Count == 0)
        {
            return new HaLocalStockProof(2, currentHash, null);
        }
        HaPosCheck(action == "cancelled");
        var (state, movementHash) = await HaLocalAppendAsync(tx, scope, local.State!, ha.CommandId,
            "cancelled", posLedgerVersion, local.Changes, (local.Changes[0].Reversal ?? throw HaPosCorrupt()).At, ct);
        local.State = state;
        // Clearing the changes after the append keeps a repeated call from appending the same
        // reversal twice.
        local.Changes = Array.Empty<HaLocalChange>();
        return new HaLocalStockProof(2, currentHash, movementHash);
    }
}
