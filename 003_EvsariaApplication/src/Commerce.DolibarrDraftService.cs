using Evsaria.Core;
using static Evsaria.Core.ProviderResults;

namespace Evsaria.Application;

/// <summary>
/// The Dolibarr ERP server as Commerce.HaSaleIntents reads it (the <c>_provider</c> field). Nothing in this
/// project implements it.
/// </summary>
internal interface IDolibarrProvider
{
    Task<IntentConstructEnvelope> ReadHaSaleIntentOriginAsync(Guid saleId, Func<Guid, HaSaleIntentConstruct> construct, CancellationToken ct);
    HabillementStockLink[] ReadHabillementStockLinks(Guid id);
    HaCheckoutExpectedModel[] ReadHaCheckoutExpectedModels(Guid id);
    HaCheckoutExpectedLine[] ReadHaCheckoutExpectedLines(Guid id);
    Guid[] ListProductCategoryIds(string productType);
    Task<(Guid SaleOrderId, string Number)[]> ListHaSaleIntentOrdersAsync(Guid draftId, CancellationToken ct);
    Task<(Guid HeaderId, DateTimeOffset PostedAt)> ReadHaSaleIntentDraftDateAsync(Guid draftId, CancellationToken ct);
    Task<ActivateExistingLineCode> ResolveActivateExistingLineCodeAsync(string modelKey, string colorCode, string size, CancellationToken ct);
    Task<StockSnapshotReadResult> ReadProductStocksAsync(IReadOnlyList<Guid> productIds, Guid warehouseId, CancellationToken ct);
    Task<IReadOnlyList<Movement>> ListHaPosStockRefundMovementsAsync(Guid warehouseId, IReadOnlyList<Guid> productIds, DateTimeOffset from, DateTimeOffset to, CancellationToken ct);
}

/// <summary>
/// The habillement draft service over the Dolibarr provider (the <c>_hab</c> field of Commerce.HaSaleIntents):
/// web drafts, sale intents and orders. The server implements it over HTTP (DolibarrHabillement).
/// </summary>
internal abstract class HabillementDraftService
{
    public abstract Task<HabillementMonoModelPlan> PrepareMonoModelAsync(string saleIdText, string shopCode, string productRef, decimal unitPriceTtc, string identitySha256, CancellationToken ct);
    public abstract Task<HabillementSaleOrderResult> CreateSaleOrderAsync(string reservationId, string reservationToken, string clientReference, string? parameters, CancellationToken ct);
    public abstract Task<HabillementSaleDraftPlan> PrepareSaleIntentAsync(string skSaleId, string intentSha256, CancellationToken ct);
    public abstract Task<HabillementSaleDraftPostResult> PostSaleIntentAsync(Guid saleId, Guid draftId, int draftVersion, CancellationToken ct);
    /// <summary>The activation table: the colour code of each colour index, per stock product type.</summary>
    public abstract ActivateLineCodeMapping[] ActivateLineCodeMappingTable();
    /// <summary>Material references resolved to their stock product type.</summary>
    public abstract IReadOnlyList<BlobResolution> BlobResolutions { get; }
    /// <summary>Ribbon references.</summary>
    public abstract IReadOnlyList<RibbonResolution> RibbonResolutions { get; }
}

public sealed partial class Commerce
{
    /// <summary>The canonical constructor with the habillement draft service (the server's, Program.Main).</summary>
    internal Commerce(IStore store, TimeProvider clock, IFaultProbe? faults, HabillementDraftService hab) : this(store, clock, faults) => _hab = hab;

    // Commerce.HaSaleIntents's projection reads the provider's resolution tables under these names.
    private IReadOnlyList<BlobResolution> BlobResolutions => _hab.BlobResolutions;
    private IReadOnlyList<RibbonResolution> RibbonResolutions => _hab.RibbonResolutions;
}
