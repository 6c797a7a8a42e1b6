/*
 * Records habillement stock transfers through two internal operations. The transit path hands
 * HaTransferMutateAsync a callback that rewrites the carrier, departure time and seal in the
 * stored transfer JSON. It reuses the lines of the last ledger event and posts a "none" movement
 * with empty warehouse ids. The send path runs inside ExecuteAsync's transaction: it validates the
 * request, takes locks, checks the mapping configuration version and resolves one Observation link
 * per model and shop. It then checks that the two shops map to two distinct warehouses and builds
 * cells, the document JSON and a "transfer" operation from the source warehouse to the transit
 * warehouse.
 */
using Evsaria.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    internal Task<HabillementTransferResult> MarkHabillementTransferInTransitInternallyAsync(Scope scope, Guid commandId, MarkHabillementTransferInTransit request, CancellationToken ct = default)
    {
        // A null request does not throw here: it passes Guid.Empty and zero versions to
        // HaTransferMutateAsync, which receives the callback and the token.
        return HaTransferMutateAsync(scope, commandId, "transit", request, request?.TransferDocumentId ?? Guid.Empty, request?.ExpectedTransferVersion ?? 0, request?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            // HaTransferOpen is given "envoye", the status the send path writes, before the node
            // is edited.
            var q = request!; HaTransferOpen(state, "envoye"); var data = HaTransferNode(state);
            data["status"] = "transit"; data["by"] = Rules.Text(q.Carrier, "Transporteur", 120);
            // A departure time of 14:05 is stored as "14:05" under the invariant culture, and no
            // time is stored as an empty string.
            data["dep"] = q.DepartureTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            data["seal"] = HaTransferOptional(q.Seal, 80) ?? string.Empty;
            // The lines are copied from the last ledger event's result, and "none" with empty
            // warehouse ids is the movement this step posts, unlike the send path's "transfer".
            return new("in-transit", data, state.Ledger.Events[^1].Result.Lines, "none", Guid.Empty, Guid.Empty, null, null);
        }, ct);
    }

    internal Task<HabillementTransferResult> CreateAndSendHabillementTransferInternallyAsync(Scope scope, Guid commandId, CreateAndSendHabillementTransfer request, CancellationToken ct = default)
    {
        HaTransferRight(scope);
        // ToArray copies Models and Lines into arrays, so the payload given to ExecuteAsync and
        // every later check read one fixed snapshot.
        var stable = request is null ? null : request with { Models = request.Models?.ToArray(), Lines = request.Lines?.ToArray() };
        return ExecuteAsync(scope, Permission.HABILLEMENT_STOCK_TRANSFER, commandId, "ha.stock.transfer.sent.internal", stable, async tx =>
        {
            using var _ = TdBegin(scope, false);
            var q = stable!;
            // The bon must be new (expected version 0) with two different shops. It needs 1 to 100
            // models with distinct ids and positive versions, and 1 to 100 lines with a
            // non-negative colour index, a non-blank size and a quantity from 1 to 999. A line
            // with quantity 1000 fails with 422.
            HaTransferRequire(q is not null && q.TransferDocumentId != Guid.Empty && q.ExpectedTransferVersion == 0
                && q.Date != default && q.FromShopDocumentId != Guid.Empty && q.ToShopDocumentId != Guid.Empty
                && q.FromShopDocumentId != q.ToShopDocumentId && q.ExpectedConfigurationVersion > 0
                && q.Models is { Count: > 0 and <= 100 } && q.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0)
                && q.Models.Select(x => x.DocumentId).Distinct().Count() == q.Models.Count
                && q.Lines is { Count: > 0 and <= 100 } && q.Lines.All(x => x is not null && x.ModelDocumentId != Guid.Empty
                    && x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.Quantity is > 0 and <= 999),
                "Préparez un nouveau bon avec ses boutiques, modèles et quantités entières.",
                "جهز وصلا جديدا بمحلاته وموديلاته وكمياته الصحيحة.", "HA_TRANSFER_INVALID", 422);
            var code = Rules.Text(q.Code, "Code du transfert", 40);
            // The code is first bounded to 40 characters by Rules.Text and must then match TdIdRx.
            HaTransferRequire(TdIdRx.IsMatch(code), "Code du transfert : lettres, chiffres et tirets seulement.", "رمز التحويل: حروف وأرقام وشرطات فقط.", "HA_TRANSFER_INVALID", 422);
            var at = _timeProvider.GetUtcNow(); var carrier = HaTransferOptional(q.Carrier, 120); var note = HaTransferOptional(q.Note, 240);
            await RequireTradeDocsAsync(tx, ct);
            // These four locks are taken in this fixed order before any of those documents are
            // read.
            await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops", "ha.transfers" }, ct);
            // The id must be absent under both "ha.transfers" and HaTransferKind, so an existing
            // bon is refused with 409 and not taken over.
            HaTransferRequire(await tx.TradeDocAsync("ha.transfers", q.TransferDocumentId, false, ct) is null && await tx.TradeDocAsync(HaTransferKind, q.TransferDocumentId, false, ct) is null,
                "Ce bon existe déjà. Un ancien transfert ne peut pas être adopté par ce moteur.",
                "هذا الوصل موجود مسبقا. لا يعتمد هذا المحرك تحويلا قديما.", "HA_TRANSFER_STALE", 409);
            var config = await HaLinksReadAsync(tx, true, ct);
            // Item1 of the configuration is its version, and Item2 holds the links searched below.
            HaTransferRequire(config.Item1 == q.ExpectedConfigurationVersion,
                "Les correspondances ont changé. Rechargez-les.", "تغيرت المطابقات. أعد تحميلها.", "VERSION_CONFLICT", 409);
            await HaTransferDocumentAsync(tx, "ha.shops", q.FromShopDocumentId, false, ct);
            await HaTransferDocumentAsync(tx, "ha.shops", q.ToShopDocumentId, false, ct);
            await HaTransferDocumentAsync(tx, "ha.grids", SingleId, false, ct);
            // The models and the distinct line models must form the same set. With models {A, B}
            // and lines only for A, the sorted sequences differ and the request fails.
            HaTransferRequire(q.Models.Select(x => x.DocumentId).OrderBy(x => x).SequenceEqual(q.Lines.Select(x => x.ModelDocumentId).Distinct().OrderBy(x => x)),
                "Le relevé doit couvrir exactement les modèles du bon.", "يجب أن يشمل الكشف موديلات الوصل بالضبط.", "HA_TRANSFER_INVALID", 422);
            var links = new List<HabillementStockLink>();
            // Models are visited in id order, so reads happen in the same order on every call.
            foreach (var model in q.Models.OrderBy(x => x.DocumentId))
            {
                var document = await HaTransferDocumentAsync(tx, "ha.models", model.DocumentId, true, ct);
                HaTransferRequire(document is not null && document.Version == model.Version,
                    "Un modèle métier a changé. Rechargez-le.", "تغير موديل نشاط. أعد تحميله.", "VERSION_CONFLICT", 409);
                foreach (var shop in new[] { q.FromShopDocumentId, q.ToShopDocumentId })
                {
                    // Each model needs exactly one Observation link per shop, so three models add
                    // six links.
                    var matches = config.Item2.Links.Select(x => x.Link).Where(x => x.Selection?.HaModelDocumentId == model.DocumentId && x.Selection.HaShopDocumentId == shop).ToArray();
                    HaTransferRequire(matches.Length == 1 && matches[0].Mode == "Observation",
                        "Une boutique ou un modèle n'a pas de correspondance unique.", "أحد المحلات أو الموديلات ليست له مطابقة وحيدة.", "HA_TRANSFER_INCOMPATIBLE", 409);
                    HaTransferRequire(matches[0].Id != Guid.Empty && matches[0].Selection.CellLinks is not null && matches[0].Selection.CellLinks.All(x => x is not null && x.ProductId != Guid.Empty),
                        "Une correspondance enregistrée est illisible.", "إحدى المطابقات المحفوظة غير مقروءة.", "HA_TRANSFER_INCOMPATIBLE", 409);
                    links.Add(matches[0]);
                }
            }
            // Each model added one link for each shop, so both arrays hold one entry per model and
            // index 0 exists.
            var fromLinks = links.Where(x => x.Selection.HaShopDocumentId == q.FromShopDocumentId).ToArray();
            var toLinks = links.Where(x => x.Selection.HaShopDocumentId == q.ToShopDocumentId).ToArray();
            var from = fromLinks[0].Selection.WarehouseId; var to = toLinks[0].Selection.WarehouseId;
            // The source links must all share one warehouse and the destination links another. The
            // two must differ, and neither may be reserved by HaTransferReserved.
            HaTransferRequire(from != to && !HaTransferReserved(from) && !HaTransferReserved(to)
                && fromLinks.All(x => x.Selection.WarehouseId == from) && toLinks.All(x => x.Selection.WarehouseId == to),
                "Les boutiques doivent correspondre à deux dépôts distincts et cohérents.", "يجب أن يقابل المحلان مستودعين مختلفين ومتناسقين.", "HA_TRANSFER_INCOMPATIBLE", 409);
            await tx.LockAsync("stock-settings", ct); await tx.LockAsync("warehouses", ct);
            await RequireWarehousesAsync(tx, ct);
            await ActiveWarehouseAsync(tx, from, "Dépôt de départ", ct);
            await ActiveWarehouseAsync(tx, to, "Dépôt d'arrivée", ct);
            // Central models and then products are checked in sorted, de-duplicated order. A
            // missing one throws 409.
            foreach (var id in links.Select(x => x.Selection.VariantModelId).Distinct().OrderBy(x => x))
                if (await tx.ProductModelAsync(id, true, ct) is null) throw HaTransferError("HA_TRANSFER_INCOMPATIBLE", "Un modèle central est absent.", "أحد الموديلات المركزية مفقود.", 409);
            foreach (var id in links.SelectMany(x => x.Selection.CellLinks ?? Array.Empty<HaStockCellLink>()).Select(x => x.ProductId).Distinct().OrderBy(x => x))
                if (await tx.ProductAsync(id, true, ct) is null) throw HaTransferError("HA_TRANSFER_INCOMPATIBLE", "Un article central est absent.", "إحدى المواد المركزية مفقودة.", 409);
            foreach (var link in links)
            {
                // The selection is rebuilt from current data. A signature or key that differs from
                // the one stored on the link means the mapping is stale.
                var selection = await HaSelectionAsync(tx, link.Selection, false, ct);
                HaTransferRequire(selection.Signature == link.HaDimensionsSignature && selection.ModelKey == link.HaModelKey && selection.ShopKey == link.HaShopKey,
                    "Les identités ou dimensions ont changé. Revérifiez les correspondances.", "تغيرت الهويات أو الأبعاد. تحقق من المطابقات مجددا.", "HA_TRANSFER_STALE", 409);
                await HaUniqueKeyAsync(tx, "ha.models", selection.Model.Id, selection.ModelKey, ct);
                await HaUniqueKeyAsync(tx, "ha.shops", selection.Shop.Id, selection.ShopKey, ct);
            }
            var cells = new List<HaTransferCell>();
            for (var lineIndex = 0; lineIndex < q.Lines.Count; lineIndex++)
            {
                var line = q.Lines[lineIndex];
                // Single cannot find duplicates here, because the loop above kept one link per
                // model and shop.
                var sourceLink = fromLinks.Single(x => x.Selection.HaModelDocumentId == line.ModelDocumentId);
                var destinationLink = toLinks.Single(x => x.Selection.HaModelDocumentId == line.ModelDocumentId);
                // The product id is read from the source link only. Requiring the same variant
                // model and HaMappingKey on both sides keeps it valid for the destination.
                HaTransferRequire(sourceLink.Selection.VariantModelId == destinationLink.Selection.VariantModelId && HaMappingKey(sourceLink.Selection) == HaMappingKey(destinationLink.Selection),
                    "Les deux boutiques doivent partager exactement les articles et axes du modèle.", "يجب أن يشترك المحلان في المواد ومحاور الموديل نفسها تماما.", "HA_TRANSFER_INCOMPATIBLE", 409);
                // Colour index and size must pick exactly one cell. None or several fail with 409.
                var matches = sourceLink.Selection.CellLinks!.Where(x => x.HaColorIndex == line.ColorIndex && x.HaSize == line.Size).ToArray();
                HaTransferRequire(matches.Length == 1, "Une ligne ne correspond pas à une taille et couleur explicites.", "أحد الأسطر لا يطابق مقاسا ولونا صريحين.", "HA_TRANSFER_INCOMPATIBLE", 409);
                cells.Add(new(lineIndex, line.ModelDocumentId, sourceLink.HaModelKey, line.ColorIndex, line.Size, matches[0].ProductId, line.Quantity));
            }
            var origin = new HaTransferOrigin(
                q.TransferDocumentId, code, q.Date, q.FromShopDocumentId, q.ToShopDocumentId,
                fromLinks[0].HaShopKey, toLinks[0].HaShopKey, from, to, config.Item1, links.OrderBy(x => x.Id).ToArray(), q.Models.OrderBy(x => x.DocumentId).ToArray(), cells);
            // Each result line carries the sent quantity in its first and last numeric slots, with
            // zeros between them.
            var lines = cells.Select(x => new HaTransferLineResult(x.LineIndex, x.ModelDocumentId, x.ModelKey, x.ColorIndex, x.Size, x.ProductId, x.Sent, 0, 0, 0, x.Sent)).ToArray();
            // Each stored line is a compact array [modelKey, colorIndex, size, sent]. A missing
            // carrier is shown as "—".
            var data = new JsonObject
            {
                ["id"] = code,
                ["date"] = q.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["from"] = origin.FromShopKey,
                ["to"] = origin.ToShopKey,
                ["status"] = "envoye",
                ["by"] = carrier ?? "—",
                ["note"] = note ?? string.Empty,
                ["lines"] = new JsonArray(cells.Select(x => (JsonNode)new JsonArray(JsonValue.Create(x.ModelKey), JsonValue.Create(x.ColorIndex), JsonValue.Create(x.Size), JsonValue.Create(x.Sent))).ToArray())
            };
            // The code must be unique among transfers, then the serialized document passes
            // TdKeyCheckAsync, and the command id is checked for a document collision.
            await HaUniqueKeyAsync(tx, "ha.transfers", q.TransferDocumentId, code, ct);
            await TdKeyCheckAsync(tx, "ha.transfers", Td["ha.transfers"], q.TransferDocumentId, J(data), null, null, ct);
            await HaTransferDocumentCollisionAsync(tx, commandId, ct);
            var transit = await HaTransitReadAsync(tx, true, at, ct);
            // Stock leaves the source warehouse for HabillementTransferTransit.WarehouseId, not
            // for the destination warehouse.
            var operation = new HaTransferOperation("sent", data, lines, "transfer", from, HabillementTransferTransit.WarehouseId, null, null);
            var push = await HaTransferProductsAsync(tx, origin, transit, ct);
            // The list of earlier events is empty because the bon did not exist before this
            // command.
            var result = await HaTransferApplyAsync(tx, scope, commandId, origin, Array.Empty<HaTransferEvent>(), operation, transit, push, at, ct);
            // The tuple returns the result together with the transfer document id it carries.
            return (result, result.TransferDocumentId);
        }, ct);
    }
}
