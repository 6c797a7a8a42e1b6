/*
 * Receives goods against a purchase order, previews the till price of a basket taken from an
 * accepted quote, and issues, replaces, accepts, cancels and reads quotes. Write operations run
 * through ExecuteAsync with a permission, a command id and an event name, and hand an IUnitOfWork
 * to a core method that does the checks and writes inside that transaction. Quote issuing calls
 * ReplacedQuoteAsync first, which checks the version being replaced. It then calls
 * RequireKeepNumberAsync before choosing a number. Accepting a quote creates a draft that carries
 * the quote id, and QuoteCounterPreviewAsync later requires that same link.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Records one receipt and updates the order: it validates against what earlier receipts
    /// already brought in, adds one stock movement per line, reprices products with a cost, stores
    /// the receipt and sets the order to Received or PartiallyReceived.
    /// </summary>
    private async Task<PurchaseReceipt> ReceiveCoreAsync(IUnitOfWork tx, PostPurchaseReceipt request, CancellationToken ct)
    {
        // The named lock is taken before the order and its earlier receipts are read, so the
        // totals used for validation are read while it is held.
        await tx.LockAsync($"purchase:{request.PurchaseOrderId}", ct);
        var order = await tx.PurchaseOrderAsync(request.PurchaseOrderId, true, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        // Any other status passes, so a fully received order still reaches ValidateReceipt, which
        // decides on its lines.
        if (order.Status == "Cancelled") throw new RuleException("PURCHASE_CANCELLED", "Cette commande fournisseur est annulée : elle ne se réceptionne plus. / طلبية الشراء هذه ملغاة: لم يعد استلامها ممكنا.", 409);
        var receipts = await tx.PurchaseReceiptsAsync(order.Id, ct);
        // Sums ReceivedMilli per product over all earlier receipts. Receipts of 3000 and 2000 for
        // one product give 5000.
        var totals = receipts.SelectMany(x=>x.Lines).GroupBy(x=>x.ProductId).ToDictionary(g=>g.Key,g=>g.Sum(x=>x.ReceivedMilli));
        PurchaseRules.ValidateReceipt(request, order, totals);
        var at=_timeProvider.GetUtcNow(); var id=Guid.NewGuid();
        string reference;
        if (string.IsNullOrWhiteSpace(request.Reference))
        {
            // Counting starts after the existing receipts and skips taken references, ignoring
            // case. For order PO-7 with two receipts, where PO-7-R3 already exists, R3 is skipped
            // and PO-7-R4 is used.
            var next = receipts.Count + 1;
            do reference = $"{order.Number}-R{next++}";
            while (receipts.Any(x => string.Equals(x.Reference, reference, StringComparison.OrdinalIgnoreCase)));
        }
        else
        {
            // A typed reference goes through Rules.Text with an 80-character limit. It must then
            // differ, ignoring case, from every earlier receipt of this order.
            reference = Rules.Text(request.Reference, "Référence de réception", 80);
            if (receipts.Any(x => string.Equals(x.Reference, reference, StringComparison.OrdinalIgnoreCase)))
                throw new RuleException("DUPLICATE_RECEIPT_REFERENCE", $"Le bon de réception « {reference} » existe déjà pour cette commande. Enregistrez ensemble tous les articles livrés sur ce bon, ou indiquez une autre référence. / وصل الاستلام « {reference} » موجود مسبقا لهذه الطلبية. سجّل معا كل المواد المسلّمة في هذا الوصل، أو اكتب مرجعا آخر.", 409);
        }
        var receipt=new PurchaseReceipt(id,order.Id,order.SupplierId,at,reference,[.. request.Lines]);
        var costs = new List<CostChange>();
        // Tax is added to cost only when fiscal data is ready and the regime in force on the
        // receipt's cash day is a no-VAT one. If no regime is found, null is passed to NoVat.
        var noVat = await tx.FiscalReadyAsync(ct)
            && FiscalRules.NoVat(FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), CashDayRules.Day(at))?.Regime);
        // Lines are handled in ascending product id, the same order ReceiptStateAsync uses, and
        // each product is read with locked set.
        foreach (var line in receipt.Lines.OrderBy(x=>x.ProductId))
        {
            var product=await tx.ProductAsync(line.ProductId,true,ct)??throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
            // The balance is read before the movement is added, because the weighted cost needs
            // the quantity on hand without this receipt.
            var stockBefore = (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli;
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(),product.Id,receipt.Id,"PurchaseReceipt",line.ReceivedMilli,at,null),ct);
            // A line with zero cost still moves stock but leaves the product cost alone and adds
            // no CostChange.
            if (line.UnitCostMinor > 0)
            {
                // Sous un régime sans TVA, la TVA de la commande n’est pas déductible :
                // elle s’ajoute au coût unitaire.
                var tax = order.Lines.FirstOrDefault(x => x.ProductId == line.ProductId)?.TaxBps ?? 0;
                // Worked example: a cost of 10000 with TaxBps 1900 gives 10000 × 11900 / 10000 =
                // 11900, rounded by Rules.Round.
                var unit = noVat && tax > 0
                    ? Rules.Round((decimal)line.UnitCostMinor * (10000 + tax) / 10000m)
                    : line.UnitCostMinor;
                // With the "Last" method the new unit cost replaces the old one. Otherwise
                // WeightedCost combines the stock before and the current cost with the received
                // quantity and the unit cost.
                var priced = (await tx.StockSettingsAsync(ct)).CostMethod == "Last" ? unit
                    : StockSettingsRules.WeightedCost(stockBefore, product.CostMinor, line.ReceivedMilli, unit);
                // The change is logged even when the cost stays the same. The product is written,
                // with its version check, only when the cost actually differs.
                costs.Add(new CostChange(product.Id, product.CostMinor, priced));
                if (product.CostMinor != priced) await tx.UpdateProductAsync(product with { CostMinor = priced }, product.Version, ct);
            }
        }
        // Costs stays unset on the receipt when no line carried a cost.
        if (costs.Count > 0) receipt = receipt with { Costs = costs };
        await tx.AddPurchaseReceiptAsync(receipt,ct);
        // A fault hook placed after the stock, cost and receipt writes and before the order status
        // update.
        _faults.Hit("after-purchase-stock");
        // Copies the earlier totals and adds this receipt's lines to them. The order counts as
        // full only when every order line is received exactly as ordered: 3000 plus 2000 against
        // 5000 ordered gives Received, anything else gives PartiallyReceived.
        var received = totals.ToDictionary(x => x.Key, x => x.Value);
        foreach (var line in receipt.Lines) received[line.ProductId] = received.GetValueOrDefault(line.ProductId) + line.ReceivedMilli;
        var full = order.Lines.All(l => received.GetValueOrDefault(l.ProductId) == l.OrderedMilli);
        // A versioned update: it is checked against the version read under lock, and the version
        // is raised by one.
        await tx.UpdatePurchaseOrderAsync(order with { Status=full?"Received":"PartiallyReceived", Version=order.Version+1},order.Version,ct);
        return receipt;
    }
    /// <summary>
    /// Read-only preview for a quote being cashed at the till. It prices the open draft with the
    /// tax frozen on the quote and works out the cash stamp duty, without writing anything.
    /// </summary>
    public async Task<QuoteCounterPreview> QuoteCounterPreviewAsync(Scope scope, QuoteCounterPreviewRequest request, CancellationToken ct = default)
    {
        scope.Demand(Permission.PosSell);
        await using var tx=await _dataStore.BeginReadAsync(scope,ct);
        var draft=await tx.DraftAsync(request.DraftId,false,ct)??throw new RuleException("NOT_FOUND","Panier introuvable. / السلة غير موجودة.",404);
        if(draft.Status!="Draft") throw new RuleException("DRAFT_CLOSED","Ce panier a déjà été validé. / تم تأكيد هذه السلة مسبقا.",409);
        // The caller's version must match, so the preview reflects the basket the caller is
        // looking at.
        if(draft.Version!=request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT","Le panier a changé. / تغيرت السلة.",409);
        // The draft must be the one created when this quote was accepted, since AcceptQuoteAsync
        // stores the quote id on it.
        if(draft.QuoteId!=request.QuoteId) throw new RuleException("QUOTE_DRAFT_MISMATCH","Le panier ne correspond pas au devis accepté. / السلة لا تطابق عرض السعر المقبول.",409);
        var quote=await tx.QuoteAsync(request.QuoteId,false,ct)??throw new RuleException("QUOTE_NOT_FOUND","Devis introuvable. / عرض السعر غير موجود.",404);
        QuoteRules.RequireLinkedDraft(quote,draft);
        var products=new Dictionary<Guid,Product>();
        foreach(var id in draft.Lines.Select(l=>l.ProductId).Distinct().Order())
            products[id]=await tx.ProductAsync(id,false,ct)??throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
        // TVA figée sur le devis, pas les fiches courantes : un changement du taux
        // depuis l’émission doit être sans effet sur l’encaissement.
        products=QuoteRules.FrozenProducts(quote,products);
        // Each product takes TaxBps, TaxCode and TaxRef from its quote line, replacing the values
        // on the current product record.
        products=products.ToDictionary(p=>p.Key,p=>{
            var line=quote.Lines.First(l=>l.ProductId==p.Key);
            return p.Value with{TaxBps=line.TaxBps,TaxCode=line.TaxCode,TaxRef=line.TaxRef};});
        var fiscal=await FiscalContextAsync(tx,_timeProvider.GetUtcNow(),draft.CustomerId,ct);
        // Tax-included pricing follows the quote's pricing mode, which is "ht" when none is
        // stored. Whether the quote has stored rates is also passed to the pricer.
        var (lines,totals)=Rules.Price(draft,products,0,0,true,NoReg,PosPricing.Included(quote.PricingMode??"ht"),
            quote.Totals.Rates!=null,fiscal);
        RequireNoVat(fiscal,lines);
        await CheckFrozenCeilingsAsync(tx,lines,ct);
        var policy=await StampPolicyAsync(tx,ct);
        // Même droit de timbre que depuis le panier du caissier, pour une vente en espèces.
        var stamp=totals.TotalMinor>0
            && StampApplies(policy,new Sale(Guid.Empty,draft.Id,"",default,null,"Posted",lines,totals),"Cash")
                ? StampDutyRules.Compute(totals.TotalMinor,fiscal.Stamp) : 0;
        // The draft version is returned so the caller can send it back as the expected version.
        return new(new(lines,totals,stamp,fiscal.Regime,fiscal.FranchiseNote),quote.PricingMode??"ht",quote.Id,draft.Version);
    }
    /// Un remplacement ne garde un numéro que si le responsable le dit, avec un motif noté.
    private static async Task<string?> RequireKeepNumberAsync(IUnitOfWork tx, Scope scope, Quote old, NewQuote request, CancellationToken ct)
    {
        // The checks run in a fixed order: feature switch, manager role, reason, typed number,
        // year, then proforma. The first one that fails decides the error. The cleaned reason is
        // returned.
        if (!(await tx.DocumentNumberingAsync(ct)).ReleaseNumbers) throw new RuleException("NUMBER_RELEASE_OFF", "Reprendre le numéro d’un devis est désactivé. Le responsable peut l’activer dans Réglages › Numérotation des documents. / استرجاع رقم عرض السعر معطل. يمكن للمسؤول تفعيله في الإعدادات › ترقيم الوثائق.", 409);
        if (scope.Role != Role.Manager) throw new RuleException("FORBIDDEN", "Reprendre le numéro d’un devis est réservé au responsable. / استرجاع رقم عرض السعر مخصص للمسؤول.", 403) { Details = new { Required = "Manager" } };
        // A null reason becomes empty and fails the length check. "  ok  " trims to two characters
        // and is refused.
        var reason = (request.KeepNumberReason ?? "").Trim();
        if (reason.Length < 5) throw new RuleException("NUMBER_RELEASE_REASON", "Indiquez le motif (5 caractères au moins) : il est gardé au journal. / أدخل السبب (5 أحرف على الأقل): يُحفظ في السجل.", 422);
        reason = Rules.Text(reason, "Motif", 240);
        // Un numéro tapé contredirait le numéro repris : refus explicite.
        if (!string.IsNullOrWhiteSpace(request.Issue?.Number)) throw new RuleException("NUMBER_RELEASE_MANUAL", $"Cette version reprend le numéro {old.Number} : ne tapez pas d’autre numéro. / تسترجع هذه النسخة الرقم {old.Number}: لا تكتب رقما آخر.", 422);
        // Seul un devis de l’année en cours garde son numéro : on ne rouvre pas une
        // année close. Date tapée ⇒ refus : elle suivrait le numéro repris.
        if (request.Issue?.Date != null || AlgYear(old.IssuedAt) != AlgYear(DateTimeOffset.UtcNow)) throw new RuleException("NUMBER_RELEASE_YEAR", $"Le devis {old.Number} est d’une autre année, ou une date a été tapée : son numéro ne peut pas être repris. Émettez cette version avec un nouveau numéro. / عرض السعر {old.Number} من سنة أخرى، أو كُتب تاريخ: لا يمكن استرجاع رقمه. أصدر هذه النسخة برقم جديد.", 409);
        // Avant l’activation des documents fiscaux il ne peut pas y avoir de
        // proforma : on ne la cherche qu’ensuite.
        if (await tx.FiscalDocsReadyAsync(ct) && await tx.ProformaAsync(old.Id, ct) != null)
            throw new RuleException("NUMBER_RELEASE_PROFORMA", $"Une facture proforma a été faite sur le devis {old.Number} : il garde son numéro. Émettez cette version avec un nouveau numéro. / أُنشئت فاتورة شكلية على عرض السعر {old.Number}: يحتفظ برقمه. أصدر هذه النسخة برقم جديد.", 409);
        return reason;
    }
    /// Charge et vérifie la version remplacée en écriture. Sa version est celle sur
    /// laquelle le guichetier travaille : un autre devis émis entre-temps ⇒ conflit.
    private static async Task<Quote?> ReplacedQuoteAsync(
        IUnitOfWork tx, Scope scope, NewQuote request, Customer customer, CancellationToken ct)
    {
        // Without ReplacesQuoteId this is a plain new quote, and none of the replacement or
        // keep-number checks run.
        if (request.ReplacesQuoteId is not { } replacedId) return null;
        // A quote cannot name itself as the one it replaces.
        if (replacedId == request.Id)
            throw new RuleException("INVALID_ID", "Devis invalide. / عرض سعر غير صالح.", 422);
        var old = await tx.QuoteAsync(replacedId, true, ct)
            ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
        // Only an Issued quote can be replaced. Cancelled gets its own message, and every other
        // status gets the "already transformed" one.
        if (old.Status != "Issued")
            throw new RuleException("QUOTE_REPLACE_CLOSED", old.Status == "Cancelled"
                ? $"Le devis {old.Number} est déjà annulé : cette nouvelle version ne peut plus le remplacer. Supprimez ce brouillon, ou dupliquez-le pour faire un devis indépendant. / عرض السعر {old.Number} ملغى من قبل: لا يمكن لهذه النسخة الجديدة أن تعوضه. احذف هذه المسودة، أو انسخها لإنشاء عرض سعر مستقل."
                : $"Le devis {old.Number} est déjà transformé (commande, facture ou caisse) : il ne se modifie plus. Faites les changements sur la commande, ou un avoir sur la facture. / عرض السعر {old.Number} حُوّل من قبل (طلبية أو فاتورة أو صندوق): لم يعد يعدل. أجر التغييرات على الطلبية، أو إشعارا دائنا على الفاتورة.", 409);
        // A missing version is a 400 and a different version is a 409, so a stale screen cannot
        // replace a newer quote.
        if (request.ReplacesVersion is not { } version)
            throw new RuleException("QUOTE_REPLACE_VERSION", $"Version du devis {old.Number} manquante : rechargez la page, rouvrez le devis puis « Modifier le devis ». / نسخة عرض السعر {old.Number} ناقصة: أعد تحميل الصفحة، افتح عرض السعر ثم « تعديل عرض السعر ».", 400);
        if (version != old.Version)
            throw new RuleException("VERSION_CONFLICT", "Le devis a changé. / تغير عرض السعر.", 409);
        // Keep-number rules are checked here too, before the customer check. The returned reason
        // is not used at this point.
        if (request.KeepNumber == true) await RequireKeepNumberAsync(tx, scope, old, request, ct);
        if (old.CustomerId != customer.Id)
            throw new RuleException("QUOTE_REPLACE_CUSTOMER", $"La nouvelle version du devis {old.Number} doit garder le même client. Pour un autre client, faites un nouveau devis. / يجب أن تحتفظ النسخة الجديدة من عرض السعر {old.Number} بنفس الزبون. لزبون آخر، أنشئ عرض سعر جديدا.", 409);
        return old;
    }
    /// <summary>
    /// Runs the quote core in ExecuteAsync under QuotesWrite with the command id and the
    /// "quote.created" event, returning the quote and its id.
    /// </summary>
    public Task<Quote> CreateQuoteAsync(Scope scope, Guid commandId, NewQuote request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.QuotesWrite, commandId, "quote.created", request, async tx =>
        {
            var q = await CreateQuoteCoreAsync(tx, scope, request, ct);
            return (q, q.Id);
        }, ct);
    /// <summary>
    /// Issues a quote: the basket is priced like a till basket for the customer's fiscal context, then
    /// numbered. A replacement (ReplacesQuoteId) closes the previous version in the same transaction and,
    /// when the manager asks, keeps its number. <paramref name="authorizedPrevious"/>: the replaced version,
    /// already checked by the caller in its own transaction.
    /// </summary>
    private async Task<Quote> CreateQuoteCoreAsync(IUnitOfWork tx, Scope scope, NewQuote request, CancellationToken ct,
        Quote? authorizedPrevious = null)
    {
        var customer = await tx.CustomerAsync(request.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        // A caller that already checked the replaced version passes it in, and ReplacedQuoteAsync
        // is then skipped.
        var replaced = authorizedPrevious ?? await ReplacedQuoteAsync(tx, scope, request, customer, ct);
        if (request.Lines is not { Count: > 0 })
            throw new RuleException("EMPTY_QUOTE", "Le devis ne contient aucun article. / عرض السعر لا يحتوي على أي مادة.", 422);
        var products = new Dictionary<Guid, Product>();
        // Each distinct product is loaded once, without a lock. A missing one reports its id in
        // Details.
        foreach (var id in request.Lines.Select(l => l.ProductId).Distinct())
            products[id] = await tx.ProductAsync(id, false, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404) { Details = new { ProductIds = new[] { id } } };
        // The same instant sets the fiscal context, the default issue date and NumberFreedAt.
        var now = _timeProvider.GetUtcNow();
        var fiscal = await FiscalContextAsync(tx, now, customer.Id, ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        // A throwaway draft, only so the quote is priced the same way as a basket at the till.
        var draft = new Draft(Guid.NewGuid(), 1, "Draft", customer.Name, request.Lines, customer.Id);
        // Tax is treated as included when the effective pricing shows final prices.
        var (lines, totals) = Rules.Price(draft, products, 0, taxIncluded: pricing.FinalPrice, fiscal: fiscal);
        RequireNoVat(fiscal, lines);
        await CheckFrozenCeilingsAsync(tx, lines, ct);
        // The number is taken after the content checks, so a refused quote uses none.
        var issuedAt = request.Issue?.Date ?? now;
        // keepNote is non-null only for a replacement with KeepNumber set. In that case the old
        // number is reused and no new one is drawn for issuedAt.
        var keepNote = replaced is not null && request.KeepNumber == true ? await RequireKeepNumberAsync(tx, scope, replaced, request, ct) : null;
        var number = keepNote is not null ? replaced!.Number : await QuoteNumberAsync(tx, issuedAt, ct);
        // NumberRevision is 0 for a fresh number. When a number is kept it is the old revision
        // plus one, so revision 1 becomes 2.
        var quote = new Quote(request.Id, number, 1, "Issued", customer.Id, customer.Name, issuedAt, request.ValidUntil,
            request.Lines, lines, new QuoteTotals(totals.NetMinor, totals.TaxMinor, totals.TotalMinor, totals.Rates),
            PricingMode: pricing.Mode, FiscalRegime: fiscal.Regime, PaymentMode: request.PaymentMode,
            ReplacesId: replaced?.Id, ReplacesNumber: replaced?.Number,
            NumberRevision: keepNote is null ? 0 : replaced!.NumberRevision + 1);
        // The new quote is added before the old one is marked Replaced, in the same transaction; the
        // versioned update fails if the old quote changed meanwhile.
        await tx.AddQuoteAsync(quote, ct);
        // The number-freed fields are set only when the number was kept. Otherwise the replaced
        // quote keeps its previous values.
        if (replaced is not null)
            await tx.UpdateQuoteAsync(replaced with
            {
                Status = "Replaced", Version = replaced.Version + 1, ReplacedById = quote.Id, ReplacedByNumber = quote.Number,
                NumberFreedAt = keepNote is null ? replaced.NumberFreedAt : now, NumberFreedBy = keepNote is null ? replaced.NumberFreedBy : scope.UserId,
                NumberFreedReason = keepNote ?? replaced.NumberFreedReason,
            }, replaced.Version, ct);
        // A fault hook placed after the new quote and the replacement update are written.
        _faults.Hit("after-quote-create");
        return quote;
    }
    /// <summary>
    /// Accepting copies the quote's basket lines and customer into a new draft that carries the
    /// quote id, then marks the quote Accepted with that draft's id.
    /// </summary>
    public Task<Draft> AcceptQuoteAsync(Scope scope, Guid commandId, AcceptQuote request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.QuotesWrite, commandId, "quote.accepted", request, async tx =>
        {
            var quote = await tx.QuoteAsync(request.QuoteId, true, ct) ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
            QuoteRules.RequireIssued(quote, request.ExpectedVersion);
            // Validity is checked against the current time, after the status and version checks.
            QuoteRules.RequireValid(quote.ValidUntil, _timeProvider.GetUtcNow());
            var draft = new Draft(Guid.NewGuid(), 1, "Draft", quote.CustomerName, quote.BasketLines, quote.CustomerId, quote.Id);
            await tx.SaveDraftAsync(draft, ct);
            await tx.UpdateQuoteAsync(quote with { Status="Accepted", Version=quote.Version+1, DraftId=draft.Id }, quote.Version, ct);
            _faults.Hit("after-quote-accepted");
            return (draft, draft.Id);
        }, ct);
    /// <summary>
    /// The reason is checked before the quote is loaded, so a bad reason fails even when the id is
    /// unknown. The cancelled quote keeps that reason.
    /// </summary>
    public Task<Quote> CancelQuoteAsync(Scope scope, Guid commandId, CancelQuote request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.QuotesWrite, commandId, "quote.cancelled", request, async tx =>
        {
            var reason = Rules.Text(request.Reason, "Motif", 240);
            var quote = await tx.QuoteAsync(request.QuoteId, true, ct) ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
            QuoteRules.RequireIssued(quote, request.ExpectedVersion);
            var changed = quote with { Status="Cancelled", Version=quote.Version+1, CancellationReason=reason };
            await tx.UpdateQuoteAsync(changed, quote.Version, ct);
            return (changed, changed.Id);
        }, ct);
    /// <summary>
    /// Reading needs ReportsRead, not QuotesWrite. The quote is loaded without a lock.
    /// </summary>
    public async Task<Quote> QuoteAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReportsRead);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.QuoteAsync(id, false, ct) ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
    }
    /// <summary>
    /// Lists quotes under ReportsRead, exactly as the store returns them.
    /// </summary>
    public async Task<IReadOnlyList<Quote>> QuotesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReportsRead);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.QuotesAsync(ct);
    }
}
