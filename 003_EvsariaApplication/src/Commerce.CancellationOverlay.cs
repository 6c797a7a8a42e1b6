using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    #region the cancellation overlay

    /// <summary>
    /// The cancellation overlay of a delivery document.
    /// </summary>
    public async Task<SalesCancellation?> OverlayAsync(
        Scope scope, Guid id, CancellationToken ct)
    {
        scope.Demand(Permission.Sell);
        await using IUnitOfWork tx = await _store.BeginReadAsync(scope, ct);
        SalesCancellation? ovl = await tx.SalesCancellationAsync("Delivery", id, ct);
        if (ovl is null) return null;
        // Works on a copy so the record returned by the unit of work is not modified when the name
        // is filled in.
        var hit = ovl with { };
        Dictionary<Guid, string> users = await BoUsersAsync(tx, ct);
        // Falls back to SvWho when the id is not among the back-office users, so the name is
        // filled from it in that case.
        hit = hit with { CancelledByName = users.GetValueOrDefault(ovl.CancelledBy) ?? SvWho(ovl.CancelledBy) };
        return hit;
    }

    #endregion

    #region the discount pin (kiosk combo and retail discounts)

    /// <summary>
    /// The basket's scope, reinforced with the discount permission when the
    /// scope does not carry it: a kiosk combo basket (a positive cash discount,
    /// no percentage and no retail lines) may supply it; otherwise a staff PIN
    /// approves a retail or basket discount, and the approval is audited under
    /// the approving staff member.
    /// </summary>
    private async Task<Scope> EscalateAsync(
        IUnitOfWork tx, Scope scope, string reason, long basketMinor, int basketBps,
        IReadOnlyList<BasketLine> lines, string? pin, bool consume, CancellationToken ct)
    {
        if (scope.Can(Permission.Discount)) return scope;

        // A basket is a kiosk combo only with a positive cash discount, no percentage, and no line
        // that carries a manual price or a discount that packaging rules do not apply
        // automatically.
        bool combo = basketMinor > 0 && basketBps == 0 && !lines.Any(l => l.PriceMinor is not null
            || ((l.DiscountBps != 0 || l.DiscountMinor != 0) && !PackagingRules.IsAutomatic(l)));
        // The combo still has to be confirmed by KioskComboDiscountAsync; on refusal the code
        // falls through to the PIN path.
        if (combo) combo = await KioskComboDiscountAsync(tx, reason, basketMinor, consume, ct);
        if (combo)
        {
            Scope comboGranted = scope with { };
            // Builds a new grants array one slot longer, so the caller's scope keeps its original
            // grants.
            var comboCopy = new Permission[1 + (scope.Grants?.Count ?? 0)];
            int comboAt = 0;
            foreach (Permission p in scope.Grants ?? Array.Empty<Permission>()) comboCopy[comboAt++] = p;
            comboCopy[comboAt] = Permission.Discount;
            comboGranted = comboGranted with { Grants = Array.AsReadOnly(comboCopy) };
            return comboGranted;
        }

        // Without a PIN, the scope is returned without the discount permission.
        if (string.IsNullOrEmpty(pin)) return scope;

        bool retail = lines.Any(l => l.PriceMinor is not null
            || ((l.DiscountBps != 0 || l.DiscountMinor != 0) && !PackagingRules.IsAutomatic(l)));
        bool cash = retail || basketBps != 0 || basketMinor != 0;
        // A PIN is checked only when some line or basket discount actually asks for approval.
        if (!cash) return scope;

        Guid approver = await VerifyPinAsync(tx, scope, pin, CanDiscountPinAsync,
            "DISCOUNT_PIN_INVALID", ct);
        // The audit entry names the approving staff member, not the scope's own user.
        await tx.AuditAsync("discount.approved", approver, ct);
        Scope granted = scope with { };
        var copy = new Permission[1 + (scope.Grants?.Count ?? 0)];
        int at = 0;
        foreach (Permission p in scope.Grants ?? Array.Empty<Permission>()) copy[at++] = p;
        copy[at] = Permission.Discount;
        granted = granted with { Grants = Array.AsReadOnly(copy) };
        return granted;
    }

    #endregion
}
