/*
 * Handles stock settings changes and stocktake campaigns: starting a campaign, recording counts,
 * and preparing the serial and lot identities that explain a counted gap. Each public method hands
 * its body to ExecuteAsync along with a permission, the command id, an event name and the request.
 * The body returns a pair: the result, plus the site id for settings or the campaign id for
 * stocktakes. Starting and preparing take the "warehouses" lock before reading campaigns, and
 * settings take "stock-settings". Counting and preparing write only stocktake lines; preparation
 * rejects with 409 when any client-supplied version, revision or availability differs from the
 * current state.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce {
	/// <summary>
	/// Optimistic concurrency: the caller sends the version it loaded, and the save succeeds only
	/// while that version is still current; the new settings get version + 1.
	/// </summary>
	public Task<StockSettings> ChangeStockSettingsAsync(Scope scope, Guid commandId, ChangeStockSettings request, CancellationToken ct = default)
		=> ExecuteAsync(scope, Permission.ManageUsers, commandId, "stock.settings.changed", request, async tx => {
			// The settings storage must be installed first, otherwise the change fails with 409
			// before any lock is taken.
			if (!await tx.StockSettingsReadyAsync(ct))
				throw new RuleException("SETTINGS_NOT_INSTALLED", "Réglages de stock non installés sur cette base : lancer le serveur une fois avec --init-stock-settings après sauvegarde. / إعدادات المخزون غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-stock-settings بعد النسخ الاحتياطي.", 409);
			// The lock is taken before reading so that the version comparison and the save cannot
			// interleave with another change.
			await tx.LockAsync("stock-settings", ct);
			var current = await tx.StockSettingsAsync(ct);
			if (current.Version != request.ExpectedVersion)
				throw new RuleException("VERSION_CONFLICT", "Les réglages ont été modifiés entre-temps. Rechargez la page. / تم تعديل الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
			// StockSettingsRules.Validate builds the next settings from the request, stamping them
			// with the new version, the current UTC time and the acting user.
			var next = StockSettingsRules.Validate(request, current.Version + 1, _timeProvider.GetUtcNow(), scope.UserId);
			await tx.SaveStockSettingsAsync(next, request.ExpectedVersion, ct);
			return (next, scope.SiteId);
		}, ct);
	/// <summary>
	/// Builds a 409 error whose message is prefixed with the stocktake line's reference.
	/// </summary>
	private static RuleException StocktakeIdentityRequired(string reference) => new("STOCKTAKE_IDENTITIES_REQUIRED", reference + " : précisez les appareils, les lots ou les unités retrouvées avec le bouton « Détails du comptage ». Aucun stock n’a été modifié. / حدّد الأجهزة أو الحصص أو الوحدات الموجودة بزر « تفاصيل العدّ ». لم يتغير المخزون.", 409);
	/// <summary>
	/// Raised whenever the passes, versions, revisions or available quantities the client saw no
	/// longer match what is stored.
	/// </summary>
	private static RuleException StocktakeIdentityChanged(string reference) => new("STOCKTAKE_IDENTITIES_CHANGED", reference + " : le stock ou les identités ont changé. Vérifiez à nouveau les détails de ce comptage. Aucun article de la campagne n’a été modifié. / تغير المخزون أو الهويات. راجع تفاصيل هذا العدّ. لم تتغير أي مادة من الجرد.", 409);

	/// <summary>Prépare une ligne déjà comptée : aucun stock n’est modifié, et rien n’est enregistré si une identité ne correspond plus.</summary>
	public Task<StocktakeCountResult> PrepareStocktakeCountAsync(Scope scope, string who, Guid commandId, PrepareStocktakeCount request, CancellationToken ct = default)
		=> ExecuteAsync(scope, Permission.ManageUsers, commandId, "stocktake.identities.prepared", request, async tx => {
			await RequireStocktakesAsync(tx, ct);
			// ExpectedPasses is compared with the line's pass count further down, which detects a
			// count recorded since the client loaded the line.
			if (request is null || request.Count is null || request.StocktakeId == Guid.Empty || request.ExpectedPasses < 0)
				throw ReconciliationSelection();
			var count = request.Count;
			// Each missing list must be present, hold at most 500 entries and contain no null
			// entries.
			if (count.MissingSerials is null || count.MissingLots is null || count.MissingSerials.Count > 500 || count.MissingLots.Count > 500 || count.MissingSerials.Any(x => x is null) || count.MissingLots.Any(x => x is null))
				throw ReconciliationSelection();
			StockRules.Count(count.CountedMilli);
			Rules.Text(count.Reason, "Motif", 220);
			// The "warehouses" lock is the same lock StartStocktakeAsync takes, so campaign state
			// is read under it.
			await tx.LockAsync("warehouses", ct);
			var campaign = await tx.StocktakeAsync(request.StocktakeId, true, ct) ?? throw new RuleException("NOT_FOUND", "Inventaire introuvable. / الجرد غير موجود.", 404);
			if (campaign.Status != "Open")
				throw new RuleException("STOCKTAKE_CLOSED", "Cet inventaire est terminé. / هذا الجرد منته.", 409);
			if (count.WarehouseId != campaign.WarehouseId)
				throw ReconciliationSelection();
			var line = await tx.StocktakeLineAsync(campaign.Id, count.ProductId, ct)
				?? throw new RuleException("NOT_COUNTED", "Ajoutez cet article au comptage avant de préparer ses identités. / أضف المادة إلى العدّ قبل تحديد هوياتها.", 409);
			if (line.Passes != request.ExpectedPasses)
				throw StocktakeIdentityChanged(line.Reference);
			// The true flag is passed through to WarehouseIdentityViewAsync; the product version,
			// stock revision and available quantity it returns must all equal the client's
			// snapshot.
			var state = await WarehouseIdentityViewAsync(tx, count.ProductId, count.WarehouseId, true, ct);
			if (state.Product.Version != count.ExpectedProductVersion || state.Stock.Revision != count.ExpectedRevision || state.AvailableMilli != count.ExpectedAvailableMilli)
				throw StocktakeIdentityChanged(line.Reference);
			var reconciliation = await ReconciliationStateAsync(tx, count.ProductId, true, ct);
			// Counts devices whose serial mapping points to this warehouse; a device with no
			// mapping resolves to default and so is not counted.
			var warehouseDevices = reconciliation.Devices.Count(d => (reconciliation.Map.Serials.FirstOrDefault(m => m.SerialId == d.Id)?.WarehouseId ?? default) == count.WarehouseId);
			// Quantities are in thousandths, and a serial stands for 1000. For example, available
			// 5000 and counted 3000 give a gap of -2000, meaning two units are missing.
			var gap = count.CountedMilli - state.AvailableMilli;
			// Second serial values are accepted only alongside first serial values.
			if (count.FoundSerials2 is { Count: > 0 } && count.FoundSerials is not { Count: > 0 })
				throw ReconciliationSelection();
			// For a loss, found serials and a gain confirmation make no sense, so they are
			// rejected.
			if (gap < 0) {
				if (count.FoundSerials is { Count: > 0 } || count.FoundSerials2 is { Count: > 0 } || count.UnidentifiedGainConfirmed)
					throw ReconciliationSelection();
				// For a serial-tracked product the loss must be whole units, matched by exactly
				// that many distinct missing serials. A gap of -2000 needs two serials. A product
				// without serial tracking must list none.
				if (state.SerialTracked && (gap % 1000 != 0 || count.MissingSerials.Count != -gap / 1000 || count.MissingSerials.Select(x => x.Id).Distinct().Count() != count.MissingSerials.Count) || !state.SerialTracked && count.MissingSerials.Count > 0)
					throw ReconciliationSelection();
				// Each missing serial must exist with the version the client saw and be mapped to
				// the counted warehouse.
				foreach (var chosen in count.MissingSerials)
					if (!reconciliation.Devices.Any(d => d.Id == chosen.Id && d.Version == chosen.ExpectedVersion && (reconciliation.Map.Serials.FirstOrDefault(m => m.SerialId == d.Id)?.WarehouseId ?? default) == count.WarehouseId))
						throw StocktakeIdentityChanged(line.Reference);
				// For a lot-tracked product the missing lot quantities must each lie in
				// 1..1,000,000,000, use distinct lot ids and add up to the loss. For example,
				// -2000 can be 1500 + 500.
				if (state.LotTracked && (count.MissingLots.Any(x => x.QuantityMilli <= 0 || x.QuantityMilli > 1000000000) || count.MissingLots.Sum(x => x.QuantityMilli) != -gap || count.MissingLots.Select(x => x.Id).Distinct().Count() != count.MissingLots.Count) || !state.LotTracked && count.MissingLots.Count > 0)
					throw ReconciliationSelection();
				// Each chosen lot must still have the version and available quantity the client
				// saw, and cannot give up more than it holds.
				foreach (var chosen in count.MissingLots)
					if (!state.Lots.Any(l => l.Id == chosen.Id && l.Version == chosen.Version && l.AvailableMilli == chosen.ExpectedAvailableMilli && chosen.QuantityMilli <= l.AvailableMilli))
						throw StocktakeIdentityChanged(line.Reference);
			} else {
				// A gain or an exact match cannot name missing identities.
				if (count.MissingSerials.Count != 0 || count.MissingLots.Count != 0)
					throw ReconciliationSelection();
				// A serial-tracked gain must be whole units. It must either list exactly gap/1000
				// found serials or be confirmed as unidentified.
				if (gap > 0 && state.SerialTracked && (gap % 1000 != 0 || count.FoundSerials is { Count: > 0 } && count.FoundSerials.Count != gap / 1000 || count.FoundSerials is not { Count: > 0 } && !count.UnidentifiedGainConfirmed))
					throw ReconciliationSelection();
				// A lot-tracked gain cannot name lots here, so it must be confirmed as
				// unidentified.
				if (gap > 0 && state.LotTracked && !count.UnidentifiedGainConfirmed)
					throw ReconciliationSelection();
				if (!state.SerialTracked && (count.FoundSerials is { Count: > 0 } || count.FoundSerials2 is { Count: > 0 }))
					throw ReconciliationSelection();
				if (count.FoundSerials is { Count: > 0 }) {
					// Second values are paired to the batched first serials by index, and only
					// non-null results from SerialRules.Imei2 are kept.
					var serials = SerialRules.Batch(count.FoundSerials);
					if (count.FoundSerials2 is not null && count.FoundSerials2.Count > serials.Count)
						throw ReconciliationSelection();
					var second = serials.Select((x, i) => SerialRules.Imei2(count.FoundSerials2 is not null && i < count.FoundSerials2.Count ? count.FoundSerials2[i] : null, x)).OfType<string>();
					var allValues = serials.Concat(second).ToArray();
					// No value may repeat across first and second values together, compared
					// ordinally.
					if (allValues.Distinct(StringComparer.Ordinal).Count() != allValues.Length)
						throw ReconciliationSelection();
					// New serials may not exceed the counted units minus the devices already
					// mapped here. For example, counted 5000 with 3 mapped devices allows at most
					// 2.
					if (serials.Count > count.CountedMilli / 1000 - warehouseDevices)
						throw ReconciliationSelection();
				}
			}
			// The line is recorded in "Set" mode at the counted quantity and keeps the prepared
			// count plus the reconciliation snapshot for later checks.
			var next = StocktakeRules.Apply(line, new RecordStocktakeCount(campaign.Id, count.ProductId, "Set", count.CountedMilli), state.AvailableMilli, _timeProvider.GetUtcNow(), scope.UserId, who) with { PreparedCount = count, PreparedSnapshot = reconciliation.Snapshot };
			await tx.SaveStocktakeLinesAsync(campaign.Id, [next], ct);
			// Named fault point, hit after the line is saved and before the response is built.
			_faults.Hit("after-stocktake-prepared");
			var barcodes = await tx.BarcodesAsync([count.ProductId], ct);
			// The view always shows the expected quantity here; the management flag follows the
			// ManageStock permission.
			var view = StocktakeRules.View(next, barcodes.GetValueOrDefault(count.ProductId) ?? [], true, scope.Can(Permission.ManageStock), state.AvailableMilli) with { PreparedCount = count };
			var lines = await tx.StocktakeLinesAsync(campaign.Id, ct);
			return (new StocktakeCountResult(view, StocktakeRules.Progress(lines, scope.Can(Permission.ManageStock))), campaign.Id);
		}, ct);
	/// <summary>Démarre un inventaire : photographie les articles éligibles du dépôt (prestations exclues) et les attend à 0, jusqu’à comptage.</summary>
	public Task<Stocktake> StartStocktakeAsync(Scope scope, string who, Guid commandId, StartStocktake request, CancellationToken ct = default)
		=> ExecuteAsync(scope, Permission.ManageUsers, commandId, "stocktake.started", request, async tx => {
			await RequireStocktakesAsync(tx, ct);
			var start = StocktakeRules.Start(request);
			await tx.LockAsync("warehouses", ct);
			// The campaign id comes from the request, so reusing an existing id is refused.
			if (await tx.StocktakeAsync(start.Id, false, ct) is not null)
				throw new RuleException("STOCKTAKE_EXISTS", "Cet inventaire existe déjà. / هذا الجرد موجود مسبقا.", 409);
			var warehouse = await ActiveWarehouseAsync(tx, start.WarehouseId, "Dépôt à inventorier", ct);
			string warehouseName = WarehouseRules.IsPrincipal(warehouse) ? "Dépôt principal" : (await tx.WarehouseAsync(warehouse, ct)).Name;
			// Only one open campaign is allowed per warehouse; the lock taken above keeps this
			// check and the inserts together.
			if ((await tx.StocktakesAsync(ct)).Any(x => x.Status == "Open" && x.WarehouseId == warehouse))
				throw new RuleException("STOCKTAKE_OPEN", "Un inventaire est déjà en cours sur ce dépôt : terminez-le ou annulez-le d’abord. / يوجد جرد جار في هذا المستودع: أنهه أو ألغه أولا.", 409);
			// Candidates are limited to the optional family, with no product filter, and capped at
			// PsyOpMax.
			var candidates = await tx.StocktakeCandidatesAsync(warehouse, start.Family, null, PsyOpMax, ct);
			// OnlyInStock keeps any non-zero theoretical quantity, so negative stock is still
			// counted.
			var lines = candidates.Where(x => !start.OnlyInStock || x.theoretical != 0).Select(x => x.line).ToArray();
			if (lines.Length == 0)
				throw new RuleException("STOCKTAKE_EMPTY", start.Family is null ? "Aucun article suivi en stock à compter. / لا توجد مادة متابعة في المخزون للعد." : $"Aucun article suivi en stock dans la famille « {start.Family} ». / لا توجد مادة متابعة في المخزون في العائلة « {start.Family} ».", 409);
			// KioskMax is the per-campaign line limit, which CountStocktakeAsync also enforces for
			// late additions.
			if (lines.Length > KioskMax)
				throw new RuleException("STOCKTAKE_TOO_LARGE", $"{lines.Length} articles : {KioskMax} au plus par inventaire. Choisissez une famille ou « seulement les articles en stock ». / {lines.Length} مادة: {KioskMax} على الأكثر لكل جرد. اختر عائلة أو « المواد الموجودة في المخزون فقط ».", 409);
			var stamp = _timeProvider.GetUtcNow();
			// A new campaign starts at version 1 in the "Open" status; all closing fields stay
			// null.
			var stocktake = new Stocktake(start.Id, 1, start.Name, warehouse, warehouseName, start.Family, start.OnlyInStock, start.Blind, "Open", stamp, scope.UserId, who, null, null, null, null, null, null, false, null, null);
			await tx.SaveStocktakeAsync(stocktake, ct);
			// The header is saved before its lines.
			await tx.SaveStocktakeLinesAsync(stocktake.Id, lines, ct);
			return (stocktake, stocktake.Id);
		}, ct);
	/// <summary>Compte l’article sur l’inventaire : il enregistre le comptage sans toucher au stock.</summary>
	public Task<StocktakeCountResult> CountStocktakeAsync(Scope scope, string who, Guid commandId, RecordStocktakeCount request, CancellationToken ct = default)
		=> ExecuteAsync(scope, Permission.ShowCosts, commandId, "stocktake.counted", request, async tx => {
			await RequireStocktakesAsync(tx, ct);
			StocktakeRules.Count(request);
			var campaign = await tx.StocktakeAsync(request.StocktakeId, true, ct) ?? throw new RuleException("NOT_FOUND", "Inventaire introuvable. / الجرد غير موجود.", 404);
			if (campaign.Status != "Open")
				throw new RuleException("STOCKTAKE_CLOSED", "Cet inventaire est terminé : il n’accepte plus de comptage. / هذا الجرد منته: لم يعد يقبل العد.", 409);
			// Looks up this single product as a candidate in the campaign's warehouse, which is
			// needed both to admit late articles and to read the current theoretical quantity.
			var found = await tx.StocktakeCandidatesAsync(campaign.WarehouseId, null, [request.ProductId], 1, ct);
			var line = await tx.StocktakeLineAsync(campaign.Id, request.ProductId, ct);
			// This branch handles a product that was not captured at start.
			if (line is null) {
				// Rattrapage : article hors inventaire (créé ou entré en stock pendant la campagne). Il
				// est compté tel quel, donc en entrée seulement : on ne corrige pas un stock déjà connu.
				if (found.Count == 0)
					throw new RuleException("NOT_STOCK_ITEM", "Article introuvable ou non suivi en stock (prestation). / المادة غير موجودة أو غير متابعة في المخزون (خدمة).", 404);
				// Clearing a count only makes sense for a line that exists.
				if (request.Mode == "Clear")
					throw new RuleException("NOT_COUNTED", "Cet article n’a pas été compté. / هذه المادة لم تُعد.", 409);
				// A late addition may not push the campaign past KioskMax lines.
				if ((await tx.StocktakeLinesAsync(campaign.Id, ct)).Count >= KioskMax)
					throw new RuleException("STOCKTAKE_TOO_LARGE", $"{KioskMax} articles au plus par inventaire. / {KioskMax} مادة على الأكثر لكل جرد.", 409);
				line = found[0].line with { Added = true };
			}
			// If the product has a line but is no longer a candidate, its available quantity is
			// taken as 0.
			long available = found.Count > 0 ? found[0].theoretical : 0;
			var next = StocktakeRules.Apply(line, request, available, _timeProvider.GetUtcNow(), scope.UserId, who);
			await tx.SaveStocktakeLinesAsync(campaign.Id, [next], ct);
			// Blind campaigns hide the expected quantity unless the user holds ManageUsers.
			bool manager = scope.Can(Permission.ManageStock), full = scope.Can(Permission.ManageUsers), showExpected = full || !campaign.Blind;
			var barcodes = await tx.BarcodesAsync([next.ProductId], ct);
			// The returned view carries no prepared count.
			var view = StocktakeRules.View(next, barcodes.GetValueOrDefault(next.ProductId) ?? [], showExpected, manager, available) with { PreparedCount = null };
			var lines = await tx.StocktakeLinesAsync(campaign.Id, ct);
			// Progress is recomputed from all of the campaign's lines after the save.
			return (new StocktakeCountResult(view, StocktakeRules.Progress(lines, manager)), campaign.Id);
		}, ct);
}
