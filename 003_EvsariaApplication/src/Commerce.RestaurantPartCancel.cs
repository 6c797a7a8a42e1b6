using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Cancels the order's active prepared part and its draft, detaches the part from the order,
    /// and returns the updated order with the part id.
    /// </summary>
    private async Task<(RestaurantOrder Order, Guid PartId)> RestaurantCancelPartAsync(IUnitOfWork tx, RestaurantAction request, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        // The shared order lock is taken before the order's draft lock, and the part's draft lock
        // only once the part is known.
        await tx.LockAsync("restaurant-orders", ct);
        await tx.LockAsync("draft:" + request.Id, ct);
        var o = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct) ?? throw RestaurantPartLocked();
        RestaurantVersion(o, request.ExpectedVersion);
        var p = o.ActivePartId is { } id ? await DocAsync<RestaurantPart>(tx, RestaurantPartKind, id, false, ct) : null;
        // A missing order, part or draft raises the same error as a part that is not "Prepared".
        if (p is null || p.Status != "Prepared") throw RestaurantPartLocked();
        await tx.LockAsync("draft:" + p.Id, ct);
        var d = await tx.DraftAsync(p.Id, true, ct) ?? throw RestaurantPartLocked();
        // The draft must still be open and at the version the part recorded.
        if (d.Status != "Draft" || d.Version != p.DraftVersion) throw RestaurantPartLocked();
        await tx.SaveDraftAsync(d with { Version = d.Version + 1, Status = "Cancelled" }, ct);
        await StoreRestaurantPartAsync(tx, p with { Version = p.Version + 1, Status = "Cancelled" }, p.Version, ct);
        // With Parts null or empty the comparison is false, so Bill is cleared.
        var n = o with { Version = o.Version + 1, ActivePartId = null, Bill = o.Parts?.Count > 0 ? o.Bill : null, UpdatedAt = clock.GetUtcNow() };
        await RestaurantStoreAsync(tx, n, o.Version, ct);
        // The returned id is the cancelled part's.
        return (n, p.Id);
    }
}
