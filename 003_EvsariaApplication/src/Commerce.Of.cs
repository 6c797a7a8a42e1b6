/*
 * Books finished production into a lot: output joins an existing lot of the same product and
 * number, or a new lot is created, and a ProductionOutput movement ties the quantity to the
 * manufacturing order.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce {
async Task OfOutputLot(IUnitOfWork tx, Guid productId, string number, DateOnly? dlc,
        long milli, Guid ofId, string ofNum, Guid user, DateTimeOffset at, CancellationToken ct) {
    DateOnly? expiry = LotRules.Expiry(dlc);
    // Lots are matched by exact number within the product, so a repeated number adds to the same
    // lot.
    Lot? old = (await tx.LotsAsync(productId, ct)).FirstOrDefault(x => x.Number == number);
    Lot lot;
    if (old is not null) {
        // Merging is refused with 409 when expiries differ, so one lot never holds two expiry
        // dates.
        if (old.ExpiryDate != expiry) throw new RuleException("LOT_EXPIRY_MISMATCH", $"Le lot {number} existe déjà avec une autre date de péremption ({old.ExpiryDate?.ToString("dd/MM/yyyy") ?? "sans date"}). / الحصة {number} موجودة مسبقا بتاريخ انتهاء صلاحية آخر ({old.ExpiryDate?.ToString("dd/MM/yyyy") ?? "بدون تاريخ"}).", 409);
        // Initial and remaining both grow by the output quantity, and the version is bumped.
        lot = old with { InitialMilli = old.InitialMilli + milli, RemainingMilli = old.RemainingMilli + milli,
            Version = old.Version + 1, History = [.. old.History, new HrEvent("Production", user, at, "Fabrication " + ofNum)] };
    }
    else {
        lot = new(Guid.NewGuid(), productId, number, expiry, milli, milli, null, at, user, 1,
            [new HrEvent("Production", user, at, "Fabrication " + ofNum)]);
    }
    await tx.SaveLotAsync(lot, ct);
    // The movement carries the order id, linking each output to its order.
    await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, productId, ofId, "ProductionOutput", milli, at), ct);
}
}
