using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Calls shared by the operations jobs' tests: the command envelope, products, customers, suppliers.</summary>
static class OperationsApi
{
    /// <summary>POST a command ({commandId, request}); asserts 200 and returns the answer.</summary>
    public static async Task<Reply> Ok(this HttpClient c, string path, object request)
    {
        var r = await c.PostJson(path, new { commandId = Guid.NewGuid(), request });
        Assert.True(r.Status == HttpStatusCode.OK, $"{path} : {r}");
        return r;
    }

    public static Task<Reply> Cmd(this HttpClient c, string path, object request) => c.PostJson(path, new { commandId = Guid.NewGuid(), request });

    public static async Task<Reply> Read(this HttpClient c, string path)
    {
        var r = await c.GetJson(path);
        Assert.True(r.Status == HttpStatusCode.OK, $"{path} : {r}");
        return r;
    }

    /// <summary>A stock article (1 unit = 1000 milli), with its opening stock.</summary>
    public static async Task<Guid> ProductAsync(this HttpClient c, long openingMilli = 0, long priceMinor = 50000, long costMinor = 30000)
    {
        var id = Guid.NewGuid();
        var r = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        await c.Ok("api/create-product", new { id, reference = "OP-" + r, name = "Article " + r, unit = "pièce", trackStock = true,
            priceMinor, costMinor, taxBps = 1900, openingStockMilli = openingMilli, identifiers = Array.Empty<object>() });
        return id;
    }

    public static async Task<long> StockAsync(this HttpClient c, Guid product) => (await c.Read($"api/product/{product}")).Json.GetProperty("stockMilli").GetInt64();

    public static async Task<Guid> CustomerAsync(this HttpClient c)
    {
        var id = Guid.NewGuid();
        await c.Ok("api/customers", new { id, code = "C" + id.ToString("N")[..8], name = "Client " + id.ToString("N")[..6] });
        return id;
    }

    public static async Task<Guid> SupplierAsync(this HttpClient c)
    {
        var id = Guid.NewGuid();
        await c.Ok("api/suppliers", new { id, code = "F" + id.ToString("N")[..8], name = "Fournisseur " + id.ToString("N")[..6], taxId = "", phone = "0550000000" });
        return id;
    }

    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static long Long(this JsonElement e, string name) => e.GetProperty(name).GetInt64();
    public static string? S(this JsonElement e, string name) => e.GetProperty(name).GetString();
}

/// <summary>Job 10: customer orders, deliveries, invoices and sales documents.</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsSalesTests(ServerFixture fx)
{
    [Fact]
    public async Task Customer_order_is_delivered_in_part_then_invoiced()
    {
        var c = await fx.Server.SignInAsync();
        var product = await c.ProductAsync(10_000);
        var customer = await c.CustomerAsync();
        var order = (await c.Ok("api/customer-orders", new { id = Guid.NewGuid(), customerId = customer,
            lines = new[] { new { productId = product, quantityMilli = 4000, productVersion = 1 } } })).Json;
        var orderId = order.GetProperty("id").GetGuid();
        Assert.Equal(10_000, await c.StockAsync(product)); // an order reserves nothing yet
        // Delivering more than ordered is refused; a part delivery takes stock out.
        var over = await c.Cmd("api/customer-orders/deliver", new { orderId, expectedVersion = order.Int("version"), reference = "BL-1",
            lines = new[] { new { productId = product, quantityMilli = 5000 } } });
        Assert.Equal(HttpStatusCode.Conflict, over.Status);
        var delivered = await c.Ok("api/customer-orders/deliver", new { orderId, expectedVersion = order.Int("version"), reference = "BL-1",
            lines = new[] { new { productId = product, quantityMilli = 3000 } } });
        Assert.Equal(7_000, await c.StockAsync(product));
        var progress = (await c.Read($"api/customer-orders/{orderId}")).Json;
        Assert.Equal(1000, progress.GetProperty("remaining")[0].Long("quantityMilli"));
        // A stale version is refused; the invoice covers what was delivered.
        Assert.Equal("VERSION_CONFLICT", (await c.Cmd("api/customer-orders/invoice", new { orderId, expectedVersion = order.Int("version") })).Code);
        var version = progress.GetProperty("order").Int("version");
        await c.Ok("api/customer-orders/invoice", new { orderId, expectedVersion = version });
        var invoices = (await c.Read($"api/customer-orders/{orderId}/invoices")).Json;
        Assert.Equal(1, invoices.GetArrayLength());
    }
}

/// <summary>Job 11: suppliers, purchase documents, supplier invoices and payments.</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsPurchaseTests(ServerFixture fx)
{
    [Fact]
    public async Task Direct_purchase_receives_stock_and_its_invoice_is_paid_within_its_balance()
    {
        var c = await fx.Server.SignInAsync();
        var supplier = await c.SupplierAsync();
        await c.Ok("api/suppliers/details", new { id = supplier, expectedVersion = 1, details = new { phone = "0661223344", address = "Zone industrielle, Sétif" } });
        var product = await c.ProductAsync();
        Assert.Equal("INVALID_KIND", (await c.Cmd("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Facture", supplierId = supplier,
            lines = new[] { new { productId = product, quantityMilli = 5000, unitCostMinor = 20000, taxBps = 0 } } })).Code);
        var doc = (await c.Ok("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Receipt", supplierId = supplier, reference = "BL-77",
            invoiceNumber = "FA-2026-9", lines = new[] { new { productId = product, quantityMilli = 5000, unitCostMinor = 20000, taxBps = 0 } } })).Json;
        Assert.Equal(5000, await c.StockAsync(product));
        var invoiceId = doc.GetProperty("invoiceId").GetGuid();
        var view = (await c.Read($"api/suppliers/{supplier}")).Json;
        Assert.Equal("Zone industrielle, Sétif", view.GetProperty("supplier").S("address"));
        Assert.Equal(100000, view.GetProperty("balance").Long("dueMinor"));
        // A payment above what is left is refused; a part payment leaves the rest due.
        Assert.Equal("OVERPAYMENT", (await c.Cmd("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId, amountMinor = 100001, method = "Transfer" })).Code);
        await c.Ok("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId, amountMinor = 40000, method = "Transfer", reference = "VIR-1" });
        view = (await c.Read($"api/suppliers/{supplier}")).Json;
        Assert.Equal(60000, view.GetProperty("balance").Long("dueMinor"));
        Assert.Equal("PartiallyPaid", view.GetProperty("invoices")[0].S("status"));
        var purchases = (await c.Read("api/purchase-documents")).Json;
        Assert.Contains(purchases.GetProperty("rows").EnumerateArray(), r => r.S("number") == "FA-2026-9" || r.S("orderNumber") == doc.S("orderNumber"));
    }

    [Fact]
    public async Task Supplier_invoice_bills_only_what_was_received_and_not_yet_billed()
    {
        var c = await fx.Server.SignInAsync();
        var supplier = await c.SupplierAsync();
        var product = await c.ProductAsync();
        var line = new[] { new { productId = product, quantityMilli = 3000, unitCostMinor = 10000, taxBps = 1900 } };
        var order = (await c.Ok("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Order", supplierId = supplier, lines = line })).Json;
        Assert.Equal(0, await c.StockAsync(product)); // an order takes nothing in
        object Bill(Guid orderId, long milli) => new { id = Guid.NewGuid(), purchaseOrderId = orderId, number = "FA-" + milli,
            invoiceDate = DateTimeOffset.UtcNow, dueDate = DateTimeOffset.UtcNow.AddDays(30),
            lines = new[] { new { productId = product, quantityMilli = milli, unitCostMinor = 10000, taxBps = 1900 } } };
        Assert.Equal("OVER_INVOICED", (await c.Cmd("api/supplier-invoices", Bill(order.GetProperty("orderId").GetGuid(), 3000))).Code);
        var received = (await c.Ok("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Receipt", supplierId = supplier, lines = line })).Json;
        var orderId = received.GetProperty("orderId").GetGuid();
        Assert.Equal(3000, await c.StockAsync(product));
        var bill = (await c.Ok("api/supplier-invoices", Bill(orderId, 2000))).Json;
        Assert.Equal(23800, bill.Long("totalMinor"));
        Assert.Equal("OVER_INVOICED", (await c.Cmd("api/supplier-invoices", Bill(orderId, 1001))).Code);
        await c.Ok("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId = bill.GetProperty("id").GetGuid(), amountMinor = 23800, method = "Cash" });
        var view = (await c.Read($"api/suppliers/{supplier}")).Json;
        Assert.Equal(("Paid", 0L), (view.GetProperty("invoices")[0].S("status"), view.GetProperty("balance").Long("dueMinor")));
    }
}
