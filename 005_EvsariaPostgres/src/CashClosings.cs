/*
 * Records, reopens and lists daily cash-register closings (Z) for one tenant and site in
 * PostgreSQL. CloseAsync works inside one transaction: it checks that the closings table exists,
 * applies the shop's manager-only Z policy, takes a per-shop advisory lock, replays an earlier
 * request with the same id, refuses a day that is already closed, and then numbers and inserts the
 * closing. ReopenAsync takes the same lock, row-locks the closing, checks its version and status,
 * and appends a Reopen event. ListAsync reads one year of closings, newest first. Every query is
 * scoped by the tenant and site parameters that Sql binds.
 */
using Evsaria.Core;
using Npgsql;
using System.Text.Json;

namespace Evsaria.Postgres;

/// <summary>
/// Clôtures journalières de caisse (historique non effaçable). Le verrou et l'insert sont dans
/// la même transaction : impossible de double-clôturer un jour.
/// </summary>
public static class CashClosings
{
    /// <summary>
    /// First key of the two-key advisory lock. The second key hashes tenant plus site, so each shop
    /// gets its own lock under this key.
    /// </summary>
    private const int LockNamespace = 406100001;

    /// <summary>
    /// Idempotent on request.Id. A repeat with the same id and day returns the stored closing
    /// unchanged. The same id with another day is a 409 conflict.
    /// </summary>
    public static async Task<CashClosing> CloseAsync(NpgsqlDataSource source, Scope scope, CloseCashDay request, TimeProvider clock, CancellationToken ct)
    {
        scope.Demand(Permission.ReportsRead);
        if (request is null || request.Id == Guid.Empty) throw new RuleException("INVALID_REQUEST", "Clôture invalide. / الإقفال غير صالح.", 422);
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Observation", 300);
        var now = clock.GetUtcNow();
        // Only a strictly later day is refused, so the current cash day, as computed by
        // CashDayRules.Day, can be closed.
        if (request.Day > CashDayRules.Day(now))
        {
            throw new RuleException("FUTURE_DAY", "On ne clôture pas une journée à venir. / لا يمكن إقفال يوم لم يأت بعد.", 422);
        }

        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

        // Migration DDL : absente → le serveur n'a jamais été (re)démarré depuis le déploiement du code.
        await using (var probe = Sql("SELECT to_regclass('evsaria_l0.cash_closings') IS NOT NULL", connection, tx, scope))
        {
            // to_regclass yields null for a missing table, so the probe is false and the caller
            // gets a 409 telling them to install, not an SQL error.
            if (!(bool)(await probe.ExecuteScalarAsync(ct))!)
            {
                throw new RuleException("CASH_REGISTER_NOT_INSTALLED",
                    "Clôture de caisse non installée : lancer le serveur une fois avec --init-cash-register après sauvegarde. / إقفال الصندوق غير مثبت: شغّل الخادم مرة واحدة مع --init-cash-register بعد النسخ الاحتياطي.", 409);
            }
        }

        // Politique de caisse historique : avec Z réservé au responsable, le contrôle serveur fait foi
        // aussi pour les anciens clients Web. Aucun réglage ne change sans caisse.settings existant.
        bool hasTradeDocs;
        await using (var probe = Sql("SELECT to_regclass('evsaria_l0.trade_docs') IS NOT NULL", connection, tx, scope)) { hasTradeDocs = (bool)(await probe.ExecuteScalarAsync(ct))!; }
        // Callers holding SalesManage always skip the policy, and so does every caller when
        // trade_docs does not exist.
        if (hasTradeDocs && !scope.Can(Permission.SalesManage))
        {
            // The zSeller setting is read under both the data and Data key casings. Only the
            // literal text false blocks the close, so a missing setting leaves Z open to
            // ReportsRead holders.
            await using var policy = Sql("SELECT EXISTS(SELECT 1 FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='caisse.settings' AND COALESCE(payload->'data'->'v'->>'zSeller',payload->'Data'->'v'->>'zSeller')='false')", connection, tx, scope);
            if ((bool)(await policy.ExecuteScalarAsync(ct))!)
            {
                throw new RuleException("Z_MANAGER_ONLY", "Dans cette boutique, la clôture de caisse (Z) est réservée au responsable (Réglages › Caisses des postes). / في هذا المحل، إقفال الصندوق (Z) مخصص للمسؤول (الإعدادات › صناديق الأجهزة).", 403);
            }
        }

        // Sérialiser les clôtures de la boutique dans la transaction.
        await using (var lockCommand = Sql($"SELECT pg_advisory_xact_lock({LockNamespace},hashtext(@t::text||@s::text))", connection, tx, scope)) { await lockCommand.ExecuteNonQueryAsync(ct); }
        // The advisory lock above is held until commit or rollback, so concurrent closes for one
        // shop queue here. Under ReadCommitted each statement sees rows committed by the request
        // that went first.
        await using (var duplicate = Sql(
                   "SELECT payload::text FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND id=@id", connection, tx, scope))
        {
            duplicate.Parameters.AddWithValue("id", request.Id);
            // This replay runs before the day-closed check so that a retried request returns its
            // result instead of failing with DAY_ALREADY_CLOSED.
            if (await duplicate.ExecuteScalarAsync(ct) is string priorJson)
            {
                var prior = JsonSerializer.Deserialize<CashClosing>(priorJson, Wire.Json)!;
                if (prior.Day != request.Day)
                {
                    throw new RuleException("IDEMPOTENCY_CONFLICT", "Cette clôture a déjà été enregistrée pour une autre journée. / هذا الإقفال مسجل من قبل ليوم آخر.", 409);
                }

                return prior;
            }
        }

        // Only rows with status Closed count. A reopened day can therefore be closed again under a
        // new id.
        await using (var existing = Sql(
                   "SELECT number FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND day=@d AND status='Closed'", connection, tx, scope))
        {
            existing.Parameters.AddWithValue("d", request.Day);
            if (await existing.ExecuteScalarAsync(ct) is string number)
            {
                throw new RuleException("DAY_ALREADY_CLOSED", $"Cette journée est déjà clôturée ({number}). / هذا اليوم مقفل من قبل ({number}).", 409);
            }
        }

        CashSummaryResult summary = await CashSummary.ReadAsync(connection, tx, scope, request.Day, ct);
        // Variances come from the day summary compared against the float and counted amounts, all
        // in minor units.
        var (cashVariance, cardVariance) = CashDayRules.Count(summary, request.FloatMinor, request.CountedMinor);
        long sequence;
        // Reopened rows are counted too, so numbers are never reused within a year. For example,
        // two earlier closings matching the year pattern give sequence 3. The shop lock keeps two
        // closes from reading the same count.
        await using (var count = Sql("SELECT count(*) FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND number LIKE @p", connection, tx, scope))
        {
            count.Parameters.AddWithValue("p", $"Z-{request.Day.Year}-%");
            sequence = (long)(await count.ExecuteScalarAsync(ct))! + 1;
        }

        // The summary is stored with its Closing cleared. The record starts at version 1 with a
        // single Close event in its history.
        var closing = new CashClosing(request.Id, CashDayRules.Number(request.Day.Year, sequence), request.Day, "Closed", now, scope.UserId,
            request.FloatMinor, request.CountedMinor, cashVariance, cardVariance, note, summary with { Closing = null },
            Version: 1, History: [new HrEvent("Close", scope.UserId, now, note)]);
        await using (var insert = Sql(
                   "INSERT INTO evsaria_l0.cash_closings(tenant_id,site_id,id,number,day,status,closed_at,version,payload) VALUES(@t,@s,@id,@n,@d,'Closed',@at,1,CAST(@json AS jsonb))",
                   connection, tx, scope))
        {
            insert.Parameters.AddWithValue("id", closing.Id);
            insert.Parameters.AddWithValue("n", closing.Number);
            insert.Parameters.AddWithValue("d", closing.Day);
            insert.Parameters.AddWithValue("at", now);
            // The payload holds the whole record and every read deserializes from it. The separate
            // columns serve filtering and ordering.
            insert.Parameters.AddWithValue("json", JsonSerializer.Serialize(closing, Wire.Json));
            await insert.ExecuteNonQueryAsync(ct);
        }

        // Commit also releases the transaction-scoped advisory lock.
        await tx.CommitAsync(ct);
        return closing;
    }

    /// <summary>Rouvre une clôture pour correction, avec chaîne d'événements immuable et motif obligatoire.</summary>
    public static async Task<CashClosing> ReopenAsync(NpgsqlDataSource source, Scope scope, ReopenCashDay request, TimeProvider clock, CancellationToken ct)
    {
        // Reopening needs SalesManage, which is stricter than closing, and a reason of at most 240
        // characters.
        scope.Demand(Permission.SalesManage);
        string reason = Rules.Text(request?.Reason, "Motif de réouverture", 240);
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);

        await using (var lockCommand = Sql($"SELECT pg_advisory_xact_lock({LockNamespace},hashtext(@t::text||@s::text))", connection, tx, scope)) { await lockCommand.ExecuteNonQueryAsync(ct); }
        CashClosing prior;
        await using (var read = Sql(
                   "SELECT payload::text FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE", connection, tx, scope))
        {
            read.Parameters.AddWithValue("id", request.Id);
            // FOR UPDATE locks the row for the rest of the transaction. An id that is unknown for
            // this tenant and site gives 404.
            if (await read.ExecuteScalarAsync(ct) is not string json)
            {
                throw new RuleException("NOT_FOUND", "Clôture introuvable. / الإقفال غير موجود.", 404);
            }

            prior = JsonSerializer.Deserialize<CashClosing>(json, Wire.Json)!;
        }

        // Optimistic check against the version the client last saw. For example, after one reopen
        // the row is at version 2, so a second request still sending 1 gets 409.
        if (prior.Version != request.ExpectedVersion)
        {
            throw new RuleException("VERSION_CONFLICT", "La clôture a changé. Rechargez la page. / تغير الإقفال. أعد تحميل الصفحة.", 409);
        }

        // The only transition here is Closed to Reopened. Nothing in this class turns a reopened
        // closing back to Closed.
        if (prior.Status != "Closed")
        {
            throw new RuleException("CLOSING_TRANSITION", "Cette clôture a déjà été rouverte. / أعيد فتح هذا الإقفال من قبل.", 409);
        }

        var now = clock.GetUtcNow();
        // Earlier history events are copied unchanged and the Reopen event is appended at the end.
        var next = prior with
        {
            Status = "Reopened",
            Version = prior.Version + 1,
            History = [.. prior.History, new HrEvent("Reopen", scope.UserId, now, reason)],
        };
        await using (var update = Sql(
                   "UPDATE evsaria_l0.cash_closings SET status='Reopened',version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id", connection, tx, scope))
        {
            update.Parameters.AddWithValue("id", next.Id);
            update.Parameters.AddWithValue("v", next.Version);
            update.Parameters.AddWithValue("json", JsonSerializer.Serialize(next, Wire.Json));
            await update.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
        return next;
    }

    /// <summary>
    /// Runs without a transaction or lock and needs only ReportsRead.
    /// </summary>
    public static async Task<IReadOnlyList<CashClosing>> ListAsync(NpgsqlDataSource source, Scope scope, int year, CancellationToken ct)
    {
        scope.Demand(Permission.ReportsRead);
        await using var connection = await source.OpenConnectionAsync(ct);
        await using (var probe = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.cash_closings') IS NOT NULL", connection))
        {
            // A missing table means nothing was ever closed, so the result is an empty list rather
            // than an error.
            if (!(bool)(await probe.ExecuteScalarAsync(ct))!) return [];
        }

        // Rows are ordered by day, newest first. Within the same day, the latest closed_at comes
        // first, so a reclosing appears before the reopened closing it follows.
        await using var command = new NpgsqlCommand("SELECT payload::text FROM evsaria_l0.cash_closings WHERE tenant_id=@t AND site_id=@s AND extract(year FROM day)=@y ORDER BY day DESC,closed_at DESC", connection);
        command.Parameters.AddWithValue("t", scope.TenantId); command.Parameters.AddWithValue("s", scope.SiteId); command.Parameters.AddWithValue("y", year);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<CashClosing>();
        while (await reader.ReadAsync(ct)) { result.Add(JsonSerializer.Deserialize<CashClosing>(reader.GetString(0), Wire.Json)!); }

        return result;
    }

    private static NpgsqlCommand Sql(string sql, NpgsqlConnection connection, NpgsqlTransaction tx, Scope scope)
    {
        var command = new NpgsqlCommand(sql, connection, tx);
        command.Parameters.AddWithValue("t", scope.TenantId);
        command.Parameters.AddWithValue("s", scope.SiteId);
        return command;
    }
}
