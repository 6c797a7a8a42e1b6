/*
 * Reads sales, customer orders and recaps tied to a quote through the quoteId in their JSON
 * payloads, saves drafts and purchase drafts, and reads serial numbers and a user count. Purchase
 * drafts follow the versioned rule: expected version 0 inserts, otherwise the stored version must
 * match, and any row count other than 1 is a conflict. LegacyLastAsync finds the highest sequence
 * already used in old document numbers.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>
    /// quoteId is compared as text: Guid.ToString() gives the lowercase hyphenated form, the same
    /// form System.Text.Json writes for a Guid.
    /// </summary>
    public Task<IReadOnlyList<Sale>> SalesByQuoteAsync(Guid quoteId, CancellationToken ct) =>
        Many<Sale>("SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND payload->>'quoteId'=@q ORDER BY posted_at,id", ct, ("q", quoteId.ToString()));
    public Task<IReadOnlyList<CustomerOrder>> OrdersByQuoteAsync(Guid quoteId, CancellationToken ct) =>
        Many<CustomerOrder>("SELECT payload::text FROM evsaria_l0.customer_orders WHERE tenant_id=@t AND site_id=@s AND payload->>'quoteId'=@q ORDER BY id", ct, ("q", quoteId.ToString()));
    /// <summary>The recaps billed on a sale that came from this quote.</summary>
    public Task<IReadOnlyList<RecapInfo>> RecapsOfQuoteAsync(Guid quoteId, CancellationToken ct) =>
        Many<RecapInfo>("SELECT r.payload::text FROM evsaria_l0.recaps r JOIN evsaria_l0.sales s ON s.tenant_id=r.tenant_id AND s.site_id=r.site_id AND s.id=(r.payload->>'saleId')::uuid\r\nWHERE r.tenant_id=@t AND r.site_id=@s AND s.payload->>'quoteId'=@q ORDER BY (r.payload->>'at')::timestamptz", ct, ("q", quoteId.ToString()));
    public async Task ReplaceDraftAsync(Draft draft, CancellationToken ct)
    {
        // No version check here: the draft is replaced as is, and zero rows only means no draft
        // has that id.
        if (await Exec("UPDATE evsaria_l0.drafts SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", draft.Id), ("v", draft.Version), ("json", JsonSerializer.Serialize(draft, Wire.Json))) != 1)
            throw new RuleException("NOT_FOUND", "Brouillon introuvable. / المسودة غير موجودة.", 404);
    }
    /// <summary>
    /// Expected version 0 creates the draft; otherwise the stored draft must still be at that
    /// version.
    /// </summary>
    public async Task SavePurchaseDraftAsync(BoPurchaseDraft draft, int expectedVersion, CancellationToken ct)
    {
        // Serialized once, since either branch below stores the same payload.
        var json = JsonSerializer.Serialize(draft, Wire.Json);
        var n = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.purchase_drafts(tenant_id,site_id,id,payload,version,updated_at) VALUES(@t,@s,@id,CAST(@json AS jsonb),@v,@at) ON CONFLICT DO NOTHING", ct, ("id", draft.Id), ("json", json), ("v", draft.Version), ("at", draft.UpdatedAt))
            : await Exec("UPDATE evsaria_l0.purchase_drafts SET payload=CAST(@json AS jsonb),version=@v,updated_at=@at WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", draft.Id), ("json", json), ("v", draft.Version), ("at", draft.UpdatedAt), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Le brouillon de commande a changé. / تغيرت مسودة الطلبية.", 409);
    }
    public async Task DeletePurchaseDraftAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // A missing draft also deletes zero rows, so it is reported as a version conflict rather
        // than as not found.
        if (await Exec("DELETE FROM evsaria_l0.purchase_drafts WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", id), ("old", expectedVersion)) != 1)
            throw new RuleException("VERSION_CONFLICT", "Le brouillon de commande a changé. / تغيرت مسودة الطلبية.", 409);
    }
    /// <summary>
    /// An empty id list returns at once without a query; otherwise the Guid array binds as a uuid
    /// array for ANY.
    /// </summary>
    public Task<IReadOnlyList<SerialNumber>> SerialNumbersByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct) =>
        ids.Count == 0 ? Task.FromResult<IReadOnlyList<SerialNumber>>([]) : Many<SerialNumber>("SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND id=ANY(@ids) ORDER BY serial,id", ct, ("ids", ids.ToArray()));
    public async Task<int> AppUsersCountAsync(CancellationToken ct)
    {
        if (!await UsersReadyAsync(ct)) return 0;
        // Filters on tenant only, so users of every site of the tenant are counted.
        await using var c = Cmd("SELECT count(*)::int FROM evsaria_l0.app_users WHERE tenant_id=@t");
        return (int)(await c.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// The highest sequence that documents of a kind already carry for a year in the kind's default
    /// format (KIND-YYYY-NNNNNN), numbered before the counters existed; 0 when there is none or the
    /// kind's table is not installed.
    /// </summary>
    private async Task<long> LegacyLastAsync(string kind, int year, CancellationToken ct)
    {
        long last = 0;
        // ANN scans every cancellation table and keeps the largest; any other kind reads only its
        // own table from DocumentNumberingSchema.Tables.
        foreach (var table in kind == "ANN" ? DocumentNumberingSchema.CancelTables : [DocumentNumberingSchema.Tables[kind]])
        {
            // to_regclass yields NULL for a table that does not exist, so an uninstalled table is
            // skipped instead of failing the query.
            await using (var probe = Cmd("SELECT to_regclass(@name) IS NOT NULL", ("name", "evsaria_l0." + table)))
                if (!(bool)(await probe.ExecuteScalarAsync(ct))!) continue;
            // The doubled braces produce {1,18}; substring with a pattern returns the captured
            // digits, so ANN-YYYY-000042 gives 42, and coalesce turns no match into 0. At most 18
            // digits keeps the cast inside bigint.
            await using var c = Cmd($"SELECT coalesce(max(substring(number from @re)::bigint),0) FROM evsaria_l0.{table} WHERE tenant_id=@t AND site_id=@s AND number ~ @re",
                ("re", $"^{kind}-{year:D4}-([0-9]{{1,18}})$"));
            last = Math.Max(last, (long)(await c.ExecuteScalarAsync(ct))!);
        }
        return last;
    }
}
