/*
 * Decides whether a posted customer invoice may be corrected, applies or previews that correction,
 * and lists a customer's recent selling prices. CorrectionStateAsync runs an ordered series of
 * refusals, then works out which parts stay open: date, amounts, texts, mentions and payment mode,
 * plus the allowed date range. CorrectInvoiceCoreAsync recomputes that state inside the caller's
 * unit of work and checks the client's correction count against it. It then validates each
 * requested change, replans the planned payment and runs the credit and cost checks. With apply
 * false it returns the before/after pair only; with apply true it saves a versioned correction
 * record and chains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;
using static Evsaria.Core.CashDayRules;
using static Evsaria.Core.FiscalChain;
using static Evsaria.Core.InvoiceCorrectionRules;
using static Evsaria.Core.Rules;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    internal async Task<CorrectionState> CorrectionStateAsync(IUnitOfWork tx, Scope scope, Sale sale, CancellationToken ct)
    {
        // The invoice's own day, used as both ends of the date range whenever the invoice is
        // refused outright.
        var day = Day(sale.PostedAt);
        var today = Today(_timeProvider);
        var manager = scope.Role == Role.Manager;
        if (!await tx.InvoiceCorrectionsReadyAsync(ct))
        {
            // When the correction feature is not installed, the count comes from the sale itself,
            // because the correction records cannot be queried.
            var missing = NotInstalled();
            return new CorrectionState(false, missing.Code, missing.Message, manager, true,
                null, true, null, day, day, sale.Corrections, Array.Empty<Guid>());
        }
        // The count is the highest saved version, not a row count, so it matches the versions
        // CorrectInvoiceCoreAsync assigns.
        var done = await CorrectionCountAsync(tx, sale.Id, ct);
        // Every refusal below builds its state here: Allowed is false, date and amounts are both
        // locked without their own message, and min and max collapse to the invoice day.
        CorrectionState Locked(string code, string fr, string ar) =>
            new(false, code, $"{fr} / {ar}", manager, true,
                null, true, null, day, day, done, Array.Empty<Guid>());

        // A recapitulative invoice stays closed forever; a receipt is not an invoice.
        if (await tx.RecapAsync(sale.Id, ct) is not null)
        {
            return Locked("CORRECTION_RECAP", "Facture récapitulative : elle ne se corrige pas ici. Faites un avoir.", "فاتورة إجمالية: لا تصحح هنا. أنشئ إشعارا دائنا.");
        }
        if (sale.CustomerOrderId is null || sale.CustomerId is null)
        {
            return Locked("CORRECTION_NOT_INVOICE", "Un ticket de caisse ne se corrige pas : annulez la vente ou faites un retour.", "تذكرة الصندوق لا تصحح: ألغ البيع أو سجل إرجاعا.");
        }
        // A ticket with an appliance needs the very identifiers it kept:
        // that path stays closed to corrections.
        if (sale.SerialsAtCheckout)
        {
            return Locked("DELIVERY_SERIAL_PATH", "Cette facture identifie des appareils : sa correction exige de conserver leurs identifiants. Ce parcours reste protégé.", "تحدد هذه الفاتورة أجهزة: يتطلب تصحيحها حفظ هوياتها. يبقى هذا المسار محميا.");
        }
        if (sale.Status != "Posted")
        {
            return Locked("CORRECTION_CANCELLED", "Facture annulée : elle ne se corrige plus.", "فاتورة ملغاة: لم يعد تصحيحها ممكنا.");
        }
        // A fabrication invoice carries the lines AND the advance payments: correcting
        // it would reprice it without knowing how the payments must follow.
        if (sale.FabOrderNumber is not null || sale.AdvanceMinor != 0)
        {
            return Locked("CORRECTION_FAB", "Facture d’une commande de fabrication (acomptes) : elle ne se corrige pas ici. Faites un avoir.", "فاتورة طلبية تصنيع (تسبيقات): لا تصحح هنا. أنشئ إشعارا دائنا.");
        }
        // A consigned lot: correcting it would reprice lines behind the
        // consignment and return the deposited items. Refused like the fabrication case.
        if (sale.DepositMinor != 0)
        {
            return Locked("CORRECTION_DEPOSIT", "Facture avec des consignes : elle ne se corrige pas ici. Faites un avoir.", "فاتورة فيها رهون: لا تصحح هنا. أنشئ إشعارا دائنا.");
        }
        // An invoice with any settlement trace stays closed to correction.
        if (sale.Totals.ReceivedMinor != 0 || sale.Totals.AppliedMinor != 0 || sale.StampDutyMinor != 0
            || sale.VoucherMinor != 0 || sale.LoyaltyRedeemMinor != 0)
        {
            return Locked("CORRECTION_PAID", "Cette facture a été réglée à son émission : elle ne se corrige plus. Faites un avoir.", "سددت هذه الفاتورة عند إصدارها: لم يعد تصحيحها ممكنا. أنشئ إشعارا دائنا.");
        }
        // A posted invoice with any cash state: the payment past
        // takes the correction off serverside, whatever the screen showed.
        var pays = await tx.PaymentsAsync(sale.Id, ct);
        var duties = await tx.StampDutiesAsync(sale.Id, ct);
        // A non-zero base on stamp duties also counts, even if the duty amounts themselves sum to
        // zero.
        if (pays.Sum(p => p.AmountMinor) != 0 || duties.Sum(x => x.AmountMinor) != 0
            || duties.Sum(x => x.BaseMinor) != 0)
        {
            return Locked("CORRECTION_PAID", "Cette facture a un encaissement : elle ne se corrige plus. Annulez d’abord l’encaissement, ou faites un avoir.", "لهذه الفاتورة تحصيل: لم يعد تصحيحها ممكنا. ألغ التحصيل أولا، أو أنشئ إشعارا دائنا.");
        }
        // Any credit record at all refuses, with no filter on its status.
        if ((await tx.CustomerCreditsAsync(sale.Id, ct)).Count > 0)
        {
            return Locked("CORRECTION_CREDITED", "Cette facture a un avoir (même annulé) : elle ne se corrige plus.", "لهذه الفاتورة إشعار دائن (حتى لو كان ملغى): لم يعد تصحيحها ممكنا.");
        }
        var (regime, activity, y12) = await CorrectionPeriodAsync(tx, sale, ct);
        // min and max bound the dates the invoice may move to, derived from the tax regime, its
        // activity and the twelve-month flag.
        var (min, max) = DateRange(regime, day, today, activity, y12);
        // The first day of the registered regime is a floor too.
        if (await FirstRegimeDayAsync(tx, ct) is { } taken && taken > min)
        {
            // Raises the floor without passing the ceiling. For example, with min 1 January, max
            // 10 March and a first regime day of 1 February, min becomes 1 February. A first day
            // of 1 April instead clamps min to 10 March, so the range becomes a single day.
            min = taken <= max ? taken : max;
        }
        string? date = null, money = null;
        // A scheduled invoice keeps its date and amounts.
        if (await tx.CustomerScheduleAsync(sale.Id, ct) is not null)
        {
            // Both locks share one message. The else branch means a scheduled invoice never
            // reaches the chain check.
            money = date = "Cette facture a un échéancier : sa date et ses montants ne se corrigent pas (les textes et les mentions, oui). / لهذه الفاتورة جدول استحقاقات: تاريخها ومبالغها لا تصحح (النصوص والبيانات نعم).";
        }
        // An invoice from before the integrity control: its chain links
        // were not written then, and touching it now would break the whole chain.
        else if (await tx.FiscalControlsReadyAsync(ct) && !await tx.SaleChainedAsync(sale.Id, ct))
        {
            money = date = "Facture d’avant le contrôle d’intégrité : sa date et ses montants ne se corrigent pas (les textes et les mentions, oui). / فاتورة سابقة لمراقبة السلامة: تاريخها ومبالغها لا تصحح (النصوص والبيانات نعم).";
        }
        // A payment of the past, cancelled since, still traces the day in the closed
        // journal: its date stays.
        if (date is null && pays.Count > 0)
        {
            date = "Cette facture a eu un encaissement, annulé depuis : sa date ne se corrige pas. / كان لهذه الفاتورة تحصيل ألغي بعد ذلك: تاريخها لا يصحح.";
        }
        // The date locks only when the range has shrunk to the invoice's own day; a single-day
        // range on any other day stays open.
        if (date is null && min >= max && min == day)
        {
            date = "Aucune autre date n’est possible pour cette facture : les jours d’avant sont dans un mois déjà déclaré, ou avant le début de votre régime fiscal enregistré dans Evsaria. / لا يوجد تاريخ آخر ممكن لهذه الفاتورة: الأيام السابقة في شهر مصرح به، أو قبل بداية نظامكم الجبائي المسجل في دوليسوفت.";
        }
        // The message names the month or the year depending on whether the regime declares
        // monthly.
        if (money is null && PeriodLocked(regime, day, today, activity, y12))
        {
            money = Monthly(regime)
                ? $"Le mois de cette facture ({day:MM/yyyy}) est déjà déclaré (G50) : ses montants ne se corrigent plus. Faites un avoir. / شهر هذه الفاتورة ({day:MM/yyyy}) مصرح به (G50): مبالغها لم تعد تصحح. أنشئ إشعارا دائنا."
                : $"L’année {day.Year} de cette facture est déjà déclarée : ses montants ne se corrigent plus. Faites un avoir. / سنة {day.Year} لهذه الفاتورة مصرح بها: مبالغها لم تعد تصحح. أنشئ إشعارا دائنا.";
        }
        // Checked last, so a schedule, chain or period message takes precedence over this one.
        if (money is null && !Repricable(sale))
        {
            money = "Les montants de cette facture ne se recalculent pas à l’identique (dernière facture d’une commande livrée en plusieurs fois, ou ancienne facture) : seuls la date, les textes et les mentions se corrigent. / مبالغ هذه الفاتورة لا يعاد حسابها بالتطابق: يصحح التاريخ والنصوص والبيانات فقط.";
        }
        // Distinct ids of products on locked lines, handed back with the state so the caller knows
        // which products are concerned.
        var products = sale.Lines.Where(LineLocked).Select(l => l.ProductId).Distinct().ToArray();
        // Allowed state: each lock is true exactly when its message was set above.
        return new CorrectionState(true, null, null, manager, date is not null, date, money is not null, money,
            min, max, done, products);
    }

    private static async Task<int> CorrectionCountAsync(IUnitOfWork tx, Guid saleId, CancellationToken ct)
    {
        var versions = await tx.SaleCorrectionsAsync(saleId, ct);
        // Tolerates a null or empty result by returning 0, so a first correction gets version 1.
        return versions is { Count: > 0 } ? versions.Max(v => v.Correction.Version) : 0;
    }

    private async Task<InvoiceCorrectionResult> CorrectInvoiceCoreAsync(IUnitOfWork tx, Scope scope, CorrectInvoice request, bool apply, CancellationToken ct)
    {
        // Only managers may correct; CorrectionStateAsync merely reports the role, while this
        // method enforces it.
        if (scope.Role != Role.Manager)
        {
            throw Forbidden();
        }
        if (!await tx.InvoiceCorrectionsReadyAsync(ct))
        {
            throw NotInstalled();
        }
        // A preview with a blank reason gets a placeholder, so the form can be previewed before
        // the reason is typed. Applying, or any non-blank reason, goes through Reason, which
        // normalises it and can refuse it.
        var reason = apply || (request.Reason ?? "").Trim() != "" ? Reason(request.Reason) : "Correction";
        // First read with the flag off only to learn the customer order, which is then read with
        // its flag on before the sale. Anything that flag acquires is therefore taken order first,
        // sale second.
        if ((await tx.SaleAsync(request.SaleId, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404)) is { CustomerOrderId: { } orderId })
        {
            await tx.CustomerOrderAsync(orderId, true, ct);
        }
        // Re-read with the flag on; state and edits below rely on this copy, not the first read.
        var sale = await tx.SaleAsync(request.SaleId, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        // The state is recomputed on the server, so a screen opened before a payment or a credit
        // cannot get past a new refusal.
        var state = await CorrectionStateAsync(tx, scope, sale, ct);
        if (!state.Allowed)
        {
            throw new RuleException(state.Code!, state.Message!, 409);
        }
        // Optimistic concurrency check. A client that loaded the invoice at 2 corrections, while
        // someone else has since saved the third, gets a conflict instead of overwriting.
        if (state.Corrections != request.ExpectedCorrections)
        {
            throw new RuleException("VERSION_CONFLICT", "Cette facture a été corrigée entre-temps. Rechargez-la. / تم تصحيح هذه الفاتورة في الأثناء. أعد تحميلها.", 409);
        }
        var now = this._timeProvider.GetUtcNow();
        var today = Day(now);
        var oldDay = Day(sale.PostedAt);

        // Checked before any edit, using the same instant that is later stamped as CorrectedAt.
        await RequireClockAsync(tx, now, ct);
        var version = state.Corrections + 1;
        var changes = new List<string>();
        var warnings = new List<CorrectionWarning>();
        var after = sale;
        // A date equal to the current day is not a change, so resending the unchanged date never
        // trips the date lock.
        var dateChanged = request.Date is { } asked && asked != oldDay;
        if (dateChanged)
        {
            var wanted = request.Date!.Value;
            if (state.DateLocked)
            {
                throw new RuleException("CORRECTION_DATE_LOCKED", state.DateMessage!, 409);
            }
            var (regime, activity, y12) = await CorrectionPeriodAsync(tx, sale, ct);
            if (DateError(regime, oldDay, wanted, today, activity, y12) is { } e)
            {
                throw e;
            }
            if (await FirstRegimeDayAsync(tx, ct) is { } taken && wanted < taken)
            {
                throw Refused("CORRECTION_BEFORE_REGIME",
                    $"Votre régime fiscal est enregistré dans Evsaria depuis le {taken:dd/MM/yyyy} : la date d’une facture ne peut pas revenir avant ce jour.",
                    $"نظامكم الجبائي مسجل في دوليسوفت منذ {taken:dd/MM/yyyy}: لا يمكن أن يرجع تاريخ الفاتورة إلى ما قبل هذا اليوم.", 409);
            }
            // The new posting instant is built from the old instant, the wanted day and now.
            after = after with { PostedAt = NewPostedAt(sale.PostedAt, wanted, now) };
            changes.Add("date");
        }
        // Edit reports separately whether only wording changed or quantities and prices moved;
        // only the latter needs the money lock and a reprice.
        var (lines, textChanged, moneyChanged) = Edit(sale, request.Lines, reason);
        if (moneyChanged)
        {
            if (state.MoneyLocked)
            {
                throw new RuleException("CORRECTION_MONEY_LOCKED", state.MoneyMessage!, 409);
            }
            var (priced, totals) = Reprice(sale, lines);
            after = after with { Lines = priced, Totals = totals };
            changes.Add("price");
            // Checked after repricing, because an edit that looks valid can still bring a line or
            // the whole invoice to zero or below.
            if (totals.TotalMinor <= 0 || priced.Any(l => l.TotalMinor <= 0))
            {
                throw Refused("CORRECTION_ZERO", "Une ligne ou la facture ne peut pas être ramenée à 0 DA par une correction : pour annuler tout ou partie de la facture, faites un avoir.", "لا يمكن إرجاع سطر أو الفاتورة إلى 0 دج بالتصحيح: لإلغاء الفاتورة كلها أو جزء منها، أنشئ إشعارا دائنا.", 409);
            }
        }
        else if (textChanged)
        {
            // Text-only edits keep the stored amounts; when money changed, the repriced lines
            // already carry the new text.
            after = after with { Lines = lines };
        }
        if (textChanged)
        {
            changes.Add("text");
        }
        // Mentions of an invoice: free text. Nothing locks them — they never touched a total.
        if (request.Mentions is not null)
        {
            // The mentions are normalised first, so a request that only resends the same mentions
            // records no change.
            var mentions = Mentions(request.Mentions);
            if (mentions != sale.Mentions)
            {
                after = after with { Mentions = mentions };
                changes.Add("mentions");
            }
        }
        // The planned payment: only the INTENT changes. Changing its
        // mode alone replans without repricing; repricing replans too, so a cash
        // repricing cannot keep a bank plan that would refuse itself.
        var mode = sale.PlannedPayment;
        var modeChanged = false;
        if (!string.IsNullOrWhiteSpace(request.PaymentMode))
        {
            // The mode is normalised before comparing, and the replan further down uses it whether
            // or not it changed.
            var wanted_mode = Mode(request.PaymentMode);
            if (wanted_mode != sale.PlannedPayment)
            {
                mode = wanted_mode;
                modeChanged = true;
                changes.Add("payment");
            }
        }
        // Refused with 400 rather than 409: the request itself is empty, not in conflict with the
        // invoice's state.
        if (changes.Count == 0)
        {
            throw Refused("CORRECTION_NOTHING", "Rien n’est changé : modifiez la date, un texte, un prix, les mentions ou le mode de paiement.", "لم يتغير شيء: عدل التاريخ أو نصا أو سعرا أو البيانات أو طريقة الدفع.", 400);
        }
        // The date moves the VAT regime and the tariffs of the after regime
        // (an invoice carries them).
        var fiscal = await FiscalContextAsync(tx, after.PostedAt, sale.CustomerId, ct);
        if (dateChanged)
        {
            var before = await FiscalContextAsync(tx, sale.PostedAt, sale.CustomerId, ct);
            // Correcting a dated invoice must not change its franchise wording.
            var franchised = sale.Lines.Any(l => l.TaxCode == "FRANCHISE");
            // A franchised invoice needs a franchise note at the new date. An unfranchised one is
            // refused only when the old date had no note and the new date has one.
            var franchiseUnchanged = franchised
                ? fiscal.FranchiseNote is not null
                : before.FranchiseNote is not null || fiscal.FranchiseNote is null;
            if (fiscal.Regime != before.Regime || fiscal.Ifu != before.Ifu
                || fiscal.NormalBps != before.NormalBps || fiscal.ReducedBps != before.ReducedBps
                || fiscal.StampVersion != before.StampVersion
                // A date on the other side of a regime change would make the invoice
                // lie about the regime it is under.
                || (sale.FiscalRegime is not null && sale.FiscalRegime != fiscal.Regime)
                || !franchiseUnchanged)
            {
                throw Refused("CORRECTION_FISCAL_CONTEXT", "À cette date, le régime fiscal, les taux de TVA, le barème du timbre ou la franchise de TVA du client ne sont pas ceux de la facture : choisissez une autre date, ou faites un avoir puis une nouvelle facture.", "في هذا التاريخ، النظام الجبائي أو نسب الرسم أو سلم الطابع أو إعفاء الزبون ليست نفسها التي في الفاتورة: اختر تاريخا آخر، أو أنشئ إشعارا دائنا ثم فاتورة جديدة.", 409);
            }
            // Both the day left and the day reached must be open, since moving the invoice changes
            // both days.
            await tx.RequireOpenDayAsync(sale.PostedAt, ct);
            await tx.RequireOpenDayAsync(after.PostedAt, ct);
        }
        if (moneyChanged)
        {
            if (!dateChanged)
            {
                // With a date change the old day was already checked above.
                await tx.RequireOpenDayAsync(sale.PostedAt, ct);
            }
            RequireNoVat(fiscal, after.Lines);
            await CheckCeilingsAsync(tx, after.Lines, ct);
        }
        // The planned payment is replanned whenever the mode or the amounts move;
        // a repricing never leaves a cash assumption attached to a now absent stamp.
        if (modeChanged || moneyChanged)
        {
            // The planned payment and its stamp are cleared first and then planned again from the
            // mode and the new fiscal context. This way, no stamp computed on the old amounts
            // survives a repricing.
            after = await PlanPaymentAsync(tx, after with
            {
                PlannedPayment = null,
                PlannedStampMinor = 0,
            }, mode, 0, fiscal, ct, true);
        }
        // Only an increase in the total is checked against the credit limit; a decrease, or a sale
        // without a customer, skips it.
        if (moneyChanged && after.Totals.TotalMinor > sale.Totals.TotalMinor
            && sale.CustomerId is { } customer)
        {
            await RequireCreditLimitAsync(tx, scope, customer, after, request.OverrideCreditLimit, ct);
        }
        if (moneyChanged)
        {
            // Receives the apply flag, so a preview and an applied correction can be treated
            // differently.
            await BelowCostAsync(tx, scope, after.Lines, after.Number, after.CustomerName, apply, ct);
        }
        if (dateChanged)
        {
            // The order checks stay within the year of the original date.
            var (y0, y1) = YearRange(oldDay.Year);
            // Called twice: the true call looks for a lower-numbered invoice dated after the new
            // date, the false call for a higher-numbered one dated before it. Each hit adds a
            // warning, not a refusal.
            if (await tx.InvoiceOutOfOrderAsync(sale.Id, sale.Number, after.PostedAt, y0, y1, true, ct) is { } earlier)
            {
                warnings.Add(new CorrectionWarning("ORDER", $"L’ordre des dates ne suivra plus l’ordre des numéros : la facture {earlier.Item1}, au numéro plus petit, est datée du {Local(earlier.Item2).Substring(0, 10)}, après cette facture.", $"ترتيب التواريخ لن يتبع ترتيب الأرقام: الفاتورة {earlier.Item1}، ذات الرقم الأصغر، مؤرخة في {Local(earlier.Item2).Substring(0, 10)}، بعد هذه الفاتورة."));
            }
            if (await tx.InvoiceOutOfOrderAsync(sale.Id, sale.Number, after.PostedAt, y0, y1, false, ct) is { } later)
            {
                warnings.Add(new CorrectionWarning("ORDER", $"L’ordre des dates ne suivra plus l’ordre des numéros : la facture {later.Item1}, au numéro plus grand, est datée du {Local(later.Item2).Substring(0, 10)}, avant cette facture.", $"ترتيب التواريخ لن يتبع ترتيب الأرقام: الفاتورة {later.Item1}، ذات الرقم الأكبر، مؤرخة في {Local(later.Item2).Substring(0, 10)}، قبل هذه الفاتورة."));
            }
            CustomerDelivery? delivery = null;
            if (sale.CustomerDeliveryId is {} deliveryId)
            {
                delivery = await tx.CustomerDeliveryAsync(deliveryId, ct);
            }
            // Compares days only, so a delivery later on the same day raises no warning.
            if (delivery is not null && Day(after.PostedAt) < Day(delivery.DeliveredAt))
            {
                warnings.Add(new CorrectionWarning("BEFORE_DELIVERY", $"La facture sera datée avant son bon de livraison ({delivery.Number} du {Local(delivery.DeliveredAt).Substring(0, 10)}).", $"ستكون الفاتورة مؤرخة قبل وصل تسليمها ({delivery.Number} بتاريخ {Local(delivery.DeliveredAt).Substring(0, 10)})."));
            }
        }
        // Stamped on the preview too, so the preview shows the version the save would receive.
        after = after with { Corrections = version, CorrectedAt = now };
        if (!apply)
        {
            // Preview: nothing is written and no correction record is built.
            return new InvoiceCorrectionResult(sale, after, changes, warnings, null);
        }
        // The record keeps the posting instant and total from both before and after, alongside the
        // changes and warnings returned to the caller.
        var correction = new SaleCorrection(Guid.NewGuid(), sale.Id, sale.Number, version, now, scope.UserId,
            reason, changes, warnings, sale.PostedAt, after.PostedAt, sale.Totals.TotalMinor, after.Totals.TotalMinor,
            sale.CustomerId, sale.CustomerName, null);
        await tx.SaveSaleCorrectionAsync(correction, after, ct);
        // Integrity: the correction is chained too.
        await ChainAsync(tx, "correction", correction.Id, after.Number, now,
            nif => OfCorrection(correction.Version, after, nif), after.CustomerId, ct);
        // A named point reached only after the correction is saved and chained.
        this._faults.Hit("after-invoice-correction");
        return new InvoiceCorrectionResult(sale, after, changes, warnings, correction);
    }
    public async Task<LastPrices> CustomerLastPricesAsync(Scope scope, Guid customerId, LastPricesRequest? request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        // Empty ids are dropped, duplicates removed and the list capped at HaLinksMax. A null
        // request becomes an empty list.
        var ids = (request?.ProductIds ?? Array.Empty<Guid>()).Where(x => x != Guid.Empty).Distinct().Take(HaLinksMax).ToArray();
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Looks back twelve months from the current UTC instant.
        var since = _timeProvider.GetUtcNow().AddMonths(-12);
        var rows = await tx.CustomerSoldLinesAsync(customerId, ids, since, ct);
        // Keeps the three most recent sale lines per product. Unit prices are rescaled from
        // thousandths of a unit: a net of 4500 on 1500 milli (1.5 units) gives 4500 × 1000 / 1500
        // = 3000 per unit.
        var entries = rows.GroupBy(r => r.ProductId).SelectMany(g =>
            g.OrderByDescending(r => r.PostedAt).Take(3).Select(r => new LastPriceEntry(r.ProductId, r.PostedAt, r.Number,
                r.QuantityMilli, Round((decimal)r.NetMinor * 1000m / r.QuantityMilli), Round((decimal)r.TotalMinor * 1000m / r.QuantityMilli),
                r.TaxBps, r.Mode))).ToArray();
        return new LastPrices(customerId, entries);
    }

    /// <summary>
    /// The UTC instant shifted by one hour before its date is taken, so 23:30 UTC already counts as
    /// the next day.
    /// </summary>
    private DateOnly LotToday() => DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime.AddHours(1));
}
