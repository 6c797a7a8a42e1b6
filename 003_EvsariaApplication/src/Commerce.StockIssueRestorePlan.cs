/*
 * Builds a restore plan for cancelling a stock issue by re-reading and checking everything the
 * issue recorded. It checks the document's own shape, then the product, balance, warehouse,
 * serials and lots. Any mismatch throws a 409 RuleException or StockIssueChanged instead of
 * returning a partial plan. When `locked` is true, the warehouses lock, the product read and
 * serial reads use the locking variants. The returned plan carries the checked entities and the
 * before and after warehouse quantities for the reversal.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private static async Task<StockIssueRestorePlan> ReadStockIssueRestorePlanAsync(IUnitOfWork tx, StockDocument doc, bool locked, CancellationToken ct)
    {
        if (doc.Cancel is not null)
        {
            throw new RuleException("ALREADY_CANCELLED", "Cette sortie est déjà annulée. / هذا الإخراج ملغى مسبقا.", 409);
        }

        if (doc.ReversalOf is not null)
        {
            throw new RuleException("IS_REVERSAL", "Une remise en stock ne s’annule pas comme une sortie. / لا يلغى الإرجاع للمخزون كإخراج.", 409);
        }

        var ids = doc.Identities;
        // Only a single-line issue with recorded identities can be restored; other kinds and
        // multi-line documents are refused here.
        if (ids is null || doc.Kind != "Issue" || doc.Lines.Count != 1)
        {
            throw new RuleException("NOT_IDENTIFIED_ISSUE", "Cette pièce n’est pas une sortie identifiée. / هذه الوثيقة ليست إخراجا محدد الهويات.", 409);
        }

        var line = doc.Lines[0];
        // Issue lines store a negative delta, so negating gives the positive amount to put back;
        // for example, -3000 gives 3000, which is three units in milli.
        var quantity = -line.DeltaMilli;
        // Serials must cover whole units one-to-one: 3000 needs exactly three distinct serials,
        // while 2500 with any serial fails. Lot quantities must each be positive, be distinct by
        // Id and sum exactly to the quantity.
        if (quantity <= 0
            || quantity > Rules.MaxQuantity
            || line.AfterMilli != line.BeforeMilli - quantity
            || ids.Serials.Count > 500
            || ids.Lots.Count > 500
            || ids.Serials.Select(option => option.Id).Distinct().Count() != ids.Serials.Count
            || ids.Lots.Select(option => option.Id).Distinct().Count() != ids.Lots.Count
            || (ids.Serials.Count > 0 && (quantity % 1000L != 0 || ids.Serials.Count != quantity / 1000L))
            || (ids.Lots.Count > 0 && (ids.Lots.Any(option => option.QuantityMilli <= 0 || option.QuantityMilli > Rules.MaxQuantity) || ids.Lots.Sum(option => option.QuantityMilli) != quantity)))
        {
            throw StockIssueChanged("Le plan d’origine de la sortie est incomplet.", "خطة الإخراج الأصلية غير مكتملة.");
        }

        // The warehouses lock is taken only in locked mode and only once warehouses are set up,
        // before any product or balance read.
        if (locked && await tx.WarehousesReadyAsync(ct))
        {
            await tx.LockAsync("warehouses", ct);
        }

        var product = await tx.ProductAsync(line.ProductId, locked, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (product.Archived)
        {
            throw new RuleException("PRODUCT_ARCHIVED", "Réactivez l’article avant de remettre son stock. / أعد تفعيل المادة قبل إرجاع مخزونها.", 409);
        }

        if (!product.TrackStock || product.Unit != line.Unit)
        {
            throw StockIssueChanged("La nature ou l’unité de l’article a changé. Vérifiez la sortie d’origine.", "تغيرت طبيعة المادة أو وحدتها. تحقق من الإخراج الأصلي.");
        }

        var stock = await tx.StockBalanceAsync(product.Id, ct);
        // The limits are written as `MaxQuantity - quantity` so the check itself cannot overflow
        // when adding the restored amount.
        if (stock.QuantityMilli > Rules.MaxQuantity - quantity || stock.Revision >= StockRules.MaxRevision)
        {
            throw StockIssueChanged("La remise en stock dépasserait les limites de stock.", "الإرجاع للمخزون يتجاوز حدود المخزون.");
        }

        var tracking = await StockTrackingAsync(tx, product.Id, ct);
        // Identity handling applies if the product tracks serials or lots now, or if the issue
        // recorded any.
        var identityTracking = tracking.Serials || tracking.Lots || ids.Serials.Count > 0 || ids.Lots.Count > 0;
        var warehousesReady = await tx.WarehousesReadyAsync(ct);
        // Without warehouses, nothing is held outside the principal stock, so the secondary total
        // is zero.
        var globalQuantity = warehousesReady ? await tx.SecondaryWarehouseQuantityAsync(product.Id, ct) : 0;
        var warehouse = ids.WarehouseId;
        var warehouseName = "PRINCIPAL";
        var identityMap = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        // Tracked identities with stock in secondary warehouses need an established identity map,
        // or their locations are unknown.
        if (identityTracking && globalQuantity != 0 && !identityMap.Established)
        {
            throw StockLocationRequired();
        }

        // An empty warehouse Id means the principal stock, whose name stays "PRINCIPAL".
        if (warehouse != Guid.Empty)
        {
            await RequireWarehousesAsync(tx, ct);
            await ActiveWarehouseAsync(tx, warehouse, "Dépôt d’origine", ct);
            var activated = await tx.WarehouseAsync(warehouse, ct);
            warehouseName = activated.Name;
            // An issue from a named warehouse must have a warehouse document with the same Id: an
            // uncancelled "Count" from and to that warehouse, with one line for this product of
            // -quantity.
            var original = await tx.WarehouseDocumentAsync(doc.Id, ct);
            if (original is null
                || original.Cancel is not null
                || original.Kind != "Count"
                || original.FromWarehouseId != warehouse
                || original.ToWarehouseId != warehouse
                || original.Lines.Count != 1
                || original.Lines[0].ProductId != product.Id
                || original.Lines[0].DeltaMilli != -quantity)
            {
                throw StockIssueChanged("Le comptage d’origine du dépôt ne correspond plus à cette sortie.", "عد المستودع الأصلي لم يعد يطابق هذا الإخراج.");
            }
        }

        // Principal stock is derived as total minus secondary; for example, 10000 total with 4000
        // in secondary warehouses leaves 6000.
        var warehouseQuantity = warehouse == Guid.Empty
            ? stock.QuantityMilli - globalQuantity
            : await tx.WarehouseQuantityAsync(warehouse, product.Id, ct);
        if (warehouseQuantity < 0 || warehouseQuantity > Rules.MaxQuantity - quantity)
        {
            throw StockIssueChanged("Le stock du dépôt ne permet pas cette remise en stock.", "مخزون المستودع لا يسمح بهذا الإرجاع.");
        }

        // Tracking enabled after the issue would leave restored stock without identities, so it is
        // refused.
        if ((tracking.Serials && ids.Serials.Count == 0) || (tracking.Lots && ids.Lots.Count == 0))
        {
            throw StockIssueChanged("Un suivi a été ajouté après la sortie. Rapprochez les identités avant de l’annuler.", "أضيف تتبع بعد الإخراج. طابق الهويات قبل إلغائه.");
        }

        var serials = new List<SerialNumber>();
        if (ids.Serials.Count > 0)
        {
            await RequireSerialsAsync(tx, ct);
            // Serials are visited in Id order, so locking reads always run in the same sequence.
            foreach (var selected in ids.Serials.OrderBy(option => option.Id))
            {
                var serial = locked
                    ? await tx.SerialNumberAsync(selected.Id, ct)
                    : await tx.ReadSerialNumberAsync(selected.Id, ct);
                // A serial qualifies only if it is still Out, has the same identifiers and is
                // exactly one version past the recorded one. Its last history entry must also be a
                // WriteOff naming this document.
                if (serial is not null
                    && serial.ProductId == product.Id
                    && serial.Status == "Out"
                    && serial.Version == selected.Version + 1
                    && serial.Serial == selected.Serial
                    && serial.Serial2 == selected.Serial2)
                {
                    var last = serial.History.LastOrDefault();
                    if (last is not null
                        && last.Action == "WriteOff"
                        && last.Detail?.EndsWith(" · Stock " + doc.Id, StringComparison.Ordinal) == true)
                    {
                        serials.Add(serial);
                        continue;
                    }
                }

                // One unmatched serial aborts the whole plan; none are skipped.
                throw StockIssueChanged("Un appareil est modifié, restauré ou revendu depuis cette sortie. Aucune identité ne sera remplacée.", "تغير جهاز أو أعيد أو بيع منذ هذا الإخراج. لن تستبدل أي هوية.");
            }

            var counts = await tx.SerialCountsAsync(ct);
            var productStatus = (product.Id, "InStock");
            var sourceCount = counts.GetValueOrDefault(productStatus);
            // For the principal stock, serials listed in the identity map are treated as located
            // elsewhere and are subtracted.
            var destinationCount = warehouse == Guid.Empty
                ? sourceCount - identityMap.Serials.Count
                : identityMap.Serials.Count(entry => entry.WarehouseId == warehouse);
            // Known in-stock serials plus the restored ones must fit the stock after restoring.
            // For example, 2 in stock plus 3 restored needs at least 5000 milli in the total and
            // in the warehouse.
            if (((long)sourceCount + serials.Count) * 1000L > stock.QuantityMilli + quantity
                || ((long)destinationCount + serials.Count) * 1000L > warehouseQuantity + quantity)
            {
                throw StockIssueChanged("Le nombre d’appareils connus ne correspond pas au stock physique.", "عدد الأجهزة المعروفة لا يطابق المخزون الفعلي.");
            }
        }

        var lots = new List<(Lot Lot, long Quantity)>();
        if (ids.Lots.Count > 0)
        {
            await RequireLotsAsync(tx, ct);
            // Lot entries without an Id are not checked or added to the plan.
            foreach (var selected in ids.Lots.Where(entry => entry.Id is not null).OrderBy(entry => entry.Id))
            {
                var lot = await tx.LotAsync(selected.Id!.Value, ct);
                // The lot's remaining quantity plus the restored amount must stay within both
                // MaxQuantity and its initial quantity.
                if (lot is not null
                    && lot.ProductId == product.Id
                    && lot.Number == selected.Number
                    && lot.ExpiryDate == selected.ExpiryDate
                    && lot.RemainingMilli <= Rules.MaxQuantity - selected.QuantityMilli
                    && lot.RemainingMilli + selected.QuantityMilli <= lot.InitialMilli)
                {
                    var movements = await tx.LotMovementsAsync(lot.Id, ct);
                    // Exactly one movement may come from this document; zero or several means
                    // the lot history no longer matches a single write-off.
                    var relevant = movements.Where(entry => entry.SourceId == doc.Id).ToArray();
                    if (relevant.Length != 1 || relevant[0].Kind != "WriteOff" || relevant[0].QuantityMilli != -selected.QuantityMilli || relevant[0].ProductId != product.Id)
                    {
                        throw StockIssueChanged("L’historique du lot ne correspond pas au plan de sortie.", "سجل الحصة لا يطابق خطة الإخراج.");
                    }

                    lots.Add((lot, selected.QuantityMilli));
                    continue;
                }

                throw StockIssueChanged("Un lot d’origine a changé ou sa quantité ne permet plus cette annulation.", "تغيرت حصة أصلية أو لم تعد كميتها تسمح بهذا الإلغاء.");
            }
        }

        // The reversal context records the warehouse quantity before and after the restore, the
        // after value being warehouseQuantity + quantity.
        return new StockIssueRestorePlan(product, stock, quantity, warehouse, warehouseQuantity, serials, lots, new StockIssueReversalContext(doc, product.Id, product.Reference, product.Name, product.Unit, warehouseName, warehouseQuantity, warehouseQuantity + quantity));
    }
}
