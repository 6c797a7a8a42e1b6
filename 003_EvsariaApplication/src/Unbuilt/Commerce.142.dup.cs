using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Commandes commerciales : ventes, facturation, ateliers. Toute écriture d'argent ou de stock passe par ici.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Records a repair diagnosis in one store transaction; priced lines are optional, and with
    /// none the order is saved with no lines, a product total of zero and no pricing mode.
    /// </summary>
    private async Task<(RepairOrder Order, Guid Completion)> DiagnoseOnceAsync(DiagnoseRepair request, Scope scope, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            var repairs = await tx.RepairsReadyAsync(ct);
            RequireRepairs(repairs);
            var o = await tx.RepairAsync(request.Id, true, ct) ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
            var repairLines = new List<RepairLine>();
            long productMinor = 0;
            string? mode = null;
            if ((request.Lines?.Count ?? 0) > 0)
            {
                var draftx = Rules.Draft(new SaveDraft(Guid.NewGuid(), 0, o.CustomerName, request.Lines!, o.CustomerId), null);
                DiscountRules.Authorize(scope, draftx.Lines);
                var products = new Dictionary<Guid, Product>();
                // Products are read in sorted id order, so concurrent transactions lock rows in
                // the same sequence.
                foreach (var id in draftx.Lines.Select(l => l.ProductId).Order())
                    products[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                var pricing = await EffectivePricingAsync(tx, ct);
                // The sale price from the effective pricing, then the customer's fiscal context,
                // replace the stored product before pricing, so tax and ceiling checks see the
                // adjusted values.
                products = products.ToDictionary(p => p.Key, p => pricing.ForSale(p.Value));
                mode = pricing.Mode;
                var fiscalr = await FiscalContextAsync(tx, clock.GetUtcNow(), o.CustomerId, ct);
                products = ApplyFiscal(products, fiscalr, o.CustomerId);
                var actv = NoReg;
                Draft ss = draftx with { };
                ss.Lines = await DocumentLinesAsync(tx, draftx.Lines, products, actv, ct);
                var (lines, total) = Rules.Price(ss, products, 0, 0, false, actv, pricing.FinalPrice, true, fiscalr);
                RequireNoVat(fiscalr, lines);
                await CheckCeilingsAsync(tx, lines, ct);
                // Each line keeps the product version it was priced from.
                repairLines = lines.Select(l => new RepairLine(l.ProductId, l.Reference, l.Name, l.Unit, l.QuantityMilli, l.PriceMinor, l.TaxBps, l.TrackStock, products[l.ProductId].Version)).ToList();
                // Each line's amount must equal price times quantity in thousandths, rounded, so
                // any discount makes it differ and is refused; for example a price of 1500 at
                // quantity 2500 must total 3750.
                if (lines.Any(l => (pricing.FinalPrice ? l.TotalMinor : l.NetMinor) != Rules.Round((decimal)l.PriceMinor * l.QuantityMilli / 1000)))
                    throw new RuleException("REPAIR_DISCOUNT", "Les remises ne s’appliquent pas sur un devis de réparation : ajustez le prix de la ligne dans la fiche article ou utilisez un article « main-d’œuvre ». / التخفيضات لا تطبق على عرض سعر التصليح: عدّل سعر السطر في بطاقة المادة أو استعمل مادة « اليد العاملة ».", 422);
                productMinor = total.TotalMinor;
            }
            // The update is checked against the version read at the start of the transaction.
            var next = RepairRules.Diagnose(o, request, repairLines, productMinor, clock.GetUtcNow(), scope.UserId, await WhoAsync(tx, scope, ct)) with { };
            next.PricingMode = mode;
            await tx.UpdateRepairAsync(next, o.Version, ct);
            return (next, next.Id);
        }, ct);
    }

    /// <summary>
    /// Creates a special computer order; when it arrives already sourced, it is booked from stock
    /// within the same transaction before being inserted.
    /// </summary>
    private async Task<(PcSpecial Order, Guid Completion)> CreateSpecialOnceAsync(PcSpecial request, Scope scope, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // A default creation date means none was given, so today's UTC date is used.
            var today = request.CreatedDate == default ? DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime) : request.CreatedDate;
            var normalized = request with { CreatedDate = today };
            var next = PcResearchRules.CreateSpecial(normalized, scope) with { UpdatedByName = await WhoAsync(tx, scope, ct) };
            if (next.Status == PcRules.Statuses.Sourced)
            {
                var tax = await PricingTaxBpsAsync(tx, ct);
                var oem = PcRules.Norm(next.CpuOem);
                Product? product = null;
                // The first active product whose normalized reference matches the normalized CPU
                // OEM is taken.
                foreach (var p in await tx.ProductsAsync(null, false, ct))
                {
                    if (!p.Active || PcRules.Norm(p.Ref) != oem) continue;
                    product = p;
                    break;
                }
                var stock = product is null ? [] : await tx.StockjAsync(ct);
                var oh = product is null ? 0 : stock.GetValueOrDefault(new StockKey(product.Id, null));
                var purchase = next.SupplierId is { } supplier
                    ? await tx.PurchaseLinksAsync([next.SupplierId.Value], ct)
                    : [];
                // The default purchase link wins, then the lowest base price; with no product, no
                // stock on hand, or no supplier link the order is refused with a conflict.
                var chosen = product is null || oh <= 0 ? null : purchase
                    .Where(s => s.ProductId == product.Id)
                    .OrderByDescending(s => s.IsDefault)
                    .ThenBy(s => s.CenteBase)
                    .FirstOrDefault();
                if (product is null || oh <= 0 || chosen is null)
                    throw new RuleException("SPECIAL_SOURCE", "Fournisseur ou stock invalide. / مورّد أو مخزن غير صالح.", 409);
                var article = new PcArticleExtra(
                    Guid.NewGuid(), next.CustomerName, next.Machine is not { } machine ? "" : Display("Fabricant", machine.Make) + " · " + Display("Modèle", machine.Model) + (machine.GpuModel == default ? "" : " · " + Display("GPU", machine.GpuModel)) + (machine.Year == 0 ? "" : " · " + machine.Year),
                    next.CpuOem, today, chosen.SupplierId, "en ligne", chosen.CenteBase / 100m, false,
                    next.Machine!.Make, next.Machine.Model, next.Machine.System, next.Machine.Year,
                    next.Machine.Cores, next.Machine.Gpu, next.CustomerName, PcRules.ExtractCode([next.Notes])
                );
                await tx.ImportPcArticlesAsync([article], ct);
                await tx.UpsertPcEquivsAsync([new PcEquiv(article.Id, product.Id, oem, "", "OEM", "", "")], ct);
                // One unit leaves stock, referenced by the new article id, at the chosen
                // supplier's base price.
                await tx.InsertMovementAsync(new Movement(Guid.NewGuid(), (int)MoveKind.Out, 1, product.Id, null, 0, MoveReasons.Increment, article.Id.ToString(), "pc-article:" + article.Id, today, next.UpdatedBy, next.UpdatedAt, chosen.CenteBase, "PC Special " + next.Id), ct);
                // The status becomes stocked only after the article, equivalence and stock
                // movement are written.
                next = next with { Status = PcRules.Statuses.Stocked, ArticleId = article.Id, SourceCenteBase = chosen.CenteBase, VatSnapshot = Vat(chosen.CenteBase, tax) };
            }
            await tx.InsertPcSpecialAsync(next, ct);
            return (next, next.Id);
        }, ct);
    }
}
