using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// Applique les variations de prix dues.
    public async Task<int> ApplyPriceChangesAsync(Scope scope, CancellationToken ct = default)
    {
        // A short read probe returns 0 early so that no write transaction is opened when no
        // planned change is due.
        await using (var probe = await _dataStore.BeginReadAsync(scope, ct))
        {
            if (!await probe.SupBoReadyAsync(ct)) return 0;
            var pending = await probe.PriceChangesAsync(ct);
            if (!pending.Any(c => c.Status == "planifie" && c.EffectiveDate <= Today())) return 0;
        }
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var today = Today();
        var applied = 0;
        foreach (var c in await tx.DuePriceChangesAsync(today, ct))
        {
            await ApplyLinesAsync(tx, c, today, false, ct, false);
            // The save passes the previous version, so a concurrent edit of the same change
            // conflicts instead of being overwritten.
            await tx.SavePriceChangeAsync(c with { Status="applique", Version=c.Version + 1,
                AppliedAt=_timeProvider.GetUtcNow() }, c.Version, ct);
            applied++;
            await tx.AuditAsync("price-change.applied", c.Id, ct);
        }
        await tx.CommitAsync(ct);
        return applied;
    }

    /// Applique les variations planifiées dues.
    internal async Task<int> ApplyDuePriceChangesAsync(Scope scope, CancellationToken ct)
    {
        await using (var probe = await _dataStore.BeginReadAsync(scope, ct))
        {
            if ((await PlannedStampsAsync(probe, false, ct)).Item1.Count == 0) return 0;
        }
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // The fiscal lock is taken before the company lock; keeping this order across callers
        // avoids lock inversion.
        await tx.LockAsync("fiscal", ct);              // partage le verrou du bloc fiscal
        await tx.LockAsync("company", ct);             // puis le verrou de l’entreprise
        var due = await ApplyDuePlannedAsync(tx, scope, ct);
        await tx.CommitAsync(ct);
        return due;
    }

    private static async Task<int> ApplyLinesAsync(
        IUnitOfWork tx, PriceChange ch, DateOnly today, bool strict, CancellationToken ct, bool fin)
    {
        var applied = 0;
        // Products are locked in ascending id order so that two concurrent changes touching the
        // same products always take their locks in the same order.
        foreach (var l in ch.Lines.OrderBy(x => x.ProductId))                  // verrous triés (ordre constant)
        {
            await tx.LockAsync("product:" + l.ProductId, ct);
            var p = await tx.ProductAsync(l.ProductId, true, ct);
            if (p is null) continue;
            // An extra is kept only when its new price differs from its old one; unchanged extras
            // leave the product untouched.
            var extras = (l.Extras ?? []).Where(e => e.NewMinor != e.OldMinor).ToArray();
            var priceChanged = p.PriceMinor != l.NewMinor;
            // Nothing is written when neither the price nor any kept extra differs, so reapplying
            // a change does not bump the product version.
            if (!priceChanged && extras.Length == 0) continue;                  // déjà à ce prix
            if (strict && priceChanged && p.CostMinor > 0
                && SupHt(l.NewMinor, p.TaxBps, fin) <= p.CostMinor)
                throw new RuleException("PRICE_BELOW_COST",
                    $"{p.Name} : prix au niveau ou sous le coût d’achat. / {p.Name}: السعر يساوي تكلفة الشراء أو أقل منها.", 409);
            if (strict) foreach (var e in extras) if (ExtraBelow(p, e, e.NewMinor, fin))
                    throw ExtraBelowError(p, e);
            // Les extras Sup.Bo de la fiche ne bougent que si cette variation les a inclus (A.7).
            await tx.UpdateProductAsync(WithExtras(p with { PriceMinor = l.NewMinor }, extras)
                with { Version = p.Version + 1 }, p.Version, ct);
            // A shelf label records the old and new price only when the base price moves; an
            // extras-only update gets no label.
            if (priceChanged)           // hologramme seulement si le prix change
                await tx.SaveShelfLabelAsync(new ShelfLabel(p.Id, p.PriceMinor, l.NewMinor, today, ch.Number,
                    "gondole", 1, null), ct);
            applied++;
        }
        return applied;
    }
}
