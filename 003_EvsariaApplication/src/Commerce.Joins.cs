namespace Evsaria.Application;

/// <summary>
/// The store, clock and fault probe that the constructor of Commerce.ChequeRepresentation.cs sets, and the other
/// names the Commerce files give them.
/// </summary>
public sealed partial class Commerce
{
    readonly IStore _dataStore;
    readonly TimeProvider _timeProvider;

    IStore store => _dataStore;
    IStore db => _dataStore;
    IStore database => _dataStore;
    IStore uow => _dataStore;
    IStore _uow => _dataStore;
    TimeProvider clock => _timeProvider;
    TimeProvider _clock => _timeProvider;

    /// <summary>The unit of work seen through its purchase-cancellation side (PgUnit is both).</summary>
    static IPurchaseCancellationUnit Pcu(IUnitOfWork tx) => (IPurchaseCancellationUnit)tx;

    /// <summary>
    /// Runs work in one write unit of the store and commits it; a throw leaves nothing written.
    /// The write wrappers of the other files (InTransactionAsync, WriteAsync, RunAtomicAsync, Tx,
    /// ExecuteTransactionAsync, ModifyAsync…) come here.
    /// </summary>
    async Task<T> InTransactionAsync<T>(Scope scope, Func<IUnitOfWork, Task<T>> work, CancellationToken ct)
    {
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var result = await work(tx);
        _faults.Hit("before-commit");
        await tx.CommitAsync(ct);
        return result;
    }
}

public sealed partial class Commerce
{
    /// <summary>The sup_flags kind under which drawer openings are kept (Commerce.DrawerExpensesFab.cs).</summary>
    private const string DrawerKind = "drawer";

    // Auto-parts price import (Commerce.PcImportCores): the brand of a supplier reference, the reference without
    // its brand prefix and the family of a part name are Commerce.WorkOrderCompletion's ReferenceBrand, stripRef and pieceCat.
    private static string Brand(string reference, Supplier sup) { var c = new BrandSource { sup = sup }; return ReferenceBrand(reference, ref c); }
    private static string RefWithoutBrand(string reference) => stripRef(reference);
    private static string Fam(string name) => pieceCat(name);

    // The supplier card the import duties are booked to, matched by name (Commerce.ImportDossiers; ImpReceiveRules' "Douanes" debt).
    private const string DutiesSupplierName = "Douanes";

    // Trade-doc kinds of the habillement stock files (Commerce.HaLocalStockGrants-41), read and written under these names.
    private const string HaLinksKind = "ha.stockLinks";
    private const string HaLinksHistoryKind = "ha.stockLinksHistory";
    private const string HaLocalKind = "ha.localStock";
    private const string HaLocalGrantKind = "ha.localGrant";
    private const string HaReceiptTraceKind = "ha.receiptTrace";
    // The transfer documents are the "ha.coreTransfers" kind that HaTransferReadAsync reads (Commerce.HaTransferGuards).
    private const string HaTransferKind = "ha.coreTransfers";
    // Reason prefix of the stock issues that reserve a shop sale's local stock (Commerce.HaLocalLedgerRead), recognised by Commerce.HaPosCheckout.
    private const string HaLocalReservedReason = "Réserve locale habillement · ";

    // The identity of a habillement model (Commerce.HaTransferGuards's HaIdentity): an anonymous type once, compared as JSON.
    private sealed record HaModelIdentity<TId, TGrid, TColors, TArchived>(TId id, TGrid grid, TColors colors, TArchived archived);

    /// <summary>A sale whose stock the habillement POS ledger keeps (a "ha.pos" trade doc under the sale id) is changed
    /// only through the habillement POS: the native cancel, return and correction paths refuse it.</summary>
    private static async Task HaPosGuardNativeMutationAsync(IUnitOfWork tx, Guid saleId, CancellationToken ct)
    {
        if (await tx.TradeDocsReadyAsync(ct) && await tx.TradeDocAsync(HaPosKind, saleId, false, ct) is not null)
            throw HaPosError("HA_POS_NATIVE_REFUSED", "Ce ticket est suivi par la caisse habillement : modifiez-le depuis la caisse habillement.", "هذه التذكرة تتبعها صندوق الألبسة: عدّلها من صندوق الألبسة.", 409);
    }

    // Status and movement-kind names the back-office files take with nameof(...) (Commerce.BoSalesAndCash, Commerce.FreshWasteReturns):
    // only the names are used, as the stored strings.
    private enum SaleStatus { Posted, Cancelled }
    private enum CashSessionStatus { Open, Closed }
    private enum ExpenseStatus { Active, Cancelled }
    private enum LotMovementKind { WriteOff, WriteOffCancel }
    private enum MovementKind { Receipt, LotWriteOff }

    // Rules.Text as the Commerce files call it unqualified (Commerce.HaExpectedStock's Text(JsonElement, key) hides it otherwise).
    private static string Text(string value, string label, int max) => Rules.Text(value, label, max);

    // The sync state Commerce.LotTracking reports in EntityResult.Version for the lot-tracking switch.
    private static class Synced { public const int LocalOnly = 0; public const int Yes = 1; }

    // Marker put at the head of the note of a migrated furniture order whose price was raised to its deposits
    // (Commerce.FabOrderPayments's FabLegacy; the Arabic half of the note says the same: يرجى التحقق).
    private const string FabLegacyCheck = "À vérifier";
}

public sealed partial class Commerce
{
    /// <summary>Add, Rename, Merge or Delete of a catalogue family (Commerce.FabOrderPayments's ChangeFamilyAsync): the carriers
    /// of the old label move in one statement, the registry follows; system families are never touched.</summary>
    private async Task<(FamilyChangeResult, Guid)> ApplyFamilyChangeAsync(IUnitOfWork tx, ChangeFamily request, CancellationToken ct)
    {
        if (!await tx.FamiliesReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED",
                "Registre des familles non installé sur cette base : lancer le serveur une fois avec --init-families. "
                + "/ سجل العائلات غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-families.", 422);
        static RuleException Reserved(string name) => new("FAMILY_RESERVED",
            $"« {name} » est une famille tenue par Evsaria. / « {name} » عائلة يسيرها Evsaria.", 409);
        static RuleException Exists(string name) => new("FAMILY_EXISTS",
            $"La famille « {name} » existe déjà : fusionnez plutôt. / العائلة « {name} » موجودة: قم بالدمج.", 409);
        await tx.LockTenantAsync("families", ct);
        var rows = await tx.FamilyRowsAsync(ct);
        FamilyRow? Find(string? label) => label is null ? null : rows.FirstOrDefault(r => FamilyRules.Fold(r.Label) == FamilyRules.Fold(label));
        if (request.Action == "Add")
        {
            var name = FamilyRules.Name(request.Name ?? request.Family);
            if (FamilyRules.IsSystem(name)) throw Reserved(name);
            if (Find(name) is not null) throw Exists(name);
            await tx.RegisterFamilyAsync(name, ct);
            return (new FamilyChangeResult("Add", name, "", 0, 0), FamilyEntity(name));
        }
        var source = Find(request.Family) ?? throw new RuleException("FAMILY_NOT_FOUND",
            "Famille introuvable. Rechargez la liste. / العائلة غير موجودة. أعد تحميل القائمة.", 404);
        if (FamilyRules.IsSystem(source.Label)) throw Reserved(source.Label);
        string to;
        if (request.Action == "Rename")
        {
            to = FamilyRules.Name(request.Name);
            if (FamilyRules.IsSystem(to)) throw Reserved(to);
            if (Find(to) is { } other && other.Key != source.Key) throw Exists(to);
        }
        else if (request.Action == "Merge")
        {
            var target = Find(request.Target) ?? throw new RuleException("FAMILY_NOT_FOUND",
                "Famille cible introuvable. / العائلة الهدف غير موجودة.", 404);
            if (target.Key == source.Key) throw new RuleException("INVALID_REQUEST",
                "Choisissez une autre famille cible. / اختر عائلة هدف أخرى.", 422);
            if (FamilyRules.IsSystem(target.Label)) throw Reserved(target.Label);
            to = target.Label;
        }
        else
        {
            // Delete: the carriers become unclassified only when asked for (NoFamily).
            if (source.Active + source.Archived > 0 && !request.NoFamily)
                throw new RuleException("FAMILY_NOT_EMPTY",
                    $"« {source.Label} » contient encore des articles. / « {source.Label} » ما زالت تحتوي على مواد.", 409);
            to = "";
        }
        var (moved, movedArchived) = await tx.MoveFamilyAsync(source.Key, to, ct);
        await tx.UnregisterFamilyAsync(source.Key, ct);
        if (to.Length > 0) await tx.RegisterFamilyAsync(to, ct);
        _faults.Hit("after-family-change");
        return (new FamilyChangeResult(request.Action, to, source.Label, moved, movedArchived), FamilyEntity(to.Length > 0 ? to : source.Label));
    }
}

public sealed partial class Commerce
{
    // The system family of free lines (ChangeFamily.System: "Lignes libres"; Commerce.TillPricing, Commerce.Free).
    private const string FreeLineFamily = "Lignes libres";
}

public sealed partial class Commerce
{
    /// <summary>The treasury account the "Cheque" method is mapped to on a day (Commerce.SalesChainEdits): the mapping in force
    /// that day, the latest effective date then the latest set time winning, as Commerce+Fabrication reads them.</summary>
    private static Guid? ChequeAccountFor(DateOnly day, IReadOnlyList<MethodMapping> mappings) =>
        mappings.Where(m => m.Method == "Cheque" && m.EffectiveFrom <= day)
            .OrderByDescending(m => m.EffectiveFrom).ThenByDescending(m => m.SetAt)
            .Select(m => (Guid?)m.AccountId).FirstOrDefault();

    /// <summary>A sale that is the source of a document correction is changed only through its active
    /// correcting document, never again through the chain edit (Commerce.SalesChainEdits), as the return paths refuse it.</summary>
    private static async Task RequireLegacyCorrectionPathAsync(IUnitOfWork tx, Sale sale, CancellationToken ct)
    {
        if ((await tx.DocumentCorrectionsAsync(sale.Id, ct)).Any(c => c.SourceId == sale.Id))
            throw CorrectionPath("Ce document appartient à une correction. Modifiez le document actif.",
                "هذه الوثيقة تابعة لتصحيح. عدّل الوثيقة السارية.");
    }
}

public sealed partial class Commerce
{
    /// <summary>An order line recalculated without VAT at the same TTC (Commerce.FiscalContext's RecalcOrderNoVatAsync):
    /// the line total stays, all of it is net, the unit price becomes the final one and the code "non applicable".</summary>
    private static SaleLine NoVatLine(CustomerOrder order, SaleLine l) => l with
    {
        PriceMinor = PosPricing.Included(order.PricingMode) ? l.PriceMinor : Rules.Round((decimal)l.PriceMinor * (10000 + l.TaxBps) / 10000m),
        TaxBps = 0, NetMinor = l.TotalMinor, TaxMinor = 0, TaxCode = "NON_APPLICABLE", TaxRef = null,
    };
}

public sealed partial class Commerce
{
    /// <summary>The fiscal parameters whose code starts with prefix (any case) in force during [from, to]: the
    /// value in force on the first day, then every later one that took effect up to the last day (Commerce.TicketStampControls).</summary>
    private static IReadOnlyList<FiscalParam> FiscalParamsIn(IReadOnlyList<FiscalParam> all, string prefix, DateOnly from, DateOnly to) =>
        all.Where(p => p.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(p => p.Code).Distinct()
            .SelectMany(code => all.Where(p => p.Code == code && p.EffectiveFrom > from && p.EffectiveFrom <= to)
                .OrderBy(p => p.EffectiveFrom).Prepend(FiscalRules.At(all, code, from)).OfType<FiscalParam>())
            .ToArray();
}

public sealed partial class Commerce
{
    /// <summary>A product's quantity in one warehouse of a habillement transfer (Commerce.HrEmployeeRecords), as
    /// HaTransferProductsAsync read it: the transit warehouse, the departure or the arrival one.</summary>
    private static long Qty(Guid warehouseId, HaTransferOrigin origin, HaTransferProduct product) =>
        warehouseId == HabillementTransferTransit.WarehouseId ? product.Transit
        : warehouseId == origin.FromWarehouseId ? product.From
        : warehouseId == origin.ToWarehouseId ? product.To
        : throw HaTransferCorrupt();
}

public sealed partial class Commerce
{
    /// <summary>The declaration calendar an invoice's correction is held to (Commerce.InvoiceCorrections): the regime in force on
    /// the invoice's day, the G50 day (1-28, default 20) and the G12 bis day/month (default 20/01), read as
    /// Echeances reads them; without the fiscal tables, no regime and the defaults.</summary>
    private static async Task<(string? Regime, int G50Day, (int Day, int Month) G12bis)> CorrectionPeriodAsync(IUnitOfWork tx, Sale sale, CancellationToken ct)
    {
        if (!await tx.FiscalReadyAsync(ct)) return (null, 20, (20, 1));
        var day = CashDayRules.Day(sale.PostedAt);
        var parameters = await tx.FiscalParamsAsync(ct);
        var g50 = Math.Clamp((int)FiscalRules.Number(FiscalRules.At(parameters, "ECHEANCE.G50", day), 20m), 1, 28);
        return (FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), day)?.Regime, g50,
            Echeances.DayMonth(FiscalRules.At(parameters, "ECHEANCE.G12bis", day), 20, 1));
    }

    /// <summary>The first day a fiscal regime was registered for (the earliest active decision), null without one.</summary>
    private static async Task<DateOnly?> FirstRegimeDayAsync(IUnitOfWork tx, CancellationToken ct) =>
        await tx.FiscalReadyAsync(ct)
            ? (await tx.FiscalRegimesAsync(ct)).Where(FiscalRules.Active).Select(r => (DateOnly?)r.EffectiveFrom).Min()
            : null;
}

public sealed partial class Commerce
{
    /// <summary>
    /// The fiscal controls panel (Commerce.FiscalAlerts) on an open unit, written on Core's FiscalAlert after Commerce.FiscalControlsPanel's
    /// copy: PC clock behind the last fiscal document (CB-09), IFU threshold (CB-02/CB-03) and excluded activity
    /// (CB-04), professional clients without mentions (CB-07), below-cost sales and cash over the ceiling (CB-10/CB-11),
    /// corrected invoices (FC).
    /// </summary>
    private async Task<FiscalControlsView> FiscalControlsReadAsync(Scope scope, IUnitOfWork tx, CancellationToken ct)
    {
        var alerts = new List<FiscalAlert>();
        var now = _timeProvider.GetUtcNow();
        var today = Today(_timeProvider);
        var ready = await tx.FiscalControlsReadyAsync(ct);
        var fiscal = await tx.FiscalReadyAsync(ct);
        var parameters = fiscal ? await tx.FiscalParamsAsync(ct) : [];
        var regime = fiscal ? FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), today) : null;
        var settings = ready ? await tx.FiscalControlSettingsAsync(ct) : new FiscalControlSettings();
        // CB-09: the clock may not stand more than a second behind the last fiscal document.
        if (ready && await tx.LastFiscalAtAsync(now, settings.ClockFloorAt, settings.ClockIgnoreUpTo, ct) is { } doc && now < doc.AddSeconds(-1))
            alerts.Add(new FiscalAlert("CB-09", "bad", "Vérifiez la date et l’heure du PC", "تحقق من تاريخ وساعة الحاسوب",
                $"L’horloge du serveur indique le {Local(now)}, avant le dernier document fiscal ({Local(doc)}). La facturation est bloquée tant que l’horloge n’est pas corrigée. Si l’heure du PC est juste (le document précédent avait été daté à tort), le responsable peut acquitter ce contrôle avec un motif.",
                $"ساعة الخادم تشير إلى {Local(now)} قبل آخر وثيقة جبائية ({Local(doc)}). الفوترة متوقفة حتى تصحيح الساعة. إذا كانت الساعة صحيحة، يمكن للمسؤول الإقرار بهذه المراقبة مع ذكر السبب."));
        if (regime is not null && FiscalRules.IsIfu(regime.Regime))
        {
            // The year's turnover against the regime's threshold ("IFU.seuil" / "IFU_AE.seuil", in DA).
            var (start, end) = YearRange(today.Year);
            var (gross, _) = await tx.RevenueAsync(start, end, ct);
            var threshold = (long)(FiscalRules.Number(FiscalRules.At(parameters, regime.Regime + ".seuil", today), regime.Regime == "IFU_AE" ? 5000000m : 8000000m) * 100m);
            var pct = threshold > 0 ? (decimal)gross * 100m / threshold : 0m;
            if (pct >= 100m)
                alerts.Add(new FiscalAlert("CB-03", "bad", "Seuil IFU dépassé : voyez votre comptable (passage au réel)",
                    "تم تجاوز سقف الضريبة الجزافية: راجع محاسبك (الانتقال إلى النظام الحقيقي)",
                    $"Chiffre d’affaires {today.Year} : {Money(gross)}, soit {pct:0.#} % du seuil de {Money(threshold)} ({FiscalRules.Label(regime.Regime)}).",
                    $"رقم أعمال {today.Year}: {Money(gross)}، أي {pct:0.#} % من السقف {Money(threshold)}.",
                    AmountMinor: gross, Hash: "#parametres/fiscalite", Label: "Régime fiscal", LabelAr: "النظام الجبائي"));
            else if (pct >= 80m)
                alerts.Add(new FiscalAlert("CB-02", "warn", "Chiffre d’affaires proche du seuil IFU", "رقم الأعمال يقترب من سقف الضريبة الجزافية",
                    $"Chiffre d’affaires {today.Year} : {Money(gross)}, soit {pct:0.#} % du seuil de {Money(threshold)}. Au-delà, l’IFU ne s’applique plus : préparez le passage au réel avec votre comptable.",
                    $"رقم أعمال {today.Year}: {Money(gross)}، أي {pct:0.#} % من السقف {Money(threshold)}. حضر الانتقال إلى النظام الحقيقي مع محاسبك.",
                    AmountMinor: gross, Hash: "#fiscalite/g12bis", Label: "Voir la G12 bis", LabelAr: "عرض G12 مكرر"));
            // CB-04: an activity the IFU excludes (case-insensitive), or wholesale run under the IFU.
            var excluded = FiscalRules.Excluded(FiscalRules.At(parameters, "IFU.activites_exclues", today));
            var hit = regime.Activity is { Length: > 0 } a && excluded.Any(x => a.Contains(x, StringComparison.OrdinalIgnoreCase)) ? regime.Activity : null;
            if (hit is null && (await tx.ModuleSettingsAsync(ct)).Activity == "gros")
                hit = excluded.FirstOrDefault(x => x.Contains("gros", StringComparison.OrdinalIgnoreCase));
            if (hit is not null)
                alerts.Add(new FiscalAlert("CB-04", "bad", "Activité exclue de l’IFU", "نشاط مستثنى من الضريبة الجزافية",
                    $"L’activité « {hit} » est exclue de l’IFU : votre régime (« {FiscalRules.Label(regime.Regime)} ») doit être revu avec votre comptable (régime réel).",
                    $"النشاط « {hit} » مستثنى من الضريبة الجزافية الوحيدة: راجع نظامك الجبائي مع محاسبك.",
                    Hash: "#parametres/fiscalite", Label: "Régime fiscal", LabelAr: "النظام الجبائي"));
        }
        // CB-07: professional clients missing a mandatory mention.
        var incomplete = (await tx.CustomersAsync(ct)).Where(c => !c.Archived && MentionRules.CustomerMissing(c.Details).Count > 0).OrderBy(c => c.Name).ToArray();
        if (incomplete.Length > 0)
            alerts.Add(new FiscalAlert("CB-07", "warn", "Clients professionnels sans mentions obligatoires", "زبائن مهنيون بدون البيانات الإلزامية",
                $"{incomplete.Length} client(s) professionnel(s) sans RC, NIF, NIS, AI ou adresse : les identifiants sont facultatifs et leur absence donne un avertissement à la création du document.",
                $"{incomplete.Length} زبون مهني بدون بيانات إلزامية: المعرفات اختيارية وغيابها يظهر تنبيها عند إنشاء الوثيقة.", incomplete.Length, 0,
                $"#tiers?id={incomplete[0].Id}", "Aller à la fiche client", "الذهاب إلى بطاقة الزبون",
                [.. incomplete.Take(30).Select(c => new FiscalAlertItem(
                    $"{c.Name} — manque : {string.Join(", ", MentionRules.CustomerMissing(c.Details))}", $"#tiers?id={c.Id}",
                    TextAr: $"{c.Name} — ناقص: {string.Join("، ", MentionRules.CustomerMissing(c.Details))}"))]));
        // CB-10 / CB-11: the events the sale paths record over the last 30 days.
        if (ready)
            foreach (var (code, title, titleAr, level) in new[]
            {
                ("CB-10", "Ventes sous le prix de revient (30 derniers jours)", "مبيعات بأقل من سعر التكلفة (30 يوما)", "info"),
                ("CB-11", "Paiements en espèces au-dessus du plafond (30 derniers jours)", "مدفوعات نقدية فوق السقف (30 يوما)", "warn"),
            })
            {
                var rows = await tx.FiscalEventsAsync(code, now.AddDays(-30), 500, ct);
                if (rows.Count == 0) continue;
                alerts.Add(new FiscalAlert(code, level, title, titleAr,
                    code == "CB-10"
                        ? $"{rows.Count} ligne(s) vendue(s) sous le prix de revient : manque à gagner {Money(rows.Sum(e => e.AmountMinor))}."
                        : $"{rows.Count} paiement(s) en espèces au-dessus du plafond, confirmé(s), pour {Money(rows.Sum(e => e.AmountMinor))}. Montrez-les à votre comptable.",
                    code == "CB-10" ? $"{rows.Count} سطر بيع بأقل من سعر التكلفة." : $"{rows.Count} دفع نقدي فوق السقف (مؤكد).",
                    rows.Count, rows.Sum(e => e.AmountMinor),
                    Items: [.. rows.Take(30).Select(e => new FiscalAlertItem(
                        $"{e.Number ?? "—"} — {CashDayRules.Day(e.At):dd/MM/yyyy}" + (e.Detail is { Length: > 0 } d ? " — " + d : ""),
                        null, e.AmountMinor, e.At, e.DetailAr))]));
            }
        // FC: the invoices corrected over the last 366 days, each with its latest correction.
        if (await tx.InvoiceCorrectionsReadyAsync(ct))
        {
            var recent = (await tx.SaleCorrectionListAsync(now.AddDays(-366), 500, ct)).GroupBy(c => c.SaleId).Select(g => g.First())
                .Select(c => new CorrectedInvoiceRow(c.SaleId, c.Number, c.CustomerName ?? "", c.Version, c.At, c.ByName ?? "", c.Reason,
                    c.Changes, c.DateBefore, c.DateAfter, c.TotalBefore, c.TotalAfter)).ToArray();
            if (recent.Length > 0)
                alerts.Add(new FiscalAlert("FC", "info", "Factures corrigées (12 derniers mois)", "الفواتير المصححة (12 شهرا)",
                    $"{recent.Length} correction(s) de facture : le numéro est gardé et l’ancienne version est conservée (fiche de la facture, « Historique des corrections »). Montrez cette liste à votre comptable.",
                    $"{recent.Length} تصحيح فاتورة: الرقم محفوظ والنسخة السابقة محفوظة (بطاقة الفاتورة، « سجل التصحيحات »). اعرض هذه القائمة على محاسبك.",
                    recent.Length, Items: [.. recent.Take(50).Select(x => new FiscalAlertItem(CorrectionText(x, false), $"#ventes?doc=F:{x.SaleId}", 0, x.At, CorrectionText(x, true)))]));
        }
        return new FiscalControlsView(ready, regime?.Regime ?? "", FiscalRules.Label(regime?.Regime ?? ""), now, alerts,
            alerts.Count(a => a.Level != "info"), await IfuTileCoreAsync(tx, ct) ?? new { }, settings, scope.Can(Permission.AccountingWrite));
    }
}
