/*
 * Checks three sales rules through the running server and the pricing code. The first test sends
 * one order through two deliveries, each billed on its own summary invoice, then corrects either
 * the first invoice or the order and checks that both invoices stay linked. The second test moves
 * the existing regime back 30 days, declares another regime dated 10 days ago, and checks that
 * both stay in the history. The third test calls Rules.Price directly with no server.
 */
using System.Text.Json;
using Evsaria.Core;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A correction of an order invoiced by two summary invoices, a regime declared after the unconfirmed
/// one, and loyalty points spread over lines.</summary>
[Collection(ServerCollection.Name)]
public sealed class RecapRegimeAndPointsFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Runs once with the first summary invoice as the corrected source and once with the order
    /// itself.
    /// </summary>
    [Theory]
    [InlineData("Invoice")]
    [InlineData("Order")]
    public async Task Order_split_over_two_summary_invoices_is_corrected(string kind)
    {
        var c = await fx.Server.SignInAsync();
        var product = await c.OpProductAsync(10_000, priceMinor: 10_000);
        var customer = await c.OpCustomerAsync();
        // Two units at 10_000 each, so each delivery below can take exactly one unit.
        var order = (await c.OpOk("api/customer-orders", new { id = Guid.NewGuid(), customerId = customer,
            lines = new[] { new { productId = product, quantityMilli = 2000, productVersion = 1 } } })).Json.GetProperty("id").GetGuid();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var recaps = new List<JsonElement>();
        // Each delivery goes into its own summary invoice.
        for (var i = 1; i <= 2; i++)
        {
            // The order's version goes up by one with each delivery, so the i-th delivery expects
            // version i.
            var delivery = (await c.OpOk("api/customer-orders/deliver", new { orderId = order, expectedVersion = i, reference = $"BL-{i}",
                lines = new[] { new { productId = product, quantityMilli = 1000 } } })).Json.GetProperty("id").GetGuid();
            // The window from yesterday to tomorrow covers today's delivery. Naming only this
            // delivery keeps each invoice to one delivery.
            recaps.Add((await c.OpOk("api/create-recap", new { customerId = customer, from = today.AddDays(-1), to = today.AddDays(1), deliveryIds = new[] { delivery } })).Json);
        }
        // The first summary invoice, or the order, is corrected down by 500.
        var source = kind == "Invoice" ? recaps[0].GetProperty("id").GetGuid() : order;
        // The snapshot of the source's current chain is sent back with the edit so the server can
        // compare it with the chain it finds.
        var snapshot = (await c.OpGet($"api/sales-chain/{source}?kind={kind}")).Json.OpStr("snapshot");
        // Both cases lower the quantity by 500. The invoice held 1000 and goes to 500, and the
        // order held 2000 and goes to 1500.
        var line = new { productId = product, quantityMilli = kind == "Invoice" ? 500 : 1500, productVersion = 1 };
        var doc = new { id = Guid.NewGuid(), kind, customerId = customer, lines = new[] { line } };
        object Edit(string? planHash) => new { kind, sourceId = source, snapshot, quoteId = (Guid?)null, document = doc, reason = "Erreur de quantité", planHash,
            linkedQuoteIds = Array.Empty<Guid>(), sourceLineEdits = kind == "Invoice" ? new[] { new { index = 0, line } } : null };
        var plan = await c.PostJson("api/preview-sales-chain", Edit(null));
        SalesSteps.Ok(plan);
        var corrected = (await c.OpOk("api/correct-sales-chain", Edit(plan.Json.OpStr("planHash")))).Json;
        // Both summary invoices must still appear among the chain's links after the correction.
        Assert.Equal(2, corrected.GetProperty("links").EnumerateArray().Count(l => l.OpStr("kind") == "Invoice"));
        // When an invoice is corrected, the reply names the first summary invoice as the source.
        if (kind == "Invoice") Assert.Equal(recaps[0].OpStr("number"), corrected.OpStr("sourceNumber"));
    }

    [Fact]
    public async Task Regime_declared_after_the_unconfirmed_one_leaves_it_its_period()
    {
        // The installation's unconfirmed regime started 30 days ago.
        await using var server = await fx.StartServerAsync(prepare: async db =>
            await db.CreateCommand("UPDATE evsaria_l0.fiscal_regimes SET effective_from=effective_from-30, payload=jsonb_set(payload,'{effectiveFrom}',to_jsonb((effective_from-30)::text))").ExecuteNonQueryAsync());
        var c = await server.SignInAsync();
        var candidate = (await c.GetJson("api/fiscal/regime")).Json.GetProperty("current");
        // Picks whichever of the two regimes is not the current one, so the declaration is always
        // a change.
        var other = candidate.OpStr("regime") == "IFU" ? "REEL_PP" : "IFU";
        // Ten days ago falls inside the 30 days the prepared regime now covers.
        var from = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-10);
        SalesSteps.Ok(await c.PostJson("api/fiscal/regime", SalesSteps.Cmd(new { regime = other, legalForm = "PP", effectiveFrom = from, confirmIrreversible = true })));
        var history = (await c.GetJson("api/fiscal/regime")).Json.GetProperty("history").EnumerateArray().ToArray();
        // The earlier regime stays in the history with the to-be-confirmed status.
        Assert.Equal("a_confirmer", history.Single(h => h.OpStr("id") == candidate.OpStr("id")).OpStr("status"));
        // The new regime is found by its start date in the same text form the server returns.
        Assert.Equal(other, history.Single(h => h.OpStr("effectiveFrom") == from.ToString("yyyy-MM-dd")).OpStr("regime"));
    }

    [Fact]
    public void Loyalty_points_are_spent_in_full_when_the_last_line_is_small()
    {
        // Makes a product with a one-off reference and the given price in minor units.
        static Product P(string reference, long price) => new(Guid.NewGuid(), reference, reference, "u", true, price, 0, 0, 1, []);
        // The three prices add up to 300 + 300 + 1 = 601.
        var (a, b, small) = (P("A", 300), P("B", 300), P("C", 1));
        var draft = new Draft(Guid.NewGuid(), 1, "Draft", "Client",
            [new BasketLine(a.Id, 1000, 1), new BasketLine(b.Id, 1000, 1), new BasketLine(small.Id, 1000, 1)]);
        // 600 of points over 601: the first two lines take 299 each, the 2 left cannot all go on the last line of 1.
        var (lines, totals) = Rules.Price(draft, new Dictionary<Guid, Product> { [a.Id] = a, [b.Id] = b, [small.Id] = small }, 0, loyaltyMinor: 600);
        // All 600 points are taken off the 601, leaving 1 on the total.
        Assert.Equal(1, totals.TotalMinor);
        // The line totals must add up to that same 1, so the split over lines keeps the whole 600
        // and matches the document total.
        Assert.Equal(1, lines.Sum(l => l.TotalMinor));
    }
}
