/*
 * Reads document-number counters and fiscal-chain hashes for the PostgreSQL unit, and installs the
 * sales-cancellation and backup-run tables. Reads that depend on optional tables check for them
 * first and return 0 or null when they are absent. Each installer runs its DDL in one transaction
 * behind a transaction-scoped advisory lock, and IF NOT EXISTS lets the DDL be re-run.
 */
using System.Data.Common;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    /// <summary>
    /// Returns the stored last_number for this kind's counter table and year without changing it.
    /// Returns 0 for "CF", for a missing table, or when no row matches.
    /// </summary>
    public async Task<long> AdvanceNumberAsync(string kind, int year, CancellationToken ct)
    {
        // "F" and "V" share counters, "DV" uses quote_counters, "FAB" uses production_counters and
        // "CF" has no table. Every other kind falls to customer_order_counters.
        string table = kind is "F" or "V" ? "counters"
            : kind == "DV" ? "quote_counters"
            : kind == "FAB" ? "production_counters"
            : kind == "CF" ? "" : "customer_order_counters";
        // Only customer_order_counters holds several kinds, so only that table is also filtered by
        // kind. For example, "DV" reads quote_counters by year alone.
        bool byKind = kind is not ("CF" or "DV" or "FAB" or ("F" or "V"));
        if (table == "") return 0;
        // to_regclass yields null for an unknown table, so the check is true only when the table
        // exists; otherwise the method returns 0 before the select can fail.
        await using (var tableMissing = Cmd($"SELECT to_regclass('evsaria_l0.{table}') IS NOT NULL"))
            if (await tableMissing.ExecuteScalarAsync(ct) is not true) return 0;
        await using (var select = Cmd($"SELECT last_number FROM evsaria_l0.{table} WHERE tenant_id=@t AND site_id=@s AND year=@y{(byKind ? " AND kind=@k" : "")}",
            ("y", year), ("k", kind)))
            if (await select.ExecuteScalarAsync(ct) is long existing) return existing;
        return 0;
    }

    /// <summary>
    /// Takes the newest receipt whose lines include the product, and that product's taxBps from the
    /// order line the receipt refers to. Returns null when no receipt matches.
    /// </summary>
    public async Task<(DateTimeOffset At, int? Bps)?> LastPurchaseFactAsync(Guid productId, CancellationToken ct)
    {
        // When the referenced order has no line for the product, the subquery gives null and Bps
        // is null.
        await using var cmd = Cmd(@"SELECT r.received_at,(SELECT (ol->>'taxBps')::int FROM evsaria_l0.purchase_orders o CROSS JOIN LATERAL jsonb_array_elements(o.payload->'lines') ol
                      WHERE o.tenant_id=r.tenant_id AND o.site_id=r.site_id AND o.id=r.order_id AND (ol->>'productId')::uuid=@p LIMIT 1)
FROM evsaria_l0.purchase_receipts r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
WHERE r.tenant_id=@t AND r.site_id=@s AND (l->>'productId')::uuid=@p ORDER BY r.received_at DESC LIMIT 1", ("p", productId));
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        DateTimeOffset at = new(DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc));
        int? bps = reader.IsDBNull(1) ? null : reader.GetInt32(1);
        return (at, bps);
    }

    /// <summary>
    /// Returns null when fiscal controls are not ready or when no hash is found.
    /// </summary>
    public async Task<string?> LastSaleCorrectionHashAsync(Guid docId, CancellationToken ct)
    {
        if (!await FiscalControlsReadyAsync(ct)) return null;
        // When correction tables exist, the hash comes from the newest correction version's entry
        // in the 'correction' series. If there is no such entry, the method falls back to the
        // sale's own chain entry.
        if (await InvoiceCorrectionsReadyAsync(ct))
        {
            await using var invoice = Cmd(@"SELECT f.hash FROM evsaria_l0.sale_corrections c JOIN evsaria_l0.fiscal_chain f ON f.tenant_id=c.tenant_id AND f.site_id=c.site_id AND f.series='correction' AND f.doc_id=c.id
 WHERE c.tenant_id=@t AND c.site_id=@s AND c.sale_id=@d ORDER BY c.version DESC LIMIT 1", ("d", docId));
            if (await invoice.ExecuteScalarAsync(ct) is string invoiceTail) return invoiceTail;
        }
        // Falls back to the document's own chain entry; entries with seq 0 or below are skipped.
        await using var cmd = Cmd("SELECT hash FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND doc_id=@d AND seq>0 LIMIT 1", ("d", docId));
        return await cmd.ExecuteScalarAsync(ct) as string;
    }
}

public static class SalesCancellationsSchema
{
    /// <summary>
    /// Each cancellation needs a reason of 1 to 240 characters and a cancelledBy uuid. The unique
    /// key allows one cancellation per kind and document.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.sales_cancellations(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,kind text NOT NULL CHECK(kind IN ('Delivery','Order')),
 document_id uuid NOT NULL,order_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,kind,document_id),
 CHECK(payload ? 'reason' AND length(payload->>'reason') BETWEEN 1 AND 240),
 CHECK(payload ? 'cancelledBy' AND (payload->>'cancelledBy')::uuid<>'00000000-0000-0000-0000-000000000000'::uuid));
CREATE INDEX IF NOT EXISTS sales_cancellations_at ON evsaria_l0.sales_cancellations(tenant_id,site_id,at);
CREATE INDEX IF NOT EXISTS sales_cancellations_order ON evsaria_l0.sales_cancellations(tenant_id,site_id,order_id);
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // The lock serializes concurrent installers and is released when the transaction ends.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406149002)", c, tx)) await gate.ExecuteNonQueryAsync(ct);
        await using (var cmd = new NpgsqlCommand(Sql, c, tx)) await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}

public static class BackupsSchema
{
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.backup_runs(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS backup_runs_at ON evsaria_l0.backup_runs(tenant_id,site_id,at DESC);
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // This lock uses its own key, so backup and cancellation installs don't wait on each
        // other.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062603)", c, tx)) await gate.ExecuteNonQueryAsync(ct);
        await using (var cmd = new NpgsqlCommand(Sql, c, tx)) await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
