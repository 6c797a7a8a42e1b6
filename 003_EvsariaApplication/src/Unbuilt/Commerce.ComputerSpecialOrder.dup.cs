/*
 * Creates a special PC order inside one transaction and, when the rules mark it sourced, takes one
 * unit of matching stock for it. The order is built by PcResearchRules and stamped with the acting
 * user. A sourced order needs an active product whose normalized reference equals its CPU OEM,
 * positive on-hand stock and a purchase link from its supplier. It then gets an imported PC
 * article, an OEM equivalence, an outbound movement and a stocked status before the order row is
 * inserted.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Commandes commerciales : ventes, facturation, ateliers. Toute écriture d'argent ou de stock passe par ici.</summary>
public sealed partial class Commerce
{

    private async Task<(PcSpecial Order, Guid Completion)> CreateSpecialOnceAsync(PcSpecial request, Scope scope, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // A default date falls back to today's UTC date, which also dates the article and the
            // movement.
            var today = request.CreatedDate == default ? DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime) : request.CreatedDate;
            var normalized = request with { CreatedDate = today };
            var next = PcResearchRules.CreateSpecial(normalized, scope) with { UpdatedByName = await WhoAsync(tx, scope, ct) };
            if (next.Status == PcRules.Statuses.Sourced)
            {
                var tax = await PricingTaxBpsAsync(tx, ct);
                var oem = PcRules.Norm(next.CpuOem);
                Product? product = null;
                // Takes the first active product whose normalized Ref matches; later matches are
                // ignored.
                foreach (var p in await tx.ProductsAsync(null, false, ct))
                {
                    if (!p.Active || PcRules.Norm(p.Ref) != oem) continue;
                    product = p;
                    break;
                }
                var stock = product is null ? [] : await tx.StockjAsync(ct);
                // A missing stock key counts as zero, which fails the check below.
                var oh = product is null ? 0 : stock.GetValueOrDefault(new StockKey(product.Id, null));
                // Without a supplier the list stays empty, so no link is chosen and the order is
                // rejected.
                var purchase = next.SupplierId is { } supplier
                    ? await tx.PurchaseLinksAsync([next.SupplierId.Value], ct)
                    : [];
                // Default links come first, then the cheapest, so a default at 12000 beats a
                // non-default at 9000.
                var chosen = product is null || oh <= 0 ? null : purchase
                    .Where(s => s.ProductId == product.Id)
                    .OrderByDescending(s => s.IsDefault)
                    .ThenBy(s => s.CenteBase)
                    .FirstOrDefault();
                // Throws with status 409 before this branch writes anything.
                if (product is null || oh <= 0 || chosen is null)
                    throw new RuleException("SPECIAL_SOURCE", "Fournisseur ou stock invalide. / مورّد أو مخزن غير صالح.", 409);
                // GPU and year are appended only when set; the price converts cents, so 12345
                // becomes 123.45.
                var article = new PcArticleExtra(
                    Guid.NewGuid(), next.CustomerName, next.Machine is not { } machine ? "" : Display("Fabricant", machine.Make) + " · " + Display("Modèle", machine.Model) + (machine.GpuModel == default ? "" : " · " + Display("GPU", machine.GpuModel)) + (machine.Year == 0 ? "" : " · " + machine.Year),
                    next.CpuOem, today, chosen.SupplierId, "en ligne", chosen.CenteBase / 100m, false,
                    next.Machine?.Make ?? default, next.Machine?.Model ?? default, next.Machine?.System ?? default, next.Machine?.Year ?? default,
                    next.Machine?.Cores ?? default, next.Machine?.Gpu ?? default, next.CustomerName, PcRules.ExtractCode([next.Notes])
                );
                await tx.ImportPcArticlesAsync([article], ct);
                await tx.UpsertPcEquivsAsync([new PcEquiv(article.Id, product.Id, oem, "", "OEM", "", "")], ct);
                await tx.InsertMovementAsync(new Movement(Guid.NewGuid(), (int)MoveKind.Out, 1, product.Id, null, 0, MoveReasons.Increment, article.Id.ToString(), "pc-article:" + article.Id, today, next.UpdatedBy, next.UpdatedAt, chosen.CenteBase, "PC Special " + next.Id), ct);
                // The VAT snapshot is computed from the chosen cost and the basis-point tax rate.
                next = next with { Status = PcRules.Statuses.Stocked, ArticleId = article.Id, SourceCenteBase = chosen.CenteBase, VatSnapshot = Vat(chosen.CenteBase, tax) };
            }
            // Inserted last, so the stored row carries the stocked status and the article id.
            await tx.InsertPcSpecialAsync(next, ct);
            return (next, next.Id);
        }, ct);
    }
}
