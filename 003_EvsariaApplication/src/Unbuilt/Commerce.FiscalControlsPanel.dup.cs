/*
 * Builds the read-only fiscal controls panel for one user scope, through a single read session
 * that every check shares and that is disposed when the method returns. Each check reads its own
 * data, decides whether a rule is broken and, if so, appends one FiscalAlert carrying French and
 * Arabic text, an optional link target and at most a few dozen detail items. The clock checks and
 * the stored control settings depend on the ready flag; the IFU, customer, stamp, event and
 * correction checks run regardless. The finished list, its count of non-info alerts, the current
 * regime, the IFU tile and the caller's accounting-write permission are packed into one
 * FiscalControlsView.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Panneau « Contrôles fiscaux » : contrôles d’intégrité en lecture seule
    /// (horloge, seuil IFU, mentions des clients, droit de timbre, événements
    /// fiscaux, factures corrigées).
    /// </summary>
    public async Task<FiscalControlsView> LoadFiscalControlsView(IUserScope scope, CancellationToken ct = default)
    {
        // The permission check runs before the read session is opened, so nothing is read for a
        // scope that fails it.
        RequireFiscalReader(scope);
        // All later queries, including those made inside TicketStampNowAsync,
        // CorrectedInvoicesAsync and IfuTileCoreAsync, go through this one reader; await using
        // disposes it on return or on an exception.
        await using var reader = await foundation_.BeginReadAsync(scope, ct);
        var alerts = new List<FiscalAlert>();
        // Both now and today come from the injected clock, so tests can fix the time that every
        // window and comparison below uses.
        var now = clock_.GetUtcNow();
        var today = Today(clock_);
        // When this is false, no clock check runs and the panel reports the fallback settings
        // below.
        var ready = await reader.FiscalControlsReadyAsync(ct);
        var fiscalParams = await reader.FiscalParamsAsync(ct);
        var fiscalRegimes = await reader.FiscalRegimesAsync(ct);
        var regimeToday = Evsaria.Core.FiscalRules.RegimeAt(fiscalRegimes, today);
        // The fallback leaves the clock floor and ignore bounds null; they are read only inside
        // the ready branches, so the nulls never reach a query.
        FiscalControlSettings settings = ready
            ? await reader.FiscalControlSettingsAsync(ct)
            : new FiscalControlSettings("warn", 0, null, null, null, null, null, null);
        // CB-09 : l’horloge du PC ne doit pas être antérieure au dernier
        // document fiscal enregistré. Le message dit la cause et le remède :
        // corriger l’horloge du PC.
        if (ready)
        {
            // The floor and ignore bounds from the settings let the query leave out documents that
            // should not count as the latest one.
            var lastDoc = await reader.LastFiscalAtAsync(
                now, settings.ClockFloorAt, settings.ClockIgnoreUpTo, ct);
            // Allows one second of slack: with the last document at 10:00:00.5 and now at
            // 10:00:00, the bound is 09:59:59.5 and no alert is raised; with now at 09:59:59 the
            // alert is raised.
            if (lastDoc is { } doc && now < doc.AddSeconds(-1))
            {
                alerts.Add(new FiscalAlert(
                    "CB-09", "bad",
                    "Vérifiez la date et l’heure du PC",
                    "تحقق من تاريخ وساعة الحاسوب",
                    $"L’horloge du serveur indique le {Local(now)}, avant le dernier document fiscal ({Local(doc)}). La facturation est bloquée tant que l’horloge n’est pas corrigée. Si l’heure du PC est juste (le document précédent avait été daté à tort), le responsable peut acquitter ce contrôle avec un motif.",
                    $"ساعة الخادم تشير إلى {Local(now)} قبل آخر وثيقة جبائية ({Local(doc)}). الفوترة متوقفة حتى تصحيح الساعة. إذا كانت الساعة صحيحة، يمكن للمسؤول الإقرار بهذه المراقبة مع ذكر السبب."));
            }
        }
        // CB-09F : documents datés de plus d’un jour après l’horloge. Ils ne
        // bloquent pas la facturation ; la liste est à montrer au comptable.
        if (ready)
        {
            // The message calls future[0] the latest document, so the order in which the reader
            // returns the rows matters.
            var future = await reader.FutureFiscalDocsAsync(now, ct);
            // This pattern is false for both a null list and an empty one.
            if (future is { Count: > 0 })
            {
                // The count gives the full total, while the item list is cut to 30 entries.
                alerts.Add(new FiscalAlert(
                    "CB-09F", "warn",
                    "Documents datés dans le futur",
                    "وثائق مؤرخة في المستقبل",
                    $"{future.Count} document(s) fiscal(aux) daté(s) de plus d’un jour après l’horloge du serveur (dernier : {future[0].Number} du {Local(future[0].DueAt)}). Ils ne bloquent pas la facturation, mais leur date est sans doute fausse : montrez-les à votre comptable.",
                    $"{future.Count} وثيقة جبائية مؤرخة بأكثر من يوم بعد ساعة الخادم (آخرها {future[0].Number} بتاريخ {Local(future[0].DueAt)}). لا توقف الفوترة لكن تاريخها خاطئ على الأرجح: اعرضها على محاسبك.",
                    count: future.Count,
                    items: [.. future.Take(30).Select(x => new FiscalAlertItem(
                        $"{x.Number} — {Local(x.DueAt)}", null, 0, x.DueAt,
                        $"{x.Number} — {Local(x.DueAt)}"))]));
            }
        }
        // CA.7 : en IFU, le chiffre d’affaires net de l’année est comparé au
        // plafond daté des paramètres fiscaux.
        if (regimeToday is { } regime && Evsaria.Core.FiscalRules.IsIfu(regime.Regime))
        {
            // The window is the calendar year of today, so revenue restarts from zero each
            // January.
            var (start, end) = YearRange(today.Year);
            var (gross, refunded) = await reader.RevenueAsync(start, end, ct);
            // Net revenue is the gross total less the refunded total for the same window.
            var revenue = gross - refunded;
            var threshold = IfuTax.ThresholdMinor(regime.Regime,
                                                 fiscalParams, today);
            // A threshold of zero or less gives 0 %, which avoids a division by zero and raises
            // neither alert. The decimal cast keeps the fraction: 8,500,000 against 10,000,000
            // gives 85 %, so CB-02 is raised.
            var pct = threshold > 0 ? (decimal)revenue * 100m / threshold : 0m;
            // The bands do not overlap: 100 % and above raises only CB-03, and 80 % up to just
            // under 100 % raises only CB-02.
            if (pct >= 100m)
            {
                alerts.Add(new FiscalAlert(
                    "CB-03", "bad",
                    "Seuil IFU dépassé : voyez votre comptable (passage au réel)",
                    "تم تجاوز سقف الضريبة الجزافية: راجع محاسبك (الانتقال إلى النظام الحقيقي)",
                    $"Chiffre d’affaires {today.Year} : {Money(revenue)}, soit {pct:0.#} % du seuil de {Money(threshold)} ({Core.FiscalRules.Label(regime.Regime)}).",
                    $"رقم أعمال {today.Year}: {Money(revenue)}، أي {pct:0.#} % من السقف {Money(threshold)}.",
                    amount: revenue,
                    target: "#parametres/fiscalite",
                    actionLabel: "Régime fiscal", actionLabelAr: "النظام الجبائي"));
            }
            else if (pct >= 80m)
            {
                alerts.Add(new FiscalAlert(
                    "CB-02", "warn",
                    "Chiffre d’affaires proche du seuil IFU",
                    "رقم الأعمال يقترب من سقف الضريبة الجزافية",
                    $"Chiffre d’affaires {today.Year} : {Money(revenue)}, soit {pct:0.#} % du seuil de {Money(threshold)}. Au-delà, l’IFU ne s’applique plus : préparez le passage au réel avec votre comptable.",
                    $"رقم أعمال {today.Year}: {Money(revenue)}، أي {pct:0.#} % من السقف {Money(threshold)}. حضر الانتقال إلى النظام الحقيقي مع محاسبك.",
                    amount: revenue,
                    target: "#fiscalite/g12bis", actionLabel: "Voir la G12 bis", actionLabelAr: "عرض G12 مكرر"));
            }
            // A regime entry with no activity text cannot match here and falls through to the
            // module settings check.
            var activity = regime.Activity;
            // The excluded list is read from the parameter in force today, so a dated change to
            // the list applies from its own date.
            var excluded = Evsaria.Core.FiscalRules.Excluded(
                Evsaria.Core.FiscalRules.At(fiscalParams, "IFU.activites_exclues", today));
            // A match is any excluded entry found inside the activity text, ignoring case. The
            // alert then quotes the whole activity, not the entry that matched.
            var excludedHit = activity is { Length: > 0 } && excluded.Any(x => activity.Contains(x, StringComparison.OrdinalIgnoreCase))
                ? activity : null;
            // Sinon, le commerce de gros déclaré dans les réglages du module
            // est exclu lui aussi.
            if (excludedHit is null)
            {
                // Module settings are read only when the regime's activity has no match.
                var moduleSettings = await reader.ModuleSettingsAsync(ct);
                // This is an exact, case-sensitive comparison.
                if (moduleSettings.Activity == "gros")
                {
                    // The first excluded entry that contains "gros" is quoted; if no entry does,
                    // excludedHit stays null and no alert is raised.
                    excludedHit = excluded.FirstOrDefault(
                        x => x.Contains("gros", StringComparison.OrdinalIgnoreCase));
                }
            }
            if (excludedHit is not null)
            {
                alerts.Add(new FiscalAlert(
                    "CB-04", "bad",
                    "Activité exclue de l’IFU",
                    "نشاط مستثنى من الضريبة الجزافية",
                    $"L’activité « {excludedHit} » est exclue de l’IFU : votre régime (« {Evsaria.Core.FiscalRules.Label(regime.Regime)} ») doit être revu avec votre comptable (régime réel).",
                    $"النشاط « {excludedHit} » مستثنى من الضريبة الجزافية الوحيدة: راجع نظامك الجبائي مع محاسبك.",
                    target: "#parametres/fiscalite", actionLabel: "Régime fiscal", actionLabelAr: "النظام الجبائي"));
            }
        }
        // CB-07 : un client professionnel sans RC, NIF, NIS, AI ni adresse
        // prête à confusion. Les identifiants sont facultatifs à la
        // création : c’est un signal, pas un blocage.
        var customers = await reader.CustomersAsync(ct);
        // Archived customers are skipped. Sorting by name makes incomplete[0], the target of the
        // action link, the first name alphabetically.
        var incomplete = customers
            .Where(c => !c.Archived && Evsaria.Core.MentionRules.CustomerMissing(c.Details).Count > 0)
            .OrderBy(c => c.Name)
            .ToArray();
        if (incomplete.Length > 0)
        {
            alerts.Add(new FiscalAlert(
                "CB-07", "warn",
                    "Clients professionnels sans mentions obligatoires",
                    "زبائن مهنيون بدون البيانات الإلزامية",
                    $"{incomplete.Length} client(s) professionnel(s) sans RC, NIF, NIS, AI ou adresse : les identifiants sont facultatifs et leur absence donne un avertissement à la création du document.",
                    $"{incomplete.Length} زبون مهني بدون بيانات إلزامية: المعرفات اختيارية وغيابها يظهر تنبيها عند إنشاء الوثيقة.", incomplete.Length, 0,
                target: $"#tiers?id={incomplete[0].Id}", actionLabel: "Aller à la fiche client", actionLabelAr: "الذهاب إلى بطاقة الزبون", items: [.. incomplete.Take(30).Select(c =>
                    new FiscalAlertItem(
                        $"{c.Name} — manque : {string.Join(", ", Evsaria.Core.MentionRules.CustomerMissing(c.Details))}",
                        $"#tiers?id={c.Id}",
                        titleAr: $"{c.Name} — ناقص: {string.Join("، ", Evsaria.Core.MentionRules.CustomerMissing(c.Details))}"))]));
        }
        // CB-08 : ventes de l’année payées en espèces dont le droit de timbre
        // dû selon le barème daté n’a pas été perçu. Les tickets ne comptent
        // que si le timbre des tickets est actif, depuis son activation.
        var (stampStart, stampEnd) = YearRange(today.Year);
        // Stamp duty is checked over the same calendar year as the IFU revenue.
        var stampRows = await reader.CashStampRowsAsync(stampStart, stampEnd, ct);
        var short_ = new List<(string Number, DateTimeOffset At, long Due)>();
        // With no company record, the ticket stamp is treated as off and asOf stays null.
        var company = await reader.CompanyReadyAsync(ct) ? await reader.CompanyAsync(ct) : null;
        var (stampLive, stampSince) = company is not null
            ? await TicketStampNowAsync(reader, company, ct)
            : (false, null);
        // The ticket stamp start date is taken from TicketStampNowAsync, then from the time of the
        // last matching audit entry, then from the company's last update.
        DateTimeOffset? asOf = stampLive
            ? stampSince ?? await reader.LastAuditAtAsync("fiscal.stamp-tickets", ct) ?? company!.UpdatedAt
            : null;
        foreach (var row in stampRows)
        {
            // A row that was charged any stamp at all is left out, even if that amount was lower
            // than the duty now computed.
            if (row.AlreadyCharged > 0)
                continue;
            // Cash rows are always checked. Other rows are checked only while the ticket stamp is
            // on, and only from asOf onward.
            if (!row.Cash && (!stampLive || row.At < asOf))
                continue;
            // The scale is the one in force on the row's cash day, so a scale change during the
            // year applies only to rows on or after that day.
            var dueAmount = StampDutyRules.Compute(
                row.Amount,
                Evsaria.Core.FiscalRules.Scale(Evsaria.Core.FiscalRules.At(
                    fiscalParams, "TIMBRE.bareme", CashDayRules.Day(row.At))));
            // Rows whose computed duty is zero are dropped and do not count toward the alert.
            if (dueAmount > 0)
                short_.Add((row.Number, row.At, dueAmount));
        }
        if (short_.Count > 0)
        {
            // The total sums every short row, while the items show the 30 most recent, newest
            // first.
            alerts.Add(new FiscalAlert(
                "CB-08", "warn",
                "Ventes en espèces sans droit de timbre",
                "مبيعات نقدية بدون حق الطابع",
                $"{short_.Count} document(s) payé(s) en espèces depuis le 1er janvier sans droit de timbre alors qu’il était dû (factures{(stampLive ? " et tickets" : "")}) : {Money(short_.Sum(x => x.Due))} non perçus. Vérifiez le réglage du droit de timbre (fiche entreprise, Fiscalité) avec votre comptable.",
                $"{short_.Count} بيع نقدي منذ 1 جانفي بدون حق الطابع رغم استحقاقه: {Money(short_.Sum(x => x.Due))} غير محصلة.",
                count: short_.Count, amount: short_.Sum(x => x.Due),
                target: "#parametres/fiscalite",
                actionLabel: "Réglage du timbre", actionLabelAr: "إعداد الطابع",
                items: [.. short_.OrderByDescending(x => x.At).Take(30).Select(x =>
                    new FiscalAlertItem(
                        $"{x.Number} — {Local(x.At)} — timbre dû {Money(x.Due)}",
                        amount: x.Due, occurredAt: x.At,
                        titleAr: $"{x.Number} — {Local(x.At)} — طابع مستحق {Money(x.Due)}"))]));
        }
        // CB-10 / CB-11 : événements fiscaux des 30 derniers jours, rattachés
        // à leur document.
        foreach (var (eventCode, title, titleAr, level) in new[]
        {
            ("CB-10", "Ventes sous le prix de revient (30 derniers jours)", "مبيعات بأقل من سعر التكلفة (30 يوما)", "info"),
            ("CB-11", "Paiements en espèces au-dessus du plafond (30 derniers jours)", "مدفوعات نقدية فوق السقف (30 يوما)", "warn"),
        })
        {
            // Each code is queried over the last 30 days with a limit of 500 rows, so the count
            // and the amount cover at most 500 events.
            var rows = await reader.FiscalEventsAsync(eventCode, now.AddDays(-30), 500, ct);
            if (rows.Count > 0)
            {
                // An item shows an amount only when it is positive. The date is taken from the
                // stored DateTime of At, without any change of offset.
                alerts.Add(new FiscalAlert(
                    eventCode, level, title, titleAr,
                    eventCode == "CB-10"
                        ? $"{rows.Count} ligne(s) vendue(s) sous le prix de revient : manque à gagner {Money(rows.Sum(e => e.AmountMinor))}."
                        : $"{rows.Count} paiement(s) en espèces au-dessus du plafond, confirmé(s), pour {Money(rows.Sum(e => e.AmountMinor))}. Montrez-les à votre comptable.",
                    eventCode == "CB-10" ? $"{rows.Count} سطر بيع بأقل من سعر التكلفة." : $"{rows.Count} دفع نقدي فوق السقف (مؤكد).",
                    count: rows.Count, amount: rows.Sum(e => e.AmountMinor),
                    items: [.. rows.Take(30).Select(e => new FiscalAlertItem(
                        $"{DocHandle(e.SourceTable!, e.SourceId)} — {DateOnly.FromDateTime(e.At.DateTime):dd/MM/yyyy}" + (e.AmountMinor > 0 ? $" — {Money(e.AmountMinor)}" : ""),
                        $"#ventes?doc={DocHandle(e.SourceTable!, e.SourceId)}", e.AmountMinor, e.At))]));
            }
        }
        // FC / TICKTS.9 : une facture corrigée garde son numéro et
        // l’ancienne version est conservée avec sa date et son motif.
        // La liste des corrections récentes est l’ouverture de cette
        // trace pour le comptable (sa fiche garde le journal complet).
        if (await reader.InvoiceCorrectionsReadyAsync(ct))
        {
            // The correction window is 366 days, so it still covers a full year when the year has
            // 29 February, and the query returns at most 500 rows.
            var recent = await CorrectedInvoicesAsync(
                reader, now.AddDays(-366), 500, ct);
            if (recent is { Count: > 0 })
            {
                // This list shows up to 50 items, against 30 for the other alerts.
                alerts.Add(new FiscalAlert(
                    "FC", "info",
                    "Factures corrigées (12 derniers mois)",
                    "الفواتير المصححة (12 شهرا)",
                    $"{recent.Count} correction(s) de facture : le numéro est gardé et l’ancienne version est conservée (fiche de la facture, « Historique des corrections »). Montrez cette liste à votre comptable.",
                    $"{recent.Count} تصحيح فاتورة: الرقم محفوظ والنسخة السابقة محفوظة (بطاقة الفاتورة، « سجل التصحيحات »). اعرض هذه القائمة على محاسبك.",
                    count: recent.Count,
                    items: [.. recent.Take(50).Select(x => new FiscalAlertItem(
                        CorrectionText(x, false),
                        $"#ventes?doc=F:{x.SaleId}",
                        occurredAt: x.At,
                        titleAr: CorrectionText(x, true)))]));
            }
        }
        var controls = settings;
        var creditRegimeCode = regimeToday?.Regime;
        var creditRegimeLabel = Evsaria.Core.FiscalRules.Label(regimeToday?.Regime);
        var creditAlerts = alerts;
        // Only warn and bad alerts are counted. CB-10 and FC are info and so never add to this
        // count, though they still appear in the list.
        var creditCount = alerts.Count(a => a.Level != "info");
        // The IFU tile is computed through the same reader, after all the checks have run.
        var ifu = await IfuTileCoreAsync(reader, ct);
        // The last argument tells the view whether this scope holds the accounting-write
        // permission.
        return new FiscalControlsView(
            ready,
            creditRegimeCode,
            creditRegimeLabel,
            now,
            creditAlerts,
            creditCount,
            ifu,
            controls,
            scope.Can(Permission.AccountingWrite));
    }
}
