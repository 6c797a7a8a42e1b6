extern alias server;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Evsaria.Core;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A stand-in of stubs/ (python3 script) on a free loopback port, stopped at the end of the test.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public StandIn(string script, IDictionary<string, string>? env, params string[] args)
    {
        Port = ServerFixture.FreePort();
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(ServerFixture.Repo, "stubs", script));
        foreach (var a in new[] { "--port", Port.ToString() }.Concat(args)) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) { if (process.HasExited) break; Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"stubs/{script} n’a pas démarré.");
    }

    public void Dispose()
    {
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        process.Dispose();
    }
}

static class Wait
{
    /// <summary>Polls until the condition holds (at most <paramref name="seconds"/>); the last value.</summary>
    public static async Task<T> ForAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var v = await read();
            if (done(v) || DateTime.UtcNow > until) return v;
            await Task.Delay(250);
        }
    }

    /// <summary>POST with a Content-Length, as a browser sends it (PostJson streams the body chunked).</summary>
    public static async Task<Reply> PostSized(this HttpClient c, string path, object body)
    {
        var r = await c.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var text = await r.Content.ReadAsStringAsync();
        JsonElement json = default;
        try { if (text.Length > 0) json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
        return new Reply(r.StatusCode, json, text);
    }

    public static string Temp(string name) => Directory.CreateTempSubdirectory("evsaria-service-" + name + "-").FullName;
}

/// <summary>Job 22: backups (view, settings, schedule, run now, closing copy, restore, old databases).</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceBackupTests(ServerFixture fx)
{
    [Fact]
    public async Task Backup_run_restore_and_drop_the_set_aside_database()
    {
        var dir = Wait.Temp("sauvegardes");
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = dir,
            ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
        });
        var seller = await server.SignInAsync("vendeur");
        Assert.Equal("FORBIDDEN", (await seller.GetJson("api/backups/actions")).Code);
        var m = await server.SignInAsync();
        var view = await m.GetJson("api/backups/actions");
        Assert.True(view.Json.GetProperty("available").GetBoolean(), view.ToString());
        Assert.Equal("integree", view.Str("mode"));

        // Settings and schedule.
        Assert.Equal("INVALID_TIME", (await m.PostJson("api/backups/reglages", new { heure = "25:00" })).Code);
        Assert.Equal("INVALID_KEEP", (await m.PostJson("api/backups/reglages", new { garder = 0 })).Code);
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/backups/reglages", new { garder = 5 })).Status);
        Assert.Equal(HttpStatusCode.OK, (await m.PostSized("api/backups/schedule", new { heure = "07:30" })).Status);
        view = await m.GetJson("api/backups/actions");
        Assert.Equal(("True", "07:30", "5"), (view.Str("scheduled"), view.Str("scheduleTime"), view.Str("keep")));
        Assert.NotNull(view.Str("nextRun"));

        // Run now, then the copy is listed once the job ends.
        var started = await m.PostJson("api/backups/run", null);
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        view = await Wait.ForAsync(() => m.GetJson("api/backups/actions"), v => v.Json.GetProperty("copies").GetArrayLength() > 0 && v.Json.GetProperty("job").GetProperty("running").GetBoolean() == false);
        Assert.True(view.Json.GetProperty("copies").GetArrayLength() == 1, view.ToString() + "\n" + server.Output);
        var copy = view.Json.GetProperty("copies")[0];
        Assert.Equal("Manuelle", copy.GetProperty("kind").GetString());
        var copyName = copy.GetProperty("name").GetString()!;

        // A product made after the copy is gone once the copy is restored.
        var id = Guid.NewGuid();
        var made = await m.PostJson("api/create-product", new { commandId = id, request = new NewProduct(id, "SAV-1", "Après la copie", "pièce", false, 1000, 500, 0, 0, []) });
        Assert.True(made.Status == HttpStatusCode.OK, made.ToString());
        Assert.Equal("CONFIRM_RESTORE", (await m.PostJson("api/backups/restore", new { copy = copyName, confirm = "oui" })).Code);
        Assert.Equal("UNKNOWN_COPY", (await m.PostJson("api/backups/restore", new { copy = "manuelle-19990101-000000", confirm = "RESTAURER" })).Code);
        var restore = await m.PostJson("api/backups/restore", new { copy = copyName, confirm = "RESTAURER" });
        Assert.True(restore.Status == HttpStatusCode.OK, restore.ToString());
        view = await Wait.ForAsync(async () => { try { return await m.GetJson("api/backups/actions"); } catch (HttpRequestException) { return new Reply(0, default, ""); } },
            v => v.Status == HttpStatusCode.OK && v.Json.GetProperty("job").GetProperty("running").GetBoolean() == false, 120);
        Assert.True(view.Status == HttpStatusCode.OK && view.Json.GetProperty("job").GetProperty("exitCode").GetInt32() == 0, view.ToString() + "\n" + server.Output);
        m = await server.SignInAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await m.GetAsync($"api/product/{id}")).StatusCode);

        // The database that was live before the restore stays aside until dropped with the confirmation word.
        var old = view.Json.GetProperty("oldDatabases");
        Assert.True(old.GetArrayLength() >= 1, view.ToString());
        var name = old[0].GetProperty("name").GetString()!;
        Assert.Equal("CONFIRM_DROP", (await m.PostJson("api/backups/anciennes-bases", new { name, confirm = "non" })).Code);
        var dropped = await m.PostJson("api/backups/anciennes-bases", new { name, confirm = "SUPPRIMER" });
        Assert.True(dropped.Status == HttpStatusCode.OK, dropped.ToString());
        view = await m.GetJson("api/backups/actions");
        Assert.DoesNotContain(view.Json.GetProperty("oldDatabases").EnumerateArray(), o => o.GetProperty("name").GetString() == name);
    }

    /// <summary>The poste's close: GET api/csrf then POST api/backups/fermeture without a session (MainWindow).</summary>
    [Fact]
    public async Task Closing_backup_of_the_poste_runs_once_per_half_hour()
    {
        var dir = Wait.Temp("fermeture");
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = dir,
            ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
        });
        async Task<Reply> CloseAsync()
        {
            var poste = server.Client();
            await LabServer.CsrfAsync(poste);
            return await poste.PostJson("api/backups/fermeture", new { });
        }
        var first = await CloseAsync();
        Assert.True(first.Str("fait") == "True", first.ToString());
        Assert.Equal("lancee", first.Str("message"));
        var m = await server.SignInAsync();
        var view = await Wait.ForAsync(() => m.GetJson("api/backups/actions"), v => v.Json.GetProperty("copies").GetArrayLength() > 0, 60);
        Assert.Equal("À la fermeture", view.Json.GetProperty("copies")[0].GetProperty("kind").GetString());
        var again = await CloseAsync();
        Assert.Equal(("False", "recente"), (again.Str("fait"), again.Str("message")));
        // Switched off in the settings: the poste's request is declined.
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/backups/reglages", new { fermeture = false })).Status);
        Assert.Equal("desactivee", (await CloseAsync()).Str("message"));
    }
}
