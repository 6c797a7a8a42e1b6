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
            // The request is loaded for update with the client's ExpectedVersion.
            // SupplierQuoteRules.Open must then accept it before any quote is touched.
            var r = await RequestForUpdateAsync(tx, request.RequestId, request.ExpectedVersion, ct);
            SupplierQuoteRules.Open(r);
            var at = cok.GetUtcNow();
            // Quotes are copied into a new list (null becomes empty) so that one entry can be
            // replaced and the whole list set back on the request with a with-expression.
            var quotes = (r.Quotes ?? []).ToList();
            var i = quotes.FindIndex(q => q.SupplierId == request.SupplierId);
            if (i < 0) throw new RuleException("NOT_CONSULTED", "Le fournisseur n’est pas consulté pour cette demande. / المورد غير مستشار لهذا الطلب.", 404);
            // Une réponse enregistrée est définitive.
            if (quotes[i].Status is "Received" or "Declined") throw new RuleException("QUOTE_ALREADY_RECORDED", "Cette réponse est déjà enregistrée. / تم تسجيل هذا الرد مسبقا.", 409);
            var quote = quotes[i];

            // Without a PDF, the answer is taken from Existing. The line is marked Received with
            // that document's name, hash and reason, a total in MAD with no amount and no lines,
            // then logged, saved and returned at once.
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
                // The draft parser is tried first, and the technical one only when the first
                // returns null. Any exception except OutrageException becomes a null result, which
                // ends as status Error.
                saved = await draftAssistant.ParseAsync(request.Record.Pdf, "pdf", null, ct) ?? await technicalAssistant.ParseAsync(request.Record.Pdf, "pdf", null, ct);
            }
            catch (Exception ex) when (ex is not OutrageException) { saved = null; }
            // A default ReceivedAt is replaced by the current time before sanitizing.
            var found = Sanitize(saved, new Dictionary<string, string>(), true, "MAD", tx.Catalog, request.Record.ReceivedAt == default ? at : request.Record.ReceivedAt);

            // Réponses soit nettes, soit un refus : une réponse partielle serait pire qu'un échec à recommencer.
            string status; QuoteLine[]? lines = null; string? error;
            // Status rules, in order: nothing readable is Error; no lines with a total of zero or
            // less is Declined; no lines or an unconfirmed reading is Error; a currency other than
            // the request's is Error.
            if (found is null) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
            else
            {
                // Un autre document joint (proposition à un client, facture) est refusé.
                if (found.DocumentType is not null and not ("supplier-quote" or "supplier-invoice"))
                    throw new RuleException("UNEXPECTED_RESPONSE",
                        $"Le PDF joint semble être le document « {KindName(found.DocumentType)} », pas la réponse {quote.Name} à la demande de prix. Dézippez l’archive et reprenez le devis fournisseur joint. / يبدو الملف المرفق «{KindName(found.DocumentType)}»، وليس رد {quote.Name} على طلب الأسعار. فك الأرشيف وخذ عرض أسعار المورد المرفق.", 422,
                            Recovery(quote.Name, found.DocumentReference, total: null, found.DocumentType));
                var refused = found.Lines.Count == 0 && found.Total <= 0;
                if (refused) { status = "Declined"; error = null; }
                else if (found.Lines.Count == 0 || !found.Confirmed) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
                else if (found.Currency != r.Currency) { status = "Error"; error = $"Devise {found.Currency} : la commande est en {r.Currency}. / العملة {found.Currency}: الطلبية بـ {r.Currency}."; }
                else
                {
                    // Lines with a blank ProductId are skipped here, but an unparsable one becomes
                    // Guid.Empty, which stops the product lookup. With ids such as one valid Guid
                    // and "abc", products stays null and the answer is Error.
                    var ids = found.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductId)).Select(l => Guid.TryParse(l.ProductId, out var id) ? id : Guid.Empty).ToArray();
                    var products = ids.All(id => id != Guid.Empty) ? await tx.ProductsAsync(ids, true, ct) : null;
                    if (products is null || products.Count == 0) { status = "Error"; error = "Réponse illisible. / تعذر قراءة الرد."; }
                    else
                    {
                        var built = new List<QuoteLine>(); var withoutPrice = new List<string>(); var foreign = new List<string>();
                        foreach (var l in found.Lines)
                        {
                            // A line whose product is not among those loaded is kept only as a
                            // reference in foreign.
                            if (!Guid.TryParse(l.ProductId, out var pid) || !products.TryGetValue(pid, out var p)) { foreign.Add(l.Reference); continue; }
                            // The unit price falls back to the line total and is divided by
                            // MoneyRules.Scale. A result of zero or less is listed as missing a
                            // price, while the line is still built.
                            var price = l.Price ?? l.Total;
                            var cost = price / MoneyRules.Scale;
                            if (cost <= 0) withoutPrice.Add(p.Reference);
                            built.Add(new QuoteLine(p.Id, p.Reference, p.Name, p.Unit, l.KindCode, l.KindLabel, l.Quantity, cost, l.Provenance));
                        }
                        // The message covers one case: if every line is foreign, it lists every
                        // reference the supplier quoted; if prices are missing, it also lists any
                        // foreign references; if only foreign lines exist, it lists them;
                        // otherwise it is null.
                        var line = foreign.Count > 0 && built.Count == 0
                            ? $"Aucune référence citée dans la demande. Le fournisseur a répondu sur : {string.Join(", ", found.Lines.Select(l => l.Reference))}. / لم يرد أي مرجع في الطلب. أجاب المورد على: {string.Join(", ", found.Lines.Select(l => l.Reference))}."
                            : withoutPrice.Count > 0
                                ? ((foreign.Count > 0 ? $"Références absentes de la demande : {string.Join(", ", foreign)}. " : "") + $"Prix manquant sur : {string.Join(", ", withoutPrice)}. / ترجمة غير متوفرة.")
                                : foreign.Count > 0
                                    ? $"Références absentes de la demande : {string.Join(", ", foreign)}. / ترجمة غير متوفرة."
                                    : null;
                        // Any message makes the quote Error and drops all lines, so a partly
                        // usable answer keeps none of them.
                        status = line is not null ? "Error" : "Received"; error = line; lines = line is null ? [.. built] : null;
                    }
                }
            }

            // In each outcome of the PDF path, the quote stores the file name without directories
            // and the hex of Webhooks.Sha256 over the PDF bytes. It keeps a total only when the
            // reading had one, in the reading's currency or else the request's.
            quotes[i] = quotes[i] with { Status = status, Confirmed = cok.GetUtcNow(), DocumentName = Path.GetFileName(request.Record.FileName), DocumentSha256 = Convert.ToHexString(Webhooks.Sha256(request.Record.Pdf)),
                Total = found?.Total is { } total ? new Money(found.Currency ?? r.Currency, total) : null, Lines = lines, Reason = found?.Reason, Error = error };
            // Declined and Error answers are both logged as QuoteRejected; only Received is logged
            // as QuoteReceived.
            var saved2 = Log(r with { Quotes = quotes }, status == "Received" ? "QuoteReceived" : "QuoteRejected", scope.UserId,
                $"{quotes[i].Name} · {Path.GetFileName(request.Record.FileName)}");
            await tx.SavePurchaseRequestAsync(saved2, ct);
            return (saved2, saved2.Id);
        });
}
