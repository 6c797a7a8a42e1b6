/*
 * Adds internal treasury transfers and cancels treasury entries, each inside a transaction for the
 * caller's scope. Cancelling locks the treasury and expands the target to every entry of its
 * transfer group, so a transfer's entries are cancelled together.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The group id returned is the request's own Id, not one read back from saved entries.
    /// </summary>
    public async Task<(IReadOnlyList<TreasuryEntry> Entries, Guid GroupId)> AddInternalTransferAsync(Store store, Scope scope, AddInternalTransfer request, CancellationToken ct) => await InTransactionAsync(scope, async tx => (await AddInternalTransferCoreAsync(tx, scope, request, ct), request.Id), ct);
    public async Task<(IReadOnlyList<TreasuryEntry> Entries, Guid GroupId)> CancelTreasuryEntryAsync(Store store, Scope scope, CancelTreasuryEntry request, CancellationToken ct) => await InTransactionAsync(scope, async tx =>
    {
        await RequireTreasuryAsync(tx, ct);
        await tx.LockAsync("treasury", ct);
        var target = await tx.TreasuryEntryAsync(request.Id, ct)
                     ?? throw new RuleException("NOT_FOUND", "Opération introuvable. / العملية غير موجودة.", 404);
        var reason = Rules.Text(request.Reason, "Motif d’annulation", 240);
        // An entry without a group is cancelled alone, as a one-element list.
        var entries = target.GroupId is { } group ? await tx.TreasuryEntriesByTransferAsync(group, ct) : [target];
        // One non-Active entry blocks the whole group, so no group is left partly cancelled by
        // this path.
        if (entries.Any(x => x.Status != "Active"))
            throw new RuleException("ENTRY_TRANSITION", "Cette opération est déjà annulée. / هذه العملية ملغاة مسبقا.", 409);
        // These checks run before any save, so a rejected cancel changes nothing.
        foreach (var entry in entries) if (await tx.TreasuryKeyClearedAsync("TRE:" + entry.Id, ct))
                throw new RuleException("ENTRY_RECONCILED", "Opération rapprochée : elle ne peut plus être annulée. Passez une opération inverse. / العملية مطابقة: لم يعد إلغاؤها ممكنا. سجّل عملية عكسية.", 409);
        // Every history event of this cancellation shares this timestamp.
        var at = clock.GetUtcNow();
        var cancelled = new List<TreasuryEntry>();
        foreach (var entry in entries)
        {
            var updated = entry with { Status = "Cancelled", History = entry.History.Append(new HrEvent("Cancel", scope.UserId, at, reason)).ToArray() };
            await tx.SaveTreasuryEntryAsync(updated, ct);
            cancelled.Add(updated);
        }

        // An ungrouped entry reports its own Id as the group id.
        return (cancelled, target.GroupId ?? target.Id);
    }, ct);
}
