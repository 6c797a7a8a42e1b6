namespace Evsaria.Core;

/// <summary>
/// What the Dolibarr habillement provider hands back to Commerce.HaSaleIntents (read there through
/// <c>using static</c>). The provider itself is an outside ERP server.
/// </summary>
public static class ProviderResults
{
    /// <summary>Mono-model web draft prepared from one Dolibarr product.</summary>
    public sealed record HabillementMonoModelPlan(Guid SaleId);

    /// <summary>Sale draft planned for a POS sale intent: its number in the ERP.</summary>
    public sealed record HabillementSaleDraftPlan(string Number);

    /// <summary>Dolibarr order created for a reserved delivery: its number and the client reference it carries.</summary>
    public sealed record HabillementSaleOrderResult(string Number, string? ClientReference);

    public enum HabillementSaleDraftPostStatus { Posted, RetryableFailure }

    /// <summary>Outcome of posting a sale draft; Message says why when it is not Posted.</summary>
    public sealed record HabillementSaleDraftPostResult(
        HabillementSaleDraftPostStatus Status,
        string? Message,
        Guid DraftId,
        Guid SaleId,
        int DraftVersion)
    {
        public static HabillementSaleDraftPostResult Failure(
            HabillementSaleDraftPostStatus status, string message, Guid draftId, Guid saleId, int draftVersion) =>
            new(status, message, draftId, saleId, draftVersion);
    }

    /// <summary>
    /// The stored origin of a POS sale as the provider read it: the raw record, and the construct
    /// built from it (null when the record holds none).
    /// </summary>
    internal sealed record IntentConstructEnvelope(HaSaleIntentConstruct? Construct, string RawJson);

    /// <summary>Stock of one product in thousandths: all warehouses, then the one read.</summary>
    public sealed record HaPosReplayStockRow(Guid ProductId, long TotalMilli, long Revision, long WarehouseMilli);

    public sealed record StockSnapshotReadResult(IReadOnlyList<HaPosReplayStockRow> Rows);

    /// <summary>
    /// The product a model/colour/size currently resolves to. Fingerprint is the lowercase SHA-256
    /// hex of the resolution line (key hash, model, colour, size, ref, revision, price).
    /// </summary>
    public sealed record ActivateExistingLineCode(
        Guid ProductId,
        string ProductRef,
        Guid ProductRevisionId,
        decimal UnitPriceTtc,
        string Fingerprint);

    /// <summary>A material reference resolved to a stock product type.</summary>
    public sealed record BlobResolution(string StockProductType, string MaterialRef);

    /// <summary>A ribbon reference (stock product type <see cref="HabillementConventions.StockProductTypeRibbon"/>).</summary>
    public sealed record RibbonResolution(string RibbonRef);
}

/// <summary>Names the habillement provider and Commerce share.</summary>
public static class HabillementConventions
{
    public const string StockProductTypeModel = "model";
    public const string StockProductTypeRibbon = "ribbon";
    /// <summary>Product type of the categories generated for the sale modes.</summary>
    public const string HaProductTypeGeneratedSaleMode = "generated-sale-mode";
}

/// <summary>One line of the activation code table: the code of a colour index for a stock product type.</summary>
public sealed record ActivateLineCodeMapping(string StockProductType, int ColorIndex, string ColorCode);

/// <summary>A line the POS expects at checkout: model, colour index, size and colour code.</summary>
public sealed record ExpectedCheckoutLine(string ModelKey, int ColorIndex, string Size, string ColorCode);

public sealed record UnorderedLineProjection(IReadOnlyList<ExpectedCheckoutLine> Lines);

/// <summary>Expected quantity change of one checkout line.</summary>
internal sealed record HaCheckoutExpectedLine(Guid LineId, int QuantityDelta);

/// <summary>
/// The durable construct of a POS sale intent: its stock links, expected models and lines, and the
/// sale-mode categories; the provider fills the draft, shop and warehouse it belongs to.
/// </summary>
internal sealed record HaSaleIntentConstruct(
    IReadOnlyList<HabillementStockLink> Links,
    IReadOnlyList<HaCheckoutExpectedModel> Models,
    IReadOnlyList<HaCheckoutExpectedLine> ExpectedLines,
    IReadOnlyList<Guid> SaleModeCategoryIds)
{
    public Guid DraftId { get; init; }
    public int DraftVersion { get; init; }
    public Guid ShopDocumentId { get; init; }
    public string ShopKey { get; init; } = "";
    public Guid WarehouseId { get; init; }
    public string WarehouseCode { get; init; } = "";
    public int ConfigurationVersion { get; init; }
}

public sealed record HaSaleIntentConstructKey(Guid SaleId, Guid DraftId, int DraftVersion, int ConfigurationVersion);

/// <summary>The stored origin of a POS sale cannot be projected.</summary>
public sealed class ProviderProjectionInvalidException(string message, HaSaleIntentConstructKey key) : Exception(message)
{
    public HaSaleIntentConstructKey Key { get; } = key;
}

/// <summary>One checkout model line: which line, model, colour, size and product it is.</summary>
internal sealed partial record HaCheckoutExpectedModel
{
    public Guid LineId { get; init; }
    public string ModelKey { get; init; } = "";
    public int ColorIndex { get; init; }
    public string Size { get; init; } = "";
    public Guid ProductId { get; init; }
    public string ColorCode { get; init; } = "";
}

internal static class UnorderedLineBuilder
{
    /// <summary>
    /// The lines a sale takes out of stock: one per model, colour and size, for the models that a
    /// stock link covers and whose colour code is the model code of their colour index. Models whose
    /// key is a resolved material or ribbon reference are supplies, not sold lines.
    /// </summary>
    public static UnorderedLineProjection Build(
        IReadOnlyList<HabillementStockLink> links,
        IReadOnlyList<HaCheckoutExpectedModel> models,
        IReadOnlyList<ActivateLineCodeMapping> codes,
        IReadOnlyList<(string StockProductType, string Ref)> resolutions)
    {
        var linked = links.Select(l => l.HaModelKey).ToHashSet(StringComparer.Ordinal);
        var supplies = resolutions.Select(r => r.Ref).ToHashSet(StringComparer.Ordinal);
        var lines = models
            .Where(m => linked.Contains(m.ModelKey) && !supplies.Contains(m.ModelKey)
                && codes.Any(c => c.StockProductType == HabillementConventions.StockProductTypeModel
                    && c.ColorIndex == m.ColorIndex && c.ColorCode == m.ColorCode))
            .Select(m => new ExpectedCheckoutLine(m.ModelKey, m.ColorIndex, m.Size, m.ColorCode))
            .Distinct()
            .ToArray();
        return new(lines);
    }
}
