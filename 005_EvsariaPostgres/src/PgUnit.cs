/*
 * Implements the Postgres side of a unit of work over one connection and transaction. Every
 * statement shown is filtered by the tenant and site parameters @t and @s, and payloads travel as
 * JSON text serialized with Wire.Json. Optional tables are probed with to_regclass and the answer
 * is cached in nullable flags, so each probe runs at most once per unit. Reads can take row locks
 * with FOR UPDATE. Writes that must happen only once rely on conditional updates or unique
 * violations (SQLSTATE 23505), which become RuleException codes. The constant SQL fragments are
 * assembled by concatenation into larger board, availability and ledger queries.
 */
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit(NpgsqlConnection connection, NpgsqlTransaction transaction, Scope scope) : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable
{
    /// <summary>
    /// Cached result of the supplier_payment_reversals existence probe. Null until
    /// SupplierPaymentReversalsReadyAsync first runs.
    /// </summary>
    bool? _spr;
    /// <summary>
    /// Cached result of the sales_cancellations existence probe. Null until
    /// SalesCancellationsReadyAsync first runs.
    /// </summary>
    bool? _salesCancellations;
    bool? _cashRegister;
    bool? _catalogueGros;

    /// <summary>
    /// Site stock of product p in thousandths, read from a correlated subquery. A product with no
    /// stocks row counts as 0.
    /// </summary>
    const string BoardStock = "COALESCE((SELECT st.quantity_milli FROM evsaria_l0.stocks st WHERE st.tenant_id=p.tenant_id AND st.site_id=@s AND st.product_id=p.id),0)";
    const string BoardTrack = "COALESCE((p.payload->>'trackStock')::boolean,false)";
    const string BoardCost = "COALESCE((p.payload->>'costMinor')::bigint,0)";
    const string BoardPrice = "COALESCE((p.payload->>'priceMinor')::bigint,0)";
    const string BoardTax = "COALESCE((p.payload->>'taxBps')::integer,0)";
    const string BoardHt = "(CASE WHEN @extract AND " + BoardTax + ">0 THEN round(" + BoardPrice + "*10000.0/(10000+" + BoardTax + ")) ELSE " + BoardPrice + " END)";
    const string BoardOwn = "NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=ANY(@sys))";
    /// <summary>
    /// Tracked, owned products whose site stock is zero or negative.
    /// </summary>
    const string BoardOut = BoardTrack + " AND " + BoardStock + "<=0 AND " + BoardOwn;
    /// <summary>
    /// Tracked, owned products with no cost set.
    /// </summary>
    const string BoardNoCost = BoardTrack + " AND " + BoardCost + "=0 AND " + BoardOwn;
    /// <summary>
    /// Margin test done in integers so no division is needed: (ht-cost)*10000 &lt; bps*ht. For
    /// example, ht 1000, cost 900 and bps 1500 give 1,000,000 &lt; 1,500,000, so the product is
    /// flagged. Rows with a zero cost or a zero net price are excluded.
    /// </summary>
    const string BoardLowMargin = BoardCost + ">0 AND " + BoardHt + ">0 AND (" + BoardHt + "-" + BoardCost + ")*10000<@bps*" + BoardHt + " AND " + BoardOwn;

    readonly Dictionary<Guid, ContainerCorrection> _containerCorrections = new();
    Guid? _containerCorrectionReturn;
    readonly Dictionary<Guid, PreferredContainers> _containerPreferences = new();
    bool? _documentTransferReversals;
    bool? _numbering;
    DocumentNumbering _numberingSettings;
    bool? _documentTransfers;
    bool? _fabrication;

    const string PhotoWhere = "tenant_id=@t AND site_id=@s AND kind='fab.photo' AND payload->'data'->'photo'->>'orderId'=@o";
    const string FamilyKeyExpr = "upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")";

    bool? _familiesReady;
    bool? _fiscal;
    bool? _fiscalControls;
    bool? _fdocs;
    bool? _hr;
    bool? _imports;
    bool? _importsStock;
    bool? _invoiceCorrections;
    bool? _lots;
    readonly Dictionary<Guid, (Guid, long, string)> _identifiedLotSkips = new();
    readonly Dictionary<Guid, IReadOnlyList<(Guid, long)>> _directed = new();
    bool? _modules;
    bool? _repairs;
    bool? _saleCosts;
    bool? _salesDocuments;
    bool? _containers;
    readonly Dictionary<Guid, (Guid SourceId, long QuantityMilli)> _containerCounts = new();
    bool? _stockOverrideReady;
    StockSettings _stockSettings;
    Guid? _restoreLotsFrom;

    const string AvailableSql = """
        SELECT p.id,p.payload->>'reference',p.payload->>'name',p.payload->>'unit',nullif(p.payload->'classification'->>'family',''),
          coalesce((p.payload->>'costMinor')::bigint,0),
          CASE WHEN @w='00000000-0000-0000-0000-000000000000'::uuid
               THEN coalesce(s.quantity_milli,0)-coalesce((SELECT sum(w.quantity_milli) FROM evsaria_l0.warehouse_stocks w WHERE w.tenant_id=p.tenant_id AND w.site_id=@s AND w.product_id=p.id),0)
               ELSE coalesce((SELECT w.quantity_milli FROM evsaria_l0.warehouse_stocks w WHERE w.tenant_id=p.tenant_id AND w.site_id=@s AND w.warehouse_id=@w AND w.product_id=p.id),0) END
        FROM evsaria_l0.products p
        LEFT JOIN evsaria_l0.stocks s ON s.tenant_id=p.tenant_id AND s.site_id=@s AND s.product_id=p.id
        WHERE p.tenant_id=@t AND coalesce((p.payload->>'trackStock')::boolean,false)
        """;

    bool? _superette;
    SuperetteSettings _superetteSettings;
    bool? _loyalty;
    bool? _treasury;
    bool? _expenses;
    bool? _stamps;
    bool? _sprT;
    bool? _fabT;
    bool? _ouvT;

    const string LineColumns = "key,at,d,source,method,label,amount,acc,rec";

    bool? _variants;
    bool? _vouchers;
    bool? _warehouseIdentities;
    readonly Dictionary<Guid, (Guid, long)> _warehouseIdentityIssues = new();
    bool? _warehouses;
    bool? _wholesale;
    bool? _workers;
    bool? _workshop;
#region

    public async Task<bool> SupplierPaymentReversalsReadyAsync(CancellationToken ct)
    {
        // The first answer is reused for the rest of this unit, so a table created later in the
        // same unit is not seen.
        if (_spr is { } cached) return cached;
        // to_regclass yields NULL for a missing relation instead of raising, and IS NOT NULL
        // always returns a boolean, which is why the cast below is not null-checked.
        await using var command = Cmd("SELECT to_regclass('evsaria_l0.supplier_payment_reversals') IS NOT NULL");
        return (_spr = (bool)(await command.ExecuteScalarAsync(ct))!).Value;
    }

#endregion
#region

    /// <summary>
    /// Passing locked=true appends FOR UPDATE, which holds the row lock until the transaction ends.
    /// The same pattern is used by the next two readers.
    /// </summary>
    public Task<StockDocument?> StockDocumentAsync(Guid id, bool locked, CancellationToken ct) => One<StockDocument>("SELECT payload::text FROM evsaria_l0.stock_documents WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    public Task<SupplierReturn?> SupplierReturnAsync(Guid id, bool locked, CancellationToken ct) => One<SupplierReturn>("SELECT payload::text FROM evsaria_l0.supplier_returns WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    public Task<SupplierPayment?> SupplierPaymentAsync(Guid id, bool locked, CancellationToken ct) => One<SupplierPayment>("SELECT payload::text FROM evsaria_l0.supplier_payments WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    /// <summary>
    /// Always locks the warehouse document row it returns.
    /// </summary>
    public Task<WarehouseDocument?> WarehouseDocumentLockedAsync(Guid id, CancellationToken ct) => One<WarehouseDocument>("SELECT payload::text FROM evsaria_l0.warehouse_documents WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE", ct, ("id", id));

    public async Task MarkCancelledAsync(string table, Guid id, DocCancel cancel, CancellationToken ct)
    {
        // Exactly one cancellation per document, decided by a single conditional write rather than a read
        // followed by a write: two sessions that passed the in-memory check together would otherwise both win.
        if (table is not ("supplier_returns" or "warehouse_documents" or "stock_documents" or "supplier_payments")) throw new ArgumentException("table");
        // The table name is concatenated into the SQL, which is why the check above only admits
        // four literal names. jsonb_set adds the cancel key, and the NOT (payload ? 'cancel')
        // guard makes a second call update nothing.
        var issued = await Exec("UPDATE evsaria_l0." + table + " SET payload=jsonb_set(payload,'{cancel}',CAST(@c AS jsonb)) WHERE tenant_id=@t AND site_id=@s AND id=@id AND NOT (payload ? 'cancel')", ct, ("id", id), ("c", System.Text.Json.JsonSerializer.Serialize(cancel, Wire.Json)));
        // A zero count is also what a missing id produces, so an unknown document reports
        // ALREADY_CANCELLED too.
        if (issued != 1) throw new RuleException("ALREADY_CANCELLED", "Ce document est déjà annulé. / هذه الوثيقة ملغاة مسبقا.", 409);
    }

    public async Task AddSupplierPaymentReversalAsync(SupplierPayment reversal, CancellationToken ct)
    {
        // A reversal must point to the original payment and carry a negative amount.
        if (reversal.ReversalOf is not { } payment || reversal.AmountMinor >= 0) throw new ArgumentException("reversal");
        // Cash reversals need the business day of their own timestamp to be open before anything
        // is written.
        if (reversal.Method == "Cash") await RequireOpenDayAsync(reversal.At, ct);
        try
        {
            // The VALUES list is positional, so it must match the table's column order. The amount
            // is negated to store a positive figure: −5000 is stored as 5000.
            await Exec("INSERT INTO evsaria_l0.supplier_payment_reversals VALUES(@t,@s,@id,@p,@supplier,@invoice,@at,@amount,CAST(@json AS jsonb))",
                ct, ("id", reversal.Id), ("p", payment), ("supplier", reversal.SupplierId), ("invoice", reversal.InvoiceId), ("at", reversal.At), ("amount", -reversal.AmountMinor), ("json", System.Text.Json.JsonSerializer.Serialize(reversal, Wire.Json)));
        }
        catch (PostgresException exception) when (exception.SqlState == "23505")
        {
            // A unique violation on insert means this payment already has a reversal.
            throw new RuleException("ALREADY_CANCELLED", "Ce règlement est déjà annulé. / هذا التسديد ملغى مسبقا.", 409);
        }
    }

    public async Task FreeSupplierInvoiceNumberAsync(Guid id, CancellationToken ct)
    {
        // Renames the invoice number so the original can be used again. For example, "F-12" on id
        // 3f2a9c1e-… becomes "F-12 ~annulée 3f2a9c1e", with the number cut to 60 characters first.
        // The NOT LIKE guard keeps a second call from adding a second suffix.
        await Exec("UPDATE evsaria_l0.supplier_invoices SET number=left(number,60)||' ~annulée '||left(id::text,8) WHERE tenant_id=@t AND site_id=@s AND id=@id AND number NOT LIKE '% ~annulée %'", ct, ("id", id));
    }

    /// <summary>A supplier's payments, including the reversal rows once their table exists.</summary>
    internal async Task<IReadOnlyList<SupplierPayment>> SupplierPaymentsWithReversalsAsync(Guid supplierId, CancellationToken ct)
    {
        // Without the reversal table, only the plain payments are returned.
        if (!await SupplierPaymentReversalsReadyAsync(ct))
            return await Many<SupplierPayment>("SELECT payload::text FROM evsaria_l0.supplier_payments WHERE tenant_id=@t AND site_id=@s AND supplier_id=@id ORDER BY at,id", ct, ("id", supplierId));
        // UNION ALL keeps both kinds of rows. The inner select carries at and id so the combined
        // list is ordered chronologically, with id breaking ties.
        return await Many<SupplierPayment>("SELECT j FROM (SELECT payload::text j,at,id FROM evsaria_l0.supplier_payments WHERE tenant_id=@t AND site_id=@s AND supplier_id=@id\r\n" +
            "UNION ALL SELECT payload::text,at,id FROM evsaria_l0.supplier_payment_reversals WHERE tenant_id=@t AND site_id=@s AND supplier_id=@id) x ORDER BY at,id", ct, ("id", supplierId));
    }
#endregion
#region Sales document cancellations (foundation)

    /// <summary>A database too old to carry the register keeps every read path unchanged:
    /// no cancellation exists until the register is present.</summary>
    public async Task<bool> SalesCancellationsReadyAsync(CancellationToken ct)
    {
        // Cached for the unit's lifetime, like the other probes.
        if (_salesCancellations is { } cached) return cached;
        await using var command = Cmd("SELECT to_regclass('evsaria_l0.sales_cancellations') IS NOT NULL");
        return (_salesCancellations = (bool)(await command.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// Returns a SQL fragment to append to a deliveries query, hiding deliveries that have a
    /// 'Delivery' cancellation. The alias is interpolated as given. When the register table is
    /// missing, the fragment is empty and the query is unchanged.
    /// </summary>
    private async Task<string> ActiveDeliverySqlAsync(string alias, CancellationToken ct) =>
        await SalesCancellationsReadyAsync(ct) ? $" AND NOT EXISTS(SELECT 1 FROM evsaria_l0.sales_cancellations zc WHERE zc.tenant_id={alias}.tenant_id AND zc.site_id={alias}.site_id AND zc.kind='Delivery' AND zc.document_id={alias}.id)" : "";

    public async Task AddSalesCancellationAsync(SalesCancellation value, CancellationToken ct)
    {
        try
        {
            // At is stored as UTC.
            await Exec("INSERT INTO evsaria_l0.sales_cancellations(tenant_id,site_id,id,kind,document_id,order_id,at,payload) " +
                "VALUES(@t,@s,@id,@k,@d,@o,@at,CAST(@json AS jsonb))", ct,
                ("id", value.Id), ("k", value.Kind), ("d", value.DocumentId), ("o", value.OrderId),
                ("at", value.At.UtcDateTime), ("json", System.Text.Json.JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException exception) when (exception.SqlState == "23505")
        {
            // A unique violation means the document already has a cancellation; the exception is
            // built from the cancellation's number.
            throw SalesCancellationRules.AlreadyCancelled(value.Number);
        }
    }

    public async Task<SalesCancellation?> SalesCancellationAsync(string kind, Guid documentId, CancellationToken ct)
    {
        // Returns null when the register table is absent, exactly as if no cancellation existed.
        if (!await SalesCancellationsReadyAsync(ct)) return null;
        return await One<SalesCancellation>("SELECT payload::text FROM evsaria_l0.sales_cancellations WHERE tenant_id=@t AND site_id=@s AND kind=@k AND document_id=@d", ct, ("k", kind), ("d", documentId));
    }

    public async Task<IReadOnlyList<SalesCancellation>> SalesCancellationsAsync(DateTimeOffset from, CancellationToken ct)
    {
        if (!await SalesCancellationsReadyAsync(ct)) return [];
        // Newest first, ties broken by id, and capped at 2000 rows.
        return await Many<SalesCancellation>("SELECT payload::text FROM evsaria_l0.sales_cancellations WHERE tenant_id=@t AND site_id=@s AND at>=@f ORDER BY at DESC,id LIMIT 2000", ct, ("f", from.UtcDateTime));
    }

    /// <summary>A delivery's invoice number.
    /// Null when none exists.</summary>
    public async Task<string?> DeliveryInvoiceNumberAsync(Guid deliveryId, Guid orderId, CancellationToken ct)
    {
        // Regular deliveries key the invoice by customer_delivery_id, while sales made from the order
        // key it by customer_order_id with no delivery set. The earliest-posted match wins.
        await using var direct = Cmd("SELECT number FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND (customer_delivery_id=@d OR (customer_order_id=@o AND customer_delivery_id IS NULL)) ORDER BY posted_at LIMIT 1",
            ("d", deliveryId), ("o", orderId));
        // A non-string result, meaning no row was found, falls through to the grouped-invoice
        // lookup.
        if (await direct.ExecuteScalarAsync(ct) is string number) return number;
        // Otherwise a grouped invoice mapped to the delivery, ignoring cancelled sales.
        await using var mapped = Cmd("SELECT to_regclass('evsaria_l0.recap_deliveries') IS NOT NULL");
        // This probe is not cached, so it runs on every call that reaches it.
        if (!(bool)(await mapped.ExecuteScalarAsync(ct))!) return null;
        // Only the grouped-invoice lookup filters on the status field, skipping sales marked
        // Cancelled.
        await using var invoice = Cmd("SELECT x.number FROM evsaria_l0.recap_deliveries r JOIN evsaria_l0.sales x ON x.tenant_id=r.tenant_id AND x.site_id=r.site_id AND x.id=r.sale_id WHERE r.tenant_id=@t AND r.site_id=@s AND r.delivery_id=@d AND x.payload->>'status'<>'Cancelled' LIMIT 1", ("d", deliveryId));
        return await invoice.ExecuteScalarAsync(ct) as string;
    }

    public async Task<IReadOnlyList<SalesReversalInfo>> SalesReversalsAsync(DateTimeOffset from, CancellationToken ct)
    {
        // Credit-note and payment reversals recorded since the given date.
        var list = new List<SalesReversalInfo>();
        // Both branches yield the same 13 columns. Payment rows leave the credit number, credit
        // date and customer columns null. Column 9 carries the credit total for credits and the
        // reversed amount for payments. The LIMIT applies to the combined result.
        await using var command = Cmd("""
            SELECT 'Credit',(r.payload->>'creditId')::uuid,c.number,r.payload->>'reason',(r.payload->>'at')::timestamptz,(r.payload->>'reversedBy')::uuid,(r.payload->>'saleId')::uuid,r.payload->>'number',
                   (c.payload->>'at')::timestamptz,(c.payload->>'totalMinor')::bigint,s.customer_id,COALESCE(NULLIF(s.payload->>'customerName',''),cu.payload->>'name'),s.number
              FROM evsaria_l0.customer_credit_reversals r LEFT JOIN evsaria_l0.customer_credits c ON c.tenant_id=r.tenant_id AND c.site_id=r.site_id AND c.id=(r.payload->>'creditId')::uuid
              LEFT JOIN evsaria_l0.sales s ON s.tenant_id=r.tenant_id AND s.site_id=r.site_id AND s.id=(r.payload->>'saleId')::uuid
              LEFT JOIN evsaria_l0.customers cu ON cu.tenant_id=s.tenant_id AND cu.id=s.customer_id
             WHERE r.tenant_id=@t AND r.site_id=@s AND (r.payload->>'at')::timestamptz>=@f
            UNION ALL
            SELECT 'Payment',(r.payload->>'paymentId')::uuid,NULL,r.payload->>'reason',(r.payload->>'at')::timestamptz,(r.payload->>'reversedBy')::uuid,(r.payload->>'saleId')::uuid,r.payload->>'number',
                   NULL,(r.payload->>'amountMinor')::bigint,NULL,NULL,NULL
              FROM evsaria_l0.customer_payment_reversals r WHERE r.tenant_id=@t AND r.site_id=@s AND (r.payload->>'at')::timestamptz>=@f
            LIMIT 4000
            """, ("f", from.UtcDateTime));
        // The nullable columns are read with IsDBNull checks; the other columns are read directly.
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(new SalesReversalInfo(reader.GetString(0), reader.GetGuid(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetString(3),
                reader.GetFieldValue<DateTimeOffset>(4), reader.GetGuid(5), reader.GetGuid(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetFieldValue<DateTimeOffset>(8), reader.IsDBNull(9) ? null : reader.GetInt64(9),
                reader.IsDBNull(10) ? null : reader.GetGuid(10), reader.IsDBNull(11) ? null : reader.GetString(11), reader.IsDBNull(12) ? null : reader.GetString(12)));
        return list;
    }
#endregion
#region

    /// <summary>
    /// Optimistic concurrency: the update succeeds only when the stored version equals
    /// expectedVersion. A customer without a version counts as 0. Customers are matched on tenant
    /// only, not site. code_norm is rewritten together with the payload.
    /// </summary>
    public async Task UpdateCustomerIdentityAsync(Customer customer, int expectedVersion, CancellationToken ct)
    {
        try
        {
            var rows = await Exec("UPDATE evsaria_l0.customers SET code_norm=@code,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND id=@id AND COALESCE((payload->>'version')::integer,0)=@v", ct,
                ("code", Rules.Normalize(customer.Code)), ("json", System.Text.Json.JsonSerializer.Serialize(customer, Wire.Json)), ("id", customer.Id), ("v", expectedVersion));
            // A count other than 1 means the version moved on or the customer id did not match.
            if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Fiche client modifiée. / تم تعديل بطاقة الزبون.", 409);
        }
        catch (PostgresException exception) when (exception.SqlState == "23505")
        {
            // A unique violation during the update is reported as a duplicate customer code.
            throw new RuleException("DUPLICATE_CUSTOMER", "Ce code client existe déjà. / رمز الزبون هذا موجود من قبل.", 409);
        }
    }

    public async Task UpdateSupplierIdentityAsync(Supplier supplier, int expectedVersion, CancellationToken ct)
    {
        try
        {
            // Unlike the customer update, there is no COALESCE here, so a supplier payload without
            // a version never matches and ends in VERSION_CONFLICT.
            var rows = await Exec("UPDATE evsaria_l0.suppliers SET code_norm=@code,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND id=@id AND (payload->>'version')::integer=@v", ct,
                ("code", Rules.Normalize(supplier.Code)), ("json", System.Text.Json.JsonSerializer.Serialize(supplier, Wire.Json)), ("id", supplier.Id), ("v", expectedVersion));
            if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Fiche fournisseur modifiée. / تم تعديل بطاقة المورد.", 409);
        }
        catch (PostgresException exception) when (exception.SqlState == "23505")
        {
            // A unique violation during the update is reported as a duplicate supplier code.
            throw new RuleException("DUPLICATE_SUPPLIER", "Ce code fournisseur existe déjà. / رمز المورد هذا موجود من قبل.", 409);
        }
    }
#endregion
}
