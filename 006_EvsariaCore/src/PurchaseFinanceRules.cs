namespace Evsaria.Core;

/// <summary>Supplier invoices and their payments: an invoice bills received units only, a payment never exceeds what
/// the bill has left once its credits are counted.</summary>
public static class PurchaseFinanceRules
{
    /// <summary>The canonical payment method (Cash, Cheque, Transfer) for the names the client may send; anything else
    /// comes back as given, for the caller to refuse.</summary>
    public static string PaymentMethod(string m) => (m ?? "").Trim() switch
    {
        "Cash" or "cash" or "especes" or "espèces" => "Cash",
        "Cheque" or "cheque" or "chèque" => "Cheque",
        "Transfer" or "transfer" or "virement" => "Transfer",
        _ => m ?? "",
    };

    /// <summary>Bills the order's received-but-unbilled units (<paramref name="left"/>, per product).</summary>
    public static SupplierInvoice Invoice(PostSupplierInvoice r, PurchaseOrder order, IReadOnlyDictionary<Guid, long> left)
    {
        if (r is null || r.Id == Guid.Empty || r.PurchaseOrderId != order.Id)
            throw new RuleException("INVALID_ID", "Facture fournisseur invalide. / فاتورة المورد غير صالحة.", 422);
        if (order.Status == "Cancelled")
            throw new RuleException("PURCHASE_CANCELLED", "Cette commande fournisseur est annulée. / طلبية الشراء هذه ملغاة.", 409);
        if (r.DueDate < r.InvoiceDate)
            throw new RuleException("INVALID_DUE_DATE", "L’échéance précède la facture. / الاستحقاق يسبق الفاتورة.", 422);
        Rules.Money(r.StampMinor);
        if (r.StampMinor < 0) throw new RuleException("INVALID_MONEY", "Timbre invalide. / الطابع غير صالح.", 422);
        var input = r.Lines ?? [];
        if (input.Count == 0)
            throw new RuleException("INVALID_LINES", "Ajoutez au moins une ligne. / أضف سطرا واحدا على الأقل.", 422);
        if (input.Select(l => l.ProductId).Distinct().Count() != input.Count)
            throw new RuleException("DUPLICATE_PRODUCT", "Produit en double. / مادة مكررة.", 422);
        var lines = input.Select(l =>
        {
            if (order.Lines.All(o => o.ProductId != l.ProductId))
                throw new RuleException("PRODUCT_NOT_ORDERED", "Article absent de la commande. / المادة غير موجودة في الطلبية.", 422);
            Rules.Quantity(l.QuantityMilli);
            Rules.Money(l.UnitCostMinor);
            if (l.QuantityMilli <= 0 || l.UnitCostMinor < 0)
                throw new RuleException("INVALID_LINES", "Quantité ou coût invalide. / كمية أو تكلفة غير صالحة.", 422);
            if (l.TaxBps is not (0 or 900 or 1900))
                throw new RuleException("INVALID_TAX", "Choisissez un taux de TVA de 0 %, 9 % ou 19 %. / اختر نسبة رسم على القيمة المضافة 0 % أو 9 % أو 19 %.", 422);
            // Only units received and not billed yet can be billed.
            if (l.QuantityMilli > left.GetValueOrDefault(l.ProductId))
                throw new RuleException("OVER_INVOICED", "Quantité facturée supérieure à la quantité reçue non facturée. / الكمية المفوترة أكبر من الكمية المستلمة غير المفوترة.", 409);
            var net = Rules.Round((decimal)l.QuantityMilli * l.UnitCostMinor / 1000m);
            var tax = Rules.Round((decimal)net * l.TaxBps / 10000m);
            return new SupplierInvoiceLine(l.ProductId, l.QuantityMilli, l.UnitCostMinor, l.TaxBps, net, tax, checked(net + tax));
        }).ToArray();
        var total = checked(lines.Sum(l => l.TotalMinor) + r.StampMinor);
        Rules.Money(total);
        return new SupplierInvoice(r.Id, Rules.Text(r.Number, "N° de facture", 80), order.SupplierId, order.Id,
            r.InvoiceDate, r.DueDate, "Unpaid", 1, lines, total, 0, StampMinor: r.StampMinor);
    }

    /// <summary>The invoice carries the fiscal regime in force on its day.</summary>
    public static SupplierInvoice WithFiscal(SupplierInvoice invoice, string? regime) => invoice with { FiscalRegime = regime };

    /// <summary>A payment of <paramref name="invoice"/>: positive, and at most what is left once paid amounts and this
    /// bill's credits are counted.</summary>
    public static SupplierPayment Payment(Guid id, PaySupplierInvoice r, SupplierInvoice invoice, Guid supplierId,
        DateTimeOffset at, long credited)
    {
        if (id == Guid.Empty || r is null || r.InvoiceId != invoice.Id)
            throw new RuleException("INVALID_ID", "Règlement invalide. / تسديد غير صالح.", 422);
        Rules.Money(r.AmountMinor);
        if (r.AmountMinor <= 0)
            throw new RuleException("INVALID_MONEY", "Le montant du règlement doit être positif. / يجب أن يكون مبلغ التسديد موجبا.", 422);
        var left = invoice.TotalMinor - invoice.PaidMinor - credited;
        if (r.AmountMinor > left)
            throw new RuleException("OVERPAYMENT", "Le règlement dépasse le solde de la facture. / التسديد يتجاوز رصيد الفاتورة.", 409);
        var reference = string.IsNullOrWhiteSpace(r.Reference) ? null : Rules.Text(r.Reference, "Référence", 80);
        var method = PaymentMethod(r.Method);
        if (method is not ("Cash" or "Cheque" or "Transfer"))
            throw new RuleException("INVALID_PAYMENT_METHOD", "Choisissez espèces, chèque ou virement. / اختر نقدا أو صكا أو تحويلا.", 422);
        return new SupplierPayment(id, supplierId, invoice.Id, at, r.AmountMinor, method, reference);
    }
}
