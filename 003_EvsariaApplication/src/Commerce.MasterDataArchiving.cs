/*
 * Application commands on the Commerce partial class that rename, archive, reactivate or delete
 * customers, suppliers and products. It also builds a French or Arabic receipt cancellation note
 * and records authentication events. Each write goes through ExecuteAsync with a permission, the
 * command id, an event name, the request and a handler that gets the transaction and returns the
 * result with its entity id. The entity handlers first take a named lock or a locked read of the
 * current row, check that it exists, apply rule checks and then write, passing the version that
 * was read. Rule errors pair French and Arabic text around " / ".
 */
using System.Globalization;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Returns null when nothing matching was reversed. Otherwise returns a header, a "|" and one
    /// entry per reversal, joined by " ; ". Any lang other than exactly "ar" gives French text.
    /// </summary>
    public async Task<string?> ReceiptCancelNoteAsync(
        Scope scope, Guid? batchId, Guid? saleId, Guid? paymentId, string lang,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.CashRead);
        // The read transaction is disposed by the await using when the method returns, including
        // on the early null return.
        var tx = await _dataStore.BeginReadAsync(scope, ct);
        await using var _ = tx;
        var wanted = new List<(Guid SaleId, Guid PaymentId)>();
        // A batch id whose batch is not found falls through to the single sale/payment pair. If
        // neither source applies, wanted stays empty and the method returns null.
        if (batchId is { } b && await tx.CustomerPaymentBatchAsync(b, ct) is { } batch)
            wanted.AddRange(batch.Allocations.Select(a => (a.SaleId, a.PaymentId)));
        else if (saleId is { } s && paymentId is { } p) wanted.Add((s, p));
        var found = new List<CustomerPaymentReversal>();
        // Reversals are fetched once per sale and then filtered to the payment ids wanted for that
        // sale. This avoids one query per payment.
        foreach (var group in wanted.GroupBy(w => w.SaleId))
        {
            var ids = group.Select(x => x.PaymentId).ToHashSet();
            found.AddRange((await tx.CustomerPaymentReversalsAsync(group.Key, ct)).Where(r => ids.Contains(r.PaymentId)));
        }
        if (found.Count == 0) return null;
        var names = await BoUsersAsync(tx, ct);
        var ar = lang == "ar";
        // The header is "annulé" only when every wanted payment has a reversal. For example, a
        // batch of 3 allocations with 2 reversals gets the partial header.
        var total = found.Count == wanted.Count;
        // Entries are sorted by reversal time and shown at the Algiers offset. The author falls
        // back to SvWho when the user is not in the names lookup, and is left blank if both give
        // null.
        var lines = found.OrderBy(r => r.At).Select(r =>
            $"{r.Number} · {r.At.ToOffset(CashDayRules.Algiers):dd/MM/yyyy HH:mm} · {names.GetValueOrDefault(r.ReversedBy) ?? SvWho(r.ReversedBy)} · " +
            $"{(ar ? "السبب" : "Motif")} : {r.Reason}");
        return (total ? (ar ? "وصل ملغى" : "REÇU ANNULÉ") : (ar ? "وصل ملغى جزئيا" : "REÇU ANNULÉ EN PARTIE")) +
               "|" + string.Join(" ; ", lines);
    }

    /// <summary>
    /// Maps the two built-in user ids to fixed French role labels and any other id to null.
    /// </summary>
    private static string? SvWho(Guid u) => u == BuiltInManager ? "Responsable" : u == BuiltInSeller ? "Vendeur" : null;

    /// <summary>
    /// Keeps at most the first 240 characters; shorter strings are returned unchanged.
    /// </summary>
    private static string SvCut(string s) => s.Length > 240 ? s[..240] : s;
    public Task<Customer> ChangeCustomerIdentityAsync(
        Scope scope, Guid commandId, ChangePartnerIdentity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomersWrite, commandId, "customer.identity.changed", request, async tx =>
        {
            // The customer is serialized through a named lock because the read below takes no row
            // lock, unlike the supplier path.
            await tx.LockAsync("customer-details:" + request.Id, ct);
            var current = await tx.CustomerAsync(request.Id, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            var changed = ArchivingRules.Identity(current, request);
            // The update is given the version read under the lock together with the changed record
            // built by ArchivingRules.Identity.
            await tx.UpdateCustomerIdentityAsync(changed, current.Version, ct);
            return (changed, changed.Id);
        }, ct);

    public Task<Supplier> ChangeSupplierIdentityAsync(
        Scope scope, Guid commandId, ChangePartnerIdentity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SuppliersWrite, commandId, "supplier.identity.changed", request, async tx =>
        {
            var current = await tx.SupplierAsync(request.Id, locked: true, ct)
                ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            var changed = ArchivingRules.Identity(current, request);
            await tx.UpdateSupplierIdentityAsync(changed, current.Version, ct);
            return (changed, changed.Id);
        }, ct);

    public Task<Customer> ArchiveCustomerAsync(
        Scope scope, Guid commandId, ArchiveEntity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomersWrite, commandId,
            request?.Archived == true ? "customer.archived" : "customer.reactivated", request, async tx =>
        {
            await tx.LockAsync("customer-details:" + request.Id, ct);
            var current = await tx.CustomerAsync(request.Id, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // The walk-in check runs before the version check, so a walk-in request fails the same
            // way whatever version it carries.
            if (WalkInRules.Is(current)) throw WalkInRules.ReadOnly();   // le client de passage ne se change jamais
            // ArchivingRules.Check is given the stored id and version alongside the id and
            // expected version from the request.
            ArchivingRules.Check(current.Id, current.Version, request.Id, request.ExpectedVersion);
            if (current.Archived == request.Archived)
                throw new RuleException("NO_CHANGE", request.Archived ? "Ce client est déjà archivé. / هذا الزبون مؤرشف مسبقا." : "Ce client est déjà actif. / هذا الزبون نشط مسبقا.", 422);
            // Blockers are only checked when archiving; reactivation skips them all.
            if (request.Archived)
            {
                // Every blocker is collected before throwing, so one 409 lists all reasons in both
                // languages, for example a nonzero balance plus two open orders.
                var blockers = new List<string>();
                var blockersAr = new List<string>();
                // Le crédit et un montant payé d’avance bloquent aussi l’archivage.
                long due = 0, refundable = 0;
                foreach (var sale in await tx.CustomerSalesAsync(current.Id, ct))
                {
                    var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                    var granted = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
                    // Due and refundable amounts are summed over all the customer's sales, each
                    // computed from the payments and active credits of that sale.
                    due += CustomerCreditRules.Due(sale, paid, granted);
                    refundable += CustomerCreditRules.Refundable(sale, paid, granted);
                }
                // Any nonzero due amount blocks archiving, whatever its sign; a refundable credit
                // blocks only when positive.
                if (due != 0) { blockers.Add($"son solde n’est pas nul ({Money(due)})"); blockersAr.Add($"رصيده غير معدوم ({Money(due)})"); }
                if (refundable > 0) { blockers.Add($"un crédit de {Money(refundable)} reste à rembourser"); blockersAr.Add($"رصيد قدره {Money(refundable)} ما زال واجب الرد"); }
                // Only orders in "Ordered" or "PartiallyDelivered" count as open; the orders are
                // loaded in full and filtered here by customer.
                var ordersOpen = (await tx.CustomerOrdersAsync(ct)).Count(o => o.CustomerId == current.Id && o.Status is "Ordered" or "PartiallyDelivered");
                if (ordersOpen > 0) { blockers.Add($"{ordersOpen} commande(s) restent à livrer"); blockersAr.Add($"{ordersOpen} طلبية لم تُسلَّم بعد"); }
                if (blockers.Count > 0)
                    throw new RuleException("PARTNER_IN_USE",
                        "Le client ne peut pas être archivé : " + string.Join(" ; ", blockers) + ". / لا يمكن أرشفة الزبون: " + string.Join("؛ ", blockersAr) + ".", 409);
            }
            // checked makes a version at long or int maximum throw rather than wrap.
            var changed = current with { Archived = request.Archived, Version = checked(current.Version + 1) };
            await tx.UpdateCustomerDetailsAsync(changed, current.Version, ct);
            return (changed, changed.Id);
        }, ct);

    public Task<Supplier> ArchiveSupplierAsync(
        Scope scope, Guid commandId, ArchiveEntity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SuppliersWrite, commandId,
            request.Archived ? "supplier.archived" : "supplier.reactivated", request, async tx =>
        {
            var current = await tx.SupplierAsync(request.Id, locked: true, ct)
                ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            ArchivingRules.Check(current.Id, current.Version, request.Id, request.ExpectedVersion);
            // The supplier stores Active, the inverse of Archived. Equal values here mean the
            // request would change something; unequal values mean it is already in the requested
            // state.
            if (current.Active != request.Archived)
                throw new RuleException("NO_CHANGE", request.Archived ? "Ce fournisseur est déjà archivé. / هذا المورد مؤرشف مسبقا." : "Ce fournisseur est déjà actif. / هذا المورد نشط مسبقا.", 422);
            if (request.Archived)
            {
                var blockers = new List<string>();
                var blockersAr = new List<string>();
                // Ce que le dossier affiche.
                var balance = SupplierCreditRules.Balance(
                    current.Id, await tx.SupplierInvoicesAsync(current.Id, ct),
                    await tx.SupplierPaymentsAsync(current.Id, ct),
                    await tx.SupplierCreditsAsync(current.Id, ct));
                // The balance is built from the supplier's invoices, payments and credits, and any
                // nonzero DueMinor blocks archiving.
                if (balance.DueMinor != 0) { blockers.Add($"il reste {Money(balance.DueMinor)} à payer"); blockersAr.Add($"يبقى {Money(balance.DueMinor)} للدفع"); }
                var poOpen = (await tx.PurchaseOrdersAsync(ct)).Count(o => o.SupplierId == current.Id && o.Status is "Ordered" or "PartiallyReceived");
                if (poOpen > 0) { blockers.Add($"{poOpen} commande(s) restent à réceptionner"); blockersAr.Add($"{poOpen} طلبية شراء لم تُستلم بعد"); }
                if (blockers.Count > 0)
                    throw new RuleException("PARTNER_IN_USE",
                        "Le fournisseur ne peut pas être archivé : " + string.Join(" ; ", blockers) + ". / لا يمكن أرشفة المورد: " + string.Join("؛ ", blockersAr) + ".", 409);
            }
            // Archived is written by flipping Active.
            var changed = current with { Active = !request.Archived, Version = checked(current.Version + 1) };
            await tx.UpdateSupplierDetailsAsync(changed, current.Version, ct);
            return (changed, changed.Id);
        }, ct);

    public Task<EntityResult> ArchiveProductAsync(
        Scope scope, Guid commandId, ArchiveEntity request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductsWrite, commandId,
            request?.Archived == true ? "product.archived" : "product.reactivated", request, async tx =>
        {
            var current = await tx.ProductAsync(request.Id, locked: true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            ArchivingRules.Check(current.Id, current.Version, request.Id, request.ExpectedVersion);
            if (current.Archived == request.Archived)
                throw new RuleException("NO_CHANGE", request.Archived ? "Cet article est déjà archivé. / هذه المادة مؤرشفة مسبقا." : "Cet article est déjà actif. / هذه المادة نشطة مسبقا.", 422);
            if (request.Archived)
            {
                var stock = await tx.StockAsync(current.Id, ct);
                // Only stock-tracked products are blocked by remaining stock. Stock is held in
                // thousandths of the unit, so 2500 prints as "2,5" with the fr-FR culture and
                // "0.###" format.
                if (current.TrackStock && stock != 0)
                    throw new RuleException("PRODUCT_IN_USE",
                        $"L’article ne peut pas être archivé : il reste {(stock / 1000m).ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"))} {current.Unit} en stock. Écoulez ou sortez ce stock d’abord. / لا يمكن أرشفة المادة: يبقى {(stock / 1000m).ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"))} {current.Unit} في المخزون. بع هذا المخزون أو أخرجه أولا.", 409);
            }
            // The returned EntityResult carries this incremented version.
            var changed = current with { Archived = request.Archived, Version = current.Version + 1 };
            await tx.UpdateProductAsync(changed, current.Version, ct);
            return (new EntityResult(changed.Id, changed.Version), changed.Id);
        }, ct);

    public Task<EntityResult> DeleteProductAsync(
        Scope scope, Guid commandId, DeleteProduct request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductsWrite, commandId, "product.deleted", request, async tx =>
        {
            var current = await tx.ProductAsync(request.Id, locked: true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            ArchivingRules.Check(current.Id, current.Version, request.Id, request.ExpectedVersion);
            var refs = await tx.ProductReferencesAsync(current.Id, ct);
            // Any reference at all blocks deletion. The message lists each reference in French and
            // Arabic and points to archiving instead.
            if (refs.Count > 0)
                throw new RuleException("PRODUCT_IN_USE",
                    "L’article a déjà servi (" + string.Join(", ", refs.Select(Bilingue.Fr)) + ") : il ne peut pas être supprimé. Archivez-le plutôt. / استُعملت المادة من قبل (" + string.Join("، ", refs.Select(Bilingue.Ar)) + "): لا يمكن حذفها. أرشفها بدلا من ذلك.", 409);
            await tx.DeleteProductAsync(current.Id, ct);
            // The deleted product is reported with version 0.
            return (new EntityResult(current.Id, 0), current.Id);
        }, ct);

    public Task<AuthEvent> RecordAuthEventAsync(
        Scope scope, Guid commandId, AuthEvent request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Access, commandId, "auth." + request.Action,
            request with { Detail = request.Detail.Length > 900 ? request.Detail[..900] : request.Detail },
            _ => Task.FromResult((request, commandId)), ct);
}
