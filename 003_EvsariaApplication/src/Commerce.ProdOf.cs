using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Ordre de fabrication (prod.of) : ses actions sur le document, à sa version — plan (création planifiée, ou
    /// nouvelles dates d'un OF ouvert), launch (photo de la nomenclature), consume (sortie des matières),
    /// declare (production bonne, entrée en stock avec son lot au coût de l'OF, et rebut), finish, cancel.
    /// </summary>
    public Task<TdItem> ProdOfAsync(Scope scope, Guid commandId, ProdOfCommand request, CancellationToken ct = default)
    {
        if (request is null || request.Action is not ("plan" or "launch" or "consume" or "declare" or "finish" or "cancel"))
            throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
        // Actions sent without data (launch, finish, cancel) read an empty object.
        if (request.Data.ValueKind == JsonValueKind.Undefined) request = request with { Data = JsonDocument.Parse("{}").RootElement };
        return ExecuteAsync(scope, Td["prod.of"].Write, commandId, "production.of." + request.Action, request, async tx =>
        {
            using var _td = TdBegin(scope);
            await RequireTradeDocsAsync(tx, ct);
            await TdLocksAsync(tx, ["prod.of"], ct);
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            var cur = await DocAsync<TdItem>(tx, "prod.of", request.Id, true, ct);
            if ((cur?.Version ?? 0) != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Ce document a été modifié entre-temps. Rechargez la page. / عدلت هذه الوثيقة في الأثناء. أعد تحميل الصفحة.", 409);
            if (cur is null && request.Action != "plan") throw new RuleException("NOT_FOUND", "Fabrication introuvable. / التصنيع غير موجود.", 404);
            var o = cur is null ? new JsonObject() : JsonNode.Parse(cur.Data.GetRawText())!.AsObject();
            var status = S(o, "status");
            // A new order is planned; launching needs a planned one; issues, declarations and the end need
            // a launched one; any open order is re-planned or cancelled.
            string[] from = request.Action switch { "plan" => cur is null ? [""] : OfOpen, "launch" => ["planifie"], "cancel" => OfOpen, _ => ["lance", "encours"] };
            if (!from.Contains(status)) throw new RuleException("OF_STATE", "Action impossible dans l'état de l'OF. / الإجراء غير ممكن في حالة أمر التصنيع.", 409);
            var d = request.Data;
            var at = _timeProvider.GetUtcNow();
            var who = await WhoAsync(tx, scope, ct);
            switch (request.Action)
            {
                case "plan":
                    if (cur is null) { o["num"] = await NextNumberAsync(tx, "prod.of", "OF", ct); o["created"] = Iso(at); o["status"] = status = "planifie"; }
                    // Once launched, the bill, article and quantity stay: only dates, priority and origin change.
                    await OfPlan(tx, o, d, Today(), status == "planifie", ct);
                    OfEv(o, at, who, cur is null ? "planned" : "replanned", new JsonObject());
                    break;
                case "launch":
                    await OfSnapAsync(tx, o, ct);
                    o["status"] = "lance";
                    OfEv(o, at, who, "launched", new JsonObject());
                    break;
                case "consume":
                    await OfConsume(tx, o, d, request.Id, commandId, at, who, ct);
                    break;
                case "declare":
                    await OfDeclareAsync(tx, scope, o, d, request.Id, commandId, at, who, ct);
                    break;
                default:
                    o["status"] = request.Action == "finish" ? "termine" : "annule";
                    OfEv(o, at, who, request.Action == "finish" ? "finished" : "cancelled", new JsonObject());
                    break;
            }
            var next = new TdItem(request.Id, request.ExpectedVersion + 1, JsonSerializer.SerializeToElement(o));
            await tx.SaveTradeDocAsync("prod.of", request.Id, next.Version, JsonSerializer.Serialize(next, Wire.Json), request.ExpectedVersion, ct);
            return (ProdHideCosts(scope, "prod.of", next), request.Id);
        }, ct);
    }

    /// <summary>
    /// Declares good output and scrap: the good quantity enters stock (ProductionOutput) at the order's
    /// book cost (OfCost.Entry), in its lot when the article is lot-tracked; the declaration keeps both.
    /// </summary>
    private async Task OfDeclareAsync(IUnitOfWork tx, Scope scope, JsonObject o, JsonElement d, Guid ofId, Guid mv, DateTimeOffset at, string who, CancellationToken ct)
    {
        decimal good = OfQty(d, "good", "Quantité bonne", positive: false), scrap = OfQty(d, "scrap", "Rebut", positive: false);
        if (good + scrap <= 0) throw OfErr("Déclarez une quantité bonne ou un rebut. / صرّح بكمية جيدة أو بتالف.");
        var art = await tx.ProductAsync(G(o, "art"), true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Produit fabriqué introuvable. / المنتج المصنع غير موجود.", 404);
        var tracked = await tx.LotsReadyAsync(ct) && await tx.LotTrackedAsync(art.Id, ct);
        var lot = OfLot(d, "lot", good > 0 && tracked);
        var dlc = Jr.Str(d, "dlc", "DLC", 10, false) is { Length: > 0 } dl ? OfDate(dl, "DLC") : (DateOnly?)null;
        o["produced"] = N(o, "produced") + good;
        o["scrap"] = N(o, "scrap") + scrap;
        var cost = Math.Round((await OfCostAsync(tx, o, ct)).Entry, 2);
        var decl = o["decl"] as JsonArray ?? [];
        o["decl"] = decl;
        decl.Add(new JsonObject { ["date"] = Today().ToString("yyyy-MM-dd"), ["at"] = Iso(at), ["by"] = who, ["good"] = good, ["scrap"] = scrap, ["lot"] = lot, ["cost"] = cost });
        if (good > 0)
        {
            var milli = Milli(good);
            // The balance before the entry weighs the product's cost, as a purchase receipt does.
            var before = (await tx.StockBalanceAsync(art.Id, ct)).QuantityMilli;
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), art.Id, mv, "ProductionOutput", milli, at, ofId), ct);
            var unit = (long)Math.Round(cost * 100m, MidpointRounding.AwayFromZero);
            var priced = (await tx.StockSettingsAsync(ct)).CostMethod == "Last" ? unit : StockSettingsRules.WeightedCost(before, art.CostMinor, milli, unit);
            if (unit > 0 && priced != art.CostMinor) await tx.UpdateProductAsync(art with { CostMinor = priced }, art.Version, ct);
            if (tracked && lot.Length > 0) await OfOutputLot(tx, art.Id, lot, dlc, milli, ofId, S(o, "num"), scope.UserId, at, ct);
        }
        if (S(o, "status") == "lance") o["status"] = "encours";
        OfEv(o, at, who, "declared", new JsonObject { ["good"] = good, ["scrap"] = scrap, ["lot"] = lot });
    }
}
