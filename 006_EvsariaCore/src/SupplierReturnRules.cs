/*
 * Validates a supplier return against the receipt it names and quantities already returned,
 * throwing a RuleException with a code, bilingual message and status (422 or 409) at the first
 * broken rule, else building the SupplierReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Evsaria.Core;

public static class SupplierReturnRules
{
    public static SupplierReturn Return(Guid id, PostSupplierReturn r, PurchaseReceipt receipt,
        IReadOnlyDictionary<Guid, long> priorReturns, DateTimeOffset at)
    {
        if (id == Guid.Empty || r.PurchaseReceiptId != receipt.Id) throw new RuleException("INVALID_ID", "Retour fournisseur invalide. / إرجاع المورد غير صالح.", 422);
        var reference = Rules.Text(r.Reference, "Référence retour", 80);
        var reason = Rules.Text(r.Reason, "Motif du retour", 240);
        // Requires 1 to 100 lines with each product at most once, so each line matches a single
        // receipt line.
        if (r.Lines is not { Count: >= 1 and <= 100 } || r.Lines.Select(x => x.ProductId).Distinct().Count() != r.Lines.Count)
            throw new RuleException("INVALID_LINES", "Lignes de retour invalides. / أسطر الإرجاع غير صالحة.", 422);
        foreach (var l in r.Lines)
        {
            Rules.Quantity(l.QuantityMilli);
            var received = receipt.Lines.SingleOrDefault(x => x.ProductId == l.ProductId) ?? throw new RuleException("PRODUCT_NOT_RECEIVED", "Article absent de cette réception. / المادة غير موجودة في هذا الاستلام.", 422);
            // Example: 3000 received, 2000 returned before, 1500 asked gives 3500 > 3000,
            // rejected; an absent prior entry counts as zero.
            if (priorReturns.GetValueOrDefault(l.ProductId) + l.QuantityMilli > received.ReceivedMilli) throw new RuleException("OVER_RETURN", "Le retour dépasse la quantité reçue. / الإرجاع يتجاوز الكمية المستلمة.", 409);
        }
        return new SupplierReturn(id, receipt.SupplierId, receipt.Id, reference, at, reason, r.Lines.ToArray());
    }
}
