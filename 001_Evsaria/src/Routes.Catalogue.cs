/*
 * Registers catalogue-side endpoints on the route group it receives, each handler a short lambda
 * that forwards to a Commerce method. Most handlers first build the caller's scope with ApiScope;
 * most POST routes bind a Command<T> body and pass its CommandId together with its Request, while
 * GET routes bind route, query or [AsParameters] values. Nothing here catches errors: exceptions
 * thrown by Commerce, rule violations included, travel up to the pipeline's JSON error wrapper.
 * The three records at the end are the request bodies of the draft routes, which pass their fields
 * one by one instead of a scope.
 */
using Evsaria.Application;
using Evsaria.Core;

// Catalogue operations that no handler maps: catalogue edits and queries, product models and variants, wholesale tiers, promotions,
// loyalty, deposits and customer schedules, free lines, vouchers, PIN identification, a user's password reset, and
// the habillement drafts that Commerce.HaSaleIntents hands to the Dolibarr ERP (EVSARIA_DOLIBARR_URL).
public partial class Program
{
    /// <summary>
    /// The server context s is accepted but none of these handlers read it; every one depends on
    /// Commerce.
    /// </summary>
    static partial void MapCatalogueRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Catalogue: the managed page (prices under the till's pricing mode), an unanswered edit closed, a product deleted.
        api.MapGet("/catalogue-query", ([AsParameters] CatalogueQuery q, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CatalogueQueryAsync(ApiScope(c), q, ct));
        api.MapPost("/resolve-catalogue-edit", (Command<ResolveCatalogueEdit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ResolveCatalogueEditAsync(ApiScope(c), cmd.Request, ct));
        api.MapPost("/delete-product", (Command<DeleteProduct> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DeleteProductAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/create-free-line", (Command<NewFreeLine> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CreateFreeLineAsync(cmd.Request, ApiScope(c), ct));
        api.MapPost("/save-trade-doc", (Command<TdSave> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveTradeDocAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Product models (page variantes.html): list, the model of a product, the till's variant index, edits.
        api.MapGet("/product-models", (string? query, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ProductModelsAsync(ApiScope(c), query, ct));
        // The {id:guid} constraint means a segment that is not a GUID matches no route here rather
        // than reaching the handler.
        api.MapGet("/product-model-of/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ProductModelOfAsync(ApiScope(c), id, ct));
        api.MapGet("/variant-index", (HttpContext c, Commerce svc, CancellationToken ct) => svc.VariantIndexAsync(ApiScope(c), ct));
        api.MapPost("/edit-product-model", (Command<EditProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.EditProductModelAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Shares the EditProductModel body with the edit route above but calls ChangeModelAsync
        // instead.
        api.MapPost("/change-product-model", (Command<EditProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ChangeModelAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/delete-product-model", (Command<DeleteProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DeleteProductModelAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Demands ManageCatalog on the scope before extending, and returns only the first element
        // of the service's tuple result.
        api.MapPost("/extend-product-model", async (Command<ExtendProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.ManageCatalog); return (await svc.ExtendModelAsync(scope, cmd.Request, ct)).Item1; });
        // Wholesale price tiers (bo.html « grilles »): the grid, a product's tier price, a tier saved, deleted or
        // recalculated, the quantity breaks.
        api.MapGet("/gros-grilles", (HttpContext c, Commerce svc, CancellationToken ct) => svc.GrosGrillesAsync(ApiScope(c), ct));
        api.MapPost("/set-gros-price", (Command<SetGrosPrice> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SetGrosPriceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/save-gros-tier", (Command<SaveGrosTier> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveGrosTierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/delete-gros-tier", (Command<DeleteGrosTier> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DeleteGrosTierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/recalc-gros-tier", (Command<RecalcGrosTier> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RecalcGrosTierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/save-gros-breaks", (Command<SaveGrosBreaks> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveGrosBreaksAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Promotions (page promotions.html), loyalty cards, container deposits.
        api.MapGet("/promotions", (bool? running, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PromotionsListAsync(ApiScope(c), running == true, ct));
        api.MapPost("/save-promotion", (Command<SavePromotion> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SavePromotionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/delete-promotion", (Command<DeletePromotion> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DeletePromotionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/loyalty-account/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.LoyaltyAccountAsync(ApiScope(c), id, ct));
        api.MapPost("/adjust-loyalty", (Command<LoyaltyAdjust> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.AdjustLoyaltyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/deposits", (HttpContext c, Commerce svc, CancellationToken ct) => svc.DepositsAsync(ApiScope(c), ct));
        api.MapPost("/save-deposit", (Command<SaveDeposit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveDepositAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Refunds take a DepositRefund command, separate from the SaveDeposit body used to record
        // deposits.
        api.MapPost("/refund-deposits", (Command<DepositRefund> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RefundDepositsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Customer schedules of an invoice: created, revised, their history and the balance on a day.
        api.MapPost("/create-customer-schedule", (Command<CreateCustomerSchedule> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CreateCustomerScheduleAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/reschedule-customer", (Command<RescheduleCustomer> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RescheduleCustomerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/customer-schedule-history/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerScheduleHistoryAsync(ApiScope(c), id, ct));
        // The date is a non-nullable query parameter, so a request without it fails binding before
        // the service runs.
        api.MapGet("/customer-schedule-balance/{id:guid}", (Guid id, DateOnly on, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerScheduleBalanceAsync(ApiScope(c), id, on, ct));
        // A voucher by its printed number, the holder of a till code, a user's password reset (LicenceService lets it through).
        api.MapGet("/voucher/{number}", (string number, HttpContext c, Commerce svc, CancellationToken ct) => svc.VoucherAsync(ApiScope(c), number, ct));
        // Only the Pin field of the body is passed to the service, under the caller's scope.
        api.MapPost("/identify-pin", (PinRequest r, HttpContext c, Commerce svc, CancellationToken ct) => svc.IdentifyPinAsync(ApiScope(c), r?.Pin, ct));
        // Like the other commands, the command id and request go to the service under the caller's
        // scope.
        api.MapPost("/users/password", (Command<ResetAppUserPassword> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ResetUserPasswordAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Habillement drafts in the Dolibarr ERP (Commerce.HaSaleIntents, through DolibarrHabillement).
        api.MapPost("/prepare-mono-model", async (Command<MonoModelDraft> cmd, Commerce svc, CancellationToken ct) =>
            new { saleId = await svc.PrepareMonoModelAsync(cmd.Request.SaleId ?? "", cmd.Request.ShopCode, cmd.Request.ProductRef, cmd.Request.UnitPriceTtc, ct) });
        // Each body field goes to the service as its own argument; Parameters may be null.
        api.MapPost("/reserve-delivery", (Command<DeliveryReservation> cmd, Commerce svc, CancellationToken ct) =>
            svc.ReserveDeliveryAsync(cmd.Request.ReservationId, cmd.Request.ReservationToken, cmd.Request.ClientReference, cmd.Request.Parameters, ct));
        // Only the sale id and the intent digest are forwarded.
        api.MapPost("/prepare-sale-intent", (Command<SaleIntent> cmd, Commerce svc, CancellationToken ct) =>
            svc.PrepareSaleIntentAsync(cmd.Request.SaleId, cmd.Request.IntentSha256, ct));
    }
}

/// <summary>
/// Body of /prepare-mono-model; SaleId may be omitted, the other fields are required.
/// </summary>
public sealed record MonoModelDraft(string? SaleId, string ShopCode, string ProductRef, decimal UnitPriceTtc);
/// <summary>
/// Body of /reserve-delivery; only Parameters is optional.
/// </summary>
public sealed record DeliveryReservation(string ReservationId, string ReservationToken, string ClientReference, string? Parameters);
/// <summary>
/// Body of /prepare-sale-intent, both fields required.
/// </summary>
public sealed record SaleIntent(string SaleId, string IntentSha256);
