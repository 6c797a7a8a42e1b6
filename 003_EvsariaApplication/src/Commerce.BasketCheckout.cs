/*
 * Turns an open basket draft into a posted sale inside one unit of work. It takes locks, checks
 * the draft's status and version, and settles which prices apply: a linked quote's, a frozen table
 * passed in or rebuilt from a restaurant bill, or today's pricing with fiscal rules and till
 * offers. It then validates the tender split, prices the lines, settles cash stamp duty and
 * numbers the ticket. After the sale is saved it writes, in order, the chain entry, loyalty moves,
 * session record, quote conversion, stock movements, serial checks, payments and stamp duty, and
 * last the draft marked Posted. WithOffersAsync supplies promotions and tier breaks for baskets
 * that are neither quoted nor frozen.
 */
namespace Evsaria.Application;

using Evsaria.Core;

public sealed partial class Commerce
{
    /// <summary>
    /// When frozen is given, it maps product ids to recorded (price, tax) pairs that are laid over
    /// today's product values, and frozenMode is the pricing mode recorded with them. Such a call
    /// refuses vouchers. Returns the sale as saved.
    /// </summary>
    private async System.Threading.Tasks.Task<Sale> CheckoutAsync(
        IUnitOfWork tx, Scope scope, Checkout request, CancellationToken ct,
        IReadOnlyDictionary<Guid, (long Price, int Tax)>? frozen = null, string? frozenMode = null,
        HaPosContext? ha = null)
    {
        if (request.Restaurant is not null)
            // Losing the open restaurant ticket fails the whole checkout. Lock order:
            // restaurant-orders → draft → customer-receivables.
            await tx.LockAsync("restaurant-orders", ct);
        // The draft lock comes before the locked read, so two tills posting the same basket run
        // one after the other. The second then finds status Posted and a higher version, which
        // gives a 409 instead of a second sale.
        await tx.LockAsync("draft:" + request.DraftId, ct);
        var draft = await tx.DraftAsync(request.DraftId, locked: true, ct)
            ?? throw new RuleException("NOT_FOUND", "Panier introuvable. / السلة غير موجودة.", 404);
        if (draft.Status != "Draft") throw new RuleException("DRAFT_CLOSED", "Ce panier a déjà été validé. / تم تأكيد هذه السلة مسبقا.", 409);
        // Any mismatch with the version the caller last saw, higher or lower, is a conflict, so a
        // stale page never posts.
        if (draft.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Une autre saisie a modifié ce panier. / عدّل إدخال آخر هذه السلة.", 409);
        var restaurant = await RestaurantBeforeCheckoutAsync(tx, request, draft, ct);
        // Without a customer no receivables lock is taken. Such a basket can still pass, because
        // credit is refused further down.
        if (draft.CustomerId is { } checkoutCustomer)
            // Payment, stock and loyalty all check the committed balance before writing ;
            // share the customer lock the payment and refund paths use while those checks run.
            await tx.LockAsync("customer-receivables:" + checkoutCustomer, ct);
        VoucherView? checkoutVoucher = null;
        Sale? fractionedSale = null;
        if (request.VoucherMinor != 0 || !string.IsNullOrWhiteSpace(request.VoucherNumber))
        {
            if (frozen is not null)
                throw new RuleException("VOUCHER_NOT_HERE", "Le bon d’achat s’utilise sur un ticket de caisse. / قسيمة الشراء تستعمل على تذكرة الصندوق.", 409);
            (checkoutVoucher, fractionedSale) = await VoucherLockedAsync(tx, request.VoucherNumber, ct);
        }
        // voucherUse is 0 whenever no voucher was resolved, so an amount sent without a voucher
        // adds nothing to the tender sum below.
        var voucherUse = checkoutVoucher is null ? 0 : request.VoucherMinor;
        var delegated = await DiscountScopeAsync(tx, scope, request.ApprovalPin,
            draft.Lines, draft.BasketDiscountBps, draft.BasketDiscountMinor, ct, draft.BasketDiscountReason);
        // The discount scope granted by the approval PIN is checked against line and basket
        // discounts before any price is computed.
        DiscountRules.Authorize(delegated, draft.Lines,
            draft.BasketDiscountBps, draft.BasketDiscountMinor);
        Quote? quote = null;
        if (draft.QuoteId is { } quoteId)
        {
            quote = await tx.QuoteAsync(quoteId, ct: ct)
                ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
            // A quote must exist and be tied to this draft; its products, mode and tax later
            // replace today's.
            QuoteRules.RequireLinkedDraft(quote, draft);
        }
        if (ha is not null)
            await HaPosPrepareCheckoutAsync(tx, scope, draft, ha, ct);
        if (restaurant?.Part is not null)
        {
            // A restaurant part replaces any frozen argument with the bill's own priced lines.
            // When one product appears on several bill lines, only the first line's price and tax
            // are kept: bill lines at 500 and 450 for one product give 500.
            frozen = restaurant.Order.Bill.Price.Lines
                .GroupBy(x => x.ProductId).ToDictionary(
                    g => g.Key, g => (g.First().PriceMinor, g.First().TaxBps));
            frozenMode = restaurant.Order.Bill.PricingMode;
        }
        var products = new Dictionary<Guid, Product>();
        // One locked read per distinct product, taken in ascending id order, so concurrent
        // checkouts take product locks in the same order. Stock moves further down use the same
        // ordering.
        foreach (var productId in draft.Lines.Select(l => l.ProductId).Distinct().Order())
        {
            products[productId] = await tx.ProductAsync(productId, locked: true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (restaurant?.Part is not null)
                RestaurantRequireProductSnapshot(restaurant.Order, products[productId]);
        }
        if (quote is not null)
            products = QuoteRules.FrozenProducts(quote, products);
        // A frozen sale re-offers its recorded rates and prices — the for-update lock
        // above still guards the stock and sequence moves.
        var envelopeEligible = quote is not null || frozen is not null;
        // Pricing is locked before it is read, so the version compared below cannot change while
        // this checkout runs.
        await tx.LockAsync("pos-pricing", ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        if (quote is null)
            pricing.RequireVersion(draft.PricingVersion);
        // Pricing mode : the quote's recorded mode, the frozen mode, or today's setting
        // re-checked against the page's pricing version.
        var pricingMode = quote is not null ? quote.PricingMode ?? "ht"
            : frozen is not null ? frozenMode ?? "ht"
            : pricing.Mode;
        // overriding is the included-tax flag for the chosen mode and is passed to both pricing
        // runs.
        var overriding = PosPricing.Included(pricingMode);
        if (quote is null)
            products = products.ToDictionary(p => p.Key, p => pricing.ForSale(p.Value));
        if (frozen is not null)
            products = products.ToDictionary(
                p => p.Key, p => OverlayFrozen(p.Value, frozen, frozenMode));
        var fiscal = await FiscalContextAsync(tx, clock.GetUtcNow(), draft.CustomerId, ct);
        // A quote whose totals carry rates keeps its tax through FreezeTax; one without rates is
        // laid over as a frozen table. Live fiscal rules apply only to baskets that are neither
        // quoted nor frozen.
        if (quote is not null)
            products = products.ToDictionary(p => p.Key, p => quote.Totals.Rates is null
                ? OverlayFrozen(p.Value, quote.Lines, quote.PricingMode)
                : FreezeTax(p.Value, quote.Lines));
        else if (frozen is null)
            products = ApplyFiscal(products, fiscal, draft.CustomerId);
        // taxed is false only for a quote whose totals carry no rates.
        var taxed = quote is null || quote.Totals.Rates != null;
        // Whether a priced line is a deposit.
        bool Dispenses(SaleLine l) => products.TryGetValue(l.ProductId, out var p) && DepositRules.IsDeposit(p);
        if (!envelopeEligible)
            draft = draft with { Lines = PackagingRules.Strip(draft.Lines) };
        var noReg = NoReg;
        var superetteReady = await tx.SuperetteReadyAsync(ct);
        // With the superette module ready and cash sessions required, the cashier needs an open
        // session before anything is priced.
        if (superetteReady && (await tx.SuperetteSettingsAsync(ct)).RequireCashSession
            && await tx.OpenCashSessionForAsync(scope.UserId, ct: ct) is null)
            throw new RuleException("CASH_SESSION_REQUIRED",
                "Ouvrez d’abord votre caisse (fond de caisse) : menu Ventes › Ma caisse. / افتح صندوقك أولا (رصيد الافتتاح): قائمة المبيعات › صندوقي.", 409);
        if (!envelopeEligible)
            draft = await WithOffersAsync(tx, draft, products, superetteReady, ct);
        var paymentMethod = request.PaymentMethod ?? "Cash";
        // The primary method defaults to Cash; Card is not accepted as a primary method.
        if (paymentMethod is not ("Cash" or "Transfer" or "Cheque"))
            throw new RuleException("INVALID_PAYMENT_METHOD",
                "Choisissez espèces, virement ou chèque. / اختر نقدا أو تحويلا أو صكا.", 422);
        var secondTender = request.SecondMinor;
        if (request.SecondMethod == "Card")
            request = request with { SecondMethod = "Transfer" };
        // A negative second part is refused. A positive one needs Cash as primary plus a second
        // method. A zero one must come without a second method. Example: primary Transfer with
        // SecondMinor 1000 is refused.
        if (secondTender < 0
            || secondTender > 0 && (paymentMethod != "Cash"
                || request.SecondMethod is not ("Transfer" or "Cheque" or "Card"))
            || secondTender == 0 && request.SecondMethod != null)
            throw new RuleException("INVALID_PAYMENT_METHOD",
                "Paiement mixte : une part par carte, virement ou chèque, le reste en espèces. / الدفع المختلط: جزء بالبطاقة أو بالتحويل أو بالصك، والباقي نقدا.", 422);
        var superette = await tx.SuperetteReadyAsync(ct)
            ? await tx.SuperetteSettingsAsync(ct)
            : SuperetteSettings.Default;
        long redeemed = 0, redeemedValue = 0;
        if (request.RedeemPoints > 0)
        {
            if (draft.CustomerId is not { } loyaltyCustomer)
                throw new RuleException("CUSTOMER_ACCOUNT_REQUIRED",
                    "Les points de fidélité demandent une fiche client. / نقاط الوفاء تتطلب بطاقة زبون.", 422);
            var balance = await tx.LoyaltyBalanceAsync(loyaltyCustomer, ct: ct);
            // A first pricing run with no tender gives the basket total to redeem against. The
            // extra flag and placeholder name apply only to this run.
            var (pricedLines, pricedTotals) = Rules.Price(draft with { CustomerName = draft.CustomerName ?? "client" }, products,
                0, 0, true, noReg, overriding, taxed, fiscal);
            // Deposits cannot be paid with points: a total of 12000 with a 500 deposit line leaves
            // 11500 redeemable.
            var redeemable = pricedTotals.TotalMinor
                - pricedLines.Where(Dispenses).Sum(x => x.TotalMinor);
            redeemed = LoyaltyRules.Redeem(superette, request.RedeemPoints, balance, redeemable);
            redeemedValue = LoyaltyRules.Value(superette, redeemed);
        }
        // The final run prices with all tender received (cash, second part and voucher) and the
        // points value deducted. The checked sum throws on overflow instead of wrapping.
        var (lines, totals) = Rules.Price(restaurant?.Part is null ? draft : draft with
        {
            CustomerName = draft.CustomerName ?? "Addition restaurant / فاتورة مطعم"
        }, products,
            checked(request.ReceivedMinor + secondTender + voucherUse),
            redeemedValue, false, noReg, overriding, taxed, fiscal);
        if (restaurant?.Part is { } part)
        {
            // A restaurant part takes its lines and totals from the order's part costing instead;
            // its tender leaves out the voucher amount.
            var costed = RestaurantPartPrice(restaurant.Order, part.Lines,
                checked(request.ReceivedMinor + secondTender));
            lines = costed.Lines;
            totals = costed.Totals;
        }
        var voucherDraft = checkoutVoucher is null ? null
            : VoucherRules.Use(checkoutVoucher, voucherUse,
                totals.TotalMinor - secondTender, draft.CustomerId);
        RequireNoVat(fiscal, lines);
        // Quoted and frozen baskets are checked against recorded ceilings; all others against live
        // ceilings.
        if (envelopeEligible)
            await CheckFrozenCeilingsAsync(tx, lines, ct);
        else
            await CheckCeilingsAsync(tx, lines, ct);
        // Non-cash parts may not exceed the total. Example: total 10000, second part 6000 and
        // voucher 5000 make 11000, which is refused.
        if (secondTender + voucherUse > totals.TotalMinor)
            throw new RuleException("NON_CASH_OVERPAYMENT",
                "La part payée par carte, virement, chèque ou bon d’achat ne peut pas dépasser le total de cette vente. / الجزء المدفوع بالبطاقة أو التحويل أو الصك أو قسيمة الشراء لا يمكن أن يتجاوز مجموع هذا البيع.", 422);
        // Only cash may produce change.
        if (paymentMethod != "Cash" && totals.ChangeMinor > 0)
            throw new RuleException("NON_CASH_OVERPAYMENT",
                "Le montant reçu par virement ou chèque ne peut pas dépasser le total de cette vente. / المبلغ المستلم بالتحويل أو الصك لا يمكن أن يتجاوز مجموع هذا البيع.", 422);
        long stampDuty = 0;
        var stampedSale = false;
        if (paymentMethod == "Cash")
        {
            // One value decides the declaration and the rule.
            var stampPolicy = await StampPolicyAsync(tx, ct);
            // A provisional sale with an empty id and number lets StampApplies judge these lines
            // and totals before anything is saved.
            if (StampApplies(stampPolicy, new Sale(
                    Guid.Empty, draft.Id, "", default, null, "Posted", lines, totals), paymentMethod))
            {
                // Duty is settled on the cash share only. Example: total 10000 with a 3000 second
                // part leaves 7000 due in cash.
                var due = totals.TotalMinor - secondTender - voucherUse;
                var (applied, duty, change) = StampDutyRules.Settle(due,
                    request.ReceivedMinor, fiscal.Stamp);
                // An anonymous buyer must cover the cash share plus duty in full. A customer's
                // shortfall goes to credit.
                if (draft.CustomerId is null && applied < due)
                    throw new RuleException("STAMP_DUTY_SHORT",
                        $"Somme insuffisante en espèces : {Money(due)} + droit de timbre {Money(StampDutyRules.Compute(due, fiscal.Stamp))} = {Money(due + StampDutyRules.Compute(due, fiscal.Stamp))}. / المبلغ النقدي غير كاف: {Money(due)} + حق الطابع {Money(StampDutyRules.Compute(due, fiscal.Stamp))} = {Money(due + StampDutyRules.Compute(due, fiscal.Stamp))}.", 409);
                // Totals are rebuilt around the stamped cash. AppliedMinor again includes the
                // non-cash parts, and DueMinor is what stays on credit.
                totals = totals with
                {
                    AppliedMinor = applied + secondTender + voucherUse,
                    ChangeMinor = change,
                    DueMinor = totals.TotalMinor - applied - secondTender - voucherUse
                };
                stampDuty = duty;
                stampedSale = true;
            }
        }
        // Any amount still due makes this a credit sale, which needs a customer account.
        if (totals.DueMinor > 0 && draft.CustomerId is null)
            throw new RuleException("CUSTOMER_ACCOUNT_REQUIRED",
                "Une fiche client est requise pour une vente à crédit. / البيع بالدين يتطلب بطاقة زبون.", 422);
        // The deposit total is stored on the sale and kept out of loyalty earnings.
        var depositsDue = lines.Where(Dispenses).Sum(x => x.TotalMinor);
        var at = clock.GetUtcNow();
        // Quand le reçu transite par HA (plugin HAPos), le command_id de l'enveloppe
        // devient l'ID de vente, pour que le ticket fiscal s'appelle comme l'opération.
        var id = ha?.CommandId ?? Guid.NewGuid();
        await RequireClockAsync(tx, at, ct);
        var posteCaisse = await tx.SuperetteReadyAsync(ct)
            ? await tx.OpenCashSessionForAsync(scope.UserId, ct: ct) : null;
        string? posteCode = null;
        string number;
        // Poste numbering needs both an open cash session and fiscal documents. Otherwise the
        // ticket takes a yearly "V-" counter.
        if (posteCaisse is not null && await tx.FiscalDocsReadyAsync(ct))
        {
            // Ticket number = the poste's own code and counter ; without a poste code,
            // the cash session's station code keeps its pool.
            posteCode = await tx.PosteCodeAsync(CurrentPoste.Value ?? "", ct: ct);
            var station = posteCode ?? TicketNumbers.Code(posteCaisse.Station);
            var counter = await tx.NextDocCounterAsync("T-" + station, ct: ct);
            number = TicketNumbers.Format(station, counter);
        }
        else
        {
            number = await NumberAsync(tx, "V", at, async () => ReceiptNumber.Format(at, await tx.NextDocCounterAsync("V-" + at.Year)), ct);
        }
        // Points are earned on the total minus deposits and minus unpaid credit, never below zero.
        // Example: total 20000, deposits 1000 and 5000 due earn on 14000.
        var loyaltyEarned = draft.CustomerId is null ? 0
            : LoyaltyRules.Earn(superette, Math.Max(0L, totals.TotalMinor - depositsDue - Math.Max(0L, totals.DueMinor)));
        var sale = new Sale(id, draft.Id, number, at, draft.CustomerName, "Posted",
            lines, totals, null, null, draft.CustomerId, draft.QuoteId, null, null,
            pricingMode, paymentMethod, stampDuty,
            secondTender > 0 ? request.SecondMethod : null, secondTender,
            redeemed, redeemedValue, loyaltyEarned, depositsDue,
            null, null, null, null, null, null, 0, null,
            voucherDraft?.Voucher.Number, voucherDraft?.AmountMinor ?? 0, voucherDraft?.LeftMinor ?? 0,
            null, 0, null, 0, null,
            request.Serials is { Count: > 0 });
        sale = await FreezeFiscalNaturesAsync(tx, Freeze(sale, fiscal), ct);
        if (posteCaisse is not null)
            sale = sale with { Register = posteCode is not null ? "Caisse " + posteCode : posteCaisse.Station };
        if (request.ContainerPreferences is { Count: > 0 })
            await tx.PrepareContainerPreferencesAsync(sale.Id, "Sale",
                request.ContainerPreferences,
                lines.Where(l => l.TrackStock)
                    .Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray(), ct);
        await tx.SaveSaleAsync(sale, ct);
        await ChainSaleAsync(tx, "ticket", sale, ct);
        await BelowCostAsync(tx, scope, lines, sale.Number, sale.CustomerName, true, ct);
        if (sale.CustomerId is { } customer)
        {
            // The redemption is a negative move and the earning a positive one, both tied to the
            // sale and its number.
            if (redeemed > 0)
                await tx.AddLoyaltyMoveAsync(new LoyaltyMove(Guid.NewGuid(), customer, sale.Id,
                    "Redeem", -redeemed, at, scope.UserId, sale.Number), ct);
            if (sale.LoyaltyEarned > 0)
                await tx.AddLoyaltyMoveAsync(new LoyaltyMove(Guid.NewGuid(), customer, sale.Id,
                    "Earn", sale.LoyaltyEarned, at, scope.UserId, sale.Number), ct);
        }
        await tx.RecordSessionSaleAsync(sale, ct);
        if (quote is not null)
            await tx.UpdateQuoteAsync(quote with { Status = "Converted", Version = quote.Version + 1, SaleId = sale.Id },
                quote.Version, ct);
        _faults.Hit("after-sale");
        if (ha is not null)
            await HaPosBeforeCheckoutStockAsync(tx, scope, sale, ha, ct);
        // Shortages are regularized before the sale's own stock moves are written.
        await RegularizeShortagesAsync(tx, scope, request, sale, lines, ct);
        foreach (var line in lines.Where(l => l.TrackStock).OrderBy(l => l.ProductId))
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId,
                sale.Id, "Sale", -line.QuantityMilli, at), ct);
        if (ha is not null)
            await HaPosAfterNativeStockAsync(tx, scope, ha, ct);
        _faults.Hit("after-stock");
        // A null list skips serial checks entirely. An empty list still runs them, so an
        // identified product sold without serials is refused.
        if (request.Serials is not null)
        {
            var serialsReady = await tx.SerialsReadyAsync(ct);
            if (!serialsReady && request.Serials.Count > 0)
                await RequireSerialsAsync(tx, ct);
            if (serialsReady)
            {
                var tracking = await tx.SerialCountsAsync(ct);
                var unnumbered = false;
                // Each line must pass two rules. Registered InStock units with tracking off block
                // the sale. A product with tracking on, or with any registered units in stock,
                // needs a whole quantity, so 1500 thousandths is refused.
                foreach (var line in lines)
                {
                    var account = await tx.SerialProductAsync(line.ProductId, ct);
                    var available = tracking.GetValueOrDefault((line.ProductId, "InStock"));
                    if (account?.Enabled != true && available > 0)
                        throw new RuleException("SERIAL_TRACKING_OFF",
                            "Des appareils enregistrés existent pour cet article. Réactivez son suivi par série / IMEI dans Stocks avant de le vendre. Rien n’est encaissé. / توجد أجهزة مسجلة لهذه المادة. أعد تفعيل متابعتها بالرقم / IMEI في المخزون قبل بيعها. لم يتم تحصيل شيء.", 409);
                    var identified = account?.Enabled == true || available > 0;
                    if (identified) unnumbered = true;
                    if (line.QuantityMilli % 1000 != 0 && identified)
                        throw new RuleException("SERIAL_QUANTITY",
                            "Un appareil suivi par numéro exige une quantité entière. Rien n’est encaissé. / الجهاز المتتبع برقم يتطلب كمية صحيحة. لم يتم تحصيل أي شيء.", 409);
                }
                // If any line is identified, an empty serial list is refused.
                if (unnumbered && request.Serials.Count == 0)
                    throw new RuleException("SERIAL_SELECTION_INCOMPLETE",
                        "Choisissez les numéros de série / IMEI de chaque appareil. Rien n’est encaissé. / اختر الأرقام التسلسلية / IMEI لكل جهاز. لم يتم تحصيل شيء.", 409);
                if (request.Serials.Count > 0)
                {
                    var attached = await AttachSaleSerialsInTxAsync(tx, scope,
                        new AttachSaleSerials(sale.Id, request.Serials), ct);
                    // Every sold unit of an attached line needs its own serial.
                    if (attached.Lines.Any(l => l.Attached != l.Sold))
                        throw new RuleException("SERIAL_SELECTION_INCOMPLETE",
                            "Indiquez un numéro pour chaque appareil vendu. Séparez les appareils sur des lignes différentes. Rien n’est encaissé. / أدخل رقما لكل جهاز مباع. افصل الأجهزة في أسطر مختلفة. لم يتم تحصيل أي شيء.", 409);
                    // Stock walk and tracked balance must agree : tracked units in stock
                    // may not exceed the principal warehouse's quantity.
                    var current = await tx.SerialCountsAsync(ct);
                    foreach (var line in attached.Lines)
                    {
                        var map = await tx.WarehouseIdentityMapAsync(line.ProductId, ct);
                        var replenishment = await tx.WarehousesReadyAsync(ct)
                            ? await tx.SecondaryWarehouseQuantityAsync(line.ProductId, ct) : 0;
                        var balance = (await tx.StockBalanceAsync(line.ProductId, ct)).QuantityMilli;
                        // Example: 5 InStock units with 2 in the identity map leave 3, or 3000
                        // thousandths. With a balance of 4000 and 2000 in secondary warehouses,
                        // 2000 remains, so the check fails.
                        if ((current.GetValueOrDefault((line.ProductId, "InStock")) - map.Serials.Count) * 1000L
                            > balance - replenishment)
                            throw new RuleException("SERIAL_STOCK_INCONSISTENT",
                                "Ce numéro inconnu ne correspond à aucune unité sans numéro au dépôt principal. Vérifiez les appareils déjà enregistrés. Rien n’est encaissé. / هذا الرقم غير المعروف لا يقابل وحدة بدون رقم في المستودع الرئيسي. تحقّق من الأجهزة المسجلة. لم يتم تحصيل أي شيء.", 409);
                    }
                    _faults.Hit("after-checkout-serials");
                }
            }
        }
        var paymentGroup = Guid.NewGuid();   // one drawer transaction : journal + receipt
        // The second tender gets its own id and stays outside the drawer group.
        if (secondTender > 0)
            await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, secondTender,
                request.SecondMethod!, at), ct);
        if (voucherDraft is not null)
            await VoucherApplyAsync(tx, scope, voucherDraft, fractionedSale, sale, at, ct);
        // The cash share is whatever was applied beyond the non-cash parts, change excluded.
        var cash = totals.AppliedMinor - secondTender - voucherUse;
        if (cash > 0)
            await tx.AddPaymentAsync(new Payment(
                paymentGroup, sale.Id, cash, paymentMethod, at), ct);
        if (paymentMethod == "Cash")
            await CashCeilingAsync(tx, scope, cash, "Vente", sale.Number, sale.CustomerName, ct);
        // Duty is recorded against the drawer group and the fiscal stamp version, and only when
        // cash was actually taken.
        if (stampedSale && cash > 0)
            await tx.AddStampDutyAsync(new StampDuty(Guid.NewGuid(), sale.Id, paymentGroup, at,
                cash, stampDuty, "Checkout", fiscal.StampVersion), ct);
        // The concurrency token must advance on every mutation of the draft.
        await tx.SaveDraftAsync(draft with { Status = "Posted", Version = draft.Version + 1 }, ct);
        // This runs for any restaurant checkout, with or without a part.
        if (restaurant is not null)
            await StockRestaurantPartCreditNotesAsync(restaurant, sale, tx, ct);
        return sale;
    }

    /// <summary>
    /// The till's offers on a basket, deposits left untouched: the promotions (only where the superette module
    /// is installed), then the tier breaks, each line at its tariff's price, else the product's. Checkout and
    /// the till's price preview (/caisse-price) both price through here.
    /// </summary>
    private async System.Threading.Tasks.Task<Draft> WithOffersAsync(IUnitOfWork tx, Draft draft,
        IReadOnlyDictionary<Guid, Product> products, bool superette, CancellationToken ct)
    {
        // A tariff price is used when the line's tariff resolves, otherwise the product price.
        // Every line's product must be in the dictionary.
        long UnitPrice(BasketLine l) => ProductTariffRules.Resolve(products[l.ProductId], l.TariffName)?.PriceMinor ?? products[l.ProductId].PriceMinor;
        bool IsDeposit(Guid id) => DepositRules.IsDeposit(products[id]);
        // Promotions depend on the cash day of the current UTC time and on whether a customer is
        // attached.
        if (superette)
        {
            var promotions = await tx.PromotionsAsync(ct);
            draft = draft with
            {
                Lines = DepositRules.Around(draft.Lines, IsDeposit,
                    items => PromotionRules.Apply(items, UnitPrice, promotions, CashDayRules.Day(clock.GetUtcNow()), draft.CustomerId is not null))
            };
        }
        var tierBreaks = await TierBreaksAsync(tx, ct);
        // Tier breaks always run, after any promotions and on the promoted lines, with deposit
        // lines kept out of both.
        return draft with { Lines = DepositRules.Around(draft.Lines, IsDeposit, items => PackagingRules.Apply(items, UnitPrice, products, tierBreaks)) };
    }
}
