/*
 * Holds the POS pricing mode with a version number, adjusts product tax rates by mode, and rejects
 * operations made against a stale version.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record PosPricing(string Mode = "ht", int Version = 0)
{
    public static bool Included(string mode) => mode == "final";
    [JsonIgnore] public bool FinalPrice => Mode == "final";
    /// <summary>
    /// Final and exempt modes both zero TaxBps here, whereas ForSale zeros it only in exempt mode,
    /// so final-price sales keep the product's rate.
    /// </summary>
    public Product Apply(Product product) => FinalPrice || Mode == "exempt" ? product with { TaxBps = 0 } : product;
    public Product ForSale(Product product) => Mode == "exempt" ? product with { TaxBps = 0 } : product;
    /// <summary>
    /// A mismatch raises a 409 asking the user to reload before collecting payment.
    /// </summary>
    public void RequireVersion(int version)
    {
        if (version != Version)
            throw new RuleException("PRICING_CHANGED",
                "Le mode de prix a changé. Rechargez le POS et vérifiez le total avant d’encaisser. / تغير نمط السعر. أعد تحميل الصندوق وتحقق من المجموع قبل التحصيل.", 409);
    }
}
public sealed record ChangePosPricing(string Mode, int ExpectedVersion);

public sealed record ReceivePosReturn(Guid SaleId, string Reference, string Reason,
    IReadOnlyList<DeliveryQuantity> Lines);
