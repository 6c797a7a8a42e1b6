/*
 * Turns signed quotes into sales documents, delivers whatever is still open on a customer order,
 * lists sales documents and reads or configures serial-number tracking. Writes go through
 * ExecuteAsync, which receives a permission, the command id, an event name and a lambda that runs
 * inside a transaction and returns its result paired with a Guid. The write paths here reuse one
 * transaction: the quote becomes an order, the order is delivered, and any resulting invoice is
 * credit-checked. The serial reads open read transactions and require the serial tables to be
 * installed, except the overview, which reports their absence instead.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Un devis signé devient un document de vente sans perdre son histoire :
    /// la commande est le pivot et le devis d'origine est tracé.
    /// </summary>
    public Task<SalesDocumentResult> CreateSalesDocumentFromQuoteAsync(Scope scope, Guid commandId,
        SalesDocumentFromQuote request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.SalesDocumentWrite, commandId,
        "sales.document.from-quote", request, async tx =>
        {
            // The kind is resolved before anything is written, so a non-zero received amount on a
            // kind other than "Invoice" is refused before any order exists.
            var kind = SalesDocumentRules.Kind(request.Kind);
            Rules.Money(request.ReceivedMinor);
            if (kind != "Invoice" && request.ReceivedMinor != 0)
                throw new RuleException("INVALID_MONEY", "Une somme reçue ne s’enregistre qu’avec une facture. / المبلغ المقبوض لا يسجل إلا مع فاتورة.");
            // The order is created inside this same transaction, and the caller's expected quote
            // version is passed along with it.
            var order = await OrderFromQuoteCoreAsync(tx, scope, new OrderFromQuote(request.Id, request.QuoteId, request.ExpectedQuoteVersion), ct);
            // The walk-in refusal applies only to kinds other than invoices, so a walk-in customer
            // can only take the invoice path.
            if (kind != "Invoice" && await WalkInAsync(tx, order.CustomerId, ct))
                throw WalkInRules.DeliveryRefused();
            var r = await ContinueAsync(tx, scope, order, kind, request.Deliver, request.Reference,
                request.ReceivedMinor, request.QuoteId, ct, request.PaymentMode);
            // When ContinueAsync produced no invoice, the method returns at once and no credit
            // check runs.
            Guid iid;
            if (r.InvoiceId is { } g) { iid = g; }
            else return (r, order.Id);
            // The invoice is reloaded by its id; if that lookup yields null, the credit check is
            // skipped rather than failing.
            var inv = await tx.SaleAsync(iid, false, ct);
            if (inv is not null) await CreditCheckAsync(tx, scope, inv, request.OverrideCreditLimit, ct);
            return (r, order.Id);
        }, ct);

    /// <summary>
    /// Delivers every quantity still open on an existing order and, when Invoice is set, invoices
    /// that new delivery in the same transaction.
    /// </summary>
    public Task<SalesDocumentResult> DeliverRemainingAsync(Scope scope, Guid commandId,
        DeliverRemaining request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.SalesDocumentWrite,
        commandId, "customer.order.deliver-remaining", request, async tx =>
        {
            // As in the quote path, a received amount is accepted only when an invoice is
            // requested.
            Rules.Money(request.ReceivedMinor);
            if (!request.Invoice && request.ReceivedMinor != 0)
                throw new RuleException("INVALID_MONEY", "Une somme reçue ne s’enregistre qu’avec une facture. / المبلغ المقبوض لا يسجل إلا مع فاتورة.");
            var order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // Checks that the order is still open and matches the caller's expected version before
            // anything is delivered.
            CustomerOrderRules.RequireOpen(order, request.ExpectedVersion);
            if (!request.Invoice && await WalkInAsync(tx, order.CustomerId, ct))
                throw WalkInRules.DeliveryRefused();
            var delivery = await DeliverAllAsync(tx, scope, order, request.Reference, ct);
            // The invoice covers exactly the delivery just created; the received amount and
            // payment mode go with it.
            var invoice = request.Invoice ? await InvoiceDeliveryCoreAsync(tx, scope, new InvoiceCustomerDelivery(
                delivery.Id, request.ReceivedMinor, false, request.PaymentMode), ct) : null;
            if (invoice is not null) await CreditCheckAsync(tx, scope, invoice, request.OverrideCreditLimit, ct);
            // The result kind is "Invoice" or "Delivery"; the invoice id and number stay null when
            // no invoice was made.
            return (new SalesDocumentResult(request.Invoice ? "Invoice" : "Delivery",
                order.Id, order.Number, delivery.Id, delivery.Number, invoice?.Id, invoice?.Number, null), order.Id);
        }, ct);

    /// <summary>
    /// The order is re-read rather than trusted as passed in, so the remaining lines and the
    /// version sent to DeliverCoreAsync reflect the deliveries already stored.
    /// </summary>
    private async Task<CustomerDelivery> DeliverAllAsync(IUnitOfWork tx, Scope scope, CustomerOrder order,
        string? reference, CancellationToken ct, DocumentIssue? issue = null, Guid? containerSource = null,
        IReadOnlyList<ContainerPreference>? preferences = null, IReadOnlyList<SaleSerial>? serials = null)
    {
        var current = await tx.CustomerOrderAsync(order.Id, true, ct) ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        // Remaining lines are what the order still lacks after every existing delivery. For
        // example, 10 ordered with 4 and 6 already delivered leaves nothing, which produces a 409.
        var lines = SalesDocumentRules.Remaining(current,
            CustomerOrderRules.Delivered(current, await tx.CustomerDeliveriesAsync(current.Id, ct)));
        if (lines.Count == 0) throw new RuleException("NOTHING_TO_DELIVER", "Tout est déjà livré pour cette commande. / تم تسليم كل شيء لهذه الطلبية.", 409);
        // A null reference is stored as an empty string; the delivery is not a driver's.
        return await DeliverCoreAsync(tx, scope, new DeliverCustomerOrder(current.Id, current.Version,
            reference is null ? "" : reference, lines, preferences, null), ct,
            driver: false, issue: issue, containerSource: containerSource, serials);
    }

    /// <summary>
    /// Without bounds, the period runs from fifty years before the end to one day after now. For
    /// example, a call at time T with both bounds null covers T+1d minus 50 years up to T+1d.
    /// </summary>
    public async Task<SalesDocumentList> SalesDocumentListAsync(Scope scope,
        DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesView);
        var end = to ?? _timeProvider.GetUtcNow().AddDays(1);
        var start = from ?? end.AddYears(-50);
        if (start >= end) throw new RuleException("INVALID_PERIOD", "Période invalide. / الفترة غير صالحة.");
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // One row more than the page size is fetched only to detect truncation; at most 1000 rows
        // are returned, and the flag reports whether more exist.
        var all = await tx.SalesDocumentRowsAsync(start, end, 1001, ct);
        // Callers without PartyBalanceView get paid and credited amounts zeroed and the due amount
        // nulled, and the returned flag tells them the figures were hidden.
        var hide = !scope.Can(Permission.PartyBalanceView);
        var rows = all.Take(1000)
            .Select(r => hide ? r with { PaidMinor = 0, CreditedMinor = 0, DueMinor = null } : r).ToArray();
        return new SalesDocumentList(rows, all.Count > 1000, hide);
    }

    // Numéros de série / IMEI : lectures, réglages du suivi et saisie des numéros.
    private DateOnly SerialToday() => DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime.AddHours(1)); // fuseau org

    private static async Task RequireSerialsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Reads that need serial data fail with 409 when the serial tables are missing; the error
        // text names the --init-serials startup option.
        if (!await tx.SerialsReadyAsync(ct))
            throw new RuleException("SERIALS_NOT_INSTALLED", "Numéros de série non installés sur cette base : lancer le serveur une fois avec --init-serials après sauvegarde. / الأرقام التسلسلية غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-serials بعد النسخ الاحتياطي.", 409);
    }

    /// <summary>
    /// Raises IMEI2_TAKEN on the first conflicting owner; the record identified by self never
    /// conflicts with itself.
    /// </summary>
    private static async Task CheckImeiFreeAsync(IUnitOfWork tx, string imei, Guid? self, bool asSerial2, CancellationToken ct)
    {
        foreach (var owner in await tx.SerialImeiOwnersAsync(imei, ct))
        {
            if (owner.Id == self) continue;
            // When not checking as a second IMEI, a match counts only if the owner holds this IMEI
            // as its Serial2; when asSerial2 is set, any owner conflicts.
            if (!asSerial2 && owner.Serial2 != imei) continue;
            var product = await tx.ProductAsync(owner.ProductId, false, ct);
            throw new RuleException("IMEI2_TAKEN", SerialRules.TakenMessage(imei, owner, product?.Reference ?? "?"), 409);
        }
    }

    /// <summary>Vue d'ensemble des pages Articles + À compléter.</summary>
    public async Task<SerialsOverview> SerialsOverviewAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Unlike the other serial reads, the overview does not throw when serials are not
        // installed: it returns a false flag and empty collections.
        if (!await tx.SerialsReadyAsync(ct))
            return new SerialsOverview(false, [], [], []);
        var counts = await tx.SerialCountsAsync(ct);
        var rows = new List<SerialProductRow>();
        // Only sales with fewer serials attached than units sold are kept, and this list is reused
        // for the per-product shortfall below.
        var toComplete = (await tx.SalesToCompleteAsync(ct: ct)).Where(x => x.Attached < x.Sold).ToArray();
        // Only products with tracking enabled are listed; a tracked product whose record cannot be
        // found is skipped.
        foreach (var sp in (await tx.SerialProductsAsync(ct)).Where(p => p.Enabled))
        {
            var p = await tx.ProductAsync(sp.ProductId, false, ct);
            if (p is null) continue;
            var stock = (await tx.StockBalanceAsync(p.Id, ct)).QuantityMilli;
            // Any status absent from the counts defaults to zero. The last figure is the number of
            // sold units still missing a serial for this product, summed as Sold minus Attached.
            rows.Add(new SerialProductRow(p.Id, p.Reference, p.Name, stock,
                counts.GetValueOrDefault((p.Id, "InStock")),
                counts.GetValueOrDefault((p.Id, "Sold")),
                counts.GetValueOrDefault((p.Id, "Out")),
                sp.WarrantyMonths,
                toComplete.Where(x => x.ProductId == p.Id).Sum(x => x.Sold - x.Attached)));
        }
        // Rows are sorted by reference with ordinal comparison, so ordering is case-sensitive and
        // independent of culture.
        return new SerialsOverview(true, rows.OrderBy(r => r.Reference, StringComparer.Ordinal).ToArray(),
            toComplete, await tx.SerialsOnCancelledSalesAsync(ct));
    }

    /// <summary>Numéros d'un article, avec filtre d'état (InStock/Sold/Out ou vide = tous).</summary>
    public async Task<IReadOnlyList<SerialNumber>> SerialListAsync(Scope scope, Guid productId, string? status, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        // An empty filter is treated like null and returns every status; any other value outside
        // the three known states is rejected.
        if (status is not (null or "" or "InStock" or "Sold" or "Out"))
            throw new RuleException("INVALID_FILTER", "État inconnu. / حالة غير معروفة.");
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        // At most 2000 numbers are returned.
        return await tx.SerialNumbersAsync(productId, string.IsNullOrEmpty(status) ? null : status, 2000, ct);
    }

    /// <summary>Chaîne de vie d'un numéro (recherche exacte, insensible à la casse).</summary>
    public async Task<IReadOnlyList<SerialTrace>> SerialTraceAsync(Scope scope, string serial, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        var key = SerialRules.Normalize(serial);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        var result = new List<SerialTrace>();
        var today = SerialToday();
        foreach (var s in await tx.SerialSearchAsync(key, ct))
        {
            var p = await tx.ProductAsync(s.ProductId, false, ct);
            // The warranty status and the time left are computed against SerialToday, which shifts
            // UTC by one hour.
            var (status, left) = SerialRules.WarrantyStatus(s, today);
            Guid? warehouse = null;
            bool? certain = null;
            if (s.Status == "InStock")
            {
                // L'entrepôt d'un numéro en stock vient de l'affectation calculée ;
                // certain seulement si l'affectation est établie ou s'il n'y a
                // qu'un seul endroit possible.
                var map = await tx.WarehouseIdentityMapAsync(s.ProductId, ct);
                // The secondary-warehouse quantity is queried only when warehouses are installed;
                // otherwise it counts as zero, which makes the location certain.
                var secondary = await tx.WarehousesReadyAsync(ct)
                    ? await tx.SecondaryWarehouseQuantityAsync(s.ProductId, ct) : 0;
                // For example, a map that is not established with 3 units in secondary warehouses
                // gives certain false and no warehouse. Numbers not in stock keep both values
                // null.
                certain = map.Established || secondary == 0;
                if (certain == true)
                    warehouse = map.Serials.FirstOrDefault(x => x.SerialId == s.Id)?.WarehouseId ?? Guid.Empty;
            }
            result.Add(new SerialTrace(s, p?.Reference ?? "?", p?.Name ?? "?", status, left, warehouse, certain));
        }
        return result;
    }

    /// <summary>Les numéros rattachés à une vente + reste à compléter par ligne.</summary>
    public async Task<SerialSale> SaleSerialsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        // Unlike the overview, these per-line rows are not filtered, so lines that are already
        // complete are included.
        var toComplete = await tx.SalesToCompleteAsync(sale.Id, ct);
        var serials = await tx.SaleSerialsAsync(sale.Id, ct);
        return new SerialSale(sale.Id, sale.Number, sale.Status, toComplete, serials);
    }

    /// <summary>
    /// Tracking changes run under ArticlesManage, and all of the work is delegated to
    /// SetSerialTrackingInTxAsync inside the command's transaction.
    /// </summary>
    public Task<SerialProduct> SetSerialTrackingAsync(Scope scope, Guid commandId,
        SetSerialTracking request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.tracking.changed", request,
            tx => SetSerialTrackingInTxAsync(tx, request, ct), ct);

    /// <summary>Saisie des numéros de série reçus d'un article (et leurs IMEI 2).</summary>
    public Task<IReadOnlyList<SerialNumber>> RegisterSerialsAsync(Scope scope, Guid commandId,
        RegisterSerials request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.registered", request,
            async tx => (await RegisterSerialsInTxAsync(tx, scope, request, ct), request.ProductId), ct);
}
