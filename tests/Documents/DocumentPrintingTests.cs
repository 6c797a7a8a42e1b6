/*
 * End-to-end tests that build one shop on a server of its own, then fetch each kind of document
 * over HTTP and check the printed text. ShopAsync caches a single Shop.CreateAsync task in a
 * static field, so the first test to run starts the setup and every later test awaits the same
 * shop and its data. Tests add templates, jobs and a second return on top of that shared data, so
 * their checks filter by id rather than counting everything. Pages pass through HtmlAsync, which
 * checks status, content type and, on request, the SHA-256 header, then through Text, which
 * flattens the HTML so plain Contains checks work.
 */
extern alias server;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Evsaria.Tests.Server;
using Npgsql;
using Xunit;
using LabIds = server::LabIds;

namespace Evsaria.Tests.Documents;

/// <summary>
/// Job 20, documents and printing, through the running server (001) on its own databases: the shop's data is made
/// through the API as a user makes it (product, customer, invoice with its order and delivery, quote, print templates,
/// document settings), then every kind of document is fetched on the routes of Program.DocumentHandlers.cs and checked for what it
/// must print. Credits, delivery returns and warehouse transfers have no route that creates them: those three are
/// written by the same Commerce over PostgresStore, on the server's own database, then printed by the server.
/// The basket is 2 × 1 250,50 DA at 19 % TVA: 2 501,00 HT + 475,19 TVA = 2 976,19 DA.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class DocumentPrintingTests(ServerFixture fx)
{
    /// <summary>
    /// Minor units (centimes): 2 × 125_050 = 250_100 HT, plus 47_519 TVA, gives 297_619, printed as
    /// TotalText.
    /// </summary>
    const long Total = 297_619;
    const string TotalText = "2 976,19";
    /// <summary>
    /// Wording of the styled documents, which differs from the phrase the invoice and quote
    /// templates print in the "actuel" layout (lowercase, "dinars" without "algériens").
    /// </summary>
    const string WordsFr = "Deux mille neuf cent soixante-seize dinars algériens et dix-neuf centimes";
    const string WordsAr = "ألفان وتسعمائة وستة وسبعون دينارا جزائريا وتسعة عشر سنتيما";
    const string ProductName = "Perceuse à percussion 750 W";
    const string CustomerName = "SARL Bâtiment Tassili";

    /// <summary>
    /// Static, so it outlives the per-test class instances; the cached Task, not its result, is
    /// stored, so a setup still running is awaited rather than started twice by sequential tests.
    /// </summary>
    static Task<Shop>? shop;
    Task<Shop> ShopAsync() => shop ??= Shop.CreateAsync(fx);

    [Fact]
    public async Task InvoiceJobIsArchivedWithItsHashAndRefusedOnceItsSnapshotNoLongerRendersIt()
    {
        // Every test reads the same shop; anything a test creates stays visible to the tests that
        // follow.
        var s = await ShopAsync();
        var template = await s.TemplateAsync("Facture A4", "facture");
        // The reply is the issued job itself; its html property is compared below with what the
        // archive route serves.
        var job = await s.OkAsync("api/issue-document", new { commandId = Guid.NewGuid(), request = new IssueDocument(s.InvoiceId, template, 1) });
        var jobId = job.Json.GetProperty("id").GetGuid();
        Assert.Equal(s.InvoiceNumber, job.Str("saleNumber"));

        // The archive route must return exactly the HTML issued, and its hash header must match
        // that body.
        var html = await s.HtmlAsync($"api/job-html/{jobId}", expectSha: true);
        Assert.Equal(job.Json.GetProperty("html").GetString(), html);
        // Invoice, order and delivery numbers all print because the invoice was created with
        // Deliver: true.
        var text = Text(html);
        Assert.Contains(s.InvoiceNumber, text);
        Assert.Contains(s.OrderNumber, text);
        Assert.Contains(s.DeliveryNumber, text);
        Assert.Contains(CustomerName, text);
        Assert.Contains(ProductName, text);
        Assert.Contains(TotalText, text);
        Assert.Contains("à la somme de deux mille neuf cent soixante-seize dinars et dix-neuf centimes", text);

        var status = await s.OkGetAsync($"api/job-status/{jobId}");
        Assert.Equal("Posted", status.Str("saleStatus"));
        // A job that nothing has touched reports changed as false; the update below alters only
        // the stored snapshot, not the stored HTML.
        Assert.False(status.Json.GetProperty("changed").GetBoolean());

        // The archive is re-rendered from its snapshot at each read: a snapshot that no longer gives the stored HTML
        // (same HTML, same hash) is refused.
        await s.DocsSqlAsync("UPDATE evsaria_documents.jobs SET data=jsonb_set(data,'{snapshot,lines,0,name}','\"Perceuse modifiée\"') WHERE id=@id", jobId);
        // Reading the same job now fails with 409 and the DOCUMENT_ALTERED code instead of serving
        // HTML.
        var altered = await s.Client.GetJson($"api/job-html/{jobId}");
        Assert.Equal(HttpStatusCode.Conflict, altered.Status);
        Assert.Equal("DOCUMENT_ALTERED", altered.Code);
    }

    [Fact]
    public async Task QuotePrintsItsTotalInFrenchAndArabicWordsAndItsJobReprintsFromTheArchive()
    {
        var s = await ShopAsync();
        var template = await s.TemplateAsync("Devis A4", "devis");
        // Quotes go through their own issue route and job routes, separate from invoice jobs.
        var job = await s.OkAsync("api/issue-quote", new { commandId = Guid.NewGuid(), request = new IssueQuoteDocument(s.QuoteId, template, 1) });
        var jobId = job.Json.GetProperty("id").GetGuid();
        var archived = Text(await s.HtmlAsync($"api/quote-job-html/{jobId}"));
        Assert.Contains(s.QuoteNumber, archived);
        Assert.Contains(CustomerName, archived);
        Assert.Contains(TotalText, archived);
        Assert.Contains("Arrêté le présent devis à la somme de deux mille neuf cent soixante-seize dinars et dix-neuf centimes", archived);
        // The sha256 returned at issue must equal the one returned when the job is read back.
        Assert.Equal(job.Json.GetProperty("sha256").GetString(), (await s.OkGetAsync($"api/quote-job/{jobId}")).Str("sha256"));

        // Rendered straight from the quote, not from a job; both word lines appear because the doc
        // settings asked for "fr-ar".
        var styled = Text(await s.HtmlAsync($"api/quote-html/{s.QuoteId}?paper=a4"));
        Assert.Contains(s.QuoteNumber, styled);
        Assert.Contains(ProductName, styled);
        Assert.Contains(TotalText, styled);
        Assert.Contains(WordsFr, styled);
        Assert.Contains(WordsAr, styled);
    }

    [Fact]
    public async Task CreditNotePrintsTheCreditAgainstItsInvoice()
    {
        var s = await ShopAsync();
        var template = await s.TemplateAsync("Avoir A4", "avoir");
        // Issues a credit note for the credit posted in CreateAsync against the shop's invoice.
        var job = await s.OkAsync("api/issue-credit", new { commandId = Guid.NewGuid(), request = new IssueCreditDocument(s.InvoiceId, s.Credit.Id, template, 1) });
        var jobId = job.Json.GetProperty("id").GetGuid();
        var archived = Text(await s.HtmlAsync($"api/credit-job-html/{jobId}", expectSha: true));
        Assert.Contains(s.Credit.Number!, archived);
        Assert.Contains(s.InvoiceNumber, archived);
        Assert.Contains(Money(s.Credit.TotalMinor), archived);
        // Jobs are listed by sale and credit; Contains is used so other jobs for the same pair
        // would not break the check.
        var jobs = await s.OkGetAsync($"api/credit-jobs?saleId={s.InvoiceId}&creditId={s.Credit.Id}");
        Assert.Contains(jobs.Json.EnumerateArray(), j => j.GetProperty("id").GetGuid() == jobId);

        var styled = Text(await s.HtmlAsync($"api/credit-html?saleId={s.InvoiceId}&creditId={s.Credit.Id}&paper=a4"));
        Assert.Contains(s.Credit.Number!, styled);
        Assert.Contains(s.InvoiceNumber, styled);
        Assert.Contains("Motif de l’avoir test", styled);
        Assert.Contains(Money(s.Credit.TotalMinor), styled);
        // The expected words come from the StyledDocs helpers applied to the credit total, since
        // that total is computed by the server.
        Assert.Contains(StyledDocs.WordsFr(s.Credit.TotalMinor), styled);
        Assert.Contains(StyledDocs.WordsAr(s.Credit.TotalMinor), styled);
    }

    [Fact]
    public async Task DeliveryReturnSlipIsIssuedArchivedAndListedForItsDelivery()
    {
        var s = await ShopAsync();
        var template = await s.TemplateAsync("Retour A4", "retour");
        var request = new IssueReturnDocument("Delivery", s.DeliveryId, s.Return.Id, template, 1);
        var job = await s.OkAsync("api/issue-return", new { commandId = Guid.NewGuid(), request });
        var jobId = job.Json.GetProperty("id").GetGuid();
        var text = Text(await s.HtmlAsync($"api/return-job-html/{jobId}", expectSha: true));
        Assert.Contains(s.Return.Number, text);
        Assert.Contains(s.DeliveryNumber, text);
        Assert.Contains(ProductName, text);
        Assert.Contains(CustomerName, text);
        // Single holds even after the A5 test issues its slip, because that slip belongs to a
        // different return id and this listing filters on returnId.
        var jobs = await s.OkGetAsync($"api/return-jobs?kind=Delivery&originId={s.DeliveryId}&returnId={s.Return.Id}");
        Assert.Equal(jobId, Assert.Single(jobs.Json.EnumerateArray()).GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task ReturnSlipOnAnA5TemplatePrintsOnA5()
    {
        var s = await ShopAsync();
        var templateId = Guid.NewGuid();
        // The template id doubles as the command id; the template is the default a5 rules, renamed
        // for returns.
        await s.OkAsync("api/save-template", new { commandId = templateId, request = new SaveTemplate(templateId, 0, TemplateRules.Default("a5") with { Name = "Retour A5", Usage = "retour" }) });
        await using var source = NpgsqlDataSource.Create(s.Server.Connection);
        // A second return on the same delivery, one unit (1_000 milli), made through Commerce on
        // the server's database just as in CreateAsync.
        var back = await new Commerce(new PostgresStore(source), TimeProvider.System, null).ReceiveCustomerReturnAsync(new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager), Guid.NewGuid(),
            new ReceiveCustomerReturn(s.DeliveryId, "RET-CLIENT-A5", "Emballage ouvert", [new DeliveryQuantity(s.Return.Lines[0].ProductId, 1_000)]));
        var job = await s.OkAsync("api/issue-return", new { commandId = Guid.NewGuid(), request = new IssueReturnDocument("Delivery", s.DeliveryId, back.Id, templateId, 1) });
        var html = await s.HtmlAsync($"api/return-job-html/{job.Json.GetProperty("id").GetGuid()}", expectSha: true);
        // A5 is 148 mm wide; the page rule and the paper width are both checked so neither can
        // fall back to A4.
        Assert.Contains("@page{size:A5;", html);
        Assert.Contains(".paper{box-sizing:border-box;width:148mm;", html);
    }

    [Fact]
    public async Task DeliveryNotePrintsWhatLeftAndItsReprintIsTheArchivedCopyMarkedDuplicate()
    {
        var s = await ShopAsync();
        // The first print of a delivery note carries a "<!--dup-->" marker where a reprint puts
        // its duplicate mark.
        var first = await s.HtmlAsync($"api/delivery-html/{s.DeliveryId}?paper=a4");
        var text = Text(first);
        Assert.Contains(s.DeliveryNumber, text);
        Assert.Contains(s.OrderNumber, text);
        Assert.Contains(CustomerName, text);
        Assert.Contains(ProductName, text);
        Assert.Contains(TotalText, text);
        Assert.DoesNotContain("DUPLICATA", text);
        // A reprint is the first archived copy, with the duplicate mark where the copy left room for it.
        var again = await s.HtmlAsync($"api/delivery-html/{s.DeliveryId}?paper=a4");
        // mark > 0 proves the marker exists and is not at the very start, so the prefix compared
        // below is not empty.
        var mark = first.IndexOf("<!--dup-->", StringComparison.Ordinal);
        Assert.True(mark > 0);
        // The reprint must equal the first print before and after the marker, with only the marker
        // itself replaced.
        Assert.StartsWith(first[..mark], again);
        Assert.EndsWith(first[(mark + "<!--dup-->".Length)..], again);
        Assert.Contains("DUPLICATA", Text(again));
    }

    [Fact]
    public async Task TransferNotePrintsBothWarehousesAndTheMovedQuantity()
    {
        var s = await ShopAsync();
        // The transfer moved 3 units (3_000 milli) from Guid.Empty to the "SETIF" depot created in
        // CreateAsync.
        var text = Text(await s.HtmlAsync($"api/transfer-html/{s.Transfer.Id}?paper=a4"));
        Assert.Contains(s.Transfer.Number, text);
        Assert.Contains("Magasin principal (dépôt de base)", text);
        Assert.Contains("Dépôt Sétif (SETIF) Zone industrielle, Sétif", text);
        Assert.Contains(ProductName, text);
        Assert.Contains("Réassort Sétif", text);
        // \D* allows labels, tags turned to spaces and a currency sign between the label and 3 × 1
        // 250,50 = 3 751,50.
        Assert.Matches(@"Valeur indicative\D*3 751,50", text);
        // \b around 3 keeps a longer number such as 30 or 3 000 from matching.
        Assert.Matches(@"Quantité totale\D*\b3\b", text);
    }

    [Fact]
    public async Task CustomerStatementIsArchivedWithTheBalanceLeftAfterTheCredit()
    {
        var s = await ShopAsync();
        // Archiving returns both the archive id and the statement it froze, read below.
        var archive = await s.OkAsync("api/archive-statement", new { commandId = Guid.NewGuid(), request = new ArchiveCustomerStatement(s.CustomerId) });
        var id = archive.Json.GetProperty("id").GetGuid();
        var statement = archive.Json.GetProperty("statement");
        Assert.Equal(CustomerName, statement.GetProperty("customer").GetProperty("name").GetString());
        Assert.Equal(Total, statement.GetProperty("invoicedMinor").GetInt64());
        Assert.Equal(s.Credit.TotalMinor, statement.GetProperty("creditedMinor").GetInt64());
        // One unit of two was credited, so the amount due is Total minus the credit's total.
        Assert.Equal(Total - s.Credit.TotalMinor, statement.GetProperty("dueMinor").GetInt64());

        var read = await s.Client.GetAsync($"api/statement-archive/{id}");
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        // The archived statement's content hash is served as a header and must equal the sha256
        // returned by the archive call.
        Assert.Equal(archive.Str("sha256"), read.Headers.GetValues("X-Evsaria-Content-SHA256").Single());
        var list = await s.OkGetAsync($"api/statement-archives/{s.CustomerId}");
        // Filtered by id, because other tests may archive statements for the same customer.
        var row = Assert.Single(list.Json.EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal(Total - s.Credit.TotalMinor, row.GetProperty("dueMinor").GetInt64());
    }

    [Fact]
    public async Task AmountInWordsSpellsRealAmountsInFrenchAndArabic()
    {
        var s = await ShopAsync();
        // Tuples of minor amount with expected French and Arabic words, e.g. 100_000_000 minor = 1
        // 000 000 DA and 1_100 = 11 DA.
        foreach (var (minor, fr, ar) in new[]
                 {
                     (Total, WordsFr, WordsAr),
                     (100_000_000L, "Un million de dinars algériens", "مليون دينار جزائري"),
                     (1_100L, "Onze dinars algériens", "أحد عشر دينارا جزائريا"),
                     (20_000_05L, "Vingt mille dinars algériens et cinq centimes", "عشرون ألف دينار جزائري وخمسة سنتيمات"),
                 })
        {
            var words = await s.OkGetAsync($"api/amount-in-words?minor={minor}");
            Assert.Equal(fr, words.Str("fr"));
            Assert.Equal(ar, words.Str("ar"));
        }
        // A negative amount is refused with 422 rather than spelled.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await s.Client.GetJson("api/amount-in-words?minor=-1")).Status);
    }

    /// <summary>
    /// Formats minor units as fr-FR money with plain spaces, e.g. 297_619 → 297_619 / 100 = 2
    /// 976,19; the narrow and ordinary no-break group separators become spaces so it matches Text's
    /// output.
    /// </summary>
    static string Money(long minor) => (minor / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")).Replace('\u202f', ' ').Replace('\u00a0', ' ');

    /// <summary>The printed text of a page: no style, script or tags, entities decoded, one plain space between words.</summary>
    static string Text(string html)
    {
        // Style and script bodies go first, matched lazily up to their own closing tag, so CSS and
        // script text never reach the assertions.
        var t = Regex.Replace(html, "<(style|script)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Tags are replaced before decoding, so an encoded "&lt;" in the text becomes "<" and is
        // not stripped as a tag.
        t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", " "));
        // Drops bidi isolates and marks, which Arabic and mixed-direction pages insert between
        // words and numbers.
        t = Regex.Replace(t, "[\u2066-\u2069\u200e\u200f]", "");
        // Runs last so spaces that came from decoded entities collapse too; every run of
        // whitespace becomes one space.
        return Regex.Replace(t, "[\\s\u00a0\u202f]+", " ");
    }

    /// <summary>The shop every test prints from: a server of its own, signed in as the manager, with its data.</summary>
    sealed class Shop
    {
        public required LabServer Server { get; init; }
        public required HttpClient Client { get; init; }
        /// <summary>
        /// All identifiers and numbers below are set once by CreateAsync and only read by the
        /// tests.
        /// </summary>
        public Guid CustomerId, InvoiceId, DeliveryId, QuoteId;
        public string InvoiceNumber = "", OrderNumber = "", DeliveryNumber = "", QuoteNumber = "";
        public CustomerCredit Credit = null!;
        public CustomerReturn Return = null!;
        public WarehouseDocument Transfer = null!;

        public static async Task<Shop> CreateAsync(ServerFixture fx)
        {
            // Each call starts a fresh server on its own databases; the client is signed in as the
            // manager.
            var server = await fx.StartServerAsync();
            var s = new Shop { Server = server, Client = await server.SignInAsync() };
            // Invoices print in the "actuel" layout of the templates; the styled documents write words in both languages.
            await s.OkAsync("api/save-doc-settings", new { commandId = Guid.NewGuid(), request = new SaveDocSettings(0, "actuel", Words: "fr-ar") });
            var productId = Guid.NewGuid();
            // Price 125_050 minor (1 250,50 DA), cost 80_000, VAT field 1900 for the 19 % TVA,
            // opening stock 10_000 milli = 10 pieces.
            var product = await s.OkAsync("api/create-product", new { commandId = productId, request = new NewProduct(productId, "PRC-750", ProductName, "pièce", true, 125_050, 80_000, 1900, 10_000, []) });
            // Two pieces (2_000 milli), carrying the product version returned by creation; the
            // invoice and the quote both use this line.
            var line = new BasketLine(productId, 2_000, product.Json.GetProperty("version").GetInt32());
            s.CustomerId = Guid.NewGuid();
            await s.OkAsync("api/customers", new { commandId = Guid.NewGuid(), request = new NewCustomer(s.CustomerId, "CL-TASSILI", CustomerName) });

            // Deliver: true makes one call create the invoice with its order and delivery, so the
            // reply holds all three numbers.
            var sold = await s.OkAsync("api/sales-documents", new { commandId = Guid.NewGuid(), request = new NewSalesDocument(Guid.NewGuid(), "Invoice", s.CustomerId, [line], Deliver: true) });
            s.InvoiceId = sold.Json.GetProperty("invoiceId").GetGuid();
            s.DeliveryId = sold.Json.GetProperty("deliveryId").GetGuid();
            (s.InvoiceNumber, s.OrderNumber, s.DeliveryNumber) = (sold.Str("invoiceNumber")!, sold.Str("orderNumber")!, sold.Str("deliveryNumber")!);

            var quote = await s.OkAsync("api/quotes", new { commandId = Guid.NewGuid(), request = new NewQuote(Guid.NewGuid(), s.CustomerId, DateTimeOffset.UtcNow.AddDays(30), [line]) });
            (s.QuoteId, s.QuoteNumber) = (quote.Json.GetProperty("id").GetGuid(), quote.Str("number")!);
            // Checks the server's computed total against Total before anything is printed, so
            // later total checks test printing, not pricing.
            Assert.Equal(Total, quote.Json.GetProperty("totals").GetProperty("totalMinor").GetInt64());

            // No route creates these three: the same Commerce, over the server's database.
            await using var source = NpgsqlDataSource.Create(server.Connection);
            var commerce = new Commerce(new PostgresStore(source), TimeProvider.System, null);
            var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager);
            // Credits one of the two invoiced pieces against the invoice, with the reason the
            // credit note test looks for.
            s.Credit = await commerce.PostCustomerCreditAsync(scope, Guid.NewGuid(),
                new PostCustomerCredit(s.InvoiceId, 0, "AV-CLIENT-1", "Motif de l’avoir test", [new DeliveryQuantity(productId, 1_000)]));
            s.Return = await commerce.ReceiveCustomerReturnAsync(scope, Guid.NewGuid(),
                new ReceiveCustomerReturn(s.DeliveryId, "RET-CLIENT-1", "Carton abîmé", [new DeliveryQuantity(productId, 1_000)]));
            var depot = Guid.NewGuid();
            // Creates the destination warehouse at version 0 with the code, name and address the
            // transfer note test expects.
            await commerce.ChangeWarehouseAsync(scope, Guid.NewGuid(), new ChangeWarehouse(depot, 0, "Create", "SETIF", "Dépôt Sétif", "Zone industrielle, Sétif"));
            // Moves 3 pieces (3_000 milli) out of the opening 10 to the new depot, with the label
            // printed on the transfer note.
            s.Transfer = await commerce.TransferStockAsync(scope, Guid.NewGuid(),
                new TransferStock(Guid.NewGuid(), Guid.Empty, depot, "Réassort Sétif", [new WarehouseLineRequest(productId, 3_000)]));
            return s;
        }

        /// <summary>A print template saved as a user saves one (first version), its id.</summary>
        public async Task<Guid> TemplateAsync(string name, string usage)
        {
            var id = Guid.NewGuid();
            // Version 0 saves a new template; the id is reused as the command id and returned for
            // the issue calls.
            await OkAsync("api/save-template", new { commandId = id, request = new SaveTemplate(id, 0, TemplateRules.Default("a4") with { Name = name, Usage = usage }) });
            return id;
        }

        public async Task<Reply> OkAsync(string path, object body)
        {
            var reply = await Client.PostJson(path, body);
            // The failure message carries the whole reply, so a refused command shows its error
            // code.
            Assert.True(reply.Status == HttpStatusCode.OK, $"POST {path} : {reply}");
            return reply;
        }

        public async Task<Reply> OkGetAsync(string path)
        {
            var reply = await Client.GetJson(path);
            Assert.True(reply.Status == HttpStatusCode.OK, $"GET {path} : {reply}");
            return reply;
        }

        /// <summary>A document page; with <paramref name="expectSha"/>, its X-Evsaria-Content-SHA256 must be the body's.</summary>
        public async Task<string> HtmlAsync(string path, bool expectSha = false)
        {
            var r = await Client.GetAsync(path);
            var html = await r.Content.ReadAsStringAsync();
            // The message shows at most 600 characters of the body; Math.Min keeps the slice valid
            // for short bodies.
            Assert.True(r.StatusCode == HttpStatusCode.OK, $"GET {path} : {(int)r.StatusCode} {html[..Math.Min(600, html.Length)]}");
            Assert.StartsWith("text/html", r.Content.Headers.ContentType?.MediaType);
            if (expectSha)
                Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(html))), r.Headers.GetValues("X-Evsaria-Content-SHA256").Single());
            return html;
        }

        public async Task DocsSqlAsync(string sql, Guid id)
        {
            // Document jobs live in a second database named after the server's database with
            // "_docs" appended.
            await using var c = new NpgsqlConnection(Server.Connection.Replace(Server.Database, Server.Database + "_docs"));
            await c.OpenAsync();
            await using var q = new NpgsqlCommand(sql, c);
            q.Parameters.AddWithValue("id", id);
            // Exactly one row must change, so a wrong id fails here rather than passing silently.
            Assert.Equal(1, await q.ExecuteNonQueryAsync());
        }
    }
}
