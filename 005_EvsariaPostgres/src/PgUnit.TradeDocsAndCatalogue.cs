/*
 * Stores and reads tenant- and site-scoped records in PostgreSQL: trade documents, cash forecast
 * items, stamp duties, cash-day closing checks, product updates, and wholesale catalogue data. The
 * SQL uses @t and @s, but these methods never add them, so the shared Cmd, Exec, One and Many
 * helpers must bind them. Versioned writes follow one pattern: an expected version of 0 inserts
 * with ON CONFLICT DO NOTHING, any other value updates only the row still holding it, and any
 * affected count other than 1 becomes a 409 VERSION_CONFLICT. Optional tables are probed once with
 * to_regclass and the answer is cached, so their readers return null or empty until the tables
 * exist.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

// In-line contract sections of the unit (raw, join-bearing, arbitrary-shape reads).
internal sealed partial class PgUnit
{
    // Trade documents (payload), with an optimistic version.
    public async Task<(int Version, string Json)?> TradeDocAsync(string kind, Guid id, bool locked, CancellationToken ct)
    {
        // With locked set, FOR UPDATE holds the row until the transaction ends, so a read followed
        // by SaveTradeDocAsync in the same transaction cannot be interleaved with another writer.
        await using var c = Cmd($"SELECT version,payload::text FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind=@k AND id=@id{(locked ? " FOR UPDATE" : "")}");
        c.Parameters.AddWithValue("k", kind);
        c.Parameters.AddWithValue("id", id);
        await using var r = await c.ExecuteReaderAsync(ct);
        // Column 0 is the stored version and column 1 the jsonb payload as text; no row gives null
        // rather than an exception.
        return await r.ReadAsync(ct) ? (r.GetInt32(0), r.GetString(1)) : null;
    }

    /// <summary>
    /// version is the value to store and expectedVersion the one the caller read. For example, a
    /// caller reads 3 and saves with version 4 and expected 3; if another save already moved the
    /// row to 4, the UPDATE matches nothing and the call throws.
    /// </summary>
    public async Task SaveTradeDocAsync(string kind, Guid id, int version, string json, int expectedVersion, CancellationToken ct)
    {
        // The positional VALUES list depends on the table's column order. ON CONFLICT DO NOTHING
        // turns a duplicate insert into 0 affected rows, and so into a version conflict rather
        // than a database error.
        var n = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.trade_docs VALUES(@t,@s,@k,@id,@v,CAST(@json AS jsonb),now()) ON CONFLICT DO NOTHING",
                ct, ("k", kind), ("id", id), ("v", version), ("json", json))
            : await Exec("UPDATE evsaria_l0.trade_docs SET version=@v,payload=CAST(@json AS jsonb),updated_at=now() WHERE tenant_id=@t AND site_id=@s AND kind=@k AND id=@id AND version=@old",
                ct, ("k", kind), ("id", id), ("v", version), ("json", json), ("old", expectedVersion));
        // One message covers both a stale version and a missing row, since both leave n at 0.
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce document a été modifié entre-temps. Rechargez la page. / تم تعديل هذه الوثيقة في الأثناء. أعد تحميل الصفحة.", 409);
    }

    public async Task DeleteTradeDocAsync(string kind, Guid id, int expectedVersion, CancellationToken ct)
    {
        // The delete is version-guarded like the update, so removing a row someone else changed is
        // refused.
        var n = await Exec("DELETE FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind=@k AND id=@id AND version=@old",
            ct, ("k", kind), ("id", id), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce document a été modifié entre-temps. Rechargez la page. / تم تعديل هذه الوثيقة في الأثناء. أعد تحميل الصفحة.", 409);
    }

    public async Task<int> TradeDocCountAsync(string kind, CancellationToken ct)
    {
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind=@k");
        c.Parameters.AddWithValue("k", kind);
        // count(*) returns bigint, and Convert.ToInt32 narrows it.
        return Convert.ToInt32(await c.ExecuteScalarAsync(ct));
    }

    // Storage reports: which of the given tables exist in the schema.
    public async Task<IReadOnlySet<string>> ExistingTablesAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        // The list goes to Postgres as a text array for ANY. The result is the subset of names
        // found in the evsaria_l0 schema; an empty input yields an empty set.
        await using var c = Cmd("SELECT tablename FROM pg_tables WHERE schemaname='evsaria_l0' AND tablename=ANY(@n)", ("n", names.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct);
        var set = new HashSet<string>();
        while (await r.ReadAsync(ct)) set.Add(r.GetString(0));
        return set;
    }

    // Cash forecast set.
    public Task<IReadOnlyList<CashForecastItem>> CashForecastItemsAsync(CancellationToken ct)
        => Many<CashForecastItem>("SELECT payload::text FROM evsaria_l0.cash_forecast_items WHERE tenant_id=@t AND site_id=@s ORDER BY (payload->>'active')::boolean DESC,payload->>'firstDate',id", ct);

    /// <summary>
    /// The list query above sorts active items first, then by firstDate compared as text, then by
    /// id. This single-item read instead locks the row with FOR UPDATE, so it belongs inside the
    /// transaction that later saves it.
    /// </summary>
    public Task<CashForecastItem?> CashForecastItemAsync(Guid id, CancellationToken ct)
        => One<CashForecastItem>("SELECT payload::text FROM evsaria_l0.cash_forecast_items WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE", ct, ("id", id));

    public async Task SaveCashForecastItemAsync(CashForecastItem value, CancellationToken ct)
    {
        // This is an upsert. On conflict only payload is replaced, so created_at keeps the value
        // from the first insert even if value.CreatedAt differs.
        await Exec("""
INSERT INTO evsaria_l0.cash_forecast_items(tenant_id,site_id,id,created_at,payload) VALUES(@t,@s,@id,@at,CAST(@json AS jsonb))
ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=excluded.payload
""",
            ct,
            ("id", value.Id),
            ("at", value.CreatedAt.UtcDateTime),
            ("json", JsonSerializer.Serialize(value, Wire.Json)));
    }

    // Z counter: till takings of posted sales (vouchers, advances and credit transfers are not till takings).
    public async Task<long> CounterReceiptsAsync(DateTimeOffset since, DateTimeOffset until, CancellationToken ct)
    {
        // The window is half-open [since, until). A payment counts only if it is no later than 15
        // minutes after its sale was posted: with a sale posted at 10:00, a payment at 10:10
        // counts and one at 10:20 does not. A null posted_at makes the comparison null, which
        // excludes the payment. A sale whose payload has no status is treated as Posted.
        await using var c = Cmd("""
SELECT coalesce(sum(p.amount_minor),0)::bigint FROM evsaria_l0.payments p
JOIN evsaria_l0.sales s ON s.tenant_id=p.tenant_id AND s.site_id=p.site_id AND s.id=p.sale_id
WHERE p.tenant_id=@t AND p.site_id=@s AND p.at>=@a AND p.at<@b AND p.at<=s.posted_at+interval '15 minutes'
  AND coalesce(s.payload->>'status','Posted')='Posted'
  AND p.kind<>'Voucher' AND p.kind<>'Advance' AND p.kind<>'CreditTransfer'
""",
            ("a", since.UtcDateTime),
            ("b", until.UtcDateTime));
        // coalesce and ::bigint guarantee a non-null bigint, 0 for an empty window, so the
        // unboxing cast holds.
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    // Cash register: stamp duties and day closings (presence = existing tables, checked once).
    public async Task<bool> CashRegisterReadyAsync(CancellationToken ct)
    {
        // _cashRegister caches the probe for this instance's lifetime, so tables created after the
        // first call are not seen by it.
        if (_cashRegister is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.stamp_duties') IS NOT NULL AND to_regclass('evsaria_l0.cash_closings') IS NOT NULL");
        // Both tables must exist; the result is stored in the cache and returned in one step.
        return (_cashRegister = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    public async Task AddStampDutyAsync(StampDuty value, CancellationToken ct)
    {
        // A null PaymentId is sent as DBNull so the column stores SQL NULL.
        await Exec("INSERT INTO evsaria_l0.stamp_duties(tenant_id,site_id,id,sale_id,payment_id,at,amount_minor,payload) VALUES(@t,@s,@id,@sale,@payment,@at,@amount,CAST(@json AS jsonb))",
            ct,
            ("id", value.Id),
            ("sale", value.SaleId),
            ("payment", value.PaymentId ?? (object)DBNull.Value),
            ("at", value.At),
            ("amount", value.AmountMinor),
            ("json", JsonSerializer.Serialize(value, Wire.Json)));
        // The session hook runs only after the insert returned; a failed insert skips it.
        await SessionStampHookAsync(value, ct);
    }

    /// <summary>
    /// Without the stamp table this returns an empty list instead of querying; rows come back
    /// ordered by time, then id.
    /// </summary>
    public async Task<IReadOnlyList<StampDuty>> StampDutiesAsync(Guid saleId, CancellationToken ct)
        => await StampTableAsync(ct)
            ? await Many<StampDuty>("SELECT payload::text FROM evsaria_l0.stamp_duties WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY at,id", ct, ("id", saleId))
            : [];

    // Refuses any sale or receipt on a closed business day (checked under the day's shared cash lock).
    public async Task RequireOpenDayAsync(DateTimeOffset at, CancellationToken ct)
    {
        // Without the cash-register tables there is no closing record, so every day is treated as
        // open.
        if (!await CashRegisterReadyAsync(ct)) return;
        // A shared transaction-scoped advisory lock is keyed on LockSpace and a hash of tenant
        // plus site. Concurrent sales can hold it together, while an exclusive lock on the same
        // key waits for them or makes them wait, and Postgres releases it at transaction end.
        await using (var l = Cmd($"SELECT pg_advisory_xact_lock_shared({CashRegisterSchema.LockSpace},hashtext(@t::text||@s::text))"))
            await l.ExecuteNonQueryAsync(ct);
        var day = CashDayRules.Day(at);
        await using var c = Cmd("SELECT number FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND day=@d AND status='Closed'", ("d", day));
        // Only a row with status Closed blocks; no row gives a null scalar, which fails the string
        // pattern and lets the call return.
        if (await c.ExecuteScalarAsync(ct) is string number)
            throw new RuleException("DAY_CLOSED",
                $"La caisse du {day:dd/MM/yyyy} est clôturée ({number}) : aucune vente ni aucun encaissement ne peut plus être enregistré ce jour-là. Le responsable peut rouvrir la journée. / الصندوق ليوم {day:dd/MM/yyyy} مقفل ({number}): لا يمكن تسجيل أي بيع أو تحصيل في ذلك اليوم. يمكن للمسؤول إعادة فتح اليوم.", 409);
    }

    public async Task UpdateProductAsync(Product product, int expectedVersion, CancellationToken ct)
    {
        // A change of unit of measure or of stock handling while containers exist for the product
        // would corrupt container history: refused outright, before any other effect.
        var existing = await ProductAsync(product.Id, true, ct);
        // The container guard applies only when unit or stock tracking actually changes and the
        // containers table exists.
        if (existing is not null && (existing.Unit != product.Unit || existing.TrackStock != product.TrackStock)
            && await ContainersReadyAsync(ct))
        {
            // The check filters by tenant only, so containers at any site block the change.
            await using var guard = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.stock_containers WHERE tenant_id=@t AND product_id=@p)", ("p", product.Id));
            if ((bool)(await guard.ExecuteScalarAsync(ct))!)
                throw new RuleException("CONTAINER_UNIT_LOCKED", "L’unité et la nature sont conservées pour préserver l’historique des contenants. Créez un autre article pour une autre unité. / تحتفظ الوحدة والطبيعة لحماية سجل الأوعية. أنشئ مادة أخرى لوحدة مختلفة.", 409);
        }
        // A regulated product's ceiling, if unset, is captured from the stored product; the
        // updated product is then checked against it.
        if (await SupBoReadyAsync(ct))
        {
            // Each flag is an (Id, Json) pair; the Id is reused below to rewrite the same flag.
            var flags = await SupFlagsAsync("product", ct);
            // When several flags name the same product, the last one returned wins.
            var row = flags.Select(x => (x.Id, Flag: JsonSerializer.Deserialize<SupProductFlag>(x.Json, Wire.Json)!))
                .LastOrDefault(f => f.Flag.ProductId == product.Id);
            // Unregulated or absent flags skip the ceiling logic entirely.
            if (row.Flag is { Regulated: true } flag)
            {
                var mode = (await PosPricingAsync(ct)).Mode;
                Product? before = null;
                var ceiling = flag.CeilingMinor;
                // A missing ceiling is computed from the stored product under the current pricing
                // mode and saved back into the flag, so later updates compare against the same
                // figure. If no stored product is found, no ceiling exists and no check runs.
                if (ceiling is null && (before = await ProductAsync(product.Id, false, ct)) is not null)
                {
                    ceiling = RegulatedPriceRules.CatalogueTtc(before, mode);
                    await SaveSupFlagAsync("product", row.Id, JsonSerializer.Serialize(
                        flag with { CeilingMinor = ceiling }, Wire.Json), ct);
                }
                // The incoming product is checked against the ceiling, whether it was stored or
                // just captured.
                if (ceiling is { } limit) RegulatedPriceRules.CheckCatalogue(product, limit, mode);
            }
        }
        try
        {
            // The version compared is the one inside the JSON payload, not a column. Reference and
            // name are stored normalised next to it for lookups.
            if (await Exec("""
UPDATE evsaria_l0.products SET reference_norm=@ref, name_norm=@name, payload=CAST(@json AS jsonb)
WHERE tenant_id=@t AND id=@id AND (payload->>'version')::integer=@v
""", ct, ("id", product.Id), ("v", expectedVersion), ("ref", Rules.Normalize(product.Reference)), ("name", Rules.Normalize(product.Name)), ("json", JsonSerializer.Serialize(product, Wire.Json))) != 1)
                throw new RuleException("VERSION_CONFLICT", "La fiche a changé. / تغيرت البطاقة.", 409);
            // Identifiers are replaced wholesale: all rows are deleted, then the current list is
            // inserted. A duplicate raises 23505, which the handlers below translate.
            await Exec("DELETE FROM evsaria_l0.identifiers WHERE tenant_id=@t AND product_id=@id", ct, ("id", product.Id));
            foreach (var identifier in product.Identifiers)
                await Exec("INSERT INTO evsaria_l0.identifiers VALUES(@t,@id,@kind,@value,@context)", ct,
                    ("id", product.Id), ("kind", identifier.Kind), ("value", Rules.Normalize(identifier.Value)), ("context", Rules.Normalize(identifier.Context)));
            await RegisterProductFamilyAsync(product, ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName is "unique_barcode" or "unique_scale")
        {
            // This handler must come before the general 23505 one; it matches only the two named
            // barcode and scale constraints.
            throw new RuleException("DUPLICATE_BARCODE", "Ce code-barres est déjà attribué à un autre article. / هذا الرمز الشريطي مستعمل من قبل لمادة أخرى.", 409);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // Any other unique violation, such as on reference, is reported as a duplicate
            // product.
            throw new RuleException("DUPLICATE_PRODUCT", "Cette référence ou ce code-barres est déjà attribué. / هذا المرجع أو الرمز الشريطي مستعمل من قبل.", 409);
        }
    }
    // ---- Ventes en gros (catalogue) ---------------------------------------

    public async Task<bool> CatalogueGrosReadyAsync(CancellationToken ct)
    {
        // Only product_wholesale is probed, and its presence gates both the wholesale methods and
        // the catalogue-settings methods.
        if (_catalogueGros is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.product_wholesale') IS NOT NULL");
        return (_catalogueGros = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    public async Task<WholesaleInfo?> WholesaleInfoAsync(Guid productId, CancellationToken ct)
    {
        // A missing table returns null, the same as a product with no wholesale row.
        if (!await CatalogueGrosReadyAsync(ct)) return null;
        return await One<WholesaleInfo>("SELECT payload::text FROM evsaria_l0.product_wholesale WHERE tenant_id=@t AND product_id=@p",
            ct, ("p", productId));
    }

    public async Task<IReadOnlyList<WholesaleInfo>> WholesaleInfosAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns before the table probe and the query run.
        if (ids.Count == 0 || !await CatalogueGrosReadyAsync(ct)) return [];
        return await Many<WholesaleInfo>("SELECT payload::text FROM evsaria_l0.product_wholesale WHERE tenant_id=@t AND product_id=ANY(@ids)",
            ct, ("ids", ids.ToArray()));
    }

    public async Task SaveWholesaleInfoAsync(WholesaleInfo info, int expectedVersion, CancellationToken ct)
    {
        // The JSON is built once and used by whichever branch runs.
        var json = JsonSerializer.Serialize(info, Wire.Json);
        // The normalised Arabic name is stored beside the payload for ProductsByArabicNameAsync.
        var ar = Rules.Normalize(info.NameAr);
        // Version 0 inserts; any other version is an optimistic compare-and-swap.
        var affected = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.product_wholesale VALUES(@t,@p,@ar,CAST(@json AS jsonb),@v) ON CONFLICT DO NOTHING",
                ct, ("p", info.ProductId), ("ar", ar), ("json", json), ("v", info.Version))
            : await Exec("UPDATE evsaria_l0.product_wholesale SET name_ar_norm=@ar,payload=CAST(@json AS jsonb),version=@v WHERE tenant_id=@t AND product_id=@p AND version=@old",
                ct, ("p", info.ProductId), ("ar", ar), ("json", json), ("v", info.Version), ("old", expectedVersion));
        if (affected != 1) throw new RuleException("VERSION_CONFLICT", "Les informations de gros de cet article ont changé entre-temps. Rechargez la fiche. / تغيرت معلومات البيع بالجملة لهذه المادة في الأثناء. أعد تحميل البطاقة.", 409);
    }

    public async Task<IReadOnlyList<Guid>> ProductsByArabicNameAsync(string query, int limit, CancellationToken ct)
    {
        // The query is normalised like the stored names so the substring test compares like with
        // like. An empty result after normalising returns an empty list without querying.
        var q = Rules.Normalize(query);
        var result = new List<Guid>();
        if (q.Length == 0 || !await CatalogueGrosReadyAsync(ct)) return result;
        // Substring search over the stored normalised Arabic name.
        await using var c = Cmd("SELECT product_id FROM evsaria_l0.product_wholesale WHERE tenant_id=@t AND strpos(name_ar_norm,@q)>0 ORDER BY name_ar_norm,product_id LIMIT @n",
            ("q", q), ("n", limit));
        // strpos > 0 is a plain substring match; ordering by name then id keeps results stable
        // under LIMIT.
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(r.GetGuid(0));
        return result;
    }

    public async Task<CatalogueSettings?> CatalogueSettingsAsync(CancellationToken ct)
    {
        if (!await CatalogueGrosReadyAsync(ct)) return null;
        // Settings are keyed by tenant alone, not by site.
        return await One<CatalogueSettings>("SELECT settings::text FROM evsaria_l0.catalogue_settings WHERE tenant_id=@t",
            ct);
    }

    public async Task SaveCatalogueSettingsAsync(CatalogueSettings value, int expectedVersion, DateTimeOffset at, CancellationToken ct)
    {
        // The timestamp is written as UTC, and the same serialised JSON serves both branches.
        var json = JsonSerializer.Serialize(value, Wire.Json);
        // Version 0 inserts; any other version is an optimistic compare-and-swap.
        var affected = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.catalogue_settings VALUES(@t,CAST(@json AS jsonb),@v,@at) ON CONFLICT DO NOTHING",
                ct, ("json", json), ("v", value.Version), ("at", at.UtcDateTime))
            : await Exec("UPDATE evsaria_l0.catalogue_settings SET settings=CAST(@json AS jsonb),version=@v,updated_at=@at WHERE tenant_id=@t AND version=@old",
                ct, ("json", json), ("v", value.Version), ("at", at.UtcDateTime), ("old", expectedVersion));
        if (affected != 1) throw new RuleException("VERSION_CONFLICT", "Les coefficients ont changé entre-temps. Rechargez la page. / تغيرت المعاملات في الأثناء. أعد تحميل الصفحة.", 409);
    }

    // Distinct tariff names in use: product tariffs plus the customer preferences (first 12).
    public async Task<IReadOnlyList<string>> TariffNamesAsync(CancellationToken ct)
    {
        // The current-culture comparer fixes both the sort order and what counts as a duplicate.
        // Trimmed names also merge values SQL DISTINCT kept apart, such as "Gros" and "Gros ".
        var names = new SortedSet<string>(StringComparer.CurrentCulture);
        // COALESCE(NULLIF(...)) maps both a missing tariffs key and a JSON null to an empty array,
        // since jsonb_array_elements rejects a JSON null scalar. Customers are read only if the
        // preference key exists.
        await using var c = Cmd("""
SELECT DISTINCT x->>'name' FROM evsaria_l0.products p,jsonb_array_elements(COALESCE(NULLIF(p.payload->'tariffs','null'::jsonb),'[]'::jsonb)) x WHERE p.tenant_id=@t
UNION SELECT DISTINCT payload->>'preferredTariffName' FROM evsaria_l0.customers WHERE tenant_id=@t AND payload ? 'preferredTariffName'
""");
        await using (var r = await c.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                if (!r.IsDBNull(0) && r.GetString(0).Trim().Length > 0) names.Add(r.GetString(0).Trim());
        // The first 12 names are taken in sorted order.
        return names.Take(12).ToArray();
    }

    // Next internal EAN-13 (prefix 290): one above the highest internal serial in use.
    public async Task<string> NextInternalBarcodeAsync(CancellationToken ct)
    {
        // substr(value_norm,4,9) keeps the nine digits after the 290 prefix and drops the check
        // digit. For example, 2900000000427 gives serial 42; no internal barcodes gives 0.
        await using var c = Cmd("""
SELECT COALESCE(MAX(substr(value_norm,4,9)::bigint),0) FROM evsaria_l0.identifiers
 WHERE tenant_id=@t AND kind='barcode' AND length(value_norm)=13 AND starts_with(value_norm,@pre) AND value_norm ~ '^[0-9]{13}$'
""", ("pre", "290"));
        var last = (long)(await c.ExecuteScalarAsync(ct))!;
        // D9 zero-pads the next serial, so 43 becomes 290000000043, a 12-digit string passed to
        // Ean13.
        return Evsaria.Core.CatalogueGrosRules.Ean13("290" + (last + 1).ToString("D9"));
    }

    /// <summary>
    /// This is recomputed on every access: the keys of every system family, mapped through
    /// FamilyRules.Key.
    /// </summary>
    private static string[] BoardSystemKeys => FamilyRules.System.Select(FamilyRules.Key).ToArray();
}
