/*
 * Purchase and stock tests run through the shared LabCommerce fixture, so every test in the class
 * uses one database and one Commerce. Each test creates its own product, supplier, warehouse or
 * stocktake under fresh Guids, which keeps their stock and balances apart. Quantities are in
 * thousandths (StockMilli): a product made with openingMilli 1000 starts with 1000, and a line of
 * 4000 is four times that. Each refused command is followed by a stock read to prove it moved
 * nothing.
 */
using Evsaria.Core;
using Xunit;

namespace Evsaria.Application.Tests;

/// <summary>Purchases and suppliers, stock movements, warehouse transfers and stocktakes.</summary>
public class PurchaseStockTests(LabCommerce lab) : IClassFixture<LabCommerce>
{
    /// <summary>
    /// One Commerce instance for every test of the class; its data outlives each test, so tests
    /// check only the records they create.
    /// </summary>
    readonly Commerce svc = lab.Commerce;

    [Fact]
    public async Task Purchases_a_received_invoiced_purchase_adds_stock_and_is_due_to_the_supplier_until_paid()
    {
        var supplierId = Guid.NewGuid();
        // The supplier code is cut from the new Guid so that repeated runs on the same database do
        // not collide on it.
        var supplier = await svc.CreateSupplierAsync(lab.Manager, Guid.NewGuid(),
            new NewSupplier(supplierId, "F-" + supplierId.ToString("N")[..6], "Fournisseur test", "", "0550000000", null));
        Assert.Equal((supplierId, 1, true), (supplier.Id, supplier.Version, supplier.Active));
        var p = await lab.ProductAsync(1500, 1000);
        // A "Receipt" document carrying an InvoiceNumber is expected to produce both a receipt and
        // a supplier invoice at once.
        var doc = await svc.CreatePurchaseDocumentAsync(lab.Manager, Guid.NewGuid(), new NewPurchaseDocument(Guid.NewGuid(), "Receipt", supplierId,
            [new PurchaseDocumentLine(p.Id, 4000, 700, 0)], Reference: "BL-F-1", InvoiceNumber: "FAC-F-1"));
        Assert.NotNull(doc.ReceiptId);
        var invoiceId = Assert.IsType<Guid>(doc.InvoiceId);
        // Opening 1000 plus the 4000 received gives 5000.
        Assert.Equal(5000, await lab.StockAsync(p.Id));
        // The listed row is accepted whether it exposes the order id as OrderId or as its own Id.
        Assert.Contains((await svc.PurchaseDocumentListAsync(lab.Manager, null, null)).Rows, r => r.OrderId == doc.OrderId || r.Id == doc.OrderId);
        // 4000 thousandths at 700 minor per unit gives 4000 × 700 / 1000 = 2800 invoiced, nothing
        // paid, 2800 due.
        Assert.Equal((2800L, 0L, 2800L), Balance(await svc.SupplierBalanceAsync(lab.Manager, supplierId)));

        await svc.PaySupplierInvoiceAsync(lab.Manager, Guid.NewGuid(), new PaySupplierInvoice(Guid.NewGuid(), invoiceId, 1000, "Transfer"));
        Assert.Equal((2800L, 1000L, 1800L), Balance(await svc.SupplierBalanceAsync(lab.Manager, supplierId)));
        // After 1000 paid, 1800 is due; 1801 is one over, so the payment is refused.
        var over = await Assert.ThrowsAsync<RuleException>(() =>
            svc.PaySupplierInvoiceAsync(lab.Manager, Guid.NewGuid(), new PaySupplierInvoice(Guid.NewGuid(), invoiceId, 1801, "Transfer")));
        Assert.Equal("OVERPAYMENT", over.Code);
        // A plain order carries no invoice, and receives nothing.
        var order = await Assert.ThrowsAsync<RuleException>(() => svc.CreatePurchaseDocumentAsync(lab.Manager, Guid.NewGuid(),
            new NewPurchaseDocument(Guid.NewGuid(), "Order", supplierId, [new PurchaseDocumentLine(p.Id, 1000, 700, 0)], InvoiceNumber: "FAC-F-2")));
        Assert.Equal("INVALID_REQUEST", order.Code);
        // The refused order left stock at the 5000 reached by the receipt.
        Assert.Equal(5000, await lab.StockAsync(p.Id));

        static (long, long, long) Balance(SupplierBalance b) => (b.InvoicedMinor, b.PaidMinor, b.DueMinor);
    }

    [Fact]
    public async Task Stock_an_issue_takes_stock_out_of_the_warehouse_seen_and_a_stale_sheet_is_refused()
    {
        var p = await lab.ProductAsync(1000, 6000);
        // The context supplies the product version, the stock revision and each warehouse's
        // available quantity; Guid.Empty identifies the principal warehouse here.
        var ctx = await svc.StockIssueContextAsync(lab.Manager, p.Id);
        var principal = Assert.Single(ctx.Warehouses, w => w.Id == Guid.Empty);
        Assert.Equal(6000, principal.AvailableMilli);
        // Issue captures the version, revision and availability read once above, so any call after
        // the first issue sends outdated values.
        StockIssueRequest Issue(long quantity) => new(p.Id, ctx.Product.Version, ctx.Stock.Revision, Guid.Empty, principal.AvailableMilli, quantity, "Casse", [], []);

        var doc = await svc.IssueIdentifiedStockAsync(lab.Manager, Guid.NewGuid(), Issue(1500));
        // 6000 − 1500 = 4500.
        Assert.Equal(4500, await lab.StockAsync(p.Id));
        Assert.Contains((await svc.StockIssueHistoryAsync(lab.Manager, p.Id)).Items, d => d.Id == doc.Id);
        // The same sheet, read before that issue, no longer matches the stock.
        var stale = await Assert.ThrowsAsync<RuleException>(() => svc.IssueIdentifiedStockAsync(lab.Manager, Guid.NewGuid(), Issue(1000)));
        // The second issue reuses the pre-issue revision and availability, so it is refused and
        // stock stays at 4500.
        Assert.Equal("STOCK_CHANGED", stale.Code);
        Assert.Equal(4500, await lab.StockAsync(p.Id));
    }

    [Fact]
    public async Task Stock_a_transfer_moves_stock_between_warehouses_within_what_the_source_holds()
    {
        var p = await lab.ProductAsync(1000, 5000);
        var depot = Guid.NewGuid();
        // Version 0 with "Create" makes a new warehouse under the chosen id.
        await svc.ChangeWarehouseAsync(lab.Manager, Guid.NewGuid(), new ChangeWarehouse(depot, 0, "Create", "D" + depot.ToString("N")[..6], "Dépôt annexe"));
        var doc = await svc.TransferStockAsync(lab.Manager, Guid.NewGuid(),
            new TransferStock(Guid.NewGuid(), Guid.Empty, depot, "Réassort", [new WarehouseLineRequest(p.Id, 2000)]));
        Assert.Equal(("Transfer", 2000L), (doc.Kind, Assert.Single(doc.Lines).DeltaMilli));
        Assert.Equal(2000, Assert.Single(await svc.WarehouseStockAsync(lab.Manager, depot), l => l.ProductId == p.Id).QuantityMilli);
        // The principal warehouse drops to 5000 − 2000 = 3000 while the product total stays 5000:
        // a transfer moves stock, it does not remove it.
        Assert.Equal(3000, Assert.Single((await svc.StockIssueContextAsync(lab.Manager, p.Id)).Warehouses, w => w.Id == Guid.Empty).AvailableMilli);
        Assert.Equal(5000, await lab.StockAsync(p.Id));

        // The depot holds only 2000, so returning 2001 is refused and the depot keeps 2000.
        var e = await Assert.ThrowsAsync<RuleException>(() => svc.TransferStockAsync(lab.Manager, Guid.NewGuid(),
            new TransferStock(Guid.NewGuid(), depot, Guid.Empty, "Retour", [new WarehouseLineRequest(p.Id, 2001)])));
        Assert.Equal("INSUFFICIENT_STOCK", e.Code);
        Assert.Equal(2000, Assert.Single(await svc.WarehouseStockAsync(lab.Manager, depot), l => l.ProductId == p.Id).QuantityMilli);
    }

    [Fact]
    public async Task Stock_a_validated_stocktake_makes_the_counted_quantity_the_stock()
    {
        var p = await lab.ProductAsync(1000, 5000);
        var id = Guid.NewGuid();
        // The stocktake covers the principal warehouse (Guid.Empty).
        var started = await svc.StartStocktakeAsync(lab.Manager, "responsable", Guid.NewGuid(), new StartStocktake(id, "Inventaire test", Guid.Empty, "", false, false));
        Assert.Equal("Open", started.Status);
        await svc.CountStocktakeAsync(lab.Manager, "responsable", Guid.NewGuid(), new RecordStocktakeCount(id, p.Id, "Set", 4200));
        var view = await svc.StocktakeAsync(lab.Manager, id, default);
        var line = Assert.Single(view.Lines, l => l.ProductId == p.Id);
        // Counted 4200 against 5000 expected; recording a count does not yet touch stock.
        Assert.Equal((4200, 5000), (line.CountedMilli, line.ExpectedMilli));
        Assert.Equal(5000, await lab.StockAsync(p.Id));

        // Validation sends the version read from the view, the same optimistic check used
        // elsewhere.
        var closed = await svc.ValidateStocktakeAsync(lab.Manager, "responsable", Guid.NewGuid(), new CloseStocktake(id, view.Stocktake.Version));
        Assert.Equal("Validated", closed.Status);
        // After validation the counted 4200 replaces the 5000.
        Assert.Equal(4200, await lab.StockAsync(p.Id));
        // Closed: it takes no more counts.
        var e = await Assert.ThrowsAsync<RuleException>(() => svc.CountStocktakeAsync(lab.Manager, "responsable", Guid.NewGuid(), new RecordStocktakeCount(id, p.Id, "Set", 1000)));
        Assert.Equal("STOCKTAKE_CLOSED", e.Code);
    }
}
