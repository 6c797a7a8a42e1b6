/*
 * Creates sellers, each with a specific set of granted permissions, on the shared server, then
 * checks what each of two endpoints allows them to do. A back-office refund of a cash sale is
 * refused to a seller with no grants, while the manager's refund goes through. A seller granted
 * ManageStock can issue stock through the identified issue, which quotes the product and warehouse
 * state read just before.
 */
using System.Net;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Which right a back-office ticket return and an identified stock issue ask for.</summary>
[Collection(ServerCollection.Name)]
public sealed class PermissionsAndIssueFaultsTests(ServerFixture fx)
{
    /// <summary>A seller holding the base rights and the given grants, signed in.</summary>
    async Task<HttpClient> SellerAsync(HttpClient m, params string[] permissions)
    {
        var id = Guid.NewGuid();
        var name = "droits" + id.ToString("N")[..8];
        // Each seller gets a name made from its id so it stays distinct on the shared server. The
        // grants are set by an edit at version 1.
        SalesSteps.Ok(await m.PostJson("api/users", SalesSteps.Cmd(new { id, username = name, displayName = "Vendeur", role = "Seller", password = "Caisse-2026" })));
        SalesSteps.Ok(await m.PostJson("api/edit-user", SalesSteps.Cmd(new { id, expectedVersion = 1, displayName = "Vendeur", role = "Seller", active = true, permissions })));
        return await fx.Server.SignInAsync(name, "Caisse-2026");
    }

    [Fact]
    public async Task A_back_office_refund_is_refused_to_a_seller_with_the_base_rights_only()
    {
        var m = await fx.Server.SignInAsync();
        var seller = await SellerAsync(m);
        var p = await SalesSteps.ProductAsync(m, "Rallonge", 20_000);
        var sale = (await SalesSteps.SellAsync(m, p, 2_000, 50_000, method: "Cash")).Json.GetProperty("id").GetGuid();
        // Refund builds a new request on each call. The sale has nothing credited yet, so the
        // expected credited amount is 0.
        object Refund() => SalesSteps.Cmd(new { saleId = sale, expectedCreditedMinor = 0L, lines = new[] { new { productId = p, quantityMilli = 1_000 } },
            reason = "Défectueux", mode = "rembours", restock = true, method = "Cash" });
        Assert.Equal(HttpStatusCode.Forbidden, (await seller.PostJson("api/bo-pos-return", Refund())).Status);
        SalesSteps.Ok(await m.PostJson("api/bo-pos-return", Refund()));
    }

    [Fact]
    public async Task A_seller_granted_the_stock_right_issues_stock_through_the_identified_issue()
    {
        var m = await fx.Server.SignInAsync();
        var keeper = await SellerAsync(m, "ManageStock");
        var product = await m.OpProductAsync(5_000);
        var state = (await m.OpGet($"api/stock/{product}")).Json;
        // The expected product version and revision are read from api/stock just before the issue.
        // The 5 000 milli that the warehouse is expected to hold is the product's starting stock.
        // Issuing 1 000 leaves 4 000.
        var issued = await keeper.OpCmd("api/stock/issue-identified", new { productId = product, expectedProductVersion = state.OpInt("productVersion"),
            expectedRevision = state.OpLong("revision"), warehouseId = Guid.Empty, expectedWarehouseMilli = 5_000L, quantityMilli = 1_000L,
            reason = "Casse", serials = Array.Empty<object>(), lots = Array.Empty<object>() });
        Assert.True(issued.Status == HttpStatusCode.OK, issued.ToString());
        Assert.Equal(4_000, await m.OpStockAsync(product));
    }
}
