/*
 * Turns a Dolibarr product into a one-model habillement draft, and prepares and posts
 * point-of-sale sale intents. The preparing and posting are passed to _hab, while the persisted
 * origin and the Dolibarr state behind the read-only projection are read through _provider. After
 * a post, the origin is read back, and BuildProjectionAsync resolves each expected line to its
 * current product, checking a fingerprint and an unchanged product id. The replay path rebuilds
 * the same origin and projection, then pairs each sold product with a stock snapshot of the origin
 * warehouse.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Evsaria.Core;
using static Evsaria.Core.ProviderResults;

namespace Evsaria.Application;

/// <summary>
/// Prepare un brouillon Web mono-modèle à partir d'un produit Dolibarr :
/// une ligne par taille, même site de vente, prix = prix du produit.
/// Le lot reste inactif tant que l'utilisateur ne saisit pas les compteurs.
/// </summary>
public sealed partial class Commerce
{
    // The Dolibarr habillement provider: _hab is set by the constructor of Commerce.DolibarrDraftService.cs; _provider, read only
    // by the private projection below that nothing calls, by none.
    private readonly HabillementDraftService _hab;
    private readonly IDolibarrProvider _provider;

    public async Task<string> PrepareMonoModelAsync(
        string saleIdText,
        string shopCode,
        string productRef,
        decimal unitPriceTtc,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative prices are rejected with status 422 before the reference is touched or
        // _hab is called; for example, 0m throws INVALID_PRICE.
        if (unitPriceTtc <= 0m) throw new RuleException("INVALID_PRICE", "Le prix de vente doit être strictement positif. / يجب أن يكون سعر البيع موجبا.", 422);
        string normalizedProductRef = checked(productRef.Trim());
        // Only the identity is upper-cased, so " ab-12" and "AB-12" give the same identity hash,
        // while _hab still receives the trimmed reference as typed.
        string identityProductRef = normalizedProductRef.ToUpperInvariant();
        // Le prix n’appartient pas à l’identité du SKU : sa révision par
        // défaut le porte. Ré-enregistrer un nouveau prix ne doit donc pas
        // changer l’identité de la ligne de modèle ni servir les anciens
        // codes-barres.
        string identity = $"hahabillement-mmv1|{identityProductRef}";
        // The identity hash, 64 lowercase hex characters, goes to _hab with the caller's other
        // values. Only the sale id of the returned plan reaches the caller, as text.
        HabillementMonoModelPlan plan = await _hab.PrepareMonoModelAsync(
            saleIdText,
            shopCode,
            normalizedProductRef,
            unitPriceTtc,
            Sha256Hex(identity),
            cancellationToken);
        return plan.SaleId.ToString();
    }

    private static string Sha256Hex(string value)
    {
        // The UTF-8 bytes of the value are hashed. Convert.ToHexString yields uppercase, so the
        // following lower-casing fixes the form to lowercase hex.
        byte[] data = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(data).ToLowerInvariant();
    }

    // ---- Projection HaPos ---------------------------------------------

    /// <summary>
    /// Produit Dolibarr vendu par la caisse.
    /// </summary>
    private sealed record HaPosSoldProduct(
        Guid ProductId,
        long QuantityMilli,
        string Unit,
        bool TrackStock);

    /// <summary>
    /// Result of the point-of-sale projection: order number, posting date, optional order and
    /// delivery ids, and the sold products.
    /// </summary>
    private sealed record HaPosProjection(
        Guid SaleId,
        Guid DraftId,
        string Number,
        DateTimeOffset PostedAt,
        Guid? CustomerOrderId,
        Guid? CustomerDeliveryId,
        IReadOnlyList<HaPosSoldProduct> Products);

    private sealed partial record HaPosEffect(
        Guid ProductId,
        long DeltaMilli,
        long TotalBefore,
        long TotalAfter,
        long RevisionBefore,
        long RevisionAfter,
        long WarehouseBefore,
        long WarehouseAfter);

    /// <summary>
    /// Origin rebuilt from the persisted construct: the draft and its version, shop, warehouse,
    /// configuration version, stock links, expected models, and one line per model with its
    /// quantity delta.
    /// </summary>
    private sealed record HaPosOrigin(
        Guid SaleId,
        Guid DraftId,
        int DraftVersion,
        Guid ShopDocumentId,
        string ShopKey,
        Guid WarehouseId,
        string WarehouseCode,
        int ConfigurationVersion,
        IReadOnlyList<HabillementStockLink> Links,
        IReadOnlyList<HaCheckoutExpectedModel> Models,
        IReadOnlyList<HaPosOriginLine> Lines);

    /// <summary>
    /// Commande Dolibarr et expédition du brouillon devenu vente serveur.
    /// Les deux sont partagés entre l’intention PDV : elles résolvent à la
    /// coquille persistée, donc rejouables sans changer de document. Leur
    /// séparation prépare l’étape papier intermédiaire : commandée puis
    /// expédiée restent deux faits distincts, jamais fourrés dans un seul
    /// appel à plusieurs transactions.
    /// </summary>
    public async Task<HabillementSaleOrderResult> ReserveDeliveryAsync(
        string reservationId,
        string reservationToken,
        string clientReference,
        string? parameters = null,
        CancellationToken cancellationToken = default)
        => await _hab.CreateSaleOrderAsync(
            reservationId,
            reservationToken,
            clientReference,
            parameters,
            cancellationToken);

    public async Task<HabillementSaleDraftPlan> PrepareSaleIntentAsync(
        string skSaleId,
        string intentSha256,
        CancellationToken cancellationToken = default)
        => await _hab.PrepareSaleIntentAsync(skSaleId, intentSha256, cancellationToken);

    /// <summary>
    /// Returns _hab's post result together with a projection and effects. For any status other than
    /// Posted, _hab's result is passed through unchanged, with an empty number and
    /// DateTimeOffset.MinValue as the date.
    /// </summary>
    private async Task<(HabillementSaleDraftPostResult Result, HaPosProjection Projection, IReadOnlyList<HaPosEffect> Effects)> PostSaleIntentAsync(
        Guid saleId,
        Guid draftId,
        int draftVersion,
        CancellationToken cancellationToken = default)
    {
        HabillementSaleDraftPostResult draft = await _hab.PostSaleIntentAsync(saleId, draftId, draftVersion, cancellationToken);
        if (draft.Status != HabillementSaleDraftPostStatus.Posted)
        {
            return (
                draft,
                new HaPosProjection(saleId, draftId, string.Empty, DateTimeOffset.MinValue, null, null, []),
                []);
        }
        // An origin that is unreadable, or that belongs to another sale or draft, is reported as a
        // RetryableFailure carrying the same draft id, sale id and version, rather than being
        // thrown.
        HaPosOrigin? origin = await ReadSaleIntentOriginAsync(saleId, cancellationToken);
        if (origin is null || origin.SaleId != saleId || origin.DraftId != draftId)
        {
            return (
                HabillementSaleDraftPostResult.Failure(
                    HabillementSaleDraftPostStatus.RetryableFailure,
                    "origine PDV illisible après l’écriture serveur",
                    draftId,
                    saleId,
                    draftVersion),
                new HaPosProjection(saleId, draftId, string.Empty, DateTimeOffset.MinValue, null, null, []),
                []);
        }
        // The projection is built only once the origin matches both the sale and the draft.
        return (draft, await BuildProjectionAsync(origin, cancellationToken), []);
    }

    /// <summary>Origine persistée d’une vente PDV, reconstituée d’après ses
    /// trois lignes durables : marqueur caisse, liens et journal serveur.
    /// Lecture seule ; l’écriture reste atomique dans le provider.</summary>
    private async Task<HaPosOrigin?> ReadSaleIntentOriginAsync(
        Guid saleId,
        CancellationToken cancellationToken)
    {
        // The provider runs this callback with a guid to read the stock links, expected models,
        // expected lines and the ids of the generated sale-mode categories. Its envelope holds the
        // construct, or null, and the raw JSON quoted in the error below.
        IntentConstructEnvelope envelope = await _provider.ReadHaSaleIntentOriginAsync(
            saleId,
            guid =>
            {
                HabillementStockLink[] links = _provider.ReadHabillementStockLinks(guid);
                HaCheckoutExpectedModel[] models = _provider.ReadHaCheckoutExpectedModels(guid);
                HaCheckoutExpectedLine[] lines = _provider.ReadHaCheckoutExpectedLines(guid);
                Guid[] saleModes = _provider.ListProductCategoryIds(
                    HabillementConventions.HaProductTypeGeneratedSaleMode);
                return new HaSaleIntentConstruct(links, models, lines, saleModes);
            },
            cancellationToken);
        // A missing construct throws. The key names only the sale; its draft id is Guid.Empty and
        // its other parts are zero.
        HaSaleIntentConstruct cons = envelope.Construct
            ?? throw new ProviderProjectionInvalidException(
                $"construction PDV d’origine absente pour {envelope.RawJson}",
                new HaSaleIntentConstructKey(saleId, Guid.Empty, 0, 0));
        // Origin lines follow the models one to one. Single requires exactly one expected line per
        // LineId, so a missing or duplicated expected line throws here.
        return new HaPosOrigin(
            SaleId: saleId,
            DraftId: cons.DraftId,
            DraftVersion: cons.DraftVersion,
            ShopDocumentId: cons.ShopDocumentId,
            ShopKey: cons.ShopKey,
            WarehouseId: cons.WarehouseId,
            WarehouseCode: cons.WarehouseCode,
            ConfigurationVersion: cons.ConfigurationVersion,
            Links: cons.Links,
            Models: cons.Models,
            Lines: cons.Models
                .Select(m => new HaPosOriginLine(
                    m.LineId,
                    m.DocumentId,
                    m.ModelKey,
                    m.ColorIndex,
                    m.Size,
                    m.ProductId,
                    cons.ExpectedLines.Single(l => l.LineId == m.LineId).QuantityDelta))
                .ToArray());
    }

    /// <summary>
    /// Projection dérivée de l’état Dolibarr : rien d’autre n’est persisté.
    /// Sans commande ouverte (le lot PDV non livré, donc rien en stock),
    /// le numéro retombe sur la référence du brouillon-vente et la date
    /// sur l’entête du brouillon posté — deux faits déjà durables.
    /// </summary>
    private async Task<HaPosProjection> BuildProjectionAsync(
        HaPosOrigin origin,
        CancellationToken cancellationToken)
    {
        (Guid SaleOrderId, string Number)[] orders = await _provider.ListHaSaleIntentOrdersAsync(
            origin.DraftId, cancellationToken);
        // Two or more open orders throw. Zero orders falls back to the draft reference and date,
        // as the summary states.
        if (orders.Length > 1)
            throw new InvalidOperationException(
                $"plusieurs commandes Dolibarr ouvertes pour l’intention PDV {origin.DraftId}");
        (Guid HeaderId, DateTimeOffset PostedAt) draftHeader =
            await _provider.ReadHaSaleIntentDraftDateAsync(origin.DraftId, cancellationToken);

        // Each model takes its color code from the single mapping entry of the model stock product
        // type with the same color index. No match, or several matches, throws.
        ActivateLineCodeMapping[] codes = _hab.ActivateLineCodeMappingTable();
        HaCheckoutExpectedModel[] models = origin.Models
            .Select(m => m with {
                ColorCode = codes.Single(
                    c => c.StockProductType == HabillementConventions.StockProductTypeModel
                        && c.ColorIndex == m.ColorIndex).ColorCode,
            }).ToArray();
        // Besides the links, the models and the mapping table, the builder gets (stock product
        // type, material ref) pairs from the blob resolutions, followed by (ribbon type, ribbon
        // ref) pairs from the ribbon resolutions.
        UnorderedLineProjection projection = UnorderedLineBuilder.Build(
            origin.Links,
            models,
            codes,
            BlobResolutions.Select(b => (b.StockProductType, b.MaterialRef))
                .Concat(RibbonResolutions.Select(b => (HabillementConventions.StockProductTypeRibbon, b.RibbonRef)))
                .ToArray());
        // ToDictionary throws on a duplicate (ModelKey, ColorIndex, Size). The indexer below
        // throws when a projected line has no origin line.
        var byKey = origin.Lines.ToDictionary(l => (l.ModelKey, l.ColorIndex, l.Size));
        var sold = new List<HaPosSoldProduct>();
        foreach (ExpectedCheckoutLine line in projection.Lines)
        {
            HaPosOriginLine origineLine = byKey[(line.ModelKey, line.ColorIndex, line.Size)];
            ActivateExistingLineCode current = await _provider
                .ResolveActivateExistingLineCodeAsync(line.ModelKey, line.ColorCode, line.Size, cancellationToken);
            // The fingerprint is rebuilt as a hash of a '|'-joined text: the hash of the
            // resolution key, then model, color, size, product ref, revision id in "D" form and
            // the price in invariant culture. For example, 12.5m always renders as "12.5",
            // whatever the current culture.
            var csv = string.Join('|',
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"hahabillement-line-code-resolution-v1|{line.ModelKey}|{line.ColorCode}|{line.Size}"))).ToLowerInvariant(),
                line.ModelKey, line.ColorCode, line.Size, current.ProductRef, current.ProductRevisionId.ToString("D"), current.UnitPriceTtc.ToString(CultureInfo.InvariantCulture));
            // The rebuilt fingerprint is compared with the stored one ignoring case. Any
            // difference means the resolution changed, and the projection stops.
            if (!string.Equals(current.Fingerprint, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(csv))).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("empreinte produit incohérente pour la projection PDV");
            // A line that now resolves to a different product throws, so a re-registered product
            // cannot silently take over a past sale.
            if (current.ProductId != origineLine.ProductId)
                throw new InvalidOperationException(
                    $"produit courant {current.ProductId} différent du produit original {origineLine.ProductId} " +
                    $"pour {line.ModelKey}/{line.Size} : la projection ne change pas d’identité");
            // Quantities are stored in milli-units, so an origin quantity of 3 becomes 3000,
            // counted in "unit" with stock tracked.
            sold.Add(new HaPosSoldProduct(
                current.ProductId,
                1000L * origineLine.Quantity,
                "unit",
                TrackStock: true));
        }
        // With one order, its number and id are used. Otherwise the number is "BR" plus the draft
        // id in hyphenated form, with no order id. The delivery id is null in both cases, and the
        // products are sorted by id to keep the order stable.
        return new HaPosProjection(
            origin.SaleId,
            origin.DraftId,
            orders.Length == 1 ? orders[0].Number : $"BR{origin.DraftId:D}",
            draftHeader.PostedAt,
            orders.Length == 1 ? orders[0].SaleOrderId : null,
            null,
            sold.OrderBy(s => s.ProductId).ToArray());
    }

    /// <summary>
    /// Unlike the post path, a null origin throws here. Each sold product of the rebuilt projection
    /// is read against the origin warehouse.
    /// </summary>
    private async Task<IReadOnlyList<HaPosEffect>> ReplaySaleIntentProjectionEffectsAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        HaPosOrigin? origin = await ReadSaleIntentOriginAsync(saleId, cancellationToken);
        if (origin is null)
            throw new InvalidOperationException(
                $"origine PDV illisible pour la projection {saleId}");
        HaPosProjection projection = await BuildProjectionAsync(origin, cancellationToken);
        var effects = new List<HaPosEffect>();
        foreach (HaPosSoldProduct sold in projection.Products)
        {
            StockSnapshotReadResult before = await _provider.ReadProductStocksAsync(
                [sold.ProductId],
                origin.WarehouseId,
                cancellationToken);
            // Single requires the snapshot to hold exactly one row for the product.
            HaPosReplayStockRow beforeRow = before.Rows.Single();
            var movements = await _provider.ListHaPosStockRefundMovementsAsync(
                origin.WarehouseId,
                [sold.ProductId],
                projection.PostedAt,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // The delta is the negated quantity, and the total after is the total before minus the
            // quantity; for example, 5000 before and 2000 sold give 3000. The revision and
            // warehouse after values are set to 0.
            effects.Add(new HaPosEffect(
                sold.ProductId,
                -sold.QuantityMilli,
                beforeRow.TotalMilli,
                beforeRow.TotalMilli - sold.QuantityMilli,
                beforeRow.Revision,
                0L,
                beforeRow.WarehouseMilli,
                0L));
        }
        return effects;
    }
}
