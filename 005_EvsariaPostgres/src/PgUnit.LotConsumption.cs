/*
 * Reads and writes lot-tracked stock and related records in PostgreSQL, filtering each query by
 * the tenant and site parameters @t and @s, which are not passed here. LineLotsAsync and
 * LotSourceInfoAsync report which lots some source documents drew from and describe those
 * documents, adding SQL branches only for optional tables that exist. ConsumeLotsAsync turns an
 * outgoing stock movement into per-lot debits in a fixed order: planned movements, then directed
 * lot picks, then automatic allocation through LotRules.Consume, then saving each lot and a lot
 * movement. The _warehouseIdentityIssues, _identifiedLotSkips and _directed entries are keyed by
 * product and must be registered before the matching movement arrives; each is removed when used.
 * The remaining methods load and save settings, customer and supplier payloads, payment reversals
 * and payroll data, several with version checks in the WHERE clause that raise VERSION_CONFLICT.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>PostgreSQL unit of work.</summary>
internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork
{
    /// <summary>
    /// Returns, per product, lot number and expiry, the net quantity the given source documents
    /// took out of lots. The sum is negated because outgoing movements are stored as negative:
    /// -5000 and +2000 give 3000. Groups netting zero or less are dropped, and rows are ordered by
    /// product, then earliest expiry with undated lots last, then lot number.
    /// </summary>
    public async Task<IReadOnlyList<LineLot>> LineLotsAsync(IReadOnlyCollection<Guid> sourceIds,
        CancellationToken ct)
    {
        // An empty id set returns at once without touching the database.
        if (sourceIds.Count == 0) return [];
        // When the lot_movements table does not exist, to_regclass yields NULL, so the method
        // returns an empty list instead of failing the query.
        await using (var probe = Cmd("SELECT to_regclass('evsaria_l0.lot_movements') IS NOT NULL", []))
            if (await probe.ExecuteScalarAsync(ct) is not true) return [];
        await using var c = Cmd(
            "SELECT m.product_id,l.number,l.expiry_date,-sum(m.quantity_milli) FROM evsaria_l0.lot_movements m\r\n" +
            "JOIN evsaria_l0.lots l ON l.tenant_id=m.tenant_id AND l.site_id=m.site_id AND l.id=m.lot_id\r\n" +
            "WHERE m.tenant_id=@t AND m.site_id=@s AND m.source_id=ANY(@src)\r\n" +
            "GROUP BY m.product_id,l.number,l.expiry_date HAVING -sum(m.quantity_milli)>0 " +
            "ORDER BY m.product_id,l.expiry_date NULLS LAST,l.number",
            [("src", sourceIds.ToArray())]);
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<LineLot>();
        // A NULL expiry becomes null; otherwise only the date part of the stored value is kept.
        while (await r.ReadAsync(ct))
            list.Add(new LineLot(r.GetGuid(0), r.GetString(1),
                r.IsDBNull(2) ? null : DateOnly.FromDateTime(r.GetDateTime(2)), r.GetInt64(3)));
        return list;
    }

    /// <summary>
    /// Builds one UNION ALL query over every document table that can be a lot source. Each branch
    /// returns id, kind label, number or reference, party name and timestamp for ids in the set.
    /// Ids matching no branch are absent from the result, and the rows come back in no set order.
    /// </summary>
    public async Task<IReadOnlyList<LotSourceInfo>> LotSourceInfoAsync(IReadOnlyCollection<Guid> sourceIds,
        CancellationToken ct)
    {
        if (sourceIds.Count == 0) return [];
        var returnTables = await ExistingTablesAsync(
            ["customer_returns", "customer_return_reversals"], ct);
        var warehouse = await WarehousesReadyAsync(ct);
        // The warehouse-transfer branch is added only when WarehousesReadyAsync reports true;
        // otherwise an empty string keeps the query valid.
        var transfers = warehouse
            ? "\r\nUNION ALL\r\nSELECT w.id,'WarehouseTransfer',w.number,NULL,w.at " +
              "FROM evsaria_l0.warehouse_documents w WHERE w.tenant_id=@t AND w.site_id=@s AND w.id=ANY(@ids)"
            : "";
        // Documents migrés : les ordres de fabrication (prod.of) sont aussi racines de lots du même site.
        var trade = await TradeDocsReadyAsync(ct);
        // For sales, a Cancelled status appends " (annulée)" to the number, and a blank
        // customerName in the payload falls back to the customer record. Stock documents count
        // only when their payload has an identities key, and they are labelled StockIssueReversal
        // when it also has reversalOf.
        await using var c = Cmd(
            "SELECT s.id,'Sale',s.number||CASE WHEN s.payload->>'status'='Cancelled' THEN ' (annulée)' ELSE '' END,"
            + "coalesce(nullif(s.payload->>'customerName',''),c.payload->>'name'),s.posted_at FROM evsaria_l0.sales s\r\n"
            + "  LEFT JOIN evsaria_l0.customers c ON c.tenant_id=s.tenant_id AND c.id=s.customer_id\r\n"
            + " WHERE s.tenant_id=@t AND s.site_id=@s AND s.id=ANY(@ids)\r\n"
            + "UNION ALL\r\nSELECT d.id,'CustomerDelivery',d.number,cu.payload->>'name',d.delivered_at FROM evsaria_l0.customer_deliveries d\r\n"
            + "  LEFT JOIN evsaria_l0.customer_orders o ON o.tenant_id=d.tenant_id AND o.site_id=d.site_id AND o.id=d.order_id\r\n"
            + "  LEFT JOIN evsaria_l0.customers cu ON cu.tenant_id=o.tenant_id AND cu.id=o.customer_id\r\n"
            + " WHERE d.tenant_id=@t AND d.site_id=@s AND d.id=ANY(@ids)\r\n"
            + "UNION ALL\r\nSELECT r.id,'PurchaseReceipt',r.reference,sp.payload->>'name',r.received_at FROM evsaria_l0.purchase_receipts r\r\n"
            + "  LEFT JOIN evsaria_l0.purchase_orders po ON po.tenant_id=r.tenant_id AND po.site_id=r.site_id AND po.id=r.order_id\r\n"
            + "  LEFT JOIN evsaria_l0.suppliers sp ON sp.tenant_id=po.tenant_id AND sp.id=po.supplier_id\r\n"
            + " WHERE r.tenant_id=@t AND r.site_id=@s AND r.id=ANY(@ids)\r\n"
            + "UNION ALL\r\nSELECT x.id,'SupplierReturn',x.reference,sp.payload->>'name',x.at FROM evsaria_l0.supplier_returns x\r\n"
            + "  LEFT JOIN evsaria_l0.suppliers sp ON sp.tenant_id=x.tenant_id AND sp.id=x.supplier_id\r\n"
            + " WHERE x.tenant_id=@t AND x.site_id=@s AND x.id=ANY(@ids)\r\n"
            + "UNION ALL\r\nSELECT b.id,'Production',b.number,NULL,b.created_at FROM evsaria_l0.production_batches b WHERE b.tenant_id=@t AND b.site_id=@s AND b.id=ANY(@ids)\r\n"
            // Sorties de stock identifiées et leurs annulations. / إخراج المخزون وإلغاؤه.
            + "UNION ALL\r\nSELECT d.id,CASE WHEN d.payload ? 'reversalOf' THEN 'StockIssueReversal'  " +
              "ELSE 'StockIssue' END,d.payload->>'reason',NULL,d.at FROM evsaria_l0.stock_documents d " +
              "WHERE d.tenant_id=@t AND d.site_id=@s AND d.id=ANY(@ids) AND d.payload ? 'identities'"
            + transfers
            + (trade
                ? "\r\nUNION ALL\r\nSELECT d.id,'Production',d.payload->'data'->>'num',NULL," +
                  "(d.payload->'data'->>'created')::timestamptz FROM evsaria_l0.trade_docs d " +
                  "WHERE d.tenant_id=@t AND d.site_id=@s AND d.kind='prod.of' AND d.id=ANY(@ids)"
                : "")
            // Customer returns and their reversals, when their tables exist.
            // / إرجاع زبائن.
            + (returnTables.Contains("customer_returns")
                ? "\r\nUNION ALL\r\nSELECT r.id,'CustomerReturn',r.number,r.payload->>'customerName'," +
                  "(r.payload->>'at')::timestamptz FROM evsaria_l0.customer_returns r\r\n" +
                  " WHERE r.tenant_id=@t AND r.site_id=@s AND r.id=ANY(@ids)"
                : "")
            + (returnTables.Contains("customer_return_reversals")
                ? "\r\nUNION ALL\r\nSELECT r.id,'CustomerReturnReversal',r.number,NULL,(r.payload->>'at')::timestamptz " +
                  "FROM evsaria_l0.customer_return_reversals r\r\n WHERE r.tenant_id=@t AND r.site_id=@s AND r.id=ANY(@ids)"
                : ""),
            [("ids", sourceIds.ToArray())]);
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<LotSourceInfo>();
        // NULL party names and timestamps become null in LotSourceInfo.
        while (await r.ReadAsync(ct))
            list.Add(new LotSourceInfo(r.GetGuid(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : new DateTimeOffset(r.GetDateTime(4))));
        return list;
    }

    /// <summary>
    /// Debits lots for one stock movement. It loads a working copy of the lots with warehouse-held
    /// quantities removed, applies directed picks and then automatic allocation to that copy, and
    /// persists the result against the unadjusted originals.
    /// </summary>
    private async Task ConsumeLotsAsync(Movement m, CancellationToken ct)
    {
        // Mouvements déjà planifiés : vérifiés, sans autre consommation de lot.
        // / حركات مخططة مسبقاً: تُتحقق دون استهلاك حصة أخرى.
        if (_warehouseIdentityIssues.Remove(m.ProductId, out (Guid SourceId, long Milli) expectedWarehouse))
        {
            // A planned warehouse issue is accepted only as a WarehouseCount with the same source
            // and exact quantity. The entry is removed even when this check throws the 409.
            if (m.Kind != "WarehouseCount" || m.SourceId != expectedWarehouse.SourceId || m.QuantityMilli != expectedWarehouse.Milli)
                throw new RuleException("STOCK_IDENTITY_INTEGRITY",
                    "Mouvement différent du plan de sortie. / الحركة تختلف عن خطة الإخراج.", 409);
            return;
        }
        // A planned lot skip must match kind, document and quantity exactly; a match returns
        // without consuming any lot.
        if (_identifiedLotSkips.Remove(m.ProductId, out (Guid DocId, long Milli, string Kind) expected))
        {
            if (m.Kind != expected.Kind || m.SourceId != expected.DocId || m.QuantityMilli != expected.Milli)
                throw new RuleException("RETURN_INTEGRITY",
                    "Mouvement de lot différent du plan. / حركة الحصة تختلف عن الخطة.", 409);
            return;
        }
        // Positive quantities are incoming and are handed to RestoreLotsAsync instead.
        if (m.QuantityMilli > 0)
        {
            await RestoreLotsAsync(m, ct);
            return;
        }
        // Zero quantities, LotWriteOff movements and products without lot tracking need no lot
        // debit.
        if (m.QuantityMilli == 0 || m.Kind == "LotWriteOff"
            || !await LotTrackedAsync(m.ProductId, ct)) return;
        var settings = await StockSettingsAsync(ct);
        var isProd = m.Kind == "ProductionConsumption";
        var isSale = LotRules.SaleKinds.Contains(m.Kind) || isProd;
        // This balance is treated as already including this movement, which is why the movement is
        // subtracted again further down.
        var totalAfter = (await StockBalanceAsync(m.ProductId, ct)).QuantityMilli;
        var originals = await LotsAsync(m.ProductId, ct);
        var locations = await WarehouseIdentityMapAsync(m.ProductId, ct);
        var mutable = await SecondaryWarehouseQuantityAsync(m.ProductId, ct);
        // Stock held in secondary warehouses cannot be split by lot until the location map is
        // established, so the issue is refused.
        if (mutable > 0 && !locations.Established) throw new RuleException(
            "STOCK_IDENTITY_LOCATION",
            "La répartition des lots dans les dépôts existants doit être vérifiée avant cette sortie. / يجب التحقق من توزيع الحصص في المستودعات الموجودة قبل الإخراج.",
            409);
        // Each lot's remaining quantity is reduced by the amounts the location map places in
        // warehouses. For example, a lot of 5000 with 1500 mapped leaves 3500 available here.
        var lots = originals.Select(l => l with
        {
            RemainingMilli = l.RemainingMilli - locations.Lots.Where(x => x.LotId == l.Id).Sum(x => x.QuantityMilli)
        }).ToArray();
        // A negative value means the map places more in warehouses than the lot holds.
        if (lots.Any(l => l.RemainingMilli < 0)) throw new RuleException(
            "WAREHOUSE_INCONSISTENT",
            "Répartition des lots incohérente. / توزيع الحصص غير متناسق.", 409);
        var lotted = lots.Sum(l => l.RemainingMilli);
        // Stock before the movement that belongs to no lot. For example, totalAfter 7000 with a
        // movement of -3000 gives 10000 before; minus 2000 in secondary warehouses and 6000 in
        // lots leaves 2000 unassigned.
        var unassignedRemaining = totalAfter - m.QuantityMilli - mutable - lotted;
        var at = m.At.UtcDateTime;
        // The expiry reference date is the UTC date of the movement shifted one hour ahead.
        var today = DateOnly.FromDateTime(at.AddHours(1));
        // Expired lots are allowed for non-sale kinds, or for sales and production when
        // ExpiredLotSales is "Allow".
        var allowExpired = !isSale || settings.ExpiredLotSales == "Allow";
        // The movement quantity is negative, so this turns it into the positive amount still to
        // take.
        var remainingOut = -m.QuantityMilli;
        var takes = new List<(Lot Lot, long Milli)>();
        // Consommation dirigée : les lots désignés sont débités avant toute
        // allocation automatique. / استهلاك موجَّه.
        if (_directed.Remove(m.ProductId, out var assigns))
        {
            // Each directed quantity must be positive, no larger than the lot's remaining quantity
            // and no larger than what is still to take. A lot that is not found gives 404.
            foreach (var (lotId, want) in assigns)
            {
                var lot = lots.FirstOrDefault(l => l.Id == lotId) ?? throw new RuleException(
                    "NOT_FOUND", "Lot introuvable pour cet article. / الحصة غير موجودة لهذه المادة.", 404);
                if (want <= 0 || want > lot.RemainingMilli || want > remainingOut) throw new RuleException(
                    "INSUFFICIENT_STOCK",
                    $"Le lot {lot.Number} ne contient que {WarehouseRules.FormatMilli(lot.RemainingMilli)}. / الحصة {lot.Number} لا تحتوي إلا على {WarehouseRules.FormatMilli(lot.RemainingMilli)}.",
                    409);
                takes.Add((lot, want));
                remainingOut -= want;
            }
            // Directed takes are deducted from the working copies so that automatic allocation
            // cannot take the same quantity again.
            lots = lots.Select(l => takes.Where(t => t.Lot.Id == l.Id)
                .Aggregate(l, (a, t) => a with { RemainingMilli = a.RemainingMilli - t.Milli })).ToArray();
        }
        // The flag passed is true unless LotConsumption is "LotsFirst". Consume returns the
        // allocations and a blocked quantity; its middle result is discarded.
        var (allocs, _, blocked) = LotRules.Consume(lots, unassignedRemaining, remainingOut, today,
            allowExpired, settings.LotConsumption != "LotsFirst", isSale);
        foreach (var (lot, q) in allocs)
        {
            // An allocation on a lot that was already taken by a directed pick is merged into that
            // entry, so each lot is saved once.
            if (takes.FindIndex(t => t.Lot.Id == lot.Id) is var existing and >= 0) takes[existing] = (takes[existing].Lot, takes[existing].Milli + q);
            else takes.Add((lot, q));
        }
        // Seuls des lots périmés restent : refus avec un code dédié.
        // / لم يبق إلا حصص منتهية الصلاحية.
        if (blocked > 0) throw new RuleException(
            "EXPIRED_LOTS_ONLY",
            (isProd
                ? "Stock insuffisant hors lots périmés : les lots restants sont périmés et ne peuvent pas entrer en fabrication. Mettez-les au rebut. / المخزون غير كاف خارج الحصص المنتهية الصلاحية: الحصص المتبقية منتهية الصلاحية ولا يمكن إدخالها في التصنيع. أتلفها."
                : "Stock insuffisant hors lots périmés : les lots restants sont périmés et ne peuvent pas être vendus. Mettez-les au rebut. / المخزون غير كاف خارج الحصص المنتهية الصلاحية: الحصص المتبقية منتهية الصلاحية ولا يمكن بيعها. أتلفها."),
            409);
        // Saving starts from the original lot, not the warehouse-adjusted copy, so warehouse-held
        // quantity stays in the record. For example, an original of 5000 with a take of 1000 saves
        // 4000.
        foreach (var (lot, take) in takes)
        {
            var tx = originals.Single(l => l.Id == lot.Id);
            await SaveLotAsync(tx with { RemainingMilli = tx.RemainingMilli - take }, ct);
            // The movement is recorded as negative under TraceId, or SourceId when TraceId is
            // null; LineLotsAsync later sums these rows by that source id.
            await AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, lot.ProductId,
                m.TraceId ?? m.SourceId, m.Kind, -take, m.At), ct);
        }
    }

    /// <summary>
    /// The first result is cached in _modules, so later calls on this unit reuse it without
    /// querying.
    /// </summary>
    public async Task<bool> ModulesReadyAsync(CancellationToken ct)
    {
        if (_modules is { } c) return c;
        await using var command = Cmd("SELECT to_regclass('evsaria_l0.module_settings') IS NOT NULL", []);
        return (_modules = (bool)(await command.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// Defaults are returned when the table is missing or the site has no row.
    /// </summary>
    public async Task<ModuleSettings> ModuleSettingsAsync(CancellationToken ct) =>
        await ModulesReadyAsync(ct) is false ? Modules.Defaults : await One<ModuleSettings>(
            "SELECT payload::text FROM evsaria_l0.module_settings WHERE tenant_id=@t AND site_id=@s", ct) ?? Modules.Defaults;
    public async Task SaveModuleSettingsAsync(ModuleSettings value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        // expectedVersion 0 means a first insert; if a row already exists, DO NOTHING affects 0
        // rows and that becomes a conflict. Otherwise the update matches only when the stored
        // version equals expectedVersion.
        var rows = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.module_settings(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct, ("v", value.Version), ("json", json))
            : await Exec("UPDATE evsaria_l0.module_settings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old", ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Les modules ont été modifiés entre-temps. Rechargez la page. / تم تعديل الوحدات في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public async Task UpdateCustomerDetailsAsync(Customer customer, int expectedVersion, CancellationToken ct)
    {
        // A customer payload without a version is compared as 0.
        using var command = Cmd("UPDATE evsaria_l0.customers SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND id=@id AND COALESCE((payload->>'version')::integer,0)=@v", [("json", JsonSerializer.Serialize(customer, Wire.Json)), ("id", customer.Id), ("v", expectedVersion)]);
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw new RuleException("VERSION_CONFLICT", "Fiche client modifiée. / تم تعديل بطاقة الزبون.", 409);
    }
    public async Task UpdateSupplierDetailsAsync(Supplier supplier, int expectedVersion, CancellationToken ct)
    {
        // A supplier payload without a version compares as NULL, so no row matches and the update
        // reports a conflict.
        using var command = Cmd("UPDATE evsaria_l0.suppliers SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND id=@id AND (payload->>'version')::integer=@v", [("json", JsonSerializer.Serialize(supplier, Wire.Json)), ("id", supplier.Id), ("v", expectedVersion)]);
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw new RuleException("VERSION_CONFLICT", "Fiche fournisseur modifiée. / تم تعديل بطاقة المورد.", 409);
    }
    public Task<IReadOnlyList<CustomerPaymentReversal>> CustomerPaymentReversalsAsync(Guid saleId, CancellationToken ct) =>
        Many<CustomerPaymentReversal>("SELECT payload::text FROM evsaria_l0.customer_payment_reversals WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY (payload->>'at')::timestamptz,number", ct, ("id", saleId));
    public async Task AddCustomerPaymentReversalAsync(CustomerPaymentReversal value, CancellationToken ct)
    {
        // A unique violation (SQLSTATE 23505) is reported as the payment already being reversed.
        try { await Exec("INSERT INTO evsaria_l0.customer_payment_reversals(tenant_id,site_id,payload) VALUES(@t,@s,@json::jsonb)", ct, ("json", JsonSerializer.Serialize(value, Wire.Json))); }
        catch (PostgresException error) when (error.SqlState == "23505") { throw new RuleException("PAYMENT_REVERSED", "Ce règlement est déjà corrigé. / هذا التسديد مصحح من قبل.", 409); }
    }

    public async Task<bool> PayrollReadyAsync(CancellationToken ct)
    {
        // Payroll counts as ready only when both payroll tables exist.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.payroll_runs') IS NOT NULL AND to_regclass('evsaria_l0.payroll_settings') IS NOT NULL", []);
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// Built-in defaults are used when the site has no saved row.
    /// </summary>
    public async Task<PayrollSettings> PayrollSettingsAsync(CancellationToken ct) =>
        await One<PayrollSettings>("SELECT payload::text FROM evsaria_l0.payroll_settings WHERE tenant_id=@t AND site_id=@s", ct) ?? new(900, 2500, 50, 0, null, 0, 25, false);
    /// <summary>
    /// Upserts the settings per tenant and site with no version check, so the last write wins.
    /// </summary>
    public async Task SavePayrollSettingsAsync(PayrollSettings value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.payroll_settings(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=excluded.payload", ct,
            ("json", JsonSerializer.Serialize(value, Wire.Json)));
    /// <summary>
    /// Newest first by year, month and creation time, and at most 120 runs.
    /// </summary>
    public Task<IReadOnlyList<PayrollRun>> PayrollRunsAsync(CancellationToken ct) =>
        Many<PayrollRun>("SELECT payload::text FROM evsaria_l0.payroll_runs WHERE tenant_id=@t AND site_id=@s ORDER BY year DESC,month DESC,created_at DESC LIMIT 120", ct);
    /// <summary>
    /// With forUpdate, FOR UPDATE locks the selected row until the surrounding transaction ends.
    /// </summary>
    public Task<PayrollRun?> PayrollRunAsync(Guid id, bool forUpdate, CancellationToken ct) =>
        One<PayrollRun>("SELECT payload::text FROM evsaria_l0.payroll_runs WHERE tenant_id=@t AND site_id=@s AND id=@id" +
            (forUpdate ? " FOR UPDATE" : ""), ct, ("id", id));
}
