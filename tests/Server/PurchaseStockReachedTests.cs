/*
 * Exercises the purchase and stock API end to end: orders and their receipts, reversals and
 * corrections, and supplier invoices, credits, returns and openings. It also covers lots, stock
 * adjustments and counts, stocktakes, warehouses, back-office purchases and imports. Each test
 * signs in, makes its own supplier and product through the Op helpers, and chains calls whose
 * expected versions follow each accepted change. OpOk is used where a call must succeed and OpCmd
 * where the refusal code is the point. Quantities are in thousandths of a unit and amounts in
 * minor units.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Purchases and stock: the Commerce operations reached by Routes.PurchaseStock.cs.</summary>
[Collection(ServerCollection.Name)]
public sealed class PurchaseStockReachedTests(ServerFixture fx)
{
    /// <summary>
    /// Builds one order line at 19 % tax (1900 basis points). Quantity is in milli-units, so 10_000
    /// is 10 units, and the cost is in minor units.
    /// </summary>
    static object Lines(Guid product, long milli, long cost) => new[] { new { productId = product, quantityMilli = milli, unitCostMinor = cost, taxBps = 1900 } };
    /// <summary>
    /// Builds a receipt against an order at its expected version, with one received line for the
    /// product.
    /// </summary>
    static object Receipt(Guid order, int version, string reference, Guid product, long milli, long cost) =>
        new { purchaseOrderId = order, expectedOrderVersion = version, reference, lines = new[] { new { productId = product, receivedMilli = milli, unitCostMinor = cost } } };

    [Fact]
    public async Task Order_is_edited_received_reversed_corrected_then_invoiced()
    {
        var c = await fx.Server.SignInAsync();
        var (supplier, product, order) = (await c.OpSupplierAsync(), await c.OpProductAsync(), Guid.NewGuid());
        await c.OpOk("api/purchase-orders", new { id = order, supplierId = supplier, lines = Lines(product, 10_000, 20_000) });
        // The edit, at version 1, cuts the order to 8 units at 205.00 and brings it to version 2,
        // which the first receipt names.
        await c.OpOk("api/purchase-orders/edit", new { id = order, expectedVersion = 1, lines = Lines(product, 8000, 20_500) });
        var first = (await c.OpOk("api/purchase-orders/receive", new { receipt = Receipt(order, 2, "BL-1", product, 5000, 20_500), lots = Array.Empty<object>() })).Json.GetProperty("id").GetGuid();
        Assert.Equal(5000, await c.OpStockAsync(product));
        var view = (await c.OpGet($"api/purchase-receipts/{first}")).Json;
        // With 5 of 8 units received, the order is partly received. The value is 5 × 20 500 = 102
        // 500, and with 19 % tax 102 500 × 1.19 = 121 975.
        Assert.Equal(("PartiallyReceived", 102_500L, 121_975L), (view.OpStr("orderStatus"), view.OpLong("valueMinor"), view.OpLong("valueTtcMinor")));
        // Reversing the receipt takes the 5 units back out of stock and returns the order to
        // Ordered.
        await c.OpOk("api/purchase-receipts/reverse", new { receiptId = first, reason = "Sacs mouillés" });
        Assert.Equal(0, await c.OpStockAsync(product));
        Assert.Equal("Ordered", (await c.OpGet($"api/purchase-orders/{order}")).Json.GetProperty("order").OpStr("status"));
        // The receipt and its reversal have taken the order to version 4. This time all 8 units
        // come in.
        var second = (await c.OpOk("api/purchase-orders/receive", new { receipt = Receipt(order, 4, "BL-2", product, 8000, 20_500), lots = Array.Empty<object>() })).Json.GetProperty("id").GetGuid();
        // The correction replaces the 8-unit receipt with one of 6 units, so stock ends at 6 000
        // milli.
        var corrected = (await c.OpOk("api/purchase-receipts/correct", new { receiptId = second, reason = "2 manquants", receipt = Receipt(order, 0, "BL-2b", product, 6000, 20_500) })).Json;
        Assert.Equal(6000, await c.OpStockAsync(product));
        // With goods received, cancelling the order is refused with ORDER_NOT_EDITABLE.
        Assert.Equal("ORDER_NOT_EDITABLE", (await c.OpCmd("api/purchase-orders/cancel", new { id = order, expectedVersion = 7 })).Code);
        // Each bill gets a fresh id and a number built from its quantity, so the refused and the
        // accepted bills stay distinct.
        object Bill(long milli) => new { id = Guid.NewGuid(), purchaseOrderId = order, number = "FA-" + milli, invoiceDate = DateTimeOffset.UtcNow,
            dueDate = DateTimeOffset.UtcNow, lines = new[] { new { productId = product, quantityMilli = milli, unitCostMinor = 20_500, taxBps = 1900 } } };
        // 6 001 milli is one thousandth more than the 6 000 received, so the invoice is refused.
        Assert.Equal("OVER_INVOICED", (await c.OpCmd("api/supplier-invoices", Bill(6001))).Code);
        // 6 units at 205.00 make 123 000; adding 19 % tax of 23 370 gives 146 370.
        Assert.Equal(146_370, (await c.OpOk("api/supplier-invoices", Bill(6000))).Json.OpLong("totalMinor"));
        // Once invoiced, the receipt no longer reverses (Commerce.ReceiptReversalPreview's check).
        Assert.Equal("RECEIPT_LOCKED", (await c.OpCmd("api/purchase-receipts/reverse", new { receiptId = corrected.GetProperty("id").GetGuid(), reason = "x" })).Code);
        // The order shows two reversals: the explicit one and the one behind the correction.
        Assert.Equal(2, (await c.OpGet("api/purchase-receipts/reversals")).Json.EnumerateArray().Count(r => r.GetProperty("receipt").GetProperty("purchaseOrderId").GetGuid() == order));
    }

    [Fact]
    public async Task Supplier_opening_credit_and_return_move_its_balance_and_stock()
    {
        var c = await fx.Server.SignInAsync();
        var (supplier, product, order) = (await c.OpSupplierAsync(), await c.OpProductAsync(), Guid.NewGuid());
        // An opening balance of 4 500.00 is recorded against the supplier, with no prior invoice
        // version.
        await c.OpOk("api/suppliers/opening", new { supplierId = supplier, amountMinor = 450_000, date = "2026-01-01", expectedInvoiceVersion = 0 });
        Assert.Equal(450_000, (await c.OpGet($"api/suppliers/{supplier}/opening")).Json.OpLong("amountMinor"));
        await c.OpOk("api/purchase-orders", new { id = order, supplierId = supplier, lines = Lines(product, 4000, 10_000) });
        var receipt = (await c.OpOk("api/purchase-orders/receive", new { receipt = Receipt(order, 1, "BL-9", product, 4000, 10_000), lots = Array.Empty<object>() })).Json.GetProperty("id").GetGuid();
        // The invoice is 4 × 10 000 = 40 000 plus 19 % tax, which makes 47 600.
        var invoice = (await c.OpOk("api/supplier-invoices", new { id = Guid.NewGuid(), purchaseOrderId = order, number = "FA-9", invoiceDate = DateTimeOffset.UtcNow,
            dueDate = DateTimeOffset.UtcNow, lines = Lines(product, 4000, 10_000) })).Json;
        await c.OpOk("api/supplier-credits", new { invoiceId = invoice.GetProperty("id").GetGuid(), expectedVersion = 1, number = "AV-1", amountMinor = 7600, reason = "Remise" });
        var balance = (await c.OpGet($"api/suppliers/{supplier}/balance")).Json;
        // Invoiced is the opening plus the invoice, 450 000 + 47 600 = 497 600. Less the 7 600
        // credit, 490 000 remains due.
        Assert.Equal((497_600L, 7600L, 490_000L), (balance.OpLong("invoicedMinor"), balance.OpLong("creditedMinor"), balance.OpLong("dueMinor")));
        // Returning 1.5 units against the 4-unit receipt leaves 2 500 milli in stock.
        await c.OpOk("api/supplier-returns", new { purchaseReceiptId = receipt, reference = "RET-1", reason = "Abîmés", lines = new[] { new { productId = product, quantityMilli = 1500 } } });
        Assert.Equal(2500, await c.OpStockAsync(product));
        // Only 2 500 milli of the receipt is left to return, so 2 501 is refused.
        Assert.Equal("OVER_RETURN", (await c.OpCmd("api/supplier-returns", new { purchaseReceiptId = receipt, reference = "RET-2", reason = "x", lines = new[] { new { productId = product, quantityMilli = 2501 } } })).Code);
        // The code takes six hex characters of the supplier id to stay unique. The rename moves
        // the supplier to version 2, which the archive call names.
        await c.OpOk("api/suppliers/identity", new { id = supplier, expectedVersion = 1, code = "F-" + supplier.ToString("N")[..6], name = "Moulin renommé" });
        Assert.Equal("Moulin renommé", (await c.OpGet($"api/suppliers/{supplier}")).Json.GetProperty("supplier").OpStr("name"));
        Assert.Equal("PARTNER_IN_USE", (await c.OpCmd("api/archive-supplier", new { id = supplier, expectedVersion = 2, archived = true })).Code); // 4 900 DA still due
    }

    [Fact]
    public async Task Fresh_return_slip_keeps_driver_note_and_its_value()
    {
        var c = await fx.Server.SignInAsync();
        var (supplier, product, id) = (await c.OpSupplierAsync(), await c.OpProductAsync(costMinor: 3200), Guid.NewGuid());
        await c.OpOk("api/save-sup-supplier-policy", new { supplierId = supplier, acceptsReturns = true, returnPolicy = "48h" });
        // 4 units at a cost of 32.00 value the slip at 4 × 3 200 = 12 800.
        var slip = (await c.OpOk("api/save-fresh-return", new { id, expectedVersion = 0, supplierId = supplier, date = "2026-01-05",
            lines = new[] { new { productId = product, quantityMilli = 4000 } }, driver = "Karim", note = "Pots abîmés" })).Json;
        Assert.Equal((12_800L, "Karim", "Pots abîmés"), (slip.OpLong("valueMinor"), slip.OpStr("driver"), slip.OpStr("note")));
    }

    [Fact]
    public async Task Lots_are_tracked_received_traced_written_off_and_corrected()
    {
        var c = await fx.Server.SignInAsync();
        var (supplier, product, order, lot) = (await c.OpSupplierAsync(), await c.OpProductAsync(), Guid.NewGuid(), Guid.NewGuid());
        await c.OpOk("api/purchase-orders", new { id = order, supplierId = supplier, lines = Lines(product, 10_000, 3200) });
        // The receipt takes in 10 units, of which only 6 are put in the lot.
        object Receive(int version) => new { receipt = Receipt(order, version, "BL-Y", product, 10_000, 3200),
            lots = new[] { new { id = lot, productId = product, number = "l-06a", expiryDate = "2027-07-15", quantityMilli = 6000 } } };
        // With lot tracking off, a receipt naming a lot is refused. The order stays at version 1,
        // which the retry reuses.
        Assert.Equal("LOT_TRACKING_OFF", (await c.OpCmd("api/purchase-orders/receive", Receive(1))).Code);
        await c.OpOk("api/set-lot-tracking", new { productId = product, enabled = true });
        var receipt = (await c.OpOk("api/purchase-orders/receive", Receive(1))).Json.GetProperty("id").GetGuid();
        // Writing 500 milli off the lot also takes it from stock: 10 000 − 500 = 9 500.
        await c.OpOk("api/write-off-lot", new { id = Guid.NewGuid(), lotId = lot, quantityMilli = 500, reason = "Pots cassés" });
        Assert.Equal(9500, await c.OpStockAsync(product));
        // The write-off left the lot at version 2, and this edit moves it to 3.
        var edited = (await c.OpOk("api/update-lot", new { id = lot, expectedVersion = 2, number = "L-06A1", expiryDate = "2027-07-16", reason = "Numéro mal saisi" })).Json;
        Assert.Equal(3, edited.OpInt("version"));
        var trace = (await c.OpGet($"api/lot-trace/{lot}")).Json;
        // Under its new number, the lot holds 6 000 − 500 = 5 500 after the write-off.
        Assert.Equal(("L-06A1", 5500L), (trace.GetProperty("lot").OpStr("number"), trace.GetProperty("lot").OpLong("remainingMilli")));
        // Movements come in the order they happened: the receipt's 6 000 in, then the 500 out.
        Assert.Equal(new[] { "PurchaseReceipt:6000", "WriteOff:-500" }, trace.GetProperty("movements").EnumerateArray().Select(m => m.OpStr("kind") + ":" + m.OpLong("quantityMilli")).ToArray());
        Assert.Equal("BL-Y", trace.GetProperty("sources")[0].OpStr("document"));
        Assert.Contains(lot, (await c.OpGet($"api/lots-from-source/{receipt}")).Json.GetProperty("lotIds").EnumerateArray().Select(x => x.GetGuid()));
    }

    [Fact]
    public async Task Physical_stock_is_adjusted_counted_and_its_stocktake_cancelled_with_its_reason()
    {
        var c = await fx.Server.SignInAsync();
        var product = await c.OpProductAsync(5000);
        var state = (await c.OpGet($"api/stock/{product}")).Json;
        var key = Guid.NewGuid();
        // The adjustment carries the product version and stock revision just read, and issues 500
        // milli from the 5 000 held.
        var adjust = new { productId = product, expectedProductVersion = state.OpInt("productVersion"), expectedRevision = state.OpLong("revision"), direction = "Issue", quantityMilli = 500, reason = "Déchiré" };
        // The adjustment is posted with its own command id, so that id can be looked up afterwards
        // through stock/resolve.
        Assert.Equal(4500, (await c.PostJson("api/stock/adjust", new { commandId = key, request = adjust })).Json.GetProperty("lines")[0].OpLong("afterMilli"));
        Assert.True((await c.OpOk("api/stock/resolve", new { originalCommandId = key })).Json.GetProperty("applied").GetBoolean());
        // The adjustment raised the revision by one, so the count expects revision + 1. The count
        // sets stock to 4 200.
        await c.OpOk("api/stock/count", new { reason = "Comptage du soir", lines = new[] { new { productId = product, expectedProductVersion = state.OpInt("productVersion"), expectedRevision = state.OpLong("revision") + 1, countedMilli = 4200 } } });
        var history = (await c.OpGet($"api/stock/{product}/history")).Json;
        Assert.Equal(4200, history.GetProperty("current").OpLong("quantityMilli"));
        Assert.Contains((await c.OpGet("api/stock/documents")).Json.GetProperty("items").EnumerateArray(), d => d.OpStr("reason") == "Comptage du soir");
        var take = Guid.NewGuid();
        await c.OpOk("api/start-stocktake", new { id = take, name = "Inventaire juin", warehouseId = Guid.Empty, family = "", onlyInStock = true, blind = false });
        await c.OpOk("api/count-stocktake", new { stocktakeId = take, productId = product, mode = "Set", quantityMilli = 4200 });
        // Revision + 2 accounts for the adjustment and the count. The counted line already has one
        // pass, so preparing with expectedPasses 1 brings it to 2.
        var prepared = (await c.OpOk("api/prepare-stocktake-count", new { stocktakeId = take, expectedPasses = 1, count = new { productId = product,
            expectedProductVersion = state.OpInt("productVersion"), expectedRevision = state.OpLong("revision") + 2, warehouseId = Guid.Empty,
            expectedAvailableMilli = 4200, countedMilli = 4200, reason = "Recomptage", missingSerials = Array.Empty<object>(), missingLots = Array.Empty<object>() } })).Json;
        Assert.Equal(2, prepared.GetProperty("line").OpInt("passes"));
        // An empty reason is refused with INVALID_TEXT, which leaves the stocktake at version 1
        // for the next call.
        Assert.Equal("INVALID_TEXT", (await c.OpCmd("api/cancel-stocktake", new { id = take, expectedVersion = 1, reason = "" })).Code);
        var cancelled = (await c.OpOk("api/cancel-stocktake", new { id = take, expectedVersion = 1, reason = "Erreur de famille" })).Json;
        Assert.Equal(("Cancelled", "Erreur de famille"), (cancelled.OpStr("status"), cancelled.OpStr("cancelReason")));
        // Cancelling the stocktake leaves stock at the 4 200 the count set.
        Assert.Equal(4200, await c.OpStockAsync(product));
    }

    [Fact]
    public async Task Warehouse_is_counted_and_movements_and_purchase_board_read_back()
    {
        var c = await fx.Server.SignInAsync();
        var (supplier, product, depot, draft) = (await c.OpSupplierAsync(), await c.OpProductAsync(5000), Guid.NewGuid(), Guid.NewGuid());
        var code = "D" + depot.ToString("N")[..6].ToUpperInvariant();
        await c.OpOk("api/warehouses", new { id = depot, expectedVersion = 0, action = "Create", code, name = "Dépôt " + code });
        // Moves 2 units from the warehouse with the empty id into the new depot.
        await c.OpOk("api/warehouses/transfer", new { id = Guid.NewGuid(), fromWarehouseId = Guid.Empty, toWarehouseId = depot, reason = "Réassort", lines = new[] { new { productId = product, quantityMilli = 2000 } } });
        // Counting 1 500 where 2 000 were expected makes a −500 movement, so the total falls from
        // 5 000 to 4 500.
        var count = (await c.OpOk("api/warehouses/count", new { id = Guid.NewGuid(), warehouseId = depot, reason = "Tournant", lines = new[] { new { productId = product, expectedMilli = 2000, countedMilli = 1500 } } })).Json;
        Assert.Equal(4500, await c.OpStockAsync(product));
        Assert.Contains((await c.OpGet("api/warehouses/documents?kind=Count")).Json.GetProperty("items").EnumerateArray(), d => d.OpStr("number") == count.OpStr("number"));
        var reference = (await c.OpGet($"api/product/{product}")).Json.OpStr("reference");
        // The warehouse listing is searched by the product's reference, and the row gives its
        // total over all warehouses.
        var row = (await c.OpGet("api/warehouses?query=" + reference)).Json.GetProperty("products").EnumerateArray().Single(p => p.GetProperty("productId").GetGuid() == product);
        Assert.Equal(4500, row.OpLong("totalMilli"));
        var moves = (await c.OpGet($"api/bo-movements?days=30&productId={product}")).Json.GetProperty("movements").EnumerateArray().Select(m => m.OpStr("kind") + ":" + m.OpLong("quantityMilli")).ToArray();
        Assert.Contains("WarehouseCount:-500", moves);
        // A back-office draft, then sent: it becomes an order that the board shows open.
        object Draft(int version, bool send) => new { id = draft, expectedVersion = version, supplierId = supplier, date = "2026-06-03", lines = new[] { new { productId = product, quantityMilli = 3000, unitCostMinor = 20_000 } }, send };
        // The draft is saved unsent at version 0. Re-saving it at version 1 with send set turns it
        // into an order whose number starts with CF.
        await c.OpOk("api/save-bo-purchase", Draft(0, false));
        Assert.Equal("CF", (await c.OpOk("api/save-bo-purchase", Draft(1, true))).Json.GetProperty("order").OpStr("number")![..2]);
        var board = (await c.OpGet("api/bo-stock")).Json;
        // The purchase board counts that sent order as the supplier's one open order.
        Assert.Equal(1, board.GetProperty("suppliers").EnumerateArray().Single(s => s.GetProperty("supplier").GetProperty("id").GetGuid() == supplier).OpInt("openOrders"));
    }

    [Fact]
    public async Task Products_and_suppliers_are_checked_then_imported_and_an_opening_undone()
    {
        var c = await fx.Server.SignInAsync();
        // Six uppercase hex characters keep the imported reference and partner code unique across
        // runs.
        var r = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        object Products(bool dryRun, string name) => new { rows = new[] { new { line = 2, reference = "IMP-" + r, name, unit = "bidon", stocked = true,
            priceMinor = 120_000, costMinor = 95_000, taxBps = 1900, stockMilli = 12_000, barcode = "", family = "Épicerie" } }, updateExisting = false, dryRun };
        // The dry run with an empty name reports one error for its single row.
        Assert.Equal(1, (await c.PostJson("api/check-product-import", Products(true, ""))).Json.OpInt("errors"));
        var imported = (await c.OpOk("api/import-products", Products(false, "Huile 5L"))).Json;
        var product = imported.GetProperty("lines")[0].GetProperty("id").GetGuid();
        Assert.Equal(12_000, await c.OpStockAsync(product));
        // Once it holds stock, the product cannot be switched to a non-stocked nature.
        Assert.Equal("PRODUCT_IN_USE", (await c.OpCmd("api/change-product-nature", new { id = product, expectedVersion = 1, trackStock = false, unit = "bidon" })).Code);
        object Partners(bool dryRun) => new { kind = "Fournisseurs", rows = new[] { new { line = 2, code = "FI-" + r, name = "Laiterie " + r, openingMinor = 250_000, openingOn = "2026-01-01" } }, updateExisting = false, dryRun };
        // The dry run already reports the 250 000 opening it would record.
        Assert.Equal(250_000, (await c.PostJson("api/check-partner-import", Partners(true))).Json.OpLong("openingMinor"));
        var supplier = (await c.OpOk("api/import-partners", Partners(false))).Json.GetProperty("lines")[0].GetProperty("id").GetGuid();
        Assert.Equal(250_000, (await c.OpGet($"api/suppliers/{supplier}/balance")).Json.OpLong("dueMinor"));
        // Undoing the imported opening cancels one, and the amount due goes back to 0.
        Assert.Equal(1, (await c.OpOk("api/undo-imported-openings", new { kind = "Fournisseurs", partnerIds = new[] { supplier } })).Json.OpInt("cancelled"));
        Assert.Equal(0, (await c.OpGet($"api/suppliers/{supplier}/balance")).Json.OpLong("dueMinor"));
    }
}
