using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<IReadOnlyDictionary<Guid, (Guid Id, string Number)>> TicketInvoiceLinksAsync(
        Scope scope, IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        return await tx.TicketInvoiceLinksAsync(ids, ct);
    }

    /// <summary>
    /// Numéro du récapitulatif qui reprend ce bon de livraison client, ou null s’il n’y en a pas.
    /// </summary>
    public async Task<string?> RecapNumberOfDeliveryAsync(
        Scope scope, Guid orderId, Guid deliveryId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        // Returns null when the order has no recap link for this delivery, and also when the
        // linked recap itself cannot be read.
        if (!(await tx.RecapDeliveryLinksAsync([orderId], ct)).TryGetValue(deliveryId, out Guid documentId))
            return null;
        return (await tx.RecapAsync(documentId, ct))?.Number;
    }

    /// <summary>
    /// Le transfert entre dépôts et ses points de départ/arrivée pour le bon de transfert imprimé. Les prix
    /// reprennent l’état courant de chaque article actif.
    /// </summary>
    public async Task<(WarehouseDocument Document, Warehouse? From, Warehouse? To,
        IReadOnlyDictionary<Guid, long> Prices)> TransferPrintAsync(
        Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        WarehouseDocument doc = await tx.WarehouseDocumentAsync(id, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Bon de transfert introuvable. / وصل التحويل غير موجود.",
                404);
        if (doc.Kind != "Transfer")
            throw new RuleException(
                "NOT_A_TRANSFER",
                "Ce document n’est pas un transfert entre dépôts. / هذه الوثيقة ليست تحويلا بين المستودعات.",
                409);
        IReadOnlyList<Warehouse> warehouses = await tx.WarehousesAsync(ct);
        Dictionary<Guid, long> prices = new();
        // A line whose product cannot be found gets no entry, so callers must allow for missing
        // prices. Products are read one at a time in line order.
        foreach (WarehouseDocumentLine line in doc.Lines)
        {
            Product? product = await tx.ProductAsync(line.ProductId, false, ct);
            if (product != null)
                prices[line.ProductId] = product.PriceMinor;
        }
        // A warehouse missing from the list comes back as null rather than failing the print.
        return (doc,
            warehouses.FirstOrDefault(w => w.Id == doc.FromWarehouseId),
            warehouses.FirstOrDefault(w => w.Id == doc.ToWarehouseId),
            prices);
    }

    public async Task<(CustomerDelivery Delivery, CustomerOrder Order)> DeliveryPrintAsync(
        Scope scope, Guid deliveryId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        CustomerDelivery delivery = await tx.CustomerDeliveryAsync(deliveryId, ct) ??
            throw new RuleException(
                "CUSTOMER_DELIVERY_NOT_FOUND",
                "Bon de livraison introuvable. / وصل التسليم غير موجود.",
                404);
        CustomerOrder order = await tx.CustomerOrderAsync(delivery.OrderId, false, ct) ??
            throw new RuleException(
                "CUSTOMER_ORDER_NOT_FOUND",
                "Commande client introuvable. / طلبية الزبون غير موجودة.",
                404);
        return (delivery, order);
    }

    /// <summary>
    /// Impression d’un avoir de la facture donnée, sans permettre d’en lire un d’une autre facture depuis l’URL.
    /// طباعة إشعار دائن للفاتورة المحددة دون السماح بقراءة إشعار لفاتورة أخرى عبر الرابط.
    /// </summary>
    public async Task<(Sale Sale, CustomerCredit Credit, CustomerCreditReversal? Reversal)> CreditPrintAsync(
        Scope scope, Guid saleId, Guid creditId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        Sale sale = await tx.SaleAsync(saleId, false, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Vente introuvable. / البيع غير موجود.",
                404);
        // The credit is looked up only among the credits of this sale. A credit id belonging to
        // another sale gives 404. SingleOrDefault throws if the same id appears twice.
        CustomerCredit credit = (await tx.CustomerCreditsAsync(saleId, ct)).SingleOrDefault(x => x.Id == creditId) ??
            throw new RuleException(
                "CREDIT_NOT_FOUND",
                "Avoir introuvable pour cette facture. / الإشعار الدائن غير موجود لهذه الفاتورة.",
                404);
        IReadOnlyList<CustomerCreditReversal> reversals = await tx.CustomerCreditReversalsAsync(saleId, ct);
        // Only the first reversal of the credit is returned. Null means it was never reversed.
        return (sale, credit, reversals.FirstOrDefault(x => x.CreditId == creditId));
    }

    public async Task<Quote> QuotePrintAsync(
        Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        return await tx.QuoteAsync(id, false, ct) ??
            throw new RuleException(
                "QUOTE_NOT_FOUND",
                "Devis introuvable. / عرض السعر غير موجود.",
                404);
    }

    /// <summary>Qui a encaissé une vente, d’après le journal d’audit. / من قام بتحصيل البيع؟</summary>
    public async Task<string?> SaleCashierAsync(
        Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await coj.BeginReadAsync(scope, ct);
        // Null when no sale.posted audit entry names a user. The name is also null when the user
        // is missing from the name map.
        if (await tx.AuditUserAsync("sale.posted", saleId, ct) is not { } id) return null;
        Dictionary<Guid, string> names = await OverrideUserNamesAsync(tx, ct);
        return names.GetValueOrDefault(id);
    }


    // Habillement / الملابس

    private static string HaLocalDossier() =>
        DossierContext.Current.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Clears every legacy stock-approval field and copies Models and Lines into arrays. Two
    /// requests that differ only in those fields or in list instances therefore normalize to the
    /// same value.
    /// </summary>
    private static CheckoutHabillement HaLocalNormalize(CheckoutHabillement q) =>
        q with
        {
            Checkout = q.Checkout with { StockPin = null, StockConfirm = false, StockApproval = null, ApprovalPin = null },
            Models = q.Models.ToArray(),
            Lines = q.Lines.ToArray()
        };

    private static void HaLocalInput(CheckoutHabillement q, Guid target)
    {
        // One combined check: all ids are non-empty, versions are positive, there are 1 to
        // HaLinksMax models and 1 to 100 lines, quantities run from 1 to 1,000,000, the colour
        // index is not negative, and the size is not blank. Model document ids and line ids must
        // be unique. Any failure gives a single 422 asking the client to reload.
        bool ok = q is not null && q.Checkout is not null && target != Guid.Empty &&
            q.Checkout.DraftId != Guid.Empty && q.Checkout.ExpectedVersion > 0 &&
            q.ShopDocumentId != Guid.Empty && q.ExpectedConfigurationVersion > 0 &&
            q.Models is not null && q.Models.Count is > 0 and <= HaLinksMax &&
            q.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0) &&
            q.Models.Select(x => x.DocumentId).Distinct().Count() == q.Models.Count &&
            q.Lines is not null && q.Lines.Count is > 0 and <= 100 &&
            q.Lines.All(x => x is not null && x.LineId != Guid.Empty && x.ModelDocumentId != Guid.Empty &&
                x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.Quantity > 0 && x.Quantity <= 1_000_000) &&
            q.Lines.Select(x => x.LineId).Distinct().Count() == q.Lines.Count;
        HaPosRequire(ok, "Rechargez le panier et ses variantes avant de préparer l'accord local.",
            "أعد تحميل السلة ومتغيراتها قبل إعداد الموافقة المحلية.", "HA_POS_INVALID", 422);
        // The older main-warehouse approvals (StockPin, StockConfirm, StockApproval) are refused
        // outright rather than ignored. A client still sending them gets a 409 instead of a sale
        // approved under the wrong protocol.
        HaPosRequire(string.IsNullOrEmpty(q.Checkout.StockPin) && !q.Checkout.StockConfirm &&
            string.IsNullOrEmpty(q.Checkout.StockApproval),
            "Les anciens accords du dépôt principal ne sont pas acceptés par ce protocole local.",
            "لا يقبل هذا البروتوكول المحلي موافقات المستودع الرئيسي القديمة.", "HA_LOCAL_STOCK_LEGACY_APPROVAL", 409);
    }






    private static void HaLocalReviewMatches(HabillementLocalStockReview review, string expected) =>
        HaPosRequire(review.Sha256 == expected, "Le disponible local ou le panier a changé. Rechargez le relevé et redemandez l'accord.",
            "تغير المتوفر المحلي أو السلة. أعد تحميل الكشف واطلب الموافقة مجددا.", "HA_LOCAL_STOCK_REVIEW_CHANGED", 409);

    /// <summary>
    /// Forbid mode blocks the sale only while some line is short and not marked Free. Free lines
    /// are always exempt, and any other mode passes here.
    /// </summary>
    private static void HaLocalPolicy(HabillementLocalStockReview review) =>
        HaPosRequire(review.OverrideMode != "Forbid" || !review.Lines.Any(x => x.MissingMilli > 0 && !x.Free),
            "La vente avec manque est interdite pour ces articles. Les articles autorisés sans stock restent exemptés.",
            "البيع مع نقص ممنوع لهذه المواد. تبقى المواد المسموح بها دون مخزون مستثناة.", "STOCK_INSUFFICIENT", 409);

}
