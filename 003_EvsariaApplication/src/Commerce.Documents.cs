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
            var kind = SalesDocumentRules.Kind(request.Kind);
            Rules.Money(request.ReceivedMinor);
            // The amount-received rule is checked before the order is built, so a rejected request
            // leaves nothing behind. A receipt or delivery note always carries zero; only an
            // invoice may record a payment.
            if (kind != "Invoice" && request.ReceivedMinor != 0)
                throw new RuleException("INVALID_MONEY", "Une somme reçue ne s’enregistre qu’avec une facture. / المبلغ المقبوض لا يسجل إلا مع فاتورة.");
            // The quote's expected version goes along with the request. A quote changed since the
            // user loaded it is refused here, not turned into an order.
            var order = await OrderFromQuoteCoreAsync(tx, scope, new OrderFromQuote(request.Id, request.QuoteId, request.ExpectedQuoteVersion), ct);
            // This check comes after the order exists because the customer is read from the order.
            // A walk-in customer may only get an invoice, never a delivery note or receipt on its
            // own.
            if (kind != "Invoice" && await WalkInAsync(tx, order.CustomerId, ct))
                throw WalkInRules.DeliveryRefused();
            var r = await ContinueAsync(tx, scope, order, kind, request.Deliver, request.Reference,
                request.ReceivedMinor, request.QuoteId, ct, request.PaymentMode);
            Guid iid;
            // Without an invoice there is nothing to check against the credit limit, so the result
            // returns straight away.
            if (r.InvoiceId is { } g) { iid = g; }
            else return (r, order.Id);
            // The invoice is reloaded through the transaction so the credit check sees it as
            // written. If the reload finds nothing, the credit check is skipped.
            var inv = await tx.SaleAsync(iid, false, ct);
            // The credit check runs last, once the invoice amount is known. The override flag lets
            // the caller accept going over the limit.
            if (inv is not null) await CreditCheckAsync(tx, scope, inv, request.OverrideCreditLimit, ct);
            return (r, order.Id);
        }, ct);

    public Task<SalesDocumentResult> DeliverRemainingAsync(Scope scope, Guid commandId,
        DeliverRemaining request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.SalesDocumentWrite,
        commandId, "customer.order.deliver-remaining", request, async tx =>
        {
            Rules.Money(request.ReceivedMinor);
            if (!request.Invoice && request.ReceivedMinor != 0)
                throw new RuleException("INVALID_MONEY", "Une somme reçue ne s’enregistre qu’avec une facture. / المبلغ المقبوض لا يسجل إلا مع فاتورة.");
            var order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // The expected version makes a second, concurrent "deliver remaining" on the same
            // order fail instead of delivering twice.
            CustomerOrderRules.RequireOpen(order, request.ExpectedVersion);
            // This is the same walk-in rule as for quotes: without an invoice, the delivery is
            // refused.
            if (!request.Invoice && await WalkInAsync(tx, order.CustomerId, ct))
                throw WalkInRules.DeliveryRefused();
            // The delivery is written first because the invoice is built from the delivery's id.
            var delivery = await DeliverAllAsync(tx, scope, order, request.Reference, ct);
            var invoice = request.Invoice ? await InvoiceDeliveryCoreAsync(tx, scope, new InvoiceCustomerDelivery(
                delivery.Id, request.ReceivedMinor, false, request.PaymentMode), ct) : null;
            // The credit check only happens when an invoice was produced.
            if (invoice is not null) await CreditCheckAsync(tx, scope, invoice, request.OverrideCreditLimit, ct);
            return (new SalesDocumentResult(request.Invoice ? "Invoice" : "Delivery",
                order.Id, order.Number, delivery.Id, delivery.Number, invoice?.Id, invoice?.Number, null), order.Id);
        }, ct);

    private async Task<CustomerDelivery> DeliverAllAsync(IUnitOfWork tx, Scope scope, CustomerOrder order,
        string? reference, CancellationToken ct, DocumentIssue? issue = null, Guid? containerSource = null,
        IReadOnlyList<ContainerPreference>? preferences = null, IReadOnlyList<SaleSerial>? serials = null)
    {
        // The order is read again with the lock flag set, and its fresh version is passed on. The
        // caller's copy may predate deliveries made in the meantime.
        var current = await tx.CustomerOrderAsync(order.Id, true, ct) ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        // What is left equals the ordered lines minus everything already delivered across all
        // earlier deliveries of the order.
        var lines = SalesDocumentRules.Remaining(current,
            CustomerOrderRules.Delivered(current, await tx.CustomerDeliveriesAsync(current.Id, ct)));
        // A fully delivered order gives 409 rather than an empty delivery.
        if (lines.Count == 0) throw new RuleException("NOTHING_TO_DELIVER", "Tout est déjà livré pour cette commande. / تم تسليم كل شيء لهذه الطلبية.", 409);
        // A null reference is stored as an empty string. Container products are turned off for
        // this call.
        return await DeliverCoreAsync(tx, scope, new DeliverCustomerOrder(current.Id, current.Version,
            reference is null ? "" : reference, lines, preferences, null), ct,
            containerProducts: false, issue: issue, containerSource: containerSource, serials);
    }

    public async Task<SalesDocumentList> SalesDocumentListAsync(Scope scope,
        DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesView);
        // With no end date given, the window runs to one day after now, so documents stamped later
        // today are still included.
        var end = to ?? cok.GetUtcNow().AddDays(1);
        // With no start date given, the window goes back 50 years. For example, an end of 2 March
        // gives a start of 2 March fifty years earlier.
        var start = from ?? end.AddYears(-50);
        // An empty or reversed period is refused before any read.
        if (start >= end) throw new RuleException("INVALID_PERIOD", "Période invalide. / الفترة غير صالحة.");
        await using var tx = await coj.BeginReadAsync(scope, ct);
        // One row more than the page size is fetched. It is never shown; it only tells whether the
        // list was cut.
        var all = await tx.SalesDocumentRowsAsync(start, end, 1001, ct);
        var hide = !scope.Can(Permission.PartyBalanceView);
        // At most 1000 rows are returned. The second value of the result reports whether more
        // existed.
        var rows = all.Take(1000)
            .Select(r => hide ? r with { PaidMinor = 0, CreditedMinor = 0, DueMinor = null } : r).ToArray();
        return new SalesDocumentList(rows, all.Count > 1000, hide);
    }

    // Numéros de série / IMEI : lectures, réglages du suivi et saisie des numéros.
    private DateOnly SerialToday() => DateOnly.FromDateTime(cok.GetUtcNow().UtcDateTime.AddHours(1)); // fuseau org

    private static async Task RequireSerialsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.SerialsReadyAsync(ct))
            throw new RuleException("SERIALS_NOT_INSTALLED", "Numéros de série non installés sur cette base : lancer le serveur une fois avec --init-serials après sauvegarde. / الأرقام التسلسلية غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-serials بعد النسخ الاحتياطي.", 409);
    }

    /// <summary>
    /// The first conflicting owner throws, and its product reference goes into the message. The
    /// number's own record, self, is skipped so that it does not conflict with itself. When
    /// checking a primary number, only owners whose second number equals it count as taken.
    /// </summary>
    private static async Task CheckImeiFreeAsync(IUnitOfWork tx, string imei, Guid? self, bool asSerial2, CancellationToken ct)
    {
        foreach (var owner in await tx.SerialImeiOwnersAsync(imei, ct))
        {
            if (owner.Id == self) continue;
            if (!asSerial2 && owner.Serial2 != imei) continue;
            var product = await tx.ProductAsync(owner.ProductId, false, ct);
            throw new RuleException("IMEI2_TAKEN", SerialRules.TakenMessage(imei, owner, product?.Reference ?? "?"), 409);
        }
    }

    /// <summary>Vue d'ensemble des pages Articles + À compléter.</summary>
    public async Task<SerialsOverview> SerialsOverviewAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        // Unlike the other serial reads, the overview does not fail when serials are not
        // installed. It returns an empty view flagged as not ready.
        if (!await tx.SerialsReadyAsync(ct))
            return new SerialsOverview(false, [], [], []);
        var counts = await tx.SerialCountsAsync(ct);
        var rows = new List<SerialProductRow>();
        // Only sale lines with fewer numbers attached than units sold are kept. The per-product
        // figure below is the sum of those gaps.
        var toComplete = (await tx.SalesToCompleteAsync(ct: ct)).Where(x => x.Attached < x.Sold).ToArray();
        foreach (var sp in (await tx.SerialProductsAsync(ct)).Where(p => p.Enabled))
        {
            var p = await tx.ProductAsync(sp.ProductId, false, ct);
            // A tracking setting whose product no longer exists is left out of the overview.
            if (p is null) continue;
            var stock = (await tx.StockBalanceAsync(p.Id, ct)).QuantityMilli;
            rows.Add(new SerialProductRow(p.Id, p.Reference, p.Name, stock,
                counts.GetValueOrDefault((p.Id, "InStock")),
                counts.GetValueOrDefault((p.Id, "Sold")),
                counts.GetValueOrDefault((p.Id, "Out")),
                sp.WarrantyMonths,
                toComplete.Where(x => x.ProductId == p.Id).Sum(x => x.Sold - x.Attached)));
        }
        // Ordinal sorting keeps the order the same whatever the server culture.
        return new SerialsOverview(true, rows.OrderBy(r => r.Reference, StringComparer.Ordinal).ToArray(),
            toComplete, await tx.SerialsOnCancelledSalesAsync(ct));
    }

    /// <summary>Numéros d'un article, avec filtre d'état (InStock/Sold/Out ou vide = tous).</summary>
    public async Task<IReadOnlyList<SerialNumber>> SerialListAsync(Scope scope, Guid productId, string? status, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        // Null and empty both mean no filter. Any other value outside the three states is refused
        // before the database is opened.
        if (status is not (null or "" or "InStock" or "Sold" or "Out"))
            throw new RuleException("INVALID_FILTER", "État inconnu. / حالة غير معروفة.");
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        // The list is capped at 2000 numbers.
        return await tx.SerialNumbersAsync(productId, string.IsNullOrEmpty(status) ? null : status, 2000, ct);
    }

    /// <summary>Chaîne de vie d'un numéro (recherche exacte, insensible à la casse).</summary>
    public async Task<IReadOnlyList<SerialTrace>> SerialTraceAsync(Scope scope, string serial, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArticlesView);
        // The key is normalised so that the search matches whatever case the user typed.
        var key = SerialRules.Normalize(serial);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        var result = new List<SerialTrace>();
        var today = SerialToday();
        foreach (var s in await tx.SerialSearchAsync(key, ct))
        {
            var p = await tx.ProductAsync(s.ProductId, false, ct);
            var (status, left) = SerialRules.WarrantyStatus(s, today);
            Guid? warehouse = null;
            bool? certain = null;
            if (s.Status == "InStock")
            {
                // L'entrepôt d'un numéro en stock vient de l'affectation calculée ;
                // certain seulement si l'affectation est établie ou s'il n'y a
                // qu'un seul endroit possible.
                var map = await tx.WarehouseIdentityMapAsync(s.ProductId, ct);
                // If warehouses are not set up, the secondary quantity is taken as zero, so the
                // location counts as certain.
                var secondary = await tx.WarehousesReadyAsync(ct)
                    ? await tx.SecondaryWarehouseQuantityAsync(s.ProductId, ct) : 0;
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
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequireSerialsAsync(tx, ct);
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        var toComplete = await tx.SalesToCompleteAsync(sale.Id, ct);
        var serials = await tx.SaleSerialsAsync(sale.Id, ct);
        return new SerialSale(sale.Id, sale.Number, sale.Status, toComplete, serials);
    }

    public Task<SerialProduct> SetSerialTrackingAsync(Scope scope, Guid commandId,
        SetSerialTracking request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.tracking.changed", request, async tx =>
        {
            await RequireSerialsAsync(tx, ct);
            if (request.WarrantyMonths is not null)
            {
                // Warranty must be between 0 and 1200 months, and can only be set on a product
                // whose tracking is being turned on.
                if (request.WarrantyMonths < 0 || request.WarrantyMonths > 1200)
                    throw new RuleException("INVALID_WARRANTY", "Garantie invalide (0 à 1200 mois). / مدة الضمان غير صالحة.");
                if (!request.Enabled)
                    throw new RuleException("INVALID_WARRANTY", "La garantie ne s'applique qu'aux articles suivis.");
            }
            var product = await tx.ProductAsync(request.ProductId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Article introuvable. / البند غير موجود.", 404);
            // Activé : marquage traçabilité et configuration dans la même transaction ;
            // désactivé : retrait de la configuration.
            if (request.Enabled)
            {
                await tx.EnsureTrackingFlagAsync(request.ProductId, ct); // 'SERIAL' comme 'BATCH'
                // A missing warranty is saved as 0 months.
                await tx.SaveSerialProductAsync(new SerialProduct(request.ProductId, true, request.WarrantyMonths ?? 0), ct);
            }
            else
                await tx.RemoveSerialProductAsync(request.ProductId, ct);
            // The result echoes the requested state; after disabling, it reports Enabled false
            // with warranty 0.
            return (new SerialProduct(request.ProductId, request.Enabled, request.WarrantyMonths ?? 0), product.Id);
        }, ct);

    /// <summary>Saisie et rattachement des séries à une vente. Vérification IMEI (rejet + message de l'autre article), complétion des ventes en attente.</summary>
    public Task<IReadOnlyList<SerialNumber>> RegisterSerialsAsync(Scope scope, Guid commandId,
        RegisterSerials request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.registered", request, async tx =>
        {
            await RequireSerialsAsync(tx, ct);
            var p = await tx.ProductAsync(request.ProductId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Article introuvable. / البند غير موجود.", 404);
            var track = await tx.SerialProductAsync(request.ProductId, ct);
            if (track is not { Enabled: true })
                throw new RuleException("SERIAL_NOT_TRACKED", "Cet article n'est pas suivi par numéro de série. / هذا البند غير متتبع بالرقم التسلسلي.");
            var date = request.Date ?? SerialToday();

            IReadOnlyList<SerialNumber> items;
            if (request.SaleId is { } sid)
            {
                // Rattachement après coup : une ligne par unité ET par lot
                // pour une vente qui a vendu des lots, sinon une ligne par unité.
                var sale = await tx.SaleAsync(sid, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
                // Numbers cannot be attached to a cancelled sale.
                if (sale.Status == SaleStatus.Cancelled)
                    throw new RuleException("INVALID_STATUS", "Vente annulée. / البيع ملغي.");
                var lines = (await tx.SalesToCompleteAsync(sid, ct)).Where(x =>
                    x.LineId == request.SaleLineId && x.ProductId == request.ProductId).ToArray();
                // The gap is summed over every to-complete entry for this line and product, which
                // can be several batches.
                var line = lines.Sum(x => x.Sold - x.Attached);
                if (line <= 0) throw new RuleException("NOTHING_TO_ATTACH", "Ligne déjà complète. / السطر مكتمل.");
                // Plain serials and packaged items together may not exceed the units still missing
                // on the line.
                if (request.Serials.Count + request.Items.Count > line)
                    throw new RuleException("TOO_MANY_SERIALS", "Plus de numéros que d'unités vendues. / أرقام أكثر من الوحدات المباعة.");
                // Un numéro de série n'existe jamais qu'en exemplaire unitaire.
                var batches = lines.Where(x => x.Batch is not null).ToArray();
                var todo = new List<(Guid containerId, string reference, decimal quantity)>();
                if (batches.Length > 0)
                {
                    var total = batches.Sum(x => x.Sold - x.Attached);
                    // For a batch sale the count must match the gap exactly, not just stay below
                    // it. The details show, for each entry form, how many numbers are missing.
                    if (request.Serials.Count + request.Items.Count != total)
                        throw new RuleException("SERIAL_COUNT", "Pour ce lot : autant d'unités que de numéros. / لهذه الدفعة: عدد الوحدات يجب أن يساوي الأرقام.",
                            details: [$"{p.Reference} — unité/pièce : {total - request.Serials.Count}", $"{p.Reference} — colisage : {total - request.Items.Count}"]);
                    todo.AddRange(batches.SelectMany(x => Enumerable.Repeat((x.Container!.Value, x.Batch!, 1.0m),
                            x.Sold - x.Attached - (x.PostedAttached - x.Attached))));
                    todo.AddRange(batches.SelectMany(x => Enumerable.Repeat((x.Container!.Value, x.Batch!, PackagingRules.ToDisplay(x.PackagingQuantityMilli)),
                            x.PostedAttached - x.Attached)));
                }
                else
                {
                    todo.AddRange(Enumerable.Range(0, line).Select(_ => (Guid.Empty, "-", 1.0m)));
                    todo.AddRange(Enumerable.Range(0, request.Items.Count).Select(_ =>
                        (sale.Colis!.Value, "-", PackagingRules.ToDisplay(line / sale.PackagingFactorMilli))));
                }
                // Zip pairs each entry with its slot in order and drops any surplus slots.
                items = [.. request.Serials.Zip(todo,
                    (s, t) => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, SerialRules.Clean(s), date,
                        SerialRules.InStock, sale.Id, request.SaleLineId, null, null, CommandId: commandId)),
                    .. request.Items.Zip(todo,
                        (it, t) => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, Identifiers.Imei(it.ImeiSixteen),
                            date, SerialRules.InStock, sale.Id, request.SaleLineId, t.containerId, t.quantity,
                            Serial2: SerialRules.Clean(it.Serial2), CommandId: commandId))];
                // Every number is checked against existing owners before anything is inserted, so
                // one clash rejects the whole set.
                foreach (var s in request.Serials)
                    await CheckImeiFreeAsync(tx, SerialRules.Clean(s), null, false, ct);
                foreach (var it in request.Items)
                {
                    var imei = Identifiers.Imei(it.ImeiSixteen);
                    await CheckImeiFreeAsync(tx, imei, null, false, ct);
                    // A second number is checked as a second number, against both primary and
                    // secondary owners.
                    if (SerialRules.Clean(it.Serial2) is { } s2) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                }
                await tx.InsertSerialNumbersAsync(items, ct);
                // Le reliquat de la ligne ne doit pas rester dans « À compléter ».
                foreach (var x in lines)
                    await tx.SetSaleLineAttachedAsync(x.LineId, PackagingRules.Posted + todo.Count, ct);
            }
            else
            {
                // Ajustement d'entrée de stock. Quatre formes, aucune mélangée :
                // un lot (avec ou sans numéros), la colisation MULTIpliant
                // (colis × unités), ou unité/pièce sans numéro (effectif), ou
                // la quantité non suivie.
                decimal qty = request.ContainerId is not null ? Rules.Milli(request.Quantity) : 1m;
                if (request.ContainerId is not null)
                {
                    var c = await tx.ContainerAsync(request.ContainerId.Value, false, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الدفعة غير موجودة.", 404);
                    if (c.ProductId != p.Id)
                        throw new RuleException("BATCH_MISMATCH", "Ce lot appartient à un autre article. / هذه الدفعة لبند آخر.");
                }
                if (request.Items.Count > 0)
                {
                    // Packaged items cannot be combined with a batch or a single IMEI.
                    if (request.ContainerId is not null || request.ImeiSixteen is not null || request.Serial2 is not null)
                        throw new RuleException("SERIAL_MODE", "La colisation ne se mélange pas avec le lot ou l'IMEI. / الترقيم التسلسلي لا يختلط مع الدفعة أو IMEI.");
                    var colis = Rules.Milli(request.Quantity);
                    items = [.. request.Items.Select(it => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId,
                        Identifiers.Imei(it.ImeiSixteen), date, SerialRules.InStock, null, null, null, null, colis,
                        SerialRules.Clean(it.Serial2), CommandId: commandId))];
                    foreach (var it in request.Items)
                    {
                        var imei = Identifiers.Imei(it.ImeiSixteen);
                        await CheckImeiFreeAsync(tx, imei, null, false, ct);
                        if (SerialRules.Clean(it.Serial2) is { } s2) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                    }
                }
                else if (request.ImeiSixteen is not null && request.Serials.Count == 0)
                {
                    var imei = Identifiers.Imei(request.ImeiSixteen);
                    // An IMEI always stands for exactly one unit.
                    if (qty != 1e6m) throw new RuleException("IMEI_QTY", "Un IMEI, une unité. / IMEI واحد, وحدة واحدة.");
                    await CheckImeiFreeAsync(tx, imei, null, false, ct);
                    var s2 = SerialRules.Clean(request.Serial2);
                    if (s2 is not null) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                    items = [new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, imei, date,
                        SerialRules.InStock, null, null, request.ContainerId, null, CommandId: commandId, Serial2: s2)];
                }
                else if (request.ContainerId is null && qty != 1e6m && request.Serials.Count == 0)
                {
                    // Unité sans numéro : pas une ligne par unité, une case, horodatée.
                    await tx.RecordSerialAdjustmentAsync(p.Id, qty, request.WarehouseId, request.Note, ct);
                    // This form inserts no serial rows. It writes its own audit entry and returns
                    // an empty list, so the audit below is never reached.
                    audit = new NewAudit(scope.UserId, "serial.adjust", "product", p.Id.ToString(), null,
                        $"{p.Reference} {qty.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}",
                        string.IsNullOrWhiteSpace(request.Note) ? null : request.Note);
                    return ((IReadOnlyList<SerialNumber>)[], p.Id);
                }
                else
                {
                    // Each unit needs exactly one number.
                    if (request.Serials.Count != qty)
                        throw new RuleException("SERIAL_COUNT", "Autant de numéros que d'unités. / عدد الأرقام يجب أن يساوي عدد الوحدات.",
                            details: [$"{p.Reference} : {request.Serials.Count} numéro(s) pour {qty}"]);
                    items = [.. request.Serials.Select(s => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId,
                        SerialRules.Clean(s), date, SerialRules.InStock, null, null, request.ContainerId, null, CommandId: commandId))];
                    foreach (var s in request.Serials)
                        await CheckImeiFreeAsync(tx, SerialRules.Clean(s), null, false, ct);
                }
                await tx.InsertSerialNumbersAsync(items, ct);
            }
            // The audit lists every registered number, separated by spaces.
            audit = new NewAudit(scope.UserId, "serial.registered", "product", p.Id.ToString(), null,
                $"{p.Reference} +{items.Count}", $"{string.Join(' ', items.Select(x => x.Serial))}");
            return (items, p.Id);
        }, ct);
}
