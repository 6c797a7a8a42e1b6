// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.StocktakeCounting.cs (built copy: StocktakeAsync in Commerce.StocktakeViews.cs):170
	public async Task<StocktakeView> StocktakeAsync(Scope scope, Guid id, CancellationToken ct = default) {
		if (!await stock.StocktakesReadyAsync(ct))
			throw new RuleException("STOCKTAKES_NOT_INSTALLED", StocktakeSetup.Message, 409);
		var view = await stock.StocktakeAsync(id, ct) ?? throw new RuleException("NOT_FOUND", "Inventaire introuvable. / الجرد غير موجود.", 404);
		var lines = await stock.StocktakeLinesAsync(id, ct);
		bool full = scope.Can(Permission.ShowCosts);
		bool totals = full || view.Status == StocktakeRules.Open;
		bool expectedPerLine = full || !view.Blind;
		var barcodes = await stock.BarcodesAsync(lines.Select(x => x.ProductId), ct);
		IReadOnlyDictionary<Guid, long>? availability = null;
		Dictionary<Guid, long>? ledger = null;
		if (expectedPerLine) {
			// A shared lock keeps the availability reading consistent with concurrent warehouse
			// writes.
			await dbLock.AcquireSharedAsync("warehouses", ct);
			availability = await inventory.AvailabilityAtAsync(view.WarehouseId, lines.Select(l => l.ProductId), [], clock.GetUtcNow(), SanitaryLockContext.System, StockAvailabilityUse.Stocktake, ct);
			// Le contrôle repart de l’état figé au lancement : il rattrape en net les comptes
			// maintenus pendant l’inventaire, mais n’imporche jamais cmmputs.on_hand.
			// Si le journal de mouvements est indisponible (migration 027 non appliquée), le
			// contrôle utilise le stock net et reste cohérent : seuls les emplacements
			// manuels de l’inventaire n’y sont alors pas repris, comme avant.
			if (view.LedgerBase == StocktakeRules.LedgerBasisReady) {
				ledger = await inventory.LedgerAsync(view.WarehouseId, lines.Select(l => l.ProductId), ct);
			} else {
				if (view.LedgerBase == StocktakeRules.LedgerBasisLarge)
					logger.LogWarning("Inventaire {Id} : {Taxed} mouvements depuis son ouverture, au-delà de {Max} — contrôle recalculé sur le stock net.", view.Id, view.LedgerTaxedPreview, StocktakeRules.LedgerPreviewCap);
				ledger = null;
			}
		}
		var rows = lines.Select(l => StocktakeRules.View(l, barcodes.GetValueOrDefault(l.ProductId) ?? [], expectedPerLine, full, availability?.GetValueOrDefault(l.ProductId))).ToArray();
		var ledgerTaxed = expectedPerLine && ledger is not null ? AccountingLedgerTotal(rows.Where(r => r.Counted).Select(r => r.ProductId), ledger) : 0;
		// When no ledger was loaded, the view reports the stock basis and leaves the ledger total
		// null rather than zero.
		return new StocktakeView(view with { LedgerBase = ledger is null ? StocktakeRules.LedgerBasisStock : view.LedgerBase, LedgerTaxedMilli = ledger is null ? null : ledgerTaxed }, rows, totals ? StocktakeRules.Progress(lines, full) : null);
	}

    // from Commerce.StocktakeCounting.cs (built copy: StocktakesAsync in Commerce.StocktakeViews.cs):160
	public async Task<StocktakesView> StocktakesAsync(Scope scope, CancellationToken ct = default) {
		if (!await stock.StocktakesReadyAsync(ct))
			return new StocktakesView([], StocktakeSetup.Command, StocktakeSetup.Sql, StocktakeSetup.WhyPremium);
		var all = await stock.StocktakesAsync(ct);
		// Les non-comptables ne voient que les inventaires ouverts : jusqu’à la clôture participative,
		// les chiffres attendus par article restent réservés aux comptables, et la campagne ancienne
		// ne peut pas servir à deviner le comparatif d’une campagne ouverte.
		bool full = scope.Can(Permission.ShowCosts);
		return new StocktakesView((full ? all : all.Where(x => x.Status == StocktakeRules.Open)).Take(200).ToArray());
	}
}
