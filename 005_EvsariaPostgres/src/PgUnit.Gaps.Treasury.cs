/*
 * Keeps the treasury's accounts, entries and payment-method mappings as JSON payloads and reads
 * money flows through one shared query. Flows builds a CTE that unions customer payments in Cash,
 * Transfer or Cheque, supplier payments with their amount negated, and manual entries that are not
 * Cancelled; a flow with no account of its own takes the mapping for its method with the latest
 * effective date on or before its UTC day, and Line reads one row of that CTE into a JournalLine.
 * TreasuryReadyAsync checks once per unit that the three tables exist.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>
    /// Readiness is cached per unit, like the other modules: the tables come from --init-treasury.
    /// </summary>
    public async Task<bool> TreasuryReadyAsync(CancellationToken ct)
    {
        // _treasury holds the first answer, true or false, for the rest of this unit's life, so
        // tables installed later are only seen by a new unit.
        if (_treasury is { } ready) return ready;
        // All three tables must exist; to_regclass returns NULL for a missing name instead of
        // raising an error.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.treasury_accounts') IS NOT NULL AND to_regclass('evsaria_l0.treasury_entries') IS NOT NULL AND to_regclass('evsaria_l0.treasury_mappings') IS NOT NULL");
        // The assignment stores the result in the cache and yields it in one step.
        return (_treasury = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// locked appends FOR UPDATE so the account row stays locked until the transaction ends.
    /// </summary>
    public Task<TreasuryAccount?> TreasuryAccountAsync(Guid id, bool locked, CancellationToken ct) =>
        One<TreasuryAccount>("SELECT payload::text FROM evsaria_l0.treasury_accounts WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    /// <summary>
    /// Sorted by the code column, then by id as a tiebreak.
    /// </summary>
    public Task<IReadOnlyList<TreasuryAccount>> TreasuryAccountsAsync(CancellationToken ct) =>
        Many<TreasuryAccount>("SELECT payload::text FROM evsaria_l0.treasury_accounts WHERE tenant_id=@t AND site_id=@s ORDER BY code,id", ct);
    public async Task SaveTreasuryAccountAsync(TreasuryAccount value, CancellationToken ct)
    {
        try
        {
            // ON CONFLICT covers only the id key, so an edit rewrites code and payload in place; a
            // unique violation that still escapes comes from another unique constraint and is
            // reported as DUPLICATE_ACCOUNT with 409.
            await Exec("INSERT INTO evsaria_l0.treasury_accounts(tenant_id,site_id,id,code,payload) VALUES(@t,@s,@id,@code,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET code=excluded.code,payload=excluded.payload",
                ct, ("id", value.Id), ("code", value.Code), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("DUPLICATE_ACCOUNT", "Ce code de compte existe déjà. / رمز الحساب هذا موجود من قبل.", 409); }
    }
    /// <summary>
    /// No lock is taken, unlike the account read above.
    /// </summary>
    public Task<TreasuryEntry?> TreasuryEntryAsync(Guid id, CancellationToken ct) =>
        One<TreasuryEntry>("SELECT payload::text FROM evsaria_l0.treasury_entries WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));
    /// <summary>
    /// Entries of one transfer share group_id, so the transfer id is matched against that column,
    /// oldest entry date first.
    /// </summary>
    public Task<IReadOnlyList<TreasuryEntry>> TreasuryEntriesByTransferAsync(Guid transferId, CancellationToken ct) =>
        Many<TreasuryEntry>("SELECT payload::text FROM evsaria_l0.treasury_entries WHERE tenant_id=@t AND site_id=@s AND group_id=@g ORDER BY entry_date,id", ct, ("g", transferId));
    /// <summary>
    /// Upsert by id that may also move an entry to another account, date or group; a missing
    /// GroupId is stored as SQL NULL via DBNull.Value.
    /// </summary>
    public async Task SaveTreasuryEntryAsync(TreasuryEntry value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.treasury_entries(tenant_id,site_id,id,account_id,entry_date,group_id,payload) VALUES(@t,@s,@id,@a,@d,@g,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET account_id=excluded.account_id,entry_date=excluded.entry_date,group_id=excluded.group_id,payload=excluded.payload",
            ct, ("id", value.Id), ("a", value.AccountId), ("d", value.Date), ("g", (object?)value.GroupId ?? DBNull.Value), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    /// <summary>
    /// Ordered by method and then effective_from, so each method's mappings run from oldest to
    /// newest.
    /// </summary>
    public Task<IReadOnlyList<MethodMapping>> MethodMappingsAsync(CancellationToken ct) =>
        Many<MethodMapping>("SELECT payload::text FROM evsaria_l0.treasury_mappings WHERE tenant_id=@t AND site_id=@s ORDER BY method,effective_from", ct);
    /// <summary>
    /// One row per method and effective date: choosing again for the same day replaces that day's choice.
    /// </summary>
    public async Task SaveMethodMappingAsync(MethodMapping value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.treasury_mappings(tenant_id,site_id,method,effective_from,account_id,payload) VALUES(@t,@s,@m,@d,@a,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,method,effective_from) DO UPDATE SET account_id=excluded.account_id,payload=excluded.payload",
            ct, ("m", value.Method), ("d", value.EffectiveFrom), ("a", value.AccountId), ("json", JsonSerializer.Serialize(value, Wire.Json)));

    /// <summary>
    /// The CTE "att" that the treasury reads select from: one row per money flow (customer
    /// payments, supplier payments, manual treasury entries) with its key, time, day, source,
    /// method, label, signed amount, account and reconciliation. A flow without an account of its
    /// own goes to the account mapped to its method on its day; rec is the reconciliation that
    /// cleared its key.
    /// </summary>
    static string Flows() => "WITH flows AS (\r\n" +
        "SELECT 'payment:'||p.id::text AS key,p.at,(p.at AT TIME ZONE 'UTC')::date AS d,'Vente' AS source,p.kind AS method,coalesce(s.number,'') AS label,p.amount_minor AS amount,NULL::uuid AS acc0\r\n" +
        " FROM evsaria_l0.payments p LEFT JOIN evsaria_l0.sales s ON s.tenant_id=p.tenant_id AND s.site_id=p.site_id AND s.id=p.sale_id WHERE p.tenant_id=@t AND p.site_id=@s AND p.kind IN ('Cash','Transfer','Cheque')\r\n" +
        "UNION ALL SELECT 'supplier-payment:'||sp.id::text,sp.at,(sp.at AT TIME ZONE 'UTC')::date,'Fournisseur',sp.payload->>'method',coalesce(sp.payload->>'reference',''),-(sp.payload->>'amountMinor')::bigint,NULL::uuid\r\n" +
        " FROM evsaria_l0.supplier_payments sp WHERE sp.tenant_id=@t AND sp.site_id=@s\r\n" +
        "UNION ALL SELECT 'entry:'||e.id::text,(e.payload->>'createdAt')::timestamptz,e.entry_date,'Trésorerie',NULL,coalesce(e.payload->>'label',''),(e.payload->>'amountMinor')::bigint,e.account_id\r\n" +
        " FROM evsaria_l0.treasury_entries e WHERE e.tenant_id=@t AND e.site_id=@s AND coalesce(e.payload->>'status','')<>'Cancelled'),\r\n" +
        "att AS (SELECT f.key,f.at,f.d,f.source,f.method,f.label,f.amount,\r\n" +
        " coalesce(f.acc0,(SELECT m.account_id FROM evsaria_l0.treasury_mappings m WHERE m.tenant_id=@t AND m.site_id=@s AND m.method=f.method AND m.effective_from<=f.d ORDER BY m.effective_from DESC LIMIT 1)) AS acc,\r\n" +
        " (SELECT c.reconciliation_id FROM evsaria_l0.treasury_cleared c WHERE c.tenant_id=@t AND c.site_id=@s AND c.entry_key=f.key) AS rec FROM flows f)\r\n";
    /// <summary>Reads one row of key,at,d,source,method,label,amount,acc,rec.</summary>
    static JournalLine Line(NpgsqlDataReader r) =>
        new(r.GetString(0), DateOnly.FromDateTime(r.GetDateTime(2)), new DateTimeOffset(r.GetDateTime(1)), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4),
            r.GetString(5), r.GetInt64(6), r.IsDBNull(7) ? null : r.GetGuid(7), r.IsDBNull(8) ? null : r.GetGuid(8));
}
