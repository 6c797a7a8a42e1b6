/*
 * Purchasing commands for requests, supplier quotes, suppliers, purchase orders and receipts, each
 * run through ExecuteAsync with the HrManage permission, a command id and an event name, its
 * lambda returning the result together with its id. Requests and orders are changed under a named
 * lock and an expected-version check, so a stale caller gets VERSION_CONFLICT before anything is
 * written. Every purchase order goes through BuildPurchaseOrderAsync and BuildPurchaseLinesAsync,
 * whether it is created directly, converted from an approved request or split from chosen quotes.
 * A request's status moves from Draft to Approved to Ordered or Cancelled, it can gather supplier
 * quotes, and each change appends an event to its history. Receiving posts stock per product, and
 * API-sourced products are checked against the quantity still open on the order.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Les demandes d’achat suivent un cycle simple :
    // — Brouillon → Approuvée ;
    // — Approuvée → Commandée : la commande fournisseur est générée ;
    // — Brouillon ou Approuvée → Annulée, avec un motif.
    public Task<PurchaseRequest> ChangePurchaseRequestAsync(Scope scope, Guid commandId, ChangePurchaseRequest request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase-request.changed", request, async tx =>
        {
            // The id must be set before it is used in the lock key below.
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            // The lock key is the same one RequestForUpdateAsync takes, so every command on one
            // request runs one at a time.
            await tx.LockAsync($"purchase-request:{request.Id}", ct);
            var prior = await tx.PurchaseRequestAsync(request.Id, ct);
            // A missing request counts as version 0, so a Create must send ExpectedVersion 0. A
            // change must send the stored version, for example 3 for a request approved once and
            // then given quotes.
            if ((prior?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La demande a changé. Rechargez-la. / تغير الطلب. أعد تحميله.", 409);
            var at = _timeProvider.GetUtcNow();
            PurchaseRequest next;
            // Create is the only action accepted without a stored request. All other actions need
            // one and are matched against its current status.
            if (request.Action == "Create")
            {
                // Reached only when ExpectedVersion matched an existing request's version. A stale
                // Create with the wrong version fails on VERSION_CONFLICT above instead.
                if (prior is not null) throw new RuleException("REQUEST_EXISTS", "Cette demande existe déjà. / هذا الطلب موجود مسبقا.", 409);
                // La demande est créée en brouillon. Ses lignes référencent chacune un article suivi en stock,
                // et chaque ligne porte le taux de taxe choisi (0, 9 ou 19 %).
                var lines = request.Lines ?? [];
                // Null lines are rejected first so that the tax check on the next line can read
                // TaxBps safely.
                if (lines.Any(l => l is null)) throw new RuleException("INVALID_LINES", "Ligne invalide. / سطر غير صالح.", 422);
                // TaxBps is in basis points: 900 is 9 % and 1_900 is 19 %.
                if (lines.Any(l => l.TaxBps is not (0 or 900 or 1_900))) throw new RuleException("INVALID_TAX", "Choisissez 0 %, 9 % ou 19 %.", 422);
                // The draft lines go through the same order validation as a real purchase order,
                // with the request id filling both id slots.
                PurchaseRules.ValidateOrder(new NewPurchaseOrder(request.Id, request.Id, lines));
                foreach (var line in lines)
                {
                    // Each product must exist and track stock. A product that does not track stock
                    // is refused here, before the request is stored.
                    if (!(await tx.ProductAsync(line.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404)).TrackStock)
                        throw new RuleException("SERVICE_STOCK", "Ce parcours est réservé aux articles stockés. / هذا المسار خاص بالمواد المخزنة.", 422);
                }
                // A new request starts at version 1 with empty quotes and no order. The
                // description is passed through Rules.Text with the label "Objet" and a limit of
                // 180.
                next = new PurchaseRequest(request.Id, 1, Rules.Text(request.Description, "Objet", 180), "Draft", at, [.. lines], [], null, null, null);
            }
            else
            {
                // Approve, Convert and Cancel all need an existing request.
                if (prior is null) throw new RuleException("NOT_FOUND", "Demande introuvable. / الطلب غير موجود.", 404);
                if (request.Action == "Approve" && prior.Status == "Draft")
                {
                    // Approve is allowed only from Draft and raises the version by one.
                    next = prior with { Status = "Approved", Version = prior.Version + 1 };
                }
                else if (request.Action == "Convert" && prior.Status == "Approved")
                {
                    // La commande fournisseur de la demande : numérotée et enregistrée comme n'importe quelle CF.
                    next = prior with { Status = "Ordered", PurchaseOrderId = (await BuildPurchaseOrderAsync(tx, new NewPurchaseOrder(Guid.NewGuid(), request.SupplierId ?? Guid.Empty, prior.Lines), ct)).Id, Version = prior.Version + 1 };
                }
                else if (request.Action == "Cancel" && prior.Status is "Draft" or "Approved")
                {
                    // Cancelling runs the reason through Rules.Text with its own label and the
                    // limit 240, and the result is not kept. The history reason is computed below.
                    Rules.Text(request.Reason, "Motif d’annulation", 240);
                    next = prior with { Status = "Cancelled", Version = prior.Version + 1 };
                }
                else
                {
                    // Any other pairing of action and status is refused, for example Approve on an
                    // Ordered request or Convert on a Draft.
                    throw new RuleException("REQUEST_TRANSITION", "Action incompatible avec l’état de la demande. / العملية لا تتوافق مع حالة الطلب.", 409);
                }
            }
            // A blank reason is stored as null rather than as an empty string.
            var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : Rules.Text(request.Reason, "Motif", 240);
            // The event uses the same timestamp as the change itself. A Create keeps version 1,
            // while the other actions have already raised it.
            next = next with { History = [.. next.History, new ExpenseEvent(request.Action, scope.UserId, at, reason, null, null)] };
            await tx.SavePurchaseRequestAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// Shared loader for the quote commands: it takes the same lock as ChangePurchaseRequestAsync,
    /// then requires the request to exist and to carry exactly the expected version.
    /// </summary>
    private async Task<PurchaseRequest> RequestForUpdateAsync(IUnitOfWork tx, Guid id, int expectedVersion, CancellationToken ct)
    {
        if (id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        await tx.LockAsync($"purchase-request:{id}", ct);
        var prior = await tx.PurchaseRequestAsync(id, ct) ?? throw new RuleException("NOT_FOUND", "Demande introuvable. / الطلب غير موجود.", 404);
        if (prior.Version != expectedVersion) throw new RuleException("VERSION_CONFLICT", "La demande a changé. Rechargez-la. / تغير الطلب. أعد تحميله.", 409);
        return prior;
    }

    // Ajoute une ligne au journal, signée par l'utilisateur donné, et passe à la version suivante.
    private PurchaseRequest Log(PurchaseRequest r, string action, Guid user, string reason) =>
        r with { Version = r.Version + 1, History = [.. r.History, new ExpenseEvent(action, user, _timeProvider.GetUtcNow(), reason, null, null)] };

    // Les fournisseurs choisis reçoivent une demande de prix.
    // Rien n'engage encore : la commande viendra avec OrderFromQuotesAsync.
    public Task<PurchaseRequest> RequestQuotesAsync(Scope scope, Guid commandId, RequestQuotes request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase-request.quotes-requested", request, async tx =>
        {
            // The loaded request is locked and matches the caller's version, so the quote list
            // below cannot change under this command.
            var r = await RequestForUpdateAsync(tx, request.RequestId, request.ExpectedVersion, ct);
            SupplierQuoteRules.Open(r);
            var ids = request.SupplierIds ?? [];
            // At least one supplier is needed, and an empty Guid anywhere in the list rejects the
            // whole call.
            if (ids.Count == 0 || ids.Any(i => i == Guid.Empty)) throw new RuleException("INVALID_LINES", "Choisissez au moins un fournisseur. / اختر موردا واحدا على الأقل.", 422);
            if (ids.Distinct().Count() != ids.Count) throw new RuleException("DUPLICATE_LINE", "Un fournisseur est répété. / أحد الموردين مكرر.", 422);
            var quotes = (r.Quotes ?? []).ToList();
            // The cap counts suppliers already consulted. With 7 quotes on file, asking 4 more (7
            // + 4 = 11) is refused, while asking 3 is allowed.
            if (quotes.Count + ids.Count > 10) throw new RuleException("TOO_MANY_SUPPLIERS",
                "10 fournisseurs consultés au plus par demande. / 10 موردين على الأكثر لكل طلب.", 422);
            var at = _timeProvider.GetUtcNow(); var names = new List<string>();
            foreach (var id in ids)
            {
                // A supplier that already has a quote on this request cannot be consulted a second
                // time.
                if (quotes.Any(q => q.SupplierId == id)) throw new RuleException("ALREADY_ASKED", "Ce fournisseur est déjà consulté pour cette demande. / تمت استشارة هذا المورد مسبقا لهذا الطلب.", 409);
                var s = await tx.SupplierAsync(id, false, ct) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
                if (!s.Active) throw new RuleException("SUPPLIER_INACTIVE", "Le fournisseur est inactif. / المورد غير نشط.", 422);
                // Code and name are copied into the quote with status Requested, so the quote
                // keeps the supplier's values as they were when it was asked.
                quotes.Add(new SupplierQuote(s.Id, s.Code, s.Name, "Requested", at, null, null, null, null, null, null));
                names.Add(s.Name);
            }
            // Log raises the version once for the whole batch, and the reason lists the consulted
            // names in the order they were given.
            var next = Log(r with { Quotes = quotes }, "Quotes", scope.UserId, "Consultés : " + string.Join(", ", names));
            await tx.SavePurchaseRequestAsync(next, ct);
            return (next, next.Id);
        }, ct);


    // Une commande fournisseur par fournisseur retenu, dans l'ordre des choix.
    public Task<PurchaseRequest> OrderFromQuotesAsync(Scope scope, Guid commandId, OrderFromQuotes request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase-request.ordered-from-quotes", request, async tx =>
        {
            // Ordering from quotes needs the same lock and the same version check as the other
            // request commands.
            var r = await RequestForUpdateAsync(tx, request.RequestId, request.ExpectedVersion, ct);
            // Only an Approved request can be ordered. A Draft gets a message asking for approval
            // first, and every other status gets the generic transition message.
            if (r.Status != "Approved") throw new RuleException("REQUEST_TRANSITION", r.Status == "Draft" ? "Approuvez d’abord la demande. / وافق على الطلب أولا." : "Action incompatible avec l’état de la demande. / العملية لا تتوافق مع حالة الطلب.", 409);
            var orders = new List<RequestOrder>();
            // SupplierQuoteRules.Split turns the request and the caller's choices into supplier
            // and line pairs. Each pair becomes its own purchase order, built in the order Split
            // returns them.
            foreach (var (supplierId, lines) in SupplierQuoteRules.Split(r, request.Choices))
            {
                var order = await BuildPurchaseOrderAsync(tx, new NewPurchaseOrder(Guid.NewGuid(), supplierId, lines), ct);
                // The summary keeps the order's number, supplier and line count, so the request
                // can show its orders without loading them.
                orders.Add(new RequestOrder(order.Id, order.Number, order.SupplierId, order.SupplierName, order.Lines.Count));
            }
            // La première commande fournisseur de la liste est la référence de la demande ; les autres s'y ajoutent.
            var next = Log(r with { Status = "Ordered", PurchaseOrderId = orders[0].PurchaseOrderId, Orders = orders },
                "OrderQuotes", scope.UserId, string.Join(", ", orders.Select(o => $"{o.Number} ({o.SupplierName})")));
            // The orders were added inside the same transaction, so they and the updated request
            // are committed or rejected together.
            await tx.SavePurchaseRequestAsync(next, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// PurchaseRules.Supplier builds the supplier from the request, and the result is stored as it
    /// is returned.
    /// </summary>
    public Task<Supplier> CreateSupplierAsync(Scope scope, Guid commandId, NewSupplier request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "supplier.created", request, async tx =>
        {
            var supplier = PurchaseRules.Supplier(request);
            await tx.AddSupplierAsync(supplier, ct);
            return (supplier, supplier.Id);
        }, ct);

    /// <summary>
    /// Direct creation goes through the same builder that request conversion and quote splitting
    /// use.
    /// </summary>
    public Task<PurchaseOrder> CreatePurchaseOrderAsync(Scope scope, Guid commandId, NewPurchaseOrder request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase.ordered", request, async tx =>
        {
            var order = await BuildPurchaseOrderAsync(tx, request, ct);
            return (order, order.Id);
        }, ct);

    /// <summary>
    /// Shared by direct creation, request conversion and quote ordering, so every order gets the
    /// same checks, numbering and initial state.
    /// </summary>
    private async Task<PurchaseOrder> BuildPurchaseOrderAsync(IUnitOfWork tx, NewPurchaseOrder request, CancellationToken ct)
    {
        // Validation of the supplier and the products happens before a number is taken or anything
        // is stored.
        var (supplier, lines) = await BuildPurchaseLinesAsync(tx, request, ct);
        var at = _timeProvider.GetUtcNow();
        // The delegate passed to NumberAsync formats "CF-", the day as yyyyMMdd, a dash, then the
        // first 8 characters of the id in "N" form uppercased. An id starting 3f2a9c1b gives the
        // suffix 3F2A9C1B. A new order starts with status Ordered at version 1.
        var order = new PurchaseOrder(request.Id, await NumberAsync(tx, "CF", at, () => Task.FromResult($"CF-{at:yyyyMMdd}-{request.Id.ToString("N")[..8].ToUpperInvariant()}"), ct), supplier.Id, supplier.Name, at, "Ordered", 1, [.. lines], request.ExpectedOn);
        await tx.AddPurchaseOrderAsync(order, ct);
        return order;
    }

    /// <summary>
    /// Static and free of writes: it only reads the supplier and the products and returns the
    /// resolved supplier with snapshot lines.
    /// </summary>
    private static async Task<(Supplier supplier, List<PurchaseOrderLine> lines)> BuildPurchaseLinesAsync(IUnitOfWork tx, NewPurchaseOrder request, CancellationToken ct)
    {
        // The request shape is checked before any lookup is made.
        PurchaseRules.ValidateOrder(request);
        var supplier = await tx.SupplierAsync(request.SupplierId, false, ct) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
        // Un fournisseur archivé ne reçoit plus de commandes : réactiver sa fiche avant.
        if (!supplier.Active) throw new RuleException("SUPPLIER_INACTIVE", $"Le fournisseur {supplier.Name} est archivé : réactivez sa fiche pour lui passer une commande. / المورد {supplier.Name} مؤرشف: أعد تفعيل بطاقته لتقديم طلبية شراء له.", 422);
        var lines = new List<PurchaseOrderLine>();
        // Lines are processed in ProductId order, so the stored order lines follow product id, not
        // input order.
        foreach (var line in request.Lines.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // Un article archivé ou une prestation ne se commande pas physiquement.
            if (product.Archived) throw new RuleException("ARTICLE_ARCHIVED", $"L’article {product.Reference} est archivé : il ne s’achète plus. Réactivez-le dans Articles et prestations si besoin. / المادة {product.Reference} مؤرشفة: لم تعد تُشترى. أعد تفعيلها في المواد والخدمات عند الحاجة.", 409);
            if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne peut pas être réceptionnée physiquement. / لا يمكن استلام خدمة فعليا.", 422);
            // Reference, name and unit are copied from the product. Quantity, cost and tax come
            // from the request line.
            lines.Add(new PurchaseOrderLine(product.Id, product.Reference, product.Name, product.Unit, line.QuantityMilli, line.UnitCostMinor, line.TaxBps));
        }
        return (supplier, lines);
    }

    public Task<PurchaseReceipt> ReceivePurchaseAsync(Scope scope, Guid commandId, PostPurchaseReceipt request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase.received", request, async tx =>
        {
            // Both ids must be set before the order is locked or loaded.
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            if (request.PurchaseOrderId == Guid.Empty) throw new RuleException("INVALID_ID", "Commande fournisseur requise. / مطلوب أمر شراء.", 422);
            // The lock is per purchase order, so two receipts against the same order run one after
            // the other.
            await tx.LockAsync($"purchase-order:{request.PurchaseOrderId}", ct);
            var order = await tx.PurchaseOrderAsync(request.PurchaseOrderId, false, ct) ?? throw new RuleException("NOT_FOUND", "Commande fournisseur introuvable. / أمر الشراء غير موجود.", 404);
            // The check on the order version works with the version raise at the end, so each
            // receipt must be based on the order state it read.
            if (order.Version != request.ExpectedOrderVersion) throw new RuleException("VERSION_CONFLICT", "La commande fournisseur a changé. Rechargez-la. / تغير أمر الشراء. أعد تحميله.", 409);
            var at = _timeProvider.GetUtcNow();
            // Request lines are merged per product. Two lines of 1500 and 500 for one product give
            // a single quantity of 2000. OrderLineId carries that product id.
            var quantities = request.Lines.GroupBy(x => x.ProductId).Select(g => new OrderedQuantity(g.Key, g.Sum(x => x.ReceivedMilli))).ToArray();
            // Quantities already received per product, from the order's earlier receipts.
            var received = (await tx.PurchaseReceiptsAsync(order.Id, ct)).SelectMany(x => x.Lines).GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.ReceivedMilli));
            // The factory builds the error PurchaseRules.Receive throws: "integer" selects the
            // whole-number message, and any other value selects the decimals message.
            var quantity = new PartialQuantityRules(v => new RuleException("QUANTITY_INVALID", v == "integer" ? "Quantité entière requise. / مطلوب عدد صحيح." : "Le nombre de décimales dépasse la règle. / عدد الخانات العشرية يتجاوز القاعدة.", 422));
            // PurchaseRules.Receive is given the order, the raw lines and the quantity rules
            // before any product is loaded.
            PurchaseRules.Receive(order, request.Lines, quantity);
            // Product ids are sorted before the batch load.
            var ids = order.Lines.Select(x => x.ProductId).OrderBy(x => x).ToArray();
            var products = await tx.ProductsAsync(ids, true, ct);
            // Valider avant de produire la moindre écriture (atomicité : tout ou rien).
            foreach (var line in quantities)
            {
                // Single needs exactly one order line for the product. It throws
                // InvalidOperationException when there is none or more than one.
                var source = order.Lines.Single(x => x.ProductId == line.OrderLineId);
                // Only API-sourced products are checked here against the quantity still open.
                if (products[source.ProductId].Source != ProductSource.Api) continue;
                // For example, 5000 ordered and 2000 received earlier leaves 3000, so receiving
                // 3500 fails with OVER_RECEIVE.
                var remaining = source.OrderedMilli - received.GetValueOrDefault(source.ProductId);
                if (line.QuantityMilli > remaining) throw new RuleException("OVER_RECEIVE", "Quantité à recevoir supérieure à la quantité restante. / كمية الاستلام أكثر من الكمية المتبقية.", 422);
            }
            var postings = new List<InventoryPosting>();
            foreach (var line in quantities)
            {
                var source = order.Lines.Single(x => x.ProductId == line.OrderLineId);
                var product = products[source.ProductId];
                if (product.Source == ProductSource.Api)
                {
                    // copies is the received quantity divided by what remained open, and Mad below
                    // is the unit cost times that value.
                    var copies = line.QuantityMilli / (source.OrderedMilli - received.GetValueOrDefault(source.ProductId));
                    // API products bypass PostAsync: an inventory command keyed by the receipt id
                    // is added directly. It carries both the receipt time and a fresh clock
                    // reading.
                    await tx.AddInventoryAsync(new InventoryCommand(request.Id, scope.TenantId, request.FinancialYearId, "CreateApiReceiptLines", null, at, _timeProvider.GetUtcNow(), [new InventoryLine(source.ProductId, request.WarehouseId, DocumentType.PurchaseOrder, order.Id, line.QuantityMilli, Mad: source.UnitCostMinor * copies, SourceLineId: source.ProductId)]), ct);
                }
                else
                {
                    // Other products post through PostAsync. The key "{receipt id}:{product id}"
                    // gives each product of one receipt its own stable key.
                    var posting = await "purchase".PostAsync(new PostInventory(DocumentType.PurchaseOrder, order.Id, request.FinancialYearId, [new InventoryLineInput(source.ProductId, request.WarehouseId, line.QuantityMilli, IdempotencyKey: $"{request.Id}:{line.OrderLineId}", SourceLineId: source.ProductId)]), tx, ct);
                    // A null posting adds nothing, and API lines never appear here, so the
                    // returned receipt lists only lines from PostAsync postings.
                    if (posting is not null) postings.Add(posting);
                }
            }
            var next = order with { Version = order.Version + 1 };
            // The previous version is passed alongside the raised one, so the update is tied to
            // the version that was checked.
            await tx.UpdatePurchaseOrderAsync(next, order.Version, ct);
            // The receipt is built from the request and the collected postings. Its id is the
            // request id, and the next.Id returned beside it is the order's id.
            return (new PurchaseReceipt(request.Id, request.PurchaseOrderId, order.SupplierId, at, request.Reference, postings.SelectMany(x => x.Lines).ToArray()), next.Id);
        }, ct);
}
