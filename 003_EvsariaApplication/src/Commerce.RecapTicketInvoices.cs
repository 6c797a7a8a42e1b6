using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Ventes point de vente, annulations et remboursements.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Candidats d’une facture récapitulative + récaps déjà faits pour ce client,
    /// lus dans une transaction de LECTURE (pas de verrou ni de journal).
    /// </summary>
    public async Task<object> RecapCandidatesAsync(
        Scope scope, Guid customerId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var customer = await tx.CustomerAsync(customerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        var rows = await RecapRowsAsync(tx, customerId, from, to, false, ct);
        var info = new
        {
            customerId = customer.Id, customerName = customer.Name,
            authNumber = customer.Details?.RecapAuthNumber,
            authDate = customer.Details?.RecapAuthDate,
        };
        var fiscal = await tx.FiscalDocsReadyAsync(ct);
        var candidates = rows.Select(r => r.Candidate).ToArray();
        var existing = await tx.RecapsAsync(customerId, ct);
        return new
        {
            customer = info, fiscalDocsReady = fiscal, candidates,
            recaps = existing.Select(r => new
            {
                saleId = r.SaleId, number = r.Number,
                from = r.From, to = r.To, deliveries = r.Deliveries.Count,
            }).ToArray(),
        };
    }

    /// <summary>BL d'une période + ceux qui ne peuvent pas l'être (raison).</summary>
    async Task<List<(RecapCandidate Candidate, CustomerOrder Order, CustomerDelivery Delivery,
            IReadOnlyList<SaleLine> Lines)>> RecapRowsAsync(
        IUnitOfWork tx, Guid customerId, DateOnly from, DateOnly to, bool lockOrders,
        CancellationToken ct)
    {
        // Reversed periods are refused before any read; from and to are both inclusive days, so
        // from == to is a one-day period.
        if (to < from)
            throw new RuleException("RECAP_PERIOD",
                "Période : la date de fin doit suivre la date de début. / الفترة: تاريخ النهاية بعد تاريخ البداية.", 422);
        if (from.Year < 2000 || to.Year > 2100)
            throw new RuleException("RECAP_PERIOD",
                "Période : dates invalides. / الفترة: تواريخ غير صالحة.", 422);
        // The upper bound is the start of the day after to, so deliveries made at any time on the
        // last day are included.
        var deliveries = await tx.CustomerDeliveriesBetweenAsync(
            customerId, DayStart(from), DayStart(to.AddDays(1)), ct);
        // The count is checked before any order is read: at 2000 deliveries or more the request
        // fails with 409 rather than building a partial list.
        if (deliveries.Count >= 2000)
            throw new RuleException("RECAP_TOO_MANY",
                "Plus de 2000 BL sur cette période : choisissez une période plus courte. / أكثر من 2000 وصل تسليم في هذه الفترة: اختر فترة أقصر.", 409);
        var orders = new Dictionary<Guid, CustomerOrder>();
        var invoices = new Dictionary<Guid, IReadOnlyList<Sale>>();
        // Orders are visited in sorted id order; when lockOrders is true, every caller therefore
        // takes order locks in the same sequence.
        foreach (var oid in deliveries.Select(d => d.OrderId).Distinct().Order())
        {
            orders[oid] = await tx.CustomerOrderAsync(oid, lockOrders, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND",
                    "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            invoices[oid] = await tx.CustomerOrderInvoicesAsync(oid, ct);
        }
        // Recap links are fetched once for all orders of the period instead of once per delivery.
        var recap = await tx.RecapDeliveryLinksAsync(orders.Keys.ToArray(), ct);
        var cancelled = new HashSet<Guid>();
        // Cancellations are only looked up when orders are locked; the read-only candidate list
        // never marks a delivery as cancelled.
        if (lockOrders && await tx.SalesCancellationsReadyAsync(ct))
            foreach (var d in deliveries)
                if (await tx.SalesCancellationAsync("Delivery", d.Id, ct) is not null) cancelled.Add(d.Id);
        // Each eligible delivery adds a provisional sale here, so that the next delivery of the
        // same order is priced as if the earlier ones were already invoiced.
        var virt = new Dictionary<Guid, List<Sale>>(); // BL déjà pliés dans cette facture
        var rows = new List<(RecapCandidate, CustomerOrder, CustomerDelivery, IReadOnlyList<SaleLine>)>();
        foreach (var d in deliveries)
        {
            var o = orders[d.OrderId];
            var prior = invoices[d.OrderId];
            string? why = null;
            IReadOnlyList<SaleLine> lines = [];
            // Reasons are tested in a fixed order and only the first one found is kept:
            // cancellation, uninvoiced return, serial numbers, existing recap, then earlier
            // invoices of the order.
            if (cancelled.Contains(d.Id)) why = "BL annulé / وصل ملغى";
            else if (await HasUninvoicedReturnAsync(tx, d, ct))
                why = UninvoicedReturnBlocksInvoice().Message;
            else if (HasDeliverySerials(d))
                why = "Appareils identifiés : facturez ce BL seul / أجهزة محددة: فوتر هذا الوصل وحده";
            else if (recap.ContainsKey(d.Id))
                why = "déjà dans une facture récapitulative / موجود في فاتورة إجمالية";
            else
            {
                // An invoice tied to this delivery means the delivery itself was billed.
                var priorBL = prior.FirstOrDefault(s => s.CustomerDeliveryId == d.Id);
                // An invoice with no delivery id covers the whole order, so no delivery of that
                // order can be grouped.
                var priorFull = prior.FirstOrDefault(s => s.CustomerDeliveryId is null);
                if (priorBL is not null) why = $"déjà facturé ({priorBL.Number}) / مفوتر ({priorBL.Number})";
                else if (priorFull is not null)
                    why = $"commande facturée en entier ({priorFull.Number}) / الطلبية مفوترة كاملة ({priorFull.Number})";
                else if (prior.Count > 0)
                    why = "commande déjà facturée BL par BL : facturez ce BL seul / الطلبية مفوترة وصلا بوصل: فوتر هذا الوصل وحده";
            }
            // Only a delivery with no reason so far is priced; a pricing rule failure becomes its
            // reason instead of failing the whole list.
            if (why is null)
            {
                try
                {
                    // Earlier invoices and the provisional sales of this period are passed
                    // together, so quantities already billed are not counted twice.
                    var existing = prior
                        .Concat(virt.TryGetValue(o.Id, out var v) ? v : [])
                        .ToList();
                    // If pricing throws, no provisional sale is added, so later deliveries of the
                    // order are priced without this one.
                    var (lines0, totals0) = CustomerInvoiceRules.Price(o, d, existing, 0);
                    lines = lines0;
                    (virt.TryGetValue(o.Id, out var lst) ? lst : virt[o.Id] = [])
                        .Add(new Sale(Guid.NewGuid(), Guid.Empty, "",
                            d.DeliveredAt, o.CustomerName, "Posted",
                            lines0, totals0, null, null, o.CustomerId, null,
                            o.Id, d.Id));
                }
                catch (RuleException e) { why = e.Message; }
            }
            // Excluded deliveries keep empty lines and show zero amounts; the total is always net
            // plus tax.
            long ht = lines.Sum(l => l.NetMinor), tax = lines.Sum(l => l.TaxMinor);
            rows.Add((new RecapCandidate(d.Id, o.Id, d.Number, o.Number, d.DeliveredAt,
                    ht, tax, ht + tax, why is null, why),
                o, d, lines));
        }
        return rows;
    }

    /// <summary>Facture récapitulative des BL d'une période.</summary>
    public Task<Sale> CreateRecapAsync(Scope scope, Guid commandId, CreateRecap request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageSales, commandId, "customer.recap.invoiced", request, async tx =>
        {
            var sale = await CreateRecapCoreAsync(tx, scope, request, ct);
            return (sale, sale.Id);
        }, ct);

    /// <summary>Prix d'une facture récapitulative : les lignes identiques (produit, prix, TVA,
    /// code TVA, remise, tarif, libellé, unité) des différents BL sont fusionnées, puis le
    /// récapitulatif de TVA est appliqué.</summary>
    static (IReadOnlyList<SaleLine> Lines, IReadOnlyList<TaxRateTotal>? TaxByRate) PriceRecapLines(
        IEnumerable<SaleLine> raw, string mode)
    {
        var merged = new List<SaleLine>();
        foreach (var l in raw)
        {
            // Lines merge only when every listed field matches; a single difference, such as the
            // label or the discount, keeps them as separate lines.
            var at = merged.FindIndex(x => x.ProductId == l.ProductId
                && x.PriceMinor == l.PriceMinor && x.TaxBps == l.TaxBps
                && x.TaxCode == l.TaxCode && x.DiscountBps == l.DiscountBps
                && x.TariffName == l.TariffName
                && x.Name == l.Name && x.Unit == l.Unit);
            // The first line of each kind keeps its position, so the merged lines follow the order
            // in which they first appear.
            if (at < 0) { merged.Add(l); continue; }
            var k = merged[at];
            // Quantities and amounts are added as they stand; they are not priced again before the
            // tax summary.
            merged[at] = k with
            {
                QuantityMilli = k.QuantityMilli + l.QuantityMilli,
                NetMinor = k.NetMinor + l.NetMinor,
                TaxMinor = k.TaxMinor + l.TaxMinor,
                TotalMinor = k.TotalMinor + l.TotalMinor,
            };
        }
        // Les agrégats de TVA suivent le même prix : même résolution que la vente au comptoir.
        var (lines, totals) = TaxSummary.Apply(merged, PosPricing.Included(mode),
            perRate: true);
        // The tax summary always groups per rate, whatever the customer's regime.
        return (lines, totals);
    }

    /// <summary>La facture récapitulative d'une vente, si elle en est une.</summary>
    public async Task<RecapInfo?> RecapAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.RecapAsync(saleId, ct);
    }

    /// <summary>
    /// Rappel de facturation récapitulative de fin de mois : BL d'un mois qui n'appartiennent pas
    /// encore à une facture récapitulative et ne sont pas dans une facture classique de la commande.
    /// </summary>
    public async Task<RecapAlert> RecapAlertAsync(Scope scope, string? month, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var today = CashDayRules.Day(_timeProvider.GetUtcNow());
        // À partir du 25 : le mois en cours ; jusqu'au 5 : le mois précédent ; sinon rien.
        DateOnly first;
        // A month given as yyyy-MM overrides the date window; any other text falls back to today's
        // date.
        if (month is not null && month.Length == 7
            && DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", out var picked)) first = picked;
        else if (today.Day >= 25) first = new DateOnly(today.Year, today.Month, 1);
        else if (today.Day <= 5) first = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        else return new RecapAlert(0, today.ToString("yyyy-MM"), []);
        // The period runs from the first day of the month up to, but not including, the first day
        // of the next month.
        var deliveries = await tx.AllDeliveriesBetweenAsync(DayStart(first), DayStart(first.AddMonths(1)), ct);
        var recap = await tx.RecapDeliveryLinksAsync(deliveries.Select(d => d.OrderId).Distinct().ToArray(), ct);
        // Customer names are kept once each, compared with the current culture and ignoring case,
        // and come out sorted.
        var count = 0; var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var group in deliveries.GroupBy(d => d.OrderId))
        {
            var invoices = await tx.CustomerOrderInvoicesAsync(group.Key, ct);
            // If any invoice of the order has no delivery id, the whole order counts as billed and
            // none of its deliveries is reported.
            if (invoices.Any(s => s.CustomerDeliveryId is null)) continue; // commande facturée en une fois
            foreach (var d in group)
                if (!recap.ContainsKey(d.Id) && !invoices.Any(s => s.CustomerDeliveryId == d.Id))
                { count++; names.Add(d.CustomerName); }
        }
        // The count covers every delivery found, but the name list is cut to one archive page.
        return new RecapAlert(count, first.ToString("yyyy-MM"), [.. names.Take(ArchivePageSize)]);
    }


    /// <summary>Facture de tickets regroupés : the invoice of tickets of Commerce.TicketInvoicing, run on Core's request.</summary>
    public async Task<TicketInvoice> CreateTicketInvoiceAsync(Scope scope, Guid commandId,
        CreateTicketInvoice request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CreateSales);
        return (await InvoiceTicketsAsync(request, scope, ct)).Invoice;
    }

    /// <summary>Candidats d'une facture de TICKETS, en lecture seule.</summary>
    public async Task<IReadOnlyList<TicketCandidate>> TicketCandidatesAsync(Scope scope, DateOnly from, DateOnly to,
        string? q, Guid? customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The period may span at most 370 days after its start, which also allows a full leap
        // year.
        if (to < from || to > from.AddDays(370))
            throw new RuleException("INVALID_PERIOD", "Période invalide (un an au plus). / فترة غير صالحة (سنة واحدة على الأكثر).", 422);
        // The search text is trimmed, blank text means no filter, and at most 300 candidates are
        // returned.
        return await tx.TicketCandidatesAsync(DayStart(from), DayStart(to.AddDays(1)),
            string.IsNullOrWhiteSpace(q) ? null : q.Trim(), customerId, 300, ct);
    }

    /// <summary>Un ticket peut-il être « facturé tickets » : vente directe et non BL replié
    /// (un ticket de BL est déjà facturé, via sa facture récapitulative).</summary>
    internal static async Task<bool> IsTicketAsync(IUnitOfWork tx, Sale s, CancellationToken ct) =>
        s.CustomerOrderId is null && s.CustomerDeliveryId is null
        && await tx.RecapAsync(s.Id, ct) is null;

    /// <summary>Retours ACTIFS d'une vente (ceux qu'un avoir n'a pas annulés) — c'est eux qui
    /// bloquent l'annulation d'un avoir. Toutes les lignes (remises à zéro comprises) : un
    /// retour vu sur un ticket fait foi, même sans produit reconnu.</summary>
    internal static async Task<int> ActiveReturnsAsync(IUnitOfWork tx, Sale s, CancellationToken ct)
    {
        var history = await tx.PosReturnsAsync(s.Id, ct);
        if (history.Count == 0) return 0;
        var reversals = await tx.PosReturnReversalsAsync(s.Id, ct);
        // Without reversals every return counts; otherwise only the returns that remain active are
        // counted.
        return (reversals.Count == 0
            ? history
            : PosReturnReversalRules.Active(s, history, reversals)).Count;
    }

    /// <summary>Un ticket déjà regroupé l'est encore : la suppression et l'édition d'un ticket
    /// doivent d'abord annuler la facture qui le porte.</summary>
    internal static async Task RequireNotInvoicedAsync(IUnitOfWork tx, Sale s,
        string what, CancellationToken ct)
    {
        // Any existing link blocks the change; its invoice number and id are returned so the
        // caller can cancel that invoice first.
        var link = await tx.TicketInvoiceLinksAsync([s.Id], ct);
        if (link.TryGetValue(s.Id, out var found))
            throw new RuleException("TICKET_INVOICED",
                $"Ticket déjà facturé ({found.Number}) : annulez d’abord la facture{what}. / التذكرة مفوترة ({found.Number}): ألغ الفاتورة أولا.",
                409) { Details = new { ticketInvoiceId = found.InvoiceId } };
    }

    /// <summary>Une facture de tickets (annulée comprise).</summary>
    public async Task<TicketInvoice> TicketInvoiceAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.TicketInvoiceAsync(id, ct)
            ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
    }

    /// <summary>Historique des factures de tickets, filtrable par client, inclus les annulées.</summary>
    public async Task<IReadOnlyList<TicketInvoice>> TicketInvoicesAsync(Scope scope, Guid? customerId,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewSales);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.TicketInvoicesAsync(customerId, ct);
    }

    /// <summary>Annule une facture de tickets (les tickets redeviennent disponibles). Demande le
    /// droit de fiscalité ou de commandes clients ; le motif est obligatoire.</summary>
    public Task<TicketInvoice> CancelTicketInvoiceAsync(Scope scope, Guid commandId,
        CancelTicketInvoice request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ViewSales, commandId, "ticket.invoice.cancelled",
            request, async tx =>
        {
            // The entry check asks only for ViewSales; cancelling also requires fiscal or sales
            // management rights.
            if (!scope.Can(Permission.ManageFiscal) && !scope.Can(Permission.ManageSales))
                throw new RuleException("FORBIDDEN",
                    "Annuler une facture de tickets est réservé au droit « Fiscalité » ou « Commandes clients et factures ». / إلغاء فاتورة التذاكر مخصص لصلاحية « الجباية » أو « طلبيات الزبائن والفواتير ».",
                    403) { Details = new { need = nameof(Permission.ManageFiscal) } };
            var reason = Rules.Text(request.Reason, "Motif", 240);
            // The length test runs on the text as returned by Rules.Text, capped at 240
            // characters.
            if (reason.Length < 5)
                throw new RuleException("CANCEL_REASON",
                    "Indiquez le motif de l’annulation (5 caractères au moins). / اذكر سبب الإلغاء.", 422);
            // The same lock as for creation stops a cancellation from overlapping an invoice being
            // built.
            await tx.LockAsync("ticket-invoice", ct);
            var inv = await tx.TicketInvoiceAsync(request.Id, ct)
                ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
            // A second cancellation is refused, so the first cancel date, reason and user are
            // kept.
            if (inv.Status == "Cancelled")
                throw new RuleException("ALREADY_CANCELLED", "Cette facture est déjà annulée. / هذه الفاتورة ملغاة مسبقا.", 409);
            // Le NUMÉRO ne s'annule pas : ce qui est libéré, ce sont les TICKETS — une facture
            // annulée les rend à nouveau facturables.
            var next = inv with { Status = "Cancelled", CancelledAt = _timeProvider.GetUtcNow(),
                CancelReason = reason, CancelledBy = scope.UserId };
            // No journal entry is reversed here; only the status changes and the audit line is
            // written.
            await tx.SaveTicketInvoiceAsync(next, ct);
            await tx.AuditAsync($"ticket.invoice.cancel:{inv.Number}", inv.Id, ct);
            return (next, inv.Id);
        }, ct);
}
