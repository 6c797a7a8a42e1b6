// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.LotReceiptAndUpdate (built: PostSupplierReturnWithLotsAsync of Commerce.LotReceiptReturns):15
    public async Task<(SupplierReturn SupplierReturn, Guid Id)> PostSupplierReturnWithLotsAsync(
        Scope scope, PostSupplierReturnWithLots request, CancellationToken ct = default)
    {
        // A missing or empty lot list is rejected with a 422 before any unit of work is opened.
        if (request.Lots is null || request.Lots.Count == 0)
            throw new RuleException("MISSING_LINES", "Le retour fournisseur a besoin de lignes. / مردود المورد يحتاج إلى أسطر.", 422);
        // Every lot lookup and the final post share this unit of work, and await using disposes it
        // when the method ends.
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        // Lot picks are grouped by return line id. The first pick for a line creates its list and
        // later picks append to it, so picks A1, A2 and B1 give line A two entries and line B one.
        // Each quantity is passed through PublicRules.Stock before it is stored.
        Dictionary<Guid, List<(Guid Lot, long Qty)>> byReturn = [];
        foreach (ReturnLot l in request.Lots)
            (byReturn.TryGetValue(l.ReturnLineId, out List<(Guid, long)>? lst) ? lst : (byReturn[l.ReturnLineId] = [])).Add((l.LotId, PublicRules.Stock(l.Quantity)));
        List<SupplierReturnLine> lines = [];
        foreach (SupplierReturnLines item in request.Lines)
        {
            List<LotChoice> choices = [];
            // A return line with no picks gets an empty choice list and is not rejected.
            foreach ((Guid lotId, long qty) in byReturn.TryGetValue(item.Id, out List<(Guid, long)>? v) ? v : [])
            {
                Lot? lot = await tx.LotAsync(lotId, ct);
                // One unknown lot id aborts the whole return with a 404.
                if (lot is null) throw new RuleException("NOT_FOUND",
                    "Lot introuvable. / الحصة غير موجودة.", 404);
                choices.Add(new LotChoice(lot.Id, lot.Number, lot.ExpiryDate, qty));
            }
            lines.Add(new SupplierReturnLine(item.ProductId, choices, item.UnitCost));
        }
        SupplierReturn created = await PostSupplierReturnCoreAsync(tx, scope, new SupplierReturn(request.SupplierId, lines, request.Date, request.Reason), true, ct);
        return (created, created.Id);
    }

    // from Commerce.LotReceiptAndUpdate (built: SetDefaultInterfaceAsync of Commerce.ServerCalls):7
    public async Task<(InterfaceAdmin Doc, Guid DefinitionId)> SetInterfaceAsync(Scope scope, Guid id, string json, CancellationToken ct = default)
    {
        // A callback hands the new json to UiWriteAsync, which replaces doc.Def, and the result is
        // built from the def, fields and version it returns. The id given in the tuple is UiId.
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        (string def, Dictionary<Guid, string> fields, int version) = await UiWriteAsync(tx, scope, builtIns,
            doc => doc.Def = json, ct);
        return (new InterfaceAdmin(def, fields, version), UiId);
    }
}
