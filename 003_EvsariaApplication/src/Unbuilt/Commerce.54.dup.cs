// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from RecordQuoteAsync, PDF-reading copy: needs draftAssistant/technicalAssistant, QuoteRecord, Webhooks, Money, OutrageException (exist nowhere); built: the Core RecordQuote form in Commerce.Joins.B.cs:134
    // Le prix et la TVA viennent du document fournisseur.
    public Task<PurchaseRequest> RecordQuoteAsync(Scope scope, Guid commandId, RecordQuote request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase-request.quote-recorded", request, async tx =>
        {
            var r = await RequestForUpdateAsync(tx, request.RequestId, request.ExpectedVersion, ct);
            SupplierQuoteRules.Open(r);
            var at = cok.GetUtcNow();
            var quotes = (r.Quotes ?? []).ToList();
            // The lookup is by supplier id alone. RequestQuotes refuses duplicates, so at most one
            // quote matches.
            var i = quotes.FindIndex(q => q.SupplierId == request.SupplierId);
            if (i < 0) throw new RuleException("NOT_CONSULTED", "Le fournisseur n’est pas consulté pour cette demande. / المورد غير مستشار لهذا الطلب.", 404);
            // Une réponse enregistrée est définitive.
            if (quotes[i].Status is "Received" or "Declined") throw new RuleException("QUOTE_ALREADY_RECORDED", "Cette réponse est déjà enregistrée. / تم تسجيل هذا الرد مسبقا.", 409);
            var quote = quotes[i];

            // With no PDF, Existing is read with the null-forgiving operator, so one of Record or
            // Existing must be given. The quote is marked Received with a zero MAD total and no
            // lines.
            if (request.Record is null)
            {
                // Réponse déjà enregistrée ailleurs : la ligne est notée sans lire de PDF.
                quotes[i] = quote with
                {
                    Status = "Received", Confirmed = cok.GetUtcNow(), DocumentName = request.Existing!.Name, DocumentSha256 = request.Existing.Sha256,
                    Total = new Money("MAD"), Lines = null, Reason = request.Existing.Reason, Error = null
                };
                var saved0 = Log(r with { Quotes = quotes }, "QuoteReceived", scope.UserId, quotes[i].Name + " : réponse déjà enregistrée dans Dolibarr");
                await tx.SavePurchaseRequestAsync(saved0, ct);
                return (saved0, saved0.Id);
            }

            QuoteRecord? saved;
            try
            {
                // The second assistant runs only when the first returns null. Any exception other
                // than OutrageException is treated as an unreadable answer, not as a failure of
                // the command.
                saved = await draftAssistant.ParseAsync(request.Record.Pdf, "pdf", null, ct) ?? await technicalAssistant.ParseAsync(request.Record.Pdf, "pdf", null, ct);
            }
            catch (Exception ex) when (ex is not OutrageException) { saved = null; }
            // A ReceivedAt left at its default falls back to the time of this call.
            var found = Sanitize(saved, new Dictionary<string, string>(), true, "MAD", tx.Catalog, request.Record.ReceivedAt == default ? at : request.Record.ReceivedAt);

            // Réponses soit nettes, soit un refus : une réponse partielle serait pire qu'un échec à recommencer.
            string status; QuoteLine[]? lines = null; string? error;
            if (found is null) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
            else
            {
                // Un autre document joint (proposition à un client, facture) est refusé.
                if (found.DocumentType is not null and not ("supplier-quote" or "supplier-invoice"))
                    throw new RuleException("UNEXPECTED_RESPONSE",
                        $"Le PDF joint semble être le document « {KindName(found.DocumentType)} », pas la réponse {quote.Name} à la demande de prix. Dézippez l’archive et reprenez le devis fournisseur joint. / يبدو الملف المرفق «{KindName(found.DocumentType)}»، وليس رد {quote.Name} على طلب الأسعار. فك الأرشيف وخذ عرض أسعار المورد المرفق.", 422,
                            Recovery(quote.Name, found.DocumentReference, total: null, found.DocumentType));
                // A refusal is an answer with no lines and a total of zero or less. It is the only
                // outcome besides Received that is not an error.
                var refused = found.Lines.Count == 0 && found.Total <= 0;
                if (refused) { status = "Declined"; error = null; }
                else if (found.Lines.Count == 0 || !found.Confirmed) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
                else if (found.Currency != r.Currency) { status = "Error"; error = $"Devise {found.Currency} : la commande est en {r.Currency}. / العملة {found.Currency}: الطلبية بـ {r.Currency}."; }
                else
                {
                    // Lines without a product id are left out of the lookup. One id that doesn't
                    // parse turns the whole answer into an Error without querying products.
                    var ids = found.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductId)).Select(l => Guid.TryParse(l.ProductId, out var id) ? id : Guid.Empty).ToArray();
                    var products = ids.All(id => id != Guid.Empty) ? await tx.ProductsAsync(ids, true, ct) : null;
                    if (products is null || products.Count == 0) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
                    else
                    {
                        var built = new List<QuoteLine>(); var withoutPrice = new List<string>(); var foreign = new List<string>();
                        foreach (var l in found.Lines)
                        {
                            // Lines whose product is not among the products loaded above are
                            // collected as foreign, by the supplier's own reference, and are not
                            // built.
                            if (!Guid.TryParse(l.ProductId, out var pid) || !products.TryGetValue(pid, out var p)) { foreign.Add(l.Reference); continue; }
                            // A missing unit price falls back to the line total.
                            var price = l.Price ?? l.Total;
                            // Prices are scaled down by MoneyRules.Scale. A zero or negative
                            // result puts the article on the missing-price list.
                            var cost = price / MoneyRules.Scale;
                            if (cost <= 0) withoutPrice.Add(p.Reference);
                            built.Add(new QuoteLine(p.Id, p.Reference, p.Name, p.Unit, l.KindCode, l.KindLabel, l.Quantity, cost, l.Provenance));
                        }
                        var line = foreign.Count > 0 && built.Count == 0
                            ? $"Aucune référence citée dans la demande. Le fournisseur a répondu sur : {string.Join(", ", found.Lines.Select(l => l.Reference))}. / لم يرد أي مرجع في الطلب. أجاب المورد على: {string.Join(", ", found.Lines.Select(l => l.Reference))}."
                            : withoutPrice.Count > 0
                                ? ((foreign.Count > 0 ? $"Références absentes de la demande : {string.Join(", ", foreign)}. " : "") + $"Prix manquant sur : {string.Join(", ", withoutPrice)}. / ترجمة غير متوفرة.")
                                : foreign.Count > 0
                                    ? $"Références absentes de la demande : {string.Join(", ", foreign)}. / ترجمة غير متوفرة."
                                    : null;
                        // Lines are kept only on a clean Received. Any foreign or unpriced line
                        // turns the whole answer into an Error with no lines.
                        status = line is not null ? "Error" : "Received"; error = line; lines = line is null ? [.. built] : null;
                    }
                }
            }

            // The SHA-256 covers the full PDF bytes. Only the file name is stored, with any
            // directory part removed.
            quotes[i] = quotes[i] with { Status = status, Confirmed = cok.GetUtcNow(), DocumentName = Path.GetFileName(request.Record.FileName), DocumentSha256 = Convert.ToHexString(Webhooks.Sha256(request.Record.Pdf)),
                Total = found?.Total is { } total ? new Money(found.Currency ?? r.Currency, total) : null, Lines = lines, Reason = found?.Reason, Error = error };
            // Declined and Error are both logged as QuoteRejected. Only Received is logged as
            // QuoteReceived.
            var saved2 = Log(r with { Quotes = quotes }, status == "Received" ? "QuoteReceived" : "QuoteRejected", scope.UserId,
                $"{quotes[i].Name} · {Path.GetFileName(request.Record.FileName)}");
            await tx.SavePurchaseRequestAsync(saved2, ct);
            return (saved2, saved2.Id);
        });

    // from ReceivePurchaseAsync (scope form), uncalled: needs InventoryCommand/InventoryLine/PostInventory/DocumentType/ProductSource/OrderedQuantity/PartialQuantityRules (exist nowhere):206
    public Task<PurchaseReceipt> ReceivePurchaseAsync(Scope scope, Guid commandId, PostPurchaseReceipt request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase.received", request, async tx =>
        {
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            if (request.PurchaseOrderId == Guid.Empty) throw new RuleException("INVALID_ID", "Commande fournisseur requise. / مطلوب أمر شراء.", 422);
            await tx.LockAsync($"purchase-order:{request.PurchaseOrderId}", ct);
            var order = await tx.PurchaseOrderAsync(request.PurchaseOrderId, false, ct) ?? throw new RuleException("NOT_FOUND", "Commande fournisseur introuvable. / أمر الشراء غير موجود.", 404);
            if (order.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La commande fournisseur a changé. Rechargez-la. / تغير أمر الشراء. أعد تحميله.", 409);
            var at = cok.GetUtcNow();
            // Several input lines for the same order line are summed. For example, 2000 and 3000
            // milli become one receipt of 5000.
            var quantities = request.Lines.GroupBy(x => x.LineId).Select(g => new OrderedQuantity(g.Key, g.Sum(x => x.QuantityMilli))).ToArray();
            var quantity = new PartialQuantityRules(v => new RuleException("QUANTITY_INVALID", v == "integer" ? "Quantité entière requise. / مطلوب عدد صحيح." : "Le nombre de décimales dépasse la règle. / عدد الخانات العشرية يتجاوز القاعدة.", 422));
            PurchaseRules.Receive(order, request.Lines, quantity);
            var ids = order.Lines.Select(x => x.ProductId).OrderBy(x => x).ToArray();
            var products = await tx.ProductsAsync(ids, true, ct);
            // Valider avant de produire la moindre écriture (atomicité : tout ou rien).
            foreach (var line in quantities)
            {
                var source = order.Lines.Single(x => x.Id == line.OrderLineId);
                // Only products from the Api source are checked against the remaining quantity
                // here. The others are posted through PostAsync below.
                if (products[source.ProductId].Source != ProductSource.Api) continue;
                var remaining = source.QuantityMilli - order.Lines.Where(x => x.Id == source.Id).Sum(x => x.ReceivedMilli);
                if (line.QuantityMilli > remaining) throw new RuleException("OVER_RECEIVE", "Quantité à recevoir supérieure à la quantité restante. / كمية الاستلام أكثر من الكمية المتبقية.", 422);
            }
            var postings = new List<InventoryPosting>();
            foreach (var line in quantities)
            {
                var source = order.Lines.Single(x => x.Id == line.OrderLineId);
                var product = products[source.ProductId];
                if (product.Source == ProductSource.Api)
                {
                    // Integer division. For example, receiving 6000 milli against 2000 still open
                    // gives 3, so the valued amount is three times the unit cost. Any fraction of
                    // a multiple is dropped.
                    var copies = line.QuantityMilli / order.Lines.Where(x => x.Id == source.Id).Sum(x => x.QuantityMilli - x.AlreadyReceivedMilli);
                    await tx.AddInventoryAsync(new InventoryCommand(request.Id, scope.CompanyId, request.FinancialYearId, "CreateApiReceiptLines", null, at, cok.GetUtcNow(), [new InventoryLine(source.ProductId, request.WarehouseId, DocumentType.PurchaseOrder, order.Id, line.QuantityMilli, Mad: source.UnitCostMinor * copies, SourceLineId: source.Id)]), ct);
                }
                else
                {
                    // The idempotency key pairs the receipt id with the order line id. A replay of
                    // the same receipt can then be matched line by line.
                    var posting = await "purchase".PostAsync(new PostInventory(DocumentType.PurchaseOrder, order.Id, request.FinancialYearId, [new InventoryLineInput(source.ProductId, request.WarehouseId, line.QuantityMilli, IdempotencyKey: $"{request.Id}:{line.OrderLineId}", SourceLineId: source.Id)]), tx, ct);
                    // PostAsync may return null. Such lines add nothing to the returned receipt
                    // lines.
                    if (posting is not null) postings.Add(posting);
                }
            }
            // The order's version goes up on every receipt, so a second receipt made from the same
            // loaded version fails with a conflict.
            var next = order with { Version = order.Version + 1 };
            await tx.SavePurchaseOrderAsync(next, ct);
            return (new PurchaseReceipt(request.Id, request.PurchaseOrderId, request.WarehouseId, at, postings.SelectMany(x => x.Lines).ToArray()), next.Id);
        });
}
