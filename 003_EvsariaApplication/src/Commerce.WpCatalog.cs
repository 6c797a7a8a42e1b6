/*
 * Checks requested line quantities against available stock and either rejects the operation with a
 * RuleException or authorizes the shortage. Authorization comes from the stock override settings
 * mode, a manager's confirmation, a one-time approval consumed from Approvals, or the driver flag.
 * Each shortage is then regularized: a receipt stock document raises the balance by the missing
 * quantity, a StockRegularization is recorded linking that receipt to the source document, and an
 * audit entry is written. All reads and writes go through the same tx.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// Manques de stock : contrôle des quantités demandées contre le stock
    /// disponible, application du réglage (interdit, autorisé, accord du
    /// responsable ou code), puis régularisation et audit de chaque manque.
    private async Task RegularizeStockShortagesAsync(IUnitOfWork tx, Scope scope,
        IReadOnlyList<(Guid ProductId, long QuantityMilli)> lines, string docKind, Guid docId, string docNumber,
        DateTimeOffset at, bool confirm, string? pin, bool driver, CancellationToken ct)
    {
        // Returns immediately when there are no lines or when tx reports the stock override
        // feature is not ready.
        if (lines.Count == 0 || !await tx.StockOverrideReadyAsync(ct)) return;
        var settings = await tx.StockOverrideSettingsAsync(ct);
        var secondary = await tx.WarehousesReadyAsync(ct);

        var shortages = new List<(Product Product, StockBalance Balance, long Available, long Wanted, long Missing, bool Free)>();
        // Lines are grouped and summed per product, ordered by product id. For example, two lines
        // of 1500 and 700 for one product give wanted 2200.
        foreach (var g in lines.GroupBy(l => l.Item1).OrderBy(g => g.Key))
        {
            var wanted = g.Sum(l => l.Item2);
            if (wanted <= 0) continue;
            var balance = await tx.StockBalanceAsync(g.Key, ct);
            var onHand = balance.QuantityMilli;
            // When warehouses are ready, the secondary warehouse quantity is subtracted so that
            // only the remaining stock counts as available. For example, onHand 3000, secondary
            // 1000 and wanted 2500 give available 2000 and missing 500.
            var available = onHand - (secondary ? await tx.SecondaryWarehouseQuantityAsync(g.Key, ct) : 0L);
            if (available >= wanted) continue;
            var product = await tx.ProductAsync(g.Key, true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // Products that do not track stock are never recorded as shortages.
            if (!product.TrackStock) continue;
            // A negative available is clamped to zero, so missing never exceeds wanted.
            shortages.Add((product, balance, Math.Max(0L, available), wanted,
                wanted - Math.Max(0L, available), StockOverrideRules.IsFree(settings, product)));
        }
        if (shortages.Count == 0) return;

        var source = "Free";
        Guid? approver = null;
        // Only non-free shortages need authorization. The fingerprint ties an approval to the
        // scope, the document kind, and these products with their wanted quantities.
        var miss = shortages.Where(s => !s.Free).ToArray();
        var fingerprint = ApprovalFingerprint(scope, docKind, miss.Select(s => (s.Product.Id, s.Wanted)));

        if (miss.Length > 0)
        {
            if (settings.Mode == "Forbid")
                throw new RuleException("STOCK_INSUFFICIENT",
                    $"Stock insuffisant : {ShortageText(miss)}. La vente avec stock insuffisant est interdite (Réglages › Réglages du stock). / المخزون غير كاف: {ShortageTextAr(miss)}. البيع بمخزون غير كاف ممنوع (الإعدادات › إعدادات المخزون).", 409)
                {
                    Details = ShortageDetails(false, false, settings, miss, fingerprint)
                };
            // "Allow" accepts the shortage automatically. Any other mode that is not "Forbid"
            // falls through to the approval branches, which are checked in order.
            if (settings.Mode == "Allow")
            {
                source = "Auto";
            }
            else if (confirm && StockOverrideRules.CanApprove(scope))
            {
                source = "Manager";
                approver = scope.UserId;
            }
            else if (!string.IsNullOrEmpty(pin))
            {
                // TryRemove takes the entry out even when the checks below fail, so a code can be
                // used only once. The entry must match the site, the user and the fingerprint, and
                // its Item5 must not be earlier than the current clock time.
                if (!Approvals.TryRemove(DossierContext.Current.ToString() + "|" + pin, out var granted)
                    || granted.Item1 != scope.SiteId || granted.Item2 != scope.UserId
                    || granted.Item3 != fingerprint || granted.Item5 < clock.GetUtcNow())
                {
                    var canApprove = StockOverrideRules.CanApprove(scope);
                    // The count in the first item tells the caller whether a code-based approval
                    // is possible.
                    var pins = await PinsAsync(tx, ct);
                    var expired = new RuleException("STOCK_OVERRIDE_REQUIRED",
                        $"L’accord du responsable a expiré ou ne correspond plus à cette vente : redemandez-le. Stock insuffisant : {ShortageText(miss)}. / انتهت موافقة المسؤول أو لم تعد تطابق هذا البيع: اطلبها من جديد. المخزون غير كاف: {ShortageTextAr(miss)}.", 409)
                        { Details = ShortageDetails(canApprove, pins.Item1.Count > 0, settings, miss, fingerprint) };
                    throw expired;
                }
                approver = granted.Item4;
                source = "Pin";
            }
            else if (driver)
            {
                source = "Driver";
            }
            else
            {
                var canApprove = StockOverrideRules.CanApprove(scope);
                var pins = await PinsAsync(tx, ct);
                var required = new RuleException("STOCK_OVERRIDE_REQUIRED",
                    $"Stock insuffisant : {ShortageText(miss)}. / المخزون غير كاف: {ShortageTextAr(miss)}.", 409)
                    { Details = ShortageDetails(canApprove, pins.Item1.Count > 0, settings, miss, fingerprint) };
                throw required;
            }
        }

        // Names are loaded only when there is an approver. The Pin and Manager branches are the
        // ones that set it.
        var names = approver is Guid ? await OverrideUserNamesAsync(tx, ct) : new Dictionary<Guid, string>();
        var kindLabel = docKind switch
        {
            "Delivery" => "BL",
            "Repair" => "réparation",
            _ => "vente"
        };

        foreach (var s in shortages)
        {
            var how = s.Free ? "article autorisé sans stock"
                : source == "Auto" ? "autorisée sans accord (réglage)"
                : source == "Driver" ? "sans accord — livreur (à vérifier)"
                : source == "Pin" ? "validée par " + names.GetValueOrDefault(approver!.Value, "le responsable") + " (code)"
                : "validée par " + names.GetValueOrDefault(approver!.Value, "le responsable");
            // Checked arithmetic makes an overflowing balance plus missing throw instead of
            // wrapping. For example, a balance of 2000 with missing 500 gives 2500.
            var quantity = checked(s.Balance.QuantityMilli + s.Missing);
            var receipt = new StockDocument(Guid.NewGuid(), "Receipt", at, scope.UserId, scope.DeviceId,
                $"Régularisation : {kindLabel} {docNumber}, {how}",
                [StockRules.Line(s.Product, s.Balance, quantity)], null, null, null);
            await WriteStockDocumentAsync(tx, receipt, ct);
            // The regularization is stored as "Open" and linked to the receipt and the source
            // document. Free items record source "Free" and no approver.
            await tx.AddStockRegularizationAsync(new StockRegularization(Guid.NewGuid(), 1, receipt.At,
                s.Product.Id, s.Product.Reference, s.Product.Name, s.Product.Unit, s.Missing, s.Available,
                docId, docNumber, scope.UserId, s.Free ? "Free" : source, s.Free ? null : approver,
                receipt.Id, "Open", null, null, null, null, docKind), ct);
            await tx.AuditAsync("stock.shortage.approved", s.Product.Id, ct);
        }
    }
}
