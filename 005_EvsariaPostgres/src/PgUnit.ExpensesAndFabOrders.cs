/*
 * Stores and reads expenses, their attached files, fabrication orders with their step logs,
 * payments and photos, and a document payment transfer record, all in PostgreSQL. Most tables keep
 * the whole object as JSON in a payload column, plus a few copied columns used for filtering,
 * ordering and versioning; reads turn payload text back into objects through One and Many. Every
 * query filters on the @t and @s placeholders, which none of these calls binds itself. Guarded
 * writes check how many rows changed and raise a RuleException when it is not one. Readiness
 * probes query the catalogue before a feature touches its tables, and two of them cache their
 * answer in fields.
 */
namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

sealed partial class PgUnit : Evsaria.Application.IPurchaseCancellationUnit
{
    /// <summary>
    /// The INSERT has no column list, so the values must follow the table's column order: tenant,
    /// site, id, source, target, out payment, in payment, then the serialized transfer.
    /// </summary>
    public async Task AddDocumentTransferAsync(DocumentPaymentTransfer v, CancellationToken ct) => await Exec("INSERT INTO evsaria_l0.document_payment_transfers VALUES(@t,@s,@id,@src,@dst,@out,@in,CAST(@json AS jsonb))", ct, ("id", v.Id), ("src", v.SourceId), ("dst", v.TargetId), ("out", v.OutPaymentId), ("in", v.InPaymentId), ("json", JsonSerializer.Serialize(v, Wire.Json)));

    /// <summary>
    /// Probes the catalogue on every call, unlike the fabrication and families checks, which cache
    /// their answer; to_regclass gives NULL for a missing table, so the scalar is a plain boolean.
    /// </summary>
    public async Task<bool> ExpenseFilesReadyAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.expense_files') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// The stored size comes from f.Size, not from data.Length, so the caller keeps the two
    /// consistent.
    /// </summary>
    public async Task AddExpenseFileAsync(ExpenseFile f, byte[] data, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.expense_files(tenant_id,site_id,id,expense_id,name,content_type,size,created_at,created_by,data) VALUES(@t,@s,@id,@e,@n,@ct,@sz,@at,@by,@d)", ct,
            ("id", f.Id), ("e", f.ExpenseId), ("n", f.Name), ("ct", f.ContentType), ("sz", f.Size), ("at", f.CreatedAt), ("by", f.CreatedBy), ("d", data));

    public async Task<IReadOnlyList<ExpenseFile>> ExpenseFilesAsync(Guid expenseId, CancellationToken ct)
    {
        var a = new List<ExpenseFile>();
        // Returns only metadata, not the data column, so listing a dependency's files does not
        // load their bytes; created_at then id gives a stable order when two files share a
        // timestamp.
        await using var c = Cmd("SELECT id,expense_id,name,content_type,size,created_at,created_by FROM evsaria_l0.expense_files WHERE tenant_id=@t AND site_id=@s AND expense_id=@e ORDER BY created_at,id", ("e", expenseId));
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            a.Add(new ExpenseFile(r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.GetFieldValue<DateTimeOffset>(5), r.GetGuid(6)));
        return a;
    }

    // Nombre de pièces jointes par dépense, pour le badge de la liste ; dépense sans pièce → n’apparaît pas.
    public async Task<IReadOnlyDictionary<Guid, int>> ExpenseFileCountsAsync(CancellationToken ct)
    {
        var d = new Dictionary<Guid, int>();
        // Returns an empty map when the table does not exist yet, so the list can still render its
        // badges before the files table is created.
        if (!await ExpenseFilesReadyAsync(ct)) return d;
        await using var c = Cmd("SELECT expense_id,count(*)::int FROM evsaria_l0.expense_files WHERE tenant_id=@t AND site_id=@s GROUP BY 1");
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) d[r.GetGuid(0)] = r.GetInt32(1);
        return d;
    }

    public async Task<(ExpenseFile, byte[])?> ExpenseFileAsync(Guid id, CancellationToken ct)
    {
        // Unlike the list query, this one reads the data column, and the tenant and site filter
        // means an id from another site yields no row.
        await using var c = Cmd("SELECT id,expense_id,name,content_type,size,created_at,created_by,data FROM evsaria_l0.expense_files WHERE tenant_id=@t AND site_id=@s AND id=@id", ("id", id));
        await using var r = await c.ExecuteReaderAsync(ct);
        // Returns null when nothing matches; otherwise it pairs the metadata with the raw bytes
        // from column 7.
        return await r.ReadAsync(ct)
            ? (new ExpenseFile(r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.GetFieldValue<DateTimeOffset>(5), r.GetGuid(6)), (byte[])r.GetValue(7))
            : null;
    }

    public Task<Expense?> ExpenseAsync(Guid id, CancellationToken ct) => One<Expense>("SELECT payload::text FROM evsaria_l0.expenses WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));
    // Les 200 dépenses les plus récentes, pour la liste.
    public Task<IReadOnlyList<Expense>> ExpensesAsync(CancellationToken ct) => Many<Expense>("SELECT payload::text FROM evsaria_l0.expenses WHERE tenant_id=@t AND site_id=@s ORDER BY created_at DESC,id LIMIT 200", ct);
    // Historique borné par le jour inscrit (rétro-daté) ou, à défaut, le jour de création à Alger.
    public Task<IReadOnlyList<Expense>> ExpensesBetweenAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => Many<Expense>("SELECT payload::text FROM evsaria_l0.expenses WHERE tenant_id=@t AND site_id=@s\r\n  AND COALESCE((payload->>'day')::date,(created_at AT TIME ZONE 'Africa/Algiers')::date) BETWEEN @f AND @u\r\nORDER BY created_at DESC,id LIMIT 3000", ct, ("f", from), ("u", to));
    // Le jour qui reçoit un paiement espèce doit être ouvert au moment de ce paiement.
    // Insertion ou, si la dépense existe déjà, remplacement du payload.
    public async Task SaveExpenseAsync(Expense value, CancellationToken ct)
    {
        // The open-day check applies only to expenses that are both Paid and Cash; other methods
        // and statuses skip it.
        if (value.Status == "Paid" && value.PaymentMethod == "Cash")
        {
            // Uses the most recent Pay entry in the history, so a re-payment is checked against
            // the day of the latest payment. With no Pay entry, no day check is made.
            var paid = value.History.LastOrDefault(h => h.Action == "Pay");
            if (paid is not null) await RequireOpenDayAsync(paid.At, ct);
        }
        // On conflict only the payload is replaced; created_at keeps the value from the first
        // insert, so the list order does not move when an expense is edited.
        await Exec("INSERT INTO evsaria_l0.expenses(tenant_id,site_id,id,created_at,payload) VALUES(@t,@s,@id,@at,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=excluded.payload", ct,
            ("id", value.Id), ("at", value.CreatedAt.UtcDateTime), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    }

    // --- Fabrication ---
    public async Task<bool> FabricationReadyAsync(CancellationToken ct)
    {
        if (_fabrication is { } cached) return cached;
        // Ready means the fab_settings table exists and that check constraints on payments and
        // quotes mention Advance and fabOrderId, so a partly applied schema counts as not ready.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.fab_settings') IS NOT NULL"
            + " AND EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%Advance%')"
            + " AND EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.quotes'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%fabOrderId%')");
        // Whatever the answer is, including false, it stays in _fabrication for the life of this
        // instance, and later calls skip the query.
        return (_fabrication = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    public Task<FabSettings?> FabSettingsAsync(CancellationToken ct) => One<FabSettings>("SELECT payload::text FROM evsaria_l0.fab_settings WHERE tenant_id=@t AND site_id=@s", ct);
    public async Task SaveFabSettingsAsync(FabSettings value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int n;
        // For a first save the caller passes expectedVersion 0. If the row exists, DO NOTHING
        // makes Exec return 0, and the check below reports a conflict instead of overwriting.
        if (expectedVersion == 0)                // première création : une ligne déjà présente → aucune écriture, donc conflit
            n = await Exec("INSERT INTO evsaria_l0.fab_settings(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct, ("v", value.Version), ("json", json));
        else                                     // écriture compare-and-swap : version attendue, sinon conflit
            n = await Exec("UPDATE evsaria_l0.fab_settings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old", ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Les réglages ont été modifiés entre-temps. Rechargez la page. / عدلت الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
    }
    /// <summary>
    /// Builds the text that the list search matches against: blank fields are dropped, so Number
    /// "N1", a null name and Phone "0555" give "N1 0555" before Rules.Normalize.
    /// </summary>
    static string FabSearch(FabOrder o) => Rules.Normalize(string.Join(' ', new[] { o.Number, o.CustomerName, o.Phone, o.Product, o.LegacyNumber, o.SaleNumber }.Where(x => !string.IsNullOrWhiteSpace(x))));
    /// <summary>
    /// With locked set, FOR UPDATE holds the row lock until the surrounding transaction ends, which
    /// keeps a read-then-UpdateFabOrderAsync sequence from racing another writer.
    /// </summary>
    public Task<FabOrder?> FabOrderAsync(Guid id, bool locked, CancellationToken ct) => One<FabOrder>(@"SELECT payload::text FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task<bool> FabLegacyImportedAsync(Guid legacyId, CancellationToken ct)
    {
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND legacy_id=@l)", ("l", legacyId));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    public async Task<string?> FabOrderForQuoteAsync(Guid quoteId, CancellationToken ct)
    {
        // Matches the JSON text of quoteId against quoteId.ToString(), so both must use the same
        // Guid text form. Cancelled orders are ignored, and the number of any one matching order
        // is returned, or null if none.
        await using var c = Cmd("SELECT number FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND payload->>'quoteId'=@q AND status<>'Cancelled' LIMIT 1", ("q", quoteId.ToString()));
        return (await c.ExecuteScalarAsync(ct)) as string;
    }
    public async Task<bool> FabLegacyNumberUsedAsync(string legacyNumber, CancellationToken ct)
    {
        // Exact text match on the legacyNumber stored in the payload, since no column holds it.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND payload->>'legacyNumber'=@n)", ("n", legacyNumber));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    public async Task AddFabOrderAsync(FabOrder o, CancellationToken ct)
    {
        // 23505 is PostgreSQL's unique-violation code; other database errors propagate unchanged.
        try { await AddFabOrderRowAsync(o, ct); }
        // Un identifiant ou un numéro en double (23505) : l’utilisateur doit voir un message clair,
        // pas une erreur serveur générique.
        catch (PostgresException e) when (e.SqlState == "23505") { throw new RuleException("FAB_DUPLICATE", "Cette commande de fabrication existe déjà (même identifiant ou même numéro). Rechargez la page. / طلبية التصنيع هذه موجودة مسبقا (نفس المعرف أو نفس الرقم). أعد تحميل الصفحة.", 409); }
    }

    private async Task AddFabOrderRowAsync(FabOrder o, CancellationToken ct)
    {
        // Null PromisedDate and LegacyId are sent as DBNull, and the search column is filled from
        // FabSearch so list queries can filter without parsing the payload.
        await Exec("INSERT INTO evsaria_l0.fab_orders(tenant_id,site_id,id,number,status,created_at,customer_id,promised,legacy_id,search,version,payload)"
            + " VALUES(@t,@s,@id,@n,@st,@at,@c,@p,@l,@q,@v,CAST(@json AS jsonb))", ct,
            ("id", o.Id), ("n", o.Number), ("st", o.Status), ("at", o.CreatedAt.UtcDateTime), ("c", o.CustomerId), ("p", o.PromisedDate ?? (object)DBNull.Value), ("l", o.LegacyId ?? (object)DBNull.Value), ("q", FabSearch(o)), ("v", o.Version), ("json", JsonSerializer.Serialize(o, Wire.Json)));
    }
    public async Task UpdateFabOrderAsync(FabOrder o, int expectedVersion, CancellationToken ct)
    {
        // Only status, promised, search, version and payload change; number, customer_id,
        // legacy_id and created_at keep their inserted values. The caller sets o.Version to the
        // new version and passes the old one as expectedVersion.
        var n = await Exec("UPDATE evsaria_l0.fab_orders SET status=@st,promised=@p,search=@q,version=@v,payload=CAST(@json AS jsonb)"
            + " WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
            ("id", o.Id), ("st", o.Status), ("p", o.PromisedDate ?? (object)DBNull.Value), ("q", FabSearch(o)), ("v", o.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(o, Wire.Json)));
        // A missing order and a stale version both leave zero rows updated, and both report the
        // same conflict.
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La commande a changé entre-temps. Rechargez-la. / تغيرت الطلبية في الأثناء. أعد تحميلها.", 409);
    }
    // L’ouvert = tout état non clos ; le clos (Remis/Annulé) n’apparaît que s’il a été créé ou clos depuis closedSince.
    public Task<IReadOnlyList<FabOrder>> FabOrdersAsync(string? query, DateTimeOffset closedSince, CancellationToken ct)
        => Many<FabOrder>("SELECT payload::text FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s\r\n"
            + "  AND (status IN ('InProgress','Ready') OR created_at>=@since OR coalesce((payload->>'deliveredAt')::timestamptz,(payload->>'cancelledAt')::timestamptz)>=@since)\r\n"
            + "  AND (@q='' OR search LIKE '%'||@q||'%')\r\n"
            + "ORDER BY created_at DESC,id LIMIT 2000", ct, ("q", Rules.Normalize(query)), ("since", closedSince.UtcDateTime));
    public async Task<long> FabOrderCountAsync(int year, CancellationToken ct)
    {
        // For year y it counts numbers starting with "CMF-y-"; count(*) is bigint in PostgreSQL,
        // hence the cast to long.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND number LIKE @p", ("p", $"CMF-{year}-%"));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }
    // Le journal d’un pas ne fait qu’AJOUTER (jamais d’UPDATE/DELETE) ; l’ordre = (at,id) pour rester
    // répétable même pour des pas effectués au même instant.
    public async Task AddFabStepLogAsync(FabStepLog l, CancellationToken ct)
        => await Exec("INSERT INTO evsaria_l0.fab_steps_log(tenant_id,site_id,id,order_id,at,step_key,action,payload) VALUES(@t,@s,@id,@o,@at,@k,@a,CAST(@json AS jsonb))", ct,
            ("id", l.Id), ("o", l.OrderId), ("at", l.At.UtcDateTime), ("k", l.StepKey), ("a", l.Action), ("json", JsonSerializer.Serialize(l, Wire.Json)));
    /// <summary>
    /// Same (at,id) ordering as the log comment above gives, so entries sharing a timestamp come
    /// back in a fixed order.
    /// </summary>
    public Task<IReadOnlyList<FabStepLog>> FabStepLogsAsync(Guid orderId, CancellationToken ct)
        => Many<FabStepLog>("SELECT payload::text FROM evsaria_l0.fab_steps_log WHERE tenant_id=@t AND site_id=@s AND order_id=@o ORDER BY at,id", ct, ("o", orderId));
    // Entrées de la période [from, to).
    public Task<IReadOnlyList<FabStepLog>> FabStepLogsBetweenAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
        => Many<FabStepLog>("SELECT payload::text FROM evsaria_l0.fab_steps_log WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to ORDER BY at,id LIMIT 50000", ct, ("f", from.UtcDateTime), ("to", to.UtcDateTime));
    // Append-only, même règle que les journaux de pas : seul l’INSERT est autorisé (jamais d’UPDATE/DELETE), on corrige par une écriture inversée.
    public async Task AddFabPaymentAsync(FabPayment p, CancellationToken ct)
        => await Exec("INSERT INTO evsaria_l0.fab_payments(tenant_id,site_id,id,order_id,number,at,amount_minor,method,kind,account_id,reversal_of,payload) VALUES(@t,@s,@id,@o,@n,@at,@a,@m,@k,@acc,@rev,CAST(@json AS jsonb))", ct,
            ("id", p.Id), ("o", p.OrderId), ("n", p.Number), ("at", p.At.UtcDateTime), ("a", p.AmountMinor), ("m", p.Method), ("k", p.Kind), ("acc", p.AccountId ?? (object)DBNull.Value), ("rev", p.ReversalOf ?? (object)DBNull.Value), ("json", JsonSerializer.Serialize(p, Wire.Json)));
    /// <summary>
    /// Payments sharing a timestamp fall back to their number for a repeatable order, reversals
    /// included.
    /// </summary>
    public Task<IReadOnlyList<FabPayment>> FabPaymentsAsync(Guid orderId, CancellationToken ct)
        => Many<FabPayment>("SELECT payload::text FROM evsaria_l0.fab_payments WHERE tenant_id=@t AND site_id=@s AND order_id=@o ORDER BY at,number", ct, ("o", orderId));
    /// <summary>
    /// Half-open range [from, to), matching the step log query, so adjacent periods never count a
    /// payment twice; capped at 50000 rows.
    /// </summary>
    public Task<IReadOnlyList<FabPayment>> FabPaymentsBetweenAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
        => Many<FabPayment>("SELECT payload::text FROM evsaria_l0.fab_payments WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to ORDER BY at,number LIMIT 50000", ct, ("f", from.UtcDateTime), ("to", to.UtcDateTime));
    /// <summary>
    /// Only orders whose measures value is a JSON object qualify, so a missing or null measures key
    /// is skipped; the newest such order for the customer wins.
    /// </summary>
    public Task<FabOrder?> FabLastMeasuredOrderAsync(Guid customerId, CancellationToken ct)
        => One<FabOrder>("SELECT payload::text FROM evsaria_l0.fab_orders WHERE tenant_id=@t AND site_id=@s AND customer_id=@c AND jsonb_typeof(payload->'measures')='object' ORDER BY created_at DESC,id LIMIT 1", ct, ("c", customerId));
    /// <summary>
    /// Reads only the photo metadata object, not the image, and orders by the at value compared as
    /// text, then by id.
    /// </summary>
    public Task<IReadOnlyList<FabPhoto>> FabPhotosAsync(Guid orderId, CancellationToken ct)
        => Many<FabPhoto>("SELECT (payload->'data'->'photo')::text FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='fab.photo' AND payload->'data'->'photo'->>'orderId'=@o ORDER BY payload->'data'->'photo'->>'at',id", ct, ("o", orderId.ToString()));
    public async Task<(FabPhoto, byte[])?> FabPhotoAsync(Guid orderId, Guid photoId, CancellationToken ct)
    {
        // Requiring the orderId match means a photo id that belongs to another order returns null.
        await using var c = Cmd("SELECT (payload->'data'->'photo')::text,payload->'data'->>'image' FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='fab.photo' AND payload->'data'->'photo'->>'orderId'=@o AND id=@id", ("o", orderId.ToString()), ("id", photoId));
        await using var r = await c.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        var meta = JsonSerializer.Deserialize<FabPhoto>(r.GetString(0), Wire.Json)!;
        // The reader is closed once both values have been read, before the method returns.
        var data = Convert.FromBase64String(r.GetString(1)); r.Close();
        return (meta, data);
    }
    // TradeDoc 'fab.photo' : l’image est en base64 dans payload->'data'->>'image',
    // les métadonnées dans payload->'data'->'photo'.
    public async Task AddFabPhotoAsync(FabPhoto photo, byte[] data, CancellationToken ct)
    {
        // Builds the trade document payload with version 1, keeping the metadata under data.photo
        // and the base64 image under data.image, the paths the photo queries read.
        var payload = JsonSerializer.Serialize(new { id = photo.Id, version = 1, data = new { photo, image = Convert.ToBase64String(data) } }, Wire.Json);
        // Values are positional: tenant, site, kind, id, version 1, payload, and now(). A repeated
        // id hits ON CONFLICT DO NOTHING and returns 0.
        var n = await Exec("INSERT INTO evsaria_l0.trade_docs VALUES(@t,@s,@k,@id,1,CAST(@json AS jsonb),now()) ON CONFLICT DO NOTHING", ct, ("k", "fab.photo"), ("id", photo.Id), ("json", payload));
        if (n != 1) throw new RuleException("FAB_DUPLICATE", "Cette photo existe déjà. Rechargez la page. / هذه الصورة موجودة مسبقا. أعد تحميل الصفحة.", 409);
    }
    // Suppression physique de la photo ; vrai seulement si une ligne a été supprimée.
    public async Task<bool> DeleteFabPhotoAsync(Guid orderId, Guid photoId, CancellationToken ct)
        => await Exec("DELETE FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='fab.photo' AND payload->'data'->'photo'->>'orderId'=@o AND id=@id", ct, ("o", orderId.ToString()), ("id", photoId)) == 1;
    public async Task<long> FabPaymentCountAsync(int year, CancellationToken ct)
    {
        // Same counting scheme as orders, over payment numbers that start with "RA-y-" for year y.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.fab_payments WHERE tenant_id=@t AND site_id=@s AND number LIKE @p", ("p", $"RA-{year}-%"));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }
    // Vrai si la table des familles existe ; le résultat est gardé en cache.
    public async Task<bool> FamiliesReadyAsync(CancellationToken ct)
    {
        // Like the fabrication check, a false answer is cached as well, so this instance keeps
        // reporting the table absent.
        if (_familiesReady is { } cached) return cached;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.product_families') IS NOT NULL");
        return (_familiesReady = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
}
