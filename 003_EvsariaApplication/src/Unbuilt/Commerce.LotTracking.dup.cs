// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy, written on another UpdateLot model; Commerce.LotReceiptAndUpdate's UpdateLotAsync(Scope, UpdateLot, ct) is the Core-shaped copy:124
    public Task<Lot> UpdateLotAsync(Scope scope, Guid commandId, UpdateLot request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Inventory, commandId, "lot.updated", request, async tx =>
        {
            // The lot requirement is checked before any lot is read.
            await RequireLotsAsync(tx, ct);
            var old = await tx.LotAsync(request.LotId, ct)
                      ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
            var product = await tx.ProductAsync(old.ProductId, true, ct);
            // Version compares the stored lot with request.ExpectedVersion before anything
            // changes.
            Version(old, request.ExpectedVersion);
            var number = LotRules.Number(request.Number);
            // Only other lots of the same product are compared, so keeping the lot's own number
            // passes. A number already used by a sibling lot gives 409.
            if ((await tx.LotsAsync(old.ProductId, ct)).Any(l => l.Id != old.Id && l.Number == number))
                throw new RuleException("DUPLICATE_LOT", "Ce numéro de lot existe déjà pour cet article. / رقم الحصة هذا موجود مسبقا لهذه المادة.", 409);
            // RemainingMilli is taken from the request as given, while the number, expiry and note
            // go through their rule helpers.
            var next = old with
            {
                RemainingMilli = request.RemainingMilli, Number = number,
                ExpiryDate = LotRules.Expiry(request.ExpiryDate),
                Note = HrRules.Optional(request.Note, "Note", 240)!, Version = old.Version + 1
            };
            // Record value equality compares every property, including Version.
            if (next != old)
            {
                await tx.SaveLotAsync(next, ct);
                // The trace uses request.CommandId, or a new Guid when it is null. It shows "?"
                // when the product lookup returned null, and records the before and after number,
                // remaining quantity and expiry.
                await TraceLotAsync(request.CommandId ?? Guid.NewGuid(), scope, "lot.updated",
                    new TraceData("Lot", next.Id, next.Id,
                        $"{number} (Article {product?.Reference ?? "?"})",
                        $"Lot {Rules.Text(old.Number, "Numéro de lot", 60)}, remaining {WarehouseRules.FormatMilli(old.RemainingMilli)}, expiry {old.ExpiryDate}",
                        $"Lot {number}, remaining {WarehouseRules.FormatMilli(next.RemainingMilli)}, expiry {next.ExpiryDate}"), ct);
            }
            // The returned lot is next, whether or not the save branch ran.
            return (next, next.Id);
        }, ct);
}
