/*
 * Reads and writes product families and fiscal records in Postgres, scoped to the tenant (@t) and,
 * for fiscal and sales data, to the site (@s). A family is not stored as its own entity on a
 * product: it is the classification.family text in the product's JSON payload, grouped by a key
 * made from NFKC normalization, trimming and uppercasing. When the product_families registry table
 * exists, registered entries are full-joined with these derived groups, and registry changes take
 * a per-tenant transaction advisory lock first. Fiscal and stamp tables are probed with
 * to_regclass, so the regime and parameter readers, chain appends and event writes degrade to
 * empty results or no-ops when a table is absent. The fiscal chain links each row of a series to
 * the previous row's hash.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>
    /// Groups products by folded family key and counts active and archived ones separately. The
    /// label is the smallest trimmed spelling in byte order, so " vins" and "Vins" both fold to
    /// "VINS" and the label becomes "Vins", because uppercase bytes sort first. With the registry
    /// present, registered families with no products still appear with zero counts, and a
    /// registered label wins over the derived one.
    /// </summary>
    public async Task<IReadOnlyList<FamilyRow>> FamilyRowsAsync(CancellationToken ct)
    {
        // A payload without an archived field counts as active.
        const string active = "SELECT upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\") AS key,min(btrim(payload->'classification'->>'family') COLLATE \"C\") AS label,\r\n count(*) FILTER(WHERE NOT COALESCE((payload->>'archived')::boolean,false)) AS active,\r\n count(*) FILTER(WHERE COALESCE((payload->>'archived')::boolean,false)) AS archived\r\nFROM evsaria_l0.products WHERE tenant_id=@t AND COALESCE(payload->'classification'->>'family','')<>'' GROUP BY 1";
        var sql = await FamiliesReadyAsync(ct)
            ? "WITH a AS (" + active + "),r AS (SELECT key,label FROM evsaria_l0.product_families WHERE tenant_id=@t)\r\n"
                + "SELECT json_build_object('key',COALESCE(r.key,a.key),'label',COALESCE(r.label,a.label),'active',COALESCE(a.active,0),'archived',COALESCE(a.archived,0),\r\n"
                + " 'registered',r.key IS NOT NULL,'system',false)::text\r\n"
                + "FROM a FULL JOIN r ON r.key=a.key ORDER BY COALESCE(r.label,a.label) COLLATE \"C\""
            : "WITH a AS (" + active + ")\r\n"
                + "SELECT json_build_object('key',key,'label',label,'active',active,'archived',archived,'registered',false,'system',false)::text FROM a ORDER BY label COLLATE \"C\"";
        // Each row is one JSON text built by json_build_object.
        return await Many<FamilyRow>(sql, ct);
    }

    /// <summary>
    /// A missing family, a JSON null and an empty string all count as unclassified here.
    /// </summary>
    public async Task<long> UnclassifiedCountAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.products WHERE tenant_id=@t AND COALESCE(payload->'classification'->>'family','')=''");
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Does nothing when the registry table is absent or the label is blank after trimming. Every
    /// registered label is folded in C# and compared with the new one, so only the first spelling
    /// of a family is ever stored. ON CONFLICT DO NOTHING also absorbs a key that already exists in
    /// SQL even when the C# comparison found no match.
    /// </summary>
    public async Task RegisterFamilyAsync(string label, CancellationToken ct)
    {
        if (!await FamiliesReadyAsync(ct)) return;
        label = label.Trim();
        if (label.Length == 0) return;
        // Taking the lock before the read stops two concurrent registrations for one tenant from
        // both missing the other's row and inserting twice.
        await LockTenantAsync("families-registry", ct);
        var fold = FamilyRules.Fold(label);
        await using (var c = Cmd("SELECT label FROM evsaria_l0.product_families WHERE tenant_id=@t"))
        {
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) if (FamilyRules.Fold(r.GetString(0)) == fold) return; // a case change of a live label never replaces the first spelling
        }
        await Exec("INSERT INTO evsaria_l0.product_families(tenant_id,key,label) VALUES(@t,upper(btrim(normalize(@label,NFKC)) COLLATE \"pg_c_utf8\"),@label) ON CONFLICT DO NOTHING", ct,
            ("label", label));
    }

    // serialises the family row-set's existence-then-mutation sequences per tenant; plain call,
    // never nested, the lock dies with the transaction on either path
    public async Task LockTenantAsync(string resource, CancellationToken ct)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(scope.TenantId.ToString("N") + "/*/" + resource));
        await Exec("SELECT pg_advisory_xact_lock(@key)", ct, ("key", System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(hash.AsSpan(0, 8))));
    }

    /// <summary>
    /// Only the registry row is removed, and products keep their family text. A family still
    /// carried by products therefore keeps appearing as a derived, unregistered entry.
    /// </summary>
    public async Task UnregisterFamilyAsync(string key, CancellationToken ct)
    {
        if (!await FamiliesReadyAsync(ct)) return;
        await LockTenantAsync("families-registry", ct);
        await Exec("DELETE FROM evsaria_l0.product_families WHERE tenant_id=@t AND key=@key", ct, ("key", key));
    }

    /// <summary>
    /// Rewrites every product whose folded family equals fromKey, so fromKey must already be in the
    /// SQL key form. A non-empty toLabel is stored verbatim without trimming. With an empty toLabel
    /// the classification object is dropped when spec1 to spec3 are all empty, and otherwise family
    /// is set to JSON null. Each rewritten product's version is incremented. The method neither
    /// locks nor touches the registry, and it returns the changed count and the archived count
    /// among the changed.
    /// </summary>
    public async Task<(long changed, long archived)> MoveFamilyAsync(string fromKey, string toLabel, CancellationToken ct)
    {
        // merge and rename are one act client-side: an empty toLabel unclassifies the carriers.
        await using var c = Cmd("""
            WITH m AS (
             UPDATE evsaria_l0.products SET payload=(CASE
               WHEN NULLIF(@to,'') IS NOT NULL THEN jsonb_set(payload,'{classification,family}',to_jsonb(CAST(@to AS text)))
               WHEN COALESCE(payload->'classification'->>'spec1','')='' AND COALESCE(payload->'classification'->>'spec2','')='' AND COALESCE(payload->'classification'->>'spec3','')=''
                 THEN payload-'classification'
               ELSE jsonb_set(payload,'{classification,family}','null'::jsonb) END)||jsonb_build_object('version',(payload->>'version')::integer+1)
             WHERE tenant_id=@t AND COALESCE(payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")=@from
             RETURNING COALESCE((payload->>'archived')::boolean,false) AS arch)
            SELECT count(*),count(*) FILTER(WHERE arch) FROM m
            """, ("from", fromKey), ("to", toLabel ?? ""));
        // The outer aggregate always yields exactly one row, even when nothing matched, so the
        // read is not checked.
        await using var r = await c.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return (r.GetInt64(0), r.GetInt64(1));
    }

    /// <summary>
    /// Works in two phases. First it locks the selected rows in id order, counts them and looks for
    /// any row whose current family is a system family. If any id is missing or one row is
    /// reserved, it returns zeros plus that count and label. Duplicate ids also reject: for [a, a]
    /// the count is 1, which is not 2, so the result is (0,0,1,null).
    /// </summary>
    public async Task<(long changed, long archived, long found, string? reserved)> AssignFamilyAsync(IReadOnlyList<Guid> ids, string label, CancellationToken ct)
    {
        var list = ids.ToArray();
        long found;
        await using (var c = Cmd("SELECT count(*),min(btrim(payload->'classification'->>'family')) FILTER(WHERE COALESCE(payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=ANY(@sys))\r\n"
            + "FROM (SELECT payload FROM evsaria_l0.products WHERE tenant_id=@t AND id=ANY(@ids) ORDER BY id FOR UPDATE) x",
            ("ids", list), ("sys", FamilyRules.System.Select(FamilyRules.Key).ToArray())))
        {
            await using var r = await c.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            found = r.GetInt64(0);
            var reserved = r.IsDBNull(1) ? null : r.GetString(1);
            // a single reserved carrier refuses the whole selection, nothing is written
            if (found != list.Length || reserved is not null) return (0, 0, found, reserved);
        }
        // A missing or non-object classification is replaced with {} first, because jsonb_set
        // creates only the last path element and would otherwise leave the payload unchanged. Rows
        // already in the target family are skipped, so their version is not bumped, and changed
        // can be smaller than found.
        const string sql = "WITH m AS (\r\n UPDATE evsaria_l0.products SET payload=jsonb_set(\r\n   CASE WHEN jsonb_typeof(payload->'classification')='object' THEN payload ELSE jsonb_set(payload,'{classification}','{}'::jsonb) END,\r\n   '{classification,family}',to_jsonb(CAST(@to AS text)))||jsonb_build_object('version',(payload->>'version')::integer+1)\r\n WHERE tenant_id=@t AND id=ANY(@ids) AND NOT (COALESCE(payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=@key)\r\n RETURNING COALESCE((payload->>'archived')::boolean,false) AS arch)\r\nSELECT count(*),count(*) FILTER(WHERE arch) FROM m";
        // The skip test compares the SQL fold of each stored family with FamilyRules.Key(label)
        // computed in C#.
        await using var u = Cmd(sql, ("ids", list), ("to", label), ("key", FamilyRules.Key(label)));
        await using var m = await u.ExecuteReaderAsync(ct);
        await m.ReadAsync(ct);
        return (m.GetInt64(0), m.GetInt64(1), found, null);
    }

    /// <summary>
    /// Registers the product's family only when it is non-empty; RegisterFamilyAsync handles a
    /// missing registry and blank text.
    /// </summary>
    async Task RegisterProductFamilyAsync(Product p, CancellationToken ct)
    {
        var fam = p.Classification?.Family;
        if (fam is not null && fam.Length > 0) await RegisterFamilyAsync(fam, ct);
    }

    /// <summary>
    /// Returns one page of families with their total product counts, merged with the registry when
    /// it exists. An empty search matches everything; otherwise the uppercased search text, neither
    /// trimmed nor normalized, must occur inside the key. The total is counted with the same filter
    /// before paging, and the page is ordered by key in byte order.
    /// </summary>
    public async Task<FamilyPage> FamiliesAsync(FamilyQuery q, CancellationToken ct)
    {
        var ready = await FamiliesReadyAsync(ct);
        var grouped = ready
            ? "WITH a AS (\r\n SELECT upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\") AS key,\r\n"
                + "  min(btrim(payload->'classification'->>'family') COLLATE \"C\") AS label,count(*) AS products\r\n FROM evsaria_l0.products WHERE tenant_id=@t AND COALESCE(payload->'classification'->>'family','')<>''\r\n"
                + " GROUP BY upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")\r\n),r AS (SELECT key,label FROM evsaria_l0.product_families WHERE tenant_id=@t),\r\n"
                + "families AS (SELECT COALESCE(r.key,a.key) COLLATE \"pg_c_utf8\" AS key,COALESCE(r.label,a.label) AS label,COALESCE(a.products,0) AS products FROM a FULL JOIN r ON r.key=a.key)"
            : "WITH families AS (\r\n SELECT upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\") AS key,\r\n"
                + "  min(btrim(payload->'classification'->>'family') COLLATE \"C\") AS label,count(*) AS products\r\n FROM evsaria_l0.products WHERE tenant_id=@t AND COALESCE(payload->'classification'->>'family','')<>''\r\n"
                + " GROUP BY upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")\r\n)";
        // Both commands share this argument array, so the count and the page always see the same
        // search, offset and limit.
        var args = new[] { ("q", (object)q.Search), ("offset", (object)q.Offset), ("limit", (object)q.Limit) };
        using var count = Cmd(grouped + "SELECT count(*) FROM families WHERE @q='' OR strpos(key,upper(@q COLLATE \"pg_c_utf8\"))>0", args);
        var total = (long)(await count.ExecuteScalarAsync(ct))!;
        var items = await Many<FamilyEntry>(grouped + "SELECT json_build_object('key',key,'label',label,'products',products)::text FROM families WHERE @q='' OR strpos(key,upper(@q COLLATE \"pg_c_utf8\"))>0 "
            + "ORDER BY key COLLATE \"C\" OFFSET @offset LIMIT @limit", ct, args);
        return new FamilyPage(items, total, q.Offset, q.Limit);
    }

    /// <summary>
    /// The first probe is cached in _fiscal, so later calls on the same object reuse the answer and
    /// do not see tables created afterwards. Both the regimes and the parameters tables must exist.
    /// </summary>
    public async Task<bool> FiscalReadyAsync(CancellationToken ct)
    {
        if (_fiscal is { } v) return v;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.fiscal_regimes') IS NOT NULL AND to_regclass('evsaria_l0.fiscal_params') IS NOT NULL");
        return (_fiscal = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// Ordered by effective date and then by recording time, so the history reads chronologically.
    /// </summary>
    public async Task<IReadOnlyList<FiscalRegimeEntry>> FiscalRegimesAsync(CancellationToken ct) =>
        await FiscalReadyAsync(ct) ? await Many<FiscalRegimeEntry>("SELECT payload::text FROM evsaria_l0.fiscal_regimes WHERE tenant_id=@t AND site_id=@s ORDER BY effective_from,at", ct) : Array.Empty<FiscalRegimeEntry>();

    /// <summary>
    /// Ordered by code first, so each parameter's history is contiguous.
    /// </summary>
    public async Task<IReadOnlyList<FiscalParam>> FiscalParamsAsync(CancellationToken ct) =>
        await FiscalReadyAsync(ct) ? await Many<FiscalParam>("SELECT payload::text FROM evsaria_l0.fiscal_params WHERE tenant_id=@t AND site_id=@s ORDER BY code,effective_from,at", ct) : Array.Empty<FiscalParam>();

    /// <summary>
    /// The id, effective date and timestamp are copied into columns for lookup and ordering, and
    /// the whole entry is also stored as the JSON payload.
    /// </summary>
    public async Task AddFiscalRegimeAsync(FiscalRegimeEntry e, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.fiscal_regimes(tenant_id,site_id,id,effective_from,at,payload) VALUES(@t,@s,@id,@d,@at,CAST(@json AS jsonb))", ct,
            ("id", e.Id), ("d", e.EffectiveFrom), ("at", e.At), ("json", JsonSerializer.Serialize(e, Wire.Json)));

    /// <summary>
    /// Only the payload is replaced; the effective_from and at columns keep their inserted values
    /// and still drive the ordering.
    /// </summary>
    public async Task SaveFiscalRegimeAsync(FiscalRegimeEntry e, CancellationToken ct) =>
        await Exec("UPDATE evsaria_l0.fiscal_regimes SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id", ct,
            ("id", e.Id), ("json", JsonSerializer.Serialize(e, Wire.Json)));

    public async Task AddFiscalParamAsync(FiscalParam p, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.fiscal_params(tenant_id,site_id,id,code,effective_from,at,payload) VALUES(@t,@s,@id,@code,@d,@at,CAST(@json AS jsonb))", ct,
            ("id", p.Id), ("code", p.Code), ("d", p.EffectiveFrom), ("at", p.At), ("json", JsonSerializer.Serialize(p, Wire.Json)));

    // the newest recorded ticket's day, NULL when none
    public async Task<DateOnly?> LastSaleDayAsync(CancellationToken ct)
    {
        // max returns NULL when the site has no sales, and the scalar is then not a DateTime, so
        // the method returns null.
        await using var c = Cmd("SELECT max(posted_at) FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s");
        // The timestamp is forced to UTC before CashDayRules.Day maps it to a cash day.
        return await c.ExecuteScalarAsync(ct) is DateTime m ? CashDayRules.Day(new DateTimeOffset(DateTime.SpecifyKind(m.ToUniversalTime(), DateTimeKind.Utc))) : null;
    }

    // stamp duties settled on sales in the window, one row per duty
    public async Task<IReadOnlyList<(StampDuty Duty, string Number, string? Register, Guid? UserId)>> StampDutiesBetweenAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Returns an empty list unless both the cash register tables and the stamp duty table
        // exist.
        if (!await CashRegisterReadyAsync(ct) || !await StampTableAsync(ct)) return Array.Empty<(StampDuty, string, string?, Guid?)>();
        // The window is half-open, so a duty at exactly "to" belongs to the next window. The LEFT
        // JOIN keeps duties whose sale row is missing, and their number then comes back null.
        await using var c = Cmd("SELECT d.payload::text,s.number,s.payload->>'register',(s.payload->>'userId')\r\n"
            + "FROM evsaria_l0.stamp_duties d LEFT JOIN evsaria_l0.sales s ON s.tenant_id=d.tenant_id AND s.site_id=d.site_id AND s.id=d.sale_id\r\n"
            + "WHERE d.tenant_id=@t AND d.site_id=@s AND d.at>=@f AND d.at<@to ORDER BY d.at,d.id",
            ("f", from.UtcDateTime), ("to", to.UtcDateTime));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<(StampDuty, string, string?, Guid?)>();
        while (await r.ReadAsync(ct))
        {
            // A userId that is absent or not a GUID becomes null instead of failing the row.
            Guid? uid = !r.IsDBNull(3) && Guid.TryParse(r.GetString(3), out var g) ? g : null;
            list.Add((JsonSerializer.Deserialize<StampDuty>(r.GetString(0), Wire.Json)!,
                r.IsDBNull(1) ? null! : r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), uid));
        }
        return list;
    }

    // the explicit zero-rate gate: non-archived products at 0 % with no tax reference and no
    // exemption code other than EXONERE, untracked deposit products excepted
    public async Task<IReadOnlyList<Product>> ZeroRateNoRefAsync(CancellationToken ct)
    {
        // A missing taxCode counts as EXONERE. The deposit exception needs the family to be
        // exactly "Consignes", with no folding, and trackStock to be explicitly false, since a
        // missing trackStock counts as true. Results stop at 200 rows, ordered by normalized name
        // and then id.
        await using var c = Cmd("SELECT p.payload::text FROM evsaria_l0.products p\r\nWHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE((p.payload->>'taxBps')::int,0)=0\r\n"
            + "  AND COALESCE(p.payload->>'taxRef','')='' AND COALESCE(p.payload->>'taxCode','EXONERE')='EXONERE'\r\n"
            + "  AND NOT (COALESCE(p.payload->'classification'->>'family','')='Consignes' AND NOT COALESCE((p.payload->>'trackStock')::boolean,true))\r\nORDER BY p.name_norm,p.id LIMIT 200");
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<Product>();
        while (await r.ReadAsync(ct)) list.Add(JsonSerializer.Deserialize<Product>(r.GetString(0), Wire.Json)!);
        return list;
    }

    /// <summary>
    /// Unlike the fiscal probes, this result is not cached and the check runs on every call.
    /// </summary>
    public async Task<bool> StampTableAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.stamp_duties') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// The result is cached the same way as FiscalReadyAsync and needs both the chain table and the
    /// events table.
    /// </summary>
    public async Task<bool> FiscalControlsReadyAsync(CancellationToken ct)
    {
        if (_fiscalControls is { } v) return v;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.fiscal_chain') IS NOT NULL AND to_regclass('evsaria_l0.fiscal_events') IS NOT NULL");
        return (_fiscalControls = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// Returns null when the control tables are absent. A document already chained in the series
    /// returns its stored hash, so repeated calls append nothing. Otherwise the new row follows the
    /// series' highest seq: if seq 4 has hash H4, the new row gets seq 5, prev_hash H4 and the hash
    /// FiscalChain.Hash(H4, content). The first row of a series gets seq 1 and an empty previous
    /// hash.
    /// </summary>
    public async Task<string?> AppendFiscalChainAsync(string series, Guid docId, string number, DateTimeOffset at, string content, string? nif, CancellationToken ct)
    {
        if (!await FiscalControlsReadyAsync(ct)) return null;
        await using (var ex = Cmd("SELECT hash FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND series=@series AND doc_id=@doc", ("series", series), ("doc", docId)))
            if (await ex.ExecuteScalarAsync(ct) is string existing) return existing;
        long seq = 0;
        var prev = "";
        await using (var ex = Cmd("SELECT seq,hash FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND series=@series ORDER BY seq DESC LIMIT 1", ("series", series)))
        await using (var r = await ex.ExecuteReaderAsync(ct))
            if (await r.ReadAsync(ct)) { seq = r.GetInt64(0); prev = r.GetString(1); }
        var hash = FiscalChain.Hash(prev, content);
        // A null NIF is stored as SQL NULL.
        await Exec("INSERT INTO evsaria_l0.fiscal_chain(tenant_id,site_id,series,seq,doc_id,number,at,content,prev_hash,hash,nif) VALUES(@t,@s,@series,@seq,@doc,@n,@at,@content,@prev,@hash,@nif)",
            ct, ("series", series), ("seq", seq + 1), ("doc", docId), ("n", number), ("at", at), ("content", content), ("prev", prev), ("hash", hash), ("nif", (object?)nif ?? DBNull.Value));
        return hash;
    }

    public async Task AddFiscalEventAsync(FiscalEvent e, CancellationToken ct)
    {
        // The event is silently dropped when the fiscal control tables are absent.
        if (!await FiscalControlsReadyAsync(ct)) return;
        await Exec("INSERT INTO evsaria_l0.fiscal_events(tenant_id,site_id,id,code,at,payload) VALUES(@t,@s,@id,@code,@at,CAST(@json AS jsonb))", ct,
            ("id", e.Id), ("code", e.Code), ("at", e.At), ("json", JsonSerializer.Serialize(e, Wire.Json)));
    }
}
