using System.Collections.Concurrent;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// One open company (<i>dossier</i>): its own database and its own document database, both on
/// the same server. Everything an operation touches resolves through one of these — never
/// through a global connection string.
/// </summary>
public sealed class Dossier(
    int number, string connection, string documentConnection,
    NpgsqlDataSource source, NpgsqlDataSource documents,
    PostgresStore store, DraftSyncStore draftSync, DocumentStore docs)
{
    public int Number { get; } = number;
    public string Connection { get; } = connection;
    public string DocumentConnection { get; } = documentConnection;
    public NpgsqlDataSource Source { get; } = source;
    public NpgsqlDataSource Documents { get; } = documents;
    public PostgresStore Store { get; } = store;
    public DraftSyncStore DraftSync { get; } = draftSync;
    public DocumentStore Docs { get; } = docs;
}

/// <summary>
/// Maps each dossier number to an open store.
///
/// Dossier 1 is the Connection the server was started with. Any other dossier lives in a
/// DIFFERENT DATABASE ON THE SAME SERVER, so isolation is physical at the database level and a
/// bug in one company cannot reach another.
///
/// Dossiers are opened on demand. The number is bound to the current request, so two people can
/// work in two different dossiers at once.
/// </summary>
public sealed class DossierHub : IAsyncDisposable
{
    /// <summary>
    /// Dossier numbers run from 1 to this bound; Get refuses any number outside it before a
    /// database name is ever built from it.
    /// </summary>
    public const int MaxNumber = 9999;

    /// <summary>
    /// Database name for a dossier. _d0002, _d0003… — never silently a master name, so a backup
    /// script or a human can always tell which company a database holds.
    /// </summary>
    public static string DatabaseName(string masterDatabase, int number) =>
        number == 1 ? masterDatabase : $"{masterDatabase}_d{number:0000}";

    /// <summary>
    /// Builds the connection string for a dossier from the master's. Dossier 7 on master "lab"
    /// becomes database "lab_d0007", or "lab_d0007_docs" for its documents; dossier 1 keeps "lab"
    /// and "lab_docs".
    /// </summary>
    public static string ConnectionFor(string masterConnection, int number, bool documents = false)
    {
        var b = new NpgsqlConnectionStringBuilder(masterConnection);
        string name = DatabaseName(b.Database, number);
        b.Database = documents ? name + "_docs" : name;
        // Keep the pool small for every dossier other than the master.
        if (number != 1)
        {
            // Min keeps a master pool already below 4 as it is, and caps a larger one at 4.
            b.MaxPoolSize = Math.Min(b.MaxPoolSize, 4);
            b.ConnectionIdleLifetime = 60;
        }
        return b.ConnectionString;
    }

    public Dossier Master { get; }

    /// <summary>When true, a session that has not chosen a dossier may not run operations.</summary>
    public bool Strict { get; set; }

    /// <summary>
    /// The Lazy makes two requests racing on a new number share one Open call; without it, GetOrAdd
    /// could run the factory twice and leave an extra pair of data sources behind.
    /// </summary>
    private readonly ConcurrentDictionary<int, Lazy<Dossier>> opened = new();
    /// <summary>
    /// Every data source Open creates, kept for DisposeAsync. Those of the master dossier are never
    /// added here.
    /// </summary>
    private readonly List<NpgsqlDataSource> owned = new();

    public DossierHub(Dossier master)
    {
        Master = master;
        // Seeded with the already-open master, so dossier 1 never goes through Open.
        opened[1] = new Lazy<Dossier>(master);
    }

    /// <summary>Refused unless chosen.</summary>
    public Dossier Current
    {
        get
        {
            // Raw == 0 means the request has not chosen a dossier. When Strict is off, Current
            // falls back to whatever DossierContext.Current yields.
            if (Strict && DossierContext.Raw == 0)
                throw new RuleException("DOSSIER_REQUIRED", "Choisissez d’abord le dossier (l’entreprise) à ouvrir. / اختر أولا الملف (المؤسسة) الذي تريد فتحه.", 409);
            return Get(DossierContext.Current);
        }
    }

    public Dossier Get(int number)
    {
        if (number is < 1 or > MaxNumber)
            throw new RuleException("DOSSIER_UNKNOWN", "Dossier inconnu. / ملف غير معروف.", 404);

        // If Open throws, that Lazy is taken out of the map, so a later call for the same number
        // tries Open again.
        var lazy = opened.GetOrAdd(number, n => new Lazy<Dossier>(() => Open(n)));
        try { return lazy.Value; }
        catch
        {
            opened.TryRemove(new KeyValuePair<int, Lazy<Dossier>>(number, lazy));
            throw;
        }
    }

    public IEnumerable<int> Opened => opened.Keys.OrderBy(n => n);

    private Dossier Open(int number)
    {
        string conn = ConnectionFor(Master.Connection, number);
        string docConn = ConnectionFor(Master.Connection, number, documents: true);

        // A company database must have the LAB schema before any row lands in it.
        PostgresStore.RequireLabDatabase(conn);

        var src = NpgsqlDataSource.Create(conn);
        var docSrc = NpgsqlDataSource.Create(docConn);
        // The lock is needed because several dossiers can be opened at once on different threads.
        lock (owned) { owned.Add(src); owned.Add(docSrc); }

        var store = new PostgresStore(src);
        var docs = new DocumentStore(docSrc, new Commerce(store, DemoClock.Instance, null), DemoClock.Instance, null);
        return new Dossier(number, conn, docConn, src, docSrc, store, new DraftSyncStore(src, null), docs);
    }

    /// <summary>
    /// Called after a whole-database restore: every physical connection to the old file must be
    /// dropped so the next one sees the RESTORED database, not the pre-restore one.
    /// </summary>
    public void ClearPools(int number)
    {
        // A dossier that was never opened has no pooled connections, so there is nothing to clear.
        if (opened.TryGetValue(number, out var l) && l.IsValueCreated)
        {
            l.Value.Source.Clear();
            l.Value.Documents.Clear();
        }
    }

    public async ValueTask DisposeAsync()
    {
        NpgsqlDataSource[] all;
        // The list is copied and emptied under the lock, then disposed outside it, so no await
        // runs while the lock is held.
        lock (owned) { all = owned.ToArray(); owned.Clear(); }
        foreach (var s in all) await s.DisposeAsync();
    }
}

/// <summary>
/// The IStore the whole application layer holds. Every operation is resolved, at the moment it
/// begins, against the dossier the current request is bound to — so the same <see cref="Commerce"/>
/// instance persists correctly for two dossiers open at the same time.
/// </summary>
public sealed class RoutingStore(DossierHub hub) : IStore
{
    public Task<IUnitOfWork> BeginReadAsync(Scope scope, CancellationToken ct = default) =>
        hub.Current.Store.BeginReadAsync(scope, ct);
    public Task<IUnitOfWork> BeginAsync(Scope scope, CancellationToken ct = default) =>
        hub.Current.Store.BeginAsync(scope, ct);
}
