/*
 * Builds two read-only fiscal reports from the tenant schema: a purchases journal for a date
 * range, and a preparatory État 104 that lists one calendar year's sales by client. Both open a
 * reader for the caller's scope and return an Etat built from bilingual French/Arabic texts,
 * columns and rows. The reader fills @t and @s in every query itself, because the calls never pass
 * them. The journal reads supplier invoices through SQL and supplier credits through a helper,
 * then passes the rows to Journal. État 104 takes revenue events from FiscalRevenue and resolves a
 * customer for each one, then emits a per-client summary, an unidentified-operations total and a
 * per-document detail section.
 */
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Text.Json;

namespace Evsaria.Postgres;

/// <summary>
/// États fiscaux algériens lus à la demande dans le schéma locatif ; rien n’est écrit.
/// </summary>
public static partial class FiscalReports
{
    /// <summary>Journal des achats : factures fournisseurs et avoirs de la période.</summary>
    public static async Task<Etat> PurchasesJournalAsync(NpgsqlDataSource src, Scope scope, DateOnly from, DateOnly to, CancellationToken ct)
    {
        Period(from, to);
        await using var r = await OpenAsync(src, scope, ct);
        // The bounds form a half-open range. Moving the end to the start of the day after `to`
        // lets the query's `< @to` keep every invoice dated on the last day. For `from` D and `to`
        // E, invoices from Start(D) up to, but not including, Start(E+1) are kept.
        var f = Start(from);
        var t = Start(to.AddDays(1));
        var regimes = await RegimesAsync(r, ct);
        var rows = new List<JRow>();
        // The supplier tax id prefers details.taxId over the top-level taxId. The LEFT JOIN keeps
        // invoices whose supplier row is absent, and their null name becomes "" below. {{NT}} is
        // replaced by a NotTradeSql predicate on alias i, and the NOT excludes the invoices it
        // matches.
        await using (var c = r.Q(
            """
            SELECT i.payload::text,coalesce(su.payload->'details'->>'taxId',su.payload->>'taxId'),su.payload->>'name' FROM evsaria_l0.supplier_invoices i
            LEFT JOIN evsaria_l0.suppliers su ON su.tenant_id=i.tenant_id AND su.id=i.supplier_id
            WHERE i.tenant_id=@t AND i.site_id=@s AND (i.payload->>'invoiceDate')::timestamptz>=@f AND (i.payload->>'invoiceDate')::timestamptz<@to AND NOT {{NT}}
            """.Replace("{{NT}}", NotTradeSql.OnlyInvoice("i")), ("f", f), ("to", t)))
        {
            await using var rd = await c.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                var inv = JsonSerializer.Deserialize<SupplierInvoice>(rd.GetString(0), Wire.Json)!;
                // Any status other than the three listed, including null, is shown as still to
                // pay.
                var etat = inv.Status switch
                {
                    "Paid" => new EtatText("Payée", "مدفوعة"),
                    "PartiallyPaid" => new EtatText("Payée en partie", "مدفوعة جزئيا"),
                    "Cancelled" => new EtatText("ANNULÉE", "ملغاة"),
                    _ => new EtatText("À payer", "للدفع"),
                };
                // النظام المسجل على الفاتورة، وإلا النظام الساري في تاريخها.
                var regime = inv.FiscalRegime ?? FiscalRules.RegimeAt(regimes, CashDayRules.Day(inv.InvoiceDate))?.Regime;
                // When the regime has no VAT, the status label gets a suffix saying the VAT is not
                // deductible. The amounts themselves are left unchanged.
                var valueAddedTax = FiscalRules.NoVat(regime);
                // Cancelled invoices stay in the journal but carry no rate groups, a zero stamp
                // and a zero total, so they appear without adding to any sum. They are flagged
                // "bad". Active invoices are grouped with sign +1.
                rows.Add(new JRow(inv.InvoiceDate, inv.Number, new EtatText("Facture", "فاتورة"), rd.IsDBNull(2) ? "" : rd.GetString(2),
                    rd.IsDBNull(1) ? null : rd.GetString(1), inv.Status == "Cancelled" ? new Dictionary<int, (long, long)>() : Group(LinesOf(inv), 1),
                    inv.Status == "Cancelled" ? 0 : inv.StampMinor, inv.Status == "Cancelled" ? 0 : inv.TotalMinor,
                    valueAddedTax ? new EtatText($"{etat.Fr} — TVA non déductible (régime sans TVA)", $"{etat.Ar} — الرسم غير قابل للخصم") : etat,
                    inv.Status == "Cancelled" ? "bad" : null));
            }
        }

        // Supplier credits dated within the same range come paired with their source invoice. The
        // supplier is then loaded with one query per credit.
        foreach (var (cr, inv) in await CreditsWithInvoiceAsync(r, f, t, ct))
        {
            var su = (await r.Json<Supplier>("SELECT payload::text FROM evsaria_l0.suppliers WHERE tenant_id=@t AND id=@i", ct, ("i", cr.SupplierId))).FirstOrDefault();
            // Prorata spreads the credit amount over the rates of the invoice lines, and sign -1
            // makes each group negative. The stamp is zero and the total is minus the credit
            // amount, so a credit cancels part of its invoice in the column sums. Each credit is
            // flagged "info".
            rows.Add(new JRow(cr.At, cr.Number, new EtatText("Avoir fournisseur", "تخفيض المورد"), su?.Name ?? "", su?.Details?.TaxId ?? su?.TaxId,
                Group(Prorata(LinesOf(inv).ToArray(), cr.AmountMinor, inv), -1), 0, -cr.AmountMinor,
                new EtatText($"Avoir sur {inv.Number} (réparti au prorata)", $"تخفيض على {inv.Number} (موزع بالتناسب)"), "info"));
        }

        // "JA" is the report code. The French and Arabic notes each append three specific lines
        // after the shared Note0 lines.
        return Journal("JA", "Journal des achats", "دفتر المشتريات", from, to, rows, true,
        [
            .. Note0Fr,
            "Une ligne par facture fournisseur (date de facture) ; avoirs fournisseurs en négatif, répartis au prorata des taux de leur facture.",
            "Régime sans TVA (IFU) à la date de la facture : TVA non déductible.",
            "Droit de timbre (colonne Timbre) : payé au fournisseur avec la facture et compris dans le TTC ; frais à part, sans TVA déductible, hors G50 (c’est le vendeur qui le déclare).",
        ],
        [
            .. Note0Ar,
            "سطر لكل فاتورة مورد (تاريخ الفاتورة)؛ تخفيضات الموردين بالسالب، موزعة حسب معدلات فاتورتها.",
            "نظام بدون رسم (الضريبة الجزافية) في تاريخ الفاتورة: الرسم غير قابل للخصم.",
            "حقوق الطابع (عمود الطابع): تُدفع للمورد مع الفاتورة وهي ضمن المبلغ مع الرسم؛ مصاريف منفصلة، بدون رسم قابل للخصم، خارج G50 (البائع هو من يصرح بها).",
        ]);
    }

    /// <summary>
    /// Returns the half-open range from Start of January 1 of the year to Start of January 1 of the
    /// next year.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) CalendarYear(int year)
    {
        // Years 2000 through 2100 are accepted. For example, 1999 raises INVALID_PERIOD with
        // status 422, while 2100 passes.
        if (year is < 2000 or > 2100)
            throw new RuleException("INVALID_PERIOD", "Année invalide. / سنة غير صالحة.", 422);
        return (Start(new DateOnly(year, 1, 1)), Start(new DateOnly(year + 1, 1, 1)));
    }

    /// <summary>
    /// Returns object, so a party with no Arabic name shows as a plain string and one with an
    /// Arabic name shows as a bilingual EtatText.
    /// </summary>
    private static object PartyName(string name, PartnerDetails? details) =>
        string.IsNullOrWhiteSpace(details?.NameAr) ? name : new EtatText(name, details!.NameAr!);

    /// <summary>
    /// Blank parts are dropped before joining. An address with a blank city yields the address
    /// alone, and when both are blank the result is "".
    /// </summary>
    private static string PartyAddress(PartnerDetails? details, string? fallback = null) =>
        string.Join(", ", new[] { details?.Address ?? fallback, details?.City }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// The invariant culture keeps the yyyy-MM-dd text stable whatever the server's locale is.
    /// </summary>
    private static string ReportDay(DateTimeOffset at) => CashDayRules.Day(at).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// État 104 préparatoire : ventes de l’année civile par client, avec le détail des pièces.
    /// </summary>
    public static async Task<Etat> Etat104Async(NpgsqlDataSource src, Scope scope, int year, CancellationToken ct)
    {
        // Yearly events are read over the calendar-year range, together with the context that
        // Rates needs later.
        var (from, to) = CalendarYear(year);
        await using var r = await OpenAsync(src, scope, ct);
        var context = await FiscalRevenue.ContextAsync(r.C, r.Tx, r.T, r.S, ct);
        var events = await FiscalRevenue.EventsAsync(r.C, r.Tx, r.T, r.S, from, to, ct);
        // الإشعار الدائن دون زبون: يُستعاد الزبون من البيع الأصلي.
        var saleIds = events.Where(e => e.Credit is { CustomerId: null }).Select(e => e.Credit!.SaleId).Distinct().ToArray();
        // Maps an original sale id to its customer, used for credits recorded without a customer.
        // The query only runs when at least one such credit exists.
        var sourceCustomers = new Dictionary<Guid, Guid>();
        if (saleIds.Length > 0)
        {
            await using var sales = r.Q("""
                SELECT id, (payload->>'customerId')::uuid FROM evsaria_l0.sales
                WHERE tenant_id=@t AND site_id=@s AND id=ANY(@ids) AND payload->>'customerId' IS NOT NULL
                """, ("ids", saleIds));
            await using var rd = await sales.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct)) sourceCustomers.Add(rd.GetGuid(0), rd.GetGuid(1));
        }

        var ticketIds = events.Where(e => e.Ticket is not null).Select(e => e.Ticket!.Id).Distinct().ToArray();
        var ticketCustomers = new Dictionary<Guid, Guid>();
        // Both link tables are probed first. When either is absent, no ticket can get a customer
        // this way, and the report still builds.
        if (ticketIds.Length > 0 && await r.Has("ticket_invoice_links", ct) && await r.Has("ticket_invoices", ct))
        {
            // Cancelled ticket invoices are excluded. IS DISTINCT FROM also keeps invoices whose
            // status is null.
            await using var links = r.Q("""
                SELECT l.ticket_id, i.customer_id FROM evsaria_l0.ticket_invoice_links l
                JOIN evsaria_l0.ticket_invoices i ON (i.tenant_id, i.site_id, i.id)=(l.tenant_id, l.site_id, l.invoice_id)
                WHERE l.tenant_id=@t AND l.site_id=@s AND l.ticket_id=ANY(@ids) AND i.payload->>'status' IS DISTINCT FROM 'Cancelled'
                """, ("ids", ticketIds));
            await using var rd = await links.ExecuteReaderAsync(ct);
            // Rows with a null customer are skipped. Dictionary.Add throws if the same ticket id
            // comes back twice.
            while (await rd.ReadAsync(ct))
                if (!rd.IsDBNull(1)) ticketCustomers.Add(rd.GetGuid(0), rd.GetGuid(1));
        }

        var movements = new List<ClientMovement>(events.Count);
        foreach (var e in events)
        {
            long amount = 0, taxAmount = 0;
            // Rates yields amount and tax per rate for the event. Their sums give the event's net
            // and VAT.
            foreach (var (_, _, lineAmount, lineTax) in FiscalRevenue.Rates(e, context))
            { amount += lineAmount; taxAmount += lineTax; }
            // Events whose net and tax are both zero are dropped, so they count in neither section
            // nor in the operation count.
            if (amount == 0 && taxAmount == 0) continue;
            // Customer resolution order is: the sale's customer, then the credit's customer, then
            // the customer of the credit's original sale, else Guid.Empty. Below, a ticket that is
            // still unresolved takes the customer of its active invoice, and GetValueOrDefault
            // leaves Guid.Empty when there is none.
            var customer = (e.Sale?.CustomerId ?? e.Credit?.CustomerId)
                ?? (e.Credit?.SaleId is Guid saleId && sourceCustomers.TryGetValue(saleId, out var found) ? found : Guid.Empty);
            // دون زبون: تُنسب التذكرة إلى زبون فاتورتها السارية.
            if (customer == Guid.Empty && e.Ticket is { } ticket)
                customer = ticketCustomers.GetValueOrDefault(ticket.Id);
            movements.Add(new ClientMovement(customer, e, amount, taxAmount));
        }

        // Only resolved ids are looked up. The query filters on tenant only, so the customer cards
        // are shared across sites.
        var loaded = await r.Json<Customer>("SELECT payload::text FROM evsaria_l0.customers WHERE tenant_id=@t AND id=ANY(@ids)", ct,
            ("ids", movements.Select(m => m.CustomerId).Where(id => id != Guid.Empty).Distinct().ToArray()));
        var customers = loaded.ToDictionary(x => x.Id);
        // الزبون العابر يُعامل كعملية دون زبون محدد.
        for (var i = 0; i < movements.Count; i++)
            if (WalkInRules.Is(customers.GetValueOrDefault(movements[i].CustomerId))) movements[i] = movements[i] with { CustomerId = Guid.Empty };
        // After walk-in customers are reset to Guid.Empty, each movement lands in exactly one of
        // these two arrays.
        var clientMovements = movements.Where(m => m.CustomerId != Guid.Empty).ToArray();
        var noClientMovements = movements.Where(m => m.CustomerId == Guid.Empty).ToArray();
        var groups = clientMovements.GroupBy(m => m.CustomerId).ToArray();
        var rows = new List<System.Collections.Generic.IReadOnlyList<object>>();
        var flags = new List<string?>();
        var missing = new EtatText("Fiche introuvable", "بطاقة الزبون غير موجودة");
        object ClientName(Guid id) =>
            customers.GetValueOrDefault(id) is { } found ? PartyName(found.Name, found.Details) : missing;
        // Clients are sorted by name, ignoring case, and the customer id breaks ties. This gives a
        // fixed order even for clients whose card is missing and who therefore have no name.
        foreach (var g in groups.OrderBy(g => customers.GetValueOrDefault(g.Key)?.Name, System.StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key))
        {
            var details = customers.GetValueOrDefault(g.Key)?.Details;
            var address = PartyAddress(details);
            // A missing card leaves details null, so all four fields are null and the client is
            // marked incomplete.
            var incomplete = new[] { details?.TaxId, details?.RegistrationNumber, details?.ArticleId, details?.Address }.Any(string.IsNullOrWhiteSpace);
            // flags is index-parallel to rows and gives each row its display flag.
            flags.Add(incomplete ? "warn" : null);
            // The eight cells match the eight columns declared below, in the same order.
            rows.Add([ClientName(g.Key), details?.TaxId, details?.RegistrationNumber, details?.ArticleId, address,
                g.Sum(m => m.Net), g.Sum(m => m.Tax), incomplete ? new EtatText("À compléter", "بيانات ناقصة") : null]);
        }
        // The totals cover only client-linked movements. Unidentified operations are summed in
        // their own section.
        IReadOnlyList<object?> totals = [new EtatText("Total", "المجموع"), null, null, null, null, clientMovements.Sum(m => m.Net), clientMovements.Sum(m => m.Tax), null];
        var columns = new EtatCol[]
        {
            new("Nom ou raison sociale", "الاسم واللقب أو التسمية", "text"), new("NIF", "رقم التعريف الجبائي", "text"),
            new("RC", "السجل التجاري", "text"), new("Article d’imposition", "المادة الضريبية", "text"), new("Adresse", "العنوان", "text"),
            new("Montant annuel HT", "المبلغ السنوي خارج الرسم", "money"), new("TVA facturée", "الرسم على القيمة المضافة المفوتر", "money"), new("Fiche", "البطاقة", "text"),
        };
        var sections = new List<EtatSection>
        {
            new("Ventes enregistrées par client", "المبيعات المسجلة حسب الزبون", columns, rows, totals, flags),
        };
        // The unidentified section is added only when at least one such movement exists. It has a
        // single row: the count, net and VAT.
        if (noClientMovements.Length > 0)
            sections.Add(new EtatSection("Opérations sans client identifié", "عمليات دون زبون محدد",
                [new EtatCol("Opérations", "العمليات", "int"), new EtatCol("Montant HT", "المبلغ خارج الرسم", "money"), new EtatCol("TVA", "الرسم على القيمة المضافة", "money")],
                [new object?[] { noClientMovements.Length, noClientMovements.Sum(m => m.Net), noClientMovements.Sum(m => m.Tax) }],
                null, null));
        // Detail rows are ordered by event time, then by document number compared ordinally, so
        // lines on the same date keep a stable order.
        var detailRows = clientMovements.OrderBy(m => m.Event.At).ThenBy(m => FiscalDocumentNumber(m.Event), StringComparer.Ordinal)
            .Select(IReadOnlyList<object?> (m) => [ReportDay(m.Event.At), FiscalDocumentNumber(m.Event),
                FiscalMovementLabel(m.Event.Kind), ClientName(m.CustomerId),
                m.Net, m.Tax]).ToArray();
        sections.Add(new EtatSection("Détail des opérations rattachées à un client", "تفاصيل العمليات المرتبطة بزبون",
                [new EtatCol("Date", "التاريخ", "date"), new EtatCol("Pièce", "الوثيقة", "text"),
                    new EtatCol("Type", "النوع", "text"), new EtatCol("Client", "الزبون", "text"),
                    new EtatCol("Montant HT", "المبلغ خارج الرسم", "money"), new EtatCol("TVA", "الرسم على القيمة المضافة", "money")],
            detailRows, null, null));

        // The incomplete-card KPI counts "warn" flags, which is the same as the number of
        // incomplete clients in the summary.
        return new Etat("etat104", "État 104 — détail des clients (préparatoire)", "كشف 104 — تفاصيل الزبائن (تحضيري)", $"Année civile {year}", $"السنة المدنية {year}",
            [new EtatKpi("Clients", "الزبائن", groups.Length, null, "int"),
                new EtatKpi("Fiches à compléter", "بطاقات بياناتها ناقصة", flags.Count(flag => flag == "warn"), "warn", "int"),
                new EtatKpi("HT rattaché aux clients", "المبلغ خارج الرسم للعمليات المرتبطة بزبائن", clientMovements.Sum(m => m.Net), null, "money"),
                new EtatKpi("TVA rattachée aux clients", "الرسم على القيمة المضافة للعمليات المرتبطة بزبائن", clientMovements.Sum(m => m.Tax), null, "money")],
            sections,
            [
                "Vérifiez le détail des pièces pour retenir les seules opérations réalisées dans les conditions de gros à déclarer. Les données enregistrées ne distinguent pas systématiquement le gros du détail.",
                "Les annulations, avoirs et extournes figurent à leur date. Sans client sur le ticket, la facture active de ce ticket donne le rattachement client. Ce rattachement peut évoluer si la facture change et le montant est compté une seule fois.",
                "Les fiches clients sont relues à la date de consultation. Les opérations sans client identifié sont présentées séparément.",
            ],
            [
                "راجع تفاصيل الوثائق لتحديد العمليات المنجزة في ظروف البيع بالجملة الواجب التصريح بها. البيانات المسجلة لا تميز دائما بين الجملة والتجزئة.",
                "تعرض الإلغاءات والإشعارات الدائنة وعكسها حسب تاريخها. إذا لم تحدد التذكرة زبونا، تنسب إلى زبون الفاتورة السارية المرتبطة بها. وقد يتغير هذا الربط عند تغيير الفاتورة، ويحسب المبلغ مرة واحدة.",
                "تعرض بيانات الزبائن الحالية. تلخص العمليات دون زبون محدد في قسم مستقل.",
            ]);
    }

    /// <summary>
    /// The reversal number takes precedence, then the sale number, then the credit number.
    /// </summary>
    private static string FiscalDocumentNumber(FiscalRevenue.Ev e) => e.ReversalNumber ?? e.Sale?.Number ?? e.Credit.Number;
}
