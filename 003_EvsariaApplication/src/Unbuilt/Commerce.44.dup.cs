// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):239
    // Réception + lots dans UNE transaction : sinon un crash entre les deux
    // laisserait une réception non rejouable par l’outbox (numéros libérés).
    public Task<ReceiptWithLots> ReceivePurchaseWithLotsAsync(Scope scope, Guid commandId,
        ReceivePurchaseWithLots request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.PurchaseReceive, commandId, "purchase.received", request, async tx =>
        {
            // The module is required only when something is actually received, so a receipt with
            // only zero quantities works without lots.
            if (request.Purchase.Lines.Any(l => l.ReceivedMilli > 0))
                await RequireLotsAsync(tx, ct);
            var receipt = await ReceivePurchaseAsync(tx, commandId, request.Purchase, scope.UserId, ct);
            var result = new List<Lot>();
            if (request.Lots.Count > 0)
            {
                var products = new HashSet<Guid>();
                foreach (var lot in request.Lots)
                {
                    // Each lot command id is derived from the receipt command and the lot id, so
                    // replaying the receipt yields the same ids.
                    result.Add(await AssignLotAsync(tx, CommandIds.Derive(commandId, "lot", lot.Id), lot, scope.UserId, ct));
                    products.Add(lot.ProductId);
                }
                // Coverage is checked per product after all lots are created, so that several lots
                // for one product are summed together.
                foreach (var product in products) await EnsureLotCoverageAsync(tx, product, ct);
            }
            else await RequireLotCoverageAsync(tx, receipt, [], ct);
            return (new ReceiptWithLots(receipt, result), receipt.Id);
        }, ct);

    // from second copy, written on another UpdateLot model; Commerce.135's UpdateLotAsync(Scope, UpdateLot, ct) is the Core-shaped copy:124
    public Task<Lot> UpdateLotAsync(Scope scope, Guid commandId, UpdateLot request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Inventory, commandId, "lot.updated", request, async tx =>
        {
            await RequireLotsAsync(tx, ct);
            var old = await tx.LotAsync(request.LotId, ct)
                      ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
            var product = await tx.ProductAsync(old.ProductId, true, ct);
            Version(old, request.ExpectedVersion);
            var number = LotRules.Number(request.Number);
            // The lot itself is excluded, so keeping its own number is allowed.
            if ((await tx.LotsAsync(old.ProductId, ct)).Any(l => l.Id != old.Id && l.Number == number))
                throw new RuleException("DUPLICATE_LOT", "Ce numéro de lot existe déjà pour cet article. / رقم الحصة هذا موجود مسبقا لهذه المادة.", 409);
            var next = old with
            {
                RemainingMilli = request.RemainingMilli, Number = number,
                ExpiryDate = LotRules.Expiry(request.ExpiryDate),
                Note = HrRules.Optional(request.Note, "Note", 240)!, Version = old.Version + 1
            };
            // Records compare by value, and Version is always bumped in next, so an identical edit
            // still differs from old here.
            if (next != old)
            {
                await tx.SaveLotAsync(next, ct);
                // The trace is written only when the record actually changed. A resubmitted
                // identical edit saves nothing and traces nothing, although the returned version
                // is still incremented.
                await TraceLotAsync(request.CommandId ?? Guid.NewGuid(), scope, "lot.updated",
                    new TraceData("Lot", next.Id, next.Id,
                        $"{number} (Article {product?.Reference ?? "?"})",
                        $"Lot {Rules.Text(old.Number, "Numéro de lot", 60)}, remaining {WarehouseRules.FormatMilli(old.RemainingMilli)}, expiry {old.ExpiryDate}",
                        $"Lot {number}, remaining {WarehouseRules.FormatMilli(next.RemainingMilli)}, expiry {next.ExpiryDate}"), ct);
            }
            return (next, next.Id);
        }, ct);
}
