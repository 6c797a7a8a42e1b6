/*
 * Implements the catalogue-family and fiscal use cases of Commerce: assigning articles to
 * families, building a FiscalContext for a given instant, and applying it to products, order lines
 * and sales. FiscalContextAsync is the shared entry point: it reads the regime, VAT rates, stamp
 * scale and the customer's franchise into one FiscalContext, which ApplyFiscal, RequireNoVat,
 * RequireNoVatOrder and Freeze then consume. Stamp duty is handled cumulatively per sale: the
 * correction stamp rows give the base and amount already recorded, and new charges or adjustments
 * are the scale applied to the new total minus what was already collected. Writes go through
 * ExecuteAsync with a command id, while the reads open their own read transaction.
 */
using System.Security.Cryptography;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Les cas d'usage : orchestrent le métier (Evsaria.Core) et les ports. Aucun accès base ici.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Checks run in a fixed order: module installed, ids and name parsed, system-reserved names
    /// refused, then the tenant "families" lock is taken before the existing labels are read.
    /// </summary>
    public Task<FamilyAssignResult> AssignFamilyAsync(Scope scope, Guid commandId, AssignFamily request, CancellationToken ct = default)
        => ExecuteAsync<FamilyAssignResult>(scope, Permission.ManageCatalog, commandId, "family.assigned", request, async tx =>
        {
            if (!await tx.FamiliesReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Registre des familles non installé sur cette base : lancer le serveur une fois avec --init-families. "
                    + "/ سجل العائلات غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-families.", 422);
            var ids = FamilyRules.AssignIds(request?.ProductIds);
            var name = FamilyRules.Name(request.Family);
            if (FamilyRules.IsSystem(name))
                throw new RuleException("FAMILY_RESERVED",
                    $"« {name} » est une famille tenue par Evsaria : choisissez-en une autre. / « {name} » عائلة يسيرها Evsaria: اختر عائلة أخرى.", 409);
            await tx.LockTenantAsync("families", ct);
            // A name whose Fold value matches a stored label reuses that label's spelling, so
            // differently written forms of one family end up under a single label.
            var fold = FamilyRules.Fold(name);
            var rows = await tx.FamilyRowsAsync(ct);
            var existing = rows.FirstOrDefault(r => FamilyRules.Fold(r.Label) == fold);
            var label = existing?.Label ?? name;
            // found is compared with the requested id count, so any missing article fails the
            // whole command; reserved names an article already held in a system family.
            var (all, archived, found, reserved) = await tx.AssignFamilyAsync(ids, label, ct);
            if (found != ids.Length)
                throw new RuleException("ARTICLE_NOT_FOUND",
                    "Un des articles cochés n’existe plus. Rechargez la liste. / إحدى المواد المحددة لم تعد موجودة. أعد تحميل القائمة.", 404);
            if (reserved != null)
                throw new RuleException("FAMILY_RESERVED",
                    $"Un des articles cochés est dans « {reserved} », une famille tenue par Evsaria : il ne se range pas ailleurs. "
                    + $"/ إحدى المواد المحددة في « {reserved} »، عائلة يسيرها Evsaria: لا يمكن نقلها.", 409);
            await tx.RegisterFamilyAsync(label, ct);
            // Named hook point reached only after the assignment and the registration have both
            // succeeded.
            _faults.Hit("after-family-assign");
            // The last flag is true only when no stored label matched, i.e. the family is new; the
            // second element is the stable id derived from the label.
            return (new FamilyAssignResult(label, all, archived, existing == null), FamilyEntity(label));
        }, ct);

    /// <summary>Identifiant stable d'une famille, dérivé de sa clé.</summary>
    private static Guid FamilyEntity(string label)
        => new(MD5.HashData(Encoding.UTF8.GetBytes("family:" + FamilyRules.Key(label))));

    /// <summary>
    /// Read-only listing: demands Read, normalises the query before the transaction opens, then
    /// delegates the paging to the data store.
    /// </summary>
    public async Task<FamilyPage> FamiliesAsync(Scope scope, FamilyQuery query, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        var normalized = FamilyQueryRules.Normalize(query);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.FamiliesAsync(normalized, ct);
    }

    /// <summary>
    /// Maps the clock's UTC instant to the cash day that CashDayRules uses, so regime lookups
    /// follow the same day boundaries as the cash register.
    /// </summary>
    private static DateOnly Today(TimeProvider clock) => CashDayRules.Day(clock.GetUtcNow());

    /// <summary>
    /// Returns FiscalContext.None when the fiscal tables are not ready; otherwise every parameter
    /// is resolved for the cash day of the given instant.
    /// </summary>
    internal async Task<FiscalContext> FiscalContextAsync(IUnitOfWork tx, DateTimeOffset at, Guid? customerId, CancellationToken ct)
    {
        if (!await tx.FiscalReadyAsync(ct)) return FiscalContext.None;
        var day = CashDayRules.Day(at);
        var regime = FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), day)?.Regime;
        var parameters = await tx.FiscalParamsAsync(ct);
        var stampParam = FiscalRules.At(parameters, "TIMBRE.bareme", day);
        // Rates are stored as percentages and converted to basis points, with 19 and 9 passed as
        // fallbacks: a parameter of 19 gives 1900, and the int cast truncates, so 19.555 gives
        // 1955.
        int normal = (int)(FiscalRules.Number(FiscalRules.At(parameters, "TVA.normal", day), 19m) * 100m);
        int reduced = (int)(FiscalRules.Number(FiscalRules.At(parameters, "TVA.reduit", day), 9m) * 100m);
        string? note = null;
        bool expired = false;
        // The franchise is examined only when the regime carries VAT, a customer id is given, the
        // customer exists and has a non-empty franchise number; a valid certificate yields the
        // note, otherwise the context is marked expired.
        if (!FiscalRules.NoVat(regime) && customerId is Guid cid
            && await tx.CustomerAsync(cid, ct) is { } customer
            && customer.Details?.FranchiseNumber is { Length: > 0 })
        {
            if (FranchiseRules.Valid(customer.Details, day)) note = FranchiseRules.Note(customer.Details);
            else expired = true;
        }
        // The stamp version reads "défaut" when no TIMBRE.bareme parameter applies that day,
        // otherwise the parameter key plus its effective date, e.g. "TIMBRE.bareme@2024-01-01".
        return new FiscalContext(regime, FiscalRules.NoVat(regime), note, expired, FiscalRules.Scale(stampParam),
            stampParam == null ? "défaut" : $"TIMBRE.bareme@{stampParam.EffectiveFrom:yyyy-MM-dd}", normal, reduced);
    }

    /// <summary>
    /// Returns a new dictionary with the same keys; an expired franchise rejects the whole batch
    /// before any product is mapped.
    /// </summary>
    internal static Dictionary<Guid, Product> ApplyFiscal(IReadOnlyDictionary<Guid, Product> products, FiscalContext ctx, Guid? customerId = null)
    {
        if (ctx.FranchiseExpired)
            throw new RuleException("CB-05",
                "Ce client est déclaré en franchise de TVA, mais son attestation a expiré ou est incomplète : mettez à jour l’attestation "
                + "(numéro, date, fin de validité) dans sa fiche avant de facturer. / هذا الزبون مصرح بأنه معفى من الرسم على القيمة المضافة، "
                + "لكن شهادته منتهية أو ناقصة: حدّث الشهادة (الرقم، التاريخ، نهاية الصلاحية) في بطاقته قبل الفوترة.", 409)
            { Details = new { CustomerId = customerId } };
        return products.ToDictionary(x => x.Key, x =>
        {
            var product = x.Value;
            // Precedence is fixed: Ifu zeroes everything first, then a franchise note, and only
            // after those does the per-article code apply.
            if (ctx.Ifu) return product with { TaxBps = 0, TaxCode = "NON_APPLICABLE", TaxRef = null };
            if (ctx.FranchiseNote != null) return product with { TaxBps = 0, TaxCode = "FRANCHISE", TaxRef = null };
            // With no regime and no tax code the product passes through unchanged.
            if (ctx.Regime == null && product.TaxCode == null) return product;
            // Every switch arm requires an explicit TaxCode; products without one fall through to
            // the final return.
            var code = TaxCodes.Of(product);
            switch (code)
            {
                // Explicitly coded articles take the current rate from the context, e.g. a TVA_19
                // article stored at 1700 bps is returned at NormalBps, 1900 by default.
                case "TVA_19" when product.TaxCode != null:
                    return product with { TaxBps = ctx.NormalBps, TaxCode = code };
                case "TVA_9" when product.TaxCode != null:
                    return product with { TaxBps = ctx.ReducedBps, TaxCode = code };
                // This arm precedes the general EXONERE arm, so an exempt article with a blank
                // TaxRef is rejected rather than zeroed.
                case "EXONERE" when product.TaxCode != null && string.IsNullOrWhiteSpace(product.TaxRef):
                    throw new RuleException("CB-06",
                        $"L’article {product.Reference} est « exonéré » sans référence légale : complétez sa fiche (référence du texte d’exonération) avant de le vendre. "
                        + $"/ المادة {product.Reference} « معفاة » بدون مرجع قانوني: أكمل بطاقتها (مرجع نص الإعفاء) قبل بيعها.", 409)
                    { Details = new { Id = product.Id } };
                case "EXONERE" or "NON_APPLICABLE" when product.TaxCode != null:
                    return product with { TaxBps = 0, TaxCode = code };
            }
            // Fallback keeps the stored rate and labels the article EXONERE when that rate is 0,
            // otherwise with the derived code.
            return product with { TaxCode = product.TaxBps == 0 ? "EXONERE" : code };
        });
    }

    /// <summary>Commande établie avec TVA avant le passage au régime sans TVA : elle doit être recalculée avant facturation.</summary>
    internal static void RequireNoVatOrder(FiscalContext ctx, IEnumerable<SaleLine> lines, CustomerOrder order)
    {
        // Rejects any line with either a non-zero tax amount or a non-zero rate, so a line at rate
        // 0 with leftover tax still blocks invoicing.
        if (ctx.Ifu && lines.Any(l => l.TaxMinor != 0 || l.TaxBps != 0))
            throw new RuleException("CB-01",
                $"La commande {order.Number} a été établie avec TVA, avant le passage de votre entreprise au régime {FiscalRules.Label(ctx.Regime)} (sans TVA) : "
                + "elle ne peut pas être facturée telle quelle. Étapes : 1) ouvrez la commande ; 2) « Recalculer sans TVA (même TTC) » (droit « Fiscalité ») ; "
                + "3) facturez à nouveau. Si une facture a déjà été faite pour cette commande, voyez avec votre comptable (avoir puis nouvelle commande). "
                + $"/ أُنشئت الطلبية {order.Number} بالرسم على القيمة المضافة قبل انتقال مؤسستك إلى النظام {FiscalRules.Label(ctx.Regime)} (بدون رسم): "
                + "لا يمكن فوترتها كما هي. الخطوات: 1) افتح الطلبية؛ 2) « إعادة الحساب بدون رسم (نفس المبلغ مع احتساب الرسم) » (صلاحية « الجباية »)؛ "
                + "3) أعد الفوترة. إذا سبق إصدار فاتورة لهذه الطلبية، راجع محاسبك (إشعار دائن ثم طلبية جديدة).", 409)
            { Details = new { OrderId = order.Id } };
    }

    /// <summary>
    /// Guards run in order: order exists, version matches the caller's, status still editable,
    /// current regime is Ifu, no invoice yet, some line still carries tax.
    /// </summary>
    public Task<CustomerOrder> RecalcOrderNoVatAsync(Scope scope, Guid commandId, RecalcOrderNoVat request, CancellationToken ct = default)
        => ExecuteAsync<CustomerOrder>(scope, Permission.ManageFiscal, commandId, "fiscal.order-recalc-novat", request, async tx =>
        {
            var order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            if (order.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La commande a changé. Rechargez-la. / تغيرت الطلبية. أعد تحميلها.", 409);
            if (order.Status is not ("Ordered" or "PartiallyDelivered"))
                throw new RuleException("ORDER_NOT_EDITABLE",
                    "Commande clôturée ou entièrement livrée : rien à recalculer. / الطلبية مقفلة أو مسلمة بالكامل: لا شيء لإعادة الحساب.", 409);
            if (!(await FiscalContextAsync(tx, _timeProvider.GetUtcNow(), null, ct)).Ifu)
                throw new RuleException("FISCAL_NOT_NOVAT",
                    "Votre régime fiscal porte la TVA : la commande n’a pas à être recalculée. / نظامك الجبائي يتضمن الرسم على القيمة المضافة: لا داعي لإعادة حساب الطلبية.", 409);
            if ((await tx.CustomerOrderInvoicesAsync(order.Id, ct)).Count > 0)
                throw new RuleException("ORDER_ALREADY_INVOICED",
                    "Une facture existe déjà pour cette commande : elle ne peut plus être recalculée. Voyez avec votre comptable (avoir, puis nouvelle commande sans TVA). "
                    + "/ توجد فاتورة مسبقا لهذه الطلبية: لم يعد ممكنا إعادة حسابها. راجع محاسبك (إشعار دائن، ثم طلبية جديدة بدون رسم).", 409);
            if (order.Lines.All(l => l.TaxBps == 0 && l.TaxMinor == 0))
                throw new RuleException("ORDER_NO_VAT", "Cette commande est déjà sans TVA. / هذه الطلبية بدون رسم مسبقا.", 409);
            // The new total is the sum of the rewritten line totals; QuoteTotals gets 0 as its
            // middle argument, and the version is bumped by one.
            var lines = order.Lines.Select(l => NoVatLine(order, l)).ToArray();
            var total = lines.Sum(l => l.TotalMinor);
            var next = order with
            {
                Lines = lines,
                PricingMode = "final",
                Totals = new QuoteTotals(total, 0, total, TaxSummary.Rates(lines)),
                Version = order.Version + 1
            };
            // The previous version is passed alongside the new order, so the update is conditioned
            // on the version checked above.
            await tx.UpdateCustomerOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>نموذج الفوترة الفعلي وحالة التوثيق، قبل أي تحقق لامتياز.</summary>
    internal async Task<(bool Real, bool Confirmed)> RealRegimeAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Uses today's regime, not a document date: Real comes from FiscalRules.IsReal, and
        // Confirmed is true only for the "confirme" status.
        if (!await tx.FiscalReadyAsync(ct)) return (false, false);
        var row = FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), Today(_timeProvider));
        return (FiscalRules.IsReal(row?.Regime), row?.Status == "confirme");
    }

    /// <summary>
    /// في النظام الحقيقي: رمز «غير خاضع» يتطلب صلاحية «الجباية»، ونسبة 0 في النظام المؤكد تتطلب
    /// «معفاة» مع مرجع نص قانوني. النظامان الآخران يبقيان بلا قيد.
    /// </summary>
    internal static RuleException? ArticleTaxError((bool Real, bool Confirmed) reg, Scope scope, Product next, Product? previous)
    {
        // Returns the error instead of throwing, so the caller decides when to raise it; outside
        // the real regime nothing is checked.
        if (!reg.Real) return null;
        // Only a change to NON_APPLICABLE needs ManageFiscal; an article already NON_APPLICABLE
        // keeps its code without it.
        if (next.TaxCode == "NON_APPLICABLE" && previous?.TaxCode != "NON_APPLICABLE"
            && !scope.Can(Permission.ManageFiscal))
            return new RuleException("FORBIDDEN",
                "Code « non applicable » sur un article d’une entreprise au régime réel : réservé aux comptes qui ont le droit « Fiscalité ». "
                + "/ رمز « غير خاضع » على مادة لمؤسسة في النظام الحقيقي: مخصص للحسابات التي لها صلاحية « الجباية ».", 403)
            { Details = new { Need = nameof(Permission.ManageFiscal) } };
        // Applies only to a confirmed regime and a 0 bps article that is uncoded or EXONERE.
        bool strictZero = reg.Confirmed && next.TaxBps == 0
            && (next.TaxCode == null || next.TaxCode == "EXONERE");
        // Deposits are exempt, and an existing article already at 0 bps is not re-checked, so only
        // new articles or a move to 0 % require the legal reference.
        if (strictZero && string.IsNullOrWhiteSpace(next.TaxRef) && !DepositRules.IsDeposit(next)
            && (previous == null || previous.TaxBps != 0))
            return new RuleException("CB-06",
                "Article à 0 % : au régime réel, choisissez « Exonéré » avec la référence du texte légal d’exonération "
                + "(ou « Non applicable », droit « Fiscalité »). / مادة بنسبة 0 %: في النظام الحقيقي، اختر « معفاة » مع مرجع النص القانوني للإعفاء "
                + "(أو « غير خاضع »، صلاحية « الجباية »).", 409)
            { Details = new { Id = next.Id } };
        return null;
    }

    /// <summary>IFU : aucun document commercial ne peut plus porter de TVA.</summary>
    internal static void RequireNoVat(FiscalContext ctx, IEnumerable<SaleLine> lines)
    {
        // Same line test as RequireNoVatOrder, for documents not tied to an order.
        if (ctx.Ifu && lines.Any(l => l.TaxMinor != 0 || l.TaxBps != 0))
            throw new RuleException("CB-01",
                $"Votre entreprise n’est pas assujettie à la TVA (régime {FiscalRules.Label(ctx.Regime)}) : aucun document ne peut porter de TVA. "
                + $"/ مؤسستك غير خاضعة للرسم على القيمة المضافة (النظام {FiscalRules.Label(ctx.Regime)}): لا يمكن لأي وثيقة أن تحمل هذا الرسم.", 409);
    }

    /// <summary>
    /// Copies regime, franchise note and stamp version onto the sale so later reads do not depend
    /// on the parameters changing; a context with neither regime nor note leaves the sale
    /// untouched.
    /// </summary>
    internal static Sale Freeze(Sale s, FiscalContext ctx)
    {
        if (ctx.Regime != null || ctx.FranchiseNote != null)
            return s with { FiscalRegime = ctx.Regime, FiscalNote = ctx.FranchiseNote, StampScale = ctx.StampVersion };
        return s;
    }

    /// <summary>
    /// The stamp is computed on the cumulative base of the sale: if earlier rows hold a base of
    /// 1000 and 12 paid, a new cash amount of 500 owes the scale on 1500 minus 12, clamped at 0.
    /// </summary>
    internal async Task<(long Amount, long BaseBefore, long PaidBefore, FiscalContext Context)> CumulativeStampAsync(
        IUnitOfWork tx, Sale sale, long cashMinor, CancellationToken ct)
    {
        // The context is taken at the sale's posting time, so a later scale change does not alter
        // stamps on older sales.
        var ctx = await FiscalContextAsync(tx, sale.PostedAt, null, ct);
        var rows = await CorrectionStampRowsAsync(tx, sale.Id, ct);
        long before = rows.Sum(x => x.BaseMinor);
        long paid = rows.Sum(x => x.AmountMinor);
        long due = StampDutyRules.Compute(Math.Max(0, before + cashMinor), ctx.Stamp) - paid;
        return (Math.Max(0, due), before, paid, ctx);
    }

    /// <summary>
    /// Yields null when the stamp table is absent or the sale has no stamp rows, so sales never
    /// stamped get no adjustment.
    /// </summary>
    private async Task<StampAdjustmentPlan?> BuildStampAdjustmentAsync(IUnitOfWork tx, Sale sale, long deltaBase, CancellationToken ct, bool toZero = false)
    {
        if (!await tx.StampTableAsync(ct)) return null;
        var rows = await CorrectionStampRowsAsync(tx, sale.Id, ct);
        if (rows.Count == 0) return null;
        long before = rows.Sum(x => x.BaseMinor);
        long collected = rows.Sum(x => x.AmountMinor);
        var ctx = await FiscalContextAsync(tx, sale.PostedAt, null, ct);
        // toZero forces the target to 0; otherwise the base cannot go negative: before 3000 and
        // delta -5000 give target 0 and a base delta of -3000.
        long target = toZero ? 0 : Math.Max(0, before + deltaBase);
        // A zero target owes nothing, so the amount becomes minus what was collected; the amount
        // can therefore be negative.
        long amount = (target == 0 ? 0 : StampDutyRules.Compute(target, ctx.Stamp)) - collected;
        return new StampAdjustmentPlan(target - before, amount, ctx.StampVersion);
    }

    /// <summary>
    /// Same plan as StampAdjustAsync without writing anything; 0 when no plan exists.
    /// </summary>
    internal async Task<long> StampAdjustmentPreviewAsync(IUnitOfWork tx, Sale sale, long deltaBase, CancellationToken ct)
        => (await BuildStampAdjustmentAsync(tx, sale, deltaBase, ct))?.Amount ?? 0;

    internal async Task<long> StampAdjustAsync(IUnitOfWork tx, Sale sale, long deltaBase, Guid? paymentId, DateTimeOffset at, string origin,
        CancellationToken ct, bool toZero = false)
    {
        var plan = await BuildStampAdjustmentAsync(tx, sale, deltaBase, ct, toZero);
        // Nothing is recorded when the plan is absent or both deltas are zero; otherwise one new
        // StampDuty row carries the base and amount deltas, and the signed amount is returned.
        if (plan == null || plan.BaseDelta == 0 && plan.Amount == 0) return 0;
        await tx.AddStampDutyAsync(new StampDuty(Guid.NewGuid(), sale.Id, paymentId, at, plan.BaseDelta, plan.Amount, origin, plan.Version), ct);
        return plan.Amount;
    }

    /// <summary>
    /// Read-only view of FiscalContextAsync at a caller-chosen instant, with no customer, so the
    /// franchise fields stay empty.
    /// </summary>
    public async Task<FiscalContext> FiscalAtAsync(Scope scope, DateTimeOffset at, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await FiscalContextAsync(tx, at, null, ct);
    }

    /// <summary>
    /// Returns the stamp scale in force at the current clock time.
    /// </summary>
    public async Task<StampScale> StampScaleAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ctx = await FiscalContextAsync(tx, _timeProvider.GetUtcNow(), null, ct);
        return ctx.Stamp;
    }

    /// <summary>
    /// Each amount is clamped at 0 before going through Rules.Money; the preview then either works
    /// on an existing sale or on free amounts.
    /// </summary>
    public async Task<object> StampPreviewAsync(Scope scope, StampPreview request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        if (request == null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        Rules.Money(Math.Max(0, request.CashMinor));
        Rules.Money(Math.Max(0, request.TotalMinor));
        Rules.Money(Math.Max(0, request.SecondMinor));
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var policy = await StampPolicyAsync(tx, ct);
        // For an existing sale the stamp is cumulative over its earlier rows, like
        // CumulativeStampAsync, and is charged only when the policy applies to Cash and the cash
        // amount is positive.
        if (request.SaleId is Guid saleId)
        {
            var sale = await tx.SaleAsync(saleId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Document introuvable. / الوثيقة غير موجودة.", 404);
            var ctx = await FiscalContextAsync(tx, sale.PostedAt, null, ct);
            var rows = await CorrectionStampRowsAsync(tx, sale.Id, ct);
            long before = rows.Sum(x => x.BaseMinor);
            long paid = rows.Sum(x => x.AmountMinor);
            long cash = Math.Max(0, request.CashMinor);
            bool applies = await StampAppliesAsync(tx, policy, sale, "Cash", ct);
            long stamp = applies && cash > 0 ? Math.Max(0, StampDutyRules.Compute(before + cash, ctx.Stamp) - paid) : 0;
            return new { StampMinor = stamp, TotalMinor = cash + stamp, BaseBefore = before, StampPaid = paid, Scale = ctx.StampVersion, Applies = applies };
        }
        // Without a sale the current scale is used and the base is CashMinor when positive, else
        // TotalMinor minus SecondMinor clamped at 0, e.g. total 5000 and second 2000 give a base
        // of 3000.
        var current = await FiscalContextAsync(tx, _timeProvider.GetUtcNow(), null, ct);
        // Duty is 0 unless at least one element of the policy tuple is true.
        long duty = !(policy.Item2 || policy.Item1) ? 0 : StampDutyRules.Compute(
            request.CashMinor > 0 ? request.CashMinor : Math.Max(0, request.TotalMinor - request.SecondMinor), current.Stamp);
        return new
        {
            StampMinor = duty,
            TotalMinor = Math.Max(0, request.TotalMinor) + duty,
            BaseBefore = 0L,
            StampPaid = 0L,
            Scale = current.StampVersion,
            Applies = policy.Item2 || policy.Item1
        };
    }
}
