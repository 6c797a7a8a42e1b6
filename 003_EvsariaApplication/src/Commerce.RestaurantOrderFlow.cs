/*
 * Handles restaurant orders: reading an order view, saving, preparing and releasing payment parts,
 * sending to the kitchen, cancelling, checking a checkout and adding tables. Orders and parts are
 * versioned JSON trade documents, and each write passes the version it read as the expected
 * version. An order shares its id with a draft whose version the order keeps in DraftVersion. A
 * prepared part is its own draft, keyed by the part id. Order reads and changes take the
 * "restaurant-orders" lock, then a "draft:" lock on the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;
using static Evsaria.Core.Jr;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<RestaurantOrderView> RestaurantOrderAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        // Reading an order view needs only the Sales permission.
        scope.Demand(Permission.Sales);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync("restaurant-orders", ct);
        await tx.LockAsync("draft:" + id, ct);
        var order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, id, false, ct) ??
            throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلب غير موجود.", 404);
        // A paid single-bill order with a sale id is shown with every line fully invoiced. This
        // adjusts the view only and is not stored.
        if (order.Status == "Paid" && order.Parts is null && order.Bill is null && order.SaleId is not null)
            order = order with { Lines = order.Lines.Select(l => l with { InvoicedMilli = l.QuantityMilli }).ToArray() };
        // The active part, if there is one, is loaded so its draft is shown instead of the order's
        // own draft.
        var part = order.ActivePartId is { } partId ? await DocAsync<RestaurantPart>(tx, RestaurantPartKind, partId, false, ct) : null;
        var sales = new List<RestaurantPartSale>();
        // Sale ids from all parts and from the bill are merged without duplicates. A sale that
        // cannot be found is left out of the view.
        foreach (var saleId in (order.Parts ?? []).Select(x => x.SaleId).Concat(order.SaleId is { } billId ? [billId] : []).Distinct())
        {
            var sale = await tx.SaleAsync(saleId, false, ct);
            if (sale is not null) sales.Add(new(sale.Id, sale.Number, sale.Status, sale.Totals.TotalMinor));
        }
        return new(order, await tx.DraftAsync(part?.Id ?? id, false, ct), part, sales);
    }



    /// <summary>Opens or changes an order (RestaurantOrderSave, Commerce.SpecialOrderSave), prepares a payment part of it
    /// (SplitRestaurantOrderInTxAsync, Commerce.RestaurantOrderSplit) and releases that part (RestaurantCancelPartAsync, Commerce.RestaurantPartCancel).</summary>
    public Task<RestaurantOrder> SaveRestaurantOrderAsync(Scope scope, Guid commandId, SaveRestaurantOrder request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sales, commandId, "restaurant.order.saved", request,
            tx => new RestaurantOrderSave { request = request, ct = ct, commerce = this, scope = scope }.SaveAsync(tx), ct);

    /// <summary>
    /// Preparing or releasing a part needs SalesWrite, while saving and kitchen sends need Sales.
    /// </summary>
    public Task<RestaurantOrderView> PrepareRestaurantPartAsync(Scope scope, Guid commandId, PrepareRestaurantPart request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesWrite, commandId, "restaurant.part.prepared", request,
            tx => SplitRestaurantOrderInTxAsync(tx, scope, request, ct), ct);

    public Task<RestaurantOrder> CancelRestaurantPartAsync(Scope scope, Guid commandId, RestaurantAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesWrite, commandId, "restaurant.part.released", request,
            tx => RestaurantCancelPartAsync(tx, request, ct), ct);

    /// <summary>Sends what the order holds beyond what the kitchen already has (SendRestaurantToKitchenAsync, Commerce.SpecialOrderSteps).</summary>
    public Task<RestaurantOrder> SendRestaurantToKitchenAsync(Scope scope, Guid commandId, RestaurantAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sales, commandId, "restaurant.kitchen.sent", request,
            tx => SendRestaurantToKitchenAsync(tx, scope, request.Id, request.ExpectedVersion, commandId, ct), ct);

    public Task<RestaurantOrder> CancelRestaurantOrderAsync(Scope scope, Guid commandId, RestaurantAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sales, commandId, "restaurant.order.cancelled", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync("restaurant-orders", ct);
            await tx.LockAsync("draft:" + request.Id, ct);
            var order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct) ??
                throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلب غير موجود.", 404);
            RestaurantVersion(order, request.ExpectedVersion);
            // An order with a prepared part cannot be cancelled until that part is released.
            if (order.ActivePartId is { })
                throw RestaurantPartLocked();
            var reason = (request.Reason ?? "").Trim();
            // The trimmed reason must be 5 to 240 characters; a null reason counts as empty.
            if (reason is not { Length: >= 5 and <= 240 })
                throw new RuleException("REASON_REQUIRED", "Indiquez un motif d’annulation (5 à 240 caractères). / أدخل سبب الإلغاء (5 إلى 240 حرفا).", 422);
            var draft = await tx.DraftAsync(request.Id, true, ct) ?? throw new RuleException("NOT_FOUND", "Panier introuvable. / السلة غير موجودة.", 404);
            // The draft must still be at Draft status and at the version the order recorded.
            // Otherwise it was changed elsewhere, and the order is locked for this screen.
            if (draft.Status != "Draft" || draft.Version != order.DraftVersion)
                throw RestaurantLocked();
            // The draft is cancelled first, then the order, each moving up one version.
            await tx.SaveDraftAsync(draft with { Version = draft.Version + 1, Status = "Cancelled" }, ct);
            var next = order with { Version = order.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), Status = "Cancelled", CancelReason = reason };
            await RestaurantStoreAsync(tx, next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// Returns null for an ordinary checkout, or the order and part when the draft belongs to a
    /// restaurant order; any mismatch throws.
    /// </summary>
    private async Task<RestaurantCheckoutState?> RestaurantBeforeCheckoutAsync(IUnitOfWork tx, Checkout request, Draft draft, CancellationToken ct)
    {
        // Without trade documents only a non-restaurant checkout can continue.
        if (!await tx.TradeDocsReadyAsync(ct))
            return request.Restaurant is null ? null : throw RestaurantLocked();
        // The draft id may be a part id. In that case the order is found through part.OrderId, and
        // otherwise through the draft id itself.
        var part = await DocAsync<RestaurantPart>(tx, RestaurantPartKind, draft.Id, false, ct);
        var order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, part?.OrderId ?? draft.Id, false, ct);
        // With no order found, the checkout is ordinary only if the request names no restaurant
        // order and no part matched.
        if (order is null)
            return request.Restaurant is null && part is null ? null : throw RestaurantLocked();
        if (request.Restaurant is null)
            throw RestaurantLocked();
        await tx.LockAsync("restaurant-orders", ct);
        RestaurantVersion(order, request.Restaurant.ExpectedVersion);
        if (request.Restaurant.OrderId != order.Id)
            throw RestaurantLocked();
        // A whole-order checkout needs no bill, no active part and a matching draft version. A
        // part checkout needs a Prepared part at the draft's version that is the active part of an
        // order with a bill.
        if (part is null
            ? order.Bill is not null || order.ActivePartId is not null || order.DraftVersion != draft.Version
            : part.Status != "Prepared" || part.DraftVersion != draft.Version || order.ActivePartId != draft.Id || order.Bill is null)
        {
            throw RestaurantPartLocked();
        }
        if (part is not null)
        {
            // A part can be settled only without points or vouchers.
            if (request.RedeemPoints != 0 || request.VoucherMinor != 0 || request.VoucherNumber is not null)
                throw new RuleException("RESTAURANT_PART_PAYMENT", "Réglez cette part en espèces, carte, virement ou chèque. / سدد الجزء نقدا أو بالبطاقة أو التحويل أو الصك.", 409);
            // Expected quantities are summed per product in first-seen order: part lines A 1000, A
            // 500 and B 2000 give (A, 1500) and (B, 2000).
            var expected = part.Lines
                .Select(q => (ProductId: order.Lines.Single(l => l.Id == q.LineId).ProductId, Quantity: q.QuantityMilli))
                .GroupBy(x => x.ProductId)
                .Select(g => (g.Key, g.Sum(x => x.Quantity)))
                .ToArray();
            // The draft lines are compared by position, so they must match both the count and the
            // order of the expected list.
            if (draft.Lines.Count != expected.Length || draft.Lines.Where((l, i) => l.ProductId != expected[i].Item1 || l.QuantityMilli != expected[i].Item2).Any())
                throw RestaurantPartLocked();
        }
        return new(order, part);
    }

    public Task<RestaurantTable> AddRestaurantTableAsync(Scope scope, Guid commandId, AddRestaurantTable request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Activities, commandId, "restaurant.table.added", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            using var _ = TdBegin(scope, false);
            await TdLocksAsync(tx, ["rs.plan"], ct);
            var label = (request.Label ?? "").Trim();
            // Labels are trimmed and must be 1 to 5 characters long, with 1 to 20 seats.
            if (label is not { Length: >= 1 and <= 5 } || request.Seats is < 1 or > 20) throw new RuleException("INVALID_REQUEST", "Table : numéro de 1 à 5 caractères et 1 à 20 places. / الطاولة: رقم من 1 إلى 5 حروف ومن 1 إلى 20 مقعدا.", 422);
            // With no plan stored yet, the plan starts with a single zone and no tables.
            var doc = await DocAsync<TdItem>(tx, "rs.plan", SingleId, false, ct); var root = doc?.Data.Get("v") is { } e ? JsonNode.Parse(e.GetRawText())!.AsObject() : new JsonObject { ["zones"] = new JsonArray(new JsonObject { ["id"] = "salle", ["name"] = "Salle", ["ar"] = "القاعة", ["prefix"] = "", ["fx"] = new JsonArray() }), ["tables"] = new JsonArray() };
            var all = root["tables"]!.AsArray();
            // Labels must be unique across the plan.
            if (all.Any(t => t?["n"]?.GetValue<string>() == label)) throw new RuleException("DUPLICATE_TABLE", "Ce numéro de table existe déjà. / رقم الطاولة موجود بالفعل.", 409);
            // New tables always go into the first zone.
            var zone = root["zones"]!.AsArray()[0]!["id"]!.GetValue<string>(); var id = Guid.NewGuid(); var key = id.ToString("N"); JsonObject? placed = null;
            // Places are tried row by row on a grid with a step of 2, x from 0 to 22 and y from 0
            // to 12, for 84 places in all. Each candidate is added, and RsPlan validates the plan;
            // an overlap removes the candidate, and any other rule error stops the command.
            for (var y = 0; y <= 12 && placed == null; y += 2) for (var x = 0; x <= 22 && placed == null; x += 2)
            {
                var t = new JsonObject { ["id"] = key, ["n"] = label, ["zone"] = zone, ["seats"] = request.Seats, ["x"] = x, ["y"] = y, ["w"] = 2, ["h"] = 2 };
                all.Add(t);
                try { RsPlan(TdEl(root)); placed = t; } catch (RuleException ex) when (ex.Code == "TABLE_OVERLAP") { all.Remove(t); }
            }
            // If no place is free, the plan has to be rearranged by hand.
            if (placed == null) throw new RuleException("RESTAURANT_PLAN_FULL", "Le plan est plein : aménagez-le dans Activités > Plan de salle. / المخطط ممتلئ: عدله في الأنشطة > مخطط القاعة.", 409);
            // The plan is written with the stored version, or 0 for a new plan.
            await TdApplyAsync(tx, scope, [new TdOp("rs.plan", SingleId, doc?.Version ?? 0, TdEl(new JsonObject { ["v"] = root }), false)], ct);
            return (new RestaurantTable(key, label, request.Seats, zone), id);
        }, ct);

    private static RuleException RestaurantPartLocked() => new(
        "RESTAURANT_PART_LOCKED",
        "Une part est préparée ou déjà encaissée. Continuez les règlements de cette addition. / يوجد جزء معد أو محصل. تابع تسديد هذه الفاتورة.",
        409);

    /// <summary>
    /// A part is stored like an order: as JSON, at its version, with the expected version.
    /// </summary>
    private static async Task StoreRestaurantPartAsync(IUnitOfWork tx, RestaurantPart part, int expected, CancellationToken ct) =>
        await tx.SaveTradeDocAsync(RestaurantPartKind, part.Id, part.Version, JsonSerializer.Serialize(part, Wire.Json), expected, ct);

    /// <summary>
    /// The product must appear in the bill's priced snapshot, with unchanged unit and stock
    /// tracking. A product missing from the snapshot counts as a locked part.
    /// </summary>
    private static void RestaurantRequireProductSnapshot(RestaurantOrder order, Product product)
    {
        var line = order.Bill!.Price.Lines.FirstOrDefault(l => l.ProductId == product.Id) ?? throw RestaurantPartLocked();
        if (line.Unit != product.Unit || line.TrackStock != product.TrackStock)
            throw new RuleException("RESTAURANT_ARTICLE_CHANGED", "La nature ou l’unité d’un article a changé depuis le partage. Rétablissez sa fiche ou annulez le reste avec un motif. / تغير نوع مادة أو وحدتها منذ التقسيم. أعد البطاقة أو ألغ الباقي مع سبب.", 409);
    }

    /// <summary>
    /// Value times quantity over whole, computed in decimal and rounded by Rules.Round: 1000 with 1
    /// of 3 gives Round(333.33…).
    /// </summary>
    private static long Portion(long value, long quantity, long whole) => Rules.Round((decimal)value * quantity / whole);
}
