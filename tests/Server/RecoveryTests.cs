extern alias server;
using LabAccounts = server::LabAccounts;
using System.Net;
using Evsaria.Core;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 3: the manager's forgotten password, reset with the unlock code of the pending request, or without
/// one on the server PC while no licence is activated.</summary>
[Collection(ServerCollection.Name)]
public sealed class RecoveryTests(ServerFixture fx)
{
    [Fact]
    public async Task Unlock_code_resets_the_manager_password_and_ends_his_sessions()
    {
        await using var server = await fx.StartServerAsync();
        var session = await server.SignInAsync();
        var installation = (await session.GetJson("api/licence")).Str("installationCode")!;
        var c = server.Client();
        await LabServer.CsrfAsync(c);
        var request = (await c.GetJson("api/recuperation")).Str("code")!;
        object Reset(string code, string confirmation = "Nouveau-2026") => new { nouveau = "Nouveau-2026", confirmation, code };
        Assert.Equal("RECOVERY_CODE", (await c.PostJson("api/recovery/reset", Reset("ABC"))).Code);
        // Input errors come before the code, and spend none of its 5 tries.
        Assert.Equal("PASSWORD_MISMATCH", (await c.PostJson("api/recovery/reset", Reset("ABCDE-FGHJK", "Autre"))).Code);
        var wrong = await c.PostJson("api/recovery/reset", Reset("ABCDE-FGHJK"));
        Assert.Equal((HttpStatusCode.Conflict, "RECOVERY_WRONG"), (wrong.Status, wrong.Code));
        Assert.Contains("4 essai(s) restant(s)", wrong.Str("message"));
        // The code the editor gives for this request: the server's own recovery key, the installation code, the request.
        var secret = Convert.FromBase64String(File.ReadAllText(Path.Combine(server.KeyDirectory, "recuperation.key")).Trim());
        var unlock = server::Evsaria.Server.Recovery.UnlockCode(secret, installation, request);
        var done = await c.PostJson("api/recovery/reset", Reset(unlock));
        Assert.True(done.Status == HttpStatusCode.OK, done.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await session.GetAsync("api/me")).StatusCode);
        Assert.Equal("BAD_LOGIN", (await LabServer.LoginAsync(server.Client(), "responsable", LabAccounts.DefaultManager)).Code);
        await server.SignInAsync("responsable", "Nouveau-2026");
        // A used request is gone: the same code opens nothing twice.
        Assert.NotEqual(request, (await c.GetJson("api/recuperation")).Str("code"));
        Assert.Equal("RECOVERY_WRONG", (await c.PostJson("api/recovery/reset", Reset(unlock))).Code);
    }

    [Fact]
    public async Task Without_a_code_on_the_unlicensed_server_pc()
    {
        await using var server = await fx.StartServerAsync();
        var c = server.Client();
        await LabServer.CsrfAsync(c);
        Assert.Equal("WEAK_PASSWORD", (await c.PostJson("api/recovery/reset", new { nouveau = "1234", confirmation = "1234", sansCode = true })).Code);
        var done = await c.PostJson("api/recovery/reset", new { nouveau = "Oublie-2026", confirmation = "Oublie-2026", sansCode = true });
        Assert.True(done.Status == HttpStatusCode.OK, done.ToString());
        var manager = await server.SignInAsync("responsable", "Oublie-2026");
        // The reset is recalled to the manager (pending.recovery) at his next sign-in.
        var me = await manager.GetJson("api/me");
        Assert.Equal("True", me.Json.GetProperty("pending").GetProperty("recovery").GetProperty("sansCode").ToString());
    }
}
