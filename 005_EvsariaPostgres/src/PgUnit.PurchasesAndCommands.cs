/*
 * Stores each domain object as a JSON payload in evsaria_l0 tables, with a few normalized or
 * copied columns that queries filter, sort or enforce uniqueness on. Each query in this file is
 * built by Cmd, which binds @t and @s from scope and runs on the unit's shared connection and
 * transaction, so reads, writes, row locks and advisory locks here all belong to one transaction.
 * Postgres unique violations are turned into RuleException codes with status 409. Versioned
 * updates check the affected row count for optimistic concurrency, and
 * CommandAsync/SaveCommandAsync keep a hash and result JSON per command id.
 */
using System.Data.Common;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    /// <summary>
    /// Upserts a payroll run by its id: a repeat save of the same run changes only status and
    /// payload, keeping year, month and created_at from the first insert.
    /// </summary>
    public async Task SavePayrollRunAsync(PayrollRun value, CancellationToken ct)
    {
        try
        {
            // The conflict target is only the id key, so a clash on any other unique key is not
            // absorbed by the upsert and reaches the catch below.
            await Exec("INSERT INTO evsaria_l0.payroll_runs(tenant_id,site_id,id,year,month,status,created_at,payload) VALUES(@t,@s,@id,@y,@m,@st,@at,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET status=excluded.status,payload=excluded.payload",
                ct, ("id", value.Id), ("y", value.Year), ("m", value.Month), ("st", value.Status), ("at", value.CreatedAt.UtcDateTime), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        // Le UNIQUE(tenant_id,site_id,year,month) de la table est la dernière ligne : deux onglets, deux caissiers.
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("PAYROLL_EXISTS", "Une paie existe déjà pour ce mois : ouvrez-la, ou annulez-la d’abord. / توجد أجور لهذا الشهر من قبل: افتحها أو ألغها أولا.", 409); }
    }
    public async Task<PosPricing> PosPricingAsync(CancellationToken ct)
    {
        // to_regclass yields NULL when the table does not exist, so the scalar is a string only if
        // pos_pricing is present.
        await using var exists = Cmd("SELECT to_regclass('evsaria_l0.pos_pricing')::text");
        if (await exists.ExecuteScalarAsync(ct) is not string) return new PosPricing("ht");
        // Falls back to "ht" both when the table is absent and when this tenant and site have no
        // saved row.
        return await One<PosPricing>("SELECT payload::text FROM evsaria_l0.pos_pricing WHERE tenant_id=@t AND site_id=@s", ct) ?? new PosPricing("ht");
    }
    /// <summary>
    /// One pricing row per tenant and site; saving again replaces the payload.
    /// </summary>
    public async Task SavePosPricingAsync(PosPricing value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.pos_pricing(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=excluded.payload", ct, ("json", JsonSerializer.Serialize(value, Wire.Json)));
    /// <summary>
    /// Sorted by the "at" timestamp inside the payload, with number breaking ties between reversals
    /// at the same instant.
    /// </summary>
    public Task<IReadOnlyList<PosReturnReversal>> PosReturnReversalsAsync(Guid saleId, CancellationToken ct) =>
        Many<PosReturnReversal>("SELECT payload::text FROM evsaria_l0.pos_return_reversals WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY (payload->>'at')::timestamptz,number", ct, ("id", saleId));
    public async Task AddPosReturnReversalAsync(PosReturnReversal value, CancellationToken ct)
    {
        // Any unique violation on insert is reported as the return already being reversed.
        try { await Exec("INSERT INTO evsaria_l0.pos_return_reversals(tenant_id,site_id,payload) VALUES(@t,@s,@json::jsonb)", ct, ("json", JsonSerializer.Serialize(value, Wire.Json))); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("POS_RETURN_REVERSED", "Ce retour est déjà extourné. / هذا الإرجاع ملغى من قبل.", 409); }
    }
    /// <summary>
    /// Lists at most 50 counter sales, newest first, optionally filtered by number.
    /// </summary>
    public Task<IReadOnlyList<Sale>> PosSalesAsync(string? number, CancellationToken ct)
    {
        // Sales that carry a customer delivery or customer order id are excluded, as are the rows
        // matched by NotTradeSql.OnlySale.
        var sql = "SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND payload->>'customerDeliveryId' IS NULL AND payload->>'customerOrderId' IS NULL AND NOT " + NotTradeSql.OnlySale("sales");
        // upper() is applied only to the column; the number argument is bound unchanged, and id
        // breaks ties between equal posting times.
        return number is null
            ? Many<Sale>(sql + " ORDER BY posted_at DESC,id LIMIT 50", ct)
            : Many<Sale>(sql + " AND upper(number)=@number ORDER BY posted_at DESC,id LIMIT 50", ct, ("number", number));
    }
    public Task<IReadOnlyList<PosReturn>> PosReturnsAsync(Guid saleId, CancellationToken ct) =>
        Many<PosReturn>("SELECT payload::text FROM evsaria_l0.pos_returns WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY (payload->>'at')::timestamptz,number", ct, ("id", saleId));
    public async Task AddPosReturnAsync(PosReturn value, CancellationToken ct)
    {
        try
        {
            // The reference is stored normalized in reference_norm alongside the payload, and that
            // column is what duplicates are detected on.
            await Exec("INSERT INTO evsaria_l0.pos_returns(tenant_id,site_id,reference_norm,payload) VALUES(@t,@s,@reference,CAST(@json AS jsonb))", ct,
                ("reference", Rules.Normalize(value.Reference)), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new RuleException("DUPLICATE_POS_RETURN", "Cette référence de retour existe déjà pour cette vente. / مرجع الإرجاع هذا موجود من قبل لهذا البيع.", 409);
        }
    }
    /// <summary>
    /// Binds the tenant and site parameters on every command, even where the SQL uses neither, then
    /// the caller's extra pairs. AddWithValue infers each database type from the CLR value. The
    /// timeout is 30 seconds.
    /// </summary>
    private NpgsqlCommand Cmd(string sql, params (string Name, object Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection, transaction) { CommandTimeout = 30 };
        command.Parameters.AddWithValue("t", scope.TenantId);
        command.Parameters.AddWithValue("s", scope.SiteId);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }
    /// <summary>
    /// Returns the affected row count, which the Update methods compare with 1 to detect version
    /// conflicts.
    /// </summary>
    private async Task<int> Exec(string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    { await using var c = Cmd(sql, parameters); return await c.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// ExecuteScalar reads the first column of the first row; when no row exists the result is not
    /// a string and null is returned instead of deserializing.
    /// </summary>
    private async Task<T?> One<T>(string sql, CancellationToken ct, params (string Name, object Value)[] parameters) where T : class
    { await using var c = Cmd(sql, parameters); return await c.ExecuteScalarAsync(ct) is string j ? JsonSerializer.Deserialize<T>(j, Wire.Json) : null; }
    /// <summary>
    /// Reads column 0 of every row as JSON text in query order; each row is assumed to deserialize
    /// to a non-null T.
    /// </summary>
    private async Task<IReadOnlyList<T>> Many<T>(string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    { await using var c = Cmd(sql, parameters); await using var r = await c.ExecuteReaderAsync(ct); var result = new List<T>(); while (await r.ReadAsync(ct)) result.Add(JsonSerializer.Deserialize<T>(r.GetString(0), Wire.Json)!); return result; }
    /// <summary>
    /// Serializes work on one resource within a tenant and site until the current transaction ends.
    /// </summary>
    public async Task LockAsync(string resource, CancellationToken ct = default)
    {
        // The "N" format writes each Guid as 32 hex digits without hyphens. The text
        // "tenant/site/resource" is hashed with SHA-256 and its first 8 bytes are read big-endian
        // as a signed 64-bit key, so the same resource under another site gives an unrelated key.
        var key = BinaryPrimitives.ReadInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"{scope.TenantId:N}/{scope.SiteId:N}/{resource}")).AsSpan(0, 8));
        // pg_advisory_xact_lock waits until the lock is free and releases it only at commit or
        // rollback; there is no explicit unlock.
        await Exec("SELECT pg_advisory_xact_lock(@key)", ct, ("key", key));
    }
    public async Task<CommandRecord?> CommandAsync(Guid id, CancellationToken ct)
    {
        // Returns null when the id is unknown; otherwise the stored hash and the result JSON as
        // text.
        await using var c = Cmd("SELECT hash,result_json::text FROM evsaria_l0.commands WHERE tenant_id=@t AND site_id=@s AND id=@id", ("id", id));
        await using var r = await c.ExecuteReaderAsync(ct); return await r.ReadAsync(ct) ? new(r.GetString(0), r.GetString(1)) : null;
    }
    /// <summary>
    /// Inserts positionally, so the values must follow the column order of the commands table; a
    /// repeated id raises the raw Postgres error, since nothing here catches it.
    /// </summary>
    public async Task SaveCommandAsync(Guid id, CommandRecord record, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.commands VALUES(@t,@s,@id,@hash,CAST(@json AS jsonb))", ct, ("id", id), ("hash", record.Hash), ("json", record.ResultJson));
    /// <summary>
    /// Products are filtered by tenant only, so they are shared across sites; locked adds FOR
    /// UPDATE to hold the row until the transaction ends.
    /// </summary>
    public Task<Product?> ProductAsync(Guid id, bool locked, CancellationToken ct) => One<Product>("SELECT payload::text FROM evsaria_l0.products WHERE tenant_id=@t AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    /// <summary>
    /// Excludes archived products. With the normalized query empty, every row passes the filter;
    /// otherwise it must occur in the reference, name or any identifier. Rank 0 is an exact
    /// reference or identifier match, 1 a reference prefix, 2 an identifier substring, 3 the rest
    /// such as name-only hits. For query "AB", reference "AB" ranks 0 and "ABX" ranks 1. Ties sort
    /// by reference then id, up to 50 rows.
    /// </summary>
    public Task<IReadOnlyList<Product>> ProductsAsync(string? query, CancellationToken ct) => Many<Product>("SELECT p.payload::text FROM evsaria_l0.products p WHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) AND\r\n(@q='' OR strpos(p.reference_norm,@q)>0 OR strpos(p.name_norm,@q)>0 OR EXISTS\r\n   (SELECT 1 FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND strpos(i.value_norm,@q)>0))\r\nORDER BY CASE WHEN p.reference_norm=@q OR EXISTS\r\n   (SELECT 1 FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND i.value_norm=@q) THEN 0\r\n   WHEN starts_with(p.reference_norm,@q) THEN 1\r\n   WHEN EXISTS (SELECT 1 FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND strpos(i.value_norm,@q)>0) THEN 2 ELSE 3 END,\r\n   p.reference_norm,p.id LIMIT 50", ct, ("q", Rules.Normalize(query)));
    public async Task AddProductAsync(Product p, CancellationToken ct)
    {
        try
        {
            // Product row first, then one identifiers row per identifier, then family
            // registration, all in the shared transaction.
            await Exec("INSERT INTO evsaria_l0.products VALUES(@t,@id,@ref,@name,CAST(@json AS jsonb))", ct, ("id", p.Id), ("ref", Rules.Normalize(p.Reference)), ("name", Rules.Normalize(p.Name)), ("json", JsonSerializer.Serialize(p, Wire.Json)));
            foreach (var i in p.Identifiers) await Exec("INSERT INTO evsaria_l0.identifiers VALUES(@t,@id,@kind,@value,@context)", ct, ("id", p.Id), ("kind", i.Kind), ("value", Rules.Normalize(i.Value)), ("context", Rules.Normalize(i.Context)));
            await RegisterProductFamilyAsync(p, ct);
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique violation from any of these steps lands here; the constraint names
            // unique_barcode and unique_scale become DUPLICATE_BARCODE and any other becomes
            // DUPLICATE_PRODUCT.
            if (e.ConstraintName is "unique_barcode" or "unique_scale") throw new RuleException("DUPLICATE_BARCODE", "Ce code-barres appartient déjà à un autre article. / هذا الرمز الشريطي تابع لمادة أخرى من قبل.", 409);
            throw new RuleException("DUPLICATE_PRODUCT", "Cette référence ou ce code-barres appartient déjà à un article. / هذا المرجع أو الرمز الشريطي تابع لمادة أخرى من قبل.", 409);
        }
    }
    /// <summary>
    /// Suppliers are, like products, filtered by tenant only.
    /// </summary>
    public Task<Supplier?> SupplierAsync(Guid id, bool locked, CancellationToken ct) => One<Supplier>("SELECT payload::text FROM evsaria_l0.suppliers WHERE tenant_id=@t AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    /// <summary>
    /// Up to 500 suppliers, ordered by normalized code then id.
    /// </summary>
    public Task<IReadOnlyList<Supplier>> SuppliersAsync(CancellationToken ct) => Many<Supplier>("SELECT payload::text FROM evsaria_l0.suppliers WHERE tenant_id=@t ORDER BY code_norm,id LIMIT 500", ct);
    /// <summary>
    /// A boolean DESC sort puts true first, so orders with status Ordered or PartiallyReceived come
    /// before all others, each group newest orderedAt first, at most 500.
    /// </summary>
    public Task<IReadOnlyList<PurchaseOrder>> PurchaseOrdersAsync(CancellationToken ct) => Many<PurchaseOrder>("SELECT payload::text FROM evsaria_l0.purchase_orders WHERE tenant_id=@t AND site_id=@s ORDER BY (payload->>'status' IN ('Ordered','PartiallyReceived')) DESC,(payload->>'orderedAt')::timestamptz DESC,id DESC LIMIT 500", ct);
    public async Task AddSupplierAsync(Supplier s, CancellationToken ct)
    {
        try { await Exec("INSERT INTO evsaria_l0.suppliers VALUES(@t,@id,@code,CAST(@json AS jsonb))", ct, ("id", s.Id), ("code", Rules.Normalize(s.Code)), ("json", JsonSerializer.Serialize(s, Wire.Json))); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("DUPLICATE_SUPPLIER", "Ce code fournisseur existe déjà. / رمز المورد هذا موجود من قبل.", 409); }
    }
    public Task<PurchaseOrder?> PurchaseOrderAsync(Guid id, bool locked, CancellationToken ct) => One<PurchaseOrder>("SELECT payload::text FROM evsaria_l0.purchase_orders WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    /// <summary>
    /// The version is stored in its own column so UpdatePurchaseOrderAsync can compare it in SQL.
    /// </summary>
    public async Task AddPurchaseOrderAsync(PurchaseOrder o, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.purchase_orders VALUES(@t,@s,@id,@supplier,@number,@version,CAST(@json AS jsonb))", ct, ("id", o.Id), ("supplier", o.SupplierId), ("number", o.Number), ("version", o.Version), ("json", JsonSerializer.Serialize(o, Wire.Json)));
    /// <summary>
    /// Writes only if the stored version still equals expectedVersion. The new version is taken
    /// from o.Version: an order loaded at version 3 and saved as 4 passes expectedVersion 3. Zero
    /// rows, from a newer version or a missing order, raise VERSION_CONFLICT.
    /// </summary>
    public async Task UpdatePurchaseOrderAsync(PurchaseOrder o, int expectedVersion, CancellationToken ct)
    { if (await Exec("UPDATE evsaria_l0.purchase_orders SET version=@new,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", o.Id), ("old", expectedVersion), ("new", o.Version), ("json", JsonSerializer.Serialize(o, Wire.Json))) != 1) throw new RuleException("VERSION_CONFLICT", "La commande fournisseur a changé. / تغيرت طلبية الشراء.", 409); }
    /// <summary>
    /// Receipts for one order, oldest received_at first, id breaking ties.
    /// </summary>
    public Task<IReadOnlyList<PurchaseReceipt>> PurchaseReceiptsAsync(Guid orderId, CancellationToken ct) => Many<PurchaseReceipt>("SELECT payload::text FROM evsaria_l0.purchase_receipts WHERE tenant_id=@t AND site_id=@s AND order_id=@id ORDER BY received_at,id", ct, ("id", orderId));
    public async Task AddPurchaseReceiptAsync(PurchaseReceipt r, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.purchase_receipts VALUES(@t,@s,@id,@order,@reference,@at,CAST(@json AS jsonb))", ct, ("id", r.Id), ("order", r.PurchaseOrderId), ("reference", r.Reference), ("at", r.ReceivedAt), ("json", JsonSerializer.Serialize(r, Wire.Json)));
    public Task<SupplierInvoice?> SupplierInvoiceAsync(Guid id, bool locked, CancellationToken ct) => One<SupplierInvoice>("SELECT payload::text FROM evsaria_l0.supplier_invoices WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    /// <summary>
    /// Any unique violation on insert is reported as a duplicate supplier invoice number.
    /// </summary>
    public async Task AddSupplierInvoiceAsync(SupplierInvoice i, CancellationToken ct)
    { try { await Exec("INSERT INTO evsaria_l0.supplier_invoices VALUES(@t,@s,@id,@supplier,@order,@number,@version,CAST(@json AS jsonb))", ct, ("id", i.Id), ("supplier", i.SupplierId), ("order", i.PurchaseOrderId), ("number", i.Number), ("version", i.Version), ("json", JsonSerializer.Serialize(i, Wire.Json))); } catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("DUPLICATE_INVOICE", "Ce numéro de facture fournisseur existe déjà. / رقم فاتورة المورد هذا موجود من قبل.", 409); } }
    /// <summary>
    /// Same version check as purchase orders: zero updated rows mean the invoice changed or is
    /// missing.
    /// </summary>
    public async Task UpdateSupplierInvoiceAsync(SupplierInvoice i, int expectedVersion, CancellationToken ct)
    { if (await Exec("UPDATE evsaria_l0.supplier_invoices SET version=@new,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", i.Id), ("old", expectedVersion), ("new", i.Version), ("json", JsonSerializer.Serialize(i, Wire.Json))) != 1) throw new RuleException("VERSION_CONFLICT", "La facture fournisseur a changé. / تغيرت فاتورة المورد.", 409); }
    /// <summary>
    /// Only when Method is exactly "Cash" is RequireOpenDayAsync awaited for the payment time,
    /// before the insert; other methods are inserted directly.
    /// </summary>
    public async Task AddSupplierPaymentAsync(SupplierPayment p, CancellationToken ct)
    { if (p.Method == "Cash") await RequireOpenDayAsync(p.At, ct); await Exec("INSERT INTO evsaria_l0.supplier_payments VALUES(@t,@s,@id,@supplier,@invoice,@at,@amount,CAST(@json AS jsonb))", ct, ("id", p.Id), ("supplier", p.SupplierId), ("invoice", p.InvoiceId), ("at", p.At), ("amount", p.AmountMinor), ("json", JsonSerializer.Serialize(p, Wire.Json))); }
    /// <summary>
    /// Delegates to SupplierPaymentsWithReversalsAsync for the same supplier.
    /// </summary>
    public Task<IReadOnlyList<SupplierPayment>> SupplierPaymentsAsync(Guid supplierId, CancellationToken ct) => SupplierPaymentsWithReversalsAsync(supplierId, ct);
    /// <summary>
    /// Ordered by id only, which is a Guid, so the order is stable but not chronological.
    /// </summary>
    public Task<IReadOnlyList<SupplierInvoice>> SupplierInvoicesAsync(Guid supplierId, CancellationToken ct) => Many<SupplierInvoice>("SELECT payload::text FROM evsaria_l0.supplier_invoices WHERE tenant_id=@t AND site_id=@s AND supplier_id=@id ORDER BY id", ct, ("id", supplierId));
    public Task<IReadOnlyList<SupplierInvoice>> PurchaseInvoicesAsync(Guid orderId, CancellationToken ct) => Many<SupplierInvoice>("SELECT payload::text FROM evsaria_l0.supplier_invoices WHERE tenant_id=@t AND site_id=@s AND order_id=@id ORDER BY id", ct, ("id", orderId));
    /// <summary>
    /// Any unique violation on insert is reported as a duplicate credit note number.
    /// </summary>
    public async Task AddSupplierCreditAsync(SupplierCredit c, CancellationToken ct)
    { try { await Exec("INSERT INTO evsaria_l0.supplier_credits VALUES(@t,@s,@id,@supplier,@invoice,@number,@at,@amount,CAST(@json AS jsonb))", ct, ("id", c.Id), ("supplier", c.SupplierId), ("invoice", c.InvoiceId), ("number", c.Number), ("at", c.At), ("amount", c.AmountMinor), ("json", JsonSerializer.Serialize(c, Wire.Json))); } catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("DUPLICATE_CREDIT", "Ce numéro d’avoir fournisseur existe déjà. / رقم الإشعار الدائن للمورد هذا موجود من قبل.", 409); } }
    /// <summary>
    /// Credits for one supplier, ordered by date then id.
    /// </summary>
    public Task<IReadOnlyList<SupplierCredit>> SupplierCreditsAsync(Guid supplierId, CancellationToken ct) => Many<SupplierCredit>("SELECT payload::text FROM evsaria_l0.supplier_credits WHERE tenant_id=@t AND site_id=@s AND supplier_id=@id ORDER BY at,id", ct, ("id", supplierId));
    /// <summary>
    /// Same load pattern as the other single-row reads: null when absent, FOR UPDATE when locked.
    /// </summary>
    public Task<PurchaseReceipt?> PurchaseReceiptAsync(Guid id, bool locked, CancellationToken ct) => One<PurchaseReceipt>("SELECT payload::text FROM evsaria_l0.purchase_receipts WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
}
