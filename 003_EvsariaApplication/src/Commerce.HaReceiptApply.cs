/*
 * Validates and applies a central stock receipt for an order from the "ha.orders" trade documents,
 * and reads the stored link configuration that maps each order model and shop to central products
 * and a warehouse. HaReceiptReadLockedAsync takes locks, checks the caller's expected versions
 * against the link document, the order and its models, and resolves each order model to exactly
 * one link. It then loads products and balances, plans stock lines and returns a HaLockedReceipt.
 * HaReceiptApplyAsync must then get that plan with the same transaction, command id and scope. It
 * writes the stock document and warehouse quantities, marks the order received and appends an
 * active cycle to the order's receipt ledger.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<HaLockedReceipt> HaReceiptReadLockedAsync(IUnitOfWork tx, Scope scope, Guid commandId, ReceiveHabillementStock request, CancellationToken ct)
    {
        // Duplicate model ids are rejected by comparing the distinct count: two entries with the
        // same id give 1 against 2 and fail with 422.
        HaReceiptRequire(request is not null && request.OrderDocumentId != Guid.Empty && request.ExpectedOrderVersion > 0
            && request.ExpectedConfigurationVersion > 0 && request.Models is not null && request.Models.Count is > 0 and <= HaLinksMax
            && request.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0)
            && request.Models.Select(x => x.DocumentId).Distinct().Count() == request.Models.Count,
            "Rechargez le bon, ses modèles et les correspondances avant réception.", "أعد تحميل الوصل وموديلاته والمطابقات قبل الاستلام.", "HA_RECEIPT_INVALID", 422);
        await RequireTradeDocsAsync(tx, ct);
        // These trade-document locks are taken before the link document, the order and the models
        // are read and version-checked below.
        await TdLocksAsync(tx, ["ha.grids", "ha.models", "ha.orders", "ha.shops"], ct);
        var linksDoc = await HaLinksReadAsync(tx, locked: true, ct);
        // With no stored link document the version reads as 0, and since
        // ExpectedConfigurationVersion must be above 0, that case always ends here with 409.
        HaReceiptRequire(linksDoc.Version == request!.ExpectedConfigurationVersion, "Les correspondances ont changé. Rechargez-les.", "تغيرت المطابقات. أعد تحميلها.", "VERSION_CONFLICT", 409);
        var order = await DocAsync<TdItem>(tx, "ha.orders", request.OrderDocumentId, true, ct)
            ?? throw HaReceiptError("HA_RECEIPT_STALE", "Bon de commande introuvable.", "وصل الطلبية غير موجود.", 404);
        HaReceiptRequire(order.Version == request.ExpectedOrderVersion, "Le bon a changé. Rechargez-le.", "تغير الوصل. أعد تحميله.", "VERSION_CONFLICT", 409);
        // The order counts as not received when "rec" yields nothing, a JSON null or a blank
        // string; any other value, such as a day string, blocks the receipt.
        bool noReceipt = Jr.Get(order.Data, "rec") is not { ValueKind: not JsonValueKind.Null } rec
            || (rec.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(rec.GetString()));
        HaReceiptRequire(HaS(order.Data, "status") == "envoye" && noReceipt,
            "Seul un bon envoyé et non encore reçu peut être réceptionné.", "لا يستلم إلا وصل مرسل ولم يستلم بعد.", "HA_RECEIPT_CLOSED", 409);
        var ledger = await HaReceiptLedgerReadAsync(tx, order.Id, ct);
        // A cycle whose Cancellation is null is active, so a new receipt is allowed only when
        // there are no cycles or every earlier one was cancelled.
        HaReceiptRequire(ledger.Cycles.All(x => x.Cancellation is not null),
            "Ce bon possède déjà une réception centrale active.", "لهذا الوصل استلام مركزي نشط مسبقا.", "HA_RECEIPT_CLOSED", 409);
        // The ledger keeps every cycle, so it stops accepting new ones at 1000 instead of dropping
        // old entries.
        HaReceiptRequire(ledger.Cycles.Count < 1000,
            "L'historique de ce bon a atteint sa limite. Aucun cycle n'est effacé.", "بلغ سجل هذا الوصل حده. لا تحذف أي دورة.", "HA_RECEIPT_HISTORY_LIMIT", 409);
        var lines = HaLines(order.Data, false);
        HaReceiptRequire(lines.Count is > 0 and <= KioskMax, "Le bon ne contient pas un nombre valide de lignes.", "عدد أسطر الوصل غير صالح.", "HA_RECEIPT_INVALID", 422);
        var shopKey = HaS(order.Data, "shop");
        var orderKey = HaS(order.Data, "id");
        HaReceiptRequire(!string.IsNullOrWhiteSpace(shopKey) && !string.IsNullOrWhiteSpace(orderKey), "L'identité du bon ou de sa boutique manque.", "هوية الوصل أو محله مفقودة.", "HA_RECEIPT_INVALID", 422);
        var neededLinks = new List<HabillementStockLink>();
        // Model keys are deduplicated and sorted ordinally so links are collected in a fixed
        // order; each key needs exactly one link for this shop, and zero or several fail with 409.
        foreach (var modelKey in lines.Select(x => x.Model).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var matches = linksDoc.Links.Links.Select(x => x.Link).Where(x => x.HaModelKey == modelKey && x.HaShopKey == shopKey).ToArray();
            HaReceiptRequire(matches.Length == 1, "Une ligne ne possède pas de correspondance unique pour cette boutique.", "أحد الأسطر ليست له مطابقة وحيدة لهذا المحل.", "HA_RECEIPT_INCOMPATIBLE", 409);
            var link = matches[0];
            HaReceiptRequire(link.Id != Guid.Empty && link.Mode == "Observation"
                && link.Selection is not null && link.Selection.HaModelDocumentId != Guid.Empty && link.Selection.HaShopDocumentId != Guid.Empty
                && link.Selection.VariantModelId != Guid.Empty && link.Selection.CellLinks is not null
                && link.Selection.CellLinks.All(x => x is not null && x.ProductId != Guid.Empty),
                "Une correspondance enregistrée est illisible.", "إحدى المطابقات المحفوظة غير مقروءة.", "HA_RECEIPT_INCOMPATIBLE", 409);
            neededLinks.Add(link);
        }
        // neededLinks is non-empty because the order has at least one line; the first link sets
        // the warehouse and shop that all others must share.
        var warehouseId = neededLinks[0].Selection.WarehouseId;
        var shopId = neededLinks[0].Selection.HaShopDocumentId;
        HaReceiptRequire(neededLinks.All(x => x.Selection.WarehouseId == warehouseId && x.Selection.HaShopDocumentId == shopId),
            "Les lignes du bon doivent viser la même boutique et le même dépôt.", "يجب أن تخص أسطر الوصل المحل والمستودع نفسيهما.", "HA_RECEIPT_INCOMPATIBLE", 409);
        var expectedModels = neededLinks.Select(x => x.Selection.HaModelDocumentId).Distinct().Order().ToArray();
        // The request must name exactly the set of model documents the links point to: an extra or
        // missing model makes the sorted sequences differ.
        HaReceiptRequire(expectedModels.SequenceEqual(request!.Models.Select(x => x.DocumentId).Order()),
            "Le relevé ne couvre pas exactement les modèles du bon.", "الكشف لا يشمل موديلات الوصل بالضبط.", "HA_RECEIPT_STALE", 409);
        // ToDictionary cannot hit duplicates because ids were checked as distinct, and
        // expected[id] always resolves because both sets were just shown equal.
        var expected = request.Models.ToDictionary(x => x.DocumentId, x => x.Version);
        var models = new List<TdItem>();
        foreach (var id in expectedModels)
        {
            var model = await DocAsync<TdItem>(tx, "ha.models", id, true, ct) ?? throw HaReceiptError("HA_RECEIPT_STALE", "Un modèle du bon n'existe plus.", "أحد موديلات الوصل لم يعد موجودا.", 409);
            HaReceiptRequire(model.Version == expected[id], "Un modèle métier a changé. Rechargez-le.", "تغير موديل نشاط. أعد تحميله.", "VERSION_CONFLICT", 409);
            models.Add(model);
        }
        // Stock settings and warehouses are locked before variant models, products, lot settings
        // and warehouse quantities are read.
        await tx.LockAsync("stock-settings", ct);
        await tx.LockAsync("warehouses", ct);
        foreach (var variantId in neededLinks.Select(x => x.Selection.VariantModelId).Distinct().Order())
        {
            if (await tx.ProductModelAsync(variantId, true, ct) is null)
                throw HaReceiptError("HA_RECEIPT_INCOMPATIBLE", "Un modèle central n'existe plus.", "أحد الموديلات المركزية لم يعد موجودا.", 409);
        }
        var states = new Dictionary<Guid, StockPlanningState>();
        // Lots are required only when the setting is on and LotsReadyAsync also returns true.
        var requireLots = (await tx.StockSettingsAsync(ct)).RequireLotAtReceipt && await tx.LotsReadyAsync(ct);
        // Each product is loaded once, in id order, with its stock balance; the resulting states
        // map feeds the planner.
        foreach (var productId in neededLinks.SelectMany(x => x.Selection.CellLinks).Select(x => x.ProductId).Distinct().Order())
        {
            var product = await tx.ProductAsync(productId, true, ct) ?? throw HaReceiptError("HA_RECEIPT_INCOMPATIBLE", "Un article central n'existe plus.", "إحدى المواد المركزية لم تعد موجودة.", 409);
            states.Add(productId, new(product, await tx.StockBalanceAsync(productId, ct)));
        }
        var cells = new List<HaReceiptCell>();
        var warehouseCode = "";
        // Each link's selection is recomputed and its signature, model key and shop key are
        // compared with the stored link. All links share one warehouse id, and the code from the
        // last link is kept.
        foreach (var link in neededLinks.OrderBy(x => x.Selection.HaModelDocumentId))
        {
            var current = await HaSelectionAsync(tx, link.Selection, false, ct);
            HaReceiptRequire(current.Signature == link.HaDimensionsSignature && current.ModelKey == link.HaModelKey && current.ShopKey == shopKey,
                "Les dimensions ou identités ont changé. Revérifiez les correspondances.", "تغيرت الأبعاد أو الهويات. تحقق من المطابقات مجددا.", "HA_RECEIPT_STALE", 409);
            await HaUniqueKeyAsync(tx, "ha.models", current.Model.Id, current.ModelKey, ct);
            warehouseCode = current.WarehouseCode;
            cells.AddRange(link.Selection.CellLinks.Select(x => new HaReceiptCell(current.ModelKey, x.HaColorIndex, x.HaSize, x.ProductId)));
        }
        await HaUniqueKeyAsync(tx, "ha.shops", shopId, shopKey, ct);
        // The planner maps each order line (model, color index, size, quantity) through the cells
        // to central products and yields stock lines with milli-unit deltas.
        var stockLines = HabillementReceiptPlanner.Plan(lines.Select(x => new HaReceiptLine(x.Model, x.Ci, x.Size, x.Q)).ToArray(), cells, states);
        // When lots are required, any lot-tracked product stops the receipt with LOT_REQUIRED
        // before anything is written.
        if (requireLots)
        {
            foreach (var line in stockLines)
                if (await tx.LotTrackedAsync(line.ProductId, ct))
                    throw HaReceiptError("LOT_REQUIRED", "La réception de cet article exige des lots : ce moteur préparatoire ne les prend pas encore en charge.",
                        "استلام هذه المادة يتطلب حصصا: هذا المحرك التحضيري لا يدعمها بعد.", 409);
        }
        var secondaryAfter = new Dictionary<Guid, long>();
        // An empty warehouse id means no per-warehouse quantity is computed; secondaryAfter stays
        // empty and the apply step sets nothing.
        if (warehouseId != Guid.Empty)
        {
            foreach (var line in stockLines)
            {
                // The sum is checked, so a long overflow throws; for example a stored 5000 plus a
                // delta of 2000 gives 7000, which must not exceed Rules.MaxQuantity.
                var after = checked(await tx.WarehouseQuantityAsync(warehouseId, line.ProductId, ct) + line.DeltaMilli);
                HaReceiptRequire(after <= Rules.MaxQuantity, "La quantité du dépôt dépasse sa limite.", "كمية المستودع تتجاوز حدها.", "STOCK_LIMIT", 422);
                secondaryAfter.Add(line.ProductId, after);
            }
        }
        // Link ids are sorted so the trace records them in a stable order.
        return new(tx, scope, commandId, order, models, warehouseId, warehouseCode, linksDoc.Version,
            [.. neededLinks.Select(x => x.Id).Order()], stockLines, secondaryAfter, ledger);
    }
    private async Task<HabillementReceiptResult> HaReceiptApplyAsync(IUnitOfWork tx, Scope scope, Guid commandId, HaLockedReceipt plan, CancellationToken ct)
    {
        // The plan is tied to its own transaction by reference and to the same command, tenant,
        // site, user and device; anything else throws before a write.
        if (!ReferenceEquals(plan.Transaction, tx) || plan.CommandId != commandId || plan.Scope.TenantId != scope.TenantId
            || plan.Scope.SiteId != scope.SiteId || plan.Scope.UserId != scope.UserId || plan.Scope.DeviceId != scope.DeviceId)
            throw new InvalidOperationException("Receipt plan context mismatch");
        var at = _timeProvider.GetUtcNow();
        var orderKey = HaS(plan.Order.Data, "id");
        var stock = new StockDocument(commandId, "Receipt", at, scope.UserId, scope.DeviceId,
            $"Réception prêt-à-porter / استلام الملابس · {orderKey} · {plan.Order.Id} · {plan.WarehouseCode}", plan.StockLines);
        await WriteStockDocumentAsync(tx, stock, ct);
        // Warehouse quantities are written as absolute values computed during planning, in
        // ascending product id order.
        foreach (var (productId, quantityMilli) in plan.SecondaryAfter.OrderBy(x => x.Key))
            await tx.SetWarehouseQuantityAsync(plan.WarehouseId, productId, quantityMilli, ct);
        _faults.Hit("after-ha-receipt-stock");
        // The stored order JSON is reparsed into a mutable object so all other fields are kept.
        // Setting "rec" to the cash day of the receipt time makes the not-received check fail on
        // any later attempt.
        var orderObject = JsonNode.Parse(plan.Order.Data.GetRawText())!.AsObject();
        orderObject["status"] = "recu";
        orderObject["rec"] = CashDayRules.Day(at).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The new version is the old one plus one, checked for overflow, and the old version is
        // passed to SaveTradeDocAsync as the expected version.
        var nextOrder = new TdItem(plan.Order.Id, checked(plan.Order.Version + 1), JsonSerializer.SerializeToElement(orderObject, Wire.Json));
        await tx.SaveTradeDocAsync("ha.orders", nextOrder.Id, nextOrder.Version, JsonSerializer.Serialize(nextOrder, Wire.Json), plan.Order.Version, ct);
        var unchangedModels = plan.Models.Select(x => new HaReceiptModelResult(x.Id, x.Version)).ToArray();
        // The ledger version is 1 when no ledger document exists and previous plus one otherwise;
        // 0 is passed as the expected version when none existed.
        var ledgerVersion = checked(plan.Ledger.Document?.Version is { } previous ? previous + 1 : 1);
        var trace = new HaReceiptTrace(nextOrder.Id, orderKey, nextOrder.Version, plan.WarehouseId, plan.WarehouseCode,
            plan.ConfigurationVersion, plan.LinkIds, stock.Id, at, scope.UserId, unchangedModels)
        {
            ReceiptLedgerVersion = ledgerVersion,
            ReceivedOrderSha256 = HaReceiptOrderHash(nextOrder.Data)
        };
        // The new cycle has a null cancellation, making it the active one; after two cancelled
        // cycles it becomes cycle number 3.
        var cycles = plan.Ledger.Cycles.Append(new HaReceiptCycle(trace, null)).ToArray();
        // The stored ledger is the trace itself, marked as format version 2 and carrying the full
        // cycle list.
        var ledger = trace with { LedgerFormatVersion = 2, Cycles = cycles };
        await tx.SaveTradeDocAsync(HaReceiptTraceKind, nextOrder.Id, ledgerVersion,
            JsonSerializer.Serialize(new TdItem(nextOrder.Id, ledgerVersion, J(ledger)), Wire.Json), plan.Ledger.Document?.Version ?? 0, ct);
        _faults.Hit("after-ha-receipt-documents");
        // The result reports the unchanged model versions together with the new order and ledger
        // versions and the cycle number.
        return new(nextOrder.Id, nextOrder.Version, stock, unchangedModels)
        {
            Kind = "ha.receipt.v2", LedgerVersion = ledgerVersion, CycleNumber = cycles.Length,
            ReceivedOrderSha256 = trace.ReceivedOrderSha256, WarehouseId = plan.WarehouseId,
            WarehouseCode = plan.WarehouseCode, ConfigurationVersion = plan.ConfigurationVersion, LinkIds = plan.LinkIds
        };
    }

    /// <summary>
    /// The message joins the French and Arabic texts with " / "; the status defaults to 409.
    /// </summary>
    private static RuleException HaLinkError(string code, string fr, string ar, int status = 409) => new(code, $"{fr} / {ar}", status);
    /// <summary>
    /// DoesNotReturnIf lets the compiler treat the condition as true after the call; the defaults
    /// are HA_LINK_INVALID and 422.
    /// </summary>
    private static void HaLinkRequire([DoesNotReturnIf(false)] bool valid, string fr, string ar, string code = "HA_LINK_INVALID", int status = 422)
    { if (!valid) throw HaLinkError(code, fr, ar, status); }
    /// <summary>
    /// Both permissions must pass Demand, and even then any role other than Admin is refused with
    /// 403.
    /// </summary>
    private static void HaLinksWriteRight(Scope scope)
    {
        scope.Demand(Permission.HabillementStockLinks);
        scope.Demand(Permission.StockDocuments);
        if (scope.Role != Role.Admin) throw HaLinkError("FORBIDDEN", "Seul le responsable peut enregistrer ces repères.", "المسؤول وحده يمكنه حفظ هذه المطابقات.", 403);
    }
    /// <summary>
    /// A missing document reads as version 0 with an empty list. Content that fails to parse or
    /// validate is reported as 409 HA_LINK_INVALID.
    /// </summary>
    private static async Task<(int Version, HaStoredLinks Links)> HaLinksReadAsync(IUnitOfWork tx, bool locked, CancellationToken ct)
    {
        var doc = await DocAsync<TdItem>(tx, HaLinksKind, SingleId, locked, ct);
        if (doc is null) return (0, new HaStoredLinks([]));
        try
        {
            var data = R<HaStoredLinks>(doc.Data);
            // A null list, more than HaLinksMax entries, a null entry or link, or a mode other
            // than "Observation" is raised as JsonException so it reaches the same catch.
            if (data.Links is null || data.Links.Count > HaLinksMax || data.Links.Any(x => x is null || x.Link is null || x.Link.Mode != "Observation")) throw new JsonException();
            return (doc.Version, data);
        }
        catch (Exception e) when (e is JsonException or RuleException) { throw HaLinkError("HA_LINK_INVALID", "Les repères enregistrés sont illisibles. Demandez leur vérification.", "المطابقات المحفوظة غير مقروءة. اطلب التحقق منها.", 409); }
    }
    /// <summary>
    /// Only the inner link of each stored entry is exposed, together with the document version.
    /// </summary>
    private static HabillementStockConfiguration HaLinksPublic(int version, HaStoredLinks data)
        => new(version, [.. data.Links.Select(x => x.Link)]);

    /// <summary>Reads the separate authorized repere-link document from the read snapshot.</summary>
    public async Task<HabillementStockConfiguration> HabillementStockLinksAsync(Scope scope, CancellationToken ct = default)
    {
        // The links are read unlocked in a read transaction; when trade documents are not ready
        // the result is version 0 with no links rather than an error.
        scope.Demand(Permission.HabillementStockLinks);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.TradeDocsReadyAsync(ct)) return new(0, []);
        var (version, data) = await HaLinksReadAsync(tx, locked: false, ct);
        return HaLinksPublic(version, data);
    }
}
