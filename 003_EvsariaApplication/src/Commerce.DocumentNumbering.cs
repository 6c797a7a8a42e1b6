/*
 * Supports document numbering and corrections in Commerce. Correction checks reprice the original
 * lines and refuse to continue if the pricing mode or a tax rate has changed. Issue dates are
 * checked under a shared clock lock. Notices about missing or malformed identifiers are built once
 * a document is created. Numbers are allocated per kind, with collision checks for some kinds, and
 * the numbering settings can be viewed and changed. Free payments move from a corrected invoice to
 * its replacement, and stamp duties are gathered across linked documents. Every helper works
 * inside the IUnitOfWork its caller passes, so its locks, reads and writes share one transaction.
 */
using System.Security.Cryptography;
using System.Threading;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Writes nothing; it only validates or throws. It rebuilds a basket from the source lines,
    /// using each product's current version but the line's original PriceMinor. It then prices that
    /// basket as a throwaway Draft for the same customer. The correction is refused if the current
    /// document mode differs from the requested one, or if any source line loses its product and
    /// tax pair after repricing.
    /// </summary>
    private async Task RequireCorrectionContextAsync(IUnitOfWork tx,
        IReadOnlyList<SaleLine> source, string mode, Guid customer, CancellationToken ct, bool forUpdate = true)
    {
        // A null mode counts as "ht", so a caller that gives no mode is compared as if it asked
        // for that mode.
        var requestedMode = mode ?? "ht";
        var currentPricing = await DocPricingAsync(tx, ct);
        if (requestedMode != DocMode(currentPricing)) throw CorrectionPath(
            "Le mode HT/TTC a changé depuis l’original. Sa recomposition automatique n’est pas encore disponible. Aucun changement n’a été enregistré.",
            "تغير نمط السعر منذ الأصل. إعادة تركيبها الآلية غير متاحة بعد. لم يسجل أي تغيير.");
        var basket = new List<BasketLine>();
        foreach (var line in source)
        {
            // A product that no longer exists stops the whole check with a 404 before any pricing
            // happens.
            var product = await tx.ProductAsync(line.ProductId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            basket.Add(new BasketLine(product.Id, line.QuantityMilli, product.Version,
                null, 0, null, 0, line.PriceMinor));
        }
        var buyer = await tx.CustomerAsync(customer, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        // The Draft gets a new Guid on each call and is only used to obtain priced lines.
        // forUpdate is passed through unchanged to the pricing step.
        var priced = await OrderPriceAsync(tx, new Draft(
            Guid.NewGuid(), 1, "Draft", buyer.Name, basket, customer, null, 0, 0L, null, 0), forUpdate, ct);
        // For example, take a source line for product A at 1900 bps. If every repriced line for A
        // now carries 900 bps, no pair matches and the tax-change error is thrown. A match on any
        // priced line with the same product and rate is enough.
        if (source.Any(line => !priced.Lines.Any(p => p.ProductId == line.ProductId && p.TaxBps == line.TaxBps)))
            throw CorrectionPath(
                "La TVA a changé depuis l’original. Sa recomposition automatique n’est pas encore disponible. Aucun changement n’a été enregistré.",
                "تغير الرسم منذ الأصل. إعادة تركيبها الآلية غير متاحة بعد. لم يسجل أي تغيير.");
    }

    /// <summary>
    /// The lock is taken before any check, so every issuer and the archive import that share this
    /// key run their date checks one after another within their transactions.
    /// </summary>
    private static async Task RequireIssueClockAsync(IUnitOfWork tx, DateTimeOffset at,
        DocumentIssue issue, CancellationToken ct)
    {
        // Une date future bloquée à la création pouvait être atteinte par correction :
        // chaque émission crée donc un petit point d'horloge partagé avec l'import des archives.
        await tx.LockAsync("documents:historical-clock:v1", ct);
        // An issue given without details (recaps, invoices of an order) is a current entry.
        issue ??= new DocumentIssue();
        // Tout point d'horloge est réservé et serialise l'écriture : un acte de l'ancienne
        // horloge ne peut passer après une date antérieure à elle que l'instance aurait
        // considérée possible.
        if (issue.History)
        {
            // Historical issues only: the registration date must pass AcceptsNotAfter against the
            // issue instant, and the performed date must pass it against the registration date.
            if (issue.RegisteredAt is { } registration
                && !BusinessClock.AcceptsNotAfter(registration, at))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
            if (issue.PerformedAt is { } performed
                && !BusinessClock.AcceptsNotAfter(performed, issue.RegisteredAt))
                throw new RuleException("TIME_GO_BACK",
                    "La date d’opération ne peut dépasser l’enregistrement ou remonter sous une opération déjà réservée ou horodatée. / لا يمكن لتاريخ العملية أن يتجاوز القيد أو ينخفض تحت عملية محجوزة أو مؤرخة.");
            // The book from the request decides which fiscal pages are compared and whether barred
            // journal pages also count.
            var book = new HistoricalBook(issue.Book);
            if (await tx.HistoricalPageIssuedAfterAsync(book.Fiscal, at, ct))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
            if (book.Restrictive && await tx.BarredPageIssuedAfterAsync(at, ct))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’émission ne peut dépasser ou remonter sous une opération journal déjà réservée ou horodatée. / لا يمكن لتاريخ الإصدار أن يتجاوز أو ينخفض تحت عملية يومية محجوزة أو مؤرخة.");
        }
        else
        {
            // Current entries: the performed date, normalized, or the issue instant when none is
            // given, may run at most MaxFutureSkew past the issue instant. A performed date equal
            // to the issue instant always passes.
            var performedAt = issue.PerformedAt is { } dated ? BusinessClock.Normalize(dated) : at;
            if (performedAt > at + BusinessClock.MaxFutureSkew)
                throw new RuleException("TIME_TOO_FAR",
                    "Saisie archivée : la date mentionnée est trop tardive. Opérations courantes : aujourd’hui.", 422);
        }
        // These page checks run for every issue, historical or current, after the branch-specific
        // checks above.
        var pageBook = new HistoricalBook(issue.Book);
        if (await tx.HistoricalPageIssuedAfterAsync(pageBook.Fiscal, at, ct))
            throw new RuleException("TIME_GO_BACK",
                "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
        if (pageBook.Restrictive && await tx.BarredPageIssuedAfterAsync(at, ct))
            throw new RuleException("TIME_GO_BACK",
                "Une date d’émission ne peut dépasser ou remonter sous une opération journal déjà réservée ou horodatée. / لا يمكن لتاريخ الإصدار أن يتجاوز أو ينخفض تحت عملية يومية محجوزة أو مؤرخة.");
    }

    /// <summary>
    /// A read-only query guarded by ManageCatalog that returns the stored correction links for one
    /// document.
    /// </summary>
    public async Task<IReadOnlyList<DocumentCorrectionLink>> DocumentCorrectionsAsync(Scope scope,
        Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.DocumentCorrectionsAsync(id, ct);
    }

    /// <summary>
    /// True only for these six exact labels. The match is case-sensitive, so "nif" returns false.
    /// </summary>
    private static bool IdentifierMention(string label) =>
        label is "NIF" or "NIS" or "RC" or "NIN" or "AI" or "RIB";

    /// <summary>
    /// Returns an empty list when notices are off, when the action does not create a document, or
    /// when no party is found. Otherwise the company, the customer and the suppliers each add at
    /// most two bilingual notes: one for missing identifiers and one for badly formatted ones.
    /// </summary>
    private async Task<List<string>> DocumentIdentifierNoticesAsync(IUnitOfWork tx, string action, object result, CancellationToken ct)
    {
        if (Notices.Value is null || !CreatedDocument(action)) return [];
        (bool Found, Guid? CustomerId, Guid? SupplierId) party = await DocumentPartyAsync(tx, result, ct);
        if (!party.Found) return [];
        var notes = new List<string>();
        void note(string who, string whoAr, IReadOnlyCollection<string> missing, IReadOnlyCollection<string> formats)
        {
            if (missing.Count > 0)
            {
                // Names are sorted ignoring case. The French list is joined with ", " and the
                // Arabic list with the Arabic comma.
                var list = string.Join(", ", missing.Order(StringComparer.OrdinalIgnoreCase));
                var listAr = string.Join("، ", missing.Order(StringComparer.OrdinalIgnoreCase));
                notes.Add($"Préavis: identifiants manquants: {who} ({list}). / إشعار: معرّفات ناقصة: {whoAr} ({listAr}).");
            }
            if (formats.Count > 0)
            {
                var list = string.Join(", ", formats.Order(StringComparer.OrdinalIgnoreCase));
                var listAr = string.Join("، ", formats.Order(StringComparer.OrdinalIgnoreCase));
                notes.Add($"Préavis: format d’identifiant à contrôler: {who} ({list}). / إشعار: تحقق من صيغة المعرّف: {whoAr} ({listAr}).");
            }
        }
        if (await tx.CompanyReadyAsync(ct))
        {
            var company = await tx.CompanyAsync(ct);
            var missing = MentionRules.SellerMissing(company);
            // A bank name with a blank RIB adds "RIB" to the company's missing list. A company
            // with neither gets no RIB note.
            if (!string.IsNullOrWhiteSpace(company.BankName) && string.IsNullOrWhiteSpace(company.Rib)) missing.Add("RIB");
            note("Entreprise", "المؤسسة", missing, IdFormats.Problems(company.Rc, company.Nif, company.Nis,
                company.Ai, null, company.Rib));
        }
        if (party.CustomerId is { } customerId)
        {
            var customer = await tx.CustomerAsync(customerId, ct);
            // Walk-in customers get no notes. A customer without details still gets the missing
            // check, but its format list is empty.
            if (customer is not null && !WalkInRules.Is(customer))
            {
                var details = customer.Details;
                note("Client", "الزبون", MentionRules.CustomerMissing(details),
                    details is null ? [] : IdFormats.Problems(
                        details.RegistrationNumber, details.TaxId, details.StatisticalId,
                        details.ArticleId, details.Nin, details.Rib));
            }
        }
        // A reorder result can span several suppliers, so their distinct ids are checked. Other
        // results check at most the one supplier of the party.
        var supplierIds = result switch
        {
            ReorderOrdersResult d => d.Orders.Select(x => x.SupplierId).Distinct(),
            _ when party.SupplierId is { } one => [one],
            _ => Enumerable.Empty<Guid>()
        };
        var supplierMissing = new HashSet<string>();
        var supplierFormats = new HashSet<string>();
        foreach (var id in supplierIds)
        {
            var supplier = await tx.SupplierAsync(id, false, ct);
            if (supplier is null) continue;
            // A supplier without details is checked through a placeholder that carries only its
            // TaxId.
            var details = supplier.Details ?? new PartnerDetails(null, null, null, null,
                null, supplier.TaxId, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null);
            // Forcing Kind to "Societe" applies the company-customer mention rules to every
            // supplier.
            var mention = MentionRules.CustomerMissing(details with { Kind = "Societe" });
            // Set unions merge the findings of all suppliers, so a shared missing identifier
            // appears once in a single supplier note.
            supplierMissing.UnionWith(mention);
            supplierFormats.UnionWith(IdFormats.Problems(details.RegistrationNumber,
                details.TaxId, details.StatisticalId, details.ArticleId, details.Nin, details.Rib));
        }
        // Empty sets add nothing, so with no suppliers this call adds no note.
        note("Fournisseur", "المورد", supplierMissing, supplierFormats);
        return notes;
    }

    /// <summary>
    /// Suffix tests are ordinal and case-sensitive. The exact action names listed at the end count
    /// as creations even without a matching suffix.
    /// </summary>
    private static bool CreatedDocument(string action) =>
        action.EndsWith(".created", StringComparison.Ordinal)
        || action.EndsWith(".posted", StringComparison.Ordinal)
        || action.EndsWith(".ordered", StringComparison.Ordinal)
        || action.EndsWith(".received", StringComparison.Ordinal)
        || action.EndsWith(".invoiced", StringComparison.Ordinal)
        || action.EndsWith(".delivered", StringComparison.Ordinal)
        || action.EndsWith(".from-quote", StringComparison.Ordinal)
        || action.EndsWith(".deliver-remaining", StringComparison.Ordinal)
        || action is "quote.proforma" or "purchase.received-lots"
            or "purchase-request.ordered-from-quotes" or "pos.return.bo"
            or "sales.document.corrected" or "sales.chain.corrected";


    /// <summary>
    /// DV and CC hold a per-kind lock and skip numbers already used by quotes or customer orders. F
    /// and AC keep drawing until ClaimFiscalNumberAsync accepts a number. Each of these four kinds
    /// tries at most 1000 candidates before answering with a 409. Any other kind takes a single
    /// draw with no uniqueness check. The legacy generator is called only when no configured number
    /// comes back.
    /// </summary>
    private static async Task<string> NumberAsync(IUnitOfWork tx, string kind, DateTimeOffset at,
        Func<Task<string>> legacy, CancellationToken ct)
    {
        if (kind is "DV" or "CC")
        {
            await tx.LockAsync("commercial-number:" + kind, ct);
            // The used set is read while the lock is held and compares ignoring case, so "dv-7"
            // and "DV-7" collide.
            var used = (kind == "DV" ? (await tx.QuotesAsync(ct)).Select(x => x.Number) : (await tx.CustomerOrdersAsync(ct)).Select(x => x.Number)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < 1000; i++)
            {
                var generated = await tx.NextConfiguredNumberAsync(kind, AlgYear(at), ct)
                    ?? await legacy();
                if (!used.Contains(generated)) return generated;
            }
            throw new RuleException("NUMBERING_EXHAUSTED", "Réglez le prochain numéro du document. / اضبط الرقم الموالي للوثيقة.", 409);
        }
        if (kind is "F" or "AC")
        {
            for (var i = 0; i < 1000; i++)
            {
                var number = await tx.NextConfiguredNumberAsync(kind, AlgYear(at), ct)
                    ?? await legacy();
                if (await tx.ClaimFiscalNumberAsync(kind, number, ct)) return number;
            }
            throw new RuleException("NUMBERING_EXHAUSTED", DocumentNumbers.Label(kind) + " : aucun numéro libre. Changez le préfixe " +
                "ou le prochain numéro dans Réglages › Numérotation des documents. / " +
                DocumentNumbers.Label(kind) + ": لا يوجد رقم متاح. غيّر البادئة أو الرقم الموالي في الإعدادات › ترقيم الوثائق.", 409);
        }
        // All other kinds return the first number produced, configured or legacy.
        return await tx.NextConfiguredNumberAsync(kind, AlgYear(at), ct)
            ?? await legacy();
    }

    /// <summary>L'année de l'algérien : les 23:30 UTC en sont le prochain jour, d'où le calcul au fuseau fixe (OPS-DATE).</summary>
    internal static int AlgYear(DateTimeOffset at) => CashDayRules.Day(at).Year;

    /// <summary>
    /// The legacy fallback formats the kind with the AlgYear of the issue instant and the next
    /// customer document counter for that year.
    /// </summary>
    private static Task<string> CustomerNumberAsync(IUnitOfWork tx, string kind, DateTimeOffset at, CancellationToken ct) =>
        NumberAsync(tx, kind, at, async () => DocumentNumbers.Format(kind, AlgYear(at),
            await tx.NextCustomerDocumentNumberAsync(kind, AlgYear(at), ct)), ct);

    /// <summary>
    /// The year comes from the current UTC time through AlgYear. Freed numbers are listed only for
    /// the Manager role.
    /// </summary>
    public async Task<DocumentNumberingView> DocumentNumberingAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await ViewAsync(tx, AlgYear(_timeProvider.GetUtcNow()), ct, scope.Role == Role.Manager);
    }

    /// <summary>
    /// For each kind it reads a yearly counter and a historical counter (year 0); both are 1 while
    /// numbering is not installed. The preview uses the historical counter when the format's period
    /// is 0 and the yearly counter otherwise. For example, with period 0 and a historical next of
    /// 42, the preview is Format(format, year, 42).
    /// </summary>
    private static async Task<DocumentNumberingView> ViewAsync(IUnitOfWork tx, int year, CancellationToken ct, bool manager = true)
    {
        var installed = await tx.NumberingReadyAsync(ct);
        var settings = await tx.DocumentNumberingAsync(ct);
        var kinds = new List<NumberingKindView>();
        foreach (var (kind, label, group) in DocumentNumbers.Kinds)
        {
            var format = DocumentNumbers.For(settings, kind);
            var yearly = installed ? await tx.NumberingNextAsync(kind, year, year, ct) : 1L;
            var historical = installed ? await tx.NumberingNextAsync(kind, 0, year, ct) : 1L;
            var period = DocumentNumbers.Period(format, year) == 0 ? historical : yearly;
            kinds.Add(new NumberingKindView(kind, label, group, format, DocumentNumbers.Default(kind), yearly, historical, DocumentNumbers.Format(format, year, period)));
        }
        return new DocumentNumberingView(installed, settings.Version, year, kinds, settings.UpdatedAt, settings.ReleaseNumbers,
            manager ? await tx.FreedNumbersAsync(ct) : Array.Empty<FreedNumber>());
    }

    /// <summary>
    /// Runs as a command under ManageSettings, keyed by commandId and recorded as
    /// "numbering.changed". The saving itself happens in SaveNumberingAsync.
    /// </summary>
    public Task<DocumentNumberingView> ChangeDocumentNumberingAsync(Scope scope, Guid commandId,
        ChangeDocumentNumbering request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageSettings, commandId, "numbering.changed", request,
            tx => SaveNumberingAsync(tx, request, scope, ct), ct);

    /// <summary>
    /// Checks the fiscal right first, so a user without it gets 403 before the reason is examined.
    /// </summary>
    private static void RequireSkipRight(Scope scope, ChangeDocumentNumbering request,
        string kind, string what, string whatAr)
    {
        if (!scope.Can(Permission.ManageFiscal))
            throw new RuleException("FORBIDDEN", $"{DocumentNumbers.Label(kind)} : {what} est réservé au droit « Fiscalité ». / {DocumentNumbers.LabelAr(kind)}: {whatAr} مخصص لصلاحية « الجباية ».", 403)
            { Details = new { Needs = "ManageFiscal" } };
        // The reason is trimmed before counting, so "  abcd " has 4 characters and is rejected.
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length < 5)
            throw new RuleException("NUMBER_SKIP_REASON", $"{DocumentNumbers.Label(kind)} : la suite des numéros ne doit pas avoir de trou ; pour {what}, indiquez le motif (5 caractères au moins). / {DocumentNumbers.LabelAr(kind)}: يجب ألا يكون في تسلسل الأرقام فراغ؛ من أجل {whatAr}، أدخل السبب (5 أحرف على الأقل).", 409);
        // A reason that passes is then checked as text labelled "Motif" with a 240 limit.
        Rules.Text(request.Reason, "Motif", 240);
    }

    /// <summary>
    /// Blocks when the document has any payment transfer or is the source of a recorded correction.
    /// </summary>
    private static async Task RequireNoDocumentTransferAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        if ((await tx.DocumentTransfersAsync(id, ct)).Count > 0
            || (await tx.DocumentCorrectionsAsync(id, ct)).Any(c => c.SourceId == id))
            throw new RuleException("DOCUMENT_SETTLEMENT_LINKED",
                "Ce règlement fait partie d’une correction. Modifiez la facture active pour conserver les soldes liés. / هذا التسديد جزء من تصحيح. عدّل الفاتورة السارية للحفاظ على الأرصدة المرتبطة.", 409);
    }

    /// <summary>Les règlements encore libres suivent leur facture corrigée : aucun acompte ne disparaît.</summary>
    private async Task<long> TransferDocumentPaymentAsync(IUnitOfWork tx, Scope scope,
        Sale source, Sale target, CancellationToken ct)
    {
        // Moves the smaller of the payments total and the target total. For example, payments of
        // 3000 and 2000 against a target of 4000 move 4000. A non-positive amount returns 0 before
        // any other check or write.
        var payments = await tx.PaymentsAsync(source.Id, ct);
        var amount = Math.Min(payments.Sum(p => p.AmountMinor), target.Totals.TotalMinor);
        if (amount <= 0) return 0;
        if (!await tx.DocumentTransfersReadyAsync(ct)) throw new RuleException("DOCUMENT_TRANSFERS_NOT_INSTALLED",
            "La réaffectation des règlements n’est pas installée. / إعادة تخصيص التسديدات غير مثبتة.", 409);
        if (source.CustomerId != target.CustomerId) throw new RuleException("CORRECTION_CUSTOMER",
            "Conservez le client d’origine pour réaffecter ses règlements. / احتفظ بالزبون الأصلي لإعادة تخصيص تسديداته.", 409);
        var reversals = await tx.CustomerPaymentReversalsAsync(source.Id, ct);
        PaymentReversalRules.ValidateLedger(source, payments, reversals);
        var available = DocumentPaymentRules.Available(payments, reversals);
        // Continues only when the available parts, after reversals, add up exactly to the recorded
        // payments.
        if (available.Sum(x => x.AmountMinor) != payments.Sum(x => x.AmountMinor))
            throw new RuleException("SETTLEMENT_INTEGRITY", "Solde des règlements incohérent. / رصيد التسديدات غير متناسق.", 409);
        // Take selects the available parts that make up the moved amount, and these parts are
        // stored on the transfer record.
        var parts = DocumentPaymentRules.Take(available, amount);
        var transfer = new DocumentPaymentTransfer(Guid.NewGuid(), source.Id, target.Id,
            Guid.NewGuid(), Guid.NewGuid(), amount, parts, _timeProvider.GetUtcNow(), scope.UserId);
        await tx.AddDocumentTransferAsync(transfer, ct);
        // The negative payment on the source and the positive one on the target share the
        // transfer's timestamp, so the two documents' balances change by opposite amounts.
        await tx.AddPaymentAsync(new Payment(transfer.OutPaymentId, source.Id, -amount,
            "CreditTransfer", transfer.At), ct);
        await tx.AddPaymentAsync(new Payment(transfer.InPaymentId, target.Id, amount,
            "CreditTransfer", transfer.At), ct);
        await tx.AuditAsync("document.payment.reallocated", transfer.Id, ct);
        // Marks a named point after the transfer, both payments and the audit entry have been
        // written, just before the amount is returned.
        _faults.Hit("after-document-payment-transfer");
        return amount;
    }

    /// <summary>
    /// Walks transfer links in both directions, breadth first, from the starting document and
    /// collects the stamp duties of every document it reaches, the start included.
    /// </summary>
    private static async Task<IReadOnlyList<StampDuty>> CorrectionStampRowsAsync(IUnitOfWork tx,
        Guid id, CancellationToken ct)
    {
        var seen = new HashSet<Guid>();
        var todo = new Queue<Guid>();
        todo.Enqueue(id);
        var result = new List<StampDuty>();
        while (todo.Count > 0)
        {
            var current = todo.Dequeue();
            // The seen set stops cycles such as A to B to A from looping, and skips ids that were
            // queued twice.
            if (!seen.Add(current)) continue;
            // The count is checked after adding, so HaLinksMax distinct documents are allowed and
            // one more throws.
            if (seen.Count > HaLinksMax) throw new RuleException("SETTLEMENT_INTEGRITY", "Historique de correction trop long. / سجل التصحيح طويل جدا.", 409);
            result.AddRange(await tx.StampDutiesAsync(current, ct));
            foreach (var transfer in await tx.DocumentTransfersAsync(current, ct))
            {
                todo.Enqueue(transfer.SourceId);
                todo.Enqueue(transfer.TargetId);
            }
        }
        return result;
    }
}
