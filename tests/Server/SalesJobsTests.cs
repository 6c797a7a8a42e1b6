/*
 * Runs the sales features end to end over HTTP against a test server, with a manager client and a
 * seller client. SalesSteps wraps each command in an envelope with a fresh commandId, checks for a
 * 200 reply, and builds the products, customers and till sales the test classes reuse. A sale
 * always goes through save-draft and then checkout with the draft version just returned. Most
 * writes carry an expected version. Each test posts once with the current version and then replays
 * a stale one to get VERSION_CONFLICT. Tests that change server-wide settings or need exact counts
 * and numbers start their own server; the others share fx.Server and use fresh Guids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Shared steps of the sales jobs: a product, a customer, a basket draft posted at the till.</summary>
static class SalesSteps
{
    /// <summary>
    /// Every call gets a new commandId, so resending the same request counts as a new command and
    /// meets the version check again, not a replay.
    /// </summary>
    public static object Cmd(object request) => new { commandId = Guid.NewGuid(), request };

    /// <summary>
    /// The Reply's text becomes the failure message, so a refused call shows the server's answer.
    /// </summary>
    public static void Ok(Reply r) => Assert.True(r.Status == HttpStatusCode.OK, r.ToString());

    /// <summary>
    /// Uses 0 for the first save. Each later write to the company raises the version by one, and
    /// the settings test checks it reaches 3.
    /// </summary>
    public static object Profile(int version) => Cmd(new
    {
        expectedVersion = version, name = "Quincaillerie Atlas", legalForm = "SARL", activity = "quincaillerie", address = "12 rue Didouche, Alger",
        phone = "021000000", email = "", website = "", nif = "000116001234567", nis = "000116001234567", rc = "16/00-1234567B16", ai = "16012345678",
        capital = "100000", cnasEmployer = "", bankName = "", rib = "", footer = "Merci", paymentTerms = "", trialMode = false,
    });

    /// <summary>
    /// Reads an integer property. GetProperty throws if the property is missing.
    /// </summary>
    public static long SalesLong(this JsonElement e, string name) => e.GetProperty(name).GetInt64();

    /// <summary>
    /// Cost is half the price, so 1000 gives 500. With the default stock of 10_000 milli, selling
    /// 3_000 leaves 7_000.
    /// </summary>
    public static async Task<Guid> ProductAsync(HttpClient c, string name, long priceMinor, int taxBps = 1900, long stockMilli = 10_000)
    {
        var id = Guid.NewGuid();
        // T followed by the first 8 hex digits of the id, upper-cased, keeps references distinct
        // between tests on the shared server.
        var reference = "T" + id.ToString("N")[..8].ToUpperInvariant();
        Ok(await c.PostJson("api/create-product", Cmd(new
        {
            id, reference, name, unit = "pcs", trackStock = true, priceMinor, costMinor = priceMinor / 2, taxBps,
            openingStockMilli = stockMilli, identifiers = Array.Empty<object>(),
        })));
        return id;
    }

    public static async Task<Guid> CustomerAsync(HttpClient c, string name)
    {
        var id = Guid.NewGuid();
        Ok(await c.PostJson("api/customers", Cmd(new { id, code = "C" + id.ToString("N")[..8], name })));
        return id;
    }

    /// <summary>
    /// Stock in thousandths of a unit, as the product endpoint reports it.
    /// </summary>
    public static async Task<long> StockAsync(HttpClient c, Guid product) => (await c.GetJson($"api/product/{product}")).Json.SalesLong("stockMilli");

    /// <summary>Saves a basket draft (version 1) and checks it out; returns the posted sale.</summary>
    public static async Task<Reply> SellAsync(HttpClient c, Guid product, long quantityMilli, long receivedMinor, Guid? customerId = null, string? method = null)
    {
        var draft = Guid.NewGuid();
        // The draft is new, so it is saved with expected version 0. The customer name is empty for
        // an anonymous sale and set only when a customer is given.
        var saved = await c.PostJson("api/save-draft", Cmd(new
        {
            id = draft, expectedVersion = 0, customerName = customerId is null ? "" : "Client", customerId,
            lines = new[] { new { productId = product, quantityMilli, productVersion = 1 } },
        }));
        Ok(saved);
        // Checkout expects the version the save returned. With a customer, receiving 0 leaves the
        // whole total due, which the receivables test uses for a credit sale.
        var sale = await c.PostJson("api/checkout", Cmd(new { draftId = draft, expectedVersion = saved.Json.GetProperty("version").GetInt32(), receivedMinor, paymentMethod = method }));
        Ok(sale);
        return sale;
    }
}

/// <summary>Job 5: company profile, logo, legal mentions, document settings and numbering, modules, POS layout,
/// per-user interface, users and rights.</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesCompanySettingsTests(ServerFixture fx)
{
    [Fact]
    public async Task Company_profile_logo_documents_modules_layout_and_interface_are_kept()
    {
        // A fresh server starts with no company profile and default numbering, modules and layout.
        // These server-wide changes then stay out of tests that share fx.Server.
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        // A fresh installation reports the company as not set up.
        Assert.Equal("False", (await m.GetJson("api/company")).Json.GetProperty("company").GetProperty("isSet").ToString());
        // The seller's refused post leaves the profile unsaved, so the manager's save at version 0
        // still passes next.
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/company", SalesSteps.Profile(0))).Code);
        SalesSteps.Ok(await m.PostJson("api/company", SalesSteps.Profile(0)));
        // The first save moved the version to 1, so a second save at 0 is stale.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/company", SalesSteps.Profile(0))).Code);
        var png = Convert.FromHexString("89504E470D0A1A0A0000000D4948445200000001000000010806000000");
        // The logo expects version 1 and moves the company to 2. The stamp below then expects 2.
        SalesSteps.Ok(await m.PostJson("api/company/logo", SalesSteps.Cmd(new { expectedVersion = 1, contentType = "image/png", base64 = Convert.ToBase64String(png) })));
        var jpeg = Convert.FromHexString("FFD8FFC0000B080001000101011100FFDA0008010100003F0000FFD9");
        SalesSteps.Ok(await m.PostJson("api/company/stamp", SalesSteps.Cmd(new { expectedVersion = 2, contentType = "image/jpeg", base64 = Convert.ToBase64String(jpeg) })));
        var company = (await m.GetJson("api/company")).Json.GetProperty("company");
        // The legal name joins the name and the legal form. Three writes (profile, logo, stamp)
        // leave the version at 3.
        Assert.Equal(("Quincaillerie Atlas · SARL", 3), (company.GetProperty("legalName").GetString(), company.GetProperty("version").GetInt32()));
        // Both images come back exactly as sent.
        Assert.Equal(png, await m.GetByteArrayAsync("api/company/logo"));
        Assert.Equal(jpeg, await m.GetByteArrayAsync("api/company/stamp"));
        Assert.Equal("True", (await m.GetJson("api/mentions-check")).Str("ok"));

        // Document settings and numbering.
        SalesSteps.Ok(await m.PostJson("api/save-doc-settings", SalesSteps.Cmd(new { expectedVersion = 0, style = "moderne", color = "#204080" })));
        Assert.Equal("moderne", (await m.GetJson("api/doc-settings")).Json.GetProperty("settings").GetProperty("style").GetString());
        var numbering = (await m.GetJson("api/document-numbering")).Json;
        // Each kind's format is read into a mutable dictionary, so a single field can be changed
        // and the rest sent back as is.
        var formats = numbering.GetProperty("kinds").EnumerateArray().Select(k => k.GetProperty("format").Deserialize<Dictionary<string, JsonElement>>()!).ToList();
        var ticket = formats.Single(f => f["kind"].GetString() == "V");
        // ticket is the same dictionary object held in formats, so this prefix change is also in
        // the full list sent at 227.
        ticket["prefix"] = JsonSerializer.SerializeToElement("TK");
        // Sending only the ticket kind is refused. The full list with the changed prefix is
        // accepted next.
        Assert.Equal("INVALID_NUMBERING", (await m.PostJson("api/change-document-numbering", SalesSteps.Cmd(new { expectedVersion = 0, formats = new[] { ticket } }))).Code);
        SalesSteps.Ok(await m.PostJson("api/change-document-numbering", SalesSteps.Cmd(new { expectedVersion = 0, formats })));
        var p = await SalesSteps.ProductAsync(m, "Vis", 1000);
        // The first sale after the change gets the new prefix.
        Assert.StartsWith("TK-", (await SalesSteps.SellAsync(m, p, 1000, 5000)).Str("number"));

        // Modules (POST api/modules, the path LicenceService.SetupPath names): the manager turns one off.
        var modules = (await m.GetJson("api/modules")).Json.GetProperty("settings");
        // The current module list minus fabrication.
        var enabled = modules.GetProperty("enabled").EnumerateArray().Select(e => e.GetString()!).Where(k => k != "fabrication").ToArray();
        // The current activity is kept, so only the module list changes.
        object Modules(int version) => SalesSteps.Cmd(new { expectedVersion = version, activity = modules.GetProperty("activity").GetString(), enabled });
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/modules", Modules(modules.GetProperty("version").GetInt32()))).Code);
        SalesSteps.Ok(await m.PostJson("api/modules", Modules(modules.GetProperty("version").GetInt32())));
        // The successful post raised the version, so repeating it with the old one conflicts.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/modules", Modules(modules.GetProperty("version").GetInt32()))).Code);
        Assert.DoesNotContain((await m.GetJson("api/modules")).Json.GetProperty("settings").GetProperty("enabled").EnumerateArray(), e => e.GetString() == "fabrication");

        // POS layout for every poste, and the manager's own interface.
        Assert.Equal("INVALID_LAYOUT", (await m.PostJson("api/pos-layout", new { poste = "*", layout = "inconnue" })).Code);
        // The poste "*" applies the layout to every poste, so the seller reads it without setting
        // it.
        SalesSteps.Ok(await m.PostJson("api/pos-layout", new { poste = "*", layout = "classique-gros" }));
        Assert.Equal("classique-gros", (await seller.GetJson("api/pos-layout")).Str("layout"));
        Assert.Equal("INVALID_INTERFACE", (await m.PostJson("api/me/interface", SalesSteps.Cmd(new { value = "autre" }))).Code);
        SalesSteps.Ok(await m.PostJson("api/me/interface", SalesSteps.Cmd(new { value = "nouvelle" })));
        // Interface choices are stored per user and listed by user id.
        Assert.Equal("nouvelle", (await m.GetJson("api/interfaces")).Json.GetProperty("users").GetProperty("33333333-3333-4333-8333-333333333333").GetString());
    }

    [Fact]
    public async Task Users_are_created_and_their_rights_granted_by_the_manager()
    {
        // A fresh server keeps the new user and her rights out of the other tests.
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        var id = Guid.NewGuid();
        // Always the same id, so the refused and accepted posts describe the same user.
        object NewUser() => SalesSteps.Cmd(new { id, username = "amina", displayName = "Amina", role = "Seller", password = "Caisse-2026" });
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/users", NewUser())).Code);
        SalesSteps.Ok(await m.PostJson("api/users", NewUser()));
        Assert.Contains((await m.GetJson("api/users")).Json.GetProperty("users").EnumerateArray(), u => u.GetProperty("username").GetString() == "amina");
        // The new account can sign in with the password it was created with.
        var amina = await server.SignInAsync("amina", "Caisse-2026");
        // The seller role alone lacks the catalogue right, so creating a product is refused.
        Assert.Equal("FORBIDDEN", (await amina.PostJson("api/create-product", SalesSteps.Cmd(new { id = Guid.NewGuid(), reference = "A1", name = "Vis", unit = "pcs", trackStock = false, priceMinor = 100, costMinor = 50, taxBps = 0, openingStockMilli = 0, identifiers = Array.Empty<object>() }))).Code);
        // The manager grants the catalogue right (api/edit-user); a stale version is refused; then deactivates her.
        object Edit(int version, bool active) => SalesSteps.Cmd(new { id, expectedVersion = version, displayName = "Amina", role = "Seller", active, permissions = new[] { "ManageCatalog" } });
        // The user starts at version 1, and this edit moves her to 2.
        SalesSteps.Ok(await m.PostJson("api/edit-user", Edit(1, true)));
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/edit-user", Edit(1, true))).Code);
        // The test signs in again after the grant, and the new session is then used to create a
        // product.
        amina = await server.SignInAsync("amina", "Caisse-2026");
        await SalesSteps.ProductAsync(amina, "Vis", 100);
        // Version 2 is now current. Deactivating her makes later logins fail with 401.
        SalesSteps.Ok(await m.PostJson("api/edit-user", Edit(2, false)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await LabServer.LoginAsync(server.Client(), "amina", "Caisse-2026")).Status);
    }
}

/// <summary>Job 6: products, search, tariffs, classification and families, unified article, internal barcodes,
/// scheduled price changes, shelf labels, supplier prices.</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesCatalogueTests(ServerFixture fx)
{
    [Fact]
    public async Task Product_is_created_found_priced_classified_and_repriced_with_its_shelf_label()
    {
        // Runs on the shared server. Fresh ids and a server-issued barcode keep it apart from
        // other tests.
        var m = await fx.Server.SignInAsync();
        var seller = await fx.Server.SignInAsync("vendeur");
        var id = Guid.NewGuid();
        var barcode = (await m.GetJson("api/next-internal-barcode")).Str("code")!;
        // The server issues 13 digits in this fixed pattern.
        Assert.Matches("^290[0-9]{10}$", barcode);
        // Only the identifier kind varies, so each attempt sends the same product and barcode.
        object Product(string kind) => SalesSteps.Cmd(new
        {
            id, reference = "MRT-" + id.ToString("N")[..6], name = "Marteau 500g", unit = "pcs", trackStock = true, priceMinor = 150_000, costMinor = 90_000,
            taxBps = 1900, openingStockMilli = 5_000, identifiers = new[] { new { kind, value = barcode } },
        });
        // An unknown identifier kind is refused before anything is created.
        Assert.Equal("INVALID_IDENTIFIER", (await m.PostJson("api/create-product", Product("inconnu"))).Code);
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/create-product", Product("barcode"))).Code);
        SalesSteps.Ok(await m.PostJson("api/create-product", Product("barcode")));
        // The seller finds the product by searching its barcode.
        Assert.Contains((await seller.GetJson("api/search?q=" + barcode)).Json.EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);

        // Tariffs and classification, each against the product's version.
        SalesSteps.Ok(await m.PostJson("api/products/tariffs", SalesSteps.Cmd(new { id, expectedVersion = 1, tariffs = new[] { new { name = "Gros", priceMinor = 130_000 } } })));
        // Classification expects version 2 now, so version 1 is refused.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/products/classification", SalesSteps.Cmd(new { id, expectedVersion = 1, classification = new { family = "Outillage" } }))).Code);
        SalesSteps.Ok(await m.PostJson("api/products/classification", SalesSteps.Cmd(new { id, expectedVersion = 2, classification = new { family = "Outillage", spec1 = "500 g" } })));
        Assert.Contains((await m.GetJson("api/family-list")).Json.GetProperty("items").EnumerateArray(), f => f.GetProperty("label").GetString() == "Outillage");
        // The action must be the English word Rename; the French one is refused.
        Assert.Equal("INVALID_ACTION", (await m.PostJson("api/change-family", SalesSteps.Cmd(new { action = "Renommer", family = "Outillage", name = "Outils" }))).Code);
        // moved counts the products whose family was renamed.
        Assert.Equal(1, (await m.PostJson("api/change-family", SalesSteps.Cmd(new { action = "Rename", family = "Outillage", name = "Outils" }))).Json.SalesLong("moved"));
        // The unified article shows both writes: the wholesale tariff and the renamed family.
        var article = (await m.GetJson($"api/unified-article/{id}")).Json.GetProperty("products")[0];
        Assert.Equal(130_000, article.GetProperty("tariffs")[0].SalesLong("priceMinor"));
        Assert.Equal("Outils", article.GetProperty("classification").GetProperty("family").GetString());
        // The till view lists the barcode among the product's codes.
        var till = (await seller.GetJson($"api/caisse-product/{id}")).Json;
        Assert.Contains(barcode, till.GetProperty("codes").EnumerateArray().Select(x => x.GetString()));

        // A price change scheduled in three days, applied now: the price moves and a shelf label waits.
        var change = Guid.NewGuid();
        var day = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(3));
        // With a date three days ahead, the change is only planned and the price stays at 150_000.
        var planned = await m.PostJson("api/save-price-change", SalesSteps.Cmd(new { id = change, expectedVersion = 0, effectiveDate = day, label = "Hausse", rule = "manual", lines = new[] { new { productId = id, oldMinor = 150_000, newMinor = 160_000 } } }));
        Assert.Equal("planifie", planned.Str("status"));
        Assert.Equal(150_000, (await m.GetJson($"api/product/{id}")).Json.SalesLong("priceMinor"));
        // No shelf label can be saved while the change is only planned.
        Assert.Equal("NOT_FOUND", (await m.PostJson("api/save-shelf-label", SalesSteps.Cmd(new { productId = id, format = "promo", copies = 2, note = "" }))).Code);
        // Applying now expects version 1, which the change got from its first save.
        Assert.Equal("applique", (await m.PostJson("api/price-change-action", SalesSteps.Cmd(new { id = change, expectedVersion = 1, action = "now" }))).Str("status"));
        Assert.Equal(160_000, (await m.GetJson($"api/product/{id}")).Json.SalesLong("priceMinor"));
        // 51 copies are refused, and 2 are accepted next.
        Assert.Equal("INVALID_COPIES", (await m.PostJson("api/save-shelf-label", SalesSteps.Cmd(new { productId = id, format = "promo", copies = 51, note = "" }))).Code);
        SalesSteps.Ok(await m.PostJson("api/save-shelf-label", SalesSteps.Cmd(new { productId = id, format = "promo", copies = 2, note = "" })));
        var sup = (await m.GetJson("api/sup-prix")).Json;
        var label = sup.GetProperty("labels").EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == id);
        // The label keeps the price before and after the change and the number of copies.
        Assert.Equal((150_000, 160_000, 2), (label.SalesLong("oldMinor"), label.SalesLong("newMinor"), label.GetProperty("copies").GetInt32()));
        Assert.Equal(160_000, sup.GetProperty("products").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id).SalesLong("priceMinor"));

        // Photo, through the product sheet: only a small JPEG is taken, then served back as is.
        var jpeg = Convert.FromHexString("FFD8FFC0000B080001000101011100FFDA0008010100003F0000FFD9");
        // The sheet is saved against the product's current version and reference, read just before
        // the save.
        var current = (await m.GetJson($"api/product/{id}")).Json;
        object Sheet(byte[] photo) => SalesSteps.Cmd(new
        {
            sheet = new
            {
                id, expectedVersion = current.GetProperty("version").GetInt32(), reference = current.GetProperty("reference").GetString(), name = "Marteau 500g",
                priceMinor = 160_000, costMinor = 90_000, taxBps = 1900, identifiers = new[] { new { kind = "barcode", value = barcode } },
                classification = new { family = "Outils" }, tariffs = Array.Empty<object>(), photo = new { base64 = Convert.ToBase64String(photo) },
            },
            info = new { }, infoVersion = 0,
        });
        // Three bytes that are not an image are refused as a photo.
        Assert.Equal("INVALID_PRODUCT_PHOTO", (await m.PostJson("api/save-catalogue-gros", Sheet([1, 2, 3]))).Code);
        SalesSteps.Ok(await m.PostJson("api/save-catalogue-gros", Sheet(jpeg)));
        // The seller gets back exactly the bytes that were saved.
        Assert.Equal(jpeg, await seller.GetByteArrayAsync($"api/product-photo/{id}"));

        // Regulated price (supplier price screen): a ceiling under the sheet's price is refused; the till gets the ceiling.
        Assert.Equal("REGULATED_PRICE", (await m.PostJson("api/save-sup-product-flag", SalesSteps.Cmd(new { productId = id, regulated = true, ceilingMinor = 180_000, reason = "Arrêté" }))).Code);
        // The till reports the accepted ceiling as ceilingMinor.
        SalesSteps.Ok(await m.PostJson("api/save-sup-product-flag", SalesSteps.Cmd(new { productId = id, regulated = true, ceilingMinor = 200_000, reason = "Arrêté" })));
        Assert.Equal(200_000, (await seller.GetJson($"api/caisse-product/{id}")).Json.SalesLong("ceilingMinor"));

        // Archiving (api/archive-product): refused while stock remains; a service is archived, once.
        var version = (await m.GetJson($"api/product/{id}")).Json.GetProperty("version").GetInt32();
        // The product still holds its opening 5 units, so it cannot be archived.
        Assert.Equal("PRODUCT_IN_USE", (await m.PostJson("api/archive-product", SalesSteps.Cmd(new { id, expectedVersion = version, archived = true }))).Code);
        // A product created with no stock can be archived.
        var service = await SalesSteps.ProductAsync(m, "Pose", 20_000, stockMilli: 0);
        SalesSteps.Ok(await m.PostJson("api/archive-product", SalesSteps.Cmd(new { id = service, expectedVersion = 1, archived = true })));
        Assert.Equal("True", (await m.GetJson($"api/product/{service}")).Str("archived"));
        // Archiving raised the service to version 2, so a second write at 1 conflicts.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/archive-product", SalesSteps.Cmd(new { id = service, expectedVersion = 1, archived = false }))).Code);
    }
}

/// <summary>Job 7: the till: init, product lookup, basket pricing, checkout, day view, POS returns and their reversals,
/// cash moves, poste code, ticket stamp, walk-in customer.</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesTillTests(ServerFixture fx)
{
    [Fact]
    public async Task Ticket_is_priced_checked_out_returned_and_the_return_reversed()
    {
        // A fresh server keeps the day view at exactly one ticket and this stock count exact.
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        var p = await SalesSteps.ProductAsync(m, "Câble 2 m", 50_000);
        Assert.Contains((await seller.GetJson("api/caisse-init")).Json.GetProperty("products").EnumerateArray(), x => x.GetProperty("id").GetGuid() == p);
        // The product starts with its default 10_000 milli of stock.
        Assert.Equal(10_000, (await seller.GetJson($"api/caisse-product/{p}")).Json.SalesLong("stockMilli"));
        // Pricing is a plain query without the command envelope and saves nothing.
        var priced = await seller.PostJson("api/caisse-price", new { lines = new[] { new { productId = p, quantityMilli = 3_000, productVersion = 1 } } });
        // 3 × 50_000 = 150_000, plus 19% tax of 28_500, gives 178_500.
        Assert.Equal(178_500, priced.Json.GetProperty("totals").SalesLong("totalMinor"));
        // A line discount is priced for anyone, but a seller's basket holding one needs the manager.
        var discounted = new[] { new { productId = p, quantityMilli = 1_000, productVersion = 1, discountBps = 1000, discountReason = "Fidèle" } };
        // 10% off 50_000 leaves 45_000, and with 19% tax that is 53_550.
        Assert.Equal(53_550, (await seller.PostJson("api/caisse-price", new { lines = discounted })).Json.GetProperty("totals").SalesLong("totalMinor"));
        // The same discounted lines are refused when the seller saves them as a draft.
        Assert.Equal("DISCOUNT_FORBIDDEN", (await seller.PostJson("api/save-draft", SalesSteps.Cmd(new { id = Guid.NewGuid(), expectedVersion = 0, customerName = "", lines = discounted }))).Code);

        // Checkout refusals: a stale basket version, and an unpaid rest without a customer.
        var unpaid = Guid.NewGuid();
        // The draft is saved at version 1, worth 50_000 plus tax, that is 59_500.
        SalesSteps.Ok(await seller.PostJson("api/save-draft", SalesSteps.Cmd(new { id = unpaid, expectedVersion = 0, customerName = "", lines = new[] { new { productId = p, quantityMilli = 1_000, productVersion = 1 } } })));
        // The draft is at 1, so checkout at 2 is stale.
        Assert.Equal("VERSION_CONFLICT", (await seller.PostJson("api/checkout", SalesSteps.Cmd(new { draftId = unpaid, expectedVersion = 2, receivedMinor = 59_500 }))).Code);
        // Receiving 100 of 59_500 with no customer would leave an unpaid rest, so it is refused.
        Assert.Equal("CUSTOMER_REQUIRED", (await seller.PostJson("api/checkout", SalesSteps.Cmd(new { draftId = unpaid, expectedVersion = 1, receivedMinor = 100 }))).Code);
        var sale = await SalesSteps.SellAsync(seller, p, 3_000, 200_000, method: "Cash");
        var totals = sale.Json.GetProperty("totals");
        // 200_000 received minus 178_500 gives 21_500 in change and nothing due.
        Assert.Equal((178_500, 21_500, 0), (totals.SalesLong("totalMinor"), totals.SalesLong("changeMinor"), totals.SalesLong("dueMinor")));
        // Only the completed checkout took stock: 10_000 − 3_000 = 7_000. The saved and refused
        // drafts took none.
        Assert.Equal(7_000, await SalesSteps.StockAsync(m, p));
        var day = (await seller.GetJson("api/caisse-day")).Json;
        // The refused checkouts add no ticket to the day.
        Assert.Equal((1, 178_500), (day.GetProperty("tickets").GetInt32(), day.SalesLong("totalMinor")));

        // POS return (api/receive-pos-return): stock comes back; the same reference twice is refused.
        var saleId = sale.Json.GetProperty("id").GetGuid();
        // Every call sends the reference RET-1, so a second return with the same reference meets
        // the duplicate check.
        object Return(long q) => SalesSteps.Cmd(new { saleId, reference = "RET-1", reason = "Défectueux", lines = new[] { new { productId = p, quantityMilli = q } } });
        var ret = await seller.PostJson("api/receive-pos-return", Return(1_000));
        SalesSteps.Ok(ret);
        Assert.Equal("DUPLICATE_POS_RETURN", (await seller.PostJson("api/receive-pos-return", Return(1_000))).Code);
        // One unit back: 7_000 + 1_000 = 8_000.
        Assert.Equal(8_000, await SalesSteps.StockAsync(m, p));
        Assert.Equal("RET-1", (await seller.GetJson($"api/pos-returns/{saleId}")).Json.EnumerateArray().Single().GetProperty("reference").GetString());
        // Its reversal needs the receivables right: refused to the seller, done by the manager, stock goes out again.
        object Reverse() => SalesSteps.Cmd(new { saleId, returnId = ret.Json.GetProperty("id").GetGuid(), reason = "Erreur de saisie" });
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/reverse-pos-return", Reverse())).Code);
        SalesSteps.Ok(await m.PostJson("api/reverse-pos-return", Reverse()));
        Assert.Single((await m.GetJson($"api/pos-return-reversals/{saleId}")).Json.EnumerateArray());
        // The reversal takes the returned unit out again, back to 7_000.
        Assert.Equal(7_000, await SalesSteps.StockAsync(m, p));
    }

    [Fact]
    public async Task Cash_moves_poste_code_ticket_stamp_and_walk_in_customer()
    {
        // A fresh server makes the first ticket of the poste number 000001 and starts with no
        // company profile.
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        // The seller's till is the poste "CAISSE1" (its cookie, as the till page keeps it).
        var jar = new CookieContainer();
        jar.Add(server.BaseAddress, new Cookie("mcpreview_poste", "CAISSE1"));
        // The seller uses a separate client with its own cookie jar, so every request carries the
        // poste cookie.
        var seller = new HttpClient(new HttpClientHandler { CookieContainer = jar }) { BaseAddress = server.BaseAddress };
        SalesSteps.Ok(await LabServer.LoginAsync(seller, "vendeur", "0000"));
        // The seller opens his till with a float, then takes cash out: never more than the drawer holds.
        var session = await seller.PostJson("api/open-cash-session", SalesSteps.Cmd(new { id = Guid.NewGuid(), openingFloatMinor = 1_000_000 }));
        SalesSteps.Ok(session);
        // A second session cannot be opened while the first is still open.
        Assert.Equal("CASH_SESSION_OPEN", (await seller.PostJson("api/open-cash-session", SalesSteps.Cmd(new { id = Guid.NewGuid(), openingFloatMinor = 0 }))).Code);
        var sessionId = session.Json.GetProperty("session").GetProperty("id").GetGuid();
        // A 300_000 withdrawal leaves 1_000_000 − 300_000 = 700_000 in the drawer.
        var moved = await seller.PostJson("api/cash-session-move", new { sessionId, kind = "Withdrawal", amountMinor = 300_000, reason = "Versement banque" });
        SalesSteps.Ok(moved);
        // 700_001 is one more than the 700_000 in the drawer.
        Assert.Equal("WITHDRAWAL_TOO_LARGE", (await seller.PostJson("api/cash-session-move", new { sessionId, kind = "Withdrawal", amountMinor = 700_001, reason = "Trop" })).Code);
        // An unknown move kind is refused.
        Assert.Equal("INVALID_MOVE", (await seller.PostJson("api/cash-session-move", new { sessionId, kind = "Autre", amountMinor = 1, reason = "?" })).Code);
        var summary = (await seller.GetJson("api/caisse-init")).Json.GetProperty("session").GetProperty("summary");
        Assert.Equal((300_000, 700_000), (summary.SalesLong("withdrawalsMinor"), summary.SalesLong("expectedCashMinor")));

        // Poste code: set by the manager only; the tickets of that poste's open till then carry it.
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/poste-code", new { poste = "CAISSE1", code = "K7" })).Code);
        // K-7 is refused as a poste code. The lower-case k7 is accepted and returned as K7.
        Assert.Equal("POSTE_CODE", (await m.PostJson("api/poste-code", new { poste = "CAISSE1", code = "K-7" })).Code);
        Assert.Equal("K7", (await m.PostJson("api/poste-code", new { poste = "CAISSE1", code = "k7" })).Str("poste"));
        var p = await SalesSteps.ProductAsync(m, "Pile", 10_000);
        // The first ticket of this poste carries the code K7 and sequence 000001.
        Assert.Equal("T-K7-000001", (await SalesSteps.SellAsync(seller, p, 1_000, 20_000)).Str("number"));
        // Ticket stamp (once the company is set up): the till is told to print the stamp duty on tickets.
        SalesSteps.Ok(await m.PostJson("api/company", SalesSteps.Profile(0)));
        // The stamp stays off even after the company is set up.
        Assert.Equal("False", (await seller.GetJson("api/caisse-init")).Str("stampOnTickets"));
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/set-ticket-stamp", SalesSteps.Cmd(new { on = true }))).Code);
        SalesSteps.Ok(await m.PostJson("api/set-ticket-stamp", SalesSteps.Cmd(new { on = true })));
        Assert.Equal("True", (await seller.GetJson("api/caisse-init")).Str("stampOnTickets"));
        // Walk-in customer: none until it is ensured, then the same one every time.
        Assert.Null((await seller.GetJson("api/customers/walk-in")).Str("id"));
        // The manager's post, with no body, creates the walk-in customer.
        var walkIn = (await m.PostJson("api/customers/walk-in", null)).Str("id");
        Assert.NotNull(walkIn);
        Assert.Equal(walkIn, (await seller.GetJson("api/customers/walk-in")).Str("id"));
    }
}

/// <summary>Job 8: customers, accounts, statements, customer tariffs, payments and batches (receipt HTML), cheques
/// rejected and represented, payment reversals.</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesReceivablesTests(ServerFixture fx)
{
    [Fact]
    public async Task Credit_sale_is_paid_reversed_rejected_and_represented_on_the_customer_account()
    {
        // Runs on the shared server. The customer and product are new, so the balances read here
        // belong to this test only.
        var m = await fx.Server.SignInAsync();
        var seller = await fx.Server.SignInAsync("vendeur");
        var customer = await SalesSteps.CustomerAsync(m, "Entreprise Benali");
        // With no tax, 2 units at 100_000 come to exactly 200_000.
        var p = await SalesSteps.ProductAsync(m, "Ciment 50 kg", 100_000, taxBps: 0, stockMilli: 100_000);
        // Customer tariff: the preferred tariff is kept on the customer, against its version.
        SalesSteps.Ok(await m.PostJson("api/customers/tariff", SalesSteps.Cmd(new { id = customer, expectedVersion = 0, preferredTariffName = "Gros" })));
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/customers/tariff", SalesSteps.Cmd(new { id = customer, expectedVersion = 0, preferredTariffName = "Détail" }))).Code);
        Assert.Equal("Gros", (await m.GetJson("api/customers")).Json.EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == customer).GetProperty("preferredTariffName").GetString());

        // Receiving 0 leaves the whole 200_000 due on the customer's account.
        var sale = (await SalesSteps.SellAsync(m, p, 2_000, 0, customer)).Json.GetProperty("id").GetGuid();
        // Reads what the customer owes after each step.
        async Task<long> Due() => (await m.GetJson($"api/customers/{customer}/account")).Json.SalesLong("dueMinor");
        Assert.Equal(200_000, await Due());

        // A single payment, then its reversal (seller refused).
        var pay = await m.PostJson("api/customer-payments", SalesSteps.Cmd(new { saleId = sale, amountMinor = 50_000, method = "Cash" }));
        SalesSteps.Ok(pay);
        Assert.Equal(150_000, await Due());
        object Reverse() => SalesSteps.Cmd(new { saleId = sale, paymentId = pay.Json.GetProperty("id").GetGuid(), reason = "Erreur de saisie" });
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/reverse-customer-payment", Reverse())).Code);
        SalesSteps.Ok(await m.PostJson("api/reverse-customer-payment", Reverse()));
        // The reversal puts the 50_000 back: 200_000 due.
        Assert.Equal(200_000, await Due());
        Assert.Single((await m.GetJson($"api/customer-payment-reversals/{sale}")).Json.EnumerateArray());

        // A batch paid by cheque, with its receipt; the cheque comes back unpaid, then is presented again.
        var batch = await m.PostJson("api/customer-payment-batches", SalesSteps.Cmd(new { customerId = customer, allocations = new[] { new { saleId = sale, amountMinor = 80_000 } }, method = "Cheque", reference = "CHQ-778" }));
        SalesSteps.Ok(batch);
        // 200_000 − 80_000 leaves 120_000 due.
        Assert.Equal(120_000, await Due());
        var receipt = await m.GetAsync($"api/customer-payment-batches/{batch.Str("id")}/receipt.html?lang=fr");
        Assert.Equal("text/html", receipt.Content.Headers.ContentType?.MediaType);
        Assert.Contains("CHQ-778", await receipt.Content.ReadAsStringAsync());
        // The batch's single allocation holds the payment id of the cheque.
        var cheque = new[] { new { saleId = sale, paymentId = batch.Json.GetProperty("allocations")[0].GetProperty("paymentId").GetGuid() } };
        SalesSteps.Ok(await m.PostJson("api/reject-customer-cheque", SalesSteps.Cmd(new { payments = cheque, reason = "Sans provision" })));
        // The rejected cheque no longer counts, so 200_000 is due again.
        Assert.Equal(200_000, await Due());
        // A cheque already rejected cannot be rejected a second time.
        Assert.Equal("PAYMENT_REVERSED", (await m.PostJson("api/reject-customer-cheque", SalesSteps.Cmd(new { payments = cheque, reason = "Encore" }))).Code);
        // Presenting it again must state the same 80_000 and the same allocation, and the amount
        // owed goes back to 120_000.
        SalesSteps.Ok(await m.PostJson("api/represent-customer-cheque", SalesSteps.Cmd(new { payments = cheque, expectedAmountMinor = 80_000, expectedAllocations = new[] { new { saleId = sale, amountMinor = 80_000 } }, reference = "CHQ-778" })));
        Assert.Equal(120_000, await Due());
        var statement = (await m.GetJson($"api/customers/{customer}/statement")).Json;
        Assert.Equal(sale, statement.GetProperty("invoices")[0].GetProperty("sale").GetProperty("id").GetGuid());
        // An unknown query parameter is refused.
        Assert.Equal("INVALID_REQUEST", (await m.GetJson($"api/customers/{customer}/statement?x=")).Code);
        // Archiving (api/archive-customer): refused while the customer owes; a customer without debt is archived.
        Assert.Equal("PARTNER_IN_USE", (await m.PostJson("api/archive-customer", SalesSteps.Cmd(new { id = customer, expectedVersion = 1, archived = true }))).Code);
        var quiet = await SalesSteps.CustomerAsync(m, "Client sans dette");
        // A customer who owes nothing can be archived at version 0.
        Assert.Equal("True", (await m.PostJson("api/archive-customer", SalesSteps.Cmd(new { id = quiet, expectedVersion = 0, archived = true }))).Str("archived"));
    }

    [Fact]
    public async Task Containers_are_declared_and_a_sale_draws_from_the_opened_one_first()
    {
        var m = await fx.Server.SignInAsync();
        // With no tax and 30_000 milli in stock, all of it starts outside any container.
        var p = await SalesSteps.ProductAsync(m, "Semoule", 10_000, taxBps: 0, stockMilli: 30_000);
        var (full, opened) = (Guid.NewGuid(), Guid.NewGuid());
        // The two containers hold 25_000 + 5_000 = 30_000, which matches the stock outside
        // containers.
        object Declare(long unassigned, string kind) => SalesSteps.Cmd(new
        {
            productId = p, expectedProductVersion = 1, expectedRevision = 1, expectedUnassignedMilli = unassigned, reason = "Inventaire",
            items = new[] { new { id = full, label = "S-01", kind, capacityMilli = 25_000, remainingMilli = 25_000 }, new { id = opened, label = "S-02", kind, capacityMilli = 25_000, remainingMilli = 5_000 } },
        });
        // Bouteille is not an accepted container kind, so the declaration is refused.
        Assert.Equal("CONTAINER_INVALID", (await m.PostJson("api/containers/declare", Declare(30_000, "Bouteille"))).Code);
        // The stated 29_000 does not match the 30_000 actually outside containers, so the
        // declaration is refused.
        Assert.Equal("CONTAINER_CHANGED", (await m.PostJson("api/containers/declare", Declare(29_000, "Sack"))).Code);
        SalesSteps.Ok(await m.PostJson("api/containers/declare", Declare(30_000, "Sack")));
        Assert.Contains(p.ToString(), (await m.GetJson("api/containers/tracked")).Text);
        // For 7_000, the opened container gives its last 5_000 first, and the full one gives the
        // remaining 2_000.
        var plan = (await m.GetJson($"api/containers/{p}/plan?quantityMilli=7000")).Json.GetProperty("takes");
        Assert.Equal([(opened, 5_000L), (full, 2_000L)], plan.EnumerateArray().Select(t => (t.GetProperty("id").GetGuid(), t.SalesLong("quantityMilli"))).ToArray());
        var sale = (await SalesSteps.SellAsync(m, p, 7_000, 70_000)).Json.GetProperty("id").GetGuid();
        var moves = (await m.GetJson($"api/containers/sales/{sale}")).Json.EnumerateArray().Select(x => (x.GetProperty("label").GetString(), x.SalesLong("afterMilli"))).OrderBy(x => x.Item1).ToArray();
        // The sale follows that plan: S-01 goes from 25_000 to 23_000, and S-02 goes from 5_000 to
        // 0.
        Assert.Equal([("S-01", 23_000L), ("S-02", 0L)], moves);
        var state = (await m.GetJson($"api/containers/{p}")).Json;
        // 30_000 − 7_000 leaves 23_000 in stock, all of it in containers, with nothing left
        // outside.
        Assert.Equal((23_000, 0), (state.GetProperty("stock").SalesLong("quantityMilli"), state.SalesLong("unassignedMilli")));
    }
}

/// <summary>Job 9: quotes: create, list, counter preview, accept, cancel.</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesQuotesTests(ServerFixture fx)
{
    [Fact]
    public async Task Quote_is_listed_accepted_into_a_basket_previewed_at_the_counter_and_another_cancelled()
    {
        var m = await fx.Server.SignInAsync();
        var customer = await SalesSteps.CustomerAsync(m, "Société Amrani");
        var p = await SalesSteps.ProductAsync(m, "Peinture 5 L", 100_000, taxBps: 0);
        // Each quote is for the same customer and product, valid for 15 days. Only the quantity
        // varies.
        async Task<Guid> QuoteAsync(long q)
        {
            var id = Guid.NewGuid();
            SalesSteps.Ok(await m.PostJson("api/quotes", SalesSteps.Cmd(new { id, customerId = customer, validUntil = DateTimeOffset.UtcNow.AddDays(15), lines = new[] { new { productId = p, quantityMilli = q, productVersion = 1 } } })));
            return id;
        }
        var quote = await QuoteAsync(5_000);
        var listed = (await m.GetJson("api/quotes")).Json.EnumerateArray().Single(q => q.GetProperty("id").GetGuid() == quote);
        // With no tax, 5 × 100_000 = 500_000. A new quote is listed as Issued.
        Assert.Equal(("Issued", 500_000), (listed.GetProperty("status").GetString(), listed.GetProperty("totals").SalesLong("totalMinor")));

        // A new quote is at version 1, so version 2 is stale.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/quotes/accept", SalesSteps.Cmd(new { quoteId = quote, expectedVersion = 2 }))).Code);
        // Accepting the quote turns it into a basket and raises the quote to version 2.
        var basket = await m.PostJson("api/quotes/accept", SalesSteps.Cmd(new { quoteId = quote, expectedVersion = 1 }));
        SalesSteps.Ok(basket);
        var accepted = (await m.GetJson($"api/quotes/{quote}")).Json;
        Assert.Equal("Accepted", accepted.GetProperty("status").GetString());
        var draft = accepted.GetProperty("draftId").GetGuid();
        Assert.Equal(quote, basket.Json.GetProperty("quoteId").GetGuid());
        // Counter preview of the accepted quote's basket; a basket that is not the quote's is refused.
        var preview = await m.PostJson("api/quote-counter-preview", new { draftId = draft, expectedVersion = 1, quoteId = quote });
        Assert.Equal(500_000, preview.Json.GetProperty("price").GetProperty("totals").SalesLong("totalMinor"));
        var stranger = Guid.NewGuid();
        // The same customer and lines, but in a draft that is not the quote's basket.
        SalesSteps.Ok(await m.PostJson("api/save-draft", SalesSteps.Cmd(new { id = stranger, expectedVersion = 0, customerName = "Société Amrani", customerId = customer, lines = new[] { new { productId = p, quantityMilli = 5_000, productVersion = 1 } } })));
        Assert.Equal("QUOTE_DRAFT_MISMATCH", (await m.PostJson("api/quote-counter-preview", new { draftId = stranger, expectedVersion = 1, quoteId = quote })).Code);
        // An accepted quote can no longer be cancelled.
        Assert.Equal("QUOTE_CLOSED", (await m.PostJson("api/quotes/cancel", SalesSteps.Cmd(new { quoteId = quote, expectedVersion = 2, reason = "Trop tard" }))).Code);

        var other = await QuoteAsync(1_000);
        // The second quote is still Issued at version 1, so it can be cancelled, and the reason is
        // kept.
        var cancelled = await m.PostJson("api/quotes/cancel", SalesSteps.Cmd(new { quoteId = other, expectedVersion = 1, reason = "Client a renoncé" }));
        Assert.Equal(("Cancelled", "Client a renoncé"), (cancelled.Str("status"), cancelled.Str("cancellationReason")));
        // A cancelled quote can no longer be accepted.
        Assert.Equal("QUOTE_CLOSED", (await m.PostJson("api/quotes/accept", SalesSteps.Cmd(new { quoteId = other, expectedVersion = 2 }))).Code);
    }
}
