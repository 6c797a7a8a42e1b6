/*
 * Creates draft purchase requests for production materials, after recalculating on the server each
 * shortage the caller sends and rejecting the call if any expected value differs. Materials and
 * outputs come from "prod.bom" documents and production recipes. Open needs are summed from
 * "prod.of" documents, and stock, outstanding purchase-order quantities and pending requests are
 * then subtracted. Lines are grouped by the supplier on each product's reorder rule and saved as
 * Draft requests of at most 100 lines each, all inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<(ProductionPurchasesPrepared Result, Guid CommandId)> PrepareProductionPurchasesCoreAsync(
        IStoreTransaction tx, Guid commandId, PrepareProductionPurchases request, PermissionScope scope, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        // Accepts 1 to 500 non-null lines with distinct non-empty product ids and positive
        // expected shortages; two lines for the same product make the Distinct count smaller than
        // the line count.
        if (request.Lines is null || request.Lines.Count < 1 || request.Lines.Count > 500
            || request.Lines.Any(l => l is null || l.ProductId == Guid.Empty || l.ExpectedShortageMilli <= 0)
            || request.Lines.Select(l => l.ProductId).Distinct().Count() != request.Lines.Count)
        {
            throw new RuleException("INVALID_LINES", "Choisissez des matières distinctes avec une quantité manquante positive. / اختر مواد مختلفة بكميات ناقصة موجبة.", 422);
        }

        var boms = await DocsAsync<TdItem>(tx, "prod.bom", ct);
        var recipes = await tx.ProductionRecipesAsync(ct);

        // A BOM output whose "art" does not parse as a Guid is skipped, while BOM line "art"
        // values below are read with GetGuid and must be valid.
        var outputs = new HashSet<Guid>(boms
            .Select(b => Jr.Get(b.Data, "art")?.GetString())
            .Where(x => Guid.TryParse(x, out _))
            .Select(x => Guid.Parse(x!)));
        var materials = new HashSet<Guid>(boms
            .SelectMany(b => b.Data.GetProperty("lines").EnumerateArray())
            .Select(l => l.GetProperty("art").GetGuid()));
        // At this point outputs holds only BOM outputs, so IsSourceRecipe sees them before the
        // recipe products are added on the next statement.
        materials.UnionWith(recipes
            .Where(r => IsSourceRecipe(r, outputs))
            .SelectMany(r => r.Components)
            .Select(l => l.ProductId));
        // Products of non-archived recipes count as outputs, and outputs are refused as purchase
        // lines.
        outputs.UnionWith(recipes.Where(r => !r.Archived).Select(r => r.ProductId));

        var openNeeds = new Dictionary<Guid, decimal>();
        foreach (var item in await DocsAsync<TdItem>(tx, "prod.of", ct))
        {
            // Parsed into a mutable node so that a missing snapshot can be filled in memory; this
            // method does not save it back.
            var of = JsonNode.Parse(item.Data.GetRawText())!.AsObject();
            if (!OfOpen.Contains(S(of, "status")) || (of["consumed"]?.GetValue<bool>() ?? false))
                continue;

            if (of["snap"] is null)
            {
                // An order without a snapshot whose BOM no longer exists fails the whole call.
                var bom = boms.FirstOrDefault(b => b.Id.ToString() == S(of, "bom")) ?? throw ProductionNeedsChanged();
                of["snap"] = new JsonObject
                {
                    ["out"] = JsonNode.Parse(bom.Data.GetProperty("out").GetRawText()),
                    ["lines"] = JsonNode.Parse(bom.Data.GetProperty("lines").GetRawText()),
                };
            }

            var consumed = OfConsumed(of);
            foreach (var (productId, need) in OfNeeds(of))
            {
                materials.Add(productId);
                // Each order's remaining need is clamped at zero, e.g. need 5000 with 7000
                // consumed adds 0, so over-consumption cannot lower another order's need.
                openNeeds[productId] = openNeeds.GetValueOrDefault(productId)
                    + Math.Max(0m, need - consumed.GetValueOrDefault(productId));
            }
        }

        var openOrders = (await tx.PurchaseOrdersAsync(ct))
            .Where(o => o.Status is "Ordered" or "PartiallyReceived")
            .ToArray();
        // Received amounts are used to count only the unreceived quantity of each open order line.
        var received = await tx.BoReceivedByOrderAsync(openOrders.Select(o => o.Id).ToArray(), ct);
        var onOrder = openOrders
            .SelectMany(o => OutstandingLines(o, received))
            .GroupBy(l => l.Item1)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Item2));

        // Draft and Approved requests count as already covering their quantities.
        var requested = (await tx.PurchaseRequestsAsync(ct))
            .Where(r => r.Status is "Draft" or "Approved")
            .SelectMany(r => r.Lines)
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityMilli));

        var bySupplier = new Dictionary<Guid, List<NewPurchaseOrderLine>>();
        var supplierLabels = new Dictionary<Guid, string>();
        // Sorting by product id keeps processing and grouping order deterministic.
        foreach (var line in request.Lines.OrderBy(l => l.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw ProductionNeedsChanged();
            if (!product.TrackStock || outputs.Contains(product.Id) || !materials.Contains(product.Id))
                throw ProductionNeedsChanged();

            var rule = await tx.ReorderRuleAsync(product.Id, ct);
            // Negative stock is treated as zero.
            var stock = Math.Max(0L, (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli);
            // In milli units: need 5000, minimum 2000 (only when requested), stock 1500, on order
            // 1000, requested 0 gives 4500; checked arithmetic throws on overflow.
            var shortage = Math.Max(0L, checked(
                Milli(openNeeds.GetValueOrDefault(product.Id))
                + (request.IncludeMinimum ? rule?.MinMilli ?? 0L : 0L)
                - stock
                - onOrder.GetValueOrDefault(product.Id)
                - requested.GetValueOrDefault(product.Id)));
            var supplierId = rule?.SupplierId;

            // The caller's expectations must match exactly, and the cost is only compared when the
            // scope may view costs.
            if (shortage == 0 || shortage != line.ExpectedShortageMilli || supplierId != line.ExpectedSupplierId
                || (scope.Can(Permission.ViewCosts) && line.ExpectedCostMinor != product.CostMinor))
                throw ProductionNeedsChanged();

            if (supplierId is Guid sid)
            {
                var supplier = await tx.SupplierAsync(sid, false, ct);
                if (supplier is null || !supplier.Active)
                    throw ProductionNeedsChanged();
                supplierLabels[sid] = supplier.Code + " · " + supplier.Name;
            }

            // Lines with no supplier are grouped under Guid.Empty, which has no label.
            var key = supplierId ?? Guid.Empty;
            if (!bySupplier.TryGetValue(key, out var lines))
                bySupplier[key] = lines = new List<NewPurchaseOrderLine>();
            // The quantity is rounded up to a whole thousand milli: 4500 becomes Ceiling(4.5) = 5,
            // then 5000.
            lines.Add(new NewPurchaseOrderLine(
                product.Id,
                checked((long)Math.Ceiling(shortage / 1000m) * 1000L),
                product.CostMinor,
                product.TaxBps));
        }

        var now = _clock.GetUtcNow();
        var created = new List<Guid>();
        foreach (var (supplierId, lines) in bySupplier.OrderBy(g => g.Key))
        {
            // For example, 250 lines for one supplier give requests of 100, 100 and 50 lines.
            foreach (var chunk in lines.Chunk(100))
            {
                var id = Guid.NewGuid();
                // Validation only; the new id stands in for both the order id and its command id.
                PurchaseRules.ValidateOrder(new NewPurchaseOrder(id, id, chunk, null));
                var title = "Matières production " + Today().ToString("yyyy-MM-dd")
                    + (supplierLabels.TryGetValue(supplierId, out var label) ? " · " + label : "");
                // Titles are cut to 180 characters.
                if (title.Length > 180)
                    title = title.Substring(0, 180);

                await tx.SavePurchaseRequestAsync(new PurchaseRequest(
                    id, 1, title, "Draft", now, chunk,
                    [new ExpenseEvent("Create", scope.UserId, now, "Production : besoins recalculés par le serveur. / الإنتاج: احتياجات أعاد الخادم حسابها.", null, null)],
                    null, null, null), ct);
                created.Add(id);
                _faults.Hit("after-production-purchase-request");
            }
        }

        return (new ProductionPurchasesPrepared(commandId, created), commandId);
    }
}
