/*
 * Persists per-owner document drafts in PostgreSQL and runs their save, retire and issue
 * lifecycles. Each row keeps the full draft as JSON, plus copies of its id, version, deleted flag
 * and timestamp so that rows can be filtered and sorted. Save and retire go through Mutate, which
 * takes a per-owner transaction lock, replays or rejects a reused command id from the draft
 * command journal, and writes the draft and the journal entry in one transaction. Issuing happens
 * in steps: BeginIssueAsync reserves the draft, CompleteIssueAsync retires it once the issue
 * command exists in evsaria_l0.commands, and RejectIssueAsync releases it if that command does not
 * exist. WithIssueLockAsync can serialize these steps for a single draft.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// Server-authoritative L0 document drafts. The scoped idempotency journal is
/// storage-only and never required by the draft Wire contract.
public sealed class DraftSyncStore
{
    private readonly NpgsqlDataSource dataSource;
    /// <summary>
    /// Supplies every UpdatedAt value; it can be injected so that tests control time.
    /// </summary>
    private readonly TimeProvider clock;

    public DraftSyncStore(NpgsqlDataSource source, TimeProvider? timeProvider = null)
    {
        dataSource = source;
        clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The lab-database guard runs before any connection is opened; the schema script uses IF NOT
    /// EXISTS, so repeated calls leave existing tables alone.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        PostgresStore.RequireLabDatabase(dataSource.ConnectionString);
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var command = new NpgsqlCommand(SchemaSql, connection);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// This additive schema lives in the same private L0 schema/role as the
    /// journal. No UI role is granted direct table access.
    public const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.document_drafts (
          tenant_id uuid NOT NULL, site_id uuid NOT NULL, user_id uuid NOT NULL, id uuid NOT NULL,
          version integer NOT NULL CHECK(version>0), deleted boolean NOT NULL,
          updated_at timestamptz NOT NULL, payload jsonb NOT NULL,
          PRIMARY KEY(tenant_id,site_id,user_id,id));
        CREATE INDEX IF NOT EXISTS document_drafts_owner_updated
          ON evsaria_l0.document_drafts(tenant_id,site_id,user_id,updated_at DESC);
        CREATE TABLE IF NOT EXISTS evsaria_l0.document_draft_commands (
          tenant_id uuid NOT NULL, site_id uuid NOT NULL, user_id uuid NOT NULL, id uuid NOT NULL,
          hash text NOT NULL, result_json jsonb NOT NULL,
          PRIMARY KEY(tenant_id,site_id,user_id,id));
        """;

    /// <summary>
    /// Reads without a transaction or lock and skips retired rows; ordering by id after updated_at
    /// keeps the order stable when two drafts share a timestamp.
    /// </summary>
    public async Task<IReadOnlyList<DraftRecord>> ListAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var command = Command(connection, null, scope,
            "SELECT payload::text FROM evsaria_l0.document_drafts WHERE tenant_id=@t AND site_id=@s AND user_id=@u AND NOT deleted ORDER BY updated_at DESC,id");
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<DraftRecord>();
        while (await reader.ReadAsync(ct))
            result.Add(JsonSerializer.Deserialize<DraftRecord>(reader.GetString(0), Wire.Json)!);
        return result;
    }

    /// <summary>
    /// Unlike ListAsync, this also returns retired drafts, because Find does not filter on deleted;
    /// it returns null only when no row exists.
    /// </summary>
    public async Task<DraftRecord?> GetAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        if (id == Guid.Empty) throw InvalidId();
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        return await Find(connection, null, scope, id, ct);
    }

    public Task<DraftRecord> SaveAsync(
        Scope scope, Guid commandId, SaveDraftRequest request, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        // The normalized request replaces the caller's, so both the idempotency hash and the save
        // rules see the validated form.
        request = DraftSyncRules.Validate(request);
        return Mutate(scope, commandId, "save", request, async (connection, transaction) =>
        {
            var current = await Find(connection, transaction, scope, request.Id, ct);
            // The clock and the new Guid are read only when the command is not a replay, so a
            // replay returns the journaled record rather than new values.
            var result = DraftSyncRules.Save(current, request, clock.GetUtcNow(), Guid.NewGuid());
            await Write(connection, transaction, scope, result, ct);
            return result;
        }, ct);
    }

    public Task<DraftRecord> RetireAsync(
        Scope scope, Guid commandId, RetireDraftRequest request, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        DraftSyncRules.ValidateRetire(request);
        return Mutate(scope, commandId, "retire", request, async (connection, transaction) =>
        {
            // The version check comes before the deleted check, so retiring an already retired
            // draft at its current version returns it unchanged, while a stale version still
            // conflicts.
            var current = await Find(connection, transaction, scope, request.Id, ct) ?? throw Missing();
            if (current.Version != request.ExpectedVersion) throw VersionConflict();
            if (current.IssueCommandId is not null && !current.Deleted) throw Issuing();
            if (current.Deleted) return current;
            // The increment is checked, so a version at int.MaxValue throws OverflowException
            // rather than wrapping to a negative value that the version>0 constraint would reject.
            var result = current with
            {
                Version = checked(current.Version + 1),
                Deleted = true,
                UpdatedAt = clock.GetUtcNow()
            };
            await Write(connection, transaction, scope, result, ct);
            return result;
        }, ct);
    }

    /// Durably reserve an issue operation before any customer/document write.
    public async Task<DraftRecord> BeginIssueAsync(
        Scope scope, Guid id, int expectedVersion, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        // The retire validation is reused only to check the id and the expected version.
        DraftSyncRules.ValidateRetire(new RetireDraftRequest(id, expectedVersion));
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await Lock(connection, transaction, scope, ct);
        var current = await Find(connection, transaction, scope, id, ct) ?? throw Missing();
        if (current.Version != expectedVersion) throw VersionConflict();
        // An existing reservation is returned without a write, which makes repeated calls
        // idempotent; CompleteIssueAsync leaves the version as it is, so this also returns the
        // retired record after completion.
        if (current.IssueCommandId is not null)
        {
            await transaction.CommitAsync(ct);
            return current;
        }
        if (current.Deleted) throw Missing();
        // The version is not bumped, so the version the caller holds stays valid for
        // CompleteIssueAsync or RejectIssueAsync.
        var result = current with { IssueCommandId = Guid.NewGuid(), UpdatedAt = clock.GetUtcNow() };
        await Write(connection, transaction, scope, result, ct);
        await transaction.CommitAsync(ct);
        return result;
    }

    /// Retire a reserved draft once its issue command has been journaled.
    /// Repeating the call after success returns the retired revision.
    public async Task<DraftRecord> CompleteIssueAsync(
        Scope scope, Guid id, int expectedVersion, Guid issueCommandId,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        DraftSyncRules.ValidateRetire(new RetireDraftRequest(id, expectedVersion));
        if (issueCommandId == Guid.Empty) throw InvalidId();
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await Lock(connection, transaction, scope, ct);
        var current = await Find(connection, transaction, scope, id, ct) ?? throw Missing();
        // Both the version and the reservation id must match, so one issue operation cannot
        // complete a reservation made by another.
        if (current.Version != expectedVersion || current.IssueCommandId != issueCommandId)
            throw new RuleException("DRAFT_ISSUE_CONFLICT",
                "La validation de ce brouillon ne correspond pas à cette opération. / تأكيد هذه المسودة لا يطابق هذه العملية.", 409);
        // The lookup in evsaria_l0.commands is scoped by tenant and site only; the user parameter
        // bound by Command is not used here.
        await using (var probe = Command(connection, transaction, scope,
                         "SELECT EXISTS(SELECT 1 FROM evsaria_l0.commands WHERE tenant_id=@t AND site_id=@s AND id=@id)",
                         ("id", issueCommandId)))
        {
            if (!(bool)(await probe.ExecuteScalarAsync(ct))!)
                throw new RuleException("DRAFT_ISSUE_NOT_COMMITTED",
                    "Le document n’est pas encore enregistré. Reprendre sa validation. / الوثيقة لم تسجل بعد. استأنف تأكيدها.", 409);
        }
        // An already retired draft is returned without a write, so repeating the call after
        // success gives the same record; completion does not bump the version.
        var result = current.Deleted
            ? current
            : current with { Deleted = true, UpdatedAt = clock.GetUtcNow() };
        if (!current.Deleted)
            await Write(connection, transaction, scope, result, ct);
        await transaction.CommitAsync(ct);
        return result;
    }

    /// Run an action while holding a session-level advisory lock for one
    /// draft's issue operation.
    public async Task<T> WithIssueLockAsync<T>(
        Scope scope, Guid id, Func<Task<T>> action, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        if (id == Guid.Empty) throw InvalidId();
        // The key covers the draft id as well as its owner and uses a different prefix from Lock,
        // so this per-draft session lock and the per-owner transaction lock use separate keys.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"draft-issue/{scope.TenantId:N}/{scope.SiteId:N}/{scope.UserId:N}/{id:N}"));
        // PostgreSQL advisory keys are bigint, so only the first 8 bytes of the digest are read,
        // big-endian; a collision between two drafts only makes them wait for each other.
        var key = BinaryPrimitives.ReadInt64BigEndian(digest.AsSpan(0, 8));
        // This connection exists only to hold the session lock while the action runs; the action
        // receives no connection, and the store calls it makes open their own.
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        var locked = false;
        try
        {
            await using var lockCommand = new NpgsqlCommand("SELECT pg_advisory_lock(@key)", connection);
            lockCommand.Parameters.AddWithValue("key", key);
            // If acquiring the lock fails or is cancelled, the server may still have granted it,
            // so the pool is cleared to keep that physical connection from being reused.
            try { await lockCommand.ExecuteNonQueryAsync(ct); }
            catch { NpgsqlConnection.ClearPool(connection); throw; }
            locked = true;
            // The action is awaited inside the try, so the unlock runs after it finishes or
            // throws.
            return await action();
        }
        finally
        {
            if (locked)
            {
                // Never attempt to unlock on a request token that may be
                // already cancelled. If the attempt cannot be completed,
                // ClearPool destroys this lock-bearing physical connection.
                try
                {
                    await using var unlock = new NpgsqlCommand("SELECT pg_advisory_unlock(@key)", connection);
                    // A short timeout bounds the unlock, because it runs with
                    // CancellationToken.None.
                    unlock.CommandTimeout = 5;
                    unlock.Parameters.AddWithValue("key", key);
                    await unlock.ExecuteNonQueryAsync(CancellationToken.None);
                }
                catch { NpgsqlConnection.ClearPool(connection); }
            }
        }
    }


    /// Release a matching in-progress reservation when its issue command was
    /// never journaled. If the command is present, do not change the reservation.
    public async Task<DraftRecord> RejectIssueAsync(
        Scope scope, Guid id, int expectedVersion, Guid issueCommandId,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        DraftSyncRules.ValidateRetire(new RetireDraftRequest(id, expectedVersion));
        if (issueCommandId == Guid.Empty) throw InvalidId();
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await Lock(connection, transaction, scope, ct);
        var current = await Find(connection, transaction, scope, id, ct) ?? throw Missing();
        // Unlike CompleteIssueAsync, a retired draft counts as a conflict here, because a
        // completed issue must never be released.
        if (current.Deleted || current.Version != expectedVersion || current.IssueCommandId != issueCommandId)
            throw new RuleException("DRAFT_ISSUE_CONFLICT",
                "La validation de ce brouillon ne correspond pas à cette opération. / تأكيد هذه المسودة لا يطابق هذه العملية.", 409);
        await using (var probe = Command(connection, transaction, scope,
                         "SELECT EXISTS(SELECT 1 FROM evsaria_l0.commands WHERE tenant_id=@t AND site_id=@s AND id=@id)",
                         ("id", issueCommandId)))
        {
            // A journaled command means the document was issued; releasing the reservation then
            // would let the draft be issued or retired a second time.
            if ((bool)(await probe.ExecuteScalarAsync(ct))!)
                throw new RuleException("DRAFT_ALREADY_ISSUED",
                    "Cette opération a déjà abouti. Reprendre la validation pour retrouver le document. / هذه العملية تمت من قبل. استأنف التأكيد لاسترجاع الوثيقة.", 409);
        }
        // Bumping the version makes clients that hold the reserved version refresh, and clearing
        // the reservation allows RetireAsync and BeginIssueAsync again.
        var result = current with
        {
            Version = checked(current.Version + 1),
            IssueCommandId = null,
            UpdatedAt = clock.GetUtcNow()
        };
        await Write(connection, transaction, scope, result, ct);
        await transaction.CommitAsync(ct);
        return result;
    }

    private async Task<DraftRecord> Mutate<T>(
        Scope scope, Guid commandId, string kind, T request,
        Func<NpgsqlConnection, NpgsqlTransaction, Task<DraftRecord>> action,
        CancellationToken ct)
    {
        // The hash covers the operation kind as well as the request, so reusing one command id for
        // a save and then a retire gives different hashes and raises IDEMPOTENCY_CONFLICT.
        if (commandId == Guid.Empty) throw InvalidId();
        var canonical = DraftSyncRules.Canonical(JsonSerializer.SerializeToElement(
            new { kind, request }, Wire.Json));
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        // The owner lock is taken before the journal is read, so two concurrent calls with the
        // same command id are serialized and the second one finds the first one's journal row.
        await Lock(connection, transaction, scope, ct);
        await using (var existing = Command(connection, transaction, scope,
                         "SELECT hash,result_json::text FROM evsaria_l0.document_draft_commands WHERE tenant_id=@t AND site_id=@s AND user_id=@u AND id=@id",
                         ("id", commandId)))
        {
            await using var reader = await existing.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                if (reader.GetString(0) != requestHash)
                    throw new RuleException("IDEMPOTENCY_CONFLICT",
                        "Cette opération a déjà été utilisée avec un autre contenu. / هذه العملية استعملت من قبل بمحتوى آخر.", 409);
                var replay = JsonSerializer.Deserialize<DraftRecord>(reader.GetString(1), Wire.Json)!;
                // The reader must be closed before the commit can run on the same connection.
                await reader.DisposeAsync();
                // A replay commits the read-only transaction only to release the advisory lock.
                await transaction.CommitAsync(ct);
                return replay;
            }
        }

        // If the action throws, the transaction is disposed without a commit and rolls back, so no
        // journal row is left and a retry with the same command id runs the action again.
        var result = await action(connection, transaction);
        // The journal row is written in the same transaction as the draft, so both are committed
        // or neither is.
        await using (var journal = Command(connection, transaction, scope,
            "INSERT INTO evsaria_l0.document_draft_commands VALUES(@t,@s,@u,@id,@hash,CAST(@json AS jsonb))",
            ("id", commandId), ("hash", requestHash),
            ("json", JsonSerializer.Serialize(result, Wire.Json))))
        {
            await journal.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
        return result;
    }

    /// Exclusive per owner key for the current transaction.
    private static async Task Lock(
        NpgsqlConnection connection, NpgsqlTransaction transaction, Scope scope,
        CancellationToken ct)
    {
        // pg_advisory_xact_lock is released when the transaction commits or rolls back; the key is
        // derived as in WithIssueLockAsync, but from the owner alone.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"document-drafts/{scope.TenantId:N}/{scope.SiteId:N}/{scope.UserId:N}"));
        await using var command = new NpgsqlCommand(
            "SELECT pg_advisory_xact_lock(@key)", connection, transaction);
        command.Parameters.AddWithValue("key", BinaryPrimitives.ReadInt64BigEndian(digest.AsSpan(0, 8)));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The transaction may be null for plain reads; no row yields null, and retired rows are still
    /// returned.
    /// </summary>
    private static async Task<DraftRecord?> Find(
        NpgsqlConnection connection, NpgsqlTransaction? transaction, Scope scope,
        Guid id, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, scope,
            "SELECT payload::text FROM evsaria_l0.document_drafts WHERE tenant_id=@t AND site_id=@s AND user_id=@u AND id=@id",
            ("id", id));
        return await command.ExecuteScalarAsync(ct) is string json
            ? JsonSerializer.Deserialize<DraftRecord>(json, Wire.Json) : null;
    }

    /// <summary>
    /// Upserts on the owner and id key; the plain columns mirror fields of the serialized payload
    /// so that the owner index and the deleted filter work without reading the JSON.
    /// </summary>
    private static async Task Write(
        NpgsqlConnection connection, NpgsqlTransaction transaction, Scope scope,
        DraftRecord record, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, scope,
            """
            INSERT INTO evsaria_l0.document_drafts VALUES(@t,@s,@u,@id,@version,@deleted,@at,CAST(@json AS jsonb))
            ON CONFLICT(tenant_id,site_id,user_id,id) DO UPDATE SET version=EXCLUDED.version,deleted=EXCLUDED.deleted,updated_at=EXCLUDED.updated_at,payload=EXCLUDED.payload
            """,
            ("id", record.Id), ("version", record.Version), ("deleted", record.Deleted),
            ("at", record.UpdatedAt), ("json", JsonSerializer.Serialize(record, Wire.Json)));
        await command.ExecuteNonQueryAsync(ct);
    }

    private static NpgsqlCommand Command(
        NpgsqlConnection connection, NpgsqlTransaction? transaction, Scope scope,
        string sql, params (string Name, object? Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("t", scope.TenantId);
        command.Parameters.AddWithValue("s", scope.SiteId);
        command.Parameters.AddWithValue("u", scope.UserId);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value!);
        return command;
    }

    /// <summary>
    /// Error factories: an empty id gives 422, a missing draft gives 404, and a stale version or an
    /// in-progress issue gives 409.
    /// </summary>
    private static RuleException InvalidId() => new("INVALID_DOCUMENT_DRAFT",
        "L’identifiant du brouillon ou de l’opération est invalide. / معرف المسودة أو العملية غير صالح.", 422);
    private static RuleException Missing() => new("DOCUMENT_DRAFT_NOT_FOUND",
        "Ce brouillon n’est plus disponible pour ce compte. / هذه المسودة لم تعد متاحة لهذا الحساب.", 404);
    private static RuleException VersionConflict() => new("DRAFT_VERSION_CONFLICT",
        "Ce brouillon a changé sur un autre poste. Actualiser avant de poursuivre. / تغيرت هذه المسودة على جهاز آخر. حدّث الصفحة قبل المتابعة.", 409);
    private static RuleException Issuing() => new("DRAFT_ISSUING",
        "Ce brouillon est en cours de validation. Reprendre sa validation avant de le supprimer. / هذه المسودة قيد التأكيد. استأنف تأكيدها قبل حذفها.", 409);
}
