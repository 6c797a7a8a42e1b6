/*
 * Two tests check access and data rules on the server. One creates a seller with a single added
 * right, signs it in and reads the fiscal sales journal. The other runs the families install over
 * a lab database holding one product whose family is blank, and checks that no family row comes of
 * it.
 */
using System.Net;
using Evsaria.Postgres;
using Evsaria.Postgres.Tests;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Who may read the fiscal declarations, and which families the registry backfill keeps.</summary>
[Collection(ServerCollection.Name)]
public sealed class FiscalAndFamiliesFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task A_seller_granted_the_cost_reading_right_reads_the_fiscal_journal()
    {
        var m = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        // The eight hexadecimal characters keep the username different from one run to the next on
        // the shared server.
        var name = "couts" + id.ToString("N")[..8];
        SalesSteps.Ok(await m.PostJson("api/users", SalesSteps.Cmd(new { id, username = name, displayName = "Acheteur", role = "Seller", password = "Caisse-2026" })));
        // The new user is at version 1 right after creation, so the edit must name that version;
        // it keeps the Seller role and only adds ReadCosts.
        SalesSteps.Ok(await m.PostJson("api/edit-user", SalesSteps.Cmd(new { id, expectedVersion = 1, displayName = "Acheteur", role = "Seller", active = true, permissions = new[] { "ReadCosts" } })));
        var buyer = await fx.Server.SignInAsync(name, "Caisse-2026");
        var journal = await buyer.GetJson($"api/fiscal/sales-journal?from={DateTime.UtcNow.Year}-01-01&to={DateTime.UtcNow:yyyy-MM-dd}");
        Assert.True(journal.Status == HttpStatusCode.OK, journal.ToString());
    }

    [Fact]
    public async Task The_family_backfill_skips_a_family_made_only_of_spaces()
    {
        await using var db = await SchemaInstallTests.LabDatabase.CreateAsync();
        await using var source = NpgsqlDataSource.Create(db.Connection);
        await new PostgresStore(source).InitializeLabAsync();
        // The row is written with plain SQL into the products table, so the classification JSON
        // can hold a family made of three spaces.
        await using (var c = source.CreateCommand(
            "INSERT INTO evsaria_l0.products VALUES(@t,@id,'blanc','blanc',CAST(@json AS jsonb))"))
        {
            c.Parameters.AddWithValue("t", SchemaInstallTests.Tenant);
            c.Parameters.AddWithValue("id", Guid.NewGuid());
            c.Parameters.AddWithValue("json", """{"classification":{"family":"   "}}""");
            await c.ExecuteNonQueryAsync();
        }
        await FamiliesSchema.InstallAsync(source);
        await using var count = source.CreateCommand("SELECT count(*) FROM evsaria_l0.product_families");
        Assert.Equal(0L, await count.ExecuteScalarAsync());
    }
}
