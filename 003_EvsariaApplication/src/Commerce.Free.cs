/*
 * Creates or reuses catalogue products for free lines, copies fiscal natures onto sale lines once
 * a sale is validated, and records the local stock ledger event for a POS checkout or
 * cancellation. CreateFreeLineAsync opens, locks and commits its own transaction. The two private
 * methods work inside the unit of work their caller passes in. HaPosCheckoutStockAsync also
 * updates the State and Changes of ha.Local in place, so the caller sees the new ledger state
 * after it returns.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<Product> CreateFreeLineAsync(NewFreeLine request, Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CreateProducts);
        // Besides CreateProducts, the caller needs at least one of the four sales or purchase
        // permissions.
        if (!scope.Can(Permission.CreateSales) && !scope.Can(Permission.ManageSales)
            && !scope.Can(Permission.CreatePurchases) && !scope.Can(Permission.ManagePurchases))
        {
            throw new RuleException(
                "FORBIDDEN",
                "Les lignes libres sont réservées aux comptes qui font les devis, les factures ou les achats. / الأسطر الحرة مخصصة للحسابات التي تنجز عروض الأسعار أو الفواتير أو المشتريات.",
                403
            );
        }
        // The request is checked only after the permission checks, so a caller without permission
        // gets 403 even when the request is null.
        if (request is null)
        {
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        }
        var name = Rules.Text(request.Name, "Désignation", 160);
        // A blank unit becomes "forfait", and that value then takes part in the duplicate lookup
        // below.
        var unit = string.IsNullOrWhiteSpace(request.Unit) ? "forfait" : Rules.Text(request.Unit, "Unité", ArchivePageSize);
        Rules.Money(request.PriceMinor);
        // Rates are in basis points, so 900 is 9 % and 1900 is 19 %, as the message states.
        if (request.TaxBps is not (0 or 900 or 1900))
        {
            throw new RuleException("INVALID_TAX", "Choisissez un taux de TVA de 0 %, 9 % ou 19 %. / اختر نسبة رسم على القيمة المضافة: 0 % أو 9 % أو 19 %.", 422);
        }

        await using var tx = await _store.BeginAsync(scope, ct);
        // The lock makes concurrent creations wait their turn, so two identical requests cannot
        // both miss the lookup and both insert.
        await tx.LockAsync("free-lines", ct);
        // L'idempotence passe par un nom canonique : recréer la même ligne libre pendant une
        // saisie lente ne doit pas doubler le catalogue.
        var existing = (await tx.ProductsAsync(Rules.Normalize(name), ct)).FirstOrDefault(item =>
            !item.Archived
            && Rules.Normalize(item.Name) == Rules.Normalize(name)
            && item.Unit == unit
            && item.PriceMinor == request.PriceMinor
            && item.CostMinor == request.PriceMinor
            && item.TaxBps == request.TaxBps
            && item.Classification?.Family == FreeLineFamily);
        if (existing is not null)
        {
            return existing;
        }

        // Cost equals price, matching the lookup above, so the next
        // identical request reuses this line. The code is "LIB-" plus the first 8 hex digits of a
        // new Guid in upper case, for example "LIB-3F2A9C1B".
        var product = new Product(
            Guid.NewGuid(),
            "LIB-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            name,
            unit,
            false,
            request.PriceMinor,
            request.PriceMinor,
            request.TaxBps,
            Version: 1,
            Identifiers: [],
            Classification: new ProductClassification(FreeLineFamily)
        );
        await tx.AddProductAsync(product, ct);
        await tx.AuditAsync("product.free-line", product.Id, ct);
        await tx.CommitAsync(ct);
        return product;
    }


    /// <summary>Figée une seule fois à la validation, jamais lue avec la version courante du produit.</summary>
    private async Task<Sale> FreezeFiscalNaturesAsync(IUnitOfWork tx, Sale sale, CancellationToken ct)
    {
        // Only lines that have no nature yet are considered, and Distinct reads each product once.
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
        // If no product was found, the same sale instance comes back. Otherwise a copy is
        // returned: for example, lines A and B on one product with no nature both get it, and a
        // line C that already has a nature keeps it.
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
        // Checkout is allowed only as the first event: there is no prior state, the ledger version
        // is 1, there are no pending changes, the origin sale is the command, the warehouse
        // matches and the receipt counts agree.
        if (action == "checkout")
        {
            // Seul l'état absent convient.
            HaPosCheck(local!.State is null && local.Request is not null && local.Origin is not null
                && posLedgerVersion == 1 && local.Changes.Count == 0 && local.Origin.SaleId == ha.CommandId
                && local.Origin.WarehouseId == ha.Origin!.WarehouseId
                && local.Origin.Receipts.Count == local.Receipts.Count);
            var requestHash = HaTransferHash(J(local.Origin!));
            var effect = _clock.GetUtcNow();
            // The first event's hash has no previous hash and an empty change list.
            var hash = HaLocalTransition(requestHash, null, ha.CommandId, 1, "checkout", effect,
                scope.UserId, scope.DeviceId, 1, Array.Empty<HaLocalChange>());
            var ledger = new HaLocalLedger(1, local.Origin!, new[] { new HaLocalEvent(ha.CommandId, 1, "checkout",
                effect, scope.UserId, scope.DeviceId, 1, Array.Empty<HaLocalChange>(), hash) });
            var ledgerJson = J(ledger);
            // The ledger is stored before the in-memory State is set, so State matches what was
            // saved.
            await HaLocalSaveDocAsync(tx, HaLocalKind, local.Origin!.SaleId, 1, ledgerJson, 0, ct);
            local.State = new HaLocalState(new TdItem(local.Origin.SaleId, 1, ledgerJson), ledger);
            _faults.Hit("after-ha-local-ledger");
            return new HaLocalStockProof(2, requestHash, hash);
        }
        HaPosCheck(local!.State is not null && ha.State is not null);
        var currentHash = HaTransferHash(J(local.State!.Ledger.Origin));
        // If there are no pending changes, nothing is appended and the proof has no movement hash.
        if (local.Changes.Count == 0)
        {
            return new HaLocalStockProof(2, currentHash, null);
        }
        HaPosCheck(action == "cancelled");
        // The event time comes from the first change's Reversal, and a missing Reversal raises
        // HaPosCorrupt.
        var (state, movementHash) = await HaLocalAppendAsync(tx, scope, local.State!, ha.CommandId,
            "cancelled", posLedgerVersion, local.Changes, (local.Changes[0].Reversal ?? throw HaPosCorrupt()).At, ct);
        local.State = state;
        // Clearing the changes sends a repeated call down the no-change path, so the cancellation
        // is not appended twice.
        local.Changes = Array.Empty<HaLocalChange>();
        return new HaLocalStockProof(2, currentHash, movementHash);
    }
}
