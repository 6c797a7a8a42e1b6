/*
 * These `Commerce` operations cover price-change actions, shelf-label cleanup, per-product
 * regulated price ceilings, supplier policy and fresh-produce lots. Each write runs through
 * `ExecuteAsync` with a permission, the caller's command id and an event name, and its lambda
 * returns the result paired with the affected entity id. Most writes first call
 * `RequireSupBoAsync`, and the lot operations also call `RequireLotsAsync`. Lot metadata (markdown
 * percentage and reception date) is stored as JSON in the "lot" sup flags. Receiving a lot writes
 * that metadata, editing a lot rewrites it, and `SupFraisAsync` reads it back through
 * `LotMetaAsync` on a read-only transaction.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Applique, annule ou rétablit un changement de prix, ou retire l'annulé de l'historique (avec version).</summary>
    public Task<PriceChange> PriceChangeActionAsync(
        Scope scope, Guid commandId, PriceChangeAction request, CancellationToken ct = default)
    {
        // The requested action is appended to the event name, so each action is recorded under its
        // own name, for example "price-change.revert".
        return ExecuteAsync<PriceChange>(
            scope, Permission.PrixEdit, commandId, "price-change." + request?.Action, request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                var today = Today();
                // The change is loaded once, and a missing id ends the command with a 404 before
                // any action logic runs.
                var cur = await tx.PriceChangeAsync(request.Id, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Changement de prix introuvable. / تغيير السعر غير موجود.", 404);
                // Optimistic concurrency: the client sends the version it displayed, and any
                // difference, higher or lower, is rejected with 409 before the status is even
                // checked.
                if (cur.Version != request.ExpectedVersion)
                    throw new RuleException("VERSION_CONFLICT",
                        "Ce changement de prix a été modifié entre-temps. Rechargez la page. / عدل تغيير السعر هذا في الأثناء. أعد تحميل الصفحة.", 409);
                // The actions form a small state machine: "now" moves planifie to applique,
                // "cancel" moves planifie to annule, "purge" deletes an annule change, and
                // "revert" creates a new applied change from an applique one.
                switch (request.Action)
                {
                    case "now":
                    {
                        if (cur.Status != "planifie")
                            throw new RuleException("PRICE_CHANGE_CLOSED",
                                "Seul un changement planifié s’applique. / لا يطبق إلا تغيير مبرمج.", 409);
                        // The effective pricing mode is read here so that `ApplyLinesAsync` is
                        // told whether the mode is "final".
                        var pricing = await EffectivePricingAsync(tx, ct);
                        await ApplyLinesAsync(tx, cur, today, true, ct, pricing.Mode == "final");
                        // An early application takes today as its effective date, whatever date
                        // was planned, and stamps the application time.
                        var applied = cur with
                        {
                            Status = "applique", EffectiveDate = today,
                            AppliedAt = _timeProvider.GetUtcNow(), Version = cur.Version + 1
                        };
                        // The record is saved with the incremented version, and the version that
                        // was read is passed alongside it.
                        await tx.SavePriceChangeAsync(applied, cur.Version, ct);
                        return (applied, applied.Id);
                    }
                    case "cancel":
                    {
                        if (cur.Status != "planifie")
                            throw new RuleException("PRICE_CHANGE_CLOSED",
                                "Seul un changement planifié s’annule. / لا يلغى إلا تغيير مبرمج.", 409);
                        var changed = cur with { Status = "annule", Version = cur.Version + 1 };
                        await tx.SavePriceChangeAsync(changed, cur.Version, ct);
                        return (changed, changed.Id);
                    }
                    case "purge":
                    {
                        // Retrait de l'historique d'un changement annulé.
                        if (cur.Status != "annule")
                            throw new RuleException("PRICE_CHANGE_CLOSED",
                                "Seul un changement annulé se retire de l’historique. / لا يحذف من السجل إلا تغيير ملغى.", 409);
                        // Purging removes the record itself, and the returned value is the last
                        // state it had before deletion.
                        await tx.DeletePriceChangeAsync(cur.Id, cur.Version, ct);
                        return (cur, cur.Id);
                    }
                    case "revert":
                    {
                        if (cur.Status != "applique")
                            throw new RuleException("PRICE_CHANGE_CLOSED",
                                "Seul un changement appliqué se rétablit. / لا يسترجع إلا تغيير مطبق.", 409);
                        // The revert collects only the lines whose prices still hold the values
                        // this change set; anything edited since is left alone.
                        var lines = new List<PriceChangeLine>();
                                // The pricing mode is read once for all lines and decides how
                                // `SupHt` and `ExtraBelow` judge the old prices.
                                var pricing = await EffectivePricingAsync(tx, ct);
                                var finR = pricing.Mode == "final";
                        foreach (var l in cur.Lines)
                        {
                            var p = await tx.ProductAsync(l.ProductId, false, ct);
                            // Products that no longer exist are skipped silently.
                            if (p == null) continue;
                            // The article price goes back only if it still equals `NewMinor` and
                            // either no cost is recorded or the old price, after `SupHt`, is above
                            // cost. For example, with the price still 1000 equal to `NewMinor` and
                            // a cost of 0, it reverts unconditionally.
                            var articleBack = p.PriceMinor == l.NewMinor && (p.CostMinor <= 0 || SupHt(l.OldMinor, p.TaxBps, finR) > p.CostMinor);
                            // Extras follow the same rule through `ExtraCurrent` and `ExtraBelow`,
                            // and each kept extra has its new and old values swapped so the revert
                            // line reads current to old.
                            var extrasBack = (l.Extras ?? [])
                                .Where(e => { var cur = ExtraCurrent(p, e); return cur == e.NewMinor && !ExtraBelow(p, e, e.OldMinor, finR); })
                                .Select(e => new PriceChangeExtra(e.Kind, e.Name, e.NewMinor, e.OldMinor)).ToArray();
                            // When the article price reverts, the line goes `NewMinor` to
                            // `OldMinor`. When only extras revert, the line carries the current
                            // price as both old and new, so the article price itself does not
                            // move.
                            if (articleBack)
                                lines.Add(new PriceChangeLine(l.ProductId, l.NewMinor, l.OldMinor, extrasBack.Length > 0 ? extrasBack : null));
                            else if (extrasBack.Length > 0)
                                lines.Add(new PriceChangeLine(l.ProductId, p.PriceMinor, p.PriceMinor, extrasBack));
                        }
                        // If every line has been edited since the change was applied, nothing is
                        // created and a 409 is returned.
                        if (lines.Count == 0)
                            throw new RuleException("NOTHING_TO_REVERT",
                                "Prix déjà modifiés depuis — rien à rétablir. / الأسعار عدلت منذ ذلك — لا شيء للاسترجاع.", 409);
                        // The table lock is taken before reading the numbers, so two concurrent
                        // reverts cannot compute the same next CP-number; the highest-number-plus-one
                        // numbering relies on this lock.
                        await tx.LockAsync("price-changes", ct);
                        var id = Guid.NewGuid();
                        // The next number is the highest existing one plus one, formatted with at
                        // least four digits. For example, a last number of 41 gives "CP-0042", and
                        // 12345 stays "CP-12345".
                        var nextNumber = (await tx.PriceChangeLastNumberAsync(ct)) + 1;
                        // The revert starts at version 1, is already applique and effective today,
                        // and carries the source change's id as its last argument. The source
                        // change keeps its applique status.
                        var revert = new PriceChange(
                            id, $"CP-{nextNumber:0000}", 1, today, _timeProvider.GetUtcNow(),
                            "Rétablissement de " + cur.Number, "retour aux anciens prix",
                            "applique",
                            await WhoAsync(tx, scope, ct), lines,
                            _timeProvider.GetUtcNow(), cur.Id);
                        // Unlike the "now" path, this call passes false for both flags.
                        await ApplyLinesAsync(tx, revert, today, false, ct, false);
                        // Expected version 0 marks the save as a new record.
                        await tx.SavePriceChangeAsync(revert, 0, ct);
                        return (revert, revert.Id);
                    }
                    default:
                        // Unknown actions fail with 422, but only after the change has been found
                        // and its version matched.
                        throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
                }
            }, ct);
    }

    /// <summary>
    /// All saving work is handed to a `ShelfLabelSave` instance initialised with the request and
    /// the cancellation token.
    /// </summary>
    public Task<ShelfLabel> SaveShelfLabelAsync(
        Scope scope, Guid commandId, SaveShelfLabel request, CancellationToken ct = default) =>
        ExecuteAsync<ShelfLabel>(scope, Permission.PrixEdit, commandId, "shelf-label.saved", request,
            tx => new ShelfLabelSave { ct = ct, request = request }.SaveAsync(tx), ct);

    /// <summary>Retire les étiquettes des articles cochés (toutes si vide).</summary>
    public Task<EntityResult> ClearShelfLabelsAsync(
        Scope scope, Guid commandId, IReadOnlyList<Guid> request, CancellationToken ct = default) =>
        ExecuteAsync<EntityResult>(scope, Permission.PrixEdit, commandId, "shelf-labels.cleared", request ?? [],
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                // An empty or null selection is passed on as null, which removes every label. The
                // deleted count travels in the result, which carries `Guid.Empty` as its id.
                var n = await tx.DeleteShelfLabelsAsync(request is { Count: > 0 } ? request : null, ct);
                return (new EntityResult(Guid.Empty, n), Guid.Empty);
            }, ct);

    /// <summary>Réglementation par article : plafond (TTC, centimes). Créer, relever ou retirer le plafond demande le droit « fiscalité »
    /// et un motif officiel tracé.</summary>
    public Task<SupProductFlag> SaveSupProductFlagAsync(
        Scope scope, Guid commandId, SaveSupProductFlag request, CancellationToken ct = default) =>
        ExecuteAsync<SupProductFlag>(scope, Permission.PrixEdit, commandId, "sup.product.flag", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                // Loaded with false as the second argument, unlike the true used when receiving a
                // lot.
                var prod = await tx.ProductAsync(request.ProductId, false, ct)
                    ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                long? ceiling = null;
                var mode = (await tx.PosPricingAsync(ct)).Mode;
                // The previously stored flag, if any, gives `oldEff`. That is the ceiling
                // currently in force, computed by `RegulatedPriceRules.Ceiling`, or null when the
                // product is not regulated.
                var old = (await RegFlagsAsync(tx, ct)).GetValueOrDefault(prod.Id);
                var oldEff = old is { Regulated: true } ? (long?)RegulatedPriceRules.Ceiling(old, prod, mode) : null;
                if (request.Regulated)
                {
                    // Ceiling fallback order: the requested value, then the stored ceiling, then
                    // the catalogue TTC price for the current POS pricing mode.
                    var requested = request.CeilingMinor ?? old?.CeilingMinor ?? RegulatedPriceRules.CatalogueTtc(prod, mode);
                    ceiling = requested;
                    // After the general money check, zero and negative ceilings are rejected
                    // explicitly.
                    Rules.Money(ceiling.Value);
                    if (ceiling is <= 0)
                        throw new RuleException("INVALID_MONEY",
                            "Prix plafond : montant positif requis. / السعر الأقصى: يجب إدخال مبلغ موجب.", 422);
                    // Catalogue d'abord : une réglementation (ou relèvement) pas encore déclarée à l'État ne se trace jamais.
                    RegulatedPriceRules.CheckCatalogue(prod, ceiling.Value, mode);
                }
                // For an unregulated request, `eff` stays null, so switching regulation off counts
                // as a change whenever a ceiling was in force.
                var eff = ceiling;
                // When the effective ceiling is unchanged, there is no audit entry and no reason
                // is needed.
                if (oldEff != eff)
                {
                    // Création, relèvement du plafond effectif ou bascule hors réglementation : motif officiel + droit fiscalité.
                    var tightened = oldEff is null || eff is null || eff > oldEff;
                    var reason = (request.Reason ?? "").Trim();
                    var strict = tightened;
                    if (strict)
                    {
                        if (!scope.Can(Permission.FiscalManage))
                            throw new RuleException("FORBIDDEN",
                                "Créer, relever ou retirer un prix plafond réglementé est réservé au droit « Fiscalité ». / تحديد السعر الأقصى أو رفعه أو حذفه من صلاحية « الجباية ».", 403)
                            {
                                Details = new { MissingPermission = "ManageFiscal" }
                            };
                        // The length is measured after trimming, so padding spaces do not count
                        // towards the five characters.
                        if (reason.Length < 5)
                            throw new RuleException("CEILING_REASON",
                                "Prix plafond réglementé : indiquez le motif (texte officiel, arrêté…), 5 caractères au moins. / اذكر سبب تغيير السعر الأقصى.", 422);
                    }
                    // An optional reason given on a non-strict change is still length-checked,
                    // capped at 240 characters.
                    if (reason.Length > 0) Rules.Text(reason, "Motif", 240);
                    // The audit text records old and new ceilings, with "aucun" standing for none.
                    // For example: "regulated.ceiling:500->550 | arrêté ...".
                    await tx.AuditAsync("regulated.ceiling:" + (oldEff?.ToString() ?? "aucun")
                        + "->" + (ceiling?.ToString() ?? "aucun") + (reason.Length > 0 ? " | " + reason : ""), prod.Id, ct);
                }
                // A non-regulated flag is stored with a null ceiling, whatever ceiling the request
                // carried.
                var flag = new SupProductFlag(request.ProductId, request.Regulated, ceiling);
                // The flag is kept as JSON under the "product" flag type, keyed by product id.
                await tx.SaveSupFlagAsync("product", flag.ProductId, JsonSerializer.Serialize(flag, Wire.Json), ct);
                return (flag, flag.ProductId);
            }, ct);

    /// <summary>Politique fournisseur (produits frais) ; Commerce.TradeDocClosures's SupplierPolicySave does the work on Core's request.</summary>
    public Task<SupSupplierPolicy> SaveSupSupplierPolicyAsync(
        Scope scope, Guid commandId, SaveSupSupplierPolicy request, CancellationToken ct = default) =>
        ExecuteAsync<SupSupplierPolicy>(scope, Permission.FinanceEdit, commandId, "sup.supplier.policy", request,
            tx => new SupplierPolicySave { ct = ct, request = request }.SaveAsync(tx), ct);

    /// <summary>Méta lots : infos opérationnelles, KV flagType=lot.</summary>
    private static async Task<Dictionary<Guid, LotMeta>> LotMetaAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // `ToDictionary` throws if two stored entries share a `LotId`.
        return (await tx.SupFlagsAsync("lot", ct))
            .Select(x => JsonSerializer.Deserialize<LotMeta>(x.Json, Wire.Json)!)
            .ToDictionary(x => x.LotId);
    }

    public async Task<SupFraisData> SupFraisAsync(Scope scope, CancellationToken ct = default)
    {
        // The permission is demanded before any transaction is opened.
        scope.Demand(Permission.PrixView);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var today = Today();
        // If either feature is not ready, an empty payload with the ready flag set to false is
        // returned instead of an error.
        if (!await tx.SupBoReadyAsync(ct) || !await tx.LotsReadyAsync(ct))
            return new SupFraisData(false, today, [], [], [], [], [], false);
        // Users without finance read access get costs and values blanked; `costs` is also passed
        // to `SupProductsAsync` and returned in the payload.
        var costs = scope.Can(Permission.FinanceRead);
        var meta = await LotMetaAsync(tx, ct);
        var products = await SupProductsAsync(tx, costs, ct, false);
        var fresh = products.Where(p => p.Fresh).Select(p => p.Id).ToHashSet();
        // Only lots of fresh products are kept, and of those only the ones with stock left or
        // created within the last 30 days.
        var lots = (await tx.LotsAsync(null, ct))
            .Where(l => fresh.Contains(l.ProductId) && (l.RemainingMilli > 0 || l.CreatedAt > _timeProvider.GetUtcNow().AddDays(-30)))
            .Select(l =>
            {
                // A lot without metadata gets its reception date from `CreatedAt` shifted to
                // UTC+1, and a markdown of 0.
                meta.TryGetValue(l.Id, out var m);
                return new FreshLot(l.Id, l.ProductId, l.Number, l.ExpiryDate,
                    m?.ReceivedOn ?? DateOnly.FromDateTime(l.CreatedAt.ToOffset(TimeSpan.FromHours(1)).DateTime),
                    l.RemainingMilli, m?.MarkdownPct ?? 0, l.Version);
            }).ToArray();
        // Waste covers the last 30 days counted from today.
        var waste = await tx.FreshWasteAsync(today.AddDays(-30), ct);
        // Values are zeroed rather than the rows removed, so quantities stay visible.
        if (!costs) waste = waste.Select(w => w with { ValueMinor = 0 }).ToArray();
        var returns = await tx.FreshReturnsAsync(ct);
        if (!costs) returns = returns.Select(r => r with { ValueMinor = 0 }).ToArray();
        return new SupFraisData(true, today, products, await SupSuppliersAsync(tx, ct), lots, waste, returns, costs);
    }

    public Task<FreshLot> ReceiveFreshLotAsync(
        Scope scope, Guid commandId, ReceiveFreshLot request, CancellationToken ct = default) =>
        ExecuteAsync<FreshLot>(scope, Permission.StockEdit, commandId, "fresh.lot.received", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                await RequireLotsAsync(tx, ct);
                var today = Today();
                // The client-chosen `Id` becomes the lot id and the stock movement reference, so
                // it must be non-empty.
                if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
                var p = await tx.ProductAsync(request.ProductId, true, ct)
                    ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                // Receiving requires lot tracking to be enabled on the product.
                if (!await tx.LotTrackedAsync(p.Id, ct))
                    throw new RuleException("LOT_TRACKING_OFF",
                        "Article non suivi par lots (produit frais) : activez le suivi dans sa fiche. / المادة غير متابعة بالحصص (منتج طازج): فعّل المتابعة في بطاقتها.", 409);
                // A reception dated today is accepted, and an expiry equal to the reception date
                // is accepted too.
                if (request.ReceivedOn > today) throw new RuleException("INVALID_DATE", "Réception dans le futur. / الاستلام في المستقبل.", 422);
                if (request.ExpiryDate < request.ReceivedOn)
                    throw new RuleException("INVALID_DLC", "La DLC précède la réception. / تاريخ انتهاء الصلاحية يسبق الاستلام.", 422);
                if (request.QuantityMilli <= 0) throw new RuleException("INVALID_QUANTITY", "Quantité reçue > 0. / الكمية المستلمة أكبر من 0.", 422);
                // `Rules.Quantity` validates the quantity after the explicit positivity check.
                Rules.Quantity(request.QuantityMilli);
                var number = SupRules.LotNumber(request.Number);
                var pct = SupRules.Pct(request.MarkdownPct);
                // Lot numbers are unique per product, and the comparison uses the number
                // normalised by `SupRules.LotNumber`.
                if ((await tx.LotsAsync(p.Id, ct)).Any(l => l.Number == number))
                    throw new RuleException("DUPLICATE_LOT", "Ce lot existe déjà pour ce produit. / هذه الحصة موجودة مسبقا لهذا المنتج.", 409);
                var at = _timeProvider.GetUtcNow();
                // The stock receipt is recorded before the lot itself, using the lot id as its
                // reference.
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), p.Id, request.Id, "Receipt",
                    request.QuantityMilli, at), ct);
                // A new lot starts with its remaining quantity equal to the received quantity, at
                // version 1, with a single "Assign" history event.
                var lot = new Lot(request.Id, p.Id, number, request.ExpiryDate, request.QuantityMilli, request.QuantityMilli,
                    "Réception produit frais", at, scope.UserId, 1, [new HrEvent("Assign", scope.UserId, at, null)]);
                await tx.SaveLotAsync(lot, ct);
                await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, p.Id, lot.Id, "Assign",
                    request.QuantityMilli, at), ct);
                // The markdown and reception date live only in this metadata, not on the `Lot`
                // record.
                await tx.SaveSupFlagAsync("lot", lot.Id, JsonSerializer.Serialize(new LotMeta(lot.Id, pct, request.ReceivedOn), Wire.Json), ct);
                return (new FreshLot(lot.Id, p.Id, number, request.ExpiryDate, request.ReceivedOn, request.QuantityMilli, pct, 1), lot.Id);
            }, ct);

    public Task<FreshLot> EditFreshLotAsync(
        Scope scope, Guid commandId, EditFreshLot request, CancellationToken ct = default) =>
        ExecuteAsync<FreshLot>(scope, Permission.StockEdit, commandId, "fresh.lot.edited", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);
                await RequireLotsAsync(tx, ct);
                // The first read only locates the product id so the product can be locked first.
                var lot = await tx.LotAsync(request.Id, ct)
                    ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
                await tx.ProductAsync(lot.ProductId, true, ct);          // verrou produit avant le verrou lot (ordre canonique)
                // The lot is read again after the product call, so the version check sees its
                // state after that ordering step.
                lot = await tx.LotAsync(request.Id, ct)!;
                if (lot!.Version != request.ExpectedVersion)
                    throw new RuleException("VERSION_CONFLICT", "Le lot a changé entre-temps. Rechargez la page. / تغيرت الحصة في الأثناء. أعد تحميل الصفحة.", 409);
                var number = SupRules.LotNumber(request.Number);
                var pct = SupRules.Pct(request.MarkdownPct);
                // The duplicate check runs only when the number changes, so keeping the same
                // number never conflicts with itself.
                if (number != lot.Number && (await tx.LotsAsync(lot.ProductId, ct)).Any(l => l.Number == number))
                    throw new RuleException("DUPLICATE_LOT", "Ce lot existe déjà pour ce produit. / هذه الحصة موجودة مسبقا لهذا المنتج.", 409);
                var meta = await LotMetaAsync(tx, ct);
                meta.TryGetValue(lot.Id, out var old);
                var at = _timeProvider.GetUtcNow();
                // The remaining quantity is untouched; only the number, the expiry date, the
                // version and an appended history entry change.
                var next = lot with
                {
                    Number = number,
                    ExpiryDate = request.ExpiryDate,
                    Version = lot.Version + 1,
                    History = lot.History.Append(new HrEvent("Update", scope.UserId, at, "Lot frais modifié")).ToArray()
                };
                await tx.SaveLotAsync(next, ct);
                // The metadata is rewritten with the new markdown while keeping the stored
                // reception date, which is null if the lot had no metadata.
                await tx.SaveSupFlagAsync("lot", lot.Id, JsonSerializer.Serialize(new LotMeta(lot.Id, pct, old?.ReceivedOn), Wire.Json), ct);
                // A markdown label is produced only when the percentage actually changed, with a
                // missing previous value counted as 0.
                if (pct != (old?.MarkdownPct ?? 0))
                    await MarkdownLabelAsync(tx, next, pct, ct);
                return (new FreshLot(lot.Id, lot.ProductId, number, request.ExpiryDate, old?.ReceivedOn,
                    lot.RemainingMilli, pct, next.Version), lot.Id);
            }, ct);
}
