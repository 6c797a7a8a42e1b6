using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Prepare un brouillon Web mono-modèle à partir d'un produit Dolibarr :
/// une ligne par taille, même site de vente, prix = prix du produit.
/// Le lot reste inactif tant que l'utilisateur ne saisit pas les compteurs.
/// </summary>
public sealed partial class Commerce
{


    private static string Sha256Hex(string value)
    {
        // UTF-8 encoding keeps the hash the same for accented refs across platforms.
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






}
