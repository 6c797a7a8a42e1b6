/*
 * Issues a recap invoice that gathers one customer's delivery notes over a date range into a
 * single fiscal sale. GenerateRecapAsync forwards to CreateRecapCoreAsync with no cancellation
 * token, leaving credit checking on and no supplied issue. The core first refuses a missing
 * feature, a reversed period or an unknown or walk-in customer, then locks on the customer and
 * chooses the delivery rows. It prices their lines on one pricing basis, builds the totals,
 * numbers the invoice and checks the fiscal context. It then saves the sale, the recap record
 * linking each delivery, any cash payment and stamp duty, and finally runs the cash ceiling and
 * credit checks.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Makes a récapitulative : groups the delivery notes of one customer
    /// and period into one fiscal invoice, where the BL keeps its lines, its
    /// number and the stock effect of its delivery.</summary>
    public Task<Sale> GenerateRecapAsync(IUnitOfWork tx, Scope scope, CreateRecap request, bool overrideCredit = false) => CreateRecapCoreAsync(
        tx, scope, request, default, overrideCredit);

    /// <summary>
    /// checkCredit and issue are reachable only through this core; the public entry point always
    /// checks credit and passes no issue.
    /// </summary>
    private async Task<Sale> CreateRecapCoreAsync(IUnitOfWork tx, Scope scope, CreateRecap request, CancellationToken ct, bool overrideCredit = false, bool checkCredit = true, DocumentIssue? issue = null)
    {
        // A database without the documents feature refuses rather than failing
        // on the first dataset query.
        if (!await tx.FiscalDocsReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "Facture récapitulative non installée sur cette base : lancer le serveur une fois avec --init-fiscal-documents après sauvegarde. / الفاتورة الإجمالية غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-fiscal-documents بعد النسخ الاحتياطي.", 409);
        // Equal dates pass, so a one-day period is valid.
        if (request.To < request.From)
            throw new RuleException("RECAP_PERIOD", "Période : la date de fin doit suivre la date de début. / الفترة: تاريخ النهاية بعد تاريخ البداية.", 422);
        Rules.Money(request.ReceivedMinor);

        // The lock keyed on the customer id is taken before the customer and its delivery rows are
        // read, and rows are then read with lockOrders set.
        await tx.LockAsync("recap:" + request.CustomerId, ct);
        var customer = await tx.CustomerAsync(request.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        if (WalkInRules.Is(customer))
            throw WalkInRules.RecapRefused();
        var details = customer.Details;
        // The authorization number is kept only when it is non-empty and has a date; a number
        // without a date leaves both values null.
        var authNumber = details?.RecapAuthNumber is { Length: > 0 } n && details.RecapAuthDate is not null ? n : null;
        var authDate = authNumber is null ? (DateOnly?)null : details!.RecapAuthDate;
        await RequireMentionsAsync(tx, customer.Id, ct);
        var rows = await RecapRowsAsync(tx, customer.Id, request.From, request.To, lockOrders: true, ct);
        // An explicit selection must name ordinary deliveries of this customer
        // in this period, and each one without exception : a mixed choice
        // refuses rather than quietly dropping a row.
        var ids = request.DeliveryIds;
        // With explicit ids, rows are taken whatever their eligibility so the checks below can
        // report them; without ids, only eligible rows are taken.
        var selected = ids is { Count: > 0 }
            ? rows.Where(r => ids.Contains(r.Delivery.Id)).ToList()
            : rows.Where(r => r.Candidate.Eligible).ToList();
        // Comparing against distinct ids keeps repeated ids from causing a refusal: ids [A, A, B]
        // give 2, which matches when both rows are found.
        if (request.DeliveryIds is { Count: > 0 } chosen
            && selected.Count != chosen.Distinct().Count())
            throw new RuleException("RECAP_DELIVERY", "Un BL choisi n’est pas un BL de ce client sur la période. / وصل مختار ليس لهذا الزبون في الفترة.", 409);
        // This can only trigger for an explicit selection, since the default path keeps eligible
        // rows only.
        if (selected.Select(r => r.Candidate).FirstOrDefault(c => !c.Eligible) is { } excluded)
            throw new RuleException("RECAP_DELIVERY_EXCLUDED", $"Le BL {excluded.Number} ne peut pas entrer dans la récapitulative : {Bilingue.Fr(excluded.Reason!)}. / لا يمكن إدراج الوصل {excluded.Number} في الفاتورة الإجمالية: {Bilingue.Ar(excluded.Reason!)}.", 409);
        if (selected.Count == 0)
            throw new RuleException("RECAP_EMPTY", "Aucun BL à facturer pour ce client sur cette période. / لا وصولات للفوترة لهذا الزبون في هذه الفترة.", 409);
        // The recap keeps the pricing basis of the orders it sums up : HT or
        // TTC, never both.
        var basisOf = selected.Select(r => r.Order.PricingMode ?? "ht").Distinct().ToArray();
        if (basisOf.Length > 1)
            throw new RuleException("RECAP_MIXED_PRICING", "Ces BL mélangent des commandes en prix HT et en prix TVA comprise : faites une récapitulative pour chaque sorte. / هذه الوصولات تخلط أسعارا خارج الرسم وبالرسم.", 409);
        // After the check above, basisOf holds exactly one entry.
        var (lineTotals, taxSummary) = PriceRecapLines(selected.SelectMany(r => r.Lines), basisOf[0]);

        var net = lineTotals.Sum(l => l.NetMinor);
        var tax = lineTotals.Sum(l => l.TaxMinor);
        // An overflowing sum throws rather than wrapping.
        var total = checked(net + tax);
        Rules.Money(total);
        // With total 10000 and received 12000, applied is 10000, change 2000 and due 0; with
        // received 4000, applied is 4000, change 0 and due 6000.
        var applied = Math.Min(total, request.ReceivedMinor);
        var totals = new Totals(
            NetMinor: net,
            TaxMinor: tax,
            TotalMinor: total,
            ReceivedMinor: request.ReceivedMinor,
            AppliedMinor: applied,
            ChangeMinor: request.ReceivedMinor - applied,
            DueMinor: total - applied,
            DiscountMinor: 0,
            Rates: taxSummary);

        var at = IssueDate(issue);
        await RequireIssueClockAsync(tx, at, issue, ct);
        // The lambda that allocates the next invoice number is passed in rather than called here,
        // so a number is drawn only if IssueNumberAsync invokes it.
        var documentNumber = await IssueNumberAsync(tx, "F", issue, () => NumberAsync(tx, "F", at, () => NextInvoiceNumberAsync(tx, at, ct), ct), ct);
        var draft = new Draft(
            Id: Guid.NewGuid(),
            Version: 1,
            Status: "Posted",
            CustomerName: customer.Name,
            Lines: [.. lineTotals.Select(l => new BasketLine(l.ProductId, l.QuantityMilli, 1))],
            CustomerId: customer.Id);
        // The draft is saved first because the sale records its id as DraftId.
        await tx.SaveDraftAsync(draft, ct);

        var context = await FiscalContextAsync(tx, at, customer.Id, ct);
        if (FiscalRules.NoVat(context.Regime) && lineTotals.Any(l => l.TaxMinor != 0))
            // A delivery posted under the VAT regime keeps its tax, and the
            // recap will not carry it into a no-VAT document.
            throw new RuleException("CB-01", $"Des BL de cette période ont été établis avec TVA, avant le passage de votre entreprise au régime {FiscalRules.Label(context.Regime)} (sans TVA) : ils ne peuvent pas entrer dans une récapitulative sans TVA. Voyez avec votre comptable. / بعض وصولات التسليم لهذه الفترة أُنشئت بالرسم على القيمة المضافة قبل انتقال مؤسستك إلى النظام {FiscalRules.Label(context.Regime)} (بدون رسم): لا يمكن إدراجها في فاتورة إجمالية بدون رسم. راجع محاسبك.", 409);
        // Lines under VAT franchise need the customer's attestation to be
        // valid at the issue date; the note is kept only when such lines exist.
        var franchised = lineTotals.Any(l => l.TaxCode == "FRANCHISE");
        if (franchised && context.FranchiseNote is null)
            throw new RuleException("CB-05", "Des BL de cette période sont en franchise de TVA, mais l’attestation du client n’est plus valide à la date de la facture : mettez à jour l’attestation dans sa fiche avant de facturer. / بعض وصولات التسليم لهذه الفترة معفاة من الرسم على القيمة المضافة، لكن شهادة الزبون لم تعد صالحة في تاريخ الفاتورة: حدّث الشهادة في بطاقته قبل الفوترة.", 409) { Details = new { CustomerId = customer.Id } };
        // The franchise note is removed when no line is under franchise, so it appears only on
        // invoices that need it.
        context = context with { FranchiseNote = franchised ? context.FranchiseNote : null };
        long stampDutyMinor = 0;
        bool stampDutyDue = false;
        // Stamp duty applies only when cash was received and the stamp policy switch is on; Settle
        // then replaces applied, change and due with values that include the stamp.
        if (request.ReceivedMinor > 0 && (await StampPolicyAsync(tx, ct)).Switch)
        {
            stampDutyDue = true;
            var (appliedWithStamp, stamp, change) = StampDutyRules.Settle(total, request.ReceivedMinor, context.Stamp);
            totals = totals with { AppliedMinor = appliedWithStamp, ChangeMinor = change, DueMinor = total - appliedWithStamp };
            stampDutyMinor = stamp;
        }
        // The payment id is created once so that the Payment and the StampDuty records below refer
        // to the same payment.
        var paymentId = Guid.NewGuid();
        // The "ht" basis is stored as a null PricingMode, and any other basis is stored as is.
        var sale = Freeze(new Sale(
            Id: Guid.NewGuid(),
            DraftId: draft.Id,
            Number: documentNumber,
            PostedAt: at,
            CustomerName: customer.Name,
            Status: "Posted",
            Lines: lineTotals,
            Totals: totals,
            CustomerId: customer.Id,
            PricingMode: basisOf[0] == "ht" ? null : basisOf[0]) { StampDutyMinor = stampDutyMinor },
            context);
        // The sale is frozen, has its fiscal natures and payment plan added, and only then is
        // saved and chained, so the saved and chained sale carries all of them.
        sale = await FreezeFiscalNaturesAsync(tx, sale, ct);
        sale = await PlanPaymentAsync(tx, sale, request.PaymentMode, request.ReceivedMinor, context, ct, true);
        await tx.SaveSaleAsync(sale, ct);
        await ChainSaleAsync(tx, "recap", sale, ct);
        // Per-delivery amounts are copied from the candidates as they were read, not recomputed
        // from the priced lines.
        var recap = new RecapInfo(
            SaleId: sale.Id,
            Number: documentNumber,
            CustomerId: customer.Id,
            From: request.From,
            To: request.To,
            AuthNumber: authNumber,
            AuthDate: authDate,
            Deliveries: [.. selected.Select(r => new RecapDelivery(
                r.Delivery.Id, r.Order.Id, r.Delivery.Number, r.Delivery.DeliveredAt,
                r.Candidate.NetMinor, r.Candidate.TaxMinor, r.Candidate.TotalMinor))],
            At: at,
            By: scope.UserId);
        await tx.AddRecapAsync(recap, ct);
        // Cash received settles the document at the moment it is issued.
        if (totals.AppliedMinor > 0)
            await tx.AddPaymentAsync(new Payment(paymentId, sale.Id, totals.AppliedMinor, "Cash", at), ct);
        // The stock does not move : the BL already did.
        await CashCeilingAsync(tx, scope, totals.AppliedMinor, "Facture récapitulative", sale.Number, sale.CustomerName, ct);
        // No stamp duty record is written when nothing was applied, even if stamp duty was due.
        if (stampDutyDue && totals.AppliedMinor > 0)
            await tx.AddStampDutyAsync(new StampDuty(
                Guid.NewGuid(), sale.Id, paymentId, at, totals.AppliedMinor, stampDutyMinor, "Invoice", context.StampVersion), ct);
        // The credit check comes last, after every record is written, and receives overrideCredit
        // unchanged.
        if (checkCredit) await CreditCheckAsync(tx, scope, sale, overrideCredit, ct);
        return sale;
    }
}
