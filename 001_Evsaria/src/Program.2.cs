using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Http;

public partial class Program {

    // Trade documents, dispensing and kiosk commands.
    static Task<EntityResult> PostDeleteTradeDoc(Command<TdDelete> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeleteTradeDocAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostTradeDocsBatch(Command<TdBatch> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.TradeDocsBatchAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<SaDispenseResult> PostSaDispense(Command<SaDispense> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaDispenseAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostSaPending(Command<SaPending> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaPendingAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostSaPsyUnsplit(Command<SaPsyUnsplit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaPsyUnsplitAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostRsKioskArchive(Command<RsKioskArchive> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsKioskArchiveAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostRsReopen(Command<RsReopen> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsReopenClosureAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<RsHandoffResult> PostRsHandoff(Command<RsHandoff> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RsKioskHandoffAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtRefill(Command<PtRefillRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtRefillAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtShot(Command<PtShotRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtShotAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtProduce(Command<PtProduceRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtProduceAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<TdItem> PostPtConvert(Command<PtConvertRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PtConvertAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<ElPayResult> PostElPay(Command<ElPayRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ElPayAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Unlike its neighbours, this check is synchronous, takes the bare request without a Command
    /// wrapper or CommandId, and receives no cancellation token.
    /// </summary>
    static ElContract PostElContractCheck(ElContract request, HttpContext c, Commerce svc) =>
        svc.ElContractCheck(ActorOf(c), request);

    static Task<EntityResult> PostSvRemind(Command<SvRemindRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SvRemindAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    // Parts counter.
    static Task<PcData> GetPcData(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.PcDataAsync(ActorOf(c), ct);
    }

    static Task<PcVehicle> PostSavePcVehicle(Command<PcVehicle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcVehicleAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostDeletePcVehicle(Command<DeletePcDoc> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeletePcVehicleAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcEquiv> PostSavePcEquiv(Command<PcEquiv> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcEquivAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostDeletePcEquiv(Command<DeletePcDoc> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeletePcEquivAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcArticleExtra> PostSavePcArticle(Command<SavePcArticle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcArticleAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcImportResult> PostApplyPcImport(Command<ApplyPcImport> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ApplyPcImportAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcSpecial> PostSavePcSpecial(Command<PcSpecial> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcSpecialAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcSpecial> PostPcSpecialAction(Command<PcSpecialAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcSpecialActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcConsigne> PostSavePcConsigne(Command<PcConsigne> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcConsigneAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcConsigne> PostPcConsigneAction(Command<PcConsigneAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcConsigneActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcCores> PostReturnPcCores(Command<PcCoreReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ReturnPcCoresAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcWarranty> PostSavePcWarranty(Command<PcWarranty> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePcWarrantyAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PcWarranty> PostPcWarrantyAction(Command<PcWarrantyAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PcWarrantyActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    // Supplier prices, price changes and shelf labels.
    static Task<SupPrixData> GetSupPrix(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.SupPrixAsync(ActorOf(c), ct);
    }

    static Task<PriceChange> PostSavePriceChange(Command<SavePriceChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SavePriceChangeAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<PriceChange> PostPriceChangeAction(Command<PriceChangeAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PriceChangeActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<ShelfLabel> PostSaveShelfLabel(Command<SaveShelfLabel> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveShelfLabelAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The body is a bare list of ids; an empty list is passed on unchanged, and what it clears is
    /// left to the service.
    /// </summary>
    static Task<EntityResult> PostClearShelfLabels(Command<List<Guid>> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ClearShelfLabelsAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<SupProductFlag> PostSaveSupProductFlag(Command<SaveSupProductFlag> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveSupProductFlagAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<SupSupplierPolicy> PostSaveSupSupplierPolicy(Command<SaveSupSupplierPolicy> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveSupSupplierPolicyAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<SupFraisData> GetSupFrais(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.SupFraisAsync(ActorOf(c), ct);
    }

    // Fresh produce.
    static Task<FreshLot> PostReceiveFreshLot(Command<ReceiveFreshLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ReceiveFreshLotAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshLot> PostEditFreshLot(Command<EditFreshLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.EditFreshLotAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshLot> PostMarkdownLot(Command<MarkdownLot> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.MarkdownLotAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshWaste> PostDeclareWaste(Command<DeclareWaste> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DeclareWasteAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostCancelWaste(Command<CancelWaste> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CancelWasteAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<EntityResult> PostEveningUnsold(Command<EveningUnsold> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.EveningUnsoldAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshReturn> PostSaveFreshReturn(Command<SaveFreshReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveFreshReturnAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FreshReturn> PostFreshReturnAction(Command<FreshReturnAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.FreshReturnActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    // Wholesale logistics board.
    static Task<GrosLogisticsData> GetGrosLogistics(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.GrosLogisticsAsync(ActorOf(c), ct);
    }

    static Task<Logistics> PostSaveLogistics(Command<SaveLogistics> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveLogisticsAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<GrosOrderRow> PostSaveGrosOrder(Command<SaveGrosOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveGrosOrderAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<GrosOrderRow> PostCancelGrosOrder(Command<GrosPrepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CancelGrosOrderAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<OrderLogistics> PostGrosPrep(Command<GrosPrepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosPrepAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Returns a plain count from the service rather than an entity.
    /// </summary>
    static Task<int> PostGrosAssign(Command<GrosAssign> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosAssignAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<DeliveryTour> PostSaveGrosTour(Command<SaveGrosTour> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveGrosTourAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<DeliveryTour> PostGrosTourAction(Command<GrosTourAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosTourActionAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<OrderLogistics> PostGrosStopDelivered(Command<GrosStopDelivered> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosStopDeliveredAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<OrderLogistics> PostGrosStopFailed(Command<GrosStopFailed> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.GrosStopFailedAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    // Back office: badges, catalogue, families, clients.
    static Task<BoBadges> GetBoBadges(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoBadgesAsync(ActorOf(c), ct);
    }

    static Task<IReadOnlyList<BoCatalogItem>> GetBoCatalog(string vente, HttpContext c, Commerce svc, CancellationToken ct) {
        // Only the exact string "1" turns the sales flag on; a missing, empty or any other value,
        // such as "true", reads as false.
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoCatalogAsync(ActorOf(c), ct, vente == "1");
    }

    /// <summary>
    /// The customer id comes from the route and the filter from the body; there is no CommandId, so
    /// this post is a query rather than a tracked command.
    /// </summary>
    static Task<LastPrices> PostCustomerLastPrices(Guid id, LastPricesRequest req, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CustomerLastPricesAsync(ActorOf(c), id, req, ct);

    static Task<IReadOnlyList<Guid>> GetRegulatedIds(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.RegulatedIdsAsync(ActorOf(c), ct);
    }

    static Task<IReadOnlyList<object>> GetRegulatedCeilings(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.RegulatedCeilingsAsync(ActorOf(c), ct);
    }

    static Task<FamilyList> GetFamilyList(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.FamilyListAsync(ActorOf(c), ct);
    }

    static Task<FamilyChangeResult> PostChangeFamily(Command<ChangeFamily> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.ChangeFamilyAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<FamilyAssignResult> PostAssignFamily(Command<AssignFamily> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.AssignFamilyAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<CatalogueBoard> GetCatalogueBoard(HttpContext c, Commerce svc, int? marginBps, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.CatalogueBoardAsync(ActorOf(c), marginBps, ct);
    }

    static Task<BoCatalogSearch> GetBoCatalogSearch(HttpContext c, Commerce svc, string q, string family, int? offset, int? limit,
        CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoCatalogSearchAsync(ActorOf(c), q, family, offset ?? 0, limit ?? 50, ct);
    }

    static Task<BoClientsData> GetBoClients(HttpContext c, Commerce svc, CancellationToken ct) {
        c.Response.Headers.CacheControl = "no-store";
        return svc.BoClientsAsync(ActorOf(c), ct);
    }

    static Task<Customer> PostSaveBoClient(Command<SaveBoClient> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveBoClientAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<CatalogueListPage> GetCatalogueGrosList(HttpContext c, Commerce svc, string search, string family, string archived,
        int? offset, int? limit, string state, int? marginBps, CancellationToken ct) {
        // The sentinel "__none" means "articles without a family": the family filter becomes null
        // and the noFamily flag is set, so the literal text is never matched as a family name.
        c.Response.Headers.CacheControl = "no-store";
        // Paging falls back to offset 0 and 50 rows when the query omits them, and a missing
        // margin is sent as 0 basis points; the null slots and trailing false are passed as fixed
        // values for this list.
        var noFamily = family == "__none";
        return svc.CatalogueGrosListAsync(ActorOf(c),
            new CatalogueQuery(search, noFamily ? null : family, null, null, null, noFamily,
                offset ?? 0, limit ?? 50, archived, state, marginBps ?? 0, false), ct);
    }

    /// <summary>
    /// The article id comes from the route; no cache header is set here.
    /// </summary>
    static Task<UnifiedArticleView> GetUnifiedArticle(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.UnifiedArticleAsync(ActorOf(c), id, ct);

    static Task<UnifiedArticleSaved> PostSaveUnifiedArticle(Command<SaveUnifiedArticle> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SaveUnifiedArticleAsync(ActorOf(c), cmd.CommandId, cmd.Request, ct);

    static Task<CatalogueExtras> GetCatalogueGrosExtras(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CatalogueGrosExtrasAsync(ActorOf(c), id, ct);

    static Task<CatalogueSaved> PostSaveCatalogueGros(Command<SaveCatalogueProduct> command, HttpContext c, Commerce svc, CancellationToken ct) {
        if (command?.Request is null) {
            throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422);
        }
        return svc.SaveCatalogueGrosAsync(ActorOf(c), command.CommandId, command.Request, ct);
    }

    static Task<CatalogueSettingsView> GetCatalogueGrosSettings(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CatalogueGrosSettingsAsync(ActorOf(c), ct);

    static Task<CatalogueSettings> PostSaveCatalogueGrosSettings(Command<SaveCatalogueSettings> command, HttpContext c, Commerce svc,
        CancellationToken ct) {
        if (command?.Request is null) {
            throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422);
        }
        return svc.SaveCatalogueGrosSettingsAsync(ActorOf(c), command.CommandId, command.Request, ct);
    }

    // Till.
    static Task<InternalBarcode> GetNextInternalBarcode(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.NextInternalBarcodeAsync(ActorOf(c), ct);

    static Task<CaisseInit> GetCaisseInit(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CaisseInitAsync(ActorOf(c), ct);

    static Task<CaisseProduct> GetCaisseProduct(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CaisseProductAsync(ActorOf(c), id, ct);
}
