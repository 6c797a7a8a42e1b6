/*
 * Validates a point-of-sale checkout or return against the business model links, then applies its
 * stock changes to one warehouse around a separate native stock movement, with the shared
 * HaPosContext carrying the state between steps. HaPosPrepareCheckoutAsync, or
 * HaPosPrepareExistingStockAsync when a State already exists, fills ha.Origin and sets Prepared.
 * HaPosBeforeNativeStockAsync then turns per-product deltas into pending effects and writes
 * warehouse decreases. After the native movement, HaPosAfterNativeStockAsync checks each total and
 * revision, writes increases and moves the effects into Effects. The Prepared, StockStarted and
 * StockFinished flags make the steps run in that order, each once.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Maps each chosen return line to its origin line's product and converts whole pieces to
    /// milli-units, so 3 pieces becomes 3000. The result is sorted by ProductId.
    /// </summary>
    private static IReadOnlyList<DeliveryQuantity> HaPosNativeReturnLines(HaPosContext context, IReadOnlyList<HaPosReturnLine> lines)
    {
        // Accepts 1 to 100 lines with distinct sale line ids and quantities from 1 to 1,000,000,
        // and needs an existing Origin.
        HaPosRequire(
            context.Origin is not null && lines is not null && lines.Count is > 0 and <= 100 &&
            lines.All(x => x is not null && x.SaleLineId != Guid.Empty && x.Quantity > 0 && x.Quantity <= 1_000_000) &&
            lines.Select(x => x.SaleLineId).Distinct().Count() == lines.Count,
            "Choisissez des lignes distinctes et des quantités entières.",
            "اختر أسطرا مختلفة وكميات صحيحة.",
            "HA_POS_INVALID",
            422);
        var result = new List<DeliveryQuantity>();
        foreach (var line in lines)
        {
            // A line id missing from the ticket is reported as HA_POS_STALE (409), not as invalid
            // input; SingleOrDefault throws if the origin holds the id twice.
            var origin = context.Origin!.Lines.SingleOrDefault(x => x.LineId == line.SaleLineId);
            HaPosRequire(
                origin is not null,
                "Une ligne n'appartient pas à ce ticket.",
                "أحد الأسطر لا ينتمي إلى هذه التذكرة.",
                "HA_POS_STALE",
                409);
            // The largest accepted quantity gives 1,000,000 × 1000 = 1,000,000,000, which fits in
            // a long; checked turns any overflow into an exception.
            result.Add(new DeliveryQuantity(origin!.ProductId, checked(line.Quantity * 1000L)));
        }
        // Two sale lines resolving to the same product would merge into one stock movement, so
        // they are refused.
        HaPosRequire(
            result.Select(x => x.ProductId).Distinct().Count() == result.Count,
            "Plusieurs lignes désignent le même article.",
            "تشير عدة أسطر إلى المادة نفسها.",
            "HA_POS_INVALID",
            422);
        return result.OrderBy(x => x.ProductId).ToArray();
    }
    /// <summary>
    /// Builds ha.Origin for a new checkout by checking the request against the draft, the link
    /// configuration version, each model document version and the resolved selections. It then maps
    /// every request line to exactly one physical product.
    /// </summary>
    private async Task HaPosPrepareCheckoutAsync(IUnitOfWork tx, Scope scope, Draft draft, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        // Runs once per context, and only for a fresh checkout with no State yet.
        HaPosCheck(!ha.Prepared && ha.State is null && ha.CheckoutRequest is not null);
        if (ha.Local is not null)
            await tx.LockAsync("stock-override-settings", ct);
        var q = ha.CheckoutRequest!;
        // The draft version must still be the one the request saw, which acts as an optimistic
        // concurrency check.
        HaPosCheck(q.Checkout.DraftId == draft.Id && q.Checkout.ExpectedVersion == draft.Version && draft.Status == "Draft");
        var config = await HaLinksReadAsync(tx, true, ct);
        HaPosRequire(config.Item1 == q.ExpectedConfigurationVersion, "Les correspondances ont changé. Rechargez-les.", "تغيرت المطابقات. أعد تحميلها.", "VERSION_CONFLICT", 409);
        // The distinct model ids in the lines must equal the request's model list, so a model
        // listed twice, or with no line, fails the comparison.
        HaPosRequire(q.Lines.Select(x => x.ModelDocumentId).Distinct().OrderBy(x => x).SequenceEqual(q.Models.Select(x => x.DocumentId).OrderBy(x => x)),
            "Le relevé doit couvrir exactement les modèles du panier.", "يجب أن يشمل الكشف موديلات السلة بالضبط.", "HA_POS_INVALID", 422);
        var links = new List<HabillementStockLink>();
        // Reading the models in DocumentId order fixes the order of links, so links[0] belongs to
        // the smallest model id.
        foreach (var model in q.Models.OrderBy(x => x.DocumentId))
        {
            var document = await HaTransferDocumentAsync(tx, "ha.models", model.DocumentId, false, ct);
            HaPosRequire(document is not null && document.Version == model.Version,
                "Un modèle métier a changé. Rechargez-le.", "تغير موديل نشاط. أعد تحميله.", "VERSION_CONFLICT", 409);
            // Exactly one link must match this model and shop. It must be in Observation mode, and
            // every one of its cells must name a product.
            var matches = config.Item2.Links.Select(x => x.Link)
                .Where(x => x.Selection is not null && x.Selection.HaModelDocumentId == model.DocumentId && x.Selection.HaShopDocumentId == q.ShopDocumentId).ToArray();
            HaPosRequire(matches.Length == 1 && matches[0].Mode == "Observation" && matches[0].Selection.CellLinks is not null &&
                matches[0].Selection.CellLinks.All(x => x is not null && x.ProductId != Guid.Empty),
                "Une variante n'a pas de correspondance unique pour cette boutique.", "أحد المتغيرات ليست له مطابقة وحيدة لهذا المحل.", "HA_POS_INCOMPATIBLE", 409);
            links.Add(matches[0]);
        }
        await HaTransferDocumentAsync(tx, "ha.shops", q.ShopDocumentId, false, ct);
        await HaTransferDocumentAsync(tx, "ha.grids", SingleId, false, ct);
        // The warehouse is taken from the first link, then every other link must name the same
        // one, and it must not be reserved.
        var warehouse = links[0].Selection.WarehouseId;
        HaPosRequire(!HaTransferReserved(warehouse) && links.All(x => x.Selection.WarehouseId == warehouse), "Le panier doit viser un dépôt unique et disponible.", "يجب أن تخص السلة مستودعا وحيدا ومتاحا.", "HA_POS_INCOMPATIBLE", 409);
        // The stock-settings then warehouses lock order is the same as in
        // HaPosPrepareExistingStockAsync.
        await tx.LockAsync("stock-settings", ct);
        await tx.LockAsync("warehouses", ct);
        await RequireWarehousesAsync(tx, ct);
        await ActiveWarehouseAsync(tx, warehouse, "Dépôt de la boutique", ct);
        // Each distinct variant model is read in sorted order; a missing one ends the call with
        // HA_POS_INCOMPATIBLE.
        foreach (var variant in links.Select(x => x.Selection.VariantModelId).Distinct().OrderBy(x => x))
            _ = await tx.ProductModelAsync(variant, true, ct) ?? throw HaPosError("HA_POS_INCOMPATIBLE", "Un modèle central est absent.", "أحد الموديلات المركزية مفقود.", 409);
        // Keeps the warehouse code from the last link read; all links share one warehouse id.
        var snapshot = "";
        foreach (var link in links)
        {
            var selection = await HaSelectionAsync(tx, link.Selection, false, ct);
            // The live dimensions signature, model key and shop key must equal those recorded on
            // the link, otherwise the link is stale.
            HaPosRequire(selection.Signature == link.HaDimensionsSignature && selection.ModelKey == link.HaModelKey && selection.ShopKey == link.HaShopKey,
                "Les identités ou dimensions ont changé. Revérifiez les correspondances.", "تغيرت الهويات أو الأبعاد. تحقق من المطابقات مجددا.", "HA_POS_STALE", 409);
            await HaUniqueKeyAsync(tx, "ha.models", selection.Model.Id, selection.ModelKey, ct);
            await HaUniqueKeyAsync(tx, "ha.shops", selection.Shop.Id, selection.ShopKey, ct);
            snapshot = selection.WarehouseCode;
        }
        var origins = new List<HaPosOriginLine>();
        foreach (var line in q.Lines)
        {
            // Single holds because each model has exactly one link and every line's model is in
            // the model list.
            var link = links.Single(x => x.Selection.HaModelDocumentId == line.ModelDocumentId);
            // A line resolves only through a cell with the same color index and size, and there
            // must be exactly one such cell.
            var cells = link.Selection.CellLinks.Where(x => x.HaColorIndex == line.ColorIndex && x.HaSize == line.Size).ToArray();
            HaPosRequire(cells.Length == 1, "Une ligne n'a pas de taille et couleur explicites.", "أحد الأسطر ليست له مطابقة صريحة للمقاس واللون.", "HA_POS_INCOMPATIBLE", 409);
            origins.Add(new HaPosOriginLine(line.LineId, line.ModelDocumentId, link.HaModelKey, line.ColorIndex, line.Size, cells[0].ProductId, line.Quantity));
        }
        // One origin line per product is what the Count == 1 check in HaPosBeforeNativeStockAsync
        // depends on.
        HaPosRequire(origins.Select(x => x.ProductId).Distinct().Count() == origins.Count, "Chaque variante physique doit correspondre à une seule ligne métier.", "يجب أن يقابل كل متغير مادي سطر نشاط واحد.", "HA_POS_INVALID", 422);
        ha.Origin = new HaPosOrigin(ha.CommandId, draft.Id, draft.Version, q.ShopDocumentId, links[0].HaShopKey, warehouse, snapshot, config.Item1,
            links.OrderBy(x => x.Id).ToArray(), q.Models.OrderBy(x => x.DocumentId).ToArray(), origins);
        ha.Prepared = true;
    }
    /// <summary>
    /// Checks that the posted sale matches the prepared origin, then removes its tracked quantities
    /// from stock. Every stock-tracked line must be a positive whole number of pieces equal to some
    /// origin line, so an origin quantity of 2 needs a sale line of 2000 milli.
    /// </summary>
    private async Task HaPosBeforeCheckoutStockAsync(IUnitOfWork tx, Scope scope, Sale sale, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        HaPosCheck(ha.Origin is not null && sale.Id == ha.CommandId && sale.DraftId == ha.Origin.DraftId);
        var physical = sale.Lines.Where(x => x.TrackStock).ToArray();
        HaPosRequire(physical.Length == ha.Origin!.Lines.Count && physical.All(x => x.QuantityMilli > 0 && x.QuantityMilli % 1000 == 0 && x.Unit == "pièce" &&
            ha.Origin.Lines.Any(c => c.ProductId == x.ProductId && checked(c.Quantity * 1000L) == x.QuantityMilli)),
            "Les lignes physiques du ticket doivent correspondre exactement aux variantes entières choisies. Les consignes négatives ne sont pas prises en charge ici.",
            "يجب أن تطابق الأسطر المادية للتذكرة المتغيرات الصحيحة المختارة تماما. الرهون السالبة غير مدعومة هنا.", "HA_POS_INCOMPATIBLE", 409);
        // Local receipts are applied before any stock delta is computed.
        if (ha.Local is not null)
            await HaLocalApplyReceiptsAsync(tx, scope, ha, sale, ct);
        // Each tracked line becomes a negative delta because the sale takes the goods out of
        // stock.
        await HaPosBeforeNativeStockAsync(tx, scope, ha, physical.Select(x => (x.ProductId, -x.QuantityMilli)).ToArray(), ct);
    }
    /// <summary>
    /// Prepares a context whose State already exists: it takes the locks, checks that the origin
    /// warehouse is active and re-reads every sold product in sorted order.
    /// </summary>
    private static async Task HaPosPrepareExistingStockAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        HaPosCheck(ha.Origin is not null && ha.State is not null && !ha.Prepared);
        // Local regularization locks are taken before the stock-settings and warehouses locks.
        if (ha.Local is not null)
            await HaLocalLockRegularizationsAsync(tx, ha.Local, ct);
        await tx.LockAsync("stock-settings", ct);
        await tx.LockAsync("warehouses", ct);
        await RequireWarehousesAsync(tx, ct);
        await ActiveWarehouseAsync(tx, ha.Origin!.WarehouseId, "Dépôt d'origine du ticket", ct);
        foreach (var productId in ha.Origin!.Lines.Select(x => x.ProductId).OrderBy(x => x))
            _ = await tx.ProductAsync(productId, true, ct) ?? throw HaPosError("HA_POS_INCOMPATIBLE", "Un article vendu n'existe plus.", "إحدى المواد المباعة لم تعد موجودة.", 409);
        ha.Prepared = true;
    }
    /// <summary>
    /// Checks each product's net delta against the total balance and the origin warehouse's share,
    /// and records the expected results as pending effects for HaPosAfterNativeStockAsync.
    /// </summary>
    private static async Task HaPosBeforeNativeStockAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, IReadOnlyList<(Guid ProductId, long DeltaMilli)> changes, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        HaPosCheck(ha.Origin is not null && !ha.StockStarted);
        // Preparation is done here when the caller has not already done it.
        if (!ha.Prepared)
            await HaPosPrepareExistingStockAsync(tx, scope, ha, ct);
        var effects = new List<HaPosEffect>();
        var lots = await tx.LotsReadyAsync(ct);
        // Deltas are summed per product in ProductId order, so -2000 and +2000 on one product
        // cancel out and are skipped.
        foreach (var group in changes.GroupBy(x => x.ProductId).OrderBy(x => x.Key))
        {
            var delta = group.Sum(x => x.DeltaMilli);
            if (delta == 0) continue;
            // The product must appear once in the origin, and the delta must be whole pieces
            // within ±1,000,000,000 milli.
            HaPosCheck(ha.Origin!.Lines.Count(x => x.ProductId == group.Key) == 1 && delta % 1000 == 0 && delta >= -1_000_000_000 && delta <= 1_000_000_000);
            var product = await tx.ProductAsync(group.Key, true, ct);
            // Archived products are accepted only when a State already exists.
            HaPosRequire(product is not null && product.TrackStock && product.Unit == "pièce" && product.Version > 0 &&
                (ha.State is not null || !product.Archived),
                "La nature ou l'unité d'un article est incompatible avec ce mouvement.", "طبيعة إحدى المواد أو وحدتها غير متوافقة مع هذه الحركة.", "HA_POS_INCOMPATIBLE", 409);
            // Lot-tracked products are refused only while lots are ready.
            if (lots && await tx.LotTrackedAsync(group.Key, ct))
                throw HaPosError("LOT_REQUIRED", "Cette caisse préparatoire ne prend pas encore en charge les articles suivis par lots.", "لا يدعم هذا الصندوق التحضيري بعد المواد المتتبعة بالحصص.", 409);
            var balance = await tx.StockBalanceAsync(group.Key, ct);
            var secondary = await tx.SecondaryWarehouseQuantityAsync(group.Key, ct);
            // Guid.Empty stands for the share outside the secondary warehouses, so a balance of
            // 10000 with 4000 secondary gives 6000. Otherwise the named warehouse's own quantity
            // is read, and it may not exceed the secondary total.
            var current = ha.Origin.WarehouseId == Guid.Empty ? balance.QuantityMilli - secondary
                : await tx.WarehouseQuantityAsync(ha.Origin.WarehouseId, group.Key, ct);
            // The revision bound leaves room for the +1 that the effect expects.
            HaPosRequire(HaTransferWhole(balance.QuantityMilli) && HaTransferWhole(secondary) && HaTransferWhole(current) && secondary <= balance.QuantityMilli &&
                (ha.Origin.WarehouseId == Guid.Empty || current <= secondary) && balance.Revision >= 0 && balance.Revision < 9_000_000_000_000_000L,
                "Le stock du dépôt contient une fraction ou une répartition incompatible.", "يحتوي مخزون المستودع على جزء من قطعة أو توزيع غير متوافق.", "HA_POS_INCOMPATIBLE", 409);
            // With current 3000 and delta -5000 the result would be -2000, so the call is rejected
            // with HA_POS_CONSUMED.
            HaPosRequire(current + delta >= 0,
                "Stock insuffisant dans ce dépôt. La vente sans stock et les dérogations ne sont pas disponibles dans cette caisse préparatoire.",
                "مخزون هذا المستودع غير كاف. البيع دون مخزون والاستثناءات غير متاحين في هذا الصندوق التحضيري.", "HA_POS_CONSUMED", 409);
            HaPosRequire(current + delta <= 1_000_000_000 && balance.QuantityMilli + delta >= 0 && balance.QuantityMilli + delta <= 1_000_000_000,
                "Ce mouvement dépasse les limites du stock.", "تتجاوز هذه الحركة حدود المخزون.", "STOCK_LIMIT", 409);
            // Each effect records the before and after total, revision and warehouse values that
            // HaPosAfterNativeStockAsync will check.
            effects.Add(new HaPosEffect(group.Key, delta, balance.QuantityMilli, balance.QuantityMilli + delta, balance.Revision,
                balance.Revision + 1, current, current + delta));
        }
        // Decreases are written before the native movement and increases only after it. The
        // Guid.Empty case writes nothing because its share is derived from the total.
        foreach (var effect in effects.Where(x => x.DeltaMilli < 0))
            if (ha.Origin!.WarehouseId != Guid.Empty)
                await tx.SetWarehouseQuantityAsync(ha.Origin.WarehouseId, effect.ProductId, effect.WarehouseAfter, ct);
        ha.StockStarted = true;
        ha.Pending = effects;
    }
    /// <summary>
    /// Confirms that the native movement produced exactly the pending totals and revisions. It then
    /// writes warehouse increases, re-reads the warehouse share and moves the pending effects into
    /// Effects.
    /// </summary>
    private static async Task HaPosAfterNativeStockAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        HaPosCheck(ha.Origin is not null && ha.StockStarted && !ha.StockFinished);
        foreach (var effect in ha.Pending)
        {
            var balance = await tx.StockBalanceAsync(effect.ProductId, ct);
            // A total or revision that differs means the movement did not match the plan, and the
            // check fails.
            HaPosCheck(balance.QuantityMilli == effect.TotalAfter && balance.Revision == effect.RevisionAfter);
            if (ha.Origin!.WarehouseId != Guid.Empty && effect.DeltaMilli > 0)
                await tx.SetWarehouseQuantityAsync(ha.Origin.WarehouseId, effect.ProductId, effect.WarehouseAfter, ct);
            // The share is computed the same way as before the movement, so it must now equal the
            // planned WarehouseAfter.
            var current = ha.Origin.WarehouseId == Guid.Empty
                ? balance.QuantityMilli - await tx.SecondaryWarehouseQuantityAsync(effect.ProductId, ct)
                : await tx.WarehouseQuantityAsync(ha.Origin.WarehouseId, effect.ProductId, ct);
            HaPosCheck(current == effect.WarehouseAfter);
        }
        ha.Effects = ha.Pending;
        ha.Pending = Array.Empty<HaPosEffect>();
        ha.StockFinished = true;
    }
    /// <summary>
    /// Projects only the stock-tracked sale lines, in ProductId order.
    /// </summary>
    private static HaPosProjection HaPosProject(Sale sale) =>
        new(sale.Id, sale.DraftId, sale.Number, sale.PostedAt, sale.CustomerOrderId, sale.CustomerDeliveryId,
            sale.Lines.Where(x => x.TrackStock).OrderBy(x => x.ProductId)
                .Select(x => new HaPosSoldProduct(x.ProductId, x.QuantityMilli, x.Unit, x.TrackStock)).ToArray());
    /// <summary>
    /// Puts source, kind, movements and effects into one object so that a single hash covers all of
    /// them.
    /// </summary>
    private static string HaPosStockHash(Guid? source, string kind, IReadOnlyList<Movement> movements, IReadOnlyList<HaPosEffect> effects) =>
        HaTransferHash(J(new { source, kind, movements, effects }));
}
