/*
 * Integration tests that start the server with environment variables chosen per job, drive its
 * HTTP routes through signed-in clients, and check backups, remote access, LAN HTTPS with UDP
 * discovery, the scan relay, the takeover from the old app, the poste's anonymous calls, updates
 * and e-mail. StandIn launches a python3 script from stubs/ on a free loopback port and returns
 * only once that port accepts TCP connections. Tests that need such a script create it before the
 * server, because the server's environment carries the script's URL or port. Wait polls a read
 * until a condition holds or a deadline passes, posts a body with a Content-Length, and creates
 * temp folders. Most tests start their own server and dispose it at the end; the scan relay test
 * and the anonymous-route test use the shared fx.Server.
 */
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
    /// <summary>
    /// The child python3 process, owned by this object and killed with its whole tree in Dispose.
    /// </summary>
    readonly Process process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public StandIn(string script, IDictionary<string, string>? env, params string[] args)
    {
        // The port is chosen before the start so it can be passed as --port; the script must
        // listen on exactly this port for the readiness probe below to succeed.
        Port = ServerFixture.FreePort();
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(ServerFixture.Repo, "stubs", script));
        // --port comes first, then the caller's arguments in order; for example new
        // StandIn("smtp.py", null, "--dossier", box) runs python3 <repo>/stubs/smtp.py --port N
        // --dossier box.
        foreach (var a in new[] { "--port", Port.ToString() }.Concat(args)) psi.ArgumentList.Add(a);
        // A null env leaves the inherited environment as it is; the given entries add to it or
        // override it.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        process = Process.Start(psi)!;
        // Empty handlers with asynchronous reads keep draining the redirected stdout and stderr,
        // so the child is not held up by unread output; the text itself is dropped.
        process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        // Readiness probe of up to 100 attempts, 100 ms apart, so about ten seconds plus
        // connection time. It returns from the constructor as soon as a loopback connect succeeds.
        for (var i = 0; i < 100; i++)
        {
            // The connection only tests that the port is listening; using closes it at once.
            try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) { if (process.HasExited) break; Thread.Sleep(100); }
        }
        // Reached when the script exited before it listened, or when all 100 attempts were
        // refused.
        throw new InvalidOperationException($"stubs/{script} n’a pas démarré.");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and WaitForExit lets it finish exiting before
        // the handle is released.
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        process.Dispose();
    }
}

/// <summary>
/// Helpers shared by the service tests: polling, a POST with a sized body, and temp folders.
/// </summary>
static class Wait
{
    /// <summary>Polls until the condition holds (at most <paramref name="seconds"/>); the last value.</summary>
    public static async Task<T> ForAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 60)
    {
        // The deadline is computed once, in UTC, before the first read.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var v = await read();
            // The read runs at least once, and the last value is returned even when the deadline
            // passes without done holding. Callers therefore assert on it and print it on failure.
            // With seconds = 10 this gives about 40 reads, 250 ms apart, plus the time the reads
            // take.
            if (done(v) || DateTime.UtcNow > until) return v;
            await Task.Delay(250);
        }
    }

    /// <summary>POST with a Content-Length, as a browser sends it (PostJson streams the body chunked).</summary>
    public static async Task<Reply> PostSized(this HttpClient c, string path, object body)
    {
        // StringContent has a known length, so the request goes out with a Content-Length header
        // rather than a chunked body.
        var r = await c.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var text = await r.Content.ReadAsStringAsync();
        JsonElement json = default;
        // An empty or non-JSON body leaves json at its default (Undefined kind); the Reply still
        // carries the status and the raw text.
        try { if (text.Length > 0) json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
        return new Reply(r.StatusCode, json, text);
    }

    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp path, prefixed
    /// evsaria-service-&lt;name&gt;-; this code does not delete it.
    /// </summary>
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
        // Built-in backup mode writes to this test's own temp folder. EVSARIA_PG_BIN is passed
        // through from the test environment and is empty when unset.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = dir,
            ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
        });
        var seller = await server.SignInAsync("vendeur");
        // The seller account must be refused the backup view with the FORBIDDEN code before the
        // manager signs in.
        Assert.Equal("FORBIDDEN", (await seller.GetJson("api/backups/actions")).Code);
        var m = await server.SignInAsync();
        var view = await m.GetJson("api/backups/actions");
        Assert.True(view.Json.GetProperty("available").GetBoolean(), view.ToString());
        Assert.Equal("integree", view.Str("mode"));

        // Settings; the schedule comes last, as a time already passed today starts an automatic copy at once.
        Assert.Equal("INVALID_TIME", (await m.PostJson("api/backups/reglages", new { heure = "25:00" })).Code);
        // A keep count of 0 is rejected; 5 is accepted and shows up later as keep "5" in the
        // scheduled view.
        Assert.Equal("INVALID_KEEP", (await m.PostJson("api/backups/reglages", new { garder = 0 })).Code);
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/backups/reglages", new { garder = 5 })).Status);

        // Run now, then the copy is listed once the job ends.
        var started = await m.PostJson("api/backups/run", null);
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        // The wait needs both a listed copy and job.running false, so the copy is checked only
        // after the job reports its end.
        view = await Wait.ForAsync(() => m.GetJson("api/backups/actions"), v => v.Json.GetProperty("copies").GetArrayLength() > 0 && v.Json.GetProperty("job").GetProperty("running").GetBoolean() == false);
        // Exactly one copy is expected; the server's output is appended to the failure message.
        Assert.True(view.Json.GetProperty("copies").GetArrayLength() == 1, view.ToString() + "\n" + server.Output);
        var copy = view.Json.GetProperty("copies")[0];
        Assert.Equal("Manuelle", copy.GetProperty("kind").GetString());
        var copyName = copy.GetProperty("name").GetString()!;

        // A product made after the copy is gone once the copy is restored.
        var id = Guid.NewGuid();
        // This product is created after the copy. Its id is looked up after the restore to show
        // that the data went back to the copy's state.
        var made = await m.PostJson("api/create-product", new { commandId = id, request = new NewProduct(id, "SAV-1", "Après la copie", "pièce", false, 1000, 500, 0, 0, []) });
        Assert.True(made.Status == HttpStatusCode.OK, made.ToString());
        // A wrong confirmation word gives CONFIRM_RESTORE, and a copy name that is not listed
        // gives UNKNOWN_COPY; only the next call, with the exact word, starts the restore.
        Assert.Equal("CONFIRM_RESTORE", (await m.PostJson("api/backups/restore", new { copy = copyName, confirm = "oui" })).Code);
        Assert.Equal("UNKNOWN_COPY", (await m.PostJson("api/backups/restore", new { copy = "manuelle-19990101-000000", confirm = "RESTAURER" })).Code);
        var restore = await m.PostJson("api/backups/restore", new { copy = copyName, confirm = "RESTAURER" });
        Assert.True(restore.Status == HttpStatusCode.OK, restore.ToString());
        // The restore signs everyone out: sign in again until the job reports its end.
        view = await Wait.ForAsync(async () => { try { return await (await server.SignInAsync()).GetJson("api/backups/actions"); } catch (Exception e) { return new Reply(0, default, e.Message); } },
            v => v.Status == HttpStatusCode.OK && v.Json.GetProperty("job").GetProperty("running").GetBoolean() == false, 120);
        // The poll above signs in afresh on every round and turns any exception into a Reply with
        // status 0, so it keeps going while the server is busy restoring, for up to 120 seconds.
        // An exitCode of 0 shows that the restore job succeeded.
        Assert.True(view.Status == HttpStatusCode.OK && view.Json.GetProperty("job").GetProperty("exitCode").GetInt32() == 0, view.ToString() + "\n" + server.Output);
        // A new session is needed because the restore signed everyone out.
        m = await server.SignInAsync();
        // A 404 for the product created after the copy shows that the restore brought the database
        // back to the copied state.
        Assert.Equal(HttpStatusCode.NotFound, (await m.GetAsync($"api/product/{id}")).StatusCode);

        // The database that was live before the restore stays aside until dropped with the confirmation word.
        var old = view.Json.GetProperty("oldDatabases");
        // At least one set-aside database is expected; the first one listed is the one dropped.
        Assert.True(old.GetArrayLength() >= 1, view.ToString());
        var name = old[0].GetProperty("name").GetString()!;
        // The drop, like the restore, needs the exact confirmation word; "non" gives CONFIRM_DROP.
        Assert.Equal("CONFIRM_DROP", (await m.PostJson("api/backups/anciennes-bases", new { name, confirm = "non" })).Code);
        var dropped = await m.PostJson("api/backups/anciennes-bases", new { name, confirm = "SUPPRIMER" });
        Assert.True(dropped.Status == HttpStatusCode.OK, dropped.ToString());
        view = await m.GetJson("api/backups/actions");
        Assert.DoesNotContain(view.Json.GetProperty("oldDatabases").EnumerateArray(), o => o.GetProperty("name").GetString() == name);

        // The schedule is sent last, as explained above, and through PostSized, so this route gets
        // a body with a Content-Length.
        Assert.Equal(HttpStatusCode.OK, (await m.PostSized("api/backups/schedule", new { heure = "07:30" })).Status);
        view = await m.GetJson("api/backups/actions");
        // Str returns text, so the boolean compares as "True" and the number as "5"; the tuple
        // checks all three fields in one assertion.
        Assert.Equal(("True", "07:30", "5"), (view.Str("scheduled"), view.Str("scheduleTime"), view.Str("keep")));
        Assert.NotNull(view.Str("nextRun"));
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
        // Each call uses a new client with no session. It fetches the CSRF token first, then posts
        // an empty JSON object, as the poste does when it closes.
        async Task<Reply> CloseAsync()
        {
            var poste = server.Client();
            await LabServer.CsrfAsync(poste);
            return await poste.PostJson("api/backups/fermeture", new { });
        }
        var first = await CloseAsync();
        // The first close starts a copy: fait is True and the message is lancee.
        Assert.True(first.Str("fait") == "True", first.ToString());
        Assert.Equal("lancee", first.Str("message"));
        var m = await server.SignInAsync();
        // The copy appears asynchronously, so the test polls until it is listed and then checks
        // its kind.
        var view = await Wait.ForAsync(() => m.GetJson("api/backups/actions"), v => v.Json.GetProperty("copies").GetArrayLength() > 0, 60);
        Assert.Equal("À la fermeture", view.Json.GetProperty("copies")[0].GetProperty("kind").GetString());
        // A second close right after the first one is declined with fait False and the message
        // recente.
        var again = await CloseAsync();
        Assert.Equal(("False", "recente"), (again.Str("fait"), again.Str("message")));
        // Switched off in the settings: the poste's request is declined.
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/backups/reglages", new { fermeture = false })).Status);
        Assert.Equal("desactivee", (await CloseAsync()).Str("message"));
    }
}

/// <summary>Job 26: remote access through the registration service and tunnel stand-ins.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceRemoteAccessTests(ServerFixture fx)
{
    [Fact]
    public async Task Automatic_remote_access_opens_the_tunnel_keeps_the_till_actions_local_and_closes()
    {
        // A temp folder for the tunnel registry that the registration script writes and the tunnel
        // executable reads through EVSARIA_STUB_TUNNELS; the test reads it later to find the edge
        // port.
        var dir = Wait.Temp("distant");
        var registry = Path.Combine(dir, "tunnels.json");
        // A free port handed to both the registration script and the server as the remote port.
        var remotePort = ServerFixture.FreePort();
        using var service = new StandIn("acces-distant.py", null, "--registre", registry, "--service-port", remotePort.ToString());
        // The server gets the remote port, the script's /inscription URL, the tunnel executable
        // under stubs, and the registry path.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_REMOTE_PORT"] = remotePort.ToString(), ["EVSARIA_REMOTE_SERVICE"] = service.Url + "/inscription",
            ["EVSARIA_CLOUDFLARED"] = Path.Combine(ServerFixture.Repo, "stubs", "cloudflared", "cloudflared"), ["EVSARIA_STUB_TUNNELS"] = registry,
        });
        var m = await server.SignInAsync();
        // Remote access starts inactive on a fresh server.
        Assert.Equal("False", (await m.GetJson("api/acces-distant")).Str("active"));
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).PostJson("api/acces-distant/auto", new { nom = "Boutique" })).Code);
        // Activation is refused with REMOTE_DEFAULT_PASSWORD while the manager still uses the
        // default password; it succeeds once the password has been changed on the next line.
        Assert.Equal("REMOTE_DEFAULT_PASSWORD", (await m.PostJson("api/acces-distant/auto", new { nom = "Boutique Tassili" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/me/password", new { current = "1234", next = "Gerant-2026" })).Status);
        var on = await m.PostJson("api/acces-distant/auto", new { nom = "Boutique Tassili" });
        Assert.True(on.Status == HttpStatusCode.OK, on.ToString());
        // The public URL is built from the shop name: "Boutique Tassili" becomes the lowercase,
        // hyphenated label boutique-tassili under the access domain.
        Assert.Equal("https://boutique-tassili.acces.evsaria.localhost/", on.Str("url"));
        // The tunnel connects asynchronously, so the state is polled for up to 30 seconds until it
        // reads connecte.
        var view = await Wait.ForAsync(() => m.GetJson("api/acces-distant"), v => v.Str("state") == "connecte", 30);
        Assert.True(view.Str("state") == "connecte", view + "\n" + server.Output);

        // Through the tunnel's edge: the server answers, marked remote; till-only actions are refused.
        var edge = JsonDocument.Parse(File.ReadAllText(registry)).RootElement.EnumerateObject().Single().Value.GetProperty("edge").GetInt32();
        // Single requires exactly one registry entry; its edge value is the port the tunnel
        // listens on. The far client has its own cookie container, so its session is separate from
        // the manager's local one.
        using var far = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri($"http://127.0.0.1:{edge}/") };
        Assert.Equal(HttpStatusCode.OK, (await LabServer.LoginAsync(far, "responsable", "Gerant-2026")).Status);
        // Requests that come through the edge are flagged demandeDistante True.
        Assert.Equal("True", (await far.GetJson("api/acces-distant")).Str("demandeDistante"));
        // Running a backup from the remote side is refused with REMOTE_FORBIDDEN, which keeps
        // till-only actions local.
        Assert.Equal("REMOTE_FORBIDDEN", (await far.PostJson("api/backups/run", null)).Code);

        // After deactivation, the state reads desactive and the remote session that was signed in
        // gets 401 on api/me.
        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/acces-distant/desactiver", null)).Status);
        view = await m.GetJson("api/acces-distant");
        Assert.Equal(("False", "desactive"), (view.Str("active"), view.Str("state")));
        Assert.Equal(HttpStatusCode.Unauthorized, (await far.GetAsync("api/me")).StatusCode);
    }
}

/// <summary>Job 27: LAN mode over HTTPS with the office authority, its certificate, and the UDP discovery reply.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceLanTests(ServerFixture fx)
{
    [Fact]
    public async Task Lan_mode_serves_https_under_the_authority_that_discovery_announces()
    {
        var certs = server::Evsaria.Server.LanNetwork.Certificates(Wait.Temp("certificats"), "127.0.0.1,caisse-1");
        var lanPort = ServerFixture.FreePort();
        // LAN mode binds to loopback on a free port with that PFX, announces caisse-1, and turns
        // discovery on.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_LAN_MODE"] = "1", ["EVSARIA_BIND_ADDRESS"] = "127.0.0.1", ["EVSARIA_PORT"] = lanPort.ToString(),
            ["EVSARIA_HTTPS_CERT_PATH"] = certs.ServerPfx, ["EVSARIA_HTTPS_CERT_PASSWORD"] = certs.Password,
            ["EVSARIA_LAN_NAMES"] = "caisse-1", ["EVSARIA_DISCOVERY"] = "1",
        });
        var m = await server.SignInAsync();
        var lan = (await m.GetJson("api/network")).Json.GetProperty("lan");
        // The network view reports LAN enabled on the chosen port with caisse-1 as its first name.
        Assert.Equal((true, lanPort, "caisse-1"), (lan.GetProperty("enabled").GetBoolean(), lan.GetProperty("port").GetInt32(), lan.GetProperty("names")[0].GetString()));
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).GetJson("api/network")).Code);

        // The authority certificate to install on the postes, then HTTPS on the LAN port chains to it.
        var cer = await server.Client().GetByteArrayAsync("certificat-evsaria.cer");
        // The downloadable .cer must match the generated authority file byte for byte.
        Assert.Equal(File.ReadAllBytes(certs.Authority), cer);
        using var authority = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(cer);
        // Validation that trusts only the downloaded authority as a root, with no revocation
        // check. A null certificate fails, and any chain that does not end at that authority fails
        // too.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                chain.ChainPolicy.TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(authority);
                chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                return cert is not null && chain.Build(cert);
            },
        };
        // The request succeeds only if the LAN port's HTTPS certificate chains to the authority.
        using (var https = new HttpClient(handler))
            Assert.Equal(HttpStatusCode.OK, (await https.GetAsync($"https://127.0.0.1:{lanPort}/api/lab-status")).StatusCode);

        // Discovery (UDP 5165, loopback): the fields the poste's ServerFinder reads (service, ca, server, port).
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The reply stays Undefined until a datagram parses as JSON; the loop condition tests
        // this.
        JsonElement reply = default;
        // Up to 20 probes are sent, each waiting 500 ms for an answer, and the loop stops at the
        // first parsed reply; UDP gives no delivery guarantee, so the probe is resent.
        for (var i = 0; i < 20 && reply.ValueKind == JsonValueKind.Undefined; i++)
        {
            await udp.SendAsync(Encoding.ASCII.GetBytes("EVSARIA-NG?"), new IPEndPoint(IPAddress.Loopback, 5165));
            // The token cancels the receive after 500 ms; the cancellation is swallowed so the
            // next round sends again.
            try { reply = JsonDocument.Parse((await udp.ReceiveAsync(new CancellationTokenSource(500).Token)).Buffer).RootElement; }
            catch (OperationCanceledException) { }
        }
        // If no reply ever arrived, GetProperty on the Undefined element throws, and the test
        // fails here.
        Assert.Equal("Evsaria NG", reply.GetProperty("service").GetString());
        Assert.Equal(lanPort, reply.GetProperty("port").GetInt32());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("server").GetString()));
        // The ca field is the base64 of the same authority bytes, and the fingerprint is its
        // SHA-256 in uppercase hex, the form Convert.ToHexString produces.
        Assert.Equal(cer, Convert.FromBase64String(reply.GetProperty("ca").GetString()!));
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cer)), reply.GetProperty("fingerprint").GetString());
    }
}

/// <summary>Job 28: a phone sends a scanned code to the till's channel, which reads and acknowledges it.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceScanRelayTests(ServerFixture fx)
{
    [Fact]
    public async Task Phone_code_reaches_the_listening_till_and_the_phone_gets_its_acknowledgement()
    {
        // The till and the phone sign in with the same seller account; a different account is
        // tried below.
        var till = await fx.Server.SignInAsync("vendeur");
        var phone = await fx.Server.SignInAsync("vendeur");
        // A fresh id of "caisse-" plus the first 12 hex digits of a new GUID, so each run gets a
        // channel of its own.
        var id = "caisse-" + Guid.NewGuid().ToString("N")[..12];
        // The id "court" is rejected with INVALID_REQUEST.
        Assert.Equal("INVALID_REQUEST", (await till.GetJson("api/scan-relay/listen?id=court&label=x")).Code);
        // Not awaited: this listen call stays pending until a scan arrives, and the phone acts
        // meanwhile.
        var listen = till.GetJson($"api/scan-relay/listen?id={id}&label=Caisse%201&after=0");
        // The phone polls the target list for up to 10 seconds until the listening channel appears
        // with its decoded label.
        var targets = await Wait.ForAsync(() => phone.GetJson("api/scan-relay/targets"),
            t => t.Json.GetProperty("targets").EnumerateArray().Any(x => x.GetProperty("id").GetString() == id), 10);
        Assert.Contains(targets.Json.GetProperty("targets").EnumerateArray(), x => x.GetProperty("id").GetString() == id && x.GetProperty("label").GetString() == "Caisse 1");
        // Another account may not take over this till's channel.
        Assert.Equal("RELAY_TAKEN", (await (await fx.Server.SignInAsync()).GetJson($"api/scan-relay/listen?id={id}&label=x")).Code);

        // Also not awaited: the send completes only after the till acknowledges the scan.
        var send = phone.PostJson("api/scan-relay/send", new { id, code = "6130000000017", readId = "lecture-1" });
        var got = await listen;
        // The first entry of channels.scans carries the code and the seq that the acknowledgement
        // must echo.
        var scan = got.Json.GetProperty("channels").GetProperty("scans")[0];
        Assert.Equal("6130000000017", scan.GetProperty("code").GetString());
        // The acknowledgement returns the seq with a label and priceMinor; the phone's reply then
        // shows them as label and price.
        Assert.Equal("True", (await till.PostJson("api/scan-relay/ack", new { id, seq = scan.GetProperty("seq").GetInt64(), ok = true, label = "Huile 1 L", priceMinor = 35000, message = (string?)null })).Str("ok"));
        var sent = await send;
        Assert.Equal(("True", "True", "Huile 1 L", "35000"), (sent.Str("ok"), sent.Str("read"), sent.Str("label"), sent.Str("price")));
        // Once the channel is closed, a send to the same id gives RELAY_NOT_FOUND.
        Assert.Equal(HttpStatusCode.OK, (await till.PostJson("api/scan-relay/close", new { id })).Status);
        Assert.Equal("RELAY_NOT_FOUND", (await phone.PostJson("api/scan-relay/send", new { id, code = "1" })).Code);
    }
}

/// <summary>Job 29: takeover from the old app, found by the search and read by the exporter stand-in.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceRepriseTests(ServerFixture fx)
{
    [Fact]
    public async Task Old_app_folder_is_found_previewed_then_taken_over()
    {
        // The old-app folder under stubs serves as the search root for the takeover.
        var old = Path.Combine(ServerFixture.Repo, "stubs", "ancien");
        // The exporter executable under stubs, the search root, and a temp work folder.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_REPRISE_EXPORTER"] = Path.Combine(ServerFixture.Repo, "stubs", "exportateur-windev", "ExportEvsariaNG.exe"),
            ["EVSARIA_REPRISE_RECHERCHE"] = old, ["EVSARIA_REPRISE_TRAVAIL"] = Wait.Temp("reprise"),
        });
        var m = await server.SignInAsync();
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).GetJson("api/reprise")).Code);
        var found = await m.GetJson("api/reprise");
        Assert.Equal("True", found.Str("disponible"));
        // The first folder found must be the search root itself.
        var folder = found.Json.GetProperty("dossiers")[0].GetProperty("chemin").GetString()!;
        Assert.Equal(old, folder);
        // A folder that the search did not find, here the temp path, is refused with
        // REPRISE_FOLDER.
        Assert.Equal("REPRISE_FOLDER", (await m.PostJson("api/reprise", new { dossier = Path.GetTempPath() })).Code);

        // The trial run (essai=true) reports essai True and applied False, and the search
        // afterwards finds no item whose JSON contains HUI-1L.
        var trial = await m.PostJson("api/reprise?essai=true", new { dossier = folder });
        Assert.True(trial.Status == HttpStatusCode.OK, trial.ToString());
        Assert.Equal(("True", "False"), (trial.Str("essai"), trial.Str("applied")));
        // Only results whose JSON text contains the code count, so an empty array or unrelated
        // hits both pass.
        Assert.Empty((await m.GetJson("api/search?q=HUI-1L")).Json.EnumerateArray().Where(x => x.ToString().Contains("HUI-1L")));
        // The real run must report applied True, after which a product named Huile 1 L can be
        // found.
        var done = await m.PostJson("api/reprise", new { dossier = folder });
        Assert.True(done.Status == HttpStatusCode.OK && done.Str("applied") == "True", done.ToString());
        Assert.Contains("Huile 1 L", (await m.GetJson("api/search?q=Huile")).Text);
        // An absent enCours field counts as False through ??.
        Assert.Equal("False", (await m.GetJson("api/reprise/progression")).Str("enCours") ?? "False");
    }
}

/// <summary>Jobs 31, 32 and the poste's calls: incidents, updates and the anonymous routes the poste uses.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServicePosteCallsTests(ServerFixture fx)
{
    [Fact]
    public async Task Poste_reports_an_incident_that_the_manager_reads_and_can_switch_off()
    {
        // A separate server, and a client without a session.
        await using var server = await fx.StartServerAsync();
        var poste = server.Client();   // no session: as IncidentsPoste sends from the till
        // The body is serialized once and reused for the accepted post and the wrong media type.
        var json = JsonSerializer.Serialize(new { code = "IMPRIMANTE", lieu = "ticket", message = "Papier absent (vu 2 fois)", post = "Windows 10 · Evsaria 1.0" });
        var sentIncident = await poste.PostAsync("incidents/poste", new StringContent(json, Encoding.UTF8, "application/json"));
        // 204 is expected; the failure message gives the status and the body.
        Assert.True(sentIncident.StatusCode == HttpStatusCode.NoContent, sentIncident.StatusCode + " " + await sentIncident.Content.ReadAsStringAsync());
        // The same JSON sent as text/plain gives 415, and a truncated JSON body gives 400.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await poste.PostAsync("incidents/poste", new StringContent(json, Encoding.UTF8, "text/plain"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await poste.PostAsync("incidents/poste", new StringContent("{", Encoding.UTF8, "application/json"))).StatusCode);

        var m = await server.SignInAsync();
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).GetJson("api/incidents")).Code);
        var list = await m.GetJson("api/incidents");
        Assert.Equal("True", list.Str("actif"));
        // Single requires exactly one IMPRIMANTE incident, recorded with type poste and the sent
        // lieu.
        var incident = list.Json.GetProperty("incidents").EnumerateArray().Single(i => i.GetProperty("code").GetString() == "IMPRIMANTE");
        Assert.Equal(("poste", "ticket"), (incident.GetProperty("type").GetString(), incident.GetProperty("lieu").GetString()));
        // The user's own report from the management app is recorded too.
        Assert.Equal(HttpStatusCode.NoContent, (await m.PostAsJsonAsync("api/incidents", new { texte = "Écran figé", telephone = "0550", ecran = "caisse", langue = "fr" })).StatusCode);
        Assert.Contains((await m.GetJson("api/incidents")).Json.GetProperty("incidents").EnumerateArray(), i => i.GetProperty("message").GetString() == "Écran figé");
        // Switching reports off returns actif False, and the list shows the same state.
        Assert.Equal("False", (await m.PostJson("api/incidents/reglage", new { actif = false })).Str("actif"));
        Assert.Equal("False", (await m.GetJson("api/incidents")).Str("actif"));
    }

    [Fact]
    public async Task Update_feed_status_and_the_postes_update_files()
    {
        // A temp feed folder holding a VERSION file and a three-byte installer, served by
        // flux-maj.py.
        var feedDir = Wait.Temp("flux-maj");
        File.WriteAllText(Path.Combine(feedDir, "VERSION"), "0.38.0");
        File.WriteAllBytes(Path.Combine(feedDir, "EvsariaNG-0.38.0.exe"), [1, 2, 3]);
        using var feed = new StandIn("flux-maj.py", null, "--dossier", feedDir);
        // The server's feed URL points to manifest.json on that script.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string> { ["EVSARIA_UPDATE_FEED"] = feed.Url + "/manifest.json" });
        var m = await server.SignInAsync();
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).GetJson("api/mises-a-jour")).Code);
        var check = await m.PostJson("api/mises-a-jour/verifier", null);
        Assert.True(check.Str("disponible") == "True" && check.Str("derniere") == "0.38.0", check.ToString());
        // A feed URL on another host is rejected with UPDATE_FEED.
        Assert.Equal("UPDATE_FEED", (await m.PostJson("api/mises-a-jour/source", new { url = "http://exemple.com/manifest.json" })).Code);
        // VERSION is rewritten to the server's own current version, so the next check reports no
        // update.
        File.WriteAllText(Path.Combine(feedDir, "VERSION"), server::Evsaria.Server.Updater.CurrentVersion);
        Assert.Equal("False", (await m.PostJson("api/mises-a-jour/verifier", null)).Str("disponible"));

        // The poste's calls, without a session: state, offer and installer (MiseAJour, MiseAJourServeur).
        var poste = server.Client();
        var state = await poste.GetJson("mises-a-jour/etat");
        Assert.Equal(server::Evsaria.Server.Updater.CurrentVersion, state.Str("version"));
        // The Updater built on the default installation root gives the folder where the poste's
        // offer lives; this is not a temp folder, so an existing poste.json is saved in keep and
        // put back in finally.
        var folder = new server::Evsaria.Server.Updater(server::Evsaria.Server.Installation.DefaultRoot).Folder;
        var offer = Path.Combine(folder, "poste.json");
        var keep = File.Exists(offer) ? File.ReadAllText(offer) : null;
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "EvsariaPoste-9.9.exe"), [7, 8, 9]);
            // The offer names the executable written above and its size of 3; the sha256 value is
            // not checked here.
            File.WriteAllText(offer, """{"version":"9.9.0.0","nom":"EvsariaPoste-9.9.exe","taille":3,"sha256":"x"}""");
            var o = await poste.GetJson("mises-a-jour/poste.json");
            Assert.Equal(("9.9.0.0", "EvsariaPoste-9.9.exe", "3"), (o.Str("version"), o.Str("nom"), o.Str("taille")));
            // The installer route must return exactly the three bytes on disk.
            Assert.Equal(new byte[] { 7, 8, 9 }, await poste.GetByteArrayAsync("mises-a-jour/poste.exe"));
        }
        finally
        {
            // Restores or deletes the offer and always deletes the test executable.
            if (keep is null) File.Delete(offer); else File.WriteAllText(offer, keep);
            File.Delete(Path.Combine(folder, "EvsariaPoste-9.9.exe"));
        }
        // After the cleanup, the installer route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await poste.GetAsync("mises-a-jour/poste.exe")).StatusCode);
    }

    [Fact]
    public async Task Anonymous_routes_the_poste_calls_answer_as_it_expects()
    {
        // Uses the shared server rather than starting one.
        var poste = fx.Server.Client();
        var status = await poste.GetJson("api/lab-status");
        Assert.Equal(("True", "server-lab"), (status.Str("ok"), status.Str("engine")));
        // CsrfAsync must return a non-empty token for a client without a session.
        Assert.False(string.IsNullOrEmpty(await LabServer.CsrfAsync(poste)));
        // Without the token a write is refused; the customer display page is served from the server's web root or not at all.
        Assert.Equal("CSRF", (await fx.Server.Client().PostJson("api/backups/fermeture", new { })).Code);
        var display = await poste.GetAsync("pos/afficheur.html");
        // Either answer is accepted, since the page exists only when the web root provides it.
        Assert.True(display.StatusCode is HttpStatusCode.OK or HttpStatusCode.NotFound, display.StatusCode.ToString());
    }
}

/// <summary>Job 33: e-mail settings, test message and sending a document, received by the SMTP stand-in.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceMailTests(ServerFixture fx)
{
    [Fact]
    public async Task Mail_settings_test_and_document_reach_the_smtp_server()
    {
        // The mailbox folder where smtp.py writes the received .eml files.
        var box = Wait.Temp("courriels");
        using var smtp = new StandIn("smtp.py", null, "--dossier", box);
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        // Sending a test before any settings gives MAIL_NOT_CONFIGURED; every mail command is
        // wrapped with a new commandId and a request object.
        Assert.Equal("MAIL_NOT_CONFIGURED", (await m.PostJson("api/email/test", new { commandId = Guid.NewGuid(), request = new { to = "gerant@exemple.dz" } })).Code);
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).PostJson("api/email/reglages", new { commandId = Guid.NewGuid(), request = new { host = "127.0.0.1" } })).Code);
        // A from value that is not an address is rejected with MAIL_FROM.
        Assert.Equal("MAIL_FROM", (await m.PostJson("api/email/reglages", new { commandId = Guid.NewGuid(), request = new { host = "127.0.0.1", port = smtp.Port, ssl = false, from = "pas une adresse" } })).Code);
        var saved = await m.PostJson("api/email/reglages", new { commandId = Guid.NewGuid(), request = new { host = "127.0.0.1", port = smtp.Port, ssl = false, user = "boutique", password = "secret", from = "boutique@exemple.dz", fromName = "Boutique" } });
        // hasPassword True confirms that the password was stored.
        Assert.True(saved.Status == HttpStatusCode.OK && saved.Str("configured") == "True" && saved.Str("hasPassword") == "True", saved.ToString());
        // The settings read back must not contain the password text.
        Assert.DoesNotContain("secret", (await m.GetJson("api/email/reglages")).Text);

        Assert.Equal(HttpStatusCode.OK, (await m.PostJson("api/email/test", new { commandId = Guid.NewGuid(), request = new { to = "gerant@exemple.dz" } })).Status);
        // A blank recipient is rejected with MAIL_TO.
        Assert.Equal("MAIL_TO", (await m.PostJson("api/email/envoyer", new { commandId = Guid.NewGuid(), request = new { to = " " } })).Code);
        var sent = await m.PostJson("api/email/envoyer", new { commandId = Guid.NewGuid(), request = new { to = "client@exemple.dz", subject = "Facture F-0001", message = "Bonjour", html = "<p>Facture</p>", number = "F-0001" } });
        Assert.True(sent.Status == HttpStatusCode.OK, sent.ToString());
        // Waits up to 10 seconds for exactly two .eml files: the test message and the document.
        var mails = await Wait.ForAsync(() => Task.FromResult(Directory.GetFiles(box, "*.eml")), f => f.Length == 2, 10);
        var texts = mails.Select(File.ReadAllText).ToArray();
        // Delivered-To and X-Auth-User are headers in the saved files, so each file is matched to
        // its recipient and to the login used.
        Assert.Contains(texts, t => t.Contains("Delivered-To: gerant@exemple.dz") && t.Contains("X-Auth-User: boutique"));
        // The document mail must contain the subject and the number followed by a period.
        Assert.Contains(texts, t => t.Contains("Delivered-To: client@exemple.dz") && t.Contains("Facture F-0001") && t.Contains("F-0001."));
    }
}
