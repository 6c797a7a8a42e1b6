/*
 * Reads and writes the PostgreSQL rows behind fiscal controls, document settings, counters,
 * proformas, deliveries and summary invoices, filtering or keying every query by tenant_id=@t and
 * site_id=@s. Several readers first check with to_regclass whether their tables exist, and return
 * defaults, empty results or null when they do not. FiscalDocsReadyAsync keeps that answer in
 * _fdocs, so later calls on the same unit skip the query. Writes are upserts. SaveDocSettingsAsync
 * and AddRecapAsync make theirs conditional and throw a 409 RuleException when no row is affected.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    /// <summary>
    /// Returns the latest audit time for the action in this scope. max() yields NULL when nothing
    /// matches, so the scalar is not a DateTime and the method returns null.
    /// </summary>
    public async Task<DateTimeOffset?> LastAuditAtAsync(string action, CancellationToken ct)
    {
        await using var c = Cmd("SELECT max(at) FROM evsaria_l0.audit WHERE tenant_id=@t AND site_id=@s AND action=@a", ("a", action));
        // The value is converted to universal time and given an offset of zero.
        return await c.ExecuteScalarAsync(ct) is DateTime v ? new DateTimeOffset(DateTime.SpecifyKind(v.ToUniversalTime(), DateTimeKind.Utc)) : null;
    }

    /// <summary>
    /// The same default settings also apply when the tables exist but this tenant and site have no
    /// row yet.
    /// </summary>
    public async Task<FiscalControlSettings> FiscalControlSettingsAsync(CancellationToken ct) =>
        // Base antérieure aux tables de contrôle fiscal : réglages par défaut, rien n'est lu.
        await FiscalControlsReadyAsync(ct)
            ? await One<FiscalControlSettings>("SELECT payload::text FROM evsaria_l0.fiscal_settings WHERE tenant_id=@t AND site_id=@s", ct) ?? new FiscalControlSettings("warn", 0, null, null, null, null, null, null)
            : new FiscalControlSettings("warn", 0, null, null, null, null, null, null);

    /// <summary>
    /// Keeps one row per tenant and site and replaces the whole payload. There is no readiness
    /// check here, so this write needs the table to exist.
    /// </summary>
    public async Task SaveFiscalControlSettingsAsync(FiscalControlSettings v, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.fiscal_settings(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=EXCLUDED.payload", ct, ("json", JsonSerializer.Serialize(v, Wire.Json)));

    public async Task<IReadOnlySet<string>> FiscalDismissalsAsync(Guid userId, CancellationToken ct)
    {
        // Returns an empty set when the control tables are absent. The set also absorbs duplicate
        // keys.
        var r = new HashSet<string>();
        if (!await FiscalControlsReadyAsync(ct)) return r;
        await using var c = Cmd("SELECT key FROM evsaria_l0.fiscal_dismissals WHERE tenant_id=@t AND site_id=@s AND user_id=@u", ("u", userId));
        await using var d = await c.ExecuteReaderAsync(ct);
        while (await d.ReadAsync(ct)) r.Add(d.GetString(0));
        return r;
    }
    /// <summary>
    /// Any conflicting insert is dropped, so dismissing the same key again changes nothing.
    /// </summary>
    public async Task AddFiscalDismissalAsync(Guid userId, string key, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.fiscal_dismissals(tenant_id,site_id,user_id,key) VALUES(@t,@s,@u,@k) ON CONFLICT DO NOTHING", ct, ("u", userId), ("k", key));
    /// <summary>
    /// The from bound is inclusive. Results are newest first, id orders events with the same time,
    /// and at most max rows are returned.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEvent>> FiscalEventsAsync(string code, DateTimeOffset from, int max, CancellationToken ct) =>
        await FiscalControlsReadyAsync(ct)
            ? await Many<FiscalEvent>("SELECT payload::text FROM evsaria_l0.fiscal_events WHERE tenant_id=@t AND site_id=@s AND code=@c AND at>=@f ORDER BY at DESC,id LIMIT @n", ct, ("c", code), ("f", from), ("n", max))
            : [];

    /// <summary>
    /// Passes the unit's own connection and transaction so that revenue is read inside the same
    /// transaction as the other calls.
    /// </summary>
    public Task<(long Gross, long Tax)> RevenueAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct) =>
        FiscalRevenue.NetAsync(connection, transaction, scope.TenantId, scope.SiteId, from, to, ct);

    /// <summary>
    /// Finds the latest document date across sales, customer credits and, when that table exists,
    /// ticket invoices. Dates more than a day past now are ignored, and so is the window (floor,
    /// ignoreUpTo]. The result never goes below floor.
    /// </summary>
    public async Task<DateTimeOffset?> LastFiscalAtAsync(DateTimeOffset now, DateTimeOffset? floor, DateTimeOffset? ignoreUpTo, CancellationToken ct)
    {
        // For example, with now at 10:00 on day D, documents up to 10:00 on D+1 count here.
        // Anything later is what FutureFiscalDocsAsync lists.
        var lim = now.AddDays(1).ToUniversalTime();
        var withExclusion = floor is not null && ignoreUpTo is not null;
        // The window is only excluded when both floor and ignoreUpTo are given.
        var cond = withExclusion ? "AND NOT (x>@fl AND x<=@iu)" : "";
        var ti = await TicketInvoicesExistAsync(ct);
        var sql = "SELECT max(x) FROM (\n  SELECT posted_at AS x FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at<=@lim\n  UNION ALL SELECT (payload->>'at')::timestamptz FROM evsaria_l0.customer_credits WHERE tenant_id=@t AND site_id=@s AND (payload->>'at')::timestamptz<=@lim\n  " + (ti ? "UNION ALL SELECT at FROM evsaria_l0.ticket_invoices WHERE tenant_id=@t AND site_id=@s AND at<=@lim" : "") + ") d WHERE true " + cond;
        // @fl and @iu are always bound, but the SQL only refers to them when cond was appended.
        await using var c = Cmd(sql, ("lim", lim), ("fl", (floor ?? DateTimeOffset.MinValue).ToUniversalTime()), ("iu", (ignoreUpTo ?? DateTimeOffset.MinValue).ToUniversalTime()));
        var lastDocAt = await c.ExecuteScalarAsync(ct) is DateTime v ? new DateTimeOffset(DateTime.SpecifyKind(v.ToUniversalTime(), DateTimeKind.Utc)) : (DateTimeOffset?)null;
        // Example: with floor on day 10, a last document on day 5 gives day 10, and one on day 12
        // gives day 12. No documents gives floor. Without a floor, the raw maximum is returned,
        // which may be null.
        return floor is { } f ? (lastDocAt is { } l && l > f ? l : f) : lastDocAt;
    }

    /// <summary>Présence des tickets TRAITÉS dans le fil des pièces — absents, on la saute sans bruit (bases non migrées).</summary>
    private async Task<bool> TicketInvoicesExistAsync(CancellationToken ct)
    {
        // to_regclass gives NULL for a missing relation, so this scalar is always a boolean. The
        // answer is not cached, so each caller pays one query.
        await using var q = Cmd("SELECT to_regclass('evsaria_l0.ticket_invoices') IS NOT NULL");
        return (bool)(await q.ExecuteScalarAsync(ct))!;
    }
    public async Task<IReadOnlyList<(string Number, DateTimeOffset At)>> FutureFiscalDocsAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Uses the same cutoff as LastFiscalAtAsync, but strictly greater than it, so each
        // document falls in exactly one of the two methods.
        var lim = now.AddDays(1).ToUniversalTime();
        var rows = new List<(string, DateTimeOffset)>();
        var ti = await TicketInvoicesExistAsync(ct);
        // Aperçu borné : assez pour répondre à l'opérateur sans charger l'historique à chaque affichage.
        await using var c = Cmd("SELECT n,x FROM (SELECT number AS n,posted_at AS x FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at>@lim\n  UNION ALL SELECT payload->>'number',(payload->>'at')::timestamptz FROM evsaria_l0.customer_credits WHERE tenant_id=@t AND site_id=@s AND (payload->>'at')::timestamptz>@lim\n  " + (ti ? "UNION ALL SELECT number,at FROM evsaria_l0.ticket_invoices WHERE tenant_id=@t AND site_id=@s AND at>@lim" : "") + ") d ORDER BY x DESC LIMIT 50", ("lim", lim));
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add((r.GetString(0), new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc))));
        return rows;
    }

    /// <summary>
    /// A conflicting insert is dropped and the stored receipt number stays as it was.
    /// </summary>
    public async Task AddPaymentReceiptAsync(Guid paymentId, string number, DateTimeOffset at, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.payment_receipts(tenant_id,site_id,payment_id,number,at) VALUES(@t,@s,@p,@n,@a) ON CONFLICT DO NOTHING", ct, ("p", paymentId), ("n", number), ("a", at));
    public async Task<string?> PaymentReceiptAsync(Guid paymentId, CancellationToken ct)
    {
        if (!await FiscalControlsReadyAsync(ct)) return null; // base antérieure : la provenance n'a jamais été fixée.
        await using var c = Cmd("SELECT number FROM evsaria_l0.payment_receipts WHERE tenant_id=@t AND site_id=@s AND payment_id=@p", ("p", paymentId));
        // Returns null when the payment has no receipt row.
        return await c.ExecuteScalarAsync(ct) as string;
    }
    /// <summary>
    /// Builds one row per posted sale in [from, to) that has at least one Cash payment: cash total,
    /// stamp duty total, and whether the sale came from an order, a delivery or a summary invoice.
    /// Sales matched by NotTradeSql.OnlySale are excluded.
    /// </summary>
    public async Task<IReadOnlyList<(Guid SaleId, string Number, DateTimeOffset At, long Cash, long Stamp, bool Linked)>> CashStampRowsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Timbre omis quand la table manque : rien n'est budgétisé dans une base intacte, l'unité est prise telle quelle.
        var stamps = await StampTableAsync(ct);
        // La provenance vient d'une commande client, d'un BL OU d'un recap (facture récapitulative).
        await using var q = Cmd("SELECT to_regclass('evsaria_l0.recaps') IS NOT NULL");
        // Like the stamp check, this presence test runs on every call.
        var recaps = (bool)(await q.ExecuteScalarAsync(ct))!;
        // The stamp total is a correlated subquery, so several cash payments do not multiply it.
        // The Linked column falls back to the payload ids alone when the recaps table is missing.
        await using var c = Cmd($"SELECT s.id,s.number,s.posted_at,sum(p.amount_minor)::bigint,\n  {(stamps ? "coalesce((SELECT sum(d.amount_minor) FROM evsaria_l0.stamp_duties d WHERE d.tenant_id=s.tenant_id AND d.site_id=s.site_id AND d.sale_id=s.id),0)::bigint" : "0::bigint")},\n  (s.payload->>'customerOrderId' IS NOT NULL OR s.payload->>'customerDeliveryId' IS NOT NULL{(recaps ? " OR EXISTS(SELECT 1 FROM evsaria_l0.recaps r WHERE r.tenant_id=s.tenant_id AND r.site_id=s.site_id AND r.sale_id=s.id)" : "")})\nFROM evsaria_l0.sales s JOIN evsaria_l0.payments p ON p.tenant_id=s.tenant_id AND p.site_id=s.site_id AND p.sale_id=s.id AND p.kind='Cash'\nWHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND s.posted_at>=@f AND s.posted_at<@to AND NOT {NotTradeSql.OnlySale("s")}\nGROUP BY s.tenant_id,s.site_id,s.id,s.number,s.posted_at ORDER BY s.posted_at", ("f", from), ("to", to));
        await using var r = await c.ExecuteReaderAsync(ct);
        var rows = new List<(Guid, string, DateTimeOffset, long, long, bool)>();
        while (await r.ReadAsync(ct)) rows.Add((r.GetGuid(0), r.GetString(1), new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc)), r.GetInt64(3), r.GetInt64(4), r.GetBoolean(5)));
        return rows;
    }
    /// <summary>Les tables du circuit des documents (tickets rectificatifs, récapitulatifs) sont absentes des bases non
    /// migrées : le calcul comme l'affichage sautent le circuit, sans bruit.</summary>
    public async Task<bool> FiscalDocsReadyAsync(CancellationToken ct)
    {
        // Both true and false are cached for the life of this unit instance.
        if (_fdocs is { } f) return f;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.ticket_invoice_links') IS NOT NULL");
        return (_fdocs = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// Returns null when the document circuit is absent or when this scope has no settings row.
    /// </summary>
    public async Task<DocSettings?> DocSettingsAsync(CancellationToken ct) =>
        await FiscalDocsReadyAsync(ct) ? await One<DocSettings>("SELECT payload::text FROM evsaria_l0.doc_settings WHERE tenant_id=@t AND site_id=@s", ct) : null;
    /// <summary>
    /// Inserts when no row exists. Otherwise it updates only if the stored version equals expected.
    /// Example: stored version 3 with expected 3 updates one row. If another workstation has
    /// already moved it to 4, the WHERE fails, 0 rows are affected, and VERSION_CONFLICT is thrown.
    /// </summary>
    public async Task SaveDocSettingsAsync(DocSettings value, int expected, CancellationToken ct)
    {
        // Compare-and-set sur ce SCOPE exact — jamais une écriture inconditionnelle qui écraserait la modification d'un autre
        // poste du même siège (n° fiscal figé, format, pied de facture…).
        if (await Exec("INSERT INTO evsaria_l0.doc_settings VALUES(@t,@s,CAST(@j AS jsonb)) ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=EXCLUDED.payload WHERE (evsaria_l0.doc_settings.payload->>'version')::integer=@v",
                ct, ("j", JsonSerializer.Serialize(value, Wire.Json)), ("v", expected)) != 1)
            throw new RuleException("VERSION_CONFLICT", "Les réglages des documents ont changé entre-temps. Rechargez la page. / تغيرت إعدادات الوثائق في الأثناء. أعد تحميل الصفحة.", 409);
    }

    /// <summary>Qui a posté le bon — base fiable, pas le libellé du bouton (le renommage le casserait).</summary>
    public async Task<Guid?> AuditUserAsync(string action, Guid entityId, CancellationToken ct)
    {
        // Takes the earliest matching audit entry. The result is null when none exists or when
        // user_id is NULL.
        await using var c = Cmd("SELECT user_id FROM evsaria_l0.audit WHERE tenant_id=@t AND site_id=@s AND action=@a AND entity_id=@e ORDER BY at LIMIT 1", ("a", action), ("e", entityId));
        return await c.ExecuteScalarAsync(ct) is Guid u ? u : null;
    }

    public async Task<long> NextDocCounterAsync(string key, int year = 0, CancellationToken ct = default)
    {
        // The first call for a key and year inserts 1. Each later call increments the stored row
        // in the same statement and returns the new value, for example 1, then 2, then 3. year
        // defaults to 0, which gives each key a single series.
        await using var c = Cmd("INSERT INTO evsaria_l0.doc_counters VALUES(@t,@s,@k,@y,1) ON CONFLICT(tenant_id,site_id,key,year) DO UPDATE SET last_number=evsaria_l0.doc_counters.last_number+1 RETURNING last_number", ("k", key), ("y", year));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// Returns null when the quote has no proforma.
    /// </summary>
    public Task<Proforma?> ProformaAsync(Guid quoteId, CancellationToken ct) =>
        One<Proforma>("SELECT payload::text FROM evsaria_l0.proformas WHERE tenant_id=@t AND site_id=@s AND quote_id=@q", ct, ("q", quoteId));
    /// <summary>
    /// Creating a proforma again for the same quote overwrites its number and payload.
    /// </summary>
    public Task AddProformaAsync(Proforma p, CancellationToken ct) =>
        Exec("INSERT INTO evsaria_l0.proformas VALUES(@t,@s,@q,@n,CAST(@j AS jsonb)) ON CONFLICT(tenant_id,site_id,quote_id) DO UPDATE SET number=EXCLUDED.number,payload=EXCLUDED.payload", ct, ("q", p.QuoteId), ("n", p.Number), ("j", JsonSerializer.Serialize(p, Wire.Json)));
    public async Task<IReadOnlyList<CustomerDelivery>> CustomerDeliveriesBetweenAsync(Guid customerId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Seuls les BL actifs entrent dans la facturation.
        var active = await ActiveDeliverySqlAsync("d", ct);
        // Joins orders to filter by customer. The period is half-open [from, to), only active
        // deliveries are kept, and the result is capped at 2000 rows.
        return await Many<CustomerDelivery>("SELECT d.payload::text FROM evsaria_l0.customer_deliveries d JOIN evsaria_l0.customer_orders o ON o.tenant_id=d.tenant_id AND o.site_id=d.site_id AND o.id=d.order_id WHERE d.tenant_id=@t AND d.site_id=@s AND o.customer_id=@c AND d.delivered_at>=@f AND d.delivered_at<@to" + active + " ORDER BY d.delivered_at,d.number LIMIT 2000", ct, ("c", customerId), ("f", from.UtcDateTime), ("to", to.UtcDateTime));
    }
    // La période se lit sur le MOMENT DE L'EXPÉDITION (delivered_at) — et non sur la date du ticket, qui est souvent antérieure :
    // la clôture du mois doit y trouver les ventes du mois.
    public async Task<IReadOnlyList<CustomerDelivery>> AllDeliveriesBetweenAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        var active = await ActiveDeliverySqlAsync("d", ct);
        // Same filter without the customer join, capped at 5000 rows.
        return await Many<CustomerDelivery>("SELECT d.payload::text FROM evsaria_l0.customer_deliveries d WHERE d.tenant_id=@t AND d.site_id=@s AND d.delivered_at>=@f AND d.delivered_at<@to" + active + " ORDER BY d.delivered_at LIMIT 5000", ct, ("f", from.UtcDateTime), ("to", to.UtcDateTime));
    }
    /// <summary>A-t-il déjà été facturé / récapitulé ?</summary>
    public async Task<bool> DeliveryHasInvoiceHistoryAsync(Guid deliveryId, Guid orderId, CancellationToken ct)
    {
        // An invoice on the order counts if it names this delivery, or if it names no delivery and
        // so covers the whole order.
        if ((await CustomerOrderInvoicesAsync(orderId, ct)).Any(s => s.CustomerDeliveryId == deliveryId || s.CustomerDeliveryId is null))
            return true;
        if (!await FiscalDocsReadyAsync(ct)) return false; // base antérieure : le circuit n'existe pas, aucun recap à mesurer.
        // Any recap link counts here, even one whose summary invoice is cancelled. This differs
        // from RecapDeliveryLinksAsync.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.recap_deliveries WHERE tenant_id=@t AND site_id=@s AND delivery_id=@id)", ("id", deliveryId));
        return await c.ExecuteScalarAsync(ct) is true;
    }
    /// <summary>Bon → identifiant de la facture récapitulative ACTIVE qui le couvre.</summary>
    public async Task<IReadOnlyDictionary<Guid, Guid>> RecapDeliveryLinksAsync(IReadOnlyCollection<Guid> orderIds, CancellationToken ct)
    {
        var r = new Dictionary<Guid, Guid>();
        // An empty id list returns at once, without a query.
        if (orderIds.Count == 0 || !await FiscalDocsReadyAsync(ct)) return r;
        // Links whose summary invoice is Cancelled are left out, so only active coverage is
        // returned.
        await using var c = Cmd("SELECT r.delivery_id,r.sale_id FROM evsaria_l0.recap_deliveries r JOIN evsaria_l0.sales x ON x.tenant_id=r.tenant_id AND x.site_id=r.site_id AND x.id=r.sale_id WHERE r.tenant_id=@t AND r.site_id=@s AND r.order_id=ANY(@o) AND x.payload->>'status'<>'Cancelled'", ("o", orderIds.ToArray()));
        await using var d = await c.ExecuteReaderAsync(ct);
        while (await d.ReadAsync(ct)) r[d.GetGuid(0)] = d.GetGuid(1);
        return r;
    }
    /// <summary>
    /// Inserts the summary invoice row first, then links each delivery to it.
    /// </summary>
    public async Task AddRecapAsync(RecapInfo info, CancellationToken ct)
    {
        // The recap row has no ON CONFLICT, so a second insert with the same sale id goes to the
        // database as is. For each delivery link, a delivery held by a cancelled invoice is moved
        // to this sale. One held by an active invoice fails the WHERE, affects 0 rows, and throws
        // RECAP_DELIVERY_TAKEN.
        await Exec("INSERT INTO evsaria_l0.recaps VALUES(@t,@s,@id,@c,@at,CAST(@j AS jsonb))", ct, ("id", info.SaleId), ("c", info.CustomerId), ("at", info.At.UtcDateTime), ("j", JsonSerializer.Serialize(info, Wire.Json)));
        // On ne détourne une ligne QUE si sa facture parente est ANNULÉE. Vers une facture ACTIVE, le conflit est refusé —
        // un bon n'est jamais dans deux factures.
        foreach (var d in info.Deliveries)
            if (await Exec("INSERT INTO evsaria_l0.recap_deliveries VALUES(@t,@s,@d,@id,@o)\r\nON CONFLICT(tenant_id,site_id,delivery_id) DO UPDATE SET sale_id=EXCLUDED.sale_id,order_id=EXCLUDED.order_id\r\nWHERE EXISTS(SELECT 1 FROM evsaria_l0.sales x WHERE x.tenant_id=recap_deliveries.tenant_id AND x.site_id=recap_deliveries.site_id AND x.id=recap_deliveries.sale_id AND x.payload->>'status'='Cancelled')",
                    ct, ("d", d.DeliveryId), ("id", info.SaleId), ("o", d.OrderId)) != 1)
                throw new RuleException("RECAP_DELIVERY_TAKEN", $"Le BL {d.Number} figure déjà dans une facture récapitulative. / الوصل {d.Number} مدرج في فاتورة إجمالية.", 409);
    }
}
