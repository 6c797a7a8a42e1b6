/*
 * Reads and writes treasury reconciliations, application users, product models and several
 * schema-readiness flags in Postgres. Every statement uses @t (tenant), and most also use @s
 * (site), without the call sites passing them, so the Cmd, Exec, One and Many helpers must bind
 * both. Treasury queries prepend the shared Flows() text, which defines a row set att of signed
 * flows with key, date, account and reconciliation id, and they first await TreasuryReadyAsync.
 * Writes serialize the domain object with Wire.Json into a jsonb payload next to searchable
 * columns. Unique violations and optimistic-concurrency misses become 409 RuleExceptions.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    public async Task<bool> TreasuryKeyClearedAsync(string key, CancellationToken ct)
    {
        // True once AddReconciliationAsync has stored this key in treasury_cleared for the current
        // tenant and site.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.treasury_cleared WHERE tenant_id=@t AND site_id=@s AND entry_key=@k)", ("k", key));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// With an account, every reconciliation of that account is returned, newest statement date
    /// first and then highest number. Without one, the list spans all accounts but is capped at 200
    /// rows.
    /// </summary>
    public Task<IReadOnlyList<Reconciliation>> ReconciliationsAsync(Guid? accountId, CancellationToken ct) =>
        accountId is { } a ? Many<Reconciliation>("SELECT payload::text FROM evsaria_l0.treasury_reconciliations WHERE tenant_id=@t AND site_id=@s AND account_id=@a ORDER BY statement_date DESC,number DESC", ct, ("a", a))
        : Many<Reconciliation>("SELECT payload::text FROM evsaria_l0.treasury_reconciliations WHERE tenant_id=@t AND site_id=@s ORDER BY statement_date DESC,number DESC LIMIT 200", ct);
    public async Task AddReconciliationAsync(Reconciliation value, CancellationToken ct)
    {
        // The reconciliation row is written before its cleared keys, so the treasury_cleared rows
        // can reference its id and account.
        await Exec("INSERT INTO evsaria_l0.treasury_reconciliations(tenant_id,site_id,id,account_id,number,statement_date,payload) VALUES(@t,@s,@id,@a,@n,@d,CAST(@json AS jsonb))", ct, ("id", value.Id), ("a", value.AccountId), ("n", value.Number), ("d", value.StatementDate), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        // Only the key inserts sit inside the try, so ALREADY_CLEARED is reported when one key
        // already has a cleared row. A failure on the reconciliation insert itself propagates as
        // the raw PostgresException.
        try { foreach (var key in value.ClearedKeys) await Exec("INSERT INTO evsaria_l0.treasury_cleared(tenant_id,site_id,entry_key,account_id,reconciliation_id) VALUES(@t,@s,@k,@a,@id)", ct, ("k", key), ("a", value.AccountId), ("id", value.Id)); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("ALREADY_CLEARED", "Une opération est déjà rapprochée. / إحدى العمليات مطابقة من قبل.", 409); }
    }

    public async Task<long> NextReconciliationNumberAsync(int year, CancellationToken ct)
    {
        // This single upsert creates and advances the per-year counter. The first call for a year
        // inserts 1 and returns it, and the third call returns 3. Conflicting concurrent calls are
        // serialized on the row, so each caller gets a distinct number.
        await using var c = Cmd("INSERT INTO evsaria_l0.treasury_counters(tenant_id,site_id,year,last_number) VALUES(@t,@s,@y,1)\r\nON CONFLICT(tenant_id,site_id,year) DO UPDATE SET last_number=evsaria_l0.treasury_counters.last_number+1 RETURNING last_number", ("y", year));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    // Treasury read model — one SQL-level projection for the conciliation, balances and signed flows.
    public async Task<long> TreasurySumAsync(Guid accountId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        await TreasuryReadyAsync(ct);
        // Both date bounds are inclusive, and coalesce turns an empty range into 0 instead of
        // NULL.
        await using var c = Cmd(Flows() + "SELECT coalesce(sum(amount),0)::bigint FROM att WHERE acc=@a AND d>=@from AND d<=@to", ("a", accountId), ("from", from), ("to", to));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }
    public async Task<(IReadOnlyList<JournalLine>, bool)> TreasuryLinesAsync(Guid accountId, DateOnly from, DateOnly to, bool unclearedOnly, int limit, CancellationToken ct)
    {
        await TreasuryReadyAsync(ct);
        // One row beyond the limit is requested to detect more data. With limit 50, up to 51 rows
        // are read, and if 51 arrive the first 50 are returned with true. Ordering by d, at, key
        // keeps pages stable. unclearedOnly keeps only flows with no reconciliation.
        await using var c = Cmd(Flows() + "SELECT key,at,d,source,method,label,amount,acc,rec FROM att WHERE acc=@a AND d>=@from AND d<=@to" + (unclearedOnly ? " AND rec IS NULL" : "") + " ORDER BY d,at,key LIMIT @l", ("a", accountId), ("from", from), ("to", to), ("l", limit + 1));
        await using var r = await c.ExecuteReaderAsync(ct); var list = new List<JournalLine>();
        while (await r.ReadAsync(ct)) list.Add(Line(r));
        return (list.Take(limit).ToArray(), list.Count > limit);
    }
    public async Task<IReadOnlyList<JournalLine>> TreasuryLinesByKeyAsync(IReadOnlyList<string> keys, CancellationToken ct)
    {
        await TreasuryReadyAsync(ct);
        // The key list binds as a single array for ANY. Unknown keys simply yield no row, and the
        // results come back in no guaranteed order.
        await using var c = Cmd(Flows() + "SELECT key,at,d,source,method,label,amount,acc,rec FROM att WHERE key=ANY(@keys)", ("keys", keys.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct); var list = new List<JournalLine>();
        while (await r.ReadAsync(ct)) list.Add(Line(r));
        return list;
    }
    public async Task<IReadOnlyList<(Guid, long, int)>> TreasuryBalancesAsync(DateOnly today, CancellationToken ct)
    {
        await TreasuryReadyAsync(ct);
        // For each account, the sum covers only flows dated on or before today, while the
        // uncleared count also includes future-dated flows. Flows before the account's payload
        // openingDate are excluded by the join. The LEFT JOIN keeps accounts with no flows:
        // count(att.key) gives 0 and coalesce gives 0.
        await using var c = Cmd(Flows() + "SELECT a.id,coalesce(sum(att.amount) FILTER (WHERE att.d<=@today),0)::bigint,count(att.key) FILTER (WHERE att.rec IS NULL)::int\r\nFROM evsaria_l0.treasury_accounts a LEFT JOIN att ON att.acc=a.id AND att.d>=(a.payload->>'openingDate')::date\r\nWHERE a.tenant_id=@t AND a.site_id=@s GROUP BY a.id", ("today", today));
        await using var r = await c.ExecuteReaderAsync(ct); var list = new List<(Guid, long, int)>();
        while (await r.ReadAsync(ct)) list.Add((r.GetGuid(0), r.GetInt64(1), r.GetInt32(2)));
        return list;
    }
    public async Task<IReadOnlyList<UnassignedFlows>> TreasuryUnassignedAsync(CancellationToken ct)
    {
        await TreasuryReadyAsync(ct);
        // Flows with no account are grouped by method, and a NULL method is shown as '?'.
        await using var c = Cmd(Flows() + "SELECT coalesce(method,'?'),count(*)::int,sum(amount)::bigint FROM att WHERE acc IS NULL GROUP BY 1 ORDER BY 1");
        await using var r = await c.ExecuteReaderAsync(ct); var list = new List<UnassignedFlows>();
        while (await r.ReadAsync(ct)) list.Add(new UnassignedFlows(r.GetString(0), r.GetInt32(1), r.GetInt64(2)));
        return list;
    }

    public async Task<bool> UsersReadyAsync(CancellationToken ct)
    {
        // to_regclass yields NULL for a missing table, so this reports false instead of failing.
        // Unlike the probes below, the result is not cached.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.app_users') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    public Task<IReadOnlyList<AppUser>> AppUsersAsync(CancellationToken ct) =>
        Many<AppUser>("SELECT payload::text FROM evsaria_l0.app_users WHERE tenant_id=@t ORDER BY username_norm", ct);

    public Task<AppUser?> AppUserAsync(Guid id, CancellationToken ct) =>
        One<AppUser>("SELECT payload::text FROM evsaria_l0.app_users WHERE tenant_id=@t AND id=@id", ct, ("id", id));

    public Task<AppUser?> AppUserByNameAsync(string username, CancellationToken ct) =>
        One<AppUser>("SELECT payload::text FROM evsaria_l0.app_users WHERE tenant_id=@t AND username_norm=@u", ct, ("u", username.Trim().ToLowerInvariant()));

    public async Task AddAppUserAsync(AppUser user, string secret, CancellationToken ct)
    {
        try
        {
            // The VALUES list is positional, so it depends on the column order of app_users.
            await Exec("INSERT INTO evsaria_l0.app_users VALUES(@t,@id,@u,CAST(@json AS jsonb),@secret)", ct, ("id", user.Id), ("u", user.Username), ("json", JsonSerializer.Serialize(user, Wire.Json)), ("secret", secret));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new RuleException("DUPLICATE_USER", "Cet identifiant est déjà utilisé. / هذا المعرف مستعمل من قبل.", 409);
        }
    }

    public async Task UpdateAppUserAsync(AppUser user, int expectedVersion, CancellationToken ct)
    {
        // jsonb || lets the right side win, so the stored lastLoginAt replaces whatever the
        // caller's JSON held, and it becomes JSON null if none was stored. The version is read
        // from the payload, and any row count other than exactly one is reported as a conflict.
        if (await Exec("UPDATE evsaria_l0.app_users SET payload=CAST(@json AS jsonb)||jsonb_build_object('lastLoginAt',payload->'lastLoginAt') WHERE tenant_id=@t AND id=@id AND (payload->>'version')::int=@v", ct, ("id", user.Id), ("v", expectedVersion), ("json", JsonSerializer.Serialize(user, Wire.Json))) != 1)
            throw new RuleException("VERSION_CONFLICT", "Ce compte a été modifié entre-temps. Rechargez la page. / تم تعديل هذا الحساب في الأثناء. أعد تحميل الصفحة.", 409);
    }

    /// <summary>
    /// This update has no version check and no error when the id matches nothing.
    /// </summary>
    public async Task SetAppUserSecretAsync(Guid id, string secret, CancellationToken ct) =>
        await Exec("UPDATE evsaria_l0.app_users SET secret=@secret WHERE tenant_id=@t AND id=@id", ct, ("id", id), ("secret", secret));

    public async Task<string?> AppUserSecretAsync(Guid id, CancellationToken ct)
    {
        await using var c = Cmd("SELECT secret FROM evsaria_l0.app_users WHERE tenant_id=@t AND id=@id", ("id", id));
        // The as cast yields null both when the user is missing and when the secret column is
        // NULL.
        return await c.ExecuteScalarAsync(ct) as string;
    }

    public async Task<bool> VariantsReadyAsync(CancellationToken ct)
    {
        // The probe runs once, and its answer is kept in _variants for the life of this instance.
        if (_variants is { } known) return known;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.product_models') IS NOT NULL");
        return (_variants = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// ProductModelsAsync substring-searches this text: the normalized reference, name and every
    /// axis value, joined by spaces.
    /// </summary>
    static string ModelSearch(ProductModel m) => Rules.Normalize(
        m.Reference + " " + m.Name + " " + string.Join(' ', m.Axes.SelectMany(a => a.Values)));
    public Task<ProductModel?> ProductModelAsync(Guid id, bool locked, CancellationToken ct) =>
        One<ProductModel>("SELECT payload::text FROM evsaria_l0.product_models WHERE tenant_id=@t AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public Task<ProductModel?> ProductModelOfAsync(Guid productId, CancellationToken ct) =>
        One<ProductModel>("SELECT payload::text FROM evsaria_l0.product_models WHERE tenant_id=@t AND product_ids @> ARRAY[@p]::uuid[] LIMIT 1", ct, ("p", productId));
    public Task<IReadOnlyList<ProductModel>> ProductModelsAsync(string query, CancellationToken ct) =>
        Many<ProductModel>("SELECT payload::text FROM evsaria_l0.product_models WHERE tenant_id=@t AND (@q='' OR search LIKE '%'||@q||'%') ORDER BY reference LIMIT 200", ct, ("q", Rules.Normalize(query)));
    public async Task<IReadOnlyList<VariantIndexEntry>> VariantIndexAsync(CancellationToken ct)
    {
        // unnest emits one row per product id per model. The 20000-row cap has no ORDER BY, so
        // which rows are dropped on overflow is unspecified.
        await using var c = Cmd("SELECT unnest(product_ids),id FROM evsaria_l0.product_models WHERE tenant_id=@t LIMIT 20000");
        await using var r = await c.ExecuteReaderAsync(ct); var list = new List<VariantIndexEntry>();
        while (await r.ReadAsync(ct)) list.Add(new VariantIndexEntry(r.GetGuid(0), r.GetGuid(1)));
        return list;
    }
    public async Task DeleteProductModelAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // Only a row still at the expected version is deleted, and zero rows means it changed or
        // is gone.
        if (await Exec("DELETE FROM evsaria_l0.product_models WHERE tenant_id=@t AND id=@id AND version=@v", ct, ("id", id), ("v", expectedVersion)) != 1)
            throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير النموذج في الأثناء. أعد تحميله.", 409);
    }
    public async Task SaveProductModelAsync(ProductModel m, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(m, Wire.Json);
        var ids = m.Variants.Select(v => v.ProductId).ToArray();
        try
        {
            // An expectedVersion of 0 means create through a positional insert. Otherwise the
            // update succeeds only while the stored version equals expectedVersion, and it then
            // stores m.Version, which the caller must already have advanced.
            var n = expectedVersion == 0
                ? await Exec("INSERT INTO evsaria_l0.product_models VALUES(@t,@id,@ref,@q,@ids,@v,CAST(@json AS jsonb))", ct, ("id", m.Id), ("ref", Rules.Normalize(m.Reference)), ("q", ModelSearch(m)), ("ids", ids), ("v", m.Version), ("json", json))
                : await Exec("UPDATE evsaria_l0.product_models SET search=@q,product_ids=@ids,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND id=@id AND version=@old", ct, ("id", m.Id), ("q", ModelSearch(m)), ("ids", ids), ("v", m.Version), ("old", expectedVersion), ("json", json));
            // A RuleException thrown here is not caught below, because the catch filters on
            // PostgresException.
            if (n != 1) throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير النموذج في الأثناء. أعد تحميله.", 409);
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new RuleException("DUPLICATE_MODEL", "Un modèle porte déjà cette référence. / يوجد نموذج يحمل هذا المرجع من قبل.", 409);
        }
    }

    public async Task<bool> VouchersReadyAsync(CancellationToken ct)
    {
        if (_vouchers is { } known) return known;
        // Voucher support is inferred from a check constraint on payments whose definition
        // mentions Voucher. The result is then cached in _vouchers.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%Voucher%')");
        return (_vouchers = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    public Task<CustomerCredit?> CustomerCreditByNumberAsync(string number, CancellationToken ct) =>
        One<CustomerCredit>("SELECT payload::text FROM evsaria_l0.customer_credits WHERE tenant_id=@t AND site_id=@s AND (number=@n OR upper(number)=@n) ORDER BY number=@n DESC LIMIT 1", ct, ("n", number));
    public Task<IReadOnlyList<SerialNumber>> WarehouseSerialNumbersAsync(Guid productId, Guid warehouseId, int limit, CancellationToken ct) =>
        Many<SerialNumber>("SELECT n.payload::text FROM evsaria_l0.serial_numbers n LEFT JOIN evsaria_l0.warehouse_serials w ON (w.tenant_id,w.site_id,w.serial_id)=(n.tenant_id,n.site_id,n.id) WHERE n.tenant_id=@t AND n.site_id=@s AND n.product_id=@p AND n.status='InStock' AND coalesce(w.warehouse_id,'00000000-0000-0000-0000-000000000000'::uuid)=@w ORDER BY n.serial,n.id LIMIT @l", ct, ("p", productId), ("w", warehouseId), ("l", limit));
    public async Task<bool> WarehouseIdentitiesReadyAsync(CancellationToken ct)
    {
        if (_warehouseIdentities is { } known) return known;
        // Cached in _warehouseIdentities after the first probe, like the other readiness flags.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.warehouse_identity_products') IS NOT NULL");
        return (_warehouseIdentities = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
}
