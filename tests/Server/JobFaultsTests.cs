/*
 * Each fact drives the shared server, or a private one, through its HTTP API and checks one
 * outcome. The outcomes are a fabrication deposit reversed only once, the stamp report line of a
 * cash invoice, ticket invoices sharing the invoice numbers and chaining one part per tax rate,
 * recap candidates after a chain correction, and a recycle bin that hides the manager's drafts
 * from a seller. Requests carry the version read from the previous reply.
 */
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Faults seen when the jobs were run on good input.</summary>
[Collection(ServerCollection.Name)]
public sealed class JobFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Takes the date of the UTC clock moved one hour forward, shifts it by the given number of
    /// days, and formats it as the yyyy-MM-dd that the query strings use.
    /// </summary>
    static string Today(int days = 0) => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1).AddDays(days)).ToString("yyyy-MM-dd");

    [Fact]
    public async Task Fabrication_deposit_is_reversed_once()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        var order = (await c.OpOk("api/create-fab-order", new { id, walkInName = "Mme Benali", phone = "0550112233", product = "Rideau", description = "Lin",
            measures = new Dictionary<string, string>(), priceMinor = 1_200_000, taxBps = 0, promisedDate = Today(10) })).Json;
        var paid = (await c.OpOk("api/fab-deposit", new { orderId = id, expectedVersion = order.OpInt("version"), amountMinor = 600_000, method = "Cash" })).Json;
        // Builds the reversal request for whichever order version is passed, so the same payment
        // can be sent twice: first at the version the deposit returned, then at the version the
        // reversal returned.
        object Reverse(int version) => new { orderId = id, expectedVersion = version, paymentId = paid.GetProperty("payment").GetProperty("id").GetGuid(), reason = "Erreur de saisie" };
        var back = (await c.OpOk("api/reverse-fab-payment", Reverse(paid.GetProperty("order").OpInt("version")))).Json;
        // The 600 000 deposit comes back as a Reversal payment of −600 000, and the order's paid
        // amount falls from 600 000 to 0.
        Assert.Equal(("Reversal", -600_000L, 0L), (back.GetProperty("payment").OpStr("kind"), back.GetProperty("payment").OpLong("amountMinor"), back.GetProperty("order").OpLong("paidMinor")));
        // The second attempt carries the current version, so the refusal comes from the payment
        // already being reversed and not from a version conflict.
        Assert.Equal("FAB_PAYMENT_REVERSED", (await c.OpCmd("api/reverse-fab-payment", Reverse(back.GetProperty("order").OpInt("version")))).Code);
    }

    [Fact]
    public async Task Stamp_report_lists_the_duty_of_a_cash_invoice()
    {
        // This test runs on a private server, so the company profile saved below is not written to
        // the shared fixture server.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        SalesSteps.Ok(await c.PostJson("api/company", SalesSteps.Profile(0))); // the duty needs a company profile
        var (p, customer) = (await SalesSteps.ProductAsync(c, "Vis", 100_000), await SalesSteps.CustomerAsync(c, "Client timbre"));
        // One unit of the 100 000 product is invoiced with delivery and paid in cash, with 200 000
        // received.
        var sold = (await c.OpOk("api/sales-documents", new { id = Guid.NewGuid(), kind = "Invoice", customerId = customer, deliver = true, receivedMinor = 200_000, paymentMethod = "Cash",
            lines = new[] { new { productId = p, quantityMilli = 1000, productVersion = 1 } } })).Json;
        var report = (await c.OpGet($"api/stamp-report?from={Today(-1)}&to={Today(1)}")).Json;
        var levy = report.GetProperty("levies").EnumerateArray().Single(l => l.OpStr("number") == sold.OpStr("invoiceNumber"));
        // The base of 119 000 is the 100 000 line plus 19 000 of tax, the same split the fiscal
        // chain shows for this product in the next test.
        Assert.Equal((119_000L, 1_200L), (levy.GetProperty("duty").OpLong("baseMinor"), levy.GetProperty("duty").OpLong("amountMinor")));
    }

    [Fact]
    public async Task Ticket_invoices_share_the_invoice_numbers_and_chain_their_rates()
    {
        var c = await fx.Server.SignInAsync();
        var (p19, p9) = (await SalesSteps.ProductAsync(c, "Vis", 100_000), await SalesSteps.ProductAsync(c, "Pain", 50_000, 900));
        var customer = await SalesSteps.CustomerAsync(c, "Client tickets");
        // Saves a new draft at version 0 with one unit of each given product, checks it out at the
        // version the save returned with 200 000 received, and returns the id of the sale.
        async Task<Guid> Ticket(params Guid[] products)
        {
            var draft = Guid.NewGuid();
            var saved = await c.OpOk("api/save-draft", new { id = draft, expectedVersion = 0, customerName = "Client", customerId = customer,
                lines = products.Select(p => new { productId = p, quantityMilli = 1000, productVersion = 1 }) });
            return (await c.OpOk("api/checkout", new { draftId = draft, expectedVersion = saved.Json.OpInt("version"), receivedMinor = 200_000 })).Json.GetProperty("id").GetGuid();
        }
        // One F sequence: a ticket invoice, then a plain invoice, take two numbers.
        var first = (await c.OpOk("api/create-ticket-invoice", new { saleIds = new[] { await Ticket(p19) } })).Json.OpStr("number");
        var plain = (await c.OpOk("api/sales-documents", new { id = Guid.NewGuid(), kind = "Invoice", customerId = customer, deliver = true,
            lines = new[] { new { productId = p19, quantityMilli = 1000, productVersion = 1 } } })).Json.OpStr("invoiceNumber");
        Assert.NotEqual(first, plain);
        // Two rates: the chain holds the invoice's content, one part per rate.
        var invoice = (await c.OpOk("api/create-ticket-invoice", new { saleIds = new[] { await Ticket(p19, p9) } })).Json;
        await using var db = NpgsqlDataSource.Create(fx.Server.Connection);
        // The fiscal chain is read straight from the database, keyed by the series facture-tickets
        // and the new invoice's id.
        await using var q = db.CreateCommand("SELECT content FROM evsaria_l0.fiscal_chain WHERE series='facture-tickets' AND doc_id=$1");
        q.Parameters.AddWithValue(invoice.GetProperty("id").GetGuid());
        var content = (string)(await q.ExecuteScalarAsync())!;
        Assert.StartsWith(invoice.OpStr("number") + "|", content);
        // Each part reads basis points:base:tax. For example, 900 on 50 000 gives 4 500 and 1900
        // on 100 000 gives 19 000; the 173 500 that follows is 50 000 + 4 500 + 100 000 + 19 000.
        Assert.Contains("|900:50000:4500;1900:100000:19000|0|173500|", content);
    }

    [Fact]
    public async Task Recap_candidates_are_listed_after_a_chain_correction()
    {
        var c = await fx.Server.SignInAsync();
        var (p, customer) = (await SalesSteps.ProductAsync(c, "Vis", 100_000), await SalesSteps.CustomerAsync(c, "Client recap"));
        object Document() => new { id = Guid.NewGuid(), kind = "Invoice", customerId = customer, deliver = true, lines = new[] { new { productId = p, quantityMilli = 1000, productVersion = 1 } } };
        var sold = (await c.OpOk("api/sales-documents", Document())).Json;
        // The correction below must name the order's current version, which is read here from the
        // customer-order endpoint.
        var version = (await c.OpGet($"api/customer-orders/{sold.OpStr("orderId")}")).Json.GetProperty("order").OpInt("version");
        // The invoiced delivery of the corrected chain comes back as a return recorded without identification.
        await c.OpOk("api/sales-documents/correct", new { sourceId = sold.OpStr("invoiceId"), kind = "Invoice", expectedVersion = version, reason = "Erreur de facture", document = Document() });
        var candidates = (await c.OpGet($"api/recap-candidates?customerId={customer}&from={Today(-1)}&to={Today(1)}")).Json.GetProperty("candidates");
        var returned = candidates.EnumerateArray().Single(d => d.OpStr("number") == sold.OpStr("deliveryNumber"));
        // eligible is a JSON boolean, and JsonElement.ToString renders false as "False", which is
        // the text compared here.
        Assert.Equal("False", returned.GetProperty("eligible").ToString());
        Assert.StartsWith("Ce BL comporte un retour physique actif", returned.OpStr("reason"));
    }

    [Fact]
    public async Task Recycle_bin_shows_a_seller_none_of_the_managers_drafts()
    {
        var m = await fx.Server.SignInAsync();
        var seller = await fx.Server.SignInAsync("vendeur");
        var id = Guid.NewGuid();
        await m.OpOk("api/corbeille", new { id, space = "ventes", type = "devis", label = "Devis du responsable", tiers = "Client A", totalMinor = 12_500, lines = 1, data = new { lignes = new[] { new { code = "A1", qty = 2 } } } });
        // Collects the ids of the items array of a recycle-bin listing.
        static IEnumerable<Guid> Ids(JsonElement list) => list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetGuid());
        Assert.Contains(id, Ids((await m.OpGet("api/corbeille")).Json));
        Assert.DoesNotContain(id, Ids((await seller.OpGet("api/corbeille")).Json));
    }
}
