/*
 * Registers the purchasing, supplier, warehouse, lot, physical stock, stocktake, import and
 * employee endpoints on the API route group. Each endpoint is a thin lambda that builds the
 * caller's scope from the HttpContext with ApiScope and hands it to one Commerce method, together
 * with the request data and the request's cancellation token. Write endpoints bind a Command<T>
 * body and usually pass its CommandId beside its Request, while read endpoints bind route or query
 * values. Three endpoints check a permission on the scope themselves before calling Commerce, and
 * return only one member of the result. No state is shared between handlers, because every call
 * builds its own scope.
 */
using Evsaria.Application;
using Evsaria.Core;

// Achats, fournisseurs, lots, stock physique, dépôts, inventaires, imports et salariés : les opérations de Commerce qu'aucun gestionnaire ne mappait.
public partial class Program
{
    /// <summary>
    /// Runs once while the app is being set up; the lambdas it registers run per request. Minimal
    /// API binding resolves Commerce from the service container, takes the Command&lt;T&gt; from
    /// the JSON body and supplies the request-aborted token as ct, so a client disconnect can
    /// cancel the Commerce call.
    /// </summary>
    static partial void MapPurchaseStockRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Fournisseurs : liste, création, vue financière, factures et règlements
        api.MapGet("/suppliers", (HttpContext c, Commerce svc, CancellationToken ct) => svc.SuppliersAsync(ApiScope(c), ct));
        api.MapPost("/suppliers", (Command<NewSupplier> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CreateSupplierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // The :guid constraint means a segment that is not a GUID never matches, so such a request
        // ends as a 404 and does not reach SupplierFinanceViewAsync.
        api.MapGet("/suppliers/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.SupplierFinanceViewAsync(ApiScope(c), id, ct));
        api.MapPost("/supplier-invoices", (Command<PostSupplierInvoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostSupplierInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // A payment posts against a supplier invoice, so it depends on an invoice already created
        // through /supplier-invoices.
        api.MapPost("/supplier-payments", (Command<PaySupplierInvoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PaySupplierInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Dépôts : création/modification, stock d'un dépôt, transfert
        api.MapPost("/warehouses", (Command<ChangeWarehouse> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeWarehouseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/warehouses/{id:guid}/stock", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.WarehouseStockAsync(ApiScope(c), id, ct));
        // "transfer" is a literal segment, while the neighbouring stock route needs a GUID, so the
        // two templates cannot capture each other's requests.
        api.MapPost("/warehouses/transfer", (Command<TransferStock> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.TransferStockAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Inventaires : démarrer, compter, valider
        api.MapPost("/start-stocktake", (Command<StartStocktake> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.StartStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        api.MapPost("/count-stocktake", (Command<RecordStocktakeCount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CountStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        api.MapPost("/validate-stocktake", (Command<CloseStocktake> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ValidateStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        // Fournisseurs : code et nom, archivage, solde, solde initial (et l'annulation des soldes importés), avoirs, retours (leurs lots sortent par le stock)
        api.MapPost("/suppliers/identity", (Command<ChangePartnerIdentity> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeSupplierIdentityAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Binds the same ArchiveEntity command type that /archive-product and /archive-customer
        // use in the sales routes; only the Commerce method differs.
        api.MapPost("/archive-supplier", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ArchiveSupplierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/suppliers/{id:guid}/balance", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.SupplierBalanceAsync(ApiScope(c), id, ct));
        // The GET reads a supplier's opening balance, and the POST on /suppliers/opening writes
        // one. The two paths differ because the read takes its id from the route and the write
        // takes it from the command body.
        api.MapGet("/suppliers/{id:guid}/opening", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.SupplierOpeningAsync(ApiScope(c), id, ct));
        api.MapPost("/suppliers/opening", (Command<SetSupplierOpening> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SetSupplierOpeningAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Unlike the other commands in this group, this call receives only cmd.Request. The
        // CommandId in the body is bound but is not forwarded to Commerce.
        api.MapPost("/undo-imported-openings", (Command<UndoImportedOpenings> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.UndoImportedOpeningsAsync(ApiScope(c), cmd.Request, ct));
        api.MapPost("/supplier-credits", (Command<PostSupplierCredit> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostSupplierCreditAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // A return goes through PostSupplierReturnAsync with its command id, like the credit note
        // above it.
        api.MapPost("/supplier-returns", (Command<PostSupplierReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostSupplierReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Commandes fournisseur : liste, vue, création, modification, annulation, réception (avec ses lots) ; le droit de
        // la réception est celui de l'autre copie (Commerce.LotTracking ReceivePurchaseWithLotsAsync, PurchaseReceive)
        api.MapGet("/purchase-orders", (HttpContext c, Commerce svc, CancellationToken ct) => svc.PurchaseOrdersAsync(ApiScope(c), ct));
        // Reads one purchase order by id. The list route above has no parameters other than the
        // scope.
        api.MapGet("/purchase-orders/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.PurchaseOrderViewAsync(ApiScope(c), id, ct));
        api.MapPost("/purchase-orders", (Command<NewPurchaseOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CreatePurchaseOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/purchase-orders/edit", (Command<EditPurchaseOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.EditPurchaseOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/purchase-orders/cancel", (Command<CancelPurchaseOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CancelPurchaseOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // The scope is built once and PurchaseReceive is demanded on it before
        // ReceiveWithLotsAsync runs, so the check precedes any service work. No command id is
        // forwarded, and the client receives only the Doc member of the result, not the whole
        // result object.
        api.MapPost("/purchase-orders/receive", async (Command<ReceivePurchaseWithLots> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.PurchaseReceive); return (await svc.ReceiveWithLotsAsync(scope, cmd.Request, ct)).Doc; });
        // Réceptions : vue, annulations, annuler, corriger
        api.MapGet("/purchase-receipts/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.PurchaseReceiptViewAsync(ApiScope(c), id, ct));
        // The literal "reversals" cannot be read as a receipt id, because the sibling route's
        // :guid constraint rejects it.
        api.MapGet("/purchase-receipts/reversals", (HttpContext c, Commerce svc, CancellationToken ct) => svc.ReceiptReversalsAsync(ApiScope(c), ct));
        api.MapPost("/purchase-receipts/reverse", (Command<ReversePurchaseReceipt> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ReversePurchaseReceiptAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Reversing and correcting a receipt are separate commands, each carrying its own
        // CommandId.
        api.MapPost("/purchase-receipts/correct", (Command<CorrectPurchaseReceipt> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CorrectPurchaseReceiptAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Back-office achats et stock (bo.html « po », « rec », « mov ») : tableau, brouillons de commande, mouvements
        api.MapGet("/bo-stock", (HttpContext c, Commerce svc, CancellationToken ct) => svc.BoStockAsync(ApiScope(c), ct));
        // Purchase drafts are saved and deleted through two command routes. The read side of this
        // back-office screen is /bo-stock.
        api.MapPost("/save-bo-purchase", (Command<SaveBoPurchaseDraft> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SaveBoPurchaseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/delete-bo-purchase-draft", (Command<DeleteBoPurchaseDraft> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.DeleteBoPurchaseDraftAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // days is a non-nullable int with no default, so minimal API binding rejects a request
        // that omits it with a 400 response. productId is optional and arrives as null when it is
        // absent.
        api.MapGet("/bo-movements", (int days, Guid? productId, HttpContext c, Commerce svc, CancellationToken ct) => svc.BoMovementsAsync(ApiScope(c), days, productId, ct));
        // Lots : suivi par article, lot ouvert sur le stock déjà là, traçabilité, mise au rebut, correction de fiche (droit de l'autre copie,
        // Unbuilt/Commerce.LotTracking.dup.cs, Inventory), lots d'une pièce source
        api.MapPost("/set-lot-tracking", (Command<SetLotTracking> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SetLotTrackingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Assigns a lot through a command. The tracking switch on the previous route is a separate
        // SetLotTracking command.
        api.MapPost("/assign-lot", (Command<AssignLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.AssignLotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Tracing a lot is a read keyed by the lot's GUID in the route.
        api.MapGet("/lot-trace/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.LotTraceAsync(ApiScope(c), id, ct));
        api.MapPost("/write-off-lot", (Command<WriteOffLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.WriteOffLotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // The same pattern as the receive route: Inventory is demanded on the freshly built scope,
        // no command id is forwarded, and only the Lot member of UpdateLotAsync's result is
        // returned.
        api.MapPost("/update-lot", async (Command<UpdateLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.Inventory); return (await svc.UpdateLotAsync(scope, cmd.Request, ct)).Lot; });
        api.MapGet("/lots-from-source/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.LotsFromSourceAsync(ApiScope(c), id, ct));
        // lots-from-source and line-lots both take a GUID but call different Commerce methods,
        // LotsFromSourceAsync and LineLotsBySourceAsync.
        api.MapGet("/line-lots/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.LineLotsBySourceAsync(ApiScope(c), id, ct));
        // Stock physique d'un article : état, historique, documents, ajustement, comptage, issue d'une opération sans réponse
        api.MapGet("/stock/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.PhysicalStockAsync(ApiScope(c), id, ct));
        api.MapGet("/stock/{id:guid}/history", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.PhysicalHistoryAsync(ApiScope(c), id, ct));
        // "documents" is a literal segment; the :guid constraint on /stock/{id} keeps it from
        // being taken as a product id.
        api.MapGet("/stock/documents", (HttpContext c, Commerce svc, CancellationToken ct) => svc.PhysicalDocumentsAsync(ApiScope(c), ct));
        api.MapPost("/stock/adjust", (Command<AdjustPhysicalStock> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.AdjustPhysicalAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/stock/count", (Command<PostStockCount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostPhysicalCountAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Only the ResolveStockCommand request goes to ResolvePhysicalAsync. The wrapping
        // CommandId is bound but not forwarded.
        api.MapPost("/stock/resolve", (Command<ResolveStockCommand> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ResolvePhysicalAsync(ApiScope(c), cmd.Request, ct));
        // Dépôts : vue entre dépôts, documents internes, inventaire d'un dépôt
        api.MapGet("/warehouses", (string? query, int? limit, HttpContext c, Commerce svc, CancellationToken ct) => svc.WarehouseOverviewAsync(ApiScope(c), query ?? "", ct, limit));
        // Both query values get defaults in the lambda: with neither kind nor page given, Commerce
        // receives "" and page 1.
        api.MapGet("/warehouses/documents", (string? kind, int? page, HttpContext c, Commerce svc, CancellationToken ct) => svc.WarehouseDocumentsAsync(ApiScope(c), kind ?? "", page ?? 1, ct));
        api.MapPost("/warehouses/count", (Command<CountWarehouse> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CountWarehouseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Inventaires : préparer les identités d'une ligne comptée, annuler (droit de l'autre copie, Commerce.Stocks.cs, StockWrite)
        api.MapPost("/prepare-stocktake-count", (Command<PrepareStocktakeCount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PrepareStocktakeCountAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        // StockWrite is demanded before the call. The argument order differs from the neighbouring
        // routes, with the request first and then the scope and the user name. No command id is
        // forwarded, and only the Stocktake member is returned.
        api.MapPost("/cancel-stocktake", async (Command<CloseStocktake> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.StockWrite); return (await svc.CancelStocktakeAsync(cmd.Request, scope, c.User.Identity?.Name ?? "", ct)).Stocktake; });
        // Articles : nature (stock ou prestation, unité), import ; tiers : import (bo.html « imp »), vérifier puis importer
        api.MapPost("/change-product-nature", (Command<ChangeProductNature> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeProductNatureAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // The check routes bind ImportProducts and ImportPartners directly, without a Command
        // wrapper, so a check carries no command id. The import routes wrap the same types in
        // Command<T>.
        api.MapPost("/check-product-import", (ImportProducts r, HttpContext c, Commerce svc, CancellationToken ct) => svc.CheckProductImportAsync(ApiScope(c), r, ct));
        api.MapPost("/import-products", (Command<ImportProducts> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ImportProductsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/check-partner-import", (ImportPartners r, HttpContext c, Commerce svc, CancellationToken ct) => svc.CheckPartnerImportAsync(ApiScope(c), r, ct));
        api.MapPost("/import-partners", (Command<ImportPartners> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ImportPartnersAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Salariés (la paie ne se calcule que pour eux)
        api.MapPost("/change-employee", (Command<ChangeEmployee> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeEmployeeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
    }
}
