// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of IssueIdentifiedStockAsync (built: wrapper over IssueIdentifiedStockInTxAsync of .62, the copy that fits Core StockIssueRequest):98
    public Task<StockDocument> IssueIdentifiedStockAsync(Scope scope, Guid commandId, StockIssueRequest request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.AdjustStock, commandId, "serial.stock.issue", request, async tx =>
    {
        // The product must exist or the issue stops with PRODUCT_NOT_FOUND before any schema or
        // identity checks run.
        var p = await tx.ProductAsync(request.ProductId, false, ct) ?? throw new RuleException("PRODUCT_NOT_FOUND", "Produit introuvable / منتج غير موجود");
        // The warehouse schema check comes before the serial and lot readiness checks, so an
        // incomplete schema is reported first even when identity storage is also missing.
        if (!await tx.WarehouseMutationReadyAsync(ct)) throw new RuleException("SCHEMA_INCOMPLETE", "Le schéma des dépôts doit être complété avant de choisir des lots ou appareils ciblés. / يجب إكمال مخطط المستودعات قبل اختيار الحصص أو الأجهزة المحددة.");
        var serialsReady = await tx.SerialsReadyAsync(ct);
        var lotsReady = await tx.LotsReadyAsync(ct);
        // Serials or lots are only selectable when at least one of the two identity stores is
        // ready, otherwise the shared identity-required error is thrown.
        if (!serialsReady && !lotsReady) throw StockIdentityRequired();
        // A product counts as serial tracked only when serial storage is ready and its serial
        // record exists with Enabled set; a missing record gives false.
        var serialEnabled = serialsReady && (await tx.SerialProductAsync(p.Id, ct))?.Enabled == true;
        var lotTracked = lotsReady && await tx.LotTrackedAsync(p.Id, ct);
        // A product tracked by neither serial nor lot is refused, since this path exists only to
        // issue named identities.
        if (!serialEnabled && !lotTracked) throw new RuleException("STOCK_IDENTITY_NOT_TRACKED", "Cet article n’est pas suivi par numéro de lot ou de série. / هذه المادة غير متتبعة برقم الحصة أو التسلسلي.");
        // Without a caller document, one is built from the request's type, time, note and lines
        // plus the scope's user and device, with an empty id that the next step replaces.
        var doc = request.Document ?? new StockDocument(Guid.Empty, request.Type, request.OccurredAt, scope.UserId, scope.DeviceId, request.Note, request.Lines);
        // Every call gets a fresh document id, even for a supplied document. Serial ids are
        // deduplicated and lot lines keep only positive quantities, ordered by lot id: lines for
        // three lots with +500, 0 and +200 keep two, sorted by their ids.
        doc = doc with { Id = Guid.NewGuid(), Identities = (doc.Identities ?? new StockIdentityDocument()) with { Serials = [.. request.SerialIds.Distinct()], Lots = [.. request.LotLines.Where(x => x.QuantityMilli > 0).OrderBy(x => x.LotId)] } };
        StockIdentityRules.ValidateDocument(doc);
        // Serial records are fetched only for a serial tracked product with at least one id;
        // otherwise the list stays empty and the ownership check below passes.
        var serials = serialEnabled && request.SerialIds.Count > 0 ? await tx.SerialNumbersByIdsAsync(request.SerialIds, ct) : [];
        // Each requested id must resolve to a record of this product, which is checked by
        // comparing the fetched count with the requested count.
        if (serialEnabled && request.SerialIds.Count > 0 && (serials.Count != request.SerialIds.Count || serials.Any(x => x.ProductId != p.Id))) throw new RuleException("SERIAL_DOCUMENT_UNAVAILABLE", "Un appareil sélectionné est introuvable ou appartient à un autre article. / أحد الأجهزة المختارة غير موجود أو يخص مادة أخرى.");
        // An empty warehouse id means an untargeted issue: no warehouse list is read and the flow
        // checks below are skipped.
        var warehouses = doc.WarehouseId == Guid.Empty ? [] : await tx.WarehousesAsync(ct);
        if (doc.WarehouseId != Guid.Empty && warehouses.All(x => x.Id != doc.WarehouseId)) throw new RuleException("WAREHOUSE_NOT_FOUND", "Dépôt introuvable. / المستودع غير موجود.");
        // Each requested serial and lot is paired with the document's warehouse for the flow
        // queries; the lists stay null when no warehouse is named.
        var sid = doc.WarehouseId == Guid.Empty ? null : request.SerialIds.Select(x => (x, doc.WarehouseId)).ToList();
        var lid = doc.WarehouseId == Guid.Empty ? null : request.LotLines.Select(x => (x.LotId, doc.WarehouseId)).ToList();
        // With a warehouse named, the flow query must report every requested serial as currently
        // there; if serial storage is not ready, any warehouse-targeted call fails here, even one
        // with no serials.
        if (sid is not null && (!serialsReady || await tx.ActiveWarehouseFlowNumbersAsync(sid, true, ct) != request.SerialIds.Count)) throw new RuleException("SERIAL_DOCUMENT_UNAVAILABLE", "Un appareil sélectionné n’est pas actuellement dans ce dépôt. / أحد الأجهزة المختارة ليس في هذا المستودع حالياً.");
        // Same rule for lots: every requested lot line must be active in the named warehouse, and
        // lot storage must be ready.
        if (lid is not null && (!lotsReady || await tx.ActiveWarehouseFlowLotsAsync(lid, true, ct) != request.LotLines.Count)) throw new RuleException("LOT_DOCUMENT_UNAVAILABLE", "Un lot sélectionné n’est pas actuellement dans ce dépôt. / حصة مختارة ليست في هذا المستودع حالياً.");
        // A named warehouse turns the issue into a warehouse count: it gets an INV number, a
        // warehouse document and a WarehouseCount movement further down.
        var invTrace = doc.WarehouseId != Guid.Empty;
        string? number = null;
        if (invTrace)
        {
            if (!warehouses.Any(x => x.Id == doc.WarehouseId)) throw new RuleException("WAREHOUSE_NOT_FOUND", "Dépôt introuvable. / المستودع غير موجود.");
            if (!await tx.PhysicalEvidenceReadyAsync(ct)) throw PhysicalEvidenceUnavailable();
            var year = AlgYear(doc.OccurredAt);
            // The INV number is built from the year AlgYear gives for the occurrence time and the
            // next counter of that INV series.
            number = WarehouseRules.Number("INV", year, await tx.NextWarehouseNumberAsync("INV", year, ct));
        }
        // Only active movements up to the occurrence time are replayed, so a backdated document is
        // judged against the stock as it stood then.
        var result = StockRules.Apply(p, doc.Lines, (await tx.ActiveMovementsAsync(p.Id, ct)).Where(m => m.OccurredAt <= doc.OccurredAt));
        if (result.After < 0) throw new RuleException("NEGATIVE_STOCK", StockIdentityRequired().Message);
        // A missing warehouse balance row is replaced by a zero balance, so a first count in a
        // warehouse starts from 0.
        var wb = invTrace ? await tx.WarehouseProductBalanceAsync(doc.WarehouseId, p.Id, ct) ?? new WarehouseProductBalanceView(doc.WarehouseId, p.Id, p.Reference, p.Name, p.Unit, 0, null, 0, 0) : null;
        if (wb is not null && wb.StockMilli < 0) throw new RuleException("INSUFFICIENT_STOCK", "Le dépôt contient déjà moins que l’hypothétique correspondance du stock agrégé. / المستودع يحتوي بالفعل على أقل من التوافق الافتراضي للمخزون الإجمالي.");
        // After minus Delta is the aggregate stock before this document; for example After 300 and
        // Delta 500 give -200, which refuses a warehouse count.
        if (wb is not null && result.After - result.Delta < 0) throw new RuleException("WAREHOUSE_MAP_INCOMPLETE", "Le stock général a une partie non affectée à un dépôt : inventaire refusé. / المخزون العام يحوي جزءا غير معين لمستودع: الجرد مرفوض.");
        var before = wb?.QuantityMilli ?? 0;
        // Warehouse quantities are in milli units: before 4000 and Delta -1500 give after 2500.
        var after = before + result.Delta;
        if (invTrace && after < 0) throw new RuleException("INSUFFICIENT_WAREHOUSE_STOCK", "Ce dépôt ne contient pas assez de cet article. / هذا المستودع لا يحتوي على كمية كافية من هذه المادة.");
        if (serialEnabled && request.SerialIds.Count > 0)
        {
            var numberMap = res(result, p.UsesRationalQuantity);
            // Dividing after by 1000 gives whole units with integer division, so an after of 2500
            // allows at most 2 serials.
            if (invTrace && request.SerialIds.Count > after / 1000) throw new RuleException("SERIAL_QUANTITY", "Le nombre d’appareils choisis dépasse la quantité saisie pour ce dépôt. / عدد الأجهزة المختارة يتجاوز الكمية المسجلة لهذا المستودع.");
            // Resolution uses the chosen serials and the product's serials whose status is
            // InStock, with the document type, warehouse and requested count.
            var context = WarehouseIdentityRules.ResolveSerialIssue(p.Id, (doc.Type, doc.WarehouseId, request.SerialIds.Count), serials, (await tx.ActiveWarehouseSerialNumbersAsync(p.Id, null, ct)).Where(x => x.Status == "InStock").ToList());
            var warehouse = doc.WarehouseId == Guid.Empty ? Guid.Empty : doc.WarehouseId;
            var sql = $"{SerialNumberRules.StockIssueDocumentLimitSql}update serial_numbers set status='Stocked',version=version+1,history=history||(@event)::jsonb where product_id=@product and id=any(@ids) and status='InStock' and new.id=any(@ids)";
            // Physical evidence is revalidated right before the raw update, so the update runs
            // against evidence checked at that point.
            await tx.RevalidatePhysicalEvidenceAsync(ct);
            // The raw update moves each requested serial from InStock to Stocked, bumps its
            // version and appends the event; the document is refused unless the number of updated
            // rows equals the number of requested ids.
            if (await tx.ExecuteRawAsync(sql, ct, ("product", p.Id), ("ids", request.SerialIds.ToArray()), ("event", JsonSerializer.Serialize(SerialRules.Event("StockIssue", scope.UserId, doc.OccurredAt, request.Numbers.Select(x => (x.SerialNumberId, x.QuantityMilli)).ToArray())), (string?)null)) != request.SerialIds.Count) throw new RuleException("SERIAL_DOCUMENT_UNAVAILABLE", "Un appareil ou l’inventaire des appareils suivis a changé : contrôle les mouvements physiques puis réessaie. / تغير جهاز أو جرد الأجهزة المتتبعة: تحقق من الحركات المادية ثم أعد المحاولة.");
            if (warehouse != Guid.Empty) foreach (var serial in serials) await tx.SetWarehouseSerialAsync(p.Id, serial.Id, warehouse, ct);
            // Each fetched serial needs an entry in numberMap under its number; its quantity goes
            // into the saved record's history event alongside status Stocked and the next version.
            foreach (var serial in serials) if (!numberMap.TryGetValue(serial.Number, out var quantity)) throw new RuleException("SERIAL_DOCUMENT_UNAVAILABLE", "Un appareil ou l’inventaire des appareils suivis a changé : contrôle les mouvements physiques puis réessaie. / تغير جهاز أو جرد الأجهزة المتتبعة: تحقق من الحركات المادية ثم أعد المحاولة."); else await tx.SaveSerialNumberAsync(serial with { Status = "Stocked", Version = serial.Version + 1, History = [.. serial.History, SerialRules.Event("StockIssue", scope.UserId, doc.OccurredAt, [(serial.Id, quantity)])] }, ct);
        }
        if (lotTracked && request.LotLines.Count > 0)
        {
            // For a count, the lot quantities must leave warehouse lot balances consistent with
            // the document lines; the product filter is passed only when physical evidence is
            // ready.
            if (invTrace && !LotRules.WarehousePreservesLotBalances(request.LotLines.Select(x => (x.LotId, x.QuantityMilli)), await tx.WarehouseLotBalancesAsync(doc.WarehouseId, await tx.PhysicalEvidenceReadyAsync(ct) ? p.Id : null, ct), doc.Lines.Select(x => (x.ProductId, x.DeltaMilli)))) throw LotRules.WarehouseBalanceMismatch();
            var targetWarehouse = doc.WarehouseId == Guid.Empty ? Guid.Empty : doc.WarehouseId;
            // Lot issues are refused when warehouse mutation is not ready, when there are more lot
            // lines than tx.MaxLots, or when the flow recount no longer matches the number of
            // requested lot lines.
            if ((invTrace && targetWarehouse == Guid.Empty) || !await tx.WarehouseMutationReadyAsync(ct) || request.LotLines.Count > tx.MaxLots || (lid is not null && await tx.ActiveWarehouseFlowLotsAsync(lid, true, ct) != request.LotLines.Count)) throw StockIdentityRequired();
            // Start from the request's lines; both branches below replace them with the resolver's
            // output.
            var filteredLotLines = request.LotLines.ToList();
            if (targetWarehouse != Guid.Empty)
            {
                var state = await tx.ProductLotGraphStateAsync(ct);
                var snapshot = await tx.WarehouseIdentityMapAsync(p.Id, ct);
                var created = new HashSet<(Guid WarehouseId, Guid ProductId, Guid LotId)>();
                // Batch references are gathered once per product and lot across every warehouse,
                // so a lot created in a new warehouse reuses the reference it has elsewhere.
                var references = snapshot.Lots.DistinctBy(x => (x.ProductId, x.LotId)).Select(x => (x.ProductId, x.LotId, Reference: BatchReference(x.BatchNumber))).ToList();
                // For each distinct lot not yet mapped to the target warehouse, a CreateLot graph
                // operation runs at the current history and balance revisions and must affect
                // exactly one row; each success is recorded in created.
                foreach (var x in request.LotLines.DistinctBy(x => (targetWarehouse, ProductId: p.Id, x.LotId))) if (snapshot.Lots.Count(row => row.ProductId == p.Id && row.LotId == x.LotId && row.WarehouseId == targetWarehouse) == 0) if (await WarehouseTransactionsRow.Execute(tx, OperationGraphKind.CreateLot, (long)state.HistoryRevision, (long)state.BalanceRevision, [JsonSerializer.Serialize(new { targetWarehouse, product = p.Id, id = x.LotId, reference = BatchReference(snapshot.Lots.FirstOrDefault(row => row.ProductId == p.Id && row.LotId == x.LotId)?.BatchNumber), created = doc.OccurredAt })], ct) != 1) throw StockIdentityRequired(); else created.Add((targetWarehouse, p.Id, x.LotId));
                // Lots just created are added to the snapshot with zero balances, so the resolver
                // sees them; the flag is set when the lot had no reference in any warehouse.
                var loadedSnapshot = snapshot with { Lots = [.. snapshot.Lots.Concat(created.Select(x => new WarehouseLotBalance(x.WarehouseId, x.ProductId, x.LotId, references.FirstOrDefault(reference => reference.ProductId == x.ProductId && reference.LotId == x.LotId).Reference, 0, !references.Any(reference => reference.ProductId == x.ProductId && reference.LotId == x.LotId), null, 0, 0, 1, 0, 0, 0, 0)))] };
                filteredLotLines = WarehouseIdentityRules.ResolveLotIssue(p.Id, (doc.Type, targetWarehouse, result.Delta), request.LotLines, loadedSnapshot).ToList();
            }
            else filteredLotLines = WarehouseIdentityRules.ResolveLotIssue(p.Id, (doc.Type, targetWarehouse, result.Delta), request.LotLines, await tx.WarehouseIdentityMapAsync(p.Id, ct)).ToList();
            var lids = filteredLotLines.Select(x => x.LotId).Distinct().ToArray();
            var lots = await tx.LotsByIdsAsync(lids, ct);
            // Resolved lots must all exist, belong to this product and not be quarantined, and
            // their quantities must sum exactly to Delta: a Delta of -1500 needs lines such as
            // -1000 and -500.
            if (lots.Count != lids.Length || lots.Any(x => x.ProductId != p.Id || x.State == LotState.Quarantined) || filteredLotLines.Sum(x => x.QuantityMilli) != result.Delta) throw new RuleException("LOT_DOCUMENT_UNAVAILABLE", "Un lot sélectionné n'est pas attribué à cet article ou dépasse la quantité professionnelle. / حصة مختارة غير مرتبطة بهذه المادة أو تتجاوز الكمية التجارية.");
            // For counts, each resolved line's warehouse-before value must be non-negative and
            // equal to the value the request carried for that lot.
            if (invTrace && (!await tx.PhysicalEvidenceReadyAsync(ct) || filteredLotLines.Any(x => (x.WarehouseBeforeMilli ?? 0) < 0 || x.WarehouseBeforeMilli != request.LotLines.FirstOrDefault(y => y.LotId == x.LotId)?.WarehouseBeforeMilli))) throw new RuleException("WAREHOUSE_LOT_MISMATCH", "Le solde d’un lot dans ce dépôt a changé : recalcule avant l’inventaire. / تغير رصيد حصة في هذا المستودع: أعد الحساب قبل الجرد.");
            // Negative quantities are summed per lot against its remaining stock: remaining 800
            // with lines -500 and -400 gives -100 and is refused.
            foreach (var lot in filteredLotLines.Where(l => l.QuantityMilli < 0).GroupBy(l => l.LotId)) if (lots.Single(x => x.Id == lot.Key).RemainingMilli + lot.Sum(x => x.QuantityMilli) < 0) throw new RuleException("INSUFFICIENT_LOT_STOCK", "Un lot ne contient pas assez de quantité. / حصة لا تحتوي على كمية كافية.");
            // A single positive line covering the whole Delta restores that lot in one step and is
            // logged as RestoreLotStock.
            if (result.Delta > 0 && filteredLotLines.Count == 1 && filteredLotLines.Single().QuantityMilli == result.Delta)
            {
                var lotLine = filteredLotLines.Single();
                var source = lots.Single(x => x.Id == lotLine.LotId);
                // The lot is consumed at the version read and then saved with the next version,
                // the new remaining quantity and one more history event.
                await tx.ConsumeLotAsync(source.Id, source.Version, ct);
                await tx.SaveLotAsync(source with { RemainingMilli = source.RemainingMilli + result.Delta, Version = source.Version + 1, History = [.. source.History, new HrEvent("RestoreLotStock", scope.UserId, doc.OccurredAt, doc.Note)] }, ct);
            }
            else
            {
                // Positive lines are applied first as ReceiveStock, then negative lines as
                // IssueStock.
                foreach (var lot in filteredLotLines.Where(l => l.QuantityMilli > 0))
                {
                    var source = lots.Single(x => x.Id == lot.LotId);
                    await tx.ConsumeLotAsync(source.Id, source.Version, ct);
                    await tx.SaveLotAsync(source with { RemainingMilli = source.RemainingMilli + lot.QuantityMilli, Version = source.Version + 1, History = [.. source.History, new HrEvent("ReceiveStock", scope.UserId, doc.OccurredAt, doc.Note)] }, ct);
                }
                foreach (var lot in filteredLotLines.Where(l => l.QuantityMilli < 0))
                {
                    var source = lots.Single(x => x.Id == lot.LotId);
                    await tx.ConsumeLotAsync(source.Id, source.Version, ct);
                    await tx.SaveLotAsync(source with { RemainingMilli = source.RemainingMilli + lot.QuantityMilli, Version = source.Version + 1, History = [.. source.History, new HrEvent("IssueStock", scope.UserId, doc.OccurredAt, doc.Note)] }, ct);
                }
            }
            // tx.MaxLots decides which balances are read back: 100 or more keeps every balance
            // returned, below 24 refuses, and anything in between keeps only the lots touched
            // here.
            var affectedLots = tx.MaxLots switch { >= 100 => await tx.WarehouseLotBalancesAsync(targetWarehouse == Guid.Empty ? null : targetWarehouse, await tx.PhysicalEvidenceReadyAsync(ct) ? p.Id : null, ct), var limit when limit < 24 => throw StockIdentityRequired(), _ => (await tx.WarehouseLotBalancesAsync(targetWarehouse == Guid.Empty ? null : targetWarehouse, await tx.PhysicalEvidenceReadyAsync(ct) ? p.Id : null, ct)).Where(x => lids.Contains(x.LotId)).ToArray() };
            // Each positive line must match a balance for the same lot whose TransferId equals the
            // line's EvidenceId; otherwise the document is refused.
            foreach (var lot in filteredLotLines.Where(x => x.QuantityMilli > 0)) if (affectedLots.All(x => !(x.LotId == lot.LotId && x.TransferId.HasValue && x.TransferId == lot.EvidenceId))) throw new RuleException("LEGACY_LOT_WAREHOUSE_ALLOCATION", "Une fiche de lot n’était pas affectée à un dépôt. Le document a été refusé pour ne pas mélanger les soldes. / لم تكن بطاقة حصة مرتبطة بمستودع. تم رفض المستند لعدم خلط الأرصدة.");
            // Each balance read back that has a warehouse is written back with its quantity.
            foreach (var lot in affectedLots.Where(x => x.WarehouseId.HasValue)) await tx.SetWarehouseLotAsync(p.Id, lot.LotId, lot.WarehouseId!.Value, lot.QuantityMilli, ct);
            // For counts, every resolved lot and evidence pair is marked as issued under this
            // document's id.
            if (invTrace) await Pcu(tx).MarkIssuesAsync([.. filteredLotLines.Select(x => (x.LotId, x.EvidenceId))], doc.Id, ct);
            foreach (var lot in filteredLotLines) if (after == 0) affectedLots.Where(x => x.LotId == lot.LotId && (lot.TransferId is null || x.TransferId == lot.TransferId) && x.WarehouseId.HasValue).ToList().ForEach(balance => { balance.RasterWarhouseStockUnitProductWarehouse(before, lot.WarehouseId!.Value); }); else if (targetWarehouse != Guid.Empty && lot.QuantityMilli > 0) await tx.RasterWarhouseStockUnitProductWarehouse(before, targetWarehouse);
            // Each non-zero lot line adds a lot movement carrying the document's id, type and
            // occurrence time.
            foreach (var lot in filteredLotLines.Where(l => l.QuantityMilli != 0)) await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.LotId, p.Id, doc.Id, doc.Type, lot.QuantityMilli, doc.OccurredAt), ct);
        }
        else if (invTrace) await tx.ConsumeLotsIfEmptyAsync(p.Id, after, doc.OccurredAt, scope.UserId, doc.Note, ct);
        // Evidence is revalidated once more after all serial and lot writes and before the stock
        // document is added.
        await tx.RevalidatePhysicalEvidenceAsync(ct);
        await tx.AddStockDocumentAsync(doc, ct);
        if (invTrace)
        {
            // The count is recorded as a warehouse document of kind Count with one line carrying
            // before, after and Delta in milli units.
            await tx.AddWarehouseDocumentAsync(new WarehouseDocument(doc.Id, number!, "Count", doc.OccurredAt, scope.UserId, doc.WarehouseId, doc.WarehouseId, doc.Note, [new WarehouseDocumentLine(p.Id, p.Reference, p.Name, p.Unit, before, after, result.Delta, after)], null, null, doc.Identities), ct);
            await tx.SetWarehouseQuantityAsync(doc.WarehouseId, p.Id, after, ct);
            // Serials are bound from the document's deduplicated identities, not from the raw
            // request ids.
            if (serialEnabled) foreach (var id in doc.Identities!.Serials) await tx.SetWarehouseSerialAsync(p.Id, id, doc.WarehouseId, ct);
        }
        // The named fault point fires before the aggregate movement, whose type becomes
        // WarehouseCount for warehouse-targeted documents and stays the document type otherwise.
        _faults.Hit("after-stock-issue-document"); await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), p.Id, doc.Id, invTrace ? "WarehouseCount" : doc.Type, result.Delta, doc.OccurredAt), ct);
        // The document and the product id are returned as the pair that ExecuteAsync receives from
        // the body.
        return (doc, p.Id);
    }, ct);
}
