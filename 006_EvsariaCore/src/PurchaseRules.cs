/*
 * Validates supplier, purchase order and receipt requests, and throws RuleException with a code
 * and a French/Arabic message at the first failure. Supplier builds the entity from a request.
 * ValidateOrder checks a new order on its own. ValidateReceipt checks a receipt against the stored
 * order and the quantities already received for each product.
 */
namespace Evsaria.Core;

public static partial class PurchaseRules
{
    /// <summary>
    /// Code and name are required, with limits of 40 and 180 characters. Tax id, phone and address
    /// become null when blank, otherwise their limits are 60, 40 and 240.
    /// </summary>
    public static Supplier Supplier(NewSupplier r) { if (r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant fournisseur requis. / معرف المورد مطلوب."); return new Supplier(r.Id, Rules.Text(r.Code,"Code fournisseur",40), Rules.Text(r.Name,"Nom fournisseur",180), OptionalText(r.TaxId,60), OptionalText(r.Phone,40), OptionalText(r.Address,240), 1, true); }
    /// <summary>
    /// Checks run in this order and stop at the first failure: ids, a line count of 1 to 100, no
    /// repeated product, then each line. Two lines for the same product fail as DUPLICATE_LINE even
    /// if their costs differ.
    /// </summary>
    public static void ValidateOrder(NewPurchaseOrder r) { if (r.Id == Guid.Empty || r.SupplierId == Guid.Empty) throw new RuleException("INVALID_ID", "Commande fournisseur invalide. / طلبية الشراء غير صالحة."); if (r.Lines is null || r.Lines.Count is < 1 or > 100) throw new RuleException("INVALID_LINES", "La commande doit contenir 1 à 100 lignes. / يجب أن تحتوي الطلبية على 1 إلى 100 سطر."); if (r.Lines.Select(x=>x.ProductId).Distinct().Count()!=r.Lines.Count) throw new RuleException("DUPLICATE_LINE","Un article est répété. / مادة مكررة."); foreach (var l in r.Lines) { if (l.ProductId==Guid.Empty) throw new RuleException("INVALID_LINE","Article invalide. / مادة غير صالحة."); Rules.Quantity(l.QuantityMilli); Rules.Money(l.UnitCostMinor); if (l.TaxBps is < 0 or > 10000) throw new RuleException("INVALID_TAX","Taux invalide. / نسبة غير صالحة."); } }
    /// <summary>
    /// A product missing from alreadyReceived counts as zero. For example, with 1000 ordered and
    /// 600 already received, receiving 500 makes 1100, which is over 1000, so OVER_RECEIPT is
    /// thrown. Receiving 400 reaches exactly 1000 and passes.
    /// </summary>
    public static void ValidateReceipt(PostPurchaseReceipt r, PurchaseOrder order, IReadOnlyDictionary<Guid,long> alreadyReceived) { if (r.PurchaseOrderId!=order.Id || r.ExpectedOrderVersion!=order.Version) throw new RuleException("VERSION_CONFLICT","La commande fournisseur a changé. / تغيرت طلبية الشراء.",409); if (!string.IsNullOrWhiteSpace(r.Reference)) Rules.Text(r.Reference!,"Référence de réception",80); if (r.Lines is null || r.Lines.Count is < 1 or > 100 || r.Lines.Select(x=>x.ProductId).Distinct().Count()!=r.Lines.Count) throw new RuleException("INVALID_LINES","Réception invalide. / استلام غير صالح."); foreach (var l in r.Lines) { Rules.Quantity(l.ReceivedMilli); Rules.Money(l.UnitCostMinor); var ol = order.Lines.SingleOrDefault(x=>x.ProductId==l.ProductId) ?? throw new RuleException("PRODUCT_NOT_ORDERED","Article absent de la commande. / المادة غير موجودة في الطلبية."); if ((alreadyReceived.GetValueOrDefault(l.ProductId))+l.ReceivedMilli>ol.OrderedMilli) throw new RuleException("OVER_RECEIPT","La quantité reçue dépasse le reliquat commandé. / الكمية المستلمة تتجاوز الباقي المطلوب.",409); } }
    /// <summary>
    /// Blank or whitespace input gives null instead of an error. Any other value goes through
    /// Rules.Text under one fixed supplier-field label.
    /// </summary>
    internal static string? OptionalText(string? x,int max)=>string.IsNullOrWhiteSpace(x)?null:Rules.Text(x,"Champ fournisseur",max);
}
