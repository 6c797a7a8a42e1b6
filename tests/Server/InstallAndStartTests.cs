extern alias server;
using System.Net;
using System.Net.Http.Json;
using server::Evsaria.Server;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 1: install (the --init-* module schemas, the installer's pure rules) and start (PostgreSQL floor,
/// single instance, api/lab-status, api/csrf).</summary>
[Collection(ServerCollection.Name)]
public sealed class InstallAndStartTests(ServerFixture fx)
{
    [Fact]
    public async Task Server_started_on_the_schema_of_the_init_flags_answers_lab_status_and_csrf()
    {
        var c = fx.Server.Client();
        var status = await c.GetJson("api/lab-status");
        Assert.Equal(HttpStatusCode.OK, status.Status);
        Assert.Equal("server-lab", status.Str("engine"));
        Assert.Equal(Updater.CurrentVersion, status.Str("version"));
        // The base schema at the version the store demands, and the licence row that --init-licence lays.
        await using (var db = NpgsqlDataSource.Create(fx.Server.Connection))
        {
            Assert.Equal(Evsaria.Postgres.PostgresStore.SchemaVersion, Convert.ToInt32(await db.CreateCommand("SELECT version FROM evsaria_l0.schema_version").ExecuteScalarAsync()));
            Assert.Equal(1L, await db.CreateCommand("SELECT count(*) FROM evsaria_l0.licence_state").ExecuteScalarAsync());
        }
        // A write without the CSRF header is refused; with the token of api/csrf it goes through to the handler.
        Assert.Equal("CSRF", (await c.PostJson("api/login", new { username = "responsable", password = "x" })).Code);
        Assert.False(string.IsNullOrEmpty(await LabServer.CsrfAsync(c)));
        Assert.Equal("BAD_LOGIN", (await c.PostJson("api/login", new { username = "responsable", password = "x" })).Code);
        // The API group asks for a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("api/licence")).StatusCode);
    }

    [Fact]
    public async Task Start_is_refused_below_the_PostgreSQL_floor()
    {
        var env = new Dictionary<string, string>(fx.Server.Env) { ["EVSARIA_PG_VERSION_TEST"] = "160004", ["EVSARIA_LOCAL_PORT"] = ServerFixture.FreePort().ToString() };
        var (code, output) = await fx.RunServerAsync(env, TimeSpan.FromMinutes(2));
        Assert.Equal(3, code);
        Assert.Contains("PostgreSQL 16.4 trouvé", output);
        Assert.Null(PgVersion.Problem(PgVersion.Minimum));
        Assert.Equal(17, PgVersion.MajorOf("psql (PostgreSQL) 17.7"));
    }

    [Fact]
    public async Task A_second_server_on_the_same_port_does_not_start()
    {
        var (code, output) = await fx.RunServerAsync(new Dictionary<string, string>(fx.Server.Env), TimeSpan.FromMinutes(2));
        Assert.Equal(2, code);
        Assert.Contains($"tourne déjà sur le port {fx.Server.Port}", output);
        Assert.Equal(HttpStatusCode.OK, (await fx.Server.Client().GetAsync("api/lab-status")).StatusCode);
    }

    [Fact]
    public void Installer_rules_compare_service_folders_and_stop_a_command_that_hangs()
    {
        // Data folder checked before the program folder; quotes keep the spaces of a path; case and a trailing \ ignored.
        var image = "\"C:\\Program Files\\Evsaria NG\\pgsql\\bin\\pg_ctl.exe\" runservice -N \"EvsariaNG-PostgreSQL\" -D \"C:\\Ancien\\data\" -w";
        Assert.Equal(("C:\\Ancien\\data", "C:\\ProgramData\\Evsaria NG\\data", true),
            InstallRules.ServiceMismatch(image, "C:\\Program Files\\Evsaria NG\\pgsql\\bin", "C:\\ProgramData\\Evsaria NG\\data"));
        Assert.Null(InstallRules.ServiceMismatch(image, "c:\\program files\\evsaria ng\\pgsql\\bin\\", "C:\\Ancien\\data"));
        Assert.Equal(("C:\\Old\\bin", "C:\\Program Files\\Evsaria NG\\pgsql\\bin", false),
            InstallRules.ServiceMismatch("C:\\Old\\bin\\pg_ctl.exe -D C:\\Ancien\\data", "C:\\Program Files\\Evsaria NG\\pgsql\\bin", "C:\\Ancien\\data"));
        // A sub-folder, not a mere prefix; a root too short is never a profile root.
        Assert.False(InstallRules.IsInside("C:\\Program Filestest\\x", "C:\\Program Files"));
        Assert.True(InstallRules.UnderProfiles("C:\\Users\\ali\\Evsaria", ["C:\\", "C:\\Users"]));
        Assert.False(InstallRules.UnderProfiles("C:\\Evsaria", ["C:\\", ""]));
    }

    [Fact]
    public async Task Installer_command_past_its_time_limit_is_stopped()
    {
        var r = await InstallRules.RunAsync("sleep", ["30"], TimeSpan.FromSeconds(1), null);
        Assert.True(r.TimedOut);
        Assert.Equal(-1, r.Code);
        Assert.Equal(TimeSpan.FromSeconds(150), InstallRules.TimeLimit("C:\\pgsql\\bin\\PG_CTL.EXE"));
    }
}
