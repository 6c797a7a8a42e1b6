extern alias server;
using LabAccounts = server::LabAccounts;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using server::Evsaria.Server;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Test classes that talk to the server: <c>[Collection(ServerCollection.Name)]</c>, then take
/// <see cref="ServerFixture"/> in their constructor.</summary>
[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "server";
}

/// <summary>
/// The built server (001) as its start joins it, on the local PostgreSQL stand-in. Once per test run: a fresh pair
/// of lab databases gets its schema through the server's own <c>--init-*</c> flags (in <see cref="Installation.Inits"/>
/// order, one process each, as the installer runs them); that pair then serves as the template of every server's
/// databases. <see cref="Server"/> is shared by the tests that leave accounts and licence as they are; a test that
/// changes them (passwords, setup, trial dates) starts its own with <see cref="StartServerAsync"/>. Also runs the
/// editor's stand-in (stubs/editeur.py: licence server that refuses, trial registration) on a free port.
/// PostgreSQL: EVSARIA_ADMIN_CONNECTION (superuser), else stubs/pg/start.sh is run; unreachable = every test fails.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public static readonly string Repo = FindRepo();
    public string AdminConnection { get; private set; } = "";
    public LabServer Server { get; private set; } = null!;
    /// <summary>The editor's stand-in: EVSARIA_LICENCE_URL of every server, and the file where it keeps what it receives.</summary>
    public string EditorUrl { get; private set; } = "";
    public string EditorJournal { get; private set; } = "";
    readonly string run = Directory.CreateTempSubdirectory("evsaria-tests-").FullName;
    readonly string template = "evsaria_ng_lab_l1d_draftsync_t" + Guid.NewGuid().ToString("N")[..10];
    readonly ConcurrentBag<LabServer> servers = new();
    readonly Dictionary<string, string> pgEnv = new();
    Process? editor;

    public async Task InitializeAsync()
    {
        AdminConnection = Environment.GetEnvironmentVariable("EVSARIA_ADMIN_CONNECTION") is { Length: > 0 } a ? a : StartPg();
        foreach (var k in new[] { "EVSARIA_PG_BIN" })
            if (Environment.GetEnvironmentVariable(k) is { Length: > 0 } v) pgEnv[k] = v;
        await using (var probe = new NpgsqlConnection(AdminConnection)) await probe.OpenAsync(); // unreachable: fail here
        StartEditor();
        await CreateDatabasesAsync(template, null);
        var env = DatabaseEnv(template);
        foreach (var flag in Installation.Inits)
        {
            var (code, output) = await RunServerAsync(env, TimeSpan.FromMinutes(3), flag);
            if (code != 0) throw new InvalidOperationException($"{flag} a échoué ({code}) :\n{output}");
        }
        NpgsqlConnection.ClearAllPools();
        Server = await StartServerAsync();
    }

    /// <summary>A server of its own, on copies of the freshly installed databases. <paramref name="prepare"/> runs on
    /// its main database before the start (e.g. an installation whose trial began 8 days ago).</summary>
    public async Task<LabServer> StartServerAsync(IDictionary<string, string>? env = null, Func<NpgsqlDataSource, Task>? prepare = null)
    {
        var name = "evsaria_ng_lab_l1d_draftsync_t" + Guid.NewGuid().ToString("N")[..10];
        await CreateDatabasesAsync(name, template);
        var server = new LabServer(this, name, Directory.CreateDirectory(Path.Combine(run, name)).FullName);
        servers.Add(server);
        if (prepare is not null) await using (var ds = NpgsqlDataSource.Create(server.Connection)) await prepare(ds);
        var all = new Dictionary<string, string>(DatabaseEnv(name))
        {
            ["EVSARIA_KEY_DIRECTORY"] = server.KeyDirectory,
            ["EVSARIA_PG_VERSION_TEST"] = "170000",
            ["EVSARIA_LICENCE_URL"] = EditorUrl,
            ["EVSARIA_TRIAL_PATH"] = "/essai",
        };
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) all[k] = v;
        await server.StartAsync(all);
        return server;
    }

    internal Dictionary<string, string> DatabaseEnv(string db) => new(pgEnv)
    {
        ["EVSARIA_CONNECTION"] = ConnectionTo(db),
        ["EVSARIA_DOCUMENTS_CONNECTION"] = ConnectionTo(db + "_docs"),
        ["EVSARIA_ADMIN_CONNECTION"] = AdminConnection,
    };

    internal string ConnectionTo(string db) => new NpgsqlConnectionStringBuilder(AdminConnection) { Database = db, Host = "127.0.0.1" }.ConnectionString;

    /// <summary>The built server: 001_Evsaria/bin/&lt;configuration of these tests&gt;/net10.0/Evsaria.dll.</summary>
    public static string ServerDll
    {
        get
        {
            var here = Path.GetDirectoryName(typeof(ServerFixture).Assembly.Location)!;
            var configuration = new DirectoryInfo(here).Parent!.Name;
            var dll = Path.Combine(Repo, "001_Evsaria", "bin", configuration, "net10.0", "Evsaria.dll");
            return File.Exists(dll) ? dll : throw new FileNotFoundException("Serveur non construit : dotnet build 001_Evsaria/Evsaria.csproj -c " + configuration, dll);
        }
    }

    /// <summary>Runs the built server with these arguments to its end (the --init-* flags, or a start that must stop).</summary>
    public async Task<(int Code, string Output)> RunServerAsync(IDictionary<string, string> env, TimeSpan limit, params string[] args)
    {
        using var p = Process.Start(ServerStart(env, run, args))!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(limit);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { p.Kill(true); throw new TimeoutException($"serveur {string.Join(' ', args)} : pas fini après {limit}"); }
        return (p.ExitCode, await o + await e);
    }

    /// <summary>dotnet Evsaria.dll ARGS, with none of this shell's EVSARIA_* settings (no EVSARIA_INSTALL_ROOT: it
    /// would switch off EVSARIA_PG_VERSION_TEST), only <paramref name="env"/>.</summary>
    internal static ProcessStartInfo ServerStart(IDictionary<string, string> env, string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = workDir };
        psi.ArgumentList.Add(ServerDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("EVSARIA_", StringComparison.Ordinal)).ToList()) psi.Environment.Remove(k);
        psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        psi.Environment["DOTNET_gcServer"] = "0";
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    async Task CreateDatabasesAsync(string name, string? from)
    {
        await using var c = new NpgsqlConnection(AdminConnection);
        await c.OpenAsync();
        foreach (var (db, source) in new[] { (name, from), (name + "_docs", from is null ? null : from + "_docs") })
            await new NpgsqlCommand($"CREATE DATABASE \"{db}\"" + (source is null ? "" : $" TEMPLATE \"{source}\""), c).ExecuteNonQueryAsync();
    }

    internal async Task DropDatabasesAsync(string name)
    {
        NpgsqlConnection.ClearAllPools();
        await using var c = new NpgsqlConnection(AdminConnection);
        await c.OpenAsync();
        foreach (var db in new[] { name, name + "_docs" })
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", c).ExecuteNonQueryAsync();
    }

    void StartEditor()
    {
        var port = FreePort();
        EditorJournal = Path.Combine(run, "editeur.jsonl");
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(Repo, "stubs", "editeur.py"), "--port", port.ToString(), "--journal", EditorJournal }) psi.ArgumentList.Add(a);
        psi.Environment["EVSARIA_TRIAL_PATH"] = "/essai";
        editor = Process.Start(psi)!;
        editor.OutputDataReceived += (_, _) => { }; editor.ErrorDataReceived += (_, _) => { };
        editor.BeginOutputReadLine(); editor.BeginErrorReadLine();
        EditorUrl = $"http://127.0.0.1:{port}";
        for (var i = 0; i < 100; i++)
        {
            try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { if (editor.HasExited) break; Thread.Sleep(100); }
        }
        throw new InvalidOperationException("stubs/editeur.py n’a pas démarré.");
    }

    /// <summary>What the editor's stand-in received on ROUTE (/activation, /essai), as JSON lines.</summary>
    public IReadOnlyList<JsonElement> EditorReceived(string route) => File.Exists(EditorJournal)
        ? File.ReadAllLines(EditorJournal).Select(l => JsonDocument.Parse(l).RootElement).Where(j => j.GetProperty("route").GetString() == route).ToList()
        : [];

    static string StartPg()
    {
        var psi = new ProcessStartInfo(Path.Combine(Repo, "stubs", "pg", "start.sh")) { RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        var line = output.Split('\n').FirstOrDefault(l => l.StartsWith("export EVSARIA_ADMIN_CONNECTION=", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("PostgreSQL injoignable : EVSARIA_ADMIN_CONNECTION absent et stubs/pg/start.sh en échec.");
        foreach (var l in output.Split('\n').Where(l => l.StartsWith("export EVSARIA_PG_BIN=", StringComparison.Ordinal)))
            Environment.SetEnvironmentVariable("EVSARIA_PG_BIN", l[(l.IndexOf('=') + 1)..].Trim('\''));
        return line[(line.IndexOf('=') + 1)..].Trim('\'');
    }

    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    static string FindRepo()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Evsaria.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("Evsaria.sln introuvable au-dessus de " + AppContext.BaseDirectory);
    }

    public async Task DisposeAsync()
    {
        foreach (var s in servers) await s.DisposeAsync();
        try { await DropDatabasesAsync(template); } catch (NpgsqlException) { }
        if (editor is { HasExited: false }) editor.Kill();
        editor?.Dispose();
        try { Directory.Delete(run, true); } catch (IOException) { }
    }
}

/// <summary>One running server: its databases, key folder, port, output, and HTTP clients on it.</summary>
public sealed class LabServer : IAsyncDisposable
{
    readonly ServerFixture fixture;
    readonly ConcurrentQueue<string> output = new();
    Process? process;
    public string Database { get; }
    public string KeyDirectory { get; }
    public string Connection => fixture.ConnectionTo(Database);
    public int Port { get; private set; }
    public Uri BaseAddress => new($"http://127.0.0.1:{Port}/");
    /// <summary>The environment the server was started with (to start another process on the same databases).</summary>
    public IReadOnlyDictionary<string, string> Env { get; private set; } = new Dictionary<string, string>();
    /// <summary>What the server wrote (standard output and error), for failure messages.</summary>
    public string Output => string.Join('\n', output);

    internal LabServer(ServerFixture fixture, string database, string folder)
    {
        this.fixture = fixture;
        Database = database;
        KeyDirectory = Directory.CreateDirectory(Path.Combine(folder, "cles")).FullName;
    }

    internal async Task StartAsync(Dictionary<string, string> env)
    {
        Port = ServerFixture.FreePort();
        env["EVSARIA_LOCAL_PORT"] = Port.ToString();
        Env = env;
        process = Process.Start(ServerFixture.ServerStart(env, Path.GetDirectoryName(KeyDirectory)!))!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) output.Enqueue(e.Data); };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        using var http = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(5) };
        var until = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < until)
        {
            if (process.HasExited) break;
            try { if ((await http.GetAsync("api/lab-status")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            await Task.Delay(200);
        }
        throw new InvalidOperationException($"Le serveur n’a pas répondu à api/lab-status (sortie {(process.HasExited ? process.ExitCode : "-")}) :\n{Output}");
    }

    /// <summary>A client of its own (cookies kept), not signed in, without following redirects.</summary>
    public HttpClient Client() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>GET api/csrf: the token, then sent by the client on each request as the X-CSRF header. The token is
    /// tied to the signed-in user: fetch it again after signing in or out.</summary>
    public static async Task<string> CsrfAsync(HttpClient client)
    {
        var token = (await client.GetFromJsonAsync<JsonElement>("api/csrf")).GetProperty("token").GetString()!;
        client.DefaultRequestHeaders.Remove("X-CSRF");
        client.DefaultRequestHeaders.Add("X-CSRF", token);
        return token;
    }

    /// <summary>POST api/login; the reply (200 when signed in). The client then carries the new CSRF token.</summary>
    public static async Task<Reply> LoginAsync(HttpClient client, string user, string password)
    {
        await CsrfAsync(client);
        var reply = await client.PostJson("api/login", new { username = user, password });
        if (reply.Status == HttpStatusCode.OK) await CsrfAsync(client);
        return reply;
    }

    /// <summary>A new client signed in (default password of the built-in account unless given).</summary>
    public async Task<HttpClient> SignInAsync(string user = "responsable", string? password = null)
    {
        var client = Client();
        var reply = await LoginAsync(client, user, password ?? LabAccounts.DefaultOf(user));
        Assert.True(reply.Status == HttpStatusCode.OK, $"connexion {user} : {reply}");
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        if (process is { HasExited: false }) { process.Kill(true); await process.WaitForExitAsync(); }
        process?.Dispose();
        process = null;
        await fixture.DropDatabasesAsync(Database);
    }
}

/// <summary>An answer of the API: status and JSON body (Undefined when empty or not JSON).</summary>
public sealed record Reply(HttpStatusCode Status, JsonElement Json, string Text)
{
    /// <summary>The error code of a refusal ({code, message}).</summary>
    public string? Code => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty("code", out var c) ? c.GetString() : null;
    public string? Str(string name) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
    public override string ToString() => $"{(int)Status} {Text}";
}

public static class ApiCalls
{
    public static async Task<Reply> PostJson(this HttpClient c, string path, object? body) => await Read(await c.PostAsJsonAsync(path, body));
    public static async Task<Reply> GetJson(this HttpClient c, string path) => await Read(await c.GetAsync(path));

    static async Task<Reply> Read(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        JsonElement json = default;
        try { if (text.Length > 0) json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
        return new Reply(r.StatusCode, json, text.Length > 600 ? text[..600] + "…" : text);
    }
}
