/*
 * Validates and records the sending of a new Ha transfer between two shops, inside one transaction
 * scope. The request shape is checked first, then the Ha collections are locked and the code
 * confirms that the transfer document is absent, that the link configuration version matches and
 * that each model version matches. For each model it takes exactly one Observation link per shop
 * and requires the two shops to resolve to distinct, consistent warehouses. It then checks the
 * central models, products and selection signatures, and maps each line to one product cell. The
 * built origin, lines, JSON entity and transit state go to lnk.HaTransferApplyAsync, whose result
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(HabillementTransferResult Result, Guid TransferId)> SendHaTransferAsync(
        HaTransferSendRequest request,
        Guid commandId,
        HabillementHost host,
        CancellationToken cancellation)
    {
        // The permission check runs before the transaction scope opens, so a denied caller never
        // starts one; the scope is disposed when the method exits.
        if (!lnk.TrustedHa()) throw Denied("sales.transfer.send");
        using var scope = lnk.TdBegin(host, false);
        var tx = scope.Transaction;
        var stable = request;
        // Only a brand-new transfer passes, since ExpectedTransferVersion must be 0. The request
        // needs two different shops, 1 to 100 models with distinct ids and positive versions, and
        // 1 to 100 lines with quantities 1 to 999. For example, two models sharing one DocumentId
        // make the Distinct count smaller than Models.Count and fail with 422.
        HaTransferRequire(stable is not null && stable.TransferDocumentId != Guid.Empty
            && stable.ExpectedTransferVersion == 0
            && stable.Date != default && stable.FromShopDocumentId != Guid.Empty
            && stable.ToShopDocumentId != Guid.Empty
            && stable.FromShopDocumentId != stable.ToShopDocumentId
            && stable.ExpectedConfigurationVersion > 0 && stable.Models is not null
            && stable.Models.Count is > 0 and <= 100
            && stable.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0)
            && stable.Models.Select(x => x.DocumentId).Distinct().Count() == stable.Models.Count
            && stable.Lines is not null && stable.Lines.Count is > 0 and <= 100
            && stable.Lines.All(x => x is not null && x.ModelDocumentId != Guid.Empty
                && x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size)
                && x.Quantity is > 0 and <= 999),
            "Préparez un nouveau bon avec ses boutiques, modèles et quantités entières.",
            "جهز وصلا جديدا بمحلاته وموديلاته وكمياته الصحيحة.",
            "HA_TRANSFER_INVALID", 422);
        // After Rules.Text is applied with its 40 limit, the code must also match TdIdRx.
        var code = Rules.Text(stable!.Code, "Code du transfert", 40);
        HaTransferRequire(TdIdRx.IsMatch(code), "Code du transfert : lettres, chiffres et tirets seulement.",
            "رمز التحويل: حروف وأرقام وشرطات فقط.", "HA_TRANSFER_INVALID", 422);
        // One timestamp is taken here and passed to both the transit read and the apply call, so
        // they share the same instant.
        var now = lnk.cok.GetUtcNow();
        var carrier = HaTransferOptional(stable.Carrier, 120);
        var note = HaTransferOptional(stable.Note, 240);
        await RequireTradeDocsAsync(tx, cancellation);
        // All four Ha collections are locked before any of them is read below.
        await TdLocksAsync(tx, ["ha.grids", "ha.models", "ha.shops", "ha.transfers"], cancellation);
        // The document id is looked up under "ha.transfers" and then under HaTransferKind; finding
        // it in either gives HA_TRANSFER_STALE 409.
        HaTransferRequire(await tx.TradeDocAsync("ha.transfers", stable.TransferDocumentId, false, cancellation) is null,
            "Ce bon existe déjà. Un ancien transfert ne peut pas être adopté par ce moteur.",
            "هذا الوصل موجود مسبقا. لا يعتمد هذا المحرك تحويلا قديما.",
            "HA_TRANSFER_STALE", 409);
        if (await tx.TradeDocAsync(HaTransferKind, stable.TransferDocumentId, false, cancellation) is not null)
            HaTransferRequire(false, "Ce bon existe déjà. Un ancien transfert ne peut pas être adopté par ce moteur.",
                "هذا الوصل موجود مسبقا. لا يعتمد هذا المحرك تحويلا قديما.", "HA_TRANSFER_STALE", 409);
        var links = await HaLinksReadAsync(tx, true, cancellation);
        // The caller's configuration version must equal the link version just read, otherwise
        // VERSION_CONFLICT 409.
        HaTransferRequire(links.LinkVersion == stable.ExpectedConfigurationVersion,
            "Les correspondances ont changé. Rechargez-les.", "تغيرت المطابقات. أعد تحميلها.",
            "VERSION_CONFLICT", 409);
        await HaTransferDocumentAsync(tx, "ha.shops", stable.FromShopDocumentId, false, cancellation);
        await HaTransferDocumentAsync(tx, "ha.shops", stable.ToShopDocumentId, false, cancellation);
        await HaTransferDocumentAsync(tx, "ha.grids", SingleId, false, cancellation);
        // The set of model ids used by the lines must equal the model list exactly. With models
        // {A,B} and lines only for A, {A} is compared with {A,B} and fails.
        HaTransferRequire(stable.Lines.Select(x => x.ModelDocumentId).Distinct().OrderBy(x => x)
                .SequenceEqual(stable.Models.Select(x => x.DocumentId).OrderBy(x => x)),
            "Le relevé doit couvrir exactement les modèles du bon.",
            "يجب أن يشمل الكشف موديلات الوصل بالضبط.", "HA_TRANSFER_INVALID", 422);
        var pairs = new List<HabillementStockLink>();
        // Models are read in DocumentId order. Each model adds two links, source then destination,
        // so pairs ends with 2 × Models.Count entries.
        foreach (var expected in stable.Models.OrderBy(x => x.DocumentId))
        {
            var model = await HaTransferDocumentAsync(tx, "ha.models", expected.DocumentId, true, cancellation);
            HaTransferRequire(model is not null && model.Version == expected.Version,
                "Un modèle métier a changé. Rechargez-le.", "تغير موديل نشاط. أعد تحميله.",
                "VERSION_CONFLICT", 409);
            foreach (var shop in new[] { stable.FromShopDocumentId, stable.ToShopDocumentId })
            {
                var matches = links.Links.Links.Select(x => x.Link)
                    .Where(x => x.HaShopDocumentId == shop && x.HaModelDocumentId == expected.DocumentId)
                    .ToArray();
                // Each shop and model pair needs exactly one link, and that link must be in
                // "Observation" mode.
                HaTransferRequire(matches.Length == 1 && matches[0].Mode == "Observation",
                    "Une boutique ou un modèle n'a pas de correspondance unique.", "أحد المحلات أو الموديلات ليست له مطابقة وحيدة.",
                    "HA_TRANSFER_INCOMPATIBLE", 409);
                // This check makes CellLinks non-null for every kept link, which the line mapping
                // below relies on.
                HaTransferRequire(matches[0].Id != Guid.Empty && matches[0].Selection.CellLinks is not null
                    && matches[0].Selection.CellLinks.All(x => x is not null && x.ProductId != Guid.Empty),
                    "Une correspondance enregistrée est illisible.", "إحدى المطابقات المحفوظة غير مقروءة.",
                    "HA_TRANSFER_INCOMPATIBLE", 409);
                pairs.Add(matches[0]);
            }
        }
        // Each array holds one link per model, and Models is non-empty, so from[0] and to[0]
        // exist.
        var from = pairs.Where(x => x.HaShopDocumentId == stable.FromShopDocumentId).ToArray();
        var to = pairs.Where(x => x.HaShopDocumentId == stable.ToShopDocumentId).ToArray();
        var fromWarehouse = from[0].Selection.WarehouseId;
        var toWarehouse = to[0].Selection.WarehouseId;
        // The two warehouses must differ and neither may be reserved. Every link of a shop must
        // also point to that shop's warehouse.
        HaTransferRequire(fromWarehouse != toWarehouse && !HaTransferReserved(fromWarehouse)
            && !HaTransferReserved(toWarehouse) && from.All(x => x.Selection.WarehouseId == fromWarehouse)
            && to.All(x => x.Selection.WarehouseId == toWarehouse),
            "Les boutiques doivent correspondre à deux dépôts distincts et cohérents.",
            "يجب أن يقابل المحلان مستودعين مختلفين ومتناسقين.", "HA_TRANSFER_INCOMPATIBLE", 409);
        await tx.LockAsync("stock-settings", cancellation); await tx.LockAsync("warehouses", cancellation);
        await RequireWarehousesAsync(tx, cancellation);
        _ = await ActiveWarehouseAsync(tx, fromWarehouse, "Dépôt de départ", cancellation);
        _ = await ActiveWarehouseAsync(tx, toWarehouse, "Dépôt d'arrivée", cancellation);
        // Ids are made distinct and sorted, so each central model and product is checked once, in
        // a fixed order.
        foreach (var id in pairs.Select(x => x.Selection.VariantModelId).Distinct().OrderBy(x => x))
            if (await tx.ProductModelAsync(id, true, cancellation) is null)
                throw HaTransferError("HA_TRANSFER_INCOMPATIBLE", "Un modèle central est absent.", "أحد الموديلات المركزية مفقود.", 409);
        foreach (var id in pairs.SelectMany(x => x.Selection.CellLinks ?? []).Select(x => x.ProductId)
            .Distinct().OrderBy(x => x))
            if (await tx.ProductAsync(id, true, cancellation) is null)
                throw HaTransferError("HA_TRANSFER_INCOMPATIBLE", "Un article central est absent.", "إحدى المواد المركزية مفقودة.", 409);
        foreach (var pair in pairs)
        {
            // The selection is recomputed from current data. Its signature and keys must still
            // equal those stored on the link, otherwise HA_TRANSFER_STALE 409.
            var state = await HaSelectionAsync(tx, pair.Selection, false, cancellation);
            HaTransferRequire(state.Signature == pair.HaDimensionsSignature
                && state.ModelKey == pair.HaModelKey && state.ShopKey == pair.HaShopKey,
                "Les identités ou dimensions ont changé. Revérifiez les correspondances.",
                "تغيرت الهويات أو الأبعاد. تحقق من المطابقات مجددا.", "HA_TRANSFER_STALE", 409);
            await HaUniqueKeyAsync(tx, "ha.models", state.Model.Id, state.ModelKey, cancellation);
            await HaUniqueKeyAsync(tx, "ha.shops", state.Shop.Id, state.ShopKey, cancellation);
        }
        var cells = new List<HaTransferCell>();
        for (var i = 0; i < stable.Lines.Count; i++)
        {
            var line = stable.Lines[i];
            // Single succeeds because each side has exactly one link per model, and every line
            // model is in Models.
            var fromPair = from.Single(x => x.Selection.HaModelDocumentId == line.ModelDocumentId);
            var toPair = to.Single(x => x.Selection.HaModelDocumentId == line.ModelDocumentId);
            // Both shops' links must name the same variant model and give the same HaMappingKey,
            // so a cell resolved from the source side is valid for the destination.
            HaTransferRequire(fromPair.Selection.VariantModelId == toPair.Selection.VariantModelId
                && HaMappingKey(fromPair.Selection) == HaMappingKey(toPair.Selection),
                "Les deux boutiques doivent partager exactement les articles et axes du modèle.",
                "يجب أن يشترك المحلان في المواد ومحاور الموديل نفسها تماما.",
                "HA_TRANSFER_INCOMPATIBLE", 409);
            // A line matches on both color index and size and must hit exactly one cell. For
            // example, color 2 and size "M" must resolve to a single ProductId.
            var matches = fromPair.Selection.CellLinks!
                .Where(x => x.HaColorIndex == line.ColorIndex && x.HaSize == line.Size)
                .ToArray();
            HaTransferRequire(matches.Length == 1,
                "Une ligne ne correspond pas à une taille et couleur explicites.",
                "أحد الأسطر لا يطابق مقاسا ولونا صريحين.", "HA_TRANSFER_INCOMPATIBLE", 409);
            // The loop index i is stored, so each cell and result line points back to its request
            // position.
            cells.Add(new HaTransferCell(i, line.ModelDocumentId, fromPair.HaModelKey,
                line.ColorIndex, line.Size, matches[0].ProductId, line.Quantity));
        }
        // Links are sorted by Id and models by DocumentId, so the origin lists do not depend on
        // request order.
        var origin = new HaTransferOrigin(stable.TransferDocumentId, code, stable.Date,
            stable.FromShopDocumentId, stable.ToShopDocumentId,
            from[0].HaShopKey, to[0].HaShopKey, fromWarehouse, toWarehouse,
            links.LinkVersion,
            pairs.OrderBy(x => x.Id).ToArray(),
            stable.Models.OrderBy(x => x.DocumentId).ToArray(), cells);
        // The sent quantity fills the first and last quantity positions, and the three between are
        // zero.
        var sentLines = cells.Select(x => new HaTransferLineResult(
            x.LineIndex, x.ModelDocumentId, x.ModelKey, x.ColorIndex, x.Size, x.ProductId,
            x.Sent, 0, 0, 0, x.Sent)).ToArray();
        // The entity has status "envoye" and an invariant yyyy-MM-dd date. The carrier defaults to
        // "—" and the note to an empty string. Each line is an array of model key, color index,
        // size and quantity.
        var entity = new JsonObject { ["id"] = code, ["date"] = stable.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["from"] = origin.FromShopKey, ["to"] = origin.ToShopKey, ["status"] = "envoye",
            ["by"] = carrier ?? "—", ["note"] = note ?? "",
            ["lines"] = new JsonArray(cells.Select(x => (JsonNode?)new JsonArray(x.ModelKey, x.ColorIndex, x.Size, x.Sent)).ToArray()) };
        // Key uniqueness, the keyed document check and the command collision check all run before
        // transit is read and anything is applied.
        await HaUniqueKeyAsync(tx, "ha.transfers", stable.TransferDocumentId, code, cancellation);
        await TdKeyCheckAsync(tx, "ha.transfers", lnk.Td["ha.transfers"], stable.TransferDocumentId, J(entity), null, null, cancellation);
        await HaTransferDocumentCollisionAsync(tx, commandId, cancellation);
        var transit = await HaTransitReadAsync(tx, true, now, cancellation);
        // The operation moves stock from the source warehouse into the transit warehouse,
        // HabillementTransferTransit.WarehouseId.
        var operation = new HaTransferOperation("sent", entity, sentLines, "transfer", fromWarehouse,
            HabillementTransferTransit.WarehouseId);
        var products = await HaTransferProductsAsync(tx, origin, transit, cancellation);
        var result = await lnk.HaTransferApplyAsync(tx, host, commandId, origin, [], operation, transit,
            products, now, cancellation);
        // The returned id comes from the apply result, not from the request.
        return (result, result.TransferDocumentId);
    }
}
