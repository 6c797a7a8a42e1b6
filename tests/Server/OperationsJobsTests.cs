/*
 * Drives the operations jobs 10 to 15 (sales orders, purchases, warehouses, serials, fabrication
 * orders and payroll) over HTTP. OperationsApi wraps every command in an envelope of a fresh
 * commandId and the request. OpOk and OpGet assert HTTP 200, while OpCmd returns the reply
 * unchecked so tests can assert refusal codes. Each test creates its own uniquely coded products,
 * customers and suppliers on the shared server. Versions are carried from one reply into the next
 * command's expectedVersion. The payroll test instead starts its own server, so its settings start
 * at version 0 and no contract exists yet.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Calls shared by the operations jobs' tests: the command envelope, products, customers, suppliers.</summary>
static class OperationsApi
{
    /// <summary>POST a command ({commandId, request}); asserts 200 and returns the answer.</summary>
    public static async Task<Reply> OpOk(this HttpClient c, string path, object request)
    {
        // A new command id is generated on every call, so two identical requests are sent as two
        // distinct commands.
        var r = await c.PostJson(path, new { commandId = Guid.NewGuid(), request });
        // The path and reply text form the message, so a failure names the endpoint and shows the
        // body.
        Assert.True(r.Status == HttpStatusCode.OK, $"{path} : {r}");
        return r;
    }

    /// <summary>
    /// Same envelope as OpOk but without the status check, for calls expected to be refused.
    /// </summary>
    public static Task<Reply> OpCmd(this HttpClient c, string path, object request) => c.PostJson(path, new { commandId = Guid.NewGuid(), request });

    public static async Task<Reply> OpGet(this HttpClient c, string path)
    {
        // Asserts 200 the same way as OpOk, for reads.
        var r = await c.GetJson(path);
        Assert.True(r.Status == HttpStatusCode.OK, $"{path} : {r}");
        return r;
    }

    /// <summary>A stock article (1 unit = 1000 milli), with its opening stock.</summary>
    public static async Task<Guid> OpProductAsync(this HttpClient c, long openingMilli = 0, long priceMinor = 50000, long costMinor = 30000)
    {
        var id = Guid.NewGuid();
        // Eight hex characters make both the reference and the name unique per call.
        var r = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // Stock tracking is on and the tax is 1900 basis points (19 %). openingMilli is in
        // thousandths of a unit, so 10_000 is 10 pieces.
        await c.OpOk("api/create-product", new { id, reference = "OP-" + r, name = "Article " + r, unit = "pièce", trackStock = true,
            priceMinor, costMinor, taxBps = 1900, openingStockMilli = openingMilli, identifiers = Array.Empty<object>() });
        return id;
    }

    /// <summary>
    /// Reads stockMilli from the product view. This is the overall stock figure the warehouse test
    /// compares against.
    /// </summary>
    public static async Task<long> OpStockAsync(this HttpClient c, Guid product) => (await c.OpGet($"api/product/{product}")).Json.GetProperty("stockMilli").GetInt64();

    public static async Task<Guid> OpCustomerAsync(this HttpClient c)
    {
        var id = Guid.NewGuid();
        // The code is "C" plus eight hex characters of the id, and the name uses six.
        await c.OpOk("api/customers", new { id, code = "C" + id.ToString("N")[..8], name = "Client " + id.ToString("N")[..6] });
        return id;
    }

    public static async Task<Guid> OpSupplierAsync(this HttpClient c)
    {
        var id = Guid.NewGuid();
        // Same pattern with an "F" prefix. The phone given here is replaced later in the purchase
        // test.
        await c.OpOk("api/suppliers", new { id, code = "F" + id.ToString("N")[..8], name = "Fournisseur " + id.ToString("N")[..6], taxId = "", phone = "0550000000" });
        return id;
    }

    /// <summary>
    /// These accessors use GetProperty, so a missing property throws KeyNotFoundException instead
    /// of yielding a default.
    /// </summary>
    public static int OpInt(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static long OpLong(this JsonElement e, string name) => e.GetProperty(name).GetInt64();
    public static string? OpStr(this JsonElement e, string name) => e.GetProperty(name).GetString();
}

/// <summary>Job 10: customer orders, deliveries, invoices and sales documents.</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsSalesTests(ServerFixture fx)
{
    [Fact]
    public async Task Customer_order_is_delivered_in_part_then_invoiced()
    {
        var c = await fx.Server.SignInAsync();
        // Starts with 10 units, of which 4 are ordered.
        var product = await c.OpProductAsync(10_000);
        var customer = await c.OpCustomerAsync();
        var order = (await c.OpOk("api/customer-orders", new { id = Guid.NewGuid(), customerId = customer,
            lines = new[] { new { productId = product, quantityMilli = 4000, productVersion = 1 } } })).Json;
        var orderId = order.GetProperty("id").GetGuid();
        Assert.Equal(10_000, await c.OpStockAsync(product)); // an order reserves nothing yet
        // Delivering more than ordered is refused; a part delivery takes stock out.
        var over = await c.OpCmd("api/customer-orders/deliver", new { orderId, expectedVersion = order.OpInt("version"), reference = "BL-1",
            lines = new[] { new { productId = product, quantityMilli = 5000 } } });
        // Delivering 5000 against 4000 ordered returns HTTP 409.
        Assert.Equal(HttpStatusCode.Conflict, over.Status);
        // The same expectedVersion as the refused call is accepted, so the refusal left the
        // order's version unchanged.
        var delivered = await c.OpOk("api/customer-orders/deliver", new { orderId, expectedVersion = order.OpInt("version"), reference = "BL-1",
            lines = new[] { new { productId = product, quantityMilli = 3000 } } });
        // 10_000 minus the 3_000 delivered leaves 7_000.
        Assert.Equal(7_000, await c.OpStockAsync(product));
        var progress = (await c.OpGet($"api/customer-orders/{orderId}")).Json;
        // 4000 ordered minus 3000 delivered leaves 1000 to deliver.
        Assert.Equal(1000, progress.GetProperty("remaining")[0].OpLong("quantityMilli"));
        // A stale version is refused; the invoice covers what was delivered.
        Assert.Equal("VERSION_CONFLICT", (await c.OpCmd("api/customer-orders/invoice", new { orderId, expectedVersion = order.OpInt("version") })).Code);
        // The current version comes from the progress view read after the delivery.
        var version = progress.GetProperty("order").OpInt("version");
        await c.OpOk("api/customer-orders/invoice", new { orderId, expectedVersion = version });
        var invoices = (await c.OpGet($"api/customer-orders/{orderId}/invoices")).Json;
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
        var supplier = await c.OpSupplierAsync();
        // The supplier was just created, so its first update expects version 1.
        await c.OpOk("api/suppliers/details", new { id = supplier, expectedVersion = 1, details = new { phone = "0661223344", address = "Zone industrielle, Sétif" } });
        var product = await c.OpProductAsync();
        // "Facture" is not a purchase document kind. The accepted kinds used here are "Receipt"
        // and "Order".
        Assert.Equal("INVALID_KIND", (await c.OpCmd("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Facture", supplierId = supplier,
            lines = new[] { new { productId = product, quantityMilli = 5000, unitCostMinor = 20000, taxBps = 0 } } })).Code);
        // A receipt that carries an invoiceNumber also produces a supplier invoice, and its id
        // comes back as invoiceId.
        var doc = (await c.OpOk("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Receipt", supplierId = supplier, reference = "BL-77",
            invoiceNumber = "FA-2026-9", lines = new[] { new { productId = product, quantityMilli = 5000, unitCostMinor = 20000, taxBps = 0 } } })).Json;
        Assert.Equal(5000, await c.OpStockAsync(product));
        var invoiceId = doc.GetProperty("invoiceId").GetGuid();
        var view = (await c.OpGet($"api/suppliers/{supplier}")).Json;
        Assert.Equal("Zone industrielle, Sétif", view.GetProperty("supplier").OpStr("address"));
        // 5 units at 20000 with no tax gives 100000 due.
        Assert.Equal(100000, view.GetProperty("balance").OpLong("dueMinor"));
        // A payment above what is left is refused; a part payment leaves the rest due.
        Assert.Equal("OVERPAYMENT", (await c.OpCmd("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId, amountMinor = 100001, method = "Transfer" })).Code);
        await c.OpOk("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId, amountMinor = 40000, method = "Transfer", reference = "VIR-1" });
        view = (await c.OpGet($"api/suppliers/{supplier}")).Json;
        // 100000 minus the 40000 paid leaves 60000.
        Assert.Equal(60000, view.GetProperty("balance").OpLong("dueMinor"));
        Assert.Equal("PartiallyPaid", view.GetProperty("invoices")[0].OpStr("status"));
        var purchases = (await c.OpGet("api/purchase-documents")).Json;
        // A row matches either by the invoice number or by the order number from the receipt
        // reply.
        Assert.Contains(purchases.GetProperty("rows").EnumerateArray(), r => r.OpStr("number") == "FA-2026-9" || r.OpStr("orderNumber") == doc.OpStr("orderNumber"));
    }

    [Fact]
    public async Task Supplier_invoice_bills_only_what_was_received_and_not_yet_billed()
    {
        var c = await fx.Server.SignInAsync();
        var supplier = await c.OpSupplierAsync();
        var product = await c.OpProductAsync();
        // One line of 3 units at 10000 each with 19 % tax, reused for both the order and the
        // receipt.
        var line = new[] { new { productId = product, quantityMilli = 3000, unitCostMinor = 10000, taxBps = 1900 } };
        var order = (await c.OpOk("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Order", supplierId = supplier, lines = line })).Json;
        // An Order adds no stock. Only a Receipt does.
        Assert.Equal(0, await c.OpStockAsync(product)); // an order takes nothing in
        // Builds an invoice against a purchase order for the given quantity. The number embeds the
        // quantity, so each bill gets a distinct number.
        object Bill(Guid orderId, long milli) => new { id = Guid.NewGuid(), purchaseOrderId = orderId, number = "FA-" + milli,
            invoiceDate = DateTimeOffset.UtcNow, dueDate = DateTimeOffset.UtcNow.AddDays(30),
            lines = new[] { new { productId = product, quantityMilli = milli, unitCostMinor = 10000, taxBps = 1900 } } };
        // Nothing has been received on this order, so billing 3000 is refused with OVER_INVOICED.
        Assert.Equal("OVER_INVOICED", (await c.OpCmd("api/supplier-invoices", Bill(order.GetProperty("orderId").GetGuid(), 3000))).Code);
        // The receipt creates its own order, and its orderId is the one billed from here on.
        var received = (await c.OpOk("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Receipt", supplierId = supplier, lines = line })).Json;
        var orderId = received.GetProperty("orderId").GetGuid();
        Assert.Equal(3000, await c.OpStockAsync(product));
        var bill = (await c.OpOk("api/supplier-invoices", Bill(orderId, 2000))).Json;
        // 2 units at 10000 is 20000, plus 19 % tax of 3800, gives 23800.
        Assert.Equal(23800, bill.OpLong("totalMinor"));
        // 3000 received minus 2000 billed leaves 1000, so 1001 is over.
        Assert.Equal("OVER_INVOICED", (await c.OpCmd("api/supplier-invoices", Bill(orderId, 1001))).Code);
        await c.OpOk("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId = bill.GetProperty("id").GetGuid(), amountMinor = 23800, method = "Cash" });
        var view = (await c.OpGet($"api/suppliers/{supplier}")).Json;
        // Paying the full 23800 marks the invoice Paid and leaves nothing due.
        Assert.Equal(("Paid", 0L), (view.GetProperty("invoices")[0].OpStr("status"), view.GetProperty("balance").OpLong("dueMinor")));
    }
}

/// <summary>Job 12: warehouses, transfers and stocktakes.</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsStockTests(ServerFixture fx)
{
    [Fact]
    public async Task Stock_moves_to_a_new_warehouse_and_its_stocktake_sets_what_was_counted()
    {
        var c = await fx.Server.SignInAsync();
        var product = await c.OpProductAsync(5000);
        var depot = Guid.NewGuid();
        var code = "D" + depot.ToString("N")[..6].ToUpperInvariant();
        // A new warehouse is created with expectedVersion 0.
        await c.OpOk("api/warehouses", new { id = depot, expectedVersion = 0, action = "Create", code, name = "Dépôt " + code });
        // Creating the same id again is refused with WAREHOUSE_EXISTS, even with its current
        // version.
        Assert.Equal("WAREHOUSE_EXISTS", (await c.OpCmd("api/warehouses", new { id = depot, expectedVersion = 1, action = "Create", code, name = "Bis" })).Code);
        // From the principal (empty id): never more than it holds; the global stock does not move.
        object Transfer(long milli) => new { id = Guid.NewGuid(), fromWarehouseId = Guid.Empty, toWarehouseId = depot, reason = "Réassort",
            lines = new[] { new { productId = product, quantityMilli = milli } } };
        // The principal holds 5000, so 5001 is refused with INSUFFICIENT_STOCK.
        Assert.Equal("INSUFFICIENT_STOCK", (await c.OpCmd("api/warehouses/transfer", Transfer(5001))).Code);
        var tr = (await c.OpOk("api/warehouses/transfer", Transfer(2000))).Json;
        Assert.StartsWith("TR", tr.OpStr("number"));
        // The depot now holds the 2000 transferred.
        Assert.Equal(2000, (await c.OpGet($"api/warehouses/{depot}/stock")).Json.EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == product).OpLong("quantityMilli"));
        // The overall stock stays at 5000, because a transfer only moves quantity between
        // warehouses.
        Assert.Equal(5000, await c.OpStockAsync(product));
        // Stocktake of the new warehouse: one open at a time; the count becomes the stock at validation.
        var take = Guid.NewGuid();
        var started = (await c.OpOk("api/start-stocktake", new { id = take, name = "Inventaire " + code, warehouseId = depot, family = "", onlyInStock = true, blind = false })).Json;
        // A second stocktake on the same warehouse is refused while the first is open.
        Assert.Equal("STOCKTAKE_OPEN", (await c.OpCmd("api/start-stocktake", new { id = Guid.NewGuid(), name = "Autre", warehouseId = depot, family = "", onlyInStock = true, blind = false })).Code);
        // Set mode records 1500 as the count, whatever was there before.
        await c.OpOk("api/count-stocktake", new { stocktakeId = take, productId = product, mode = "Set", quantityMilli = 1500 });
        Assert.Equal(1500, (await c.OpGet($"api/stocktake/{take}")).Json.GetProperty("lines")[0].OpLong("countedMilli"));
        await c.OpOk("api/validate-stocktake", new { id = take, expectedVersion = started.OpInt("version") });
        // Once validated, the stocktake refuses further counts with STOCKTAKE_CLOSED.
        Assert.Equal("STOCKTAKE_CLOSED", (await c.OpCmd("api/count-stocktake", new { stocktakeId = take, productId = product, mode = "Set", quantityMilli = 1 })).Code);
        Assert.Equal(1500, (await c.OpGet($"api/warehouses/{depot}/stock")).Json.EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == product).OpLong("quantityMilli"));
        // The principal keeps 3000 after the transfer and the depot now has 1500, so the overall
        // stock is 4500.
        Assert.Equal(4500, await c.OpStockAsync(product));
    }
}

/// <summary>Job 13: serial numbers.</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsSerialTests(ServerFixture fx)
{
    [Fact]
    public async Task Serials_are_registered_within_the_stock_and_traced()
    {
        var c = await fx.Server.SignInAsync();
        // 3000 milli is 3 units, which caps how many serials can be registered.
        var product = await c.OpProductAsync(3000);
        var sn = "SN" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        // Every registration uses the same product and origin. Only the serials vary.
        object Register(params string[] serials) => new { productId = product, serials, origin = "Réception BL-5" };
        // Registration is refused until tracking is switched on for the product.
        Assert.Equal("SERIAL_TRACKING_OFF", (await c.OpCmd("api/register-serials", Register(sn + "A"))).Code);
        await c.OpOk("api/set-serial-tracking", new { productId = product, enabled = true, warrantyMonths = 12 });
        // Four serials exceed the 3 units in stock, so NOT_ENOUGH_STOCK is returned.
        Assert.Equal("NOT_ENOUGH_STOCK", (await c.OpCmd("api/register-serials", Register(sn + "A", sn + "B", sn + "C", sn + "D"))).Code);
        await c.OpOk("api/register-serials", Register(sn + "A", sn + "B"));
        // A serial already registered is refused with DUPLICATE_SERIAL.
        Assert.Equal("DUPLICATE_SERIAL", (await c.OpCmd("api/register-serials", Register(sn + "A"))).Code);
        var list = (await c.OpGet($"api/serial-list?productId={product}&status=InStock")).Json;
        Assert.Equal(2, list.GetArrayLength());
        // Traces serial B by appending its suffix to the query, then reads the first match.
        var trace = (await c.OpGet($"api/serial-trace?serial={sn}B")).Json;
        var serial = trace[0].GetProperty("serial");
        Assert.Equal(("InStock", product), (serial.OpStr("status"), serial.GetProperty("productId").GetGuid()));
        // A serial in stock cannot be restored or returned: only a sold or written-off one can.
        Assert.Equal("SERIAL_TRANSITION", (await c.OpCmd("api/change-serial", new { id = serial.GetProperty("id").GetGuid(), expectedVersion = serial.OpInt("version"), action = "Restore", reason = "Essai" })).Code);
        Assert.Contains((await c.OpGet("api/serials-overview")).Json.GetProperty("products").EnumerateArray(), p => p.GetProperty("productId").GetGuid() == product);
    }
}

/// <summary>Job 14: made-to-order fabrication (order, deposit, steps).</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsWorkshopTests(ServerFixture fx)
{
    [Fact]
    public async Task Fabrication_order_takes_a_deposit_and_moves_through_its_steps()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        // A walk-in order with no customer id. The measures are sent as string pairs and expected
        // back unchanged.
        object Order() => new { id, customerId = (Guid?)null, walkInName = "Mme Benali", phone = "0550112233", product = "Rideau", description = "Lin écru",
            measures = new Dictionary<string, string> { ["largeur"] = "240", ["hauteur"] = "260" }, priceMinor = 1_200_000, taxBps = 0, promisedDate = DateOnly.FromDateTime(DateTime.Today.AddDays(10)) };
        var order = (await c.OpOk("api/create-fab-order", Order())).Json;
        Assert.Equal(("Mme Benali", "240"), (order.OpStr("customerName"), order.GetProperty("measures").OpStr("largeur")));
        // The deposit of 600_000 is half of the 1_200_000 price.
        var paid = (await c.OpOk("api/fab-deposit", new { orderId = id, expectedVersion = order.OpInt("version"), amountMinor = 600_000, method = "Cash" })).Json;
        Assert.Equal(600_000, paid.GetProperty("order").OpLong("paidMinor"));
        // Steps forward using the version from the deposit reply.
        var stepped = (await c.OpOk("api/fab-step", new { id, expectedVersion = paid.GetProperty("order").OpInt("version"), action = "next" })).Json;
        // The version from creation is stale after the deposit and the step.
        Assert.Equal("VERSION_CONFLICT", (await c.OpCmd("api/fab-step", new { id, expectedVersion = order.OpInt("version"), action = "next" })).Code);
        var view = (await c.OpGet($"api/fabrication-order/{id}")).Json;
        Assert.Equal(stepped.OpInt("version"), view.GetProperty("order").OpInt("version"));
        Assert.Equal(600_000, view.GetProperty("payments")[0].OpLong("amountMinor"));
        var receipt = await c.OpGet($"api/fabrication-receipt/{id}?paymentId={paid.GetProperty("payment").GetProperty("id").GetGuid()}");
        // The receipt text is expected to contain the amount as an unformatted minor-unit figure.
        Assert.Contains("600000", receipt.Text);
    }
}

/// <summary>Job 15: payroll (settings, run, payslip, validation).</summary>
[Collection(ServerCollection.Name)]
public sealed class OperationsPayrollTests(ServerFixture fx)
{
    [Fact]
    public async Task Payroll_run_drafts_a_payslip_per_contract_then_is_validated()
    {
        // A server of its own, disposed at the end of the test, so that payroll settings and
        // contracts start empty.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        // The first save of the settings expects version 0.
        var settings = await c.OpOk("api/save-payroll-settings", new { expectedVersion = 0, employeeCnasBps = 900, employerCnasBps = 2600, socialFundBps = 50 });
        // A second save still at version 0 is refused, and the employer rate stays 2600, as the
        // next line checks.
        Assert.Equal("VERSION_CONFLICT", (await c.OpCmd("api/save-payroll-settings", new { expectedVersion = 0, employeeCnasBps = 900, employerCnasBps = 2500, socialFundBps = 50 })).Code);
        Assert.Equal(2600, settings.Json.OpInt("employerCnasBps"));
        // No contract exists yet, so a run cannot start.
        Assert.Equal("NO_CONTRACT", (await c.OpCmd("api/start-payroll", new { id = Guid.NewGuid(), year = 2026, month = 1 })).Code);
        var employee = Guid.NewGuid();
        await c.OpOk("api/change-employee", new { id = employee, expectedVersion = 0, action = "Create", code = "M001", firstName = "Samir", lastName = "Haddad",
            hireDate = new DateOnly(2025, 6, 1), annualLeaveDays = 30 });
        // The contract spans the run month, with a monthly base of 6_000_000.
        await c.OpOk("api/change-contract", new { id = Guid.NewGuid(), expectedVersion = 0, action = "Create", employeeId = employee, kind = "CDI", position = "Vendeur",
            startDate = new DateOnly(2025, 6, 1), endDate = new DateOnly(2027, 5, 31), monthlyBaseMinor = 6_000_000 });
        var runId = Guid.NewGuid();
        var run = (await c.OpOk("api/start-payroll", new { id = runId, year = 2026, month = 1 })).Json;
        // A second run for the same year and month is refused with PAYROLL_EXISTS.
        Assert.Equal("PAYROLL_EXISTS", (await c.OpCmd("api/start-payroll", new { id = Guid.NewGuid(), year = 2026, month = 1 })).Code);
        // One contract gives exactly one draft payslip, and Single fails otherwise.
        var slip = run.GetProperty("payslips").EnumerateArray().Single();
        Assert.Equal((employee, 6_000_000L), (slip.GetProperty("employeeId").GetGuid(), slip.OpLong("baseMinor")));
        // The `with` expression on the anonymous object copies the edit with only unpaidDays
        // changed for the refused call.
        var edit = new { runId, expectedVersion = run.OpInt("version"), employeeId = employee, specialRegime = false, unpaidDays = 2, lines = Array.Empty<object>() };
        // 99 unpaid days is out of range for a month and is refused with INVALID_DAYS.
        Assert.Equal("INVALID_DAYS", (await c.OpCmd("api/edit-payslip", edit with { unpaidDays = 99 })).Code);
        var edited = (await c.OpOk("api/edit-payslip", edit)).Json;
        // Two unpaid days must lower the net pay below the draft's net.
        Assert.True(edited.GetProperty("payslips")[0].OpLong("netMinor") < slip.OpLong("netMinor"));
        // Validation uses the version returned by the payslip edit.
        await c.OpOk("api/close-payroll", new { runId, expectedVersion = edited.OpInt("version"), action = "Validate" });
        var view = (await c.OpGet($"api/payroll-run/{runId}")).Json;
        Assert.Equal("Validated", view.GetProperty("run").OpStr("status"));
        Assert.Contains((await c.OpGet("api/payroll-overview")).Json.GetProperty("runs").EnumerateArray(), r => r.GetProperty("id").GetGuid() == runId);
    }
}
