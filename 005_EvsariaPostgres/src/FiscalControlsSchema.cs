/*
 * Installs the fiscal safeguards in PostgreSQL and opens the integrity chain. InstallAsync takes
 * one connection and one transaction, and holds a global advisory lock plus one lock per chain
 * series. Inside that transaction it runs Sql, which creates the tables, guard functions and
 * triggers. It then seeds any missing dated parameters and writes a GENESIS row for each series
 * that has none. After the commit, IndexesAsync builds the read indexes on a fresh connection,
 * because concurrent index builds cannot run in a transaction. Every step checks what already
 * exists, so running it again only adds what is missing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

/// <summary>
/// Garde-fous L0 de la version 1.10.27 : les pièces validées se modifient seulement par annulation ou
/// par avoir ; la chaîne d'intégrité ne se touche jamais ; les pièces et les lignes se conservent dix
/// ans. Les triggers s'effacent seulement en maintenance (evsaria.fiscal_maintenance = on).
/// </summary>
public static class FiscalControlsSchema
{
    /// <summary>
    /// The script can be replayed: tables and indexes use IF NOT EXISTS, functions use CREATE OR
    /// REPLACE, and each trigger is dropped and then recreated. Guards are attached only to tables
    /// that exist when the script runs (to_regclass), so a table created later stays unguarded
    /// until the next install. Each guard raises P0001 unless fiscal_bypass() is true. The check
    /// constraints on sale_corrections require a reason of 5 to 240 characters and a non-nil "by".
    /// They also require before_doc and after_doc to share id and number, with after_doc in status
    /// Posted. The lines_print function joins each line's fields with ':' and the lines with ';',
    /// in array order. The lines_key function keeps only product, quantity, rate and tax code, so a
    /// traced correction may change prices but not quantities.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_chain(tenant_id uuid NOT NULL,site_id uuid NOT NULL,series text NOT NULL,seq bigint NOT NULL,doc_id uuid NOT NULL,
         number text NOT NULL,at timestamptz NOT NULL,content text NOT NULL,prev_hash text NOT NULL,hash text NOT NULL,nif text NULL,created_at timestamptz NOT NULL DEFAULT now(),
         PRIMARY KEY(tenant_id,site_id,series,seq));
        CREATE UNIQUE INDEX IF NOT EXISTS fiscal_chain_doc ON evsaria_l0.fiscal_chain(tenant_id,site_id,series,doc_id);
        CREATE INDEX IF NOT EXISTS fiscal_chain_doc_id ON evsaria_l0.fiscal_chain(tenant_id,site_id,doc_id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_events(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,code text NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS fiscal_events_at ON evsaria_l0.fiscal_events(tenant_id,site_id,code,at);
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_settings(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_dismissals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,user_id uuid NOT NULL,key text NOT NULL,at timestamptz NOT NULL DEFAULT now(),PRIMARY KEY(tenant_id,site_id,user_id,key));
        CREATE TABLE IF NOT EXISTS evsaria_l0.payment_receipts(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payment_id uuid NOT NULL,number text NOT NULL,at timestamptz NOT NULL,PRIMARY KEY(tenant_id,site_id,payment_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.sale_corrections(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),
         at timestamptz NOT NULL,payload jsonb NOT NULL,before_doc jsonb NOT NULL,after_doc jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,sale_id,version),
         CHECK(payload ? 'reason' AND length(payload->>'reason') BETWEEN 5 AND 240),
         CHECK(payload ? 'by' AND (payload->>'by')::uuid<>'00000000-0000-0000-0000-000000000000'::uuid),
         CHECK((before_doc->>'id')=(after_doc->>'id') AND (before_doc->>'number')=(after_doc->>'number') AND (after_doc->>'status')='Posted'));
        CREATE INDEX IF NOT EXISTS sale_corrections_at ON evsaria_l0.sale_corrections(tenant_id,site_id,at);
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_bypass() RETURNS boolean LANGUAGE sql STABLE AS $f$ SELECT coalesce(current_setting('evsaria.fiscal_maintenance',true),'')='on' $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_lines_print(p jsonb) RETURNS text LANGUAGE sql IMMUTABLE AS $f$
          SELECT coalesce(string_agg(concat_ws(':',l->>'productId',l->>'quantityMilli',l->>'priceMinor',l->>'taxBps',l->>'netMinor',l->>'taxMinor',l->>'totalMinor',
                 'c='||coalesce(l->>'taxCode',''),'n='||coalesce(l->>'fiscalNature','')),';' ORDER BY o),'')
          FROM jsonb_array_elements(CASE WHEN jsonb_typeof(p)='array' THEN p ELSE '[]'::jsonb END) WITH ORDINALITY AS x(l,o) $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_lines_key(p jsonb) RETURNS text LANGUAGE sql IMMUTABLE AS $f$
          SELECT coalesce(string_agg(concat_ws(':',l->>'productId',l->>'quantityMilli',l->>'taxBps',coalesce(l->>'taxCode','')),';' ORDER BY o),'')
          FROM jsonb_array_elements(CASE WHEN jsonb_typeof(p)='array' THEN p ELSE '[]'::jsonb END) WITH ORDINALITY AS x(l,o) $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_sales_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        DECLARE traced boolean:=false;
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN RETURN NEW; END IF;
          IF NEW.number IS DISTINCT FROM OLD.number OR NEW.posted_at IS DISTINCT FROM OLD.posted_at
             OR (NEW.payload->>'number') IS DISTINCT FROM (OLD.payload->>'number')
             OR (NEW.payload->>'postedAt')::timestamptz IS DISTINCT FROM (OLD.payload->>'postedAt')::timestamptz
             OR (NEW.payload->'totals'->>'netMinor') IS DISTINCT FROM (OLD.payload->'totals'->>'netMinor')
             OR (NEW.payload->'totals'->>'taxMinor') IS DISTINCT FROM (OLD.payload->'totals'->>'taxMinor')
             OR (NEW.payload->'totals'->>'totalMinor') IS DISTINCT FROM (OLD.payload->'totals'->>'totalMinor')
             OR coalesce(NEW.payload->>'stampDutyMinor','0') IS DISTINCT FROM coalesce(OLD.payload->>'stampDutyMinor','0')
             OR (NEW.payload->>'customerId') IS DISTINCT FROM (OLD.payload->>'customerId')
             OR coalesce(NEW.payload->>'plannedStampMinor','0') IS DISTINCT FROM coalesce(OLD.payload->>'plannedStampMinor','0')
             OR (NEW.payload->>'plannedPayment') IS DISTINCT FROM (OLD.payload->>'plannedPayment')
             OR (NEW.payload->>'fiscalNote') IS DISTINCT FROM (OLD.payload->>'fiscalNote')
             OR (NEW.payload->>'fiscalRegime') IS DISTINCT FROM (OLD.payload->>'fiscalRegime')
             OR evsaria_l0.fiscal_lines_print(NEW.payload->'lines') IS DISTINCT FROM evsaria_l0.fiscal_lines_print(OLD.payload->'lines') THEN
            -- 1.10.58 « Corriger la facture » : la modification passe seulement avec sa trace exacte (sale_corrections : cette facture, document avant
            -- et document après identiques), jamais pour le numéro, le client ou une facture annulée. Sans trace : refus, comme avant.
            IF NEW.number IS NOT DISTINCT FROM OLD.number AND (NEW.payload->>'number') IS NOT DISTINCT FROM (OLD.payload->>'number')
               AND (NEW.payload->>'customerId') IS NOT DISTINCT FROM (OLD.payload->>'customerId')
               AND (NEW.payload->>'customerOrderId') IS NOT DISTINCT FROM (OLD.payload->>'customerOrderId')
               AND (NEW.payload->>'customerDeliveryId') IS NOT DISTINCT FROM (OLD.payload->>'customerDeliveryId')
               AND evsaria_l0.fiscal_lines_key(NEW.payload->'lines')=evsaria_l0.fiscal_lines_key(OLD.payload->'lines')
               AND (OLD.payload->>'status')='Posted' AND (NEW.payload->>'status')='Posted'
               AND to_regclass('evsaria_l0.sale_corrections') IS NOT NULL THEN
              EXECUTE 'SELECT EXISTS(SELECT 1 FROM evsaria_l0.sale_corrections c WHERE c.tenant_id=$1 AND c.site_id=$2 AND c.sale_id=$3 AND c.before_doc=$4 AND c.after_doc=$5)'
                INTO traced USING OLD.tenant_id,OLD.site_id,OLD.id,OLD.payload,NEW.payload;
            END IF;
            IF NOT coalesce(traced,false) THEN
              RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_IMMUTABLE: document fiscal validé '||OLD.number||' : numéro, date, montants et lignes ne se modifient pas (annulation ou avoir seulement).';
            END IF;
          END IF;
          IF (OLD.payload->>'status')='Cancelled' AND (NEW.payload->>'status') IS DISTINCT FROM 'Cancelled' THEN
            RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_IMMUTABLE: document fiscal annulé '||OLD.number||' : une annulation est définitive.';
          END IF;
          RETURN NEW;
        END $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_credits_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN RETURN NEW; END IF;
          IF (NEW.payload->>'number') IS DISTINCT FROM (OLD.payload->>'number') OR (NEW.payload->>'at')::timestamptz IS DISTINCT FROM (OLD.payload->>'at')::timestamptz
             OR (NEW.payload->>'totalMinor') IS DISTINCT FROM (OLD.payload->>'totalMinor') OR (NEW.payload->>'saleId') IS DISTINCT FROM (OLD.payload->>'saleId')
             OR evsaria_l0.fiscal_lines_print(NEW.payload->'lines') IS DISTINCT FROM evsaria_l0.fiscal_lines_print(OLD.payload->'lines') THEN
            RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_IMMUTABLE: avoir validé '||(OLD.payload->>'number')||' : numéro, date, montants et lignes ne se modifient pas.';
          END IF;
          RETURN NEW;
        END $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_ticket_invoices_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN RETURN NEW; END IF;
          IF NEW.number IS DISTINCT FROM OLD.number OR NEW.at IS DISTINCT FROM OLD.at OR NEW.customer_id IS DISTINCT FROM OLD.customer_id
             OR (NEW.payload->>'netMinor') IS DISTINCT FROM (OLD.payload->>'netMinor') OR (NEW.payload->>'taxMinor') IS DISTINCT FROM (OLD.payload->>'taxMinor')
             OR (NEW.payload->>'totalMinor') IS DISTINCT FROM (OLD.payload->>'totalMinor') OR coalesce(NEW.payload->>'stampMinor','0') IS DISTINCT FROM coalesce(OLD.payload->>'stampMinor','0')
             OR (NEW.payload->'rates') IS DISTINCT FROM (OLD.payload->'rates')
             OR evsaria_l0.fiscal_lines_print(NEW.payload->'lines') IS DISTINCT FROM evsaria_l0.fiscal_lines_print(OLD.payload->'lines') THEN
            RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_IMMUTABLE: facture de tickets '||OLD.number||' : numéro, date, montants et lignes ne se modifient pas (annulation seulement).';
          END IF;
          RETURN NEW;
        END $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_retention_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN IF TG_OP='DELETE' THEN RETURN OLD; END IF; RETURN NULL; END IF;
          RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_RETENTION: les documents fiscaux et leurs lignes se conservent 10 ans : suppression refusée ('||TG_TABLE_NAME||').';
        END $f$;
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_chain_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN IF TG_OP='DELETE' THEN RETURN OLD; END IF; IF TG_OP='UPDATE' THEN RETURN NEW; END IF; RETURN NULL; END IF;
          RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_CHAIN: la chaîne d’intégrité ne se modifie pas.';
        END $f$;
        -- 1.10.58 : la trace des corrections de factures : ajout seulement, ni modification ni suppression (sauf réinitialisation).
        CREATE OR REPLACE FUNCTION evsaria_l0.fiscal_corrections_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF evsaria_l0.fiscal_bypass() THEN IF TG_OP='DELETE' THEN RETURN OLD; END IF; IF TG_OP='UPDATE' THEN RETURN NEW; END IF; RETURN NULL; END IF;
          RAISE EXCEPTION USING ERRCODE='P0001',MESSAGE='FISCAL_RETENTION: la trace des corrections de factures ne se modifie pas et ne se supprime pas (sale_corrections).';
        END $f$;
        DO $d$
        DECLARE t text;
        BEGIN
          IF to_regclass('evsaria_l0.sales') IS NOT NULL THEN
            DROP TRIGGER IF EXISTS fiscal_immutable ON evsaria_l0.sales;
            CREATE TRIGGER fiscal_immutable BEFORE UPDATE ON evsaria_l0.sales FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_sales_guard();
          END IF;
          IF to_regclass('evsaria_l0.customer_credits') IS NOT NULL THEN
            DROP TRIGGER IF EXISTS fiscal_immutable ON evsaria_l0.customer_credits;
            CREATE TRIGGER fiscal_immutable BEFORE UPDATE ON evsaria_l0.customer_credits FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_credits_guard();
          END IF;
          IF to_regclass('evsaria_l0.ticket_invoices') IS NOT NULL THEN
            DROP TRIGGER IF EXISTS fiscal_immutable ON evsaria_l0.ticket_invoices;
            CREATE TRIGGER fiscal_immutable BEFORE UPDATE ON evsaria_l0.ticket_invoices FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_ticket_invoices_guard();
          END IF;
          FOREACH t IN ARRAY ARRAY['sales','customer_credits','ticket_invoices','ticket_invoice_links','recaps','recap_deliveries','stamp_duties',
                                'customer_credit_reversals','payments','cancellations','customer_refunds','pos_returns','supplier_invoices','supplier_credits','fiscal_events','payment_receipts'] LOOP
            IF to_regclass('evsaria_l0.'||t) IS NOT NULL THEN
              EXECUTE format('DROP TRIGGER IF EXISTS fiscal_retention ON evsaria_l0.%I',t);
              EXECUTE format('CREATE TRIGGER fiscal_retention BEFORE DELETE ON evsaria_l0.%I FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_retention_guard()',t);
              EXECUTE format('DROP TRIGGER IF EXISTS fiscal_retention_truncate ON evsaria_l0.%I',t);
              EXECUTE format('CREATE TRIGGER fiscal_retention_truncate BEFORE TRUNCATE ON evsaria_l0.%I FOR EACH STATEMENT EXECUTE FUNCTION evsaria_l0.fiscal_retention_guard()',t);
            END IF;
          END LOOP;
          DROP TRIGGER IF EXISTS fiscal_chain_guard ON evsaria_l0.fiscal_chain;
          CREATE TRIGGER fiscal_chain_guard BEFORE UPDATE OR DELETE ON evsaria_l0.fiscal_chain FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_chain_guard();
          DROP TRIGGER IF EXISTS fiscal_chain_truncate ON evsaria_l0.fiscal_chain;
          CREATE TRIGGER fiscal_chain_truncate BEFORE TRUNCATE ON evsaria_l0.fiscal_chain FOR EACH STATEMENT EXECUTE FUNCTION evsaria_l0.fiscal_chain_guard();
          DROP TRIGGER IF EXISTS fiscal_corrections_guard ON evsaria_l0.sale_corrections;
          CREATE TRIGGER fiscal_corrections_guard BEFORE UPDATE OR DELETE ON evsaria_l0.sale_corrections FOR EACH ROW EXECUTE FUNCTION evsaria_l0.fiscal_corrections_guard();
          DROP TRIGGER IF EXISTS fiscal_corrections_truncate ON evsaria_l0.sale_corrections;
          CREATE TRIGGER fiscal_corrections_truncate BEFORE TRUNCATE ON evsaria_l0.sale_corrections FOR EACH STATEMENT EXECUTE FUNCTION evsaria_l0.fiscal_corrections_guard();
        END $d$;
        """;

    /// <summary>
    /// Stored as the source of every parameter row seeded by InstallAsync.
    /// </summary>
    public const string ParamSource = "Valeurs de départ 1.10.27 — à faire valider par votre comptable";

    /// <summary>
    /// set_config with its third argument true sets the flag for the current transaction only. It
    /// must therefore run inside the same transaction as the statements that need to pass the
    /// triggers. The flag lapses at commit or rollback.
    /// </summary>
    public const string MaintenanceSql = "SELECT set_config('evsaria.fiscal_maintenance','on',true)";

    /// <summary>
    /// Index des lectures fiscales : ventes par date de validation, avoirs par date, journal d'audit par
    /// action, ventes annulées par date d'annulation.
    /// </summary>
    private static readonly (string Name, string Table, string Expression)[] Indexes =
    {
        ("sales_posted_at", "sales", "(tenant_id,site_id,posted_at)"),
        ("customer_credits_at", "customer_credits", "(tenant_id,site_id,(payload->>'at'))"),
        ("audit_action_at", "audit", "(tenant_id,site_id,action,at)"),
        ("sales_cancelled_at", "sales", "(tenant_id,site_id,(payload->>'cancelledAt')) WHERE payload->>'status'='Cancelled'"),
    };

    /// <summary>
    /// Runs after InstallAsync commits, because CREATE INDEX CONCURRENTLY and DROP INDEX
    /// CONCURRENTLY are refused inside a transaction block.
    /// </summary>
    private static async Task IndexesAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        // This is a separate connection with no transaction, so each command autocommits.
        await using var connection = await source.OpenConnectionAsync(ct);
        foreach (var (name, table, expression) in Indexes)
        {
            // The expression is null-safe: an absent table yields false, never null.
            await using var exists = new NpgsqlCommand($"SELECT to_regclass('evsaria_l0.{table}') IS NOT NULL", connection);
            // Indexes on tables that do not exist yet are skipped. A later install creates them.
            if (await exists.ExecuteScalarAsync(ct) is not true) continue;
            // Returns indisvalid for an existing index, or no row when the index is absent. In
            // that case ExecuteScalar gives null and the pattern below does not match.
            await using var probe = new NpgsqlCommand($"SELECT i.indisvalid FROM pg_index i WHERE i.indexrelid=to_regclass('evsaria_l0.{name}')", connection);
            // A failed concurrent build leaves an index marked invalid. CREATE ... IF NOT EXISTS
            // would accept that name as present, so the invalid index is dropped first.
            if (await probe.ExecuteScalarAsync(ct) is bool valid && !valid)
            {
                // CommandTimeout 0 disables the client timeout, since concurrent builds on large
                // tables can run long.
                await using var drop = new NpgsqlCommand($"DROP INDEX CONCURRENTLY IF EXISTS evsaria_l0.{name}", connection) { CommandTimeout = 0 };
                await drop.ExecuteNonQueryAsync(ct);
            }
            // name, table and expression come only from the fixed Indexes array. The expression is
            // appended straight after the table name, which is why every entry starts with "(".
            // The last entry adds a WHERE clause, which makes it a partial index.
            await using var create = new NpgsqlCommand($"CREATE INDEX CONCURRENTLY IF NOT EXISTS {name} ON evsaria_l0.{table}{expression}", connection) { CommandTimeout = 0 };
            await create.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Installe les contrôles fiscaux, rejouable sans effet : schéma et triggers, valeurs de départ des
    /// paramètres datés absents, ouverture (GENESIS) de chaque série de la chaîne d'intégrité qui n'en a
    /// pas encore, puis les index. Rend la liste des ajouts.
    /// </summary>
    public static async Task<string> InstallAsync(NpgsqlDataSource source, Guid tenant, Guid site, Guid by, CancellationToken ct = default)
    {
        // The connection and transaction are shared by every command below through the Command and
        // TableExistsAsync helpers.
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // This lock is scoped to the transaction and released at commit or rollback. Two installs
        // running at the same time therefore run one after the other instead of interleaving.
        await using (var lockCmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406127000)", connection, tx)) await lockCmd.ExecuteNonQueryAsync(ct);
        // All statements of Sql run in this transaction. If any statement fails, no table,
        // function or trigger from the script is kept.
        await using (var migrate = new NpgsqlCommand(Sql, connection, tx)) await migrate.ExecuteNonQueryAsync(ct);
        // Each chain series is locked before anything reads or writes fiscal_chain. A concurrent
        // writer holding the same key waits until this install commits.
        foreach (var series in FiscalChain.Series)
        {
            // The key is the first 8 bytes of SHA-256 over "tenant/site/fiscal-chain:series", with
            // the GUIDs in N format, read big-endian. The unchecked cast can give a negative long,
            // which pg_advisory_xact_lock accepts. The same tenant, site and series always give
            // the same key.
            var key = unchecked((long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"{tenant:N}/{site:N}/fiscal-chain:{series}")).AsSpan(0, 8)));
            await using var keyCmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@k)", connection, tx); keyCmd.Parameters.AddWithValue("k", key); await keyCmd.ExecuteNonQueryAsync(ct);
        }
        // Collects human-readable lines for the summary returned to the caller.
        var additions = new List<string>();
        // fiscal_params is not created by Sql, so seeding is skipped when the table is absent.
        if (await TableExistsAsync("fiscal_params"))
        {
            var have = new HashSet<string>();
            // Lists the parameter codes this tenant and site already have, whatever their
            // effective dates.
            await using (var q = Command("SELECT DISTINCT code FROM evsaria_l0.fiscal_params WHERE tenant_id=@t AND site_id=@s"))
            await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) have.Add(reader.GetString(0));
            var added = 0;
            // One timestamp is shared by every seeded row, both as the row's at and inside the
            // serialized parameter.
            var now = DateTimeOffset.UtcNow;
            // Missing codes are added only when the site already has at least one parameter. A
            // site with none gets nothing here, and added stays 0.
            if (have.Count > 0)
            {
                // Seed entries are (code, value) pairs. A code already present keeps its existing
                // rows untouched. For example, if 3 of 10 seed codes exist, 7 rows are inserted.
                foreach (var (code, value) in FiscalRules.Seed.Where(x => !have.Contains(x.Item1)))
                {
                    // Every seeded value takes effect from FiscalSchema.SeedDate, with ParamSource
                    // as its source and the installing user as author.
                    var param = new FiscalParam(Guid.NewGuid(), code, value, FiscalSchema.SeedDate, ParamSource, by, "installation", now);
                    // The payload is the whole FiscalParam serialized with Wire.Json. The SQL
                    // casts it from text to jsonb.
                    await using var insert = Command("INSERT INTO evsaria_l0.fiscal_params(tenant_id,site_id,id,code,effective_from,at,payload) VALUES(@t,@s,@id,@code,@d,@at,CAST(@json AS jsonb))");
                    insert.Parameters.AddWithValue("id", param.Id); insert.Parameters.AddWithValue("code", code); insert.Parameters.AddWithValue("d", FiscalSchema.SeedDate); insert.Parameters.AddWithValue("at", now); insert.Parameters.AddWithValue("json", JsonSerializer.Serialize(param, Wire.Json));
                    await insert.ExecuteNonQueryAsync(ct);
                    added++;
                }
            }
            // Nothing is reported when every seed code was already present.
            if (added > 0) additions.Add($"{added} paramètres datés ajoutés");
        }
        // Counts the series that receive a GENESIS row in this run.
        var opened = 0;
        foreach (var series in FiscalChain.Series)
        {
            // Any existing row for the series, at any seq, means the chain is already open, so the
            // series is skipped.
            await using var count = Command("SELECT count(*) FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND series=@series");
            count.Parameters.AddWithValue("series", series);
            // count(*) comes back as a bigint, so the scalar is unboxed as long.
            if ((long)(await count.ExecuteScalarAsync(ct) ?? 0L) > 0) continue;
            // Truncates to whole milliseconds in UTC, so the instant passed to the digest matches
            // the one stored. For example, 10:00:00.1234567 becomes 10:00:00.123 by removing ticks
            // % 10000.
            var at = DateTimeOffset.UtcNow; at = new DateTimeOffset(at.Ticks - at.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
            // Runs on this connection and transaction, so it sees the same locked state. It
            // returns the count of existing documents and their digest for the series, which the
            // opening row folds in.
            var (existing, existingDigest) = await FiscalReports.SeriesDigestAsync(connection, tx, tenant, site, series, at, ct);
            // Builds the GENESIS content from the series name, the existing count and the digest.
            // That content is what gets hashed below.
            var content = FiscalChain.GenesisContent(series, existing, existingDigest);
            // The opening row always has seq 0, an empty prev_hash, Guid.Empty as doc_id and no
            // NIF.
            await using var insert = Command("INSERT INTO evsaria_l0.fiscal_chain(tenant_id,site_id,series,seq,doc_id,number,at,content,prev_hash,hash,nif) VALUES(@t,@s,@series,0,@doc,@n,@at,@content,'',@hash,NULL)");
            // The hash of the first row chains from the empty string. Each later row can then
            // chain from this hash.
            insert.Parameters.AddWithValue("series", series); insert.Parameters.AddWithValue("doc", Guid.Empty); insert.Parameters.AddWithValue("n", "GENESIS"); insert.Parameters.AddWithValue("at", at); insert.Parameters.AddWithValue("content", content); insert.Parameters.AddWithValue("hash", FiscalChain.Hash(string.Empty, content));
            await insert.ExecuteNonQueryAsync(ct);
            opened++;
            // A series with no prior documents is opened without its own summary line. For
            // example, 12 existing documents produce "<label> : 12 documents existants condensés".
            if (existing > 0) additions.Add($"{FiscalChain.Label(series).Item1.ToLowerInvariant()} : {existing} documents existants condensés");
        }
        // A single line covers all newly opened series, for example "chaîne d’intégrité ouverte (2
        // séries)".
        if (opened > 0) additions.Add($"chaîne d’intégrité ouverte ({opened} séries)");
        // Committing releases every advisory lock taken above.
        await tx.CommitAsync(ct);
        // Index creation happens after the commit. A failure here leaves the committed schema,
        // parameters and GENESIS rows in place, and a rerun retries only the indexes.
        await IndexesAsync(source, ct);
        // Returns "rien à ajouter" when nothing was added. Otherwise the lines are joined with ",
        // ", for example "5 paramètres datés ajoutés, chaîne d’intégrité ouverte (3 séries)".
        return additions.Count == 0 ? "rien à ajouter" : string.Join(", ", additions);

        // Enlists the command in the install transaction and binds @t and @s to this tenant and
        // site. Callers add only the remaining parameters.
        NpgsqlCommand Command(string sql)
        {
            var command = new NpgsqlCommand(sql, connection, tx);
            command.Parameters.AddWithValue("t", tenant);
            command.Parameters.AddWithValue("s", site);
            return command;
        }

        // to_regclass returns null for a missing relation, so the query always yields true or
        // false and the cast to bool is non-null.
        async Task<bool> TableExistsAsync(string table)
        {
            await using var command = new NpgsqlCommand("SELECT to_regclass('evsaria_l0." + table + "') IS NOT NULL", connection, tx);
            return (bool)(await command.ExecuteScalarAsync(ct))!;
        }
    }
}
