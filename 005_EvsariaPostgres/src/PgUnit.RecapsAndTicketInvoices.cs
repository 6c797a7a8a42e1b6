/*
 * Reads recaps and ticket invoices and records which invoice covers each ticket. Every reader
 * returns null or empty when FiscalDocsReadyAsync reports the fiscal tables missing.
 * AddTicketInvoiceAsync writes the invoice row and then one row per ticket in
 * ticket_invoice_links. TicketInvoiceLinksAsync and TicketCandidatesAsync join those links back to
 * the invoices and ignore cancelled ones.
 */
using Npgsql;
using NpgsqlTypes;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

sealed partial class PgUnit
{
    // ── RECAPS ──────────────────────────────────────────────
    public async Task<RecapInfo?> RecapAsync(Guid saleId, CancellationToken ct)
        => !await FiscalDocsReadyAsync(ct) ? null : await One<RecapInfo>(
            "SELECT payload::text FROM evsaria_l0.recaps " +
            "WHERE tenant_id=@t AND site_id=@s AND sale_id=@id", ct, [("id", saleId)]);

    /// <summary>
    /// Lists recaps newest first by at, capped at 200, either for one customer or for the whole
    /// site.
    /// </summary>
    public async Task<IReadOnlyList<RecapInfo>> RecapsAsync(Guid? customerId,
        CancellationToken ct)
    {
        if (!await FiscalDocsReadyAsync(ct)) return [];

        return customerId is { } c ? await Many<RecapInfo>(
            "SELECT payload::text FROM evsaria_l0.recaps " +
            "WHERE tenant_id=@t AND site_id=@s AND customer_id=@c " +
            "ORDER BY at DESC LIMIT 200", ct, [("c", c)])
            : await Many<RecapInfo>(
            "SELECT payload::text FROM evsaria_l0.recaps " +
            "WHERE tenant_id=@t AND site_id=@s ORDER BY at DESC LIMIT 200", ct);
    }

    // ticket → facture liée (non annulée) ; tables absentes = aucun lien
    public async Task<IReadOnlyDictionary<Guid, (Guid InvoiceId, string Number)>> TicketInvoiceLinksAsync(
        IReadOnlyCollection<Guid> ticketIds, CancellationToken ct)
    {
        // The map holds only tickets with an active link. A requested ticket without one is left
        // out rather than given a default entry.
        var map = new Dictionary<Guid, (Guid InvoiceId, string Number)>();
        // An empty id set returns before any query is run.
        if (ticketIds.Count == 0 || !await FiscalDocsReadyAsync(ct)) return map;
        // IS DISTINCT FROM also keeps invoices whose payload has no status, because a null status
        // never equals 'Cancelled'. The ids are sent as one array and matched with ANY.
        await using var cmd = Cmd(
            "SELECT l.ticket_id,i.id,i.number FROM evsaria_l0.ticket_invoice_links l " +
            "JOIN evsaria_l0.ticket_invoices i ON i.tenant_id=l.tenant_id AND i.site_id=l.site_id AND i.id=l.invoice_id " +
            "WHERE l.tenant_id=@t AND l.site_id=@s AND l.ticket_id=ANY(@ids) " +
            "AND i.payload->>'status' IS DISTINCT FROM 'Cancelled'",
            ("ids", ticketIds.ToArray()));
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            map[r.GetGuid(0)] = (r.GetGuid(1), r.GetString(2));
        return map;
    }

    // ── TICKET INVOICES ─────────────────────────────────────
    public async Task AddTicketInvoiceAsync(TicketInvoice inv, CancellationToken ct)
    {
        // Values are positional, and At is stored as UTC. The invoice row is written before its
        // links, so when a link is refused, the invoice and any earlier links from this call have
        // already been written.
        await Exec("INSERT INTO evsaria_l0.ticket_invoices VALUES(@t,@s,@id,@n,@c,@at,CAST(@j AS jsonb))", ct,
            ("id", inv.Id), ("n", inv.Number), ("c", inv.CustomerId), ("at", inv.At.UtcDateTime),
            ("j", JsonSerializer.Serialize(inv, Wire.Json)));

        foreach (var t in inv.Tickets)
        {
            // UPSERT protégé : le DO UPDATE ne s'applique que si la facture
            // précédente a été annulée. Si le lien est déjà porté par une
            // autre facture active, 0 ligne affectée → 409.
            if (await Exec(
                """
                INSERT INTO evsaria_l0.ticket_invoice_links VALUES(@t,@s,@k,@id)
                ON CONFLICT(tenant_id,site_id,ticket_id) DO UPDATE SET invoice_id=EXCLUDED.invoice_id
                WHERE EXISTS(SELECT 1 FROM evsaria_l0.ticket_invoices i
                    WHERE i.tenant_id=ticket_invoice_links.tenant_id AND i.site_id=ticket_invoice_links.site_id
                      AND i.id=ticket_invoice_links.invoice_id AND i.payload->>'status'='Cancelled')
                """, ct,
                ("k", t.SaleId), ("id", inv.Id)) != 1)
                throw new RuleException("TICKET_ALREADY_INVOICED",
                    $"Le ticket {t.Number} est déjà facturé. / التذكرة {t.Number} مفوترة مسبقا.", 409);
        }
    }

    /// <summary>
    /// Only the payload changes; the number, customer and at columns stay as inserted. An unknown
    /// id updates nothing, and no error is raised here.
    /// </summary>
    public async Task SaveTicketInvoiceAsync(TicketInvoice inv, CancellationToken ct)
        => await Exec("UPDATE evsaria_l0.ticket_invoices SET payload=CAST(@j AS jsonb) " +
            "WHERE tenant_id=@t AND site_id=@s AND id=@id", ct,
            ("id", inv.Id), ("j", JsonSerializer.Serialize(inv, Wire.Json)));

    // Tickets candidats à la facturation : enregistrés, hors commande et
    // livraison, hors récap ; la facture liée, les retours et les avoirs
    // actifs sont remontés avec chaque ticket.
    public async Task<IReadOnlyList<TicketCandidate>> TicketCandidatesAsync(
        DateTimeOffset from, DateTimeOffset to, string? q, Guid? customerId, int max,
        CancellationToken ct)
    {
        if (!await FiscalDocsReadyAsync(ct)) return [];
        // The window is half open: posted_at >= from and < to, with max capping the rows. With a
        // customerId, tickets without a customer are included too. q matches the ticket number or
        // the customer name as a case-insensitive substring. {{NT}} is replaced by the fragment
        // NotTradeSql.OnlySale("x") returns, negated. The credit flag counts only credits that
        // have no reversal row.
        var sql =
            """
            SELECT x.id,x.number,x.posted_at,x.customer_id,x.payload->>'customerName',(x.payload->'totals'->>'totalMinor')::bigint,
              (SELECT i.number FROM evsaria_l0.ticket_invoice_links l JOIN evsaria_l0.ticket_invoices i ON i.tenant_id=l.tenant_id AND i.site_id=l.site_id AND i.id=l.invoice_id WHERE l.tenant_id=x.tenant_id AND l.site_id=x.site_id AND l.ticket_id=x.id AND i.payload->>'status' IS DISTINCT FROM 'Cancelled'),
              EXISTS(SELECT 1 FROM evsaria_l0.pos_returns r WHERE r.tenant_id=x.tenant_id AND r.site_id=x.site_id AND r.sale_id=x.id),
              EXISTS(SELECT 1 FROM evsaria_l0.customer_credits k WHERE k.tenant_id=x.tenant_id AND k.site_id=x.site_id AND k.sale_id=x.id
                AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals v WHERE v.tenant_id=k.tenant_id AND v.site_id=k.site_id AND v.credit_id=k.id))
            FROM evsaria_l0.sales x
            WHERE x.tenant_id=@t AND x.site_id=@s AND x.posted_at>=@f AND x.posted_at<@to AND x.payload->>'status'='Posted'
              AND x.customer_order_id IS NULL AND x.customer_delivery_id IS NULL AND NOT {{NT}}
              AND NOT EXISTS(SELECT 1 FROM evsaria_l0.recaps r WHERE r.tenant_id=x.tenant_id AND r.site_id=x.site_id AND r.sale_id=x.id)
              AND (@c::uuid IS NULL OR x.customer_id=@c OR x.customer_id IS NULL)
              AND (@q::text IS NULL OR x.number ILIKE '%'||@q||'%' OR coalesce(x.payload->>'customerName','') ILIKE '%'||@q||'%')
            ORDER BY x.posted_at DESC LIMIT @max
            """.Replace("{{NT}}", NotTradeSql.OnlySale("x"));
        await using var cmd = Cmd(sql, ("f", from.UtcDateTime), ("to", to.UtcDateTime), ("max", max));
        // c and q are given an explicit type so that a null, sent as DBNull, still has a declared
        // type for the IS NULL tests.
        cmd.Parameters.Add(new NpgsqlParameter("c", NpgsqlDbType.Uuid) { Value = (object?)customerId ?? DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("q", NpgsqlDbType.Text) { Value = (object?)q ?? DBNull.Value });
        var list = new List<TicketCandidate>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Columns are read by position in SELECT order. Customer id, customer name and linked
        // invoice number may be null, and the last two booleans are the return flag and the
        // active-credit flag.
        while (await r.ReadAsync(ct))
            list.Add(new TicketCandidate(r.GetGuid(0), r.GetString(1), r.GetFieldValue<DateTimeOffset>(2), r.IsDBNull(3) ? null : r.GetGuid(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.GetInt64(5), r.IsDBNull(6) ? null : r.GetString(6), r.GetBoolean(7), r.GetBoolean(8)));
        return list;
    }
}
