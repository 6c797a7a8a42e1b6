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
}
