// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the stock approval (built: StockApprovalAsync of .173, fits Core StockApprovalRequest(Fingerprint, Pin)):238
    /// <summary>Approval endpoint — same flow as the discount one.</summary>
    public async Task<StockApprovalToken> IssueStockApprovalAsync(Scope scope, StockApprovalRequest request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await coj.BeginAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Vente sans stock non installée sur cette base : lancer le serveur une fois avec --init-stock-override après sauvegarde. / البيع بدون مخزون غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-stock-override بعد النسخ الاحتياطي.", 409);
        await tx.LockAsync("stock-pins", ct);
        var lines = request.Lines.Select(l => (l.ManagementKey, l.QuantityMilli)).ToArray();
        var hasTarget = false;
        Guid targetId = default;
        // An empty TargetId means no target, while a non-empty value that is not a GUID is refused
        // outright.
        if (!string.IsNullOrEmpty(request.TargetId) && Guid.TryParse(request.TargetId, out targetId))
            hasTarget = true;
        else if (!string.IsNullOrEmpty(request.TargetId)) throw new RuleException("STOCK_TARGET_INVALID", "Cible d’approbation invalide. / هدف الموافقة غير صالح.");
        // The target is rewritten in the compact "N" form, so differently formatted GUIDs compare
        // equal later on.
        if (hasTarget) request = request with { TargetId = targetId.ToString("N") };
        var kind = StockApprovalRequest.CanonicalKind(request.Kind)
            ?? throw new RuleException("STOCK_APPROVAL_KIND", "Type d’approbation invalide. / نوع الموافقة غير صالح.");
        var fp = ApprovalFingerprint(scope, kind, hasTarget ? lines.Select(l => (l.ManagementKey, l.QuantityMilli)) : lines.Select(l => (l.ManagementKey, l.QuantityMilli)));
        return await IssueStockApprovalAsync(tx, scope, request, fp, ct);
    }

    // from line-based ResolveStockRegularizationAsync (Core's request is now decision-based; see Commerce.StockPinApprovals):278
    /// <summary>Resolves an open regularization with a stock movement, on the day it was issued only.</summary>
    public Task<StockRegularization> ResolveStockRegularizationAsync(Scope scope, Guid commandId, ResolveStockRegularization request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Stock, commandId, "stock.regularization.resolved", request, async tx =>
        {
            var row = (await tx.StockRegularizationAsync(request.RegularizationId, true, ct))
                ?? throw new RuleException("STOCK_REGULARIZATION_NOT_FOUND", "Régularisation introuvable.", 404);
            // The version is checked before the status, so a stale request gets a conflict even if
            // the row has already been closed.
            if (row.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Le réglage a été modifié entre-temps. Rechargez la page. / تم تعديل الإعداد في الأثناء. أعد تحميل الصفحة.", 409);
            // Resolving a row that is no longer open returns it unchanged, so a repeated command
            // does not fail.
            if (row.Status != "Open") return (row, scope.SiteId);
            // Same day only: an earlier day's regularization is handled by a stock adjustment.
            if (DateOnly.FromDateTime(row.IssuedAt.ToUniversalTime()) != DateOnly.FromDateTime(cok.GetUtcNow().ToUniversalTime()))
                throw new RuleException("STOCK_REGULARIZATION_CLOSED", "Une régularisation de jour antérieur ne se résout pas : ajustement de stock. / تسوية يوم سابق لا تُحل: استخدم تعديل المخزون.", 409);
            var crave = request.Lines.Select(l => l.QuantityMilli).ToArray();
            var now = cok.GetUtcNow();
            var product = await tx.ProductAsync(row.ProductId, true, ct);
            // A product that no longer exists resolves with no stock document and no lines.
            var (stock, _) = product is null ? (null, 0L) : await StockConsumeAsync(tx, product, row.MissingMilli, request.Lines, request.ForceAbove, $"Régularisation {row.Number}", request.At.ToString("O"), crave);
            if (stock is not null) await CheckAllowedAgainstSaleAsync(tx, scope, stock, ct);
            var updated = await tx.UpdateStockRegularizationAsync(row with
            {
                Version = row.Version + 1, Status = "Resolved", ResolvedAt = now, ResolvedBy = scope.UserId,
                ResolutionDocumentId = stock?.Id, Lines = stock?.Lines ?? [],
            }, expectedVersion: request.ExpectedVersion, ct);
            return (updated, scope.SiteId);
        }, ct);
}
