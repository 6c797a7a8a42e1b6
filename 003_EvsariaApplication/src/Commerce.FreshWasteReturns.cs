/*
 * Handles fresh-produce operations: marking down lots with a struck-through shelf label, writing
 * off shelf stock lot by lot as waste, closing the evening's unsold goods, and keeping each
 * supplier's return slip for the day. Every public command runs through ExecuteAsync with the
 * Stock permission and a command id, and its body works inside one unit of work, tx.
 * WasteCoreAsync is the shared write-off path for both single declarations and the evening close;
 * when a waste is marked as returned, it either adds to the supplier's open slip for today or
 * starts one. Waste records point to their slip through ReturnId, so cancelling a waste also edits
 * that slip, and a slip that today's waste points to cannot be deleted directly. Slip creation and
 * editing take the "fresh-returns" lock before reading existing slips.
 */
namespace Evsaria.Application;

using System.Globalization;
using System.Text.Json;
using Evsaria.Core;

public sealed partial class Commerce
{
    /// <summary>Démarque pour étiquettes : article → prix barré.</summary>
    async Task MarkdownLabelAsync(IUnitOfWork tx, Lot lot, int pct, CancellationToken ct)
    {
        // If the product is missing or the rate is zero, no label is made. Otherwise one label is
        // saved with the current price, the reduced price from SupRules.Markdown, today's date and
        // the lot number after "DLC".
        var p = await tx.ProductAsync(lot.ProductId, false, ct); if (p is null || pct == 0) return;
        await tx.SaveShelfLabelAsync(
            new ShelfLabel(p.Id, p.PriceMinor, SupRules.Markdown(p.PriceMinor, pct), Today(), "DLC " + lot.Number, "barre", 1, null), ct);
    }

    /// <summary>Démarque manuelle d'un lot (−30 % ou −50 %) : enregistre le taux sur le lot et
    /// imprime l'étiquette prix barré.</summary>
    public Task<FreshLot> MarkdownLotAsync(Scope scope, Guid commandId, MarkdownLot request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.lot.markdown", request, async tx =>
        {
            // Both guards run before the lot is read, so a failure stops the command before
            // anything is read or written.
            await RequireSupBoAsync(tx, ct); await RequireLotsAsync(tx, ct);
            var lot = await tx.LotAsync(request.LotId, ct) ??
                throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
            // The caller must send the lot version it saw, and any change since then gives a 409
            // with nothing saved.
            if (lot.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT",
                "Le lot a changé entre-temps. Rechargez la page. / تغيرت الحصة في الأثناء. أعد تحميل الصفحة.", 409);
            // SupRules.Pct turns the requested rate into an accepted one, and a result of 0 is
            // rejected just below; the error text offers −30 % and −50 %.
            var pct = SupRules.Pct(request.Pct);
            if (pct == 0) throw new RuleException("INVALID_MARKDOWN", "Choisissez −30 % ou −50 %. / اختر −30 % أو −50 %.", 422);
            (await LotMetaAsync(tx, ct)).TryGetValue(lot.Id, out var m);
            // A lot with no metadata entry counts as 0 %. A rate at or below the stored one is
            // refused, so a lot at −30 % can go to −50 % but not back, and −50 % cannot be applied
            // twice.
            if ((m?.MarkdownPct ?? 0) >= pct) throw new RuleException("ALREADY_MARKED", "Lot déjà démarqué. / الحصة مخفضة السعر مسبقا.", 409);
            // The rate is stored as a "lot" JSON flag, not on the lot record. The previous
            // received date is carried over so this write does not erase it.
            await tx.SaveSupFlagAsync("lot", lot.Id,
                JsonSerializer.Serialize(new LotMeta(lot.Id, pct, m?.ReceivedOn), Wire.Json), ct);
            // The label uses the same rate that was just stored.
            await MarkdownLabelAsync(tx, lot, pct, ct);
            // The lot's own version is returned unchanged because only the flag was written, not
            // the lot.
            return (new FreshLot(lot.Id, lot.ProductId, lot.Number, lot.ExpiryDate, m?.ReceivedOn,
                lot.RemainingMilli, pct, lot.Version), lot.Id);
        }, ct);

    /// <summary>Perte du jour : sortie sur les lots, DLC la plus proche d'abord (historique du lot),
    /// puis mouvement LotWriteOff. Invendu repris par le fournisseur : ajouté au bon de retour du jour
    /// (valorisé au coût de la fiche).</summary>
    async Task<FreshWaste> WasteCoreAsync(IUnitOfWork tx, Scope scope, DeclareWaste r, CancellationToken ct)
    {
        // r.Id becomes the waste record's id and the source id of every movement below.
        if (r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        if (!SupRules.Reasons.Contains(r.Reason)) throw new RuleException("INVALID_REASON",
            "Motif : invendu, périmé ou casse. / السبب: غير مباع أو منتهي الصلاحية أو مكسور.", 422);
        // Zero or negative quantities are refused before Rules.Quantity applies its own checks.
        // Quantities are in thousandths, as the /1000 in the cost formulas shows.
        if (r.QuantityMilli <= 0) throw new RuleException("INVALID_QUANTITY", "Quantité invalide. / كمية غير صالحة.", 422);
        Rules.Quantity(r.QuantityMilli);
        var p = await tx.ProductAsync(r.ProductId, true, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        // The write-off is refused with StockIdentityRequired when the first value from
        // StockTrackingAsync is true.
        if ((await StockTrackingAsync(tx, p.Id, ct)).Item1) throw StockIdentityRequired();
        // If warehouses are set up and the product has any quantity in a secondary warehouse, the
        // write-off is refused with StockLocationRequired.
        if (await tx.WarehousesReadyAsync(ct) && await tx.SecondaryWarehouseQuantityAsync(p.Id, ct) != 0)
            throw StockLocationRequired();
        // Only lots with stock left are candidates, narrowed to a single lot when r.LotId is
        // given. They are ordered by expiry date, with undated lots last through
        // DateOnly.MaxValue, and then oldest created first.
        var lots = (await tx.LotsAsync(p.Id, ct)).Where(l => l.RemainingMilli > 0
                && (r.LotId is null || l.Id == r.LotId))
            .OrderBy(l => l.ExpiryDate ?? DateOnly.MaxValue).ThenBy(l => l.CreatedAt).ToList();
        // The total is checked before any write, so there is no partial write-off: lots holding
        // 400 and 300 cannot cover 800.
        if (lots.Sum(l => l.RemainingMilli) < r.QuantityMilli) throw new RuleException("INSUFFICIENT_STOCK",
            "Quantité supérieure au stock en rayon. / الكمية أكبر من المخزون في الرف.", 409);
        // One timestamp is shared by every lot event, movement and the waste record.
        var today = Today(); var at = _timeProvider.GetUtcNow();
        Guid? returnId = null;
        if (r.Returned)
        {
            // The return slip is checked before any stock is touched. A product with no supplier,
            // or a supplier that is not found or does not take returns, fails with NO_RETURNS.
            var sid = (await SupProductsAsync(tx, true, ct, false)).First(x => x.Id == p.Id).SupplierId;
            var pol = sid is null ? null : (await SupSuppliersAsync(tx, ct)).FirstOrDefault(s => s.Id == sid);
            if (pol is null || !pol.AcceptsReturns) throw new RuleException("NO_RETURNS",
                (pol?.Name ?? "Le fournisseur") + " ne reprend pas les invendus. / " + (pol?.Name ?? "المورد") + " لا يسترجع المنتجات غير المباعة.", 409);
            // The named lock is taken before slips are read, so the open-slip lookup and the slip
            // numbering below both run while it is held.
            await tx.LockAsync("fresh-returns", ct);
            var rets = await tx.FreshReturnsAsync(ct);
            // A slip counts as open for this supplier only when its status is "attente" and its
            // date is today.
            var open = rets.FirstOrDefault(x => x.SupplierId == pol.Id && x.Status == "attente" && x.Date == today);
            if (open is null)
            {
                // Le bon naît de la première perte reprenable du jour.
                var n = await tx.FreshReturnLastNumberAsync(ct);
                // The slip number is the highest existing one plus one, padded to four digits:
                // after RF-0041 the next is RF-0042, even when an earlier slip was deleted.
                var bon = "RF-" + (n + 1).ToString("0000", CultureInfo.InvariantCulture);
                // A new slip starts at version 1 and is saved with 0 as the expected version.
                open = new FreshReturn(Guid.NewGuid(), bon, 1, today, pol.Id, "attente",
                    [new FreshReturnLine(p.Id, r.QuantityMilli)], 0);
                // With a cost of 250 and a quantity of 1500 thousandths, the value is Round(250 ×
                // 1500 / 1000) = 375.
                open = open with { ValueMinor = Rules.Round(p.CostMinor * r.QuantityMilli / 1000m) };
                await tx.SaveFreshReturnAsync(open, 0, ct);
            }
            else
            {
                // If the product already has a line, its quantity is increased; otherwise a new
                // line is appended. The slip value grows by this waste's own rounded amount, so
                // the total is a sum of amounts rounded one by one.
                var lines = open.Lines.Any(l => l.ProductId == p.Id)
                    ? open.Lines.Select(l => l.ProductId == p.Id ? l with { QuantityMilli = l.QuantityMilli + r.QuantityMilli } : l).ToArray()
                    : [.. open.Lines, new FreshReturnLine(p.Id, r.QuantityMilli)];
                // The new version is one higher, and the version that was read is passed as the
                // expected one.
                await tx.SaveFreshReturnAsync(open with { Lines = lines, Version = open.Version + 1,
                    ValueMinor = open.ValueMinor + Rules.Round(p.CostMinor * r.QuantityMilli / 1000m) }, open.Version, ct);
            }
            // This id is stored on the waste record, which is how CancelWasteAsync finds the slip
            // again.
            returnId = open.Id;
        }
        // Lots are consumed in the order set above. For 800 against lots of 500 (earliest expiry)
        // and 400, the loop takes 500 and then 300.
        var left = r.QuantityMilli;
        var takes = new List<LotTake>();
        foreach (var lot in lots)
        {
            if (left == 0) break;
            var take = Math.Min(left, lot.RemainingMilli); left -= take;
            // Each lot touched gets a lower remaining quantity, a higher version and a WriteOff
            // history event carrying the reason label.
            await tx.SaveLotAsync(lot with { RemainingMilli = lot.RemainingMilli - take, Version = lot.Version + 1,
                History = [.. lot.History, new HrEvent("WriteOff", scope.UserId, at, SupRules.ReasonLabel(r.Reason))] }, ct);
            // The lot movement has a negative quantity and uses the waste id as its source.
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, p.Id, r.Id,
                nameof(LotMovementKind.WriteOff), -take, at), ct);
            // The takes record which lots were used and how much, so a cancellation can give back
            // exactly those quantities.
            takes.Add(new LotTake(lot.Id, take));
        }
        // A single stock movement covers the full quantity, separate from the per-lot movements.
        await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), p.Id, r.Id, nameof(MovementKind.LotWriteOff), -r.QuantityMilli, at), ct);
        // The value uses the same cost formula as the slip. A blank note is stored as null; any
        // other note goes through Rules.Text with a 240 limit.
        var w = new FreshWaste(r.Id, today, p.Id, r.QuantityMilli, r.Reason, r.Returned,
            Rules.Round(p.CostMinor * r.QuantityMilli / 1000m), string.IsNullOrWhiteSpace(r.Note) ? null : Rules.Text(r.Note, "Commentaire", 240),
            returnId, takes, at);
        await tx.SaveFreshWasteAsync(w, ct);
        return w;
    }

    /// <summary>
    /// Single waste declaration: it wraps WasteCoreAsync and uses the waste id as the entity id.
    /// </summary>
    public Task<FreshWaste> DeclareWasteAsync(Scope scope, Guid commandId, DeclareWaste request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.waste", request, async tx =>
        {
            var w = await WasteCoreAsync(tx, scope, request, ct);
            return (w, w.Id);
        }, ct);

    /// <summary>Clôture du soir : reste en rayon → invendu, chaque ligne saisie passant par
    /// WasteCoreAsync.</summary>
    public Task<EntityResult> EveningUnsoldAsync(Scope scope, Guid commandId, EveningUnsold request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.unsold", request, async tx =>
        {
            await RequireSupBoAsync(tx, ct); await RequireLotsAsync(tx, ct);
            // A null list counts as empty. Lines with zero or negative quantities are dropped
            // here, whereas a single declaration rejects them.
            var lines = (request.Lines ?? []).Where(l => l.QuantityMilli > 0).ToArray();
            if (lines.Length == 0) throw new RuleException("NOTHING", "Aucun invendu saisi. / لم يدخل أي منتج غير مباع.", 422);
            // Lines are processed in product-id order. Each one is forced to the "invendu" reason
            // but keeps its other fields, such as Id, Returned and LotId.
            foreach (var l in lines.OrderBy(x => x.ProductId)) await WasteCoreAsync(tx, scope, l with { Reason = "invendu" }, ct);
            // The result carries the number of lines processed, with an empty id.
            return (new EntityResult(Guid.Empty, lines.Length), Guid.Empty);
        }, ct);

    /// <summary>Annule une perte du jour (erreur de saisie) : remet le stock en rayon, restitue le lot,
    /// retire la quantité du bon de retour lié.</summary>
    public Task<EntityResult> CancelWasteAsync(Scope scope, Guid commandId, CancelWaste request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.waste.cancelled", request, async tx =>
        {
            await RequireSupBoAsync(tx, ct);
            var w = await tx.FreshWasteOneAsync(request.Id, ct) ??
                throw new RuleException("NOT_FOUND", "Perte introuvable. / الخسارة غير موجودة.", 404);
            // Only waste dated today can be cancelled.
            if (w.Date != Today()) throw new RuleException("WASTE_CLOSED",
                "Seules les pertes du jour sont modifiables. / لا تعدل إلا خسائر اليوم.", 409);
            await tx.ProductAsync(w.ProductId, true, ct);
            var at = _timeProvider.GetUtcNow();
            // The slip is edited only if it still exists, and it must still be "attente".
            if (w.ReturnId is Guid rid && await tx.FreshReturnAsync(rid, true, ct) is { } ret)
            {
                if (ret.Status != "attente") throw new RuleException("RETURN_GIVEN",
                    "Le bon de retour est déjà remis au livreur. / سُلّم وصل الإرجاع للموزع مسبقا.", 409);
                // The waste quantity is subtracted from the product's line, and lines at zero or
                // below are dropped: a 1500 line minus a 1500 waste disappears. With no lines left
                // the slip is deleted; otherwise its value falls, with a floor of 0.
                var lines = ret.Lines.Select(l => l.ProductId == w.ProductId ? l with { QuantityMilli = l.QuantityMilli - w.QuantityMilli } : l)
                    .Where(l => l.QuantityMilli > 0).ToArray();
                if (lines.Length == 0) await tx.DeleteFreshReturnAsync(ret.Id, ret.Version, ct);
                else await tx.SaveFreshReturnAsync(ret with { Lines = lines, Version = ret.Version + 1,
                    ValueMinor = Math.Max(0, ret.ValueMinor - w.ValueMinor) }, ret.Version, ct);
            }
            // Each recorded take is given back to its lot, and a lot that can no longer be found
            // is skipped.
            foreach (var take in w.Takes)
            {
                if (await tx.LotAsync(take.LotId, ct) is not { } lot) continue;
                await tx.SaveLotAsync(lot with { RemainingMilli = lot.RemainingMilli + take.QuantityMilli, Version = lot.Version + 1,
                    History = [.. lot.History, new HrEvent("Update", scope.UserId, at, "Perte annulée")] }, ct);
                await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, w.ProductId, w.Id,
                    nameof(LotMovementKind.WriteOffCancel), take.QuantityMilli, at), ct);
            }
            // Shelf stock is restored with a Receipt movement for the full quantity, using a new
            // source id.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), w.ProductId, Guid.NewGuid(), nameof(MovementKind.Receipt),
                w.QuantityMilli, at), ct);
            // Deleting the record means a second cancel of the same waste gets a 404.
            await tx.DeleteFreshWasteAsync(w.Id, ct);
            return (new EntityResult(w.Id, 0), w.Id);
        }, ct);

    /// <summary>Bon de retour du jour pour un fournisseur : remplace l’ouvert du jour s’il existe,
    /// sinon en crée un nouveau.</summary>
    public Task<FreshReturn> SaveFreshReturnAsync(Scope scope, Guid commandId, SaveFreshReturn request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.return.saved", request, async tx =>
        {
            await RequireSupBoAsync(tx, ct);
            // Lines with zero or negative quantities are dropped, and an empty result is rejected.
            var lines = (request.Lines ?? []).Where(l => l.QuantityMilli > 0).ToArray();
            if (lines.Length == 0) throw new RuleException("NOTHING_RETURNED",
                "Rien à retourner : guillotinez la facture si c’est tout. / لا شيء يرجع: أنجز الفاتورة إن لم يكن هناك شيء.", 422);
            var resolved = new List<FreshReturnLine>();
            // Each product is mapped to its supplier. A product missing from this map gets the
            // default value and normally fails the WRONG_SUPPLIER check.
            var suppliers = (await SupProductsAsync(tx, true, ct, false)).ToDictionary(x => x.Id, x => x.SupplierId);
            var cost = new Dictionary<Guid, long>();
            foreach (var l in lines)
            {
                var p = await tx.ProductAsync(l.ProductId, true, ct) ??
                    throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                if (suppliers.GetValueOrDefault(p.Id) != request.SupplierId) throw new RuleException("WRONG_SUPPLIER",
                    p.Name + " n’est pas fourni par ce fournisseur. / " + p.Name + " لا يورده هذا المورد.", 422);
                Rules.Quantity(l.QuantityMilli);
                // Costs are kept per product for the slip value computed below.
                cost[p.Id] = p.CostMinor;
                resolved.Add(new FreshReturnLine(p.Id, l.QuantityMilli));
            }
            // The supplier's return policy is checked only after every line has been validated.
            var s = (await SupSuppliersAsync(tx, ct)).FirstOrDefault(x => x.Id == request.SupplierId);
            if (s is null || !s.AcceptsReturns) throw new RuleException("NO_RETURNS",
                (s?.Name ?? "Le fournisseur") + " ne reprend pas les invendus. / " + (s?.Name ?? "المورد") + " لا يسترجع المنتجات غير المباعة.", 409);
            await tx.LockAsync("fresh-returns", ct);
            var today = Today();
            var open = (await tx.FreshReturnsAsync(ct)).FirstOrDefault(x => x.SupplierId == request.SupplierId && x.Status == "attente" && x.Date == today);
            // The value of a slip is the sum of cost times quantity in thousandths over the
            // submitted lines, rounded once.
            var value = Rules.Round(lines.Sum(x => cost[x.ProductId] * x.QuantityMilli / 1000m));
            if (open is not null)
            {
                // An open slip for today has its lines replaced wholesale by this request, not
                // merged, and takes the value of the new lines.
                await tx.SaveFreshReturnAsync(open with { Lines = resolved, Version = open.Version + 1, ValueMinor = value }, open.Version, ct);
                return (open with { Lines = resolved, Version = open.Version + 1, ValueMinor = value }, open.Id);
            }
            // A new slip takes request.Id as its id and the next RF number after the highest
            // existing one.
            var n = await tx.FreshReturnLastNumberAsync(ct);
            var ret = new FreshReturn(request.Id, "RF-" + (n + 1).ToString("0000", CultureInfo.InvariantCulture),
                1, today, request.SupplierId, "attente", resolved, value);
            await tx.SaveFreshReturnAsync(ret, 0, ct);
            return (ret, ret.Id);
        }, ct);

    /// <summary>Remet le bon au livreur, acte l’avoir, ou le supprime (refusé pour un bon né des pertes
    /// du jour : annulez d’abord ces pertes).</summary>
    public Task<FreshReturn> FreshReturnActionAsync(Scope scope, Guid commandId, FreshReturnAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId, "fresh.return." + request?.Action, request, async tx =>
        {
            await RequireSupBoAsync(tx, ct);
            var cur = await tx.FreshReturnAsync(request.Id, true, ct) ??
                throw new RuleException("NOT_FOUND", "Bon de retour introuvable. / وصل الإرجاع غير موجود.", 404);
            // Every action needs the version the caller saw.
            if (cur.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Ce bon de retour a été modifié entre-temps. Rechargez la page. / عدل وصل الإرجاع هذا في الأثناء. أعد تحميل الصفحة.", 409);
            // The allowed moves are: given turns "attente" into "repris", credit turns "repris"
            // into "avoir", and delete works only on "attente". A credit must be positive and at
            // most ValueMinor × 3 / 2 + 100, so a 2000 slip allows up to 3100. Delete is refused
            // while any waste from that date points to the slip.
            var next = request.Action switch
            {
                "given" => cur.Status == "attente"
                    ? cur with { Status = "repris", Version = cur.Version + 1 }
                    : throw new RuleException("RETURN_STATE", "Bon déjà remis. / الوصل مسلم مسبقا.", 409),
                "credit" => cur.Status != "repris"
                    ? throw new RuleException("RETURN_STATE", "Remettez d’abord le bon au livreur. / سلّم الوصل للموزع أولا.", 409)
                    : request.CreditMinor is > 0 and var cr && cr <= cur.ValueMinor * 3 / 2 + 100
                        ? cur with { Status = "avoir", CreditMinor = cr, Version = cur.Version + 1 }
                        : throw new RuleException("INVALID_CREDIT", "Montant de l’avoir invalide. / مبلغ الإشعار الدائن غير صالح.", 422),
                "delete" => cur.Status != "attente"
                        ? throw new RuleException("RETURN_STATE", "Bon déjà remis : suppression impossible. / الوصل مسلم مسبقا: لا يمكن الحذف.", 409)
                        : (await tx.FreshWasteAsync(cur.Date, ct)).Any(w => w.ReturnId == cur.Id)
                            ? throw new RuleException("RETURN_LINKED",
                                "Ce bon vient des pertes du jour : annulez les pertes concernées. / هذا الوصل ناتج عن خسائر اليوم: ألغ الخسائر المعنية.", 409)
                            : null,
                _ => throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422),
            };
            // Delete returns the slip as it was before deletion.
            if (request.Action == "delete")
            {
                await tx.DeleteFreshReturnAsync(cur.Id, cur.Version, ct);
                return (cur, cur.Id);
            }
            // For the other actions, the new state is saved with the version that was read as the
            // expected one.
            await tx.SaveFreshReturnAsync(next!, cur.Version, ct);
            return (next!, next!.Id);
        }, ct);
}
