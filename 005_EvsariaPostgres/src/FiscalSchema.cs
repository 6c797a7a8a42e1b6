/*
 * Creates the fiscal tables for a Postgres schema and gives one tenant's site its starting fiscal
 * data. InstallAsync runs every command on one connection and one transaction: it takes a lock,
 * runs the table script, and then checks two tables separately. It seeds parameters only when the
 * site has none. It adds one regime entry only when the site has none, deriving that entry from
 * the site's pricing mode and its earliest sale. A failure at any step means nothing is committed,
 * and the returned text lists only what was added.
 */
using System.Text.Json;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Fiscal registry schema and seed.
/// The tables are append-only and carry the site frame. The seed runs once per site, is labeled
/// <see cref="SeedSource"/>, and is skipped for a site that already has entries.</summary>
public static class FiscalSchema
{
    /// <summary>
    /// Every table keys on tenant_id, site_id and id, so ids need only be unique within a site; IF
    /// NOT EXISTS makes re-running this script harmless but leaves an existing table's columns as
    /// they are.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_regimes(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,effective_from date NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_params(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,code text NOT NULL,effective_from date NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS fiscal_params_code ON evsaria_l0.fiscal_params(tenant_id,site_id,code,effective_from);
        CREATE TABLE IF NOT EXISTS evsaria_l0.stamp_duties(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,payment_id uuid NULL,at timestamptz NOT NULL,
         amount_minor bigint NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS stamp_duties_sale ON evsaria_l0.stamp_duties(tenant_id,site_id,sale_id);
        CREATE INDEX IF NOT EXISTS stamp_duties_at ON evsaria_l0.stamp_duties(tenant_id,site_id,at);
        """;

    /// <summary>Effective date of the seeded values.</summary>
    public static readonly DateOnly SeedDate = new(2025, 1, 1);
    /// <summary>Provenance of the seeded values.</summary>
    public const string SeedSource = "Valeurs de départ 1.10.25 (loi de finances 2025) — à faire valider par votre comptable";

    /// <summary>Installs the schema and, for an empty site, the seed in one transaction.
    /// Returns a one-line summary.</summary>
    public static async Task<string> InstallAsync(NpgsqlDataSource source, Guid tenant, Guid site, Guid by, CancellationToken ct = default)
    {
        await using var conn = await source.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The transaction-scoped advisory lock is held until commit or rollback, so concurrent
        // installs run one after another and cannot both see zero rows and each insert a seed; the
        // key is fixed, so installs for different sites also queue behind each other.
        await using (var l = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406125000)", conn, tx)) await l.ExecuteNonQueryAsync(ct);
        await using (var c = new NpgsqlCommand(Sql, conn, tx)) await c.ExecuteNonQueryAsync(ct);
        var notes = new List<string>();

        // Parameter seed: only when this site has no fiscal parameter yet.
        long paramCount;
        await using (var pCount = new NpgsqlCommand("SELECT count(*) FROM evsaria_l0.fiscal_params WHERE tenant_id=@t AND site_id=@s", conn, tx))
        {
            pCount.Parameters.AddWithValue("t", tenant);
            pCount.Parameters.AddWithValue("s", site);
            // count(*) returns a non-null bigint, which Npgsql hands back as long, so this cast
            // holds.
            paramCount = (long)(await pCount.ExecuteScalarAsync(ct))!;
        }
        if (paramCount == 0)
        {
            // One timestamp is shared by every seeded row, so the whole seed carries the same at
            // value.
            var at = DateTimeOffset.UtcNow;
            foreach (var (code, value) in FiscalRules.Seed)
            {
                var param = new FiscalParam(Guid.NewGuid(), code, value, SeedDate, SeedSource, by, "installation", at);
                await using var ins = new NpgsqlCommand(
                    "INSERT INTO evsaria_l0.fiscal_params(tenant_id,site_id,id,code,effective_from,at,payload) VALUES(@t,@s,@id,@code,@d,@at,CAST(@json AS jsonb))", conn, tx);
                ins.Parameters.AddWithValue("t", tenant);
                ins.Parameters.AddWithValue("s", site);
                ins.Parameters.AddWithValue("id", param.Id);
                ins.Parameters.AddWithValue("code", code);
                ins.Parameters.AddWithValue("d", SeedDate);
                ins.Parameters.AddWithValue("at", at);
                // The full record goes into the jsonb payload using the shared Wire.Json options,
                // while code, date and at are duplicated as columns so the fiscal_params_code
                // index can serve lookups.
                ins.Parameters.AddWithValue("json", JsonSerializer.Serialize(param, Wire.Json));
                await ins.ExecuteNonQueryAsync(ct);
            }
            notes.Add($"{FiscalRules.Seed.Length} paramètres fiscaux de départ");
        }

        // Regime seed: only when this site has no regime entry yet; never an invented date.
        long regimeCount;
        await using (var rCount = new NpgsqlCommand("SELECT count(*) FROM evsaria_l0.fiscal_regimes WHERE tenant_id=@t AND site_id=@s", conn, tx))
        {
            rCount.Parameters.AddWithValue("t", tenant);
            rCount.Parameters.AddWithValue("s", site);
            regimeCount = (long)(await rCount.ExecuteScalarAsync(ct))!;
        }
        if (regimeCount == 0)
        {
            // The site's pricing display mode (default ht) and the earliest known sale day (today when there are none).
            var pricing = "ht";
            // to_regclass yields NULL when the pricing table does not exist, so this query also
            // works where that table was never created; a missing row gives NULL too.
            await using (var p = new NpgsqlCommand("SELECT CASE WHEN to_regclass('evsaria_l0.pos_pricing') IS NULL THEN NULL ELSE (SELECT payload->>'mode' FROM evsaria_l0.pos_pricing WHERE tenant_id=@t AND site_id=@s) END", conn, tx))
            {
                p.Parameters.AddWithValue("t", tenant);
                p.Parameters.AddWithValue("s", site);
                // Only a string result replaces the "ht" default; a database NULL comes back as
                // DBNull and fails the pattern.
                if (await p.ExecuteScalarAsync(ct) is string m) pricing = m;
            }

            // With no sales, the regime takes effect on today's cash day rather than on an
            // earlier, made-up date.
            var start = CashDayRules.Day(DateTimeOffset.UtcNow);
            await using (var s = new NpgsqlCommand("SELECT CASE WHEN to_regclass('evsaria_l0.sales') IS NULL THEN NULL ELSE (SELECT min(posted_at) FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s) END", conn, tx))
            {
                s.Parameters.AddWithValue("t", tenant);
                s.Parameters.AddWithValue("s", site);
                if (await s.ExecuteScalarAsync(ct) is DateTime at)
                {
                    // The earliest posted_at is converted to a UTC offset so that it goes through
                    // the same CashDayRules.Day computation as today.
                    var day = CashDayRules.Day(new DateTimeOffset(DateTime.SpecifyKind(at.ToUniversalTime(), DateTimeKind.Utc)));
                    // The start date can only move earlier: a first sale on a day before today
                    // becomes the effective date, while today stays when the first sale is today.
                    if (day < start) start = day;
                }
            }

            // Only "exempt" maps to IFU; "ht", "final" and any unknown mode all map to REEL_PP.
            var confirmer = pricing == "exempt" ? "IFU" : "REEL_PP";
            // An unrecognised mode falls through to the "prix HT" wording, matching the REEL_PP
            // choice above.
            var raison = "Déduit du réglage « Prix et TVA » (" + (pricing == "exempt" ? "exonéré" : pricing == "final" ? "TVA comprise" : "prix HT") + ") : à confirmer par le responsable.";
            var entry = new FiscalRegimeEntry(Guid.NewGuid(), confirmer, "PP", null, start, "a_confirmer", by, "installation", DateTimeOffset.UtcNow, raison, null, null, "migration");
            await using (var ins = new NpgsqlCommand(
                "INSERT INTO evsaria_l0.fiscal_regimes(tenant_id,site_id,id,effective_from,at,payload) VALUES(@t,@s,@id,@d,@at,CAST(@json AS jsonb))", conn, tx))
            {
                ins.Parameters.AddWithValue("t", tenant);
                ins.Parameters.AddWithValue("s", site);
                ins.Parameters.AddWithValue("id", entry.Id);
                ins.Parameters.AddWithValue("d", start);
                ins.Parameters.AddWithValue("at", entry.At);
                ins.Parameters.AddWithValue("json", JsonSerializer.Serialize(entry, Wire.Json));
                await ins.ExecuteNonQueryAsync(ct);
                notes.Add($"régime « {FiscalRules.Label(confirmer)} » à confirmer");
            }
        }

        // Nothing is visible to other connections before this commit; an exception earlier
        // disposes the transaction, which rolls back the tables and both seeds together.
        await tx.CommitAsync(ct);
        // A fresh site gets both notes joined by a comma, while a site that already has parameters
        // and a regime gets "rien à ajouter".
        return notes.Count == 0 ? "rien à ajouter" : string.Join(", ", notes);
    }
}
