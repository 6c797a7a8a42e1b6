/*
 * Builds read-only stocktake views for the purchases area: a detail view for one stocktake and a
 * summary list with warehouse choices. Both methods demand the Purchases permission, open a read
 * transaction, and then trim data by permission. Stock marks the caller as a manager for progress
 * and gap values, and ExpectedStock keeps identity results and the counts snapshot. Open
 * stocktakes get their progress computed live from their lines, while other statuses reuse the
 * stored result.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<StocktakeView> StocktakeAsync(Scope scope, Guid id, CancellationToken ct)
    {
        scope.Demand(Permission.Purchases);
        await using var tx = await store.BeginReadAsync(scope, ct);
        await RequireStocktakesAsync(tx, ct);
        var stocktake = await tx.StocktakeAsync(id, false, ct)
         ?? throw new RuleException("NOT_FOUND", "Inventaire introuvable. / الجرد غير موجود.", 404);
        var lines = await tx.StocktakeLinesAsync(id, ct);
        var manager = scope.Can(Permission.Stock);
        // Expected quantities are visible to ExpectedStock holders, or to anyone when the count is
        // not blind.
        var showExpected = scope.Can(Permission.ExpectedStock) || !stocktake.Blind;
        var productIds = lines.Select(l => l.ProductId).ToArray();
        // With no lines the barcode query is skipped and an empty map is used.
        var barcodes = productIds.Length == 0 ? new Dictionary<Guid, string[]>() : await tx.BarcodesAsync(productIds, ct);
        var current = new Dictionary<Guid, long>();
        // Live theoretical stock is only fetched for open stocktakes, so in any other case the
        // current map stays empty.
        if (showExpected && stocktake.Status == "Open" && productIds.Length > 0)
        {
            var candidates = await tx.StocktakeCandidatesAsync(stocktake.WarehouseId, null, productIds, 5010, ct);
            current = candidates.ToDictionary(x => x.line.ProductId, x => x.theoretical);
        }
        var rows = View(lines, scope, barcodes, showExpected, manager, current);
        var progress = StocktakeRules.Progress(lines, manager);
        // Without ExpectedStock, identity results are removed from the returned stocktake and the
        // counts snapshot is null.
        return new StocktakeView(
            scope.Can(Permission.ExpectedStock) ? stocktake : stocktake with { IdentityResults = null },
            progress,
            manager,
            showExpected,
            rows,
            scope.Can(Permission.ExpectedStock) ? StocktakeCountsSnapshot(lines) : null);

    }

    // Cockpit de pilotage : liste des inventaires avec leur pourcentage de saisie et l'écart. / قائمة الجرد مع نسبة الإدخال والفارق.
    public async Task<StocktakesView> StocktakesAsync(Scope scope, CancellationToken ct)
    {
        scope.Demand(Permission.Purchases);
        await using var tx = await store.BeginReadAsync(scope, ct);
        // If either store is not ready, an unavailable view with empty lists is returned before
        // any stocktake is read.
        if (!await tx.StocktakesReadyAsync(ct) || !await tx.WarehousesReadyAsync(ct))
        {
            return new StocktakesView(false, [], [], []);
        }

        var manager = scope.Can(Permission.Stock);
        var rows = new List<StocktakeSummary>();
        foreach (var stocktake in await tx.StocktakesAsync(ct))
        {
            var summary = scope.Can(Permission.ExpectedStock) ? stocktake : stocktake with { IdentityResults = null };
            if (stocktake.Status == "Open")
            {
                // Each open stocktake costs one extra line query to recompute its progress.
                var lines = await tx.StocktakeLinesAsync(stocktake.Id, ct);
                rows.Add(new StocktakeSummary(summary, Core.StocktakeRules.Progress(lines, manager)));
                continue;
            }

            // A non-open stocktake with no stored result shows all-zero progress, and non-managers
            // never see its gap value.
            var progress = stocktake.Result ?? new StocktakeProgress(0, 0, 0, 0, 0, null);
            rows.Add(new StocktakeSummary(summary, progress with
            {
                GapValueMinor = manager ? stocktake.Result?.GapValueMinor : null
            }));
        }
        // Le dépôt principal (code PRINCIPAL, identifiant vide) reste toujours proposé même sans ligne dédiée.
        // / المستودع الرئيسي (رمز PRINCIPAL ومعرّف فارغ) يبقى مقترحاً دائماً حتى بدون سطر مخصص.
        var warehouses = new List<WarehouseBalanceChoice> { new(Guid.Empty, "PRINCIPAL", "Dépôt principal") };
        // Only active warehouses are appended after the fixed main entry.
        warehouses.AddRange((await tx.WarehousesAsync(ct)).Where(w => w.Active).Select(w => new WarehouseBalanceChoice(w.Id, w.Code, w.Name)));
        return new StocktakesView(true, rows, await tx.StockFamiliesAsync(ct), warehouses);
    }
}
