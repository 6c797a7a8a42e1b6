/*
 * Gathers one client's posted tickets, from 1 to 50, into a single numbered ticket invoice, all
 * inside one InTransactionAsync callback. Each ticket is checked in turn against existing invoice
 * links, invoice status, cancellation, active returns and active customer credits. The client and
 * the tax regime are then resolved across the checked tickets. A second pass over the tickets
 * derives payment labels, an amount and a stamp flag. Only after all checks does it take a number,
 * then store, audit and chain the invoice, in that order.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>The invoice of tickets (F-rank): the tickets of one client gathered on one bill,
    /// numbered with the invoices, in one transaction. Tickets already invoiced, cancelled,
    /// returned or credited are refused. When the tickets carry no client, the request names it.</summary>
    public async Task<(TicketInvoice Invoice, Guid InvoiceId)> InvoiceTicketsAsync(InvoiceTicketsRequest request,
        CallerScope scope, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // The fiscal-documents check comes first, so a base without the module is refused with
            // 409 before the request is read.
            if (!await tx.FiscalDocsReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Facture de tickets non installée sur cette base : lancer le serveur une fois avec " +
                    "--init-fiscal-documents après sauvegarde. / فاتورة التذاكر غير مثبتة في هذه القاعدة: " +
                    "شغّل الخادم مرة واحدة مع --init-fiscal-documents بعد النسخ الاحتياطي.", 409);
            // A null list becomes empty and duplicates collapse before counting: 60 ids that
            // reduce to 50 distinct ones pass, while 51 distinct ids or none at all get 422.
            var saleIds = (request.SaleIds ?? Array.Empty<Guid>()).Distinct().ToArray();
            if (saleIds.Length > 50 || saleIds.Length == 0)
                throw new RuleException("TICKET_INVOICE_EMPTY",
                    "Choisissez de 1 à 50 tickets. / اختر من 1 إلى 50 تذكرة.", 422);
            // The named lock is taken before the existing links are read, so the already-invoiced
            // check below runs under it.
            await tx.LockAsync("ticket-invoice", ct);
            var links = await tx.TicketInvoiceLinksAsync(saleIds, ct);
            var tickets = new List<Sale>();
            foreach (var id in saleIds)
            {
                // Tickets are loaded and checked in request order, and the first failing ticket
                // aborts the whole request; the error's Details carry the existing invoice id or
                // the ticket id for the client.
                var ticket = await tx.SaleAsync(id, true, ct) ?? throw new RuleException(
                    "NOT_FOUND", "Ticket introuvable. / التذكرة غير موجودة.", 404);
                if (links.TryGetValue(id, out var link))
                    throw new RuleException("TICKET_ALREADY_INVOICED",
                        $"Le ticket {ticket.Number} est déjà facturé ({link.Item2}). / التذكرة {ticket.Number} مفوترة مسبقا ({link.Item2}).", 409)
                    { Details = new { invoiceId = link.Item1 } };
                if (!await IsTicketAsync(tx, ticket, ct))
                    throw new RuleException("NOT_A_TICKET",
                        $"{ticket.Number} est déjà une facture. / {ticket.Number} فاتورة مسبقا.", 409);
                if (ticket.Status != "Posted")
                    throw new RuleException("TICKET_CANCELLED",
                        $"Le ticket {ticket.Number} est annulé : il ne se facture pas. / التذكرة {ticket.Number} ملغاة.", 409);
                if (await ActiveReturnsAsync(tx, ticket, ct) > 0)
                    throw new RuleException("TICKET_HAS_RETURNS",
                        $"Le ticket {ticket.Number} a un retour d’articles : il ne peut pas être facturé tel quel. " +
                        $"Faites la facture des autres tickets, ou annulez d’abord le retour. / التذكرة {ticket.Number} فيها إرجاع مواد: لا يمكن فوترتها.", 409)
                    { Details = new { saleId = ticket.Id } };
                if ((await tx.ActiveCustomerCreditsAsync(ticket.Id, ct)).Count > 0)
                    throw new RuleException("TICKET_HAS_CREDITS",
                        $"Le ticket {ticket.Number} a un avoir : il ne peut pas être facturé tel quel. " +
                        $"Faites la facture des autres tickets, ou annulez d’abord l’avoir. / التذكرة {ticket.Number} عليها فاتورة إرجاع: لا يمكن فوترتها.", 409)
                    { Details = new { saleId = ticket.Id } };
                tickets.Add(ticket);
            }
            // Tickets without a client are ignored here, so a mix of one client's tickets and
            // client-less tickets still counts as one client.
            var customerIds = tickets.Where(ticket => ticket.CustomerId.HasValue)
                .Select(ticket => ticket.CustomerId!.Value).Distinct().ToArray();
            if (customerIds.Length > 1)
                throw new RuleException("TICKET_CUSTOMERS",
                    "Ces tickets appartiennent à des clients différents : une facture regroupe les tickets d’un seul client. / " +
                    "هذه التذاكر لزبائن مختلفين.", 409);
            // One client on the tickets wins; with none, the request must name one or the call
            // fails with 422.
            var customerId = customerIds.Length == 1 ? customerIds[0]
                : request.CustomerId ?? throw new RuleException(
                    "CUSTOMER_REQUIRED", "Choisissez le client à facturer. / اختر الزبون الذي تريد فوترته.", 422);
            // A named client is only accepted when it matches the tickets' client; when the
            // tickets carry none, the given id is the resolved one and passes.
            if (request.CustomerId is { } given && given != customerId)
                throw new RuleException("TICKET_CUSTOMERS",
                    "Ces tickets sont au nom d’un autre client. / هذه التذاكر باسم زبون آخر.", 409);
            var customer = await tx.CustomerAsync(customerId, ct) ?? throw new RuleException(
                "CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // Both regime and pricing mode must be uniform, which lets the invoice take them from
            // tickets[0] below.
            if (tickets.Select(ticket => ticket.FiscalRegime).Distinct().Count() > 1
                || tickets.Select(ticket => ticket.PricingMode).Distinct().Count() > 1)
                throw new RuleException("TICKET_REGIMES",
                    "Ces tickets ont été établis sous des régimes de TVA différents : faites une facture pour chaque période. / " +
                    "هذه التذاكر بأنظمة رسم مختلفة.", 409);
            await RequireMentionsAsync(tx, customerId, ct);
            // Lines keep the request order of the tickets, not their posting order.
            var lines = tickets.SelectMany(ticket => ticket.Lines).ToArray();
            // When every ticket carries its stored tax rates, those are merged: one entry per
            // (rate, tax code), highest rate first, and the
            // first entry of each group kept. If any ticket lacks stored rates, the rates are
            // recomputed from all the lines instead.
            var rates = tickets.All(ticket => ticket.Totals.Rates is not null)
                ? tickets.SelectMany(ticket => ticket.Totals.Rates!)
                    .GroupBy(rate => (rate.TaxBps, rate.Code))
                    .OrderByDescending(grouping => grouping.Key.Item1)
                    .Select(grouping => grouping.First()).ToArray()
                : TaxSummary.Rates(lines);
            // Already paid parts and the payment journals, decided once over all the tickets.
            var alreadyPaid = 0L;
            var newlyPaid = new SortedSet<string>();
            var lateDoubled = false;
            // The fiscal context is read once at the current time and applies to every ticket's
            // stamp check below.
            var fiscalContext = await FiscalContextAsync(tx, clock.GetUtcNow(), null, ct);
            foreach (var ticket in tickets)
            {
                var credits = (await tx.PaymentsAsync(ticket.Id, ct)).Sum(p => p.AmountMinor);
                // A ticket totalling 10000 with payments summing to 3000 adds 7000; payments above
                // the total add 0, never a negative amount.
                alreadyPaid += Math.Max(0, ticket.Totals.TotalMinor - credits);
                // The SortedSet keeps each label once and in sorted order, whatever the ticket
                // order.
                if (ticket.Totals.DueMinor > 0) newlyPaid.Add("À crédit");
                if (ticket.SecondMinor > 0)
                    newlyPaid.Add(ticket.SecondMethod == "Cheque" ? "Chèque" : "Carte / virement");
                // A null method counts as cash; cash is listed only when the total minus the
                // second payment is positive, otherwise a non-cash first method is listed as
                // cheque or card/transfer.
                var paidMethod = ticket.PaymentMethod is null or "Cash";
                if (paidMethod && ticket.Totals.TotalMinor - ticket.SecondMinor > 0) newlyPaid.Add("Espèces");
                else if (!paidMethod) newlyPaid.Add(ticket.PaymentMethod == "Cheque" ? "Chèque" : "Carte / virement");
                // The flag is set when a cash ticket recorded no stamp duty although the current
                // stamp rules give a positive duty on its cash part, the total minus the second
                // payment.
                if (paidMethod && ticket.StampDutyMinor == 0
                    && StampDutyRules.Compute(Math.Max(0, ticket.Totals.TotalMinor - ticket.SecondMinor), fiscalContext.Stamp) > 0)
                    lateDoubled = true;
            }
            // The time is read again after the loop; it is checked by RequireClockAsync before it
            // is used for the "F" number and its date.
            var at = clock.GetUtcNow();
            await RequireClockAsync(tx, at, ct);
            var iso = await NumberAsync(tx, "F", at, () => Task.FromResult(at.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), ct);
            // Ticket entries are sorted by posting time, totals are plain sums over the tickets,
            // and the payment labels are joined with " + ".
            var invoice = new TicketInvoice(Guid.NewGuid(), iso, at, customer.Id, customer.Name,
                tickets.OrderBy(ticket => ticket.PostedAt).Select(ticket => new TicketInvoiceTicket(ticket.Id, ticket.Number, ticket.PostedAt,
                    ticket.Totals.NetMinor, ticket.Totals.TaxMinor, ticket.Totals.TotalMinor, ticket.StampDutyMinor)).ToArray(),
                lines, rates,
                tickets.Sum(ticket => ticket.Totals.NetMinor),
                tickets.Sum(ticket => ticket.Totals.TaxMinor),
                tickets.Sum(ticket => ticket.Totals.TotalMinor),
                tickets.Sum(ticket => ticket.StampDutyMinor),
                tickets[0].FiscalRegime, tickets[0].PricingMode,
                scope.UserId, "Posted",
                string.Join(" + ", newlyPaid),
                alreadyPaid,
                lateDoubled,
                null, null, null,
                PaymentModes.Check(request.PaymentMode));
            // The invoice is stored and audited before the chain entry is written, all inside the
            // same transaction callback.
            await tx.AddTicketInvoiceAsync(invoice, ct);
            await tx.AuditAsync("ticket.invoiced", invoice.Id, ct);
            // The chain entry holds Core's content of a ticket invoice (one part per rate), with the customer's NIF.
            await ChainAsync(tx, "facture-tickets", invoice.Id, invoice.Number, invoice.At,
                nif => FiscalChain.OfTicketInvoice(invoice, nif), customerId: invoice.CustomerId, ct: ct);
            // The id is returned alongside the invoice, taken from the invoice itself.
            return (invoice, invoice.Id);
        }, ct);
    }
}
