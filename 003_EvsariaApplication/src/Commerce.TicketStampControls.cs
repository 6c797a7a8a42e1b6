using Evsaria.Core;
using System.Text.Json;

namespace Evsaria.Application;

/// <summary>Plan des timbres connu au jour près (garde le dernier retrait passé). La même donnée sert au
/// calcul des documents, au bouton « Timbre maintenant » et à l’état affiché — jamais trois versions.</summary>
public sealed partial class Commerce
{
    /// <summary>Écrit l’ensemble des retraits connus avec un versement : les plannings se remplacent comme une
    /// fiche. Le même jeton remplace le précédent sans en faire un état marchand.</summary>
    private static async Task SavePlannedStampsAsync(IUnitOfWork tx, List<PlannedTicketStamp> items, int version,
        CancellationToken ct)
    {
        // An empty plan is never stored. The document is deleted only if a version exists, so an
        // empty plan that was never saved writes nothing.
        if (items.Count == 0)
        {
            // `version` is the version just read. If another writer has moved it since, the delete
            // is checked against a stale value.
            if (version > 0) await tx.DeleteTradeDocAsync(PlannedStampKind, PlannedStampId, version, ct);
            return;
        }
        // The new version is `version + 1`, and the version just read is passed as the expected
        // current one. Version 0 therefore creates the document at version 1.
        await tx.SaveTradeDocAsync(PlannedStampKind, PlannedStampId, version + 1,
            JsonSerializer.Serialize(new PlannedStamps(items), Wire.Json), version, ct);
    }

    /// <summary>
    /// A planned withdrawal counts only while its regime entry is in the history and active. An
    /// item whose `RegimeId` is not in the history is dropped here, not kept.
    /// </summary>
    private static List<PlannedTicketStamp> LivePlanned(IEnumerable<PlannedTicketStamp> items,
        IReadOnlyList<FiscalRegimeEntry> history) =>
        items.Where(i => history.FirstOrDefault(h => h.Id == i.RegimeId) is { } b && FiscalRules.Active(b)).ToList();

    /// <summary>
    /// The latest planned date on or before `day` wins. If several items share that date, the last
    /// of them in input order is taken, because `OrderBy` keeps ties in input order.
    /// </summary>
    private static PlannedTicketStamp? DuePlanned(IEnumerable<PlannedTicketStamp> live, DateOnly day) =>
        live.Where(i => i.From <= day).OrderBy(i => i.From).LastOrDefault();

    /// <summary>État du timbre à la date du jour d’un document, retrait planifié compris. Aucun retrait déjà effectif :
    /// on reste sur ce qui est écrit. Aucune écriture ici : le jour d’un retrait publié sans valeur légale ne
    /// basculerait le comptant que dans la transaction de <c>--apply-fiscal-due</c>, sérialisée avec les
    /// encaissements comptant et stoppée s’il y en a de fermes — pas dans une saisie ordinaire.</summary>
    internal async Task<(bool on, DateTimeOffset? si)> TicketStampNowAsync(IUnitOfWork tx, CompanyProfile c,
        CancellationToken ct)
    {
        var (items, _) = await PlannedStampsAsync(tx, false, ct);
        var today = Today(_timeProvider);
        // This check returns early when nothing is due yet or fiscal data is absent. In either
        // case the company flag is returned with no switch date, and the regime history is never
        // read.
        if (!items.Any(i => i.From <= today) || !await tx.FiscalReadyAsync(ct)) return (c.StampDutyOnTickets, null);
        // The early check looks at every planned item, but this one keeps only live items. Having
        // a due item above is no guarantee that `due` is non-null.
        var due = DuePlanned(LivePlanned(items, await tx.FiscalRegimesAsync(ct)), today);
        // Le fuseau de la boutique, pas celui du poste serveur : hors d’Algérie, un décalage d’une heure ferait
        // changer le tarif du droit de timbre sur un ticket daté juste après la bascule.
        return due is null ? (c.StampDutyOnTickets, null)
            : (due.On, new DateTimeOffset(due.From.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(1)));
    }
    
    /// <summary>
    /// Mise en œuvre planifiée des retraits du timbre (CNERTA, §4.9). Le droit s’ouvre et se ferme aux dates
    /// légalement fixées — pas au jour où le dossier est publié sans valeur juridique. Une requête ou un poste
    /// dont l’horloge a pris un jour d’avance ne met plus en service une taxe : c’est cette commande, ordonnancée
    /// côté serveur, qui passe la caisse. Rien ne tourne au démarrage : l’initialisation d’état ne change rien.
    /// </summary>
    public async Task<int> ApplyDueTicketStampAsync(Scope scope, CancellationToken ct = default)
    {
        // Applying the switch and pruning the plan happen in one transaction. Both take effect
        // together or neither does.
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var done = await ApplyDuePlannedAsync(tx, scope, ct);
        await tx.CommitAsync(ct); return done;
    }

    private async Task<int> ApplyDuePlannedAsync(IUnitOfWork tx, Scope scope, CancellationToken ct)
    {
        // The plan is opened with `writable: true` because it may be rewritten below under the
        // version read here.
        var (items, ver) = await PlannedStampsAsync(tx, writable: true, ct);
        if (items.Count == 0) return 0;
        var today = Today(_timeProvider);
        // Des rectificatifs fiscaux publiés plus tard peuvent inverser le droit actif d’une date déjà atteinte.
        // La décision se prend sur la chaîne complète, comme pour les autres réglages de caisse : compacter des
        // rectificatifs intermédiaires masquerait une substitution antérieure à la date du jour.
        if (!await tx.FiscalReadyAsync(ct)) return 0;
        var live = LivePlanned(items, await tx.FiscalRegimesAsync(ct));
        int applied = 0;
        var due = DuePlanned(live, today);
        if (due is not null && await tx.CompanyReadyAsync(ct))
        {
            var cur = await tx.CompanyAsync(ct);
            // The company profile is saved only when the flag actually changes. Running the
            // command again on the same day therefore returns 0 and adds no audit line.
            if (cur.StampDutyOnTickets != due.On)
            {
                // Each change increments the profile `Version` by one and stamps the server clock
                // and the acting user.
                await tx.SaveCompanyAsync(cur with
                {
                    StampDutyOnTickets = due.On, Version = cur.Version + 1,
                    UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId,
                }, ct);
                await tx.AuditAsync(due.On ? "fiscal.stamp-tickets" : "fiscal.stamp-tickets.off", due.RegimeId, ct);
                applied = 1;
            }
        }
        // Only live items dated after today survive. Items already applied, items that were due
        // but superseded, and items whose regime is inactive are all removed.
        var keep = live.Where(i => i.From > today).ToList();
        // The plan is rewritten only when its content changed, so an unchanged plan keeps its
        // version.
        if (!keep.SequenceEqual(items))
        {
            await SavePlannedStampsAsync(tx, keep, ver, ct);
        }
        return applied;
    }

    public async Task<object> StampReportAsync(Scope scope, DateOnly from, DateOnly to, string group,
        CancellationToken ct = default)
    {
        // The report is restricted to administrators. Read access alone is not enough.
        scope.Demand(Permission.Admin);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The duty lines of the period, from the first to the last day inclusive: those that levied an
        // amount, and the cash collections the scale exempted (base recorded, nothing levied).
        var rows = (await tx.StampDutiesBetweenAsync(DayStart(from), DayStart(to.AddDays(1)), ct))
            .Select(r => new { duty = r.Duty, number = r.Number, register = r.Register, userId = r.UserId }).ToArray();
        return new {
            levies = rows.Where(r => r.duty.AmountMinor != 0).ToArray(),
            exemptions = rows.Where(r => r.duty.AmountMinor == 0).ToArray(),
            params_ = FiscalParamsIn(await tx.FiscalParamsAsync(ct), "timbre.", from, to),
            from, to, group, at = _timeProvider.GetUtcNow(),
        };
    }

    // === Contrôles d’horloge et de plafond espèces ===================================
    private static string Local(DateTimeOffset at) =>
        at.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm", FrC);

    /// <summary>CB-09 : l’heure de la caisse ne peut pas être antérieure au dernier document fiscal enregistré
    /// (NF525 art. 7) — une chaîne qui s’horodate à reculons sous-entend un poste daté volontairement à tort.</summary>
    internal async Task RequireClockAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
    {
        // With fiscal controls not installed, the clock is never checked.
        if (!await tx.FiscalControlsReadyAsync(ct)) return;
        var cfg = await tx.FiscalControlSettingsAsync(ct);
        var last = await tx.LastFiscalAtAsync(at, cfg.ClockFloorAt, cfg.ClockIgnoreUpTo, ct);
        // One second of slack lets a document be timestamped up to a second before the last one.
        // For example, last 10:00:00 and clock 09:59:59.5 passes, while 09:59:58 is refused.
        if (last is { } l && at < l.AddSeconds(-1))
            throw new RuleException("CB-09",
                $"Vérifiez la date et l’heure du PC : l’horloge indique le {Local(at)}, mais le dernier document fiscal date du {Local(l)}. Un document ne peut pas être daté avant le précédent. Corrigez la date, l’heure et le fuseau (Algérie) du PC serveur, puis réessayez. / تحقق من تاريخ وساعة الحاسوب: الساعة تشير إلى {Local(at)} بينما آخر وثيقة جبائية بتاريخ {Local(l)}. صحح التاريخ والساعة ثم أعد المحاولة.",
                409) { Details = new { detail = l, got = at, ackUrl = "/api/fiscal/clock-ack" } };
    }

    /// <summary>Acquitte une avance d’horloge signalée par CB-09. Le plancher est
    /// remonté au moment du clic, ce qui rouvre les écritures ; le motif et l’amplitude
    /// tombent sur la chaîne juste avant leur relâchement (NF525 art. 8) — un acquittement qui se fondait dans le
    /// journal ne laisserait aucune trace de l’heure écartée.</summary>
    public Task<FiscalControlSettings> AckClockAsync(Scope scope, Guid commandId, AckClock request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Fiscal, commandId, "fiscal.cb09-ack", request, async tx =>
        {
            // An acknowledgement without the fiscal-controls module is refused, not ignored,
            // unlike the silent skip in the clock check.
            if (!await tx.FiscalControlsReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Contrôles fiscaux non installés : lancez le serveur une fois avec --init-fiscal-controls. / المراقبة الجبائية غير مثبتة.", 409);
            // A missing request or missing reason becomes an empty string, so it fails the length
            // rule below.
            var reason = (request?.Reason ?? "").Trim();
            // The length is measured after trimming, so padding cannot reach the 5-character
            // minimum. Any control character, including line breaks, is rejected.
            if (reason.Length is < 5 or > 300 || reason.Any(char.IsControl))
                throw new RuleException("REASON_REQUIRED",
                    "Indiquez le motif de l’acquittement (5 à 300 caractères), par exemple « PC remis à l’heure après une panne ». / أدخل سبب الإقرار (من 5 إلى 300 حرف).", 422);
            // Taking the lock before re-reading the settings means two concurrent acknowledgements
            // cannot both act on the same floor.
            await tx.LockAsync("fiscal-settings", ct);
            var cur = await tx.FiscalControlSettingsAsync(ct);
            var now = _timeProvider.GetUtcNow();
            var last = await tx.LastFiscalAtAsync(now, cur.ClockFloorAt, cur.ClockIgnoreUpTo, ct);
            // This is the exact mirror of the CB-09 test. It only acknowledges a situation in
            // which the clock check would currently fail.
            if (last is not { } l || now >= l.AddSeconds(-1))
                throw new RuleException("CB09_NOTHING", "L’horloge est cohérente avec le dernier document : rien à acquitter. / الساعة متوافقة مع آخر وثيقة: لا شيء للإقرار.", 409);
            // From here on, documents up to `l` are ignored and the floor is moved to the
            // acknowledgement moment. The last document is reported again only once a newer one
            // exists.
            var next = cur with { ClockFloorAt = now, ClockIgnoreUpTo = l, ClockAckReason = reason,
                ClockAckBy = scope.UserId, Version = cur.Version + 1, UpdatedAt = now, UpdatedBy = scope.UserId };
            await tx.SaveFiscalControlSettingsAsync(next, ct);
            // The event is written in the same transaction as the new settings. An acknowledgement
            // cannot lift the check without leaving its trace.
            await tx.AddFiscalEventAsync(new FiscalEvent(Guid.NewGuid(), "CB-09", now, 0, null, null,
                $"Contrôle d’horloge acquitté : horloge {Local(now)}, dernier document {Local(l)} — motif : {reason}", scope.UserId, 0,
                $"إقرار مراقبة الساعة: الساعة {Local(now)}، آخر وثيقة {Local(l)} — السبب: {reason}"), ct);
            await tx.AuditAsync("fiscal.cb09-ack:" + Local(l), Guid.Empty, ct);
            return (next, Guid.Empty);
        }, ct);

    /// <summary>CB-11 : règlement espèces au‑dessus du plafond. Franchissement
    /// prévenu (ligne d’audit), inscrit au journal d’événements. Refusé sans confirmation explicite du poste :
    /// c’est lui seul qui sait qu’un paiement à la banque est matériellement possible — le serveur n’apprend jamais
    /// d’une case à cocher qu’il l’a été. Le client qui confirme lève l’en-tête avant de rejouer (<c>ConvertAsync</c>),
    /// multipaiement (<c>RecordPaymentsAsync</c>) — attribut <see cref="CashConfirmed"/>.</summary>
    internal async Task CashCeilingAsync(IUnitOfWork tx, Scope scope, long cashMinor, string what, string? number, string party,
        CancellationToken ct)
    {
        // A zero or negative cash amount never reaches the ceiling lookup. Neither does any
        // payment when fiscal data is absent.
        if (cashMinor <= 0 || !await tx.FiscalReadyAsync(ct)) return;
        var p = FiscalRules.At(await tx.FiscalParamsAsync(ct), "ESPECES.plafond_transaction", Today(_timeProvider));
        if (p is null) return;
        // The parameter is scaled by 100 into minor units and truncated by the cast. For example,
        // 1 000 000 becomes 100 000 000.
        var ceiling = (long)(FiscalRules.Number(p, 1_000_000m) * 100);
        // A ceiling of zero or below disables the check. An amount exactly equal to the ceiling
        // passes.
        if (ceiling <= 0 || cashMinor <= ceiling) return;
        // Without confirmation, the refusal is thrown before anything is recorded. The event and
        // the audit line below exist only for confirmed crossings.
        if (!CashConfirmed.Value)
            throw new RuleException("CB-11",
                $"Paiement en espèces de {Money(cashMinor)} : au-dessus du plafond de {Money(ceiling)} par opération (valeur à faire valider par votre comptable). Préférez un chèque ou un virement, ou confirmez pour enregistrer ce paiement en espèces. / دفع نقدي بمبلغ {Money(cashMinor)}: يتجاوز السقف {Money(ceiling)} للعملية الواحدة. يفضل الصك أو التحويل، أو أكد لتسجيل هذا الدفع نقدا.",
                409) { Details = new { amount = cashMinor, ceiling, confirmHeader = "X-Evsaria-Cash-Confirm" } };
        await tx.AddFiscalEventAsync(new FiscalEvent(Guid.NewGuid(), "CB-11", _timeProvider.GetUtcNow(), cashMinor,
            number, party, what, scope.UserId, ceiling, null), ct);
        // The audit key uses the document number when there is one, otherwise the description.
        await tx.AuditAsync("fiscal.cash-ceiling:" + (number ?? what), Guid.Empty, ct);
    }

    /// <summary>
    /// CB-10 : vente à perte. Un article encaissé au‑dessous de son prix de revient : l’opération passe
    /// mais l’écart est inscrit au journal d’événements pour la justification du contrôle.
    /// Sans socle fiscal rien — comportement inchangé.
    /// </summary>
    internal async Task BelowCostAsync(IUnitOfWork tx, Scope scope, IReadOnlyList<SaleLine> lines, string? number,
        string party, bool record, CancellationToken ct)
    {
        // Products that cannot be loaded are left out of `products` and so cannot be flagged.
        if (lines.Count == 0 || !await tx.FiscalControlsReadyAsync(ct)) return;
        var products = new Dictionary<Guid, Product>();
        foreach (var id in lines.Select(l => l.ProductId).Distinct())
            if (await tx.ProductAsync(id, false, ct) is { } p) products[id] = p;
        var today = Today(_timeProvider);
        // Franchise : le dernier coût d’achat antérieur à l’effet de la décision du VCI — mais la TVA non
        // remboursable de l’achat n’est pas « un article acheté entré en comptabilité avant cette date », et la
        // grille de l’administration du groupe (CTCA 169 bis) se lit TTC. Hors champ, le prix payé TTC ne compte
        // pas parmi les «prix de vente avant déduction de la TVA appliqués avant cette date» des conditions pour
        // vendre exonéré : le retour en arrière ne fait pas perdre le droit.
        bool noVat = false; DateOnly? since = null;
        // Costs are adjusted only under a regime without VAT, and only from that regime's
        // effective date.
        if (await tx.FiscalReadyAsync(ct) && FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), today) is { } reg
            && FiscalRules.NoVat(reg.Regime)) { noVat = true; since = reg.EffectiveFrom; }
        // The loop iterates over a copy, so replacing entries in `products` inside it is allowed.
        if (noVat) foreach (var (id, p) in products.ToArray())
        {
            var last = await tx.LastReceiptOfAsync(id, ct);
            // `&&` binds tighter than `||`. A product is skipped when its last receipt is on or
            // after the regime start, or when its cost is zero or negative.
            if (last is (var at, _) && CashDayRules.Day(at) >= since || p.CostMinor <= 0) continue;
            // The receipt's own rate is used when recorded, otherwise the product's rate.
            var tax = last is (_, var rate) && rate is { } r ? r : p.TaxBps;
            // Cost is grossed up by the rate in basis points. For example, cost 10000 at 1900 bps
            // gives 11900.
            products[id] = p with { CostMinor = Rules.Round((decimal)p.CostMinor * (10000 + tax) / 10000m) };
        }
        var hits = BelowCostRules.Find(lines, products);
        if (hits.Count == 0) return;
        var unitFr = noVat ? "prix payé" : "HT";
        var costFr = noVat ? "prix de revient TTC" : "prix de revient";
        if (record) foreach (var h in hits)
            await tx.AddFiscalEventAsync(new FiscalEvent(Guid.NewGuid(), "CB-10", _timeProvider.GetUtcNow(),
                Rules.Round((decimal)(h.CostMinor - h.UnitNetMinor) * h.QuantityMilli / 1000m), number, party,
                $"{h.Reference} — {h.Name} : vendu {Money(h.UnitNetMinor)} l’unité ({unitFr}), {costFr} {Money(h.CostMinor)}",
                scope.UserId, h.CostMinor,
                $"{h.Reference} — {h.Name}: بيع بـ {Money(h.UnitNetMinor)} للوحدة، سعر التكلفة {Money(h.CostMinor)}"), ct);
        // "silent" only suppresses the on-screen notice. Events are still recorded above when
        // `record` is set.
        if ((await tx.FiscalControlSettingsAsync(ct)).BelowCost == "silent") return;
        // At most three references are listed. With five hits the notice reads "A, B, C (+2)".
        var alert = string.Join(", ", hits.Take(3).Select(h => h.Reference)) + (hits.Count > 3 ? $" (+{hits.Count - 3})" : "");
        Notices.Value?.Add($"Prix sous le prix de revient : {alert}. / سعر أقل من سعر التكلفة: {alert}.");
    }

    /// <summary>
    /// Mode de paiement planifié et droit de timbre (comptant seul — l’art 50 CRODET porte sur
    /// « les opérations de vente au comptant »). Un document négocié émis comptant prévient la perte de statut
    /// émetteur ; les timbres en règlement mixte suivent chaque ligne payée.
    /// </summary>
    internal async Task<Sale> PlanPaymentAsync(IUnitOfWork tx, Sale s, string? mode, long received, FiscalContext fiscal,
        CancellationToken ct, bool explicitMode = true)
    {
        var m = PaymentModes.Check(mode);
        // Une somme reçue ramenée à Cash sans avoir été demandée fait un encaissement espèces inventé à la
        // déclaration — ni chèque ni virement n’ont été passés.
        if (received > 0)
        {
            // A received amount covering the total makes the payment Cash, anything less makes it
            // Mixed.
            var derived = received >= s.Totals.TotalMinor ? "Cash" : "Mixed";
            if (m is null) m = derived;
            else if (m is not ("Cash" or "Mixed")) // cash-like : deux modes où une somme reçue peut être espèces
            {
                // An explicit non-cash mode combined with a received amount is an error. An
                // implied one is silently replaced by the derived mode.
                if (explicitMode)
                    throw new RuleException("PAYMENT_MODE",
                        "Une somme reçue en espèces à la facturation demande le mode « Espèces » (ou « Mixte »), pas « " + PaymentModes.Label(m).Item1 + " ». / مبلغ نقدي يتطلب طريقة « نقدا » أو « مختلط ».", 409);
                m = derived;
            }
        }
        long planned = 0;
        var on = (await StampPolicyAsync(tx, ct)).Item1;
        // Only Cash and Mixed carry stamp duty, and only while the policy is on.
        if (m == "Cash" && on)
            planned = StampDutyRules.Compute(s.Totals.TotalMinor, fiscal.Stamp);
        else if (m == "Mixed" && on && received > 0)
            planned = s.StampDutyMinor > 0 ? s.StampDutyMinor
                : StampDutyRules.Compute(Math.Min(received, s.Totals.TotalMinor), fiscal.Stamp);
        return s with { PlannedPayment = m, PlannedStampMinor = planned };
    }

    /// <summary>
    /// Règlements d’une vente prêts à imprimer : les encaissements (espèces, chèque, virement)
    /// et les timbres rattachés. Lus à part : ce ne sont pas des lignes de vente, elles ne le deviennent pas.
    /// </summary>
    public async Task<(IReadOnlyList<PrintPayment> items, long dueMinor)> SalePrintPaymentsAsync(Scope scope, Sale sale, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var pays = await tx.PaymentsAsync(sale.Id, ct);
        var stamps = await tx.StampDutiesAsync(sale.Id, ct);
        var list = pays.OrderBy(p => p.At).Select(p => new PrintPayment(p.At,
            p.SettlementReversal ? "CreditTransferReversal" : p.Kind, p.AmountMinor,
            stamps.Where(d => d.PaymentId == p.Id).Sum(d => d.AmountMinor), null)).ToList();
        // Un imprimé doit aussi raconter les répartitions sans règlement : le droit de timbre a été débité, puis
        // remboursé sans encaissement, paiement différé ou ancien versement non espèces.
        foreach (var d in stamps.Where(d => (d.PaymentId is null || !pays.Any(p => p.Id == d.PaymentId)) && d.AmountMinor != 0))
            list.Add(new PrintPayment(d.At, "Refund", 0, d.AmountMinor, null));
        // Le solde se lit sur les avoirs actifs, pas sur les contre-passations : celles-ci annulent le remboursement
        // en espèces ou le rachat de points — deux écritures de sens inverse qui ne ramènent pas la dette.
        var credit = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
        // Payments and refunds are merged and then re-sorted, so refunds appear at their own
        // dates.
        return (list.OrderBy(p => p.At).ToArray(), CustomerCreditRules.Due(sale, pays.Sum(p => p.AmountMinor), credit));
    }

    /// <summary>NIF du client, s’il est renseigné ; <c>null</c> pour un particulier ou un passager.</summary>
    internal static async Task<string?> NifAsync(IUnitOfWork tx, Guid? customerId, CancellationToken ct) =>
        customerId is { } id && await tx.CustomerAsync(id, ct) is { Details.TaxId: { Length: > 0 } tax } ? tax.Trim() : null;

    /// <summary>Ajoute le document à la chaîne de sa série quand le contrôle fiscal est installé — dans la
    /// transaction du document, donc au même coup d’horloge que lui.</summary>
    internal static async Task ChainAsync(IUnitOfWork tx, string series, Guid docId, string number, DateTimeOffset at,
        Func<string, string> content, Guid? customerId, CancellationToken ct)
    {
        if (!await tx.FiscalControlsReadyAsync(ct)) return;
        var nif = await NifAsync(tx, customerId, ct);
        // The lock is per series, so appends to one chain are serialized without blocking other
        // series.
        await tx.LockAsync("fiscal-chain:" + series, ct);
        await tx.AppendFiscalChainAsync(series, docId, number, at, content(nif), nif, ct);
    }

    /// <summary>
    /// A sale is chained at its posting time, not at the time it is created.
    /// </summary>
    internal static Task ChainSaleAsync(IUnitOfWork tx, string series, Sale s, CancellationToken ct) =>
        ChainAsync(tx, series, s.Id, s.Number, s.PostedAt, n => FiscalChain.OfSale(s, n), s.CustomerId, ct);

    /// <summary>L’avoir entre dans la chaîne comme un document signé à sa ligne — une remise qui relierait ses
    /// voisines en contournerait la clôture de mois.</summary>
    internal static Task ChainCreditAsync(IUnitOfWork tx, CustomerCredit c, CancellationToken ct) =>
        ChainAsync(tx, "avoir", c.Id, c.Number, c.At, n => FiscalChain.OfCredit(c, n), c.CustomerId, ct);

    /// <summary>Empreinte courte d’un document dans sa chaîne — <c>null</c> hors chaîne.</summary>
    public async Task<string?> FingerprintAsync(Scope scope, Guid docId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var e = await tx.FiscalFingerprintAsync(docId, ct);
        return e is null ? null : FiscalChain.Short(e);
    }

    /// <summary>Première seconde de l’année <c>y</c> dans le fuseau des journées de caisse (Algérie, +1 h fixe) :
    /// l’archive civile suit le calendrier civil (NF525 §7) — UTC ferait partir la <c>N+1</c> du copier des
    /// documents de la nuit du 31 et imposerait deux remises.</summary>
    private static (DateTimeOffset, DateTimeOffset) YearRange(int y) =>
        (new DateTimeOffset(new DateTime(y, 1, 1), CashDayRules.Algiers).ToUniversalTime(),
         new DateTimeOffset(new DateTime(y + 1, 1, 1), CashDayRules.Algiers).ToUniversalTime());
}
