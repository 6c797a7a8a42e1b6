/*
 * Reads import files for the current tenant and site. ImportsReadyAsync checks that the table
 * exists, and ImportsStockReadyAsync checks whether its state constraint admits 'received'; both
 * cache their answer. The other readers filter by period, by id or by a referenced document.
 */
using Npgsql;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

sealed partial class PgUnit
{
    public async Task<bool> ImportsReadyAsync(CancellationToken ct)
    {
        if (_imports is { } cached) return cached;
        await using var cmd = Cmd("SELECT to_regclass('evsaria_l0.imp_files') IS NOT NULL");
        return (bool)(_imports = (bool)(await cmd.ExecuteScalarAsync(ct))!)!;
    }

    /// <summary>
    /// Relies on ImportsReadyAsync: when the table is missing it caches false at once. Otherwise it
    /// searches the text of imp_files_state_check for 'received' and caches that answer.
    /// </summary>
    public async Task<bool> ImportsStockReadyAsync(CancellationToken ct)
    {
        if (_importsStock is { } cached) return cached;
        if (!await ImportsReadyAsync(ct)) return (bool)(_importsStock = false)!;
        await using var cmd = Cmd("""
            SELECT EXISTS(SELECT 1 FROM pg_constraint WHERE conname='imp_files_state_check' AND conrelid='evsaria_l0.imp_files'::regclass AND pg_get_constraintdef(oid) LIKE '%received%')
            """);
        return (bool)(_importsStock = (bool)(await cmd.ExecuteScalarAsync(ct))!)!;
    }

    public async Task<string?> ImpNumberOfDocumentAsync(Guid documentId, CancellationToken ct)
    {
        // Format "D" gives the hyphenated 36-character form, compared as text with orderId,
        // receiptId or any debts element's invoiceId, orderId or paymentId. With no match the
        // scalar is null and null is returned; LIMIT 1 keeps a single number when several files
        // match.
        if (!await ImportsReadyAsync(ct)) return null;
        await using var cmd = Cmd("""
            SELECT number FROM evsaria_l0.imp_files WHERE tenant_id=@t AND site_id=@s AND state='received'
              AND (payload->'received'->>'orderId'=@d OR payload->'received'->>'receiptId'=@d
                   OR EXISTS(SELECT 1 FROM jsonb_array_elements(payload->'received'->'debts') x WHERE x->>'invoiceId'=@d OR x->>'orderId'=@d OR x->>'paymentId'=@d))
            LIMIT 1
            """, ("d", documentId.ToString("D")));
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// A null bound is skipped, and both bounds on day are inclusive. Results come newest first and
    /// are capped at 2000 rows.
    /// </summary>
    public Task<IReadOnlyList<ImpFile>> ImpFilesAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
        => Many<ImpFile>("""
            SELECT payload::text FROM evsaria_l0.imp_files WHERE tenant_id=@t AND site_id=@s
              AND (@f::date IS NULL OR day>=@f) AND (@to::date IS NULL OR day<=@to)
            ORDER BY day DESC,number DESC LIMIT 2000
            """, ct, ("f", (object?)from ?? DBNull.Value), ("to", (object?)to ?? DBNull.Value));

    /// <summary>
    /// locked appends FOR UPDATE, which holds a row lock until the enclosing transaction ends.
    /// </summary>
    public Task<ImpFile?> ImpFileAsync(Guid id, bool locked, CancellationToken ct)
        => One<ImpFile>("SELECT payload::text FROM evsaria_l0.imp_files WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, [("id", id)]);
}
