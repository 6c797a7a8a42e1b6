/*
 * Handles cash sessions, promotions, and supplier-side bookkeeping: credits (avoirs) against
 * invoices, supplier balance, the supplier opening balance (Solde initial), and returns on
 * purchase receipts. Read methods check a permission and open a read unit of work. Write methods
 * hand ExecuteAsync a permission, the command id, an event name and a lambda that returns the
 * result with the affected entity id. Writes take a named lock before loading and checking the
 * record they change. The opening balance is kept as a purchase order and a supplier invoice whose
 * ids come from StableId of the supplier id, so setting it again updates the same records.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>La fiche d’une session de caisse ; un vendeur ne voit que la sienne.</summary>
    public async Task<CashSessionView> CashSessionViewAsync(
        Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.SellAtCounter);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var session = await tx.CashSessionAsync(id, false, ct)
            ?? throw new RuleException("CASH_SESSION_NOT_FOUND", "Caisse introuvable. / الصندوق غير موجود.", 404);
        // The owner of a session can always see it; anyone else gets a 403 unless their role is
        // Manager.
        if (session.UserId != scope.UserId && scope.Role != Role.Manager)
            throw new RuleException("FORBIDDEN", "Seul le responsable voit la caisse d’un autre caissier. / المسؤول وحده يرى صندوق أمين صندوق آخر.", 403);
        // The view is built inside the same read unit, so it reflects the session exactly as
        // loaded.
        return await SessionViewAsync(tx, session, ct);
    }


    /// <summary>Ouvre la caisse du vendeur — une seule ouverte par personne.</summary>
    public Task<CashSessionView> OpenCashSessionAsync(
        Scope scope, Guid commandId, OpenCashSession request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SellAtCounter, commandId, "cash.session.opened", request, async tx =>
        {
            // The superette must be ready before a session can be opened; the request id is then
            // checked for Guid.Empty.
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            if (request.Id == Guid.Empty)
                throw new RuleException("INVALID_ID", "Caisse invalide. / الصندوق غير صالح.", 422);
            // Deux ouvertures simultanées par le même caissier ne créeraient pas deux sessions.
            await tx.LockAsync("cash-session-user:" + scope.UserId, ct);
            if (await tx.OpenCashSessionForAsync(scope.UserId, true, ct) is not null)
                throw new RuleException("CASH_SESSION_OPEN", "Vous avez déjà une caisse ouverte : fermez-la avant d’en ouvrir une autre. / لديك صندوق مفتوح مسبقا: أغلقه قبل فتح صندوق آخر.", 409);

            var at = _timeProvider.GetUtcNow();
            // The label defaults to the role name and is replaced by the user's display name only
            // if user records are ready and this user is found.
            var cashier = scope.Role == Role.Manager ? "Responsable" : "Vendeur";
            if (await tx.UsersReadyAsync(ct)
                && await tx.AppUserAsync(scope.UserId, ct) is { } author) cashier = author.DisplayName;
            // A blank station becomes "Caisse"; any other value goes through Rules.Text with a
            // 60-character limit.
            var station = string.IsNullOrWhiteSpace(request.Station) ? "Caisse" : Rules.Text(request.Station, "Nom du poste", 60);
            // The lambda gives NumberAsync a year-scoped sequence: with 41 sessions already
            // counted for the year, it yields "ZC-<year>-0042".
            var number = await NumberAsync(tx, "ZC", at,
                async () => $"ZC-{PromotionRules.Today(at).Year}-{await tx.CashSessionCountAsync(PromotionRules.Today(at).Year, ct) + 1:0000}", ct);
            // New sessions start as "Open" at version 1, with the opening float validated as money
            // and every closing field null.
            var session = new CashSession(request.Id, number, scope.UserId, cashier, scope.DeviceId, station,
                "Open", at, CashSessionRules.Money(request.OpeningFloatMinor, "Fond de caisse"), 1, null, null, null, null, null, null, null, null);
            await tx.AddCashSessionAsync(session, ct);
            // A new session has no movements yet, so the summary is built from the opening float
            // and an empty list.
            return (new CashSessionView(session, CashSessionRules.Summarize(session.OpeningFloatMinor, []), []), session.Id);
        }, ct);



    /// <summary>Le catalogue des Promotions — toutes, ou celles en cours à cet instant.</summary>
    public async Task<IReadOnlyList<Promotion>> PromotionsListAsync(
        Scope scope, bool runningOnly, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var all = await tx.PromotionsAsync(ct);
        var day = PromotionRules.Today(_timeProvider.GetUtcNow());
        // With runningOnly set, each promotion is tested against today's date from
        // PromotionRules.Today; otherwise the full list is returned unfiltered.
        return runningOnly ? all.Where(p => PromotionRules.Running(p, day)).ToArray() : all;
    }

    public Task<EntityResult> DeletePromotionAsync(
        Scope scope, Guid commandId, DeletePromotion request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFormation, commandId, "promotion.deleted", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            // The promotion is locked and its existence checked first, so a missing id gives a 404
            // before the version-checked delete.
            await tx.LockAsync("promotion:" + request.Id, ct);
            _ = await tx.PromotionAsync(request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Promotion introuvable. / العرض الترويجي غير موجود.", 404);
            await tx.DeletePromotionAsync(request.Id, request.ExpectedVersion, ct);
            // The result carries version 0, since the entity no longer exists.
            return (new EntityResult(request.Id, 0), request.Id);
        }, ct);


    /// <summary>
    /// Poste un avoir fournisseur sur une facture et met à jour le statut de celle-ci.
    /// </summary>
    public Task<SupplierCredit> PostSupplierCreditAsync(
        Scope scope, Guid commandId, PostSupplierCredit request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageSupplierInvoices, commandId, "supplier.credit.posted", request, async tx =>
        {
            // Locking the invoice serializes credits on it, so the sum of prior credits read below
            // cannot change before this credit is added.
            await tx.LockAsync("supplier-invoice:" + request.InvoiceId, ct);
            var invoice = await tx.SupplierInvoiceAsync(request.InvoiceId, true, ct)
                ?? throw new RuleException("INVOICE_NOT_FOUND", "Facture fournisseur introuvable. / فاتورة المورد غير موجودة.", 404);
            if (invoice.Status == "Cancelled")
                throw new RuleException("INVOICE_CANCELLED", "Cette facture fournisseur est annulée : aucun avoir ne s’y impute. / فاتورة المورد هذه ملغاة: لا يُسجل عليها أي إشعار دائن.", 409);

            // The supplier's credits are narrowed to this invoice, and their total is passed to
            // the rules as what is already credited.
            var prior = (await tx.SupplierCreditsAsync(invoice.SupplierId, ct)).Where(x => x.InvoiceId == invoice.Id).Sum(x => x.AmountMinor);
            var credit = SupplierCreditRules.Credit(Guid.NewGuid(), request, invoice, _timeProvider.GetUtcNow(), prior);
            await tx.AddSupplierCreditAsync(credit, ct);

            // checked makes an overflowing total throw instead of wrapping.
            var credited = checked(prior + credit.AmountMinor);
            // Example: total 10000, paid 3000, prior credits 2000 and a new credit of 5000 give
            // 7000 credited and 0 left, so "SettledByCredit". A credit of 4000 leaves 1000, which
            // gives "PartiallyPaid", or "PartiallyCredited" when nothing was paid.
            var status = invoice.TotalMinor - invoice.PaidMinor - credited == 0 ? "SettledByCredit"
                : invoice.PaidMinor > 0 ? "PartiallyPaid" : "PartiallyCredited";
            // The old version is passed as the expected one and the stored copy gets version + 1.
            await tx.UpdateSupplierInvoiceAsync(invoice with { Status = status, Version = invoice.Version + 1 }, invoice.Version, ct);
            return (credit, credit.Id);
        }, ct);

    /// <summary>Le solde courant d’un fournisseur — ce qu’il reste réellement à lui payer, avoirs déduits.</summary>
    public async Task<SupplierBalance> SupplierBalanceAsync(
        Scope scope, Guid supplierId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageSupplierInvoices);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // The supplier must exist; otherwise a 404 is raised instead of returning an empty
        // balance.
        _ = await tx.SupplierAsync(supplierId, false, ct)
            ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
        // The balance is derived from all of the supplier's invoices, payments and credits
        // together.
        return SupplierCreditRules.Balance(supplierId, await tx.SupplierInvoicesAsync(supplierId, ct),
            await tx.SupplierPaymentsAsync(supplierId, ct), await tx.SupplierCreditsAsync(supplierId, ct));
    }

    /// <summary>Un identifiant stable dérivé d’une clé métier : rejouer la saisie du Solde initial actualise la même position au lieu d’en ajouter une seconde.</summary>
    static Guid StableId(string key)
    {
        // The prefix and the key are hashed as UTF-8, so the same key always yields the same id.
        var bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("evsaria-ng|" + key));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30); // version 3 — c’est un hachage, pas un UUID v4
        // The two high bits of byte 8 are forced to binary 10, alongside the version nibble set in
        // byte 6.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    /// <summary>
    /// SetSupplierOpeningAsync adds this product only the first time it finds none under
    /// OpeningProductId.
    /// </summary>
    static Product SupplierOpeningProduct() => new(
        OpeningProductId, "SOLDE-INITIAL", "Solde initial fournisseur", "forfait", false, 0L, 0L, 0, 1,
        [], new("Solde initial", null, null, null), null, null, true, null, null, null, null, null);

    /// <summary>
    /// A quantity of 1000 milli-units is one unit priced at the full amount, so the line total
    /// equals the opening balance.
    /// </summary>
    static PurchaseOrderLine SupplierOpeningLine(long amount) =>
        new(OpeningProductId, "SOLDE-INITIAL", "Solde initial / رصيد افتتاحي", "forfait", 1000, amount, 0);

    /// <summary>Le Solde initial posé pour le fournisseur.</summary>
    public async Task<SupplierOpeningView> SupplierOpeningAsync(
        Scope scope, Guid supplierId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageSupplierInvoices);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await OpeningViewAsync(tx, supplierId, ct);
    }

    async Task<SupplierOpeningView> OpeningViewAsync(IUnitOfWork tx, Guid supplierId, CancellationToken ct)
    {
        // The key matches the one in SetSupplierOpeningAsync, so this finds the invoice that
        // method creates.
        var invoice = await tx.SupplierInvoiceAsync(StableId("solde-initial|" + supplierId), false, ct);
        // With no invoice, the view reports version 0, which is the ExpectedInvoiceVersion a first
        // creation must send. The stored date is midnight UTC, so adding one hour still gives the
        // same calendar day. The fifth value is set from PaidMinor > 0, the same condition that
        // blocks edits.
        return invoice is null ? new(supplierId, 0, 0, null, 0, false, null)
            : new(supplierId, invoice.TotalMinor, invoice.PaidMinor,
                DateOnly.FromDateTime(invoice.InvoiceDate.UtcDateTime.AddHours(1)), invoice.Version,
                invoice.PaidMinor > 0, invoice.Number);
    }

    public Task<SupplierOpeningView> SetSupplierOpeningAsync(
        Scope scope, Guid commandId, SetSupplierOpening request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageSupplierInvoices, commandId, "supplier.opening.set", request, async tx =>
        {
            // A null request is rejected here, together with an empty supplier id.
            if (request is null || request.SupplierId == Guid.Empty)
                throw new RuleException("INVALID_ID", "Fournisseur invalide. / المورد غير صالح.", 422);
            // Accepts 0 through 100_000_000_000 minor units inclusive; zero is allowed only when
            // updating an existing opening.
            if (request.AmountMinor is < 0 or > 100_000_000_000)
                throw new RuleException("INVALID_MONEY", "Montant du solde initial invalide. / مبلغ الرصيد الافتتاحي غير صالح.", 422);
            // Locking the supplier serializes opening edits, so the version check below sees the
            // current invoice.
            await tx.LockAsync("supplier:" + request.SupplierId, ct);
            var supplier = await tx.SupplierAsync(request.SupplierId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            var invId = StableId("solde-initial|" + supplier.Id);
            var orderId = StableId("solde-initial-commande|" + supplier.Id);
            var inv = await tx.SupplierInvoiceAsync(invId, true, ct);
            // A missing invoice counts as version 0, so creation requires the caller to expect 0.
            if ((inv?.Version ?? 0) != request.ExpectedInvoiceVersion)
                throw new RuleException("VERSION_CONFLICT", "Le solde initial a changé entre-temps. Rechargez la fiche. / تغير الرصيد الافتتاحي في الأثناء. أعد تحميل البطاقة.", 409);
            if (inv is not null && inv.PaidMinor > 0)
                throw new RuleException("OPENING_PAID",
                    "Ce solde initial a déjà reçu un règlement : il ne peut plus être modifié. Enregistrez plutôt un avoir ou une facture du fournisseur. / تلقى هذا الرصيد الافتتاحي تسديدا مسبقا: لم يعد تعديله ممكنا. سجّل بالأحرى إشعارا دائنا أو فاتورة من المورد.", 409);

            // Without a date, the current UTC day is used; it is then stored as midnight UTC.
            var day = request.Date ?? DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
            var at = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            var amount = request.AmountMinor;
            if (await tx.ProductAsync(OpeningProductId, false, ct) is null)
                await tx.AddProductAsync(SupplierOpeningProduct(), ct);

            var number = OpeningBalanceRules.Number(supplier.Code);
            var poLine = SupplierOpeningLine(amount);
            // The invoice line repeats the amount, so its totals match the purchase-order line.
            var line = new SupplierInvoiceLine(OpeningProductId, 1000, amount, 0, amount, 0, amount);
            if (inv is null)
            {
                // A first opening of zero is rejected, so no empty invoice is created.
                if (amount == 0)
                    throw new RuleException("INVALID_MONEY", "Indiquez le montant que vous devez à ce fournisseur. / اكتب المبلغ الذي تدين به لهذا المورد.", 422);
                // The order is created already "Received" and the invoice "Unpaid" at version 1,
                // both under the stable ids, so a later call takes the update path.
                await tx.AddPurchaseOrderAsync(new PurchaseOrder(orderId, number, supplier.Id, supplier.Name, at,
                    "Received", 1, [poLine], null), ct);
                var created = new SupplierInvoice(invId, number, supplier.Id, orderId, at, at, "Unpaid", 1,
                    [line], amount, 0, null, null, null, 0);
                await tx.AddSupplierInvoiceAsync(created, ct);
                return (new SupplierOpeningView(supplier.Id, amount, 0, day, 1, false, number), supplier.Id);
            }

            // On the update path the opening order must exist beside the invoice; otherwise a 404
            // is raised.
            var po = await tx.PurchaseOrderAsync(orderId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Commande du solde initial introuvable. / طلبية الرصيد الافتتاحي غير موجودة.", 404);
            await tx.UpdatePurchaseOrderAsync(po with { OrderedAt = at, Lines = [poLine], Version = po.Version + 1 }, po.Version, ct);
            // Setting the amount to zero marks the invoice "Paid". PaidMinor is left as is, and
            // the check above guarantees it is 0.
            var next = inv with { InvoiceDate = at, DueDate = at, Lines = [line], TotalMinor = amount,
                Status = amount == 0 ? "Paid" : "Unpaid", Version = inv.Version + 1 };
            await tx.UpdateSupplierInvoiceAsync(next, inv.Version, ct);
            // Paid is reported as 0 and the locked flag as false, because paid openings were
            // rejected above.
            return (new SupplierOpeningView(supplier.Id, amount, 0, day, next.Version, false, number), supplier.Id);
        }, ct);

    /// <summary>
    /// Poste un retour fournisseur sur une réception : les quantités retournées sortent du stock,
    /// compte tenu des retours déjà faits sur cette réception.
    /// </summary>
    public Task<SupplierReturn> PostSupplierReturnAsync(
        Scope scope, Guid commandId, PostSupplierReturn request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageSupplierInvoices, commandId, "supplier.return.posted", request,
            async tx =>
            {
                var ret = await SupplierReturnCoreAsync(tx, request, ct);
                return (ret, ret.Id);
            }, ct);

    async Task<SupplierReturn> SupplierReturnCoreAsync(IUnitOfWork tx, PostSupplierReturn request, CancellationToken ct)
    {
        // Guid.Empty is passed as the user, and the time is taken now, once, for the return and
        // all its movements.
        var ret = await PostSupplierReturnCoreAsync(tx, request, Guid.Empty, _timeProvider.GetUtcNow(), ct);
        await tx.AddSupplierReturnAsync(ret, ct);
        // This fault point is reached after the stock movements and the return record have both
        // been written.
        _faults.Hit("after-supplier-return-stock");
        return ret;
    }

    /// <summary>
    /// Builds a supplier return on its receipt and takes its quantities out of stock; the caller
    /// records it (AddSupplierReturnAsync). The user is the caller's; the return does not name one.
    /// </summary>
    async Task<SupplierReturn> PostSupplierReturnCoreAsync(IUnitOfWork tx, PostSupplierReturn request, Guid userId, DateTimeOffset at, CancellationToken ct)
    {
        // Locking the receipt serializes returns on it, so the already-returned totals stay
        // accurate until this return is added.
        await tx.LockAsync("purchase-receipt:" + request.PurchaseReceiptId, ct);
        var receipt = await tx.PurchaseReceiptAsync(request.PurchaseReceiptId, true, ct)
            ?? throw new RuleException("RECEIPT_NOT_FOUND", "Réception fournisseur introuvable. / استلام المورد غير موجود.", 404);
        // Only returns without a Cancel are summed, per product: prior returns of 2000 and 500 on
        // one product give 2500.
        var alreadyReturned = (await tx.SupplierReturnsAsync(receipt.Id, ct))
            .Where(x => x.Cancel is null).ToArray()
            .SelectMany(x => x.Lines)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityMilli));
        var ret = SupplierReturnRules.Return(Guid.NewGuid(), request, receipt, alreadyReturned, at);
        // Lines are handled in ascending product id. Each product must exist, and a missing one
        // raises a 404.
        foreach (var line in ret.Lines.OrderBy(x => x.ProductId))
        {
            if (await tx.ProductAsync(line.ProductId, true, ct) is null)
                throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // The quantity is negated so the movement takes stock out, tagged "SupplierReturn" and
            // linked to the return id.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, ret.Id, "SupplierReturn",
                -line.QuantityMilli, ret.At, null), ct);
        }
        // The flag is set on the returned copy only after every movement has been posted.
        return ret with { StockMovementsEnabled = true };
    }

    /// <summary>
    /// Les lignes d’une Vente à livrer, agrégées par article : seules les quantités positives comptent,
    /// la référence, le libellé, l’unité et le suivi de stock viennent de la première ligne de l’article.
    /// </summary>
    static IReadOnlyList<CustomerDeliveryLine> TicketSourceLines(Sale sale) => [.. sale.Lines
        .Where(l => l.QuantityMilli > 0)
        .GroupBy(l => l.ProductId)
        .Select(g => new CustomerDeliveryLine(g.Key, g.First().Reference, g.First().Name, g.First().Unit,
            g.Sum(l => l.QuantityMilli), g.First().TrackStock))];
}
