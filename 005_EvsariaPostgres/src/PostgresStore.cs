/*
 * Opens PostgreSQL units of work for the application, restricted to a local lab database.
 * RequireLabDatabase checks the connection string before either InitializeLabAsync or
 * EnsureReadyAsync touches the database. InitializeLabAsync creates the schema from an embedded
 * script, or falls back to EnsureReadyAsync when the schema already exists. BeginReadAsync and
 * BeginAsync each open a connection and transaction and pass them to PgUnit.
 */
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

public sealed class PostgresStore : IStore
{
    private readonly NpgsqlDataSource source;
    /// <summary>
    /// EnsureReadyAsync requires schema_version to hold exactly one row, and that row must equal
    /// this value.
    /// </summary>
    public const int SchemaVersion = 23;
    public PostgresStore(NpgsqlDataSource source) => this.source = source;

    public static void RequireLabDatabase(string connectionString)
    {
        var b = new NpgsqlConnectionStringBuilder(connectionString);
        // A name such as evsaria_ng_lab_l1d_draftsync_a1 passes. A name with an upper-case suffix,
        // or with a trailing underscore and nothing after it, is rejected.
        if (!Regex.IsMatch(b.Database ?? "", @"\Aevsaria_ng_lab_l1d_draftsync(?:_[a-z0-9]+)*\z")) throw new InvalidOperationException("Utiliser une base distincte nommée evsaria_ng_lab_... avec des données fictives uniquement.");
        var host = b.Host;
        // The host is compared as an exact string, so a null host or any other spelling of the
        // loopback address throws.
        if (host is not ("localhost" or "127.0.0.1" or "::1")) throw new InvalidOperationException("Ce laboratoire n’accepte qu’un PostgreSQL local. Aucun accès à une base distante n’est autorisé.");
    }

    public async Task EnsureReadyAsync(CancellationToken ct = default)
    {
        RequireLabDatabase(source.ConnectionString);
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var exists = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.schema_version')::text", connection);
        // to_regclass returns NULL when the table is missing, and the scalar is then not a string.
        if (await exists.ExecuteScalarAsync(ct) is not string) throw new InvalidOperationException("Schéma absent. Initialiser une base de laboratoire neuve avec --init-lab.");
        await using var version = new NpgsqlCommand("SELECT version FROM evsaria_l0.schema_version ORDER BY version", connection);
        await using var reader = await version.ExecuteReaderAsync(ct);
        // Rejects zero rows, a different first value, or a second row. For example, rows 22 and 23
        // fail on the first value.
        if (!await reader.ReadAsync(ct) || reader.GetInt32(0) != PostgresStore.SchemaVersion || await reader.ReadAsync(ct)) throw new InvalidOperationException("Version du laboratoire incompatible. Conserver la base précédente et créer une nouvelle base pour L1-D ; aucune migration implicite.");
    }

    public async Task InitializeLabAsync(CancellationToken ct = default)
    {
        RequireLabDatabase(source.ConnectionString);
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // The lock is taken before the namespace check, so two concurrent initializations run in
        // turn. The second one finds the schema and only validates it. The same key is used by
        // several InstallAsync methods.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, transaction)) await gate.ExecuteNonQueryAsync(ct);
        await using var exists = new NpgsqlCommand("SELECT to_regnamespace('evsaria_l0')::text", connection, transaction);
        var scalar = await exists.ExecuteScalarAsync(ct);
        if (scalar is string)
        {
            // Rolling back releases the advisory lock before EnsureReadyAsync opens its own
            // connection. An existing schema is validated, never re-applied.
            await transaction.RollbackAsync(ct);
            await EnsureReadyAsync(ct);
            return;
        }
        var resource = typeof(PostgresStore).Assembly.GetManifestResourceStream("Evsaria.Postgres.Schema.sql")
            ?? throw new InvalidOperationException("Schéma embarqué introuvable.");
        await using var stream = resource;
        using var reader = new StreamReader(stream);
        var sql = await reader.ReadToEndAsync(ct);
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        // The whole embedded script runs inside the transaction, so a failure anywhere leaves no
        // partial schema behind.
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Read units use RepeatableRead, so every query sees one snapshot. PostgreSQL accepts SET
    /// TRANSACTION only before the transaction's first query, so it must run first. The connection
    /// is disposed only if opening the transaction or setting it read-only fails.
    /// </summary>
    public async Task<IUnitOfWork> BeginReadAsync(Scope scope, CancellationToken ct = default)
    {
        var connection = await source.OpenConnectionAsync(ct);
        try
        {
            var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            await using var readOnly = new NpgsqlCommand("SET TRANSACTION READ ONLY", connection, transaction);
            await readOnly.ExecuteNonQueryAsync(ct);
            return new PgUnit(connection, transaction, scope);
        }
        catch { await connection.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Write units use ReadCommitted, so each statement sees data committed before it began.
    /// </summary>
    public async Task<IUnitOfWork> BeginAsync(Scope scope, CancellationToken ct = default)
    {
        var connection = await source.OpenConnectionAsync(ct);
        try
        {
            var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            return new PgUnit(connection, transaction, scope);
        }
        catch { await connection.DisposeAsync(); throw; }
    }
}
