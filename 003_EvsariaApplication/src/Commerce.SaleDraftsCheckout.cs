using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<IReadOnlyList<ProductView>> SearchAsync(Scope scope, string query, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        // A null query is treated as empty.
        var normalized = query ?? "";
        // The limit applies before any transaction is opened.
        if (normalized.Length > 100)
            throw new RuleException("QUERY_TOO_LONG", "Recherche limitée à 100 caractères. / البحث محدود بـ 100 حرف.", 422);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var products = await tx.ProductsAsync(normalized, ct);
        // Le coût est une donnée sensible : il ne sort que pour qui
        // peut imprimer les tarifs.
        var reveal = scope.Can(Permission.PrintPriceLabels);
        var views = new List<ProductView>();
        foreach (var p in products)
            views.Add(new ProductView(
                p.Id, p.Reference, p.Name, p.Unit, p.TrackStock, p.PriceMinor, p.TaxBps, p.Version,
                p.Identifiers, await tx.StockAsync(p.Id, ct), reveal ? p.CostMinor : null,
                p.Classification, p.Tariffs, p.Photo?.Hash, p.Archived,
                PackagingRules.ForView(p.Packagings, reveal), p.PriceBreaks,
                p.TaxCode, p.TaxRef, p.FiscalNature));
        return views;
    }

    public async Task<ProductView> ProductAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var p = await tx.ProductAsync(id, false, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var reveal = scope.Can(Permission.PrintPriceLabels);
        return new ProductView(
            p.Id, p.Reference, p.Name, p.Unit, p.TrackStock, p.PriceMinor, p.TaxBps, p.Version,
            p.Identifiers, await tx.StockAsync(p.Id, ct), reveal ? p.CostMinor : null,
            p.Classification, p.Tariffs, p.Photo?.Hash, p.Archived,
            PackagingRules.ForView(p.Packagings, reveal), p.PriceBreaks,
            p.TaxCode, p.TaxRef, p.FiscalNature);
    }

    /// <summary>
    /// Création d’un article du catalogue.
    /// </summary>
    public Task<EntityResult> CreateProductAsync(Scope scope, Guid commandId, NewProduct request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.EditCatalog, commandId, "product.created", request, async tx =>
        {
            var product = Rules.Product(request);
            await tx.AddProductAsync(product, ct);
            if (request.OpeningStockMilli > 0) await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), product.Id, product.Id, "Opening", request.OpeningStockMilli, _timeProvider.GetUtcNow()), ct);
            return (new EntityResult(product.Id, product.Version), product.Id);
        }, ct);

    public Task<Draft> SaveDraftAsync(Scope scope, Guid commandId, SaveDraft request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.CreateSale, commandId, "draft.saved", request is null ? null! : request with { ApprovalPin = null },
            async tx => (await SaveDraftInTxAsync(tx, scope, request, ct), request.Id), ct);

    private async Task<Draft> SaveDraftInTxAsync(IUnitOfWork tx, Scope scope, SaveDraft request,
        CancellationToken ct, bool restaurant = false)
    {
        // Verrou du panier AVANT de lire la version à reprendre : deux écrans qui
        // éditent la même commande se sérialisent au lieu de se marcher dessus.
        await tx.LockAsync($"draft:{request.Id}", ct);
        var prior = await tx.DraftAsync(request.Id, true, ct);
        // Un panier déjà repris comme commande ou part de restaurant ne se
        // modifie plus ici : on refuse net.
        if (!restaurant && await tx.TradeDocsReadyAsync(ct) && (
            await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct) != null
            || await DocAsync<RestaurantPart>(tx, RestaurantPartKind, request.Id, false, ct) != null))
            throw RestaurantLocked();
        if (prior?.QuoteId != null) throw new RuleException("QUOTED_DRAFT_LOCKED",
            "Ce panier provient d’un devis accepté et ne peut pas être modifié. / هذه السلة ناتجة عن عرض سعر مقبول ولا يمكن تعديلها.", 409);
        // Le panier est tarifé sur la version de tarification attendue par le
        // client : si la config a changé entretemps, on refuse.
        await tx.LockAsync("pos-pricing", ct);
        var live = await EffectivePricingAsync(tx, ct);
        // Checked under the pricing lock, so the configuration cannot change between this check
        // and pricing the lines.
        live.RequireVersion(request.PricingVersion);
        // Consigne : les articles consignés viennent des réglages de la supérette.
        var draft = Rules.Draft(request, prior, await tx.SuperetteReadyAsync(ct)
            ? DepositRules.Ids(await tx.SuperetteSettingsAsync(ct)) : null);
        DiscountRules.Authorize(await DiscountScopeAsync(tx, scope, request.ApprovalPin,
            draft.Lines, draft.BasketDiscountBps, draft.BasketDiscountMinor, ct, draft.BasketDiscountReason), draft.Lines,
            draft.BasketDiscountBps, draft.BasketDiscountMinor);
        if (draft.CustomerId is { } cid)
        {
            var customer = await tx.CustomerAsync(cid, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            ArchivingRules.RequireActive(customer);
            // The customer name is copied onto the draft after the customer is checked to be
            // active.
            draft = draft with { CustomerName = customer.Name };
        }
        // Snapshot figé à l'ajout : refuser un panier dont un tarif a changé entretemps.
        foreach (var line in draft.Lines)
        {
            var p = await tx.ProductAsync(line.ProductId, false, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable dans cette entreprise. / المادة غير موجودة في هذه المؤسسة.", 404);
            if (p.Version != line.ProductVersion)
                throw new RuleException("PRICE_CHANGED", "Un tarif a changé ; actualise la recherche. / تغير سعر: حدّث البحث.", 409);
            // Le tarif choisi doit exister tel quel : si l'administrateur vient de
            // l'archiver, on refuse ici plutôt qu'à l'encaissement.
            ProductTariffRules.Resolve(p, line.TariffName);
        }
        // Nothing is saved until every line has passed the version and tariff checks.
        await tx.SaveDraftAsync(draft, ct);
        return draft;
    }

    public Task<Sale> CheckoutAsync(Scope scope, Guid commandId, Checkout request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.CreateSale, commandId, "sale.posted",
            request is null ? null! : request with { StockPin = null, StockConfirm = false, StockApproval = null, ApprovalPin = null },
            async tx =>
            {
                var sale = await CheckoutInTxAsync(tx, scope, request, ct);
                return (sale, sale.Id);
            }, ct);

    private async Task<Sale> CheckoutInTxAsync(IUnitOfWork tx, Scope scope, Checkout request, CancellationToken ct, HaPosContext? ha = null)
    {
        var sale = await PostDraftAsync(tx, scope, request, null, ct, null, ha);
        // Ce qui reste dû par un client ouvre un crédit : son plafond est contrôlé
        // dans la même transaction que la vente.
        if (sale.CustomerId is { } debtor && sale.Totals.DueMinor > 0)
            await RequireCreditLimitAsync(tx, scope, debtor, sale, request.OverrideCreditLimit, ct);
        return sale;
    }

    public Task<Cancellation> CancelAsync(Scope scope, Guid commandId, CancelSale request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.CancelSale, commandId, "sale.cancelled", request,
            async tx => (await CancelSaleInTxAsync(tx, scope, request, ct), request.SaleId), ct);

    private async Task<Cancellation> CancelSaleInTxAsync(IUnitOfWork tx, Scope scope, CancelSale request, CancellationToken ct, HaPosContext? ha = null)
    {
        // Chemin natif : la garde passe avant toute prise de verrou.
        if (ha == null)
            await HaPosGuardNativeMutationAsync(tx, request.SaleId, ct);
        var reason = Rules.Text(request.Reason, "Motif", 240);
        // Verrou de la vente : de sa lecture au retour de stock, aucune autre
        // opération ne peut la modifier.
        await tx.LockAsync($"sale:{request.SaleId}", ct);
        var sale = await tx.SaleAsync(request.SaleId, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        // Any status other than Posted is refused, so a second cancellation cannot refund or
        // restock again.
        if (sale.Status != "Posted")
            throw new RuleException("ALREADY_CANCELLED", "La vente est déjà annulée. / البيع ملغى مسبقا.", 409);
        // Un ticket dont les numéros de série ont été saisis à l'encaissement
        // repasse obligatoirement par le retour sélectif qui demande ces séries.
        if (sale.SerialsAtCheckout && sale.CustomerDeliveryId == null)
            throw StrictTicketReturnRequired();
        await RequireNotInvoicedAsync(tx, sale, "", ct);
        // Une facture possédant déjà un avoir ne s'annule pas d'un bloc.
        if ((await tx.CustomerCreditsAsync(sale.Id, ct)).Count > 0)
            throw new RuleException("SALE_HAS_CREDITS",
                "Cette facture possède des avoirs : son annulation globale est bloquée pour préserver leurs liens. / لهذه الفاتورة إشعارات دائنة: إلغاؤها الكلي ممنوع للحفاظ على الروابط بينها.", 409);
        await RequireNoDocumentTransferAsync(tx, sale.Id, ct);
        var payments = await tx.PaymentsAsync(sale.Id, ct);
        // Payée au moins en partie par un bon d’achat : l'annulation ne rend que de
        // l'argent, la vente passe donc par un retour des articles.
        if (payments.Any(p => p.Kind == "Voucher"))
            throw new RuleException("SALE_PAID_BY_VOUCHER",
                "Vente payée (en tout ou en partie) par bon d’achat : elle ne s’annule pas d’un bloc. Faites un retour des articles (F9 ou Comptoir › Retours & bons d’achat) : l’argent payé en espèces, carte ou chèque est rendu (au plus), la part payée par bon revient en nouveau bon d’achat. / بيع مدفوع (كليا أو جزئيا) بقسيمة شراء: لا يلغى دفعة واحدة. قم بإرجاع المواد (F9 أو الشباك › المرتجعات وقسائم الشراء): يرد المبلغ المدفوع نقدا أو بالبطاقة أو بالصك (على الأكثر)، ويعود جزء القسيمة قسيمة شراء جديدة.", 409);
        // Facture payée en partie par un acompte : même raison, elle passe par un avoir.
        if (payments.Any(p => p.Kind == "Advance"))
            throw new RuleException("SALE_PAID_BY_ADVANCE",
                "Facture d’une commande de fabrication payée en partie par des acomptes : elle ne s’annule pas d’un bloc. Faites un avoir sur la facture. / فاتورة طلبية تصنيع مدفوعة جزئيا بتسبيقات: لا تلغى دفعة واحدة. أنشئ فاتورة إرجاع (إشعار دائن) على الفاتورة.", 409);
        // The refund is the sum of all payments on the sale. When it is zero, no refund split is
        // computed and no refund payment is written.
        var cancellation = new Cancellation(Guid.NewGuid(), sale.Id, payments.Sum(p => p.AmountMinor), reason, 0);
        // Ventilation du remboursement par mode de paiement, nette des reprises
        // déjà faites sur la vente.
        IReadOnlyList<RefundPart>? refundParts = cancellation.RefundMinor > 0
            ? RefundRules.Split(payments, await tx.CustomerPaymentReversalsAsync(sale.Id, ct),
                cancellation.RefundMinor) : null;
        var returns = await tx.PosReturnsAsync(sale.Id, ct);
        var movements = await tx.MovementsAsync(sale.Id, ct);
        // Lots are restored from the sale before the stock movements below are written.
        tx.RestoreLotsFrom(sale.Id);
        // Sur un ticket déjà partiellement retourné, seuls les retours encore actifs
        // réduisent ce qui rentre en stock ; sinon on rend l'opposé des mouvements.
        IReadOnlyList<DeliveryQuantity> stockBack;
        if (returns.Count > 0)
        {
            var activeReturns = PosReturnReversalRules.Active(sale, returns,
                await tx.PosReturnReversalsAsync(sale.Id, ct));
            // With earlier returns, only the quantity not already brought back by active returns
            // is restocked, which avoids counting returned items twice.
            stockBack = PosReturnRules.CancellationRemainder(sale, activeReturns, movements);
        }
        else
        {
            // Movements of a sale are summed per product and negated, so stock goes back in. For
            // example, movements of -2000 and -1000 milli give +3000. Ordering by product id keeps
            // the adjustment order the same on every run.
            stockBack = movements.GroupBy(m => m.ProductId).OrderBy(g => g.Key)
                .Select(g => new DeliveryQuantity(g.Key, -g.Sum(m => m.QuantityMilli))).ToArray();
        }
        // The HaPos hooks wrap the native stock adjustment only when called with a context. The
        // native path runs its guard at the start instead.
        if (ha != null)
            await HaPosBeforeNativeStockAsync(tx, scope, ha,
                stockBack.Select(x => (x.ProductId, x.QuantityMilli)).ToArray(), ct);
        foreach (var m in stockBack)
            await tx.AdjustStockAsync(new Movement(
                Guid.NewGuid(), m.ProductId, cancellation.Id, "Cancellation",
                m.QuantityMilli, _timeProvider.GetUtcNow()), ct);
        if (ha != null)
            await HaPosAfterNativeStockAsync(tx, scope, ha, ct);
        if (cancellation.RefundMinor > 0)
            await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, -cancellation.RefundMinor, "Refund", _timeProvider.GetUtcNow()) { Parts = refundParts }, ct);
        // Le timbre perçu est contre-passé et rendu.
        var stampPaidBeforeCancel = await tx.StampDutiesAsync(sale.Id, ct);
        // The stamp total is read before the adjustment below resets the stamp to zero. Otherwise
        // the amount to report as refunded would already be gone.
        var stampPaid = stampPaidBeforeCancel.Sum(x => x.AmountMinor);
        // Target stamp of 0: the stamp collected on the sale is reversed.
        await StampAdjustAsync(tx, sale, 0, null, _timeProvider.GetUtcNow(), "Cancellation", ct, true);
        if (stampPaid > 0)
            cancellation = cancellation with { StampRefundMinor = stampPaid };
        // The sale is marked cancelled only after stock, refund and stamp are written, all in the
        // same transaction.
        await tx.SaveSaleAsync(sale with { Status = "Cancelled", CancellationId = cancellation.Id, CancellationReason = reason, CancelledAt = _timeProvider.GetUtcNow(), RefundParts = refundParts }, ct);
        // Les séries reprises par un bordereau de livraison facturé rentrent au
        // stock à l'annulation de la facture.
        await CancelDeliveryInvoiceSerialsAsync(tx, scope, sale, ct);
        // Une vente pour client réconciliée rend son dû comme une régularisation.
        await CancelRegularizationsAsync(tx, scope, sale.Id, sale.Number, ct, ha);
        // Une vente annulée rend ses points au retrait supprimé et reprend les points
        // gagnés qui n'étaient pas consommés (réversion, solde jamais négatif).
        if (sale.CustomerId is { } cid && (sale.LoyaltyEarned > 0 || sale.LoyaltyRedeemed > 0))
        {
            var balance = await tx.LoyaltyBalanceAsync(cid, true, ct);
            var now = _timeProvider.GetUtcNow();
            // Net loyalty change on cancellation: give back what was redeemed, and take back what
            // was earned, but only up to what the balance plus that give-back can cover, so the
            // balance never goes negative. For example, with 50 redeemed, 30 earned and a balance
            // of 10: min(30, max(0, 60)) = 30, so delta = 50 - 30 = +20. With 0 redeemed, 100
            // earned and a balance of 40: min(100, 40) = 40, so delta = -40 and the balance ends
            // at 0.
            var delta = sale.LoyaltyRedeemed - Math.Min(sale.LoyaltyEarned, Math.Max(0, balance + sale.LoyaltyRedeemed));
            // A zero delta writes no move, so earned and redeemed amounts that cancel out leave no
            // empty history row.
            if (delta != 0)
                await tx.AddLoyaltyMoveAsync(new LoyaltyMove(Guid.NewGuid(), cid, sale.Id,
                    "Cancel", delta, now, scope.UserId, sale.Number), ct);
        }
        // The fault hook fires after every write, so an injected failure here exercises a rollback
        // of the whole cancellation.
        _faults.Hit("after-cancellation");
        return cancellation;
    }

    public async Task<IReadOnlyList<Draft>> DraftsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.DraftsAsync(ct);
    }

    public async Task<Draft> DraftAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.CreateSale);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.DraftAsync(id, false, ct) ?? throw new RuleException("NOT_FOUND", "Panier introuvable. / السلة غير موجودة.", 404);
    }

    public async Task<IReadOnlyList<Sale>> SalesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.SalesAsync(ct);
    }

    public async Task<Sale> SaleAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.SaleAsync(id, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
    }

    public async Task<Diagnostic> DiagnoseAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ConfigureConnector);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.DiagnoseAsync(ct);
    }

    public async Task<IReadOnlyList<QueueEntry>> QueueAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ConfigureConnector);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        return await tx.QueueAsync(ct);
    }


    public async Task<CommandStatus> AbandonCommandAsync(Scope scope, Guid commandId, CancellationToken ct = default)
    {
        // Either ManageSettings or ManageUsers is enough. Demand is checked only when the first
        // permission is missing.
        if (!scope.Can(Permission.ManageSettings))
            scope.Demand(Permission.ManageUsers);
        // Sans identifiant, la demande n'est rejouable par aucun marqueur :
        // refusée net.
        if (commandId == Guid.Empty)
            throw new RuleException("COMMAND_REQUIRED",
                "Demande incomplète : rechargez la page et recommencez. / الطلب ناقص: أعد تحميل الصفحة وأعد المحاولة.", 422);
        // Sous le verrou de la commande : un POST qui arrive après la pose du
        // marqueur le trouvera et sera refusé.
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        await tx.LockAsync("command:" + commandId, ct);
        var prior = await tx.CommandAsync(commandId, ct);
        // No row yet: this marker takes the command id, so a later request carrying the same id
        // finds it under the same lock.
        if (prior is null)
        {
            // Pas de ligne : on pose le marqueur puis l'on répond.
            await tx.SaveCommandAsync(commandId, new CommandRecord(CommandAbandoned, "{}"), ct);
            // The abandonment is audited and committed together with the marker.
            await tx.AuditAsync("command.abandoned", commandId, ct);
            await tx.CommitAsync(ct);
            return new CommandStatus(false);
        }
        // Commit even when nothing was written, which releases the command lock before the stored
        // result is read.
        await tx.CommitAsync(ct);
        // An already abandoned command reports no result, just as a newly abandoned one does.
        if (prior.Hash == CommandAbandoned)
            return new CommandStatus(false);
        // Seule une vraie empreinte (SHA-256 en hex) porte un résultat à rejouer.
        System.Text.Json.JsonElement? result = prior.Hash.Length == 64
            ? System.Text.Json.JsonDocument.Parse(prior.ResultJson).RootElement.Clone() : null;
        return new CommandStatus(true, result);
    }
}
