// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it (missing: PostSupplierReturnWithLots.Retentions, PostSupplierReturnCoreAsync, SequenceKinds, LotAllocationRules, RetentionPortion):171
    /// <summary><c>SupplierReturn</c> avec lots, sous-arbre <c>Lots</c>
    /// comme la réception porteuse de lots. Retient la quantité d’un lot
    /// existant d’un article suivi par lot, mouvement signé négatif
    /// référençant le retour — même convention que <see cref="LotsFromSourceAsync"/>
    /// ci-dessus pour les documents lots. Tout passe par la voie d’idempotence
    /// <c>ExecuteAsync</c>.</summary>
    public Task<SupplierReturn> PostSupplierReturnWithLotsAsync(Scope scope, Guid commandId,
        PostSupplierReturnWithLots request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaveProduct, commandId, "supplier.return.posted",
            request, async tx =>
            {
                // Unlike the receipt path, these refusals carry no explicit status code.
                if (request.Return == null || request.Retentions == null)
                    throw new RuleException("INVALID_LINES", "Retour incomplet. / مرتجع ناقص.");
                if (request.Retentions.Count > 100)
                    throw new RuleException("INVALID_LINES",
                        "100 retenues de lots au maximum. / 100 عملية حصة على الأكثر.");
                // Lots requis seulement avec retenues (comme la réception avec lots :
                // un retour sans retenues == PostSupplierReturnAsync, aucun accès
                // module).
                if (request.Retentions.Count > 0)
                    await RequireLotsAsync(tx, ct);

                // The return is built before retentions are checked, but it is only stored by
                // AddSupplierReturnAsync further down, after every retention has passed.
                var ret = await PostSupplierReturnCoreAsync(tx, request.Return,
                    scope.UserId, cok.GetUtcNow(), ct);
                // Returned quantity per product is summed over all lines of the return.
                var returned = ret.Lines
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.ReturnedMilli));
                // Contrôles AVANT TOUTE écriture lots, tous en RuleException.
                var lockedIds = new HashSet<Guid>();
                // First pass: pure checks with no lot writes, so a bad retention is refused before
                // any stock moves.
                foreach (var r in request.Retentions)
                {
                    // Même plafond que la réception avec lots.
                    Rules.Quantity(r.QuantityMilli);
                    // Only the first line for the product is used for the amount already retained.
                    var line = ret.Lines.FirstOrDefault(l => l.ProductId == r.ProductId)
                        ?? throw new RuleException("RETURN_PRODUCT_NOT_RETURNED",
                            "Un lot vise un article que vous ne rendez pas. / حصة تخص مادة لا ترجعها.");
                    // The allowed quantity is the returned total minus what this line has already
                    // allocated to retentions. Example: 5000 returned with 2000 allocated leaves
                    // 3000.
                    if (!returned.TryGetValue(r.ProductId, out var qty)
                        || r.QuantityMilli > qty - line.RetentionAllocatedMilli)
                        throw new RuleException("RETENTIONS_EXCEED_RETURN",
                            "Rétention de lot supérieure au reliquat non rétenu du retour. / الاستبقاء أكبر من الباقي غير المحتجز للمرتجع.");
                    var lot = await tx.LotAsync(r.LotId, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot inconnu. / حصة غير معروفة.", 404);
                    // A lot must belong to the same product as its retention.
                    if (lot.ProductId != r.ProductId)
                        throw new RuleException("LOT_PRODUCT_MISMATCH",
                            "Ce lot ne concerne pas cet article. / هذه الحصة لا تخص هذه المادة.");
                    // Une seule fois par lot pour CE retour.
                    if (!lockedIds.Add(r.LotId))
                        throw new RuleException("DUPLICATE_LOT",
                            "Le même lot apparaît deux fois dans ce retour. / نفس الحصة تظهر مرتين في هذا المرتجع.");
                }

                // Chaque retenue décaisse le stock du lot : RETENTION_OVER_STOCK si elle
                // dépasse le reliquat du lot.
                var seq = await tx.NextSequenceAsync(SequenceKinds.SupplierReturn, ct);
                // Locks are taken only after validation and before any stock is read, so the stock
                // computed below cannot change under a concurrent return.
                foreach (var lotId in lockedIds)
                    await tx.LockAsync("lot-stock-" + lotId, ct);
                // All movements of the locked lots are fetched in a single call and grouped by
                // lot.
                var movesByLot = new Dictionary<Guid, List<LotMovement>>();
                foreach (var m in await tx.LotMovementsAsync(lockedIds, ct))
                    movesByLot.GetOrAdd(m.LotId, () => []).Add(m);

                var portion = new List<RetentionPortion>(request.Retentions.Count);
                foreach (var r in request.Retentions)
                {
                    // The lot is read again after locking, because the copy from the first pass
                    // may be stale.
                    var lot = await tx.LotAsync(r.LotId, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot inconnu. / حصة غير معروفة.", 404);
                    // Stock is the lot's remaining quantity plus its signed movements. checked
                    // turns an overflow into an exception instead of a wrapped value.
                    var stock = lot.RemainingMilli;
                    if (movesByLot.TryGetValue(lot.Id, out var moves))
                        foreach (var m in moves)
                            stock = checked(stock + m.QuantityMilli);
                    // A negative computed stock stops the return rather than letting a retention
                    // go through on inconsistent data.
                    if (stock < 0)
                        throw new RuleException("STOCK_NEGATIVE", "Stock négatif détecté. / رصيد سلبي.");
                    if (r.QuantityMilli > stock)
                        throw new RuleException("RETENTION_OVER_STOCK",
                            "La quantité retenue dépasse le stock du lot. / الكمية المحتجزة أكثر من رصيد الحصة.", 409);

                    // StockOut yields the lot's new remaining quantity and the total value of the
                    // quantity taken out.
                    var (newMilli, total) = LotRules.StockOut(lot.RemainingMilli, r.QuantityMilli, lot.ListPriceMinor);
                    // The lot row is updated only when the return moves stock, but the retention
                    // portion and the negative movement below are always recorded.
                    if (ret.StockMovementsEnabled)
                        await tx.SaveLotAsync(lot with
                        {
                            RemainingMilli = newMilli,
                            Version = lot.Version + 1,
                            History = (lot.History ?? [])
                                .Append(new HrEvent("Return", scope.UserId, cok.GetUtcNow(),
                                    "Retenue sur retour fournisseur " + ret.Reference)).ToArray(),
                        }, ct);
                    portion.Add(new RetentionPortion(r.LotId, r.ProductId, r.QuantityMilli,
                        -1L, r.QuantityMilli, total));
                    // The movement is negative and references the return, the convention used for
                    // lot documents.
                    await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), r.LotId,
                        r.ProductId, ret.Id, LotAllocationRules.SupplierReturnKind,
                        -r.QuantityMilli, cok.GetUtcNow(), total), ct);
                }
                // The return is stored only after every retention has been processed.
                await tx.AddSupplierReturnAsync(ret, ct);

                await LotAllocationRules.Retrieve(tx, ret.Id, SequenceKinds.LotAllocationSupplierReturn,
                    LotAllocationRules.SupplierReturnKind,
                    portion, scope.UserId, cok.GetUtcNow(), ct);
                // Duplicate lot movements for this return are removed after allocation, before the
                // fault hook.
                await DedupeSupplierReturnLotMovementsAsync(tx, ret.Id, ct);
                _faults.Hit("after-supplier-return-lots");
                return (ret, scope.SiteId);
            }, ct);
}
