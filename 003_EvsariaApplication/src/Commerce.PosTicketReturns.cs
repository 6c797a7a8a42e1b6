/*
 * Receives point-of-sale ticket returns, lists POS sales and their returns, edits product
 * classification, and checks or runs catalogue imports. Mutating calls run inside ExecuteAsync
 * with a permission, command id and event name. Read calls open a read unit of work and dispose it
 * in finally. ReceivePosReturnAsync delegates to ReceivePosReturnInTxAsync, which takes an
 * optional HA context: when one is given it skips the native-mutation guard and calls HA stock
 * hooks before and after stock adjustment. Import checking and importing share PlanImportAsync;
 * the check forces DryRun and the import rejects it.
 */
using System.Text.RegularExpressions;
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    public Task<PosReturn> ReceivePosReturnAsync(Scope scope, Guid commandId, ReceivePosReturn request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.AcceptsReturns, commandId, "pos.return.received", request, async tx =>
    {
        var value = await ReceivePosReturnInTxAsync(tx, scope, request, ct);
        return (value, value.Id);
    }, ct);

    private async Task<PosReturn> ReceivePosReturnInTxAsync(IUnitOfWork tx, Scope scope, ReceivePosReturn request, CancellationToken ct, HaPosContext? ha = null)
    {
        if (ha == null)
        {
            await HaPosGuardNativeMutationAsync(tx, request.SaleId, ct);
        }
        // The sale lock is taken before reading the sale and its return history, so the prior
        // receipts used by PosReturnRules.Receive stay consistent with the new return written
        // later in this transaction.
        await tx.LockAsync($"sale:{request.SaleId}", ct);
        Sale sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        // A sale whose serials were taken at checkout must have a customer delivery, and a
        // delivery that carries serials is rejected on the next check, so only serial-free sales
        // reach this ticket path.
        if (sale.SerialsAtCheckout && !sale.CustomerDeliveryId.HasValue)
        {
            throw StrictTicketReturnRequired();
        }
        if (sale.CustomerDeliveryId is Guid serialDeliveryId && await tx.CustomerDeliveryAsync(serialDeliveryId, ct) is { } serialDelivery && HasDeliverySerials(serialDelivery))
        {
            throw DeliverySerialPath();
        }
        await RequireNotInvoicedAsync(tx, sale, "", ct);
        ContainerRules.Active(await tx.ContainerSourceAsync([sale.Id], ct));
        IReadOnlyList<PosReturn> history = await tx.PosReturnsAsync(sale.Id, ct);
        IReadOnlyList<PosReturnReversal> reversals = await tx.PosReturnReversalsAsync(sale.Id, ct);
        // With no reversals the full history counts as prior receipts; otherwise
        // PosReturnReversalRules.Active filters it using the sale and its reversals.
        IReadOnlyList<PosReturn> priorReceipts = reversals.Count == 0 ? history : PosReturnReversalRules.Active(sale, history, reversals);
        IReadOnlyList<CustomerDeliveryLine> lines = PosReturnRules.Receive(request, sale, priorReceipts);
        if (ha != null)
        {
            await HaPosPrepareExistingStockAsync(tx, scope, ha, ct);
        }
        DateTimeOffset at = _timeProvider.GetUtcNow();
        // The return time comes from the time provider and may not be earlier than the sale's
        // posting time.
        if (at < sale.PostedAt)
        {
            throw new RuleException("INVALID_DATE", "Le retour ne peut pas précéder la vente. / لا يمكن أن يسبق الإرجاع البيع.", 422);
        }
        // Lines are validated in ProductId order, the same order the stock loop below uses.
        foreach (var line in lines.OrderBy(x => x.ProductId))
        {
            var current = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (current.Unit != line.Unit || current.TrackStock != line.TrackStock)
            {
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
            }
            // Fractional returns of count-like units are refused only when the sale's total for
            // that product is whole. For example, a sale totalling 3000 milli with unit "pièces"
            // rejects a 1500 milli return, while unit "kg" matches no pattern and allows it.
            if (sale.Lines.Where(x => x.ProductId == line.ProductId).Sum(x => x.QuantityMilli) % 1000 == 0L && line.QuantityMilli % 1000 != 0L && Regex.IsMatch((line.Unit ?? "").Trim(), "^(pi[eè]ce|pce|pcs|unité|carton|bo[iî]te|paquet|sachet|bouteille|flacon|pack|lot)s?$", RegexOptions.IgnoreCase))
            {
                throw new RuleException("INVALID_QUANTITY", $"Quantité entière attendue pour « {current.Name} » ({line.Unit}). / يجب إدخال كمية صحيحة لـ « {current.Name} » ({line.Unit}).", 422);
            }
        }
        // The return number uses the "RP" prefix and the same timestamp as the return.
        string number = await CustomerNumberAsync(tx, "RP", at, ct);
        var value = new PosReturn(Guid.NewGuid(), sale.Id, sale.CustomerId, sale.CustomerName, number, Rules.Text(request.Reference, "Référence du retour", 80), Rules.Text(request.Reason, "Motif du retour", 240), at, scope.UserId, lines, null);
        await tx.AddPosReturnAsync(value, ct);
        tx.BindContainerCorrectionReturn(sale.Id, value.Id);
        if (ha != null)
        {
            // The HA hook receives each returned product with its milli quantity before any native
            // stock movement is written.
            await HaPosBeforeNativeStockAsync(tx, scope, ha, lines.Select(x => (x.ProductId, x.QuantityMilli)).ToArray(), ct);
        }
        foreach (var line in lines.OrderBy(x => x.ProductId))
        {
            // Each line adds a positive "PosReturn" movement whose reference is the new return's
            // id.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, value.Id, "PosReturn", line.QuantityMilli, at, null), ct);
            // Fault hook after every stock line, so a failure can be injected partway through the
            // loop.
            _faults.Hit("after-pos-return-line");
        }
        if (ha != null)
        {
            await HaPosAfterNativeStockAsync(tx, scope, ha, ct);
        }
        _faults.Hit("after-pos-return-stock");
        return value;
    }

    public async Task<IReadOnlyList<Sale>> PosSalesAsync(Scope scope, string? number, CancellationToken ct = default)
    {
        scope.Demand(Permission.AcceptsReturns);
        // A null number passes through as null. Otherwise the text is limited to 80 characters and
        // then normalized.
        string? normalized = number == null ? null : Rules.Normalize(Rules.Text(number, "Numéro de ticket", 80));
        IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct); try
        {
            return await tx.PosSalesAsync(normalized, ct);
        } finally { await tx.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<PosReturn>> PosReturnsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.AcceptsReturns);
        IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct); try
        {
            // An unknown sale gives 404, which keeps it apart from an existing sale with an empty
            // return list.
            if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
            return await tx.PosReturnsAsync(saleId, ct);
        } finally { await tx.DisposeAsync(); }
    }

    public Task<EntityResult> EditProductClassificationAsync(Scope scope, Guid commandId, EditProductClassification request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Edit, commandId, "product.classification.updated", request, async tx =>
        {
            if (request is null) throw new RuleException("INVALID_REQUEST", "Article requis. / المادة مطلوبة.", 422);
            var current = await tx.ProductAsync(request.Id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var updated = ProductClassificationRules.Apply(current, request);
            // The version read above is passed as the expected version when the update is written.
            await tx.UpdateProductAsync(updated, current.Version, ct);
            _faults.Hit("after-product-classification");
            return (new EntityResult(updated.Id, updated.Version), updated.Id);
        }, ct);

    public async Task<ImportResult> CheckProductImportAsync(Scope scope, ImportProducts request, CancellationToken ct = default)
    {
        // Costs are hidden for this scope before planning, as they are in the import path.
        scope.Demand(Permission.Edit); ImportRules.CheckSize(request); request = HideCosts(scope, request);
        // DryRun is forced on, so the plan is only reported and nothing is written.
        IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct); try { var plan = await PlanImportAsync(tx, scope, request with { DryRun = true }, ct); return plan.Result; }
        finally { await tx.DisposeAsync(); }
    }

    public Task<ImportResult> ImportProductsAsync(Scope scope, Guid commandId, ImportProducts request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Edit, commandId, "products.imported", request, async tx =>
        {
            ImportRules.CheckSize(request); if (request.DryRun) throw new RuleException("INVALID_REQUEST", "Utilisez la vérification pour un essai. / استعمل التحقق للتجربة.", 422);
            // A single catalogue-wide lock means two imports cannot plan and write at the same
            // time.
            await tx.LockAsync("catalogue-import", ct);
            var plan = await PlanImportAsync(tx, scope, HideCosts(scope, request), ct);
            // Any error line aborts the whole import before anything is written, so partial
            // imports do not occur.
            if (plan.Result.Errors > 0) throw new RuleException("IMPORT_INVALID", $"{plan.Result.Errors} ligne(s) en erreur : rien n’a été importé. Relancez « Vérifier » pour voir le détail. / {plan.Result.Errors} سطر فيه خطأ: لم يستورد أي شيء. أعد « تحقق » لرؤية التفاصيل.", 409);
            var now = _timeProvider.GetUtcNow();
            foreach (var (product, stock) in plan.Creates)
            {
                await tx.AddProductAsync(product, ct);
                // Opening stock is recorded only for positive quantities, and the movement
                // references the product's own id.
                if (stock > 0) await tx.AdjustStockAsync(new(Guid.NewGuid(), product.Id, product.Id, "Opening", stock, now), ct);
            }
            foreach (var (current, product) in plan.Updates)
            {
                await tx.UpdateProductAsync(product, current.Version, ct);
            }
            foreach (var rule in plan.Rules) await tx.SaveReorderRuleAsync(rule, ct);
            _faults.Hit("after-product-import");
            // The result is returned with DryRun cleared, and the command id is used as its entity
            // id.
            return (plan.Result with { DryRun = false }, commandId);
        }, ct);
}
