/*
 * Request handlers for the shop modules, each one a thin adapter between an HTTP endpoint and a
 * single Commerce service method. Every handler computes a scope from the request with ApiScope(c)
 * and passes it first, so the service, not this file, decides what that scope allows. Command
 * handlers unwrap a Command<T> envelope and forward its CommandId and Request together with the
 * cancellation token. Most read handlers first set Cache-Control to no-store and then return the
 * service task, while a few query parameters get defaults or are reshaped here before the call.
 * None of the handlers hold state between calls.
 */
using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Http;

public partial class Program {

    // Trade documents, dispensing and kiosk commands.
    static Task<EntityResult> PostDeleteTradeDoc(Command<TdDelete> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeleteTradeDocAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Like its neighbours, this handler adds no logic: it forwards the envelope's CommandId
    /// alongside the request. Any validation, persistence or handling of repeated command ids lives
    /// in the Commerce method, so a behaviour change belongs there.
    /// </summary>
    static Task<EntityResult> PostTradeDocsBatch(Command<TdBatch> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.TradeDocsBatchAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Returns the service's dedicated SaDispenseResult unchanged instead of the generic
    /// EntityResult most commands here return.
    /// </summary>
    static Task<SaDispenseResult> PostSaDispense(Command<SaDispense> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaDispenseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostSaPending(Command<SaPending> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaPendingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostSaPsyUnsplit(Command<SaPsyUnsplit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaPsyUnsplitAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostRsKioskArchive(Command<RsKioskArchive> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsKioskArchiveAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The handler and service names differ (PostRsReopen calls RsReopenClosureAsync), so search by
    /// the service name when tracing this endpoint.
    /// </summary>
    static Task<EntityResult> PostRsReopen(Command<RsReopen> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsReopenClosureAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Maps to RsKioskHandoffAsync, and the typed RsHandoffResult goes back to the caller as is.
    /// </summary>
    static Task<RsHandoffResult> PostRsHandoff(Command<RsHandoff> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsKioskHandoffAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The four Pt handlers below each take their own request type but all return a TdItem from the
    /// service.
    /// </summary>
    static Task<TdItem> PostPtRefill(Command<PtRefillRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtRefillAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtShot(Command<PtShotRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtShotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtProduce(Command<PtProduceRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtProduceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtConvert(Command<PtConvertRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtConvertAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Returns ElPayResult straight from the service, so any payment outcome shape is defined
    /// there.
    /// </summary>
    static Task<ElPayResult> PostElPay(Command<ElPayRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ElPayAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The only synchronous handler here: it takes the ElContract body directly, with no Command
    /// envelope, no command id and no cancellation token, and returns the service's ElContract
    /// result.
    /// </summary>
    static ElContract PostElContractCheck(ElContract request, HttpContext c, Commerce svc) =>
        svc.ElContractCheck(ApiScope(c), request);

    static Task<EntityResult> PostSvRemind(Command<SvRemindRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SvRemindAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    // Parts counter.
    static Task<PcData> GetPcData(HttpContext c, Commerce svc, CancellationToken ct) {
        // no-store tells browsers and proxies not to keep a copy, so every load of this data
        // reaches the service.
        c.Response.Headers.CacheControl = "no-store";
        return svc.PcDataAsync(ApiScope(c), ct);
    }

    /// <summary>
    /// Vehicle and equivalence saves return the saved entity, while their deletes below share the
    /// DeletePcDoc request type and return EntityResult.
    /// </summary>
    static Task<PcVehicle> PostSavePcVehicle(Command<PcVehicle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcVehicleAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostDeletePcVehicle(Command<DeletePcDoc> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeletePcVehicleAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcEquiv> PostSavePcEquiv(Command<PcEquiv> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcEquivAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostDeletePcEquiv(Command<DeletePcDoc> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeletePcEquivAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcArticleExtra> PostSavePcArticle(Command<SavePcArticle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcArticleAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Whatever the import applies is decided by ApplyPcImportAsync, and PcImportResult passes
    /// through unchanged.
    /// </summary>
    static Task<PcImportResult> PostApplyPcImport(Command<ApplyPcImport> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ApplyPcImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcSpecial> PostSavePcSpecial(Command<PcSpecial> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcSpecialAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcSpecial> PostPcSpecialAction(Command<PcSpecialAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcSpecialActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    // New deposits and edits go through PcSaveAsync (version, checks, CG number, cores stock, cash deposit).
    static async Task<PcConsigne> PostSavePcConsigne(Command<PcConsigne> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        (await svc.PcSaveAsync(ApiScope(c), cmd.Request, ct)).Item1;

    /// <summary>
    /// Deposit actions use the usual command path with CommandId, in contrast with the save handler
    /// just above.
    /// </summary>
    static Task<PcConsigne> PostPcConsigneAction(Command<PcConsigneAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcConsigneActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Returns the PcCores result from ReturnPcCoresAsync with no reshaping here.
    /// </summary>
    static Task<PcCores> PostReturnPcCores(Command<PcCoreReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ReturnPcCoresAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcWarranty> PostSavePcWarranty(Command<PcWarranty> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcWarrantyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcWarranty> PostPcWarrantyAction(Command<PcWarrantyAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcWarrantyActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    // Supplier prices, price changes and shelf labels.
    static Task<SupPrixData> GetSupPrix(HttpContext c, Commerce svc, CancellationToken ct) {
        // Same no-store rule as the other board reads in this file.
        c.Response.Headers.CacheControl = "no-store";
        return svc.SupPrixAsync(ApiScope(c), ct);
    }

    static Task<PriceChange> PostSavePriceChange(Command<SavePriceChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePriceChangeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<PriceChange> PostPriceChangeAction(Command<PriceChangeAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PriceChangeActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<ShelfLabel> PostSaveShelfLabel(Command<SaveShelfLabel> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveShelfLabelAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The request body is a bare list of ids; the list is passed to the service as received, and
    /// the handler does not check whether it is empty.
    /// </summary>
    static Task<EntityResult> PostClearShelfLabels(Command<List<Guid>> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ClearShelfLabelsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Product flags and supplier policies are saved through separate service methods, each
    /// returning the stored record.
    /// </summary>
    static Task<SupProductFlag> PostSaveSupProductFlag(Command<SaveSupProductFlag> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveSupProductFlagAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<SupSupplierPolicy> PostSaveSupSupplierPolicy(Command<SaveSupSupplierPolicy> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveSupSupplierPolicyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<SupFraisData> GetSupFrais(HttpContext c, Commerce svc, CancellationToken ct) {
        // no-store is set on the response before the service call, so it applies even if
        // SupFraisAsync then throws.
        c.Response.Headers.CacheControl = "no-store";
        return svc.SupFraisAsync(ApiScope(c), ct);
    }

    // Fresh produce.
    static Task<FreshLot> PostReceiveFreshLot(Command<ReceiveFreshLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ReceiveFreshLotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Each fresh lot command returns the updated FreshLot, so callers can redraw the lot from the
    /// response.
    /// </summary>
    static Task<FreshLot> PostEditFreshLot(Command<EditFreshLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.EditFreshLotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshLot> PostMarkdownLot(Command<MarkdownLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.MarkdownLotAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshWaste> PostDeclareWaste(Command<DeclareWaste> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeclareWasteAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Cancelling waste returns EntityResult instead of the FreshWaste record that declaring it
    /// returns.
    /// </summary>
    static Task<EntityResult> PostCancelWaste(Command<CancelWaste> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CancelWasteAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostEveningUnsold(Command<EveningUnsold> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.EveningUnsoldAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Maps to SaveFreshReturnSlipAsync; the handler name drops the word Slip.
    /// </summary>
    static Task<FreshReturn> PostSaveFreshReturn(Command<SaveFreshReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveFreshReturnSlipAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshReturn> PostFreshReturnAction(Command<FreshReturnAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.FreshReturnActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    // Wholesale logistics board.
    static Task<GrosLogisticsData> GetGrosLogistics(HttpContext c, Commerce svc, CancellationToken ct) {
        // The logistics board is read with no-store like the other board reads here.
        c.Response.Headers.CacheControl = "no-store";
        return svc.GrosLogisticsAsync(ApiScope(c), ct);
    }

    static Task<Logistics> PostSaveLogistics(Command<SaveLogistics> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveLogisticsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<GrosOrderRow> PostSaveGrosOrder(Command<SaveGrosOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveGrosOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Cancel and prep share the GrosPrepAction request type but call different service methods and
    /// return different result types.
    /// </summary>
    static Task<GrosOrderRow> PostCancelGrosOrder(Command<GrosPrepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CancelGrosOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<OrderLogistics> PostGrosPrep(Command<GrosPrepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosPrepAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The integer result comes straight from GrosAssignAsync; its meaning is set by that method.
    /// </summary>
    static Task<int> PostGrosAssign(Command<GrosAssign> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosAssignAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<DeliveryTour> PostSaveGrosTour(Command<SaveGrosTour> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveGrosTourAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<DeliveryTour> PostGrosTourAction(Command<GrosTourAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosTourActionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Delivered and failed stops each take their own request type and both return the order's
    /// OrderLogistics.
    /// </summary>
    static Task<OrderLogistics> PostGrosStopDelivered(Command<GrosStopDelivered> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosStopDeliveredAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<OrderLogistics> PostGrosStopFailed(Command<GrosStopFailed> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosStopFailedAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    // Back office: badges, catalogue, families, clients.
    static Task<BoBadges> GetBoBadges(HttpContext c, Commerce svc, CancellationToken ct) {
        // Badge counts are read with no-store.
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoBadgesAsync(ApiScope(c), ct);
    }

    /// <summary>
    /// Only the exact string "1" turns the flag on: vente=1 gives true, while vente=true, vente=0
    /// or a missing value all give false.
    /// </summary>
    static Task<IReadOnlyList<BoCatalogItem>> GetBoCatalog(string? vente, HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoCatalogAsync(ApiScope(c), ct, vente == "1");
    }

    /// <summary>
    /// A route id plus a plain body, with no Command envelope, so no command id reaches the
    /// service.
    /// </summary>
    static Task<LastPrices> PostCustomerLastPrices(Guid id, LastPricesRequest req, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CustomerLastPricesAsync(ApiScope(c), id, req, ct);

    /// <summary>
    /// Regulated ids and ceilings are two separate uncached reads; the ceilings come back as a list
    /// of plain objects shaped by the service.
    /// </summary>
    static Task<IReadOnlyList<Guid>> GetRegulatedIds(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.RegulatedIdsAsync(ApiScope(c), ct);
    }

    static Task<IReadOnlyList<object>> GetRegulatedCeilings(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.RegulatedCeilingsAsync(ApiScope(c), ct);
    }

    /// <summary>
    /// The family list is read with no-store before the change and assign commands below.
    /// </summary>
    static Task<FamilyList> GetFamilyList(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.FamilyListAsync(ApiScope(c), ct);
    }

    static Task<FamilyChangeResult> PostChangeFamily(Command<ChangeFamily> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ChangeFamilyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<FamilyAssignResult> PostAssignFamily(Command<AssignFamily> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.AssignFamilyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// marginBps is passed through as nullable here, unlike the list endpoint further down, which
    /// turns a missing value into 0.
    /// </summary>
    static Task<CatalogueBoard> GetCatalogueBoard(HttpContext c, Commerce svc, int? marginBps, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.CatalogueBoardAsync(ApiScope(c), marginBps, ct);
    }

    /// <summary>
    /// Missing paging values become offset 0 and limit 50; values that are present, including
    /// negative or very large ones, pass through untouched for the service to handle.
    /// </summary>
    static Task<BoCatalogSearch> GetBoCatalogSearch(HttpContext c, Commerce svc, string? q, string? family, int? offset, int? limit,
        CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoCatalogSearchAsync(ApiScope(c), q, family, offset ?? 0, limit ?? 50, ct);
    }

    /// <summary>
    /// The client list is read with no-store; saving a client goes through the command handler that
    /// follows.
    /// </summary>
    static Task<BoClientsData> GetBoClients(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoClientsAsync(ApiScope(c), ct);
    }

    static Task<Customer> PostSaveBoClient(Command<SaveBoClient> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveBoClientAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<CatalogueListPage> GetCatalogueGrosList(HttpContext c, Commerce svc, string? search, string? family, string? archived,
        int? offset, int? limit, string? state, int? marginBps, CancellationToken ct) {
        // The marker value "__none" means "articles with no family": for family=__none the query
        // gets a null family and noFamily set to true, while any other value, including null, is
        // passed as the family with noFamily false.
        c.Response.Headers.CacheControl = "no-store";
        var noFamily = family == "__none";
        // CatalogueQuery is built positionally, so the order of arguments matters. With no query
        // string the page is offset 0, limit 50 and margin 0 bps, the three unused slots are null,
        // and the last flag is false.
        return svc.CatalogueGrosListAsync(ApiScope(c),
            new CatalogueQuery(search, noFamily ? null : family, null, null, null, noFamily,
                offset ?? 0, limit ?? 50, archived, state, marginBps ?? 0, false), ct);
    }

    /// <summary>
    /// Article detail, extras and settings reads do not set no-store, unlike the board and list
    /// reads above.
    /// </summary>
    static Task<UnifiedArticleView> GetUnifiedArticle(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.UnifiedArticleAsync(ApiScope(c), id, ct);

    static Task<UnifiedArticleSaved> PostSaveUnifiedArticle(Command<SaveUnifiedArticle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveUnifiedArticleAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    static Task<CatalogueExtras> GetCatalogueGrosExtras(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CatalogueGrosExtrasAsync(ApiScope(c), id, ct);

    static Task<CatalogueSaved> PostSaveCatalogueGros(Command<SaveCatalogueProduct> command, HttpContext c, Commerce svc, CancellationToken ct) {
        // A null envelope or a missing body is rejected with a RuleException carrying code
        // INVALID_REQUEST and status 422, thrown before ApiScope or the service runs.
        if (command?.Request is null) {
            throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422);
        }
        return svc.SaveCatalogueGrosAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    static Task<CatalogueSettingsView> GetCatalogueGrosSettings(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CatalogueGrosSettingsAsync(ApiScope(c), ct);

    /// <summary>
    /// Settings saves use the same guard and error as the catalogue product save above.
    /// </summary>
    static Task<CatalogueSettings> PostSaveCatalogueGrosSettings(Command<SaveCatalogueSettings> command, HttpContext c, Commerce svc,
        CancellationToken ct) {
        if (command?.Request is null) {
            throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422);
        }
        // Reached only when the envelope and its Request are both non-null.
        return svc.SaveCatalogueGrosSettingsAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    // Till.
    static Task<InternalBarcode> GetNextInternalBarcode(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.NextInternalBarcodeAsync(ApiScope(c), ct);

    /// <summary>
    /// The till reads delegate directly and set no Cache-Control header.
    /// </summary>
    static Task<CaisseInit> GetCaisseInit(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CaisseInitAsync(ApiScope(c), ct);

    /// <summary>
    /// The product id comes from the route and goes straight to the service with the scope.
    /// </summary>
    static Task<CaisseProduct> GetCaisseProduct(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CaisseProductAsync(ApiScope(c), id, ct);
}
