/*
 * Maps each poste to a two-character code and reads ticket invoices. Every call first checks
 * FiscalDocsReadyAsync, so missing tables give null or empty results. PosteCodeAsync can allocate
 * the next free code, and SetPosteCodeAsync sets one explicitly.
 */
using System.Data.Common;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

sealed partial class PgUnit
{
    public async Task<string?> PosteCodeAsync(string poste, bool assign = false, CancellationToken ct = default)
    {
        // A blank poste name, or missing fiscal tables, returns null without writing anything.
        if (string.IsNullOrWhiteSpace(poste) || !await FiscalDocsReadyAsync(ct)) return null;
        await using var cmd = Cmd("SELECT code FROM evsaria_l0.poste_codes WHERE tenant_id=@t AND site_id=@s AND poste=@p",
            ("p", poste));
        if (await cmd.ExecuteScalarAsync(ct) is string found) return found;
        if (!assign) return null;
        await LockAsync("poste-codes", ct);
        // Picks the lowest n from 1 to 99 whose padded code ('01' to '99') is unused at this site;
        // with '01' and '02' taken, '03' is inserted. When all 99 are taken nothing is inserted
        // and the second read returns null. ON CONFLICT DO NOTHING keeps any code this poste
        // already holds, and the second read returns it.
        await Exec("""
            INSERT INTO evsaria_l0.poste_codes SELECT @t,@s,@p,lpad(n::text,2,'0') FROM generate_series(1,99) n
            WHERE NOT EXISTS(SELECT 1 FROM evsaria_l0.poste_codes x WHERE x.tenant_id=@t AND x.site_id=@s AND x.code=lpad(n::text,2,'0'))
            ORDER BY n LIMIT 1 ON CONFLICT DO NOTHING
            """, ct, ("p", poste));
        await using var second = Cmd("SELECT code FROM evsaria_l0.poste_codes WHERE tenant_id=@t AND site_id=@s AND poste=@p",
            ("p", poste));
        return await second.ExecuteScalarAsync(ct) as string;
    }

    public async Task<IReadOnlyDictionary<string, string>> PosteCodesAsync(CancellationToken ct)
    {
        var codes = new Dictionary<string, string>();
        if (!await FiscalDocsReadyAsync(ct)) return codes;
        await using var cmd = Cmd("SELECT poste,code FROM evsaria_l0.poste_codes WHERE tenant_id=@t AND site_id=@s");
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) codes[reader.GetString(0)] = reader.GetString(1);
        return codes;
    }

    public async Task SetPosteCodeAsync(string poste, string code, CancellationToken ct)
    {
        try
        {
            // Values are positional: tenant, site, poste, code. Setting a poste again replaces its
            // code. A unique violation means another poste holds the code and becomes
            // POSTE_CODE_TAKEN with status 409.
            await Exec("INSERT INTO evsaria_l0.poste_codes VALUES(@t,@s,@p,@c) ON CONFLICT(tenant_id,site_id,poste) DO UPDATE SET code=EXCLUDED.code",
                ct, ("p", poste), ("c", code));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new RuleException("POSTE_CODE_TAKEN",
                $"Le code caisse « {code} » est déjà celui d’un autre poste. / رمز الصندوق « {code} » مستعمل.", 409);
        }
    }

    public async Task<TicketInvoice?> TicketInvoiceAsync(Guid id, CancellationToken ct)
        => !await FiscalDocsReadyAsync(ct) ? null : await One<TicketInvoice>(
            "SELECT payload::text FROM evsaria_l0.ticket_invoices WHERE tenant_id=@t AND site_id=@s AND id=@id",
            ct, [("id", id)]);

    /// <summary>
    /// Without customerId all invoices of the site are read; in both cases only the 200 latest by
    /// at are returned.
    /// </summary>
    public async Task<IReadOnlyList<TicketInvoice>> TicketInvoicesAsync(Guid? customerId, CancellationToken ct)
        => !await FiscalDocsReadyAsync(ct) ? [] : customerId is { } c
            ? await Many<TicketInvoice>("SELECT payload::text FROM evsaria_l0.ticket_invoices WHERE tenant_id=@t AND site_id=@s AND customer_id=@c ORDER BY at DESC LIMIT 200", ct, [("c", c)])
            : await Many<TicketInvoice>("SELECT payload::text FROM evsaria_l0.ticket_invoices WHERE tenant_id=@t AND site_id=@s ORDER BY at DESC LIMIT 200", ct);
}
