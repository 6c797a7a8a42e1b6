/*
 * Two fault cases on the server side. In the first, a password change is made while another stream
 * holds the accounts file exclusively, and the earlier change must survive a reload from that
 * file. In the second, a takeover read is started against a fake exporter script that records its
 * process id and then sleeps; the client request is cancelled, and the test waits until that
 * process is gone.
 */
extern alias server;
using LabAccounts = server::LabAccounts;
using System.Diagnostics;
using System.Net.Http.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Starting accounts: a password change while another program holds the accounts file.</summary>
public sealed class StartingAccountsFaultsTests
{
    [Fact]
    public void Change_while_the_file_is_held_keeps_the_other_password_after_a_restart()
    {
        var file = Path.Combine(Wait.Temp("comptes"), "comptes-de-depart.json");
        var accounts = new LabAccounts(LabAccounts.DefaultManager, LabAccounts.DefaultSeller, file);
        accounts.SetPassword("responsable", "caisse-9876");
        // FileShare.None keeps the file from being opened by anyone else, so the second change may
        // fail; its IOException is swallowed because only the first password is asserted.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            try { accounts.SetPassword("vendeur", "vente-4321"); } catch (IOException) { }
        // A fresh LabAccounts reads the file again, standing for a restart.
        Assert.NotNull(new LabAccounts(LabAccounts.DefaultManager, LabAccounts.DefaultSeller, file).Verify("responsable", "caisse-9876"));
    }
}

/// <summary>Takeover from the old app: a read left before its end stops the exporter.</summary>
[Collection(ServerCollection.Name)]
public sealed class RepriseCancelFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task Leaving_the_read_stops_the_exporter()
    {
        var old = Wait.Temp("ancien");
        File.WriteAllText(Path.Combine(old, "Produit.fic"), "Code\nA\n");
        File.WriteAllText(Path.Combine(old, "Tiers.fic"), "Code\nB\n");
        var pidFile = Path.Combine(Wait.Temp("pid"), "exportateur.pid");
        var exe = Path.Combine(Wait.Temp("outil"), "ExportEvsariaNG.exe");
        // exec makes sleep replace the shell under the same process id, so the recorded id is the
        // process that must stop.
        File.WriteAllText(exe, $"#!/bin/sh\necho $$ > '{pidFile}'\nexec sleep 120\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_REPRISE_EXPORTER"] = exe, ["EVSARIA_REPRISE_TRAVAIL"] = Wait.Temp("reprise"),
        });
        var m = await server.SignInAsync();
        using var leave = new CancellationTokenSource();
        var read = m.PostAsJsonAsync("api/reprise?essai=true", new { dossier = old }, leave.Token);
        // Polls until the script has written a non-empty id, which shows the exporter was started.
        var pid = await Wait.ForAsync(() => Task.FromResult(File.Exists(pidFile) ? File.ReadAllText(pidFile).Trim() : ""), p => p.Length > 0, 30);
        leave.Cancel();
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => read);
        Assert.True(await Wait.ForAsync(() => Task.FromResult(Gone(int.Parse(pid))), g => g, 15), "l’exportateur tourne encore");

        static bool Gone(int id)
        {
            // GetProcessById throws ArgumentException when no process has that id, which also
            // counts as gone.
            try { using var p = Process.GetProcessById(id); return p.HasExited; }
            catch (ArgumentException) { return true; }
        }
    }
}
