/*
 * Checks a clothing stock command against a business model, shop and size grid and against a
 * central product model, then builds one stock row per colour and size cell. Each HaLinkRequire
 * guard carries its error code and status. When write is true, the method also compares every
 * expected version, locks warehouses and checks key uniqueness; read mode skips these steps. The
 * business matrix for the shop, the central variants and the per-depot balances meet in the row
 * loop. The result also carries a hash signature of the mapping's identity and the chosen depot's
 * code and name.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<HaSelectionState> HaSelectionAsync(
        Transaction tx, HabillementStockCommand s, bool write, CancellationToken ct)
    {
        // The three document ids must be non-empty before any read; the warehouse id may be empty,
        // which selects the main depot further down.
        HaLinkRequire(s is not null && s.HaModelDocumentId != Guid.Empty
            && s.HaShopDocumentId != Guid.Empty && s.VariantModelId != Guid.Empty,
            "Choisissez la boutique et les deux modèles par leurs fiches.",
            "اختر المحل والموديلين من بطاقاتهم.",
            "HA_LINK_INVALID", 422);
        HaLinkRequire(
            await tx.VariantsReadyAsync(ct)
            && await tx.WarehousesReadyAsync(ct),
            "Préparez les tailles, couleurs et dépôts dans Evsaria avant de continuer.",
            "جهز المقاسات والألوان والمستودعات في دوليسوفت قبل المتابعة.",
            "HA_LINK_INVALID", 422);
        var model = await DocAsync<TdItem>(tx, "ha.models", s.HaModelDocumentId, false, ct)
            ?? throw HaLinkError("HA_LINK_STALE", "Le modèle métier n'existe plus.",
                "موديل النشاط لم يعد موجودا.", 409);
        var shop = await DocAsync<TdItem>(tx, "ha.shops", s.HaShopDocumentId, false, ct)
            ?? throw HaLinkError("HA_LINK_STALE", "La boutique n'existe plus.", "المحل لم يعد موجودا.", 409);
        // The grid document may be absent; it then counts as version 0 in the write check and is
        // passed to HaSizesOf as null.
        var grid = await DocAsync<TdItem>(tx, "ha.grids", SingleId, false, ct);
        if (write)
        {
            // Versions are only enforced in write mode, so a preview can run against newer data
            // than the command was built from.
            HaLinkRequire(
                model.Version == s.ExpectedHaModelVersion
                && shop.Version == s.ExpectedHaShopVersion
                && (grid?.Version ?? 0) == s.ExpectedHaGridsVersion,
                "Une fiche métier a changé. Rechargez les correspondances.",
                "تغيرت بطاقة نشاط. أعد تحميل المطابقات.", "HA_LINK_STALE", 422);
            // The lock is taken after the cheap version checks and before the central model,
            // warehouse and balances are read.
            await tx.LockAsync("warehouses", ct);
        }
        var axis = await tx.ProductModelAsync(s.VariantModelId, write, ct)
            ?? throw HaLinkError("HA_LINK_STALE", "Le modèle central n'existe plus.",
                "الموديل المركزي لم يعد موجودا.", 409);
        HaLinkRequire(!write || axis.Version == s.ExpectedVariantModelVersion,
            "Le modèle central a changé. Rechargez-le.", "تغير الموديل المركزي. أعد تحميله.",
            "HA_LINK_STALE", 422);
        HaLinkRequire(axis.Unit == "pièce", "Le modèle central doit compter des pièces.",
            "يجب أن تكون وحدة الموديل المركزي قطعة.", "HA_LINK_INVALID", 422);
        var code = HaS(model.Data, "id"); var name = HaS(shop.Data, "id");
        var gridCode = HaS(model.Data, "grid");
        HaLinkRequire(!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name)
            && Jr.Get(model.Data, "archived") is not { ValueKind: JsonValueKind.True },
            "Une fiche métier est incomplète ou archivée.", "إحدى بطاقات النشاط ناقصة أو مؤرشفة.",
            "HA_LINK_STALE", 422);
        // Keys with leading or trailing spaces are refused rather than trimmed, since the
        // untrimmed values are the ones checked for uniqueness and used to look up the shop's
        // matrix.
        HaLinkRequire(code == code.Trim() && name == name.Trim(),
            "Corrigez les espaces des identifiants métier avant de les associer.",
            "صحح المسافات في معرفات النشاط قبل مطابقتها.", "HA_LINK_INVALID", 422);
        if (write)
        {
            await HaUniqueKeyAsync(tx, "ha.models", model.Id, code, ct);
            await HaUniqueKeyAsync(tx, "ha.shops", shop.Id, name, ct);
        }
        var colorsNode = Jr.Get(model.Data, "colors");
        HaLinkRequire(colorsNode is { ValueKind: JsonValueKind.Array },
            "Les couleurs du modèle métier sont absentes.", "ألوان موديل النشاط مفقودة.",
            "HA_LINK_INVALID", 422);
        var colorNodes = colorsNode!.Value.EnumerateArray().ToArray();
        // Each colour entry must be a non-empty array whose first element is the colour's name
        // string; only that first element is kept.
        HaLinkRequire(colorNodes.All(x => x.ValueKind == JsonValueKind.Array
                && x.GetArrayLength() > 0 && x[0].ValueKind == JsonValueKind.String),
            "Les couleurs du modèle métier sont illisibles.",
            "ألوان موديل النشاط غير مقروءة.", "HA_LINK_INVALID", 422);
        var colors = colorNodes.Select(x => x[0].GetString()!).ToArray();
        var sizes = HaSizesOf(grid, gridCode);
        // The cell count is capped at 400, so 20 colours by 20 sizes passes and 21 by 20 fails.
        // Duplicate sizes are refused because cells are keyed by size text.
        HaLinkRequire(colors.Length != 0 && sizes.Length != 0 && colors.Length * sizes.Length <= 400
            && colors.All(x => !string.IsNullOrWhiteSpace(x))
            && sizes.All(x => !string.IsNullOrWhiteSpace(x))
            && sizes.Distinct(StringComparer.Ordinal).Count() == sizes.Length,
            "Les tailles et couleurs métier sont incomplètes ou ambiguës.",
            "مقاسات وألوان النشاط ناقصة أو ملتبسة.", "HA_LINK_INVALID", 422);
        HaLinkRequire(axis.Axes?.Count is 1 or 2 && axis.Axes.All(a => a is not null
                && a.Values is not null
                && a.Values.Count > 0 && a.Values.All(x => !string.IsNullOrWhiteSpace(x))
                && a.Values.Distinct(StringComparer.Ordinal).Count() == a.Values.Count),
            "Les axes centraux sont incomplets ou ambigus.",
            "المحاور المركزية ناقصة أو ملتبسة.", "HA_LINK_INVALID", 422);
        bool IsAxis(int? index) => index is int i && i >= 0 && i < axis.Axes.Count;
        // With two axes both must be chosen and differ. With one axis, either it holds the colours
        // and the business grid has a single size, or it holds the sizes and there is a single
        // colour.
        HaLinkRequire(axis.Axes.Count == 2
            ? IsAxis(s.ColorAxis) && IsAxis(s.SizeAxis) && s.ColorAxis != s.SizeAxis
            : s.ColorAxis == 0 && s.SizeAxis is null && sizes.Length == 1
              || s.ColorAxis is null && s.SizeAxis == 0 && colors.Length == 1,
            "Choisissez explicitement les axes des tailles et des couleurs.",
            "اختر صراحة محوري المقاسات والألوان.", "HA_LINK_INVALID", 422);
        var colorByIndex = HaColorMap(s.ColorLinks, colors.Length,
            s.ColorAxis is int c ? axis.Axes[c].Values : null);
        var sizeByCode = HaSizeMap(s.SizeLinks, sizes,
            s.SizeAxis is int z ? axis.Axes[z].Values : null);
        var expected = colors.Length * sizes.Length;
        // The variant count and the product of axis value counts must both equal colours times
        // sizes. For example, 3 colours by 4 sizes needs 12 variants over axes of 3 and 4 values.
        HaLinkRequire(axis.Variants is not null && axis.Variants.Count == expected
            && axis.Axes.Aggregate(1, (n, a) => n * a.Values.Count) == expected,
            "Les deux grilles doivent correspondre entièrement.",
            "يجب أن تتقابل الشبكتان بالكامل.", "HA_LINK_INVALID", 422);
        var byProduct = new Dictionary<Guid, ModelVariant>();
        var signatures = new HashSet<string>();
        // Each variant must have one value per axis taken from that axis, a unique product and a
        // unique value combination, serialised as its key. Together with the count check above,
        // this makes the variants cover every axis combination exactly once.
        foreach (var value in axis.Variants)
            HaLinkRequire(value is not null && value.ProductId != Guid.Empty
                && value.Values?.Count == axis.Axes.Count
                && value.Values.Select((x, j) => axis.Axes[j].Values.Contains(x, StringComparer.Ordinal)).All(x => x)
                && byProduct.TryAdd(value.ProductId, value)
                && signatures.Add(JsonSerializer.Serialize(value.Values)),
                "Une variante centrale est répétée ou incohérente.",
                "إحدى المتغيرات المركزية مكررة أو غير متناسقة.", "HA_LINK_INVALID", 422);
        // One link per cell, and the checks below forbid repeated cells and repeated products, so
        // the links form a one-to-one map between cells and variants.
        HaLinkRequire(s.CellLinks is not null && s.CellLinks.Count == expected,
            "Choisissez un article pour chaque taille et couleur.",
            "اختر مادة لكل مقاس ولون.", "HA_LINK_INVALID", 422);
        var cellProduct = new Dictionary<(int Color, string Size), Guid>();
        var linkedProducts = new HashSet<Guid>();
        foreach (var l in s.CellLinks)
        {
            HaLinkRequire(l is not null && l.HaColorIndex >= 0 && l.HaColorIndex < colors.Length
                && sizes.Contains(l.HaSize, StringComparer.Ordinal)
                && byProduct.ContainsKey(l.ProductId) && linkedProducts.Add(l.ProductId)
                && cellProduct.TryAdd((l.HaColorIndex, l.HaSize), l.ProductId),
                "Une case est absente, répétée ou liée au mauvais article.",
                "إحدى الخانات مفقودة أو مكررة أو مرتبطة بمادة خاطئة.",
                "HA_LINK_INVALID", 422);
            // Only the chosen axes are filled. In the one-axis case the single slot is the only
            // entry, and it must match the variant's values exactly.
            var values = new string[axis.Axes.Count];
            if (s.ColorAxis is int colorAxis) values[colorAxis] = colorByIndex[l.HaColorIndex];
            if (s.SizeAxis is int sizeAxis) values[sizeAxis] = sizeByCode[l.HaSize];
            HaLinkRequire(values.SequenceEqual(byProduct[l.ProductId].Values, StringComparer.Ordinal),
                "L'article ne correspond pas à la taille et à la couleur choisies.",
                "المادة لا تطابق المقاس واللون المحددين.", "HA_LINK_INVALID", 422);
        }
        // An empty warehouse id means the main depot, whose code and name fall back to fixed
        // labels in the result.
        Warehouse? warehouse = null;
        if (s.WarehouseId != Guid.Empty)
        {
            warehouse = await tx.WarehouseAsync(s.WarehouseId, ct);
            HaLinkRequire(warehouse is not null && warehouse.Active,
                "Le dépôt choisi est absent ou archivé.", "المستودع المختار مفقود أو مؤرشف.",
                "HA_LINK_STALE", 422);
        }
        // With no warehouse chosen, the expected version must be 0.
        HaLinkRequire(!write || (warehouse?.Version ?? 0) == s.ExpectedWarehouseVersion,
            "La fiche du dépôt a changé. Rechargez-la.",
            "تغيرت بطاقة المستودع. أعد تحميلها.", "HA_LINK_STALE", 422);
        // The "st" object maps shop keys to a colours-by-sizes matrix of non-negative 32-bit
        // integers, indexed by colour position and then size position.
        var storeNode = Jr.Get(model.Data, "st");
        HaLinkRequire(storeNode is { ValueKind: JsonValueKind.Object } node
                && node.TryGetProperty(name, out _),
            "Le relevé métier de cette boutique est absent.",
            "كشف نشاط هذا المحل مفقود.", "HA_LINK_INVALID", 422);
        var store = storeNode!.Value;
        var matrix = store.GetProperty(name);
        HaLinkRequire(matrix.ValueKind == JsonValueKind.Array
                && matrix.GetArrayLength() == colors.Length
                && matrix.EnumerateArray().All(row => row.ValueKind == JsonValueKind.Array
                    && row.GetArrayLength() == sizes.Length
                    && row.EnumerateArray().All(value => value.ValueKind == JsonValueKind.Number
                        && value.TryGetInt32(out var q) && q >= 0)),
            "La matrice métier ne couvre pas toutes les tailles et couleurs.",
            "مصفوفة النشاط لا تشمل جميع المقاسات والألوان.", "HA_LINK_INVALID", 422);
        var products = new Dictionary<Guid, Product>();
        var balances = new Dictionary<Guid, (StockBalance Balance, long OnHand)>();
        // Products are fetched in ascending id order, so the sequence of reads does not depend on
        // the order of the links.
        foreach (var id in linkedProducts.OrderBy(x => x))
        {
            var product = await tx.ProductAsync(id, write, ct);
            HaLinkRequire(product is not null && !product.Archived && product.TrackStock
                && product.Unit == axis.Unit, "Un article central est absent, archivé ou incompatible.",
                "إحدى المواد المركزية مفقودة أو مؤرشفة أو غير متوافقة.", "HA_LINK_STALE", 422);
            var balance = await tx.StockBalanceAsync(id, ct);
            var visibleOtherDepots = await tx.SecondaryWarehouseQuantityAsync(id, ct);
            // For the main depot, stock on hand is the total balance minus what secondary depots
            // hold. For example, 10000 milli in total with 4000 elsewhere gives 6000.
            var onHand = s.WarehouseId == Guid.Empty
                ? balance.QuantityMilli - visibleOtherDepots
                : await tx.WarehouseQuantityAsync(s.WarehouseId, id, ct);
            HaMilli(balance.QuantityMilli); HaMilli(visibleOtherDepots); HaMilli(onHand);
            // Neither the secondary quantity nor the on-hand figure may exceed the total balance.
            HaLinkRequire(visibleOtherDepots <= balance.QuantityMilli
                && onHand <= balance.QuantityMilli,
                "La répartition centrale est incohérente. Actualisez.",
                "توزيع المخزون المركزي غير متناسق. حدّث البيانات.", "HA_LINK_INVALID", 422);
            products.Add(id, product!); balances.Add(id, (balance, onHand));
        }
        var rows = new List<HabillementStockRow>();
        for (var color = 0; color < colors.Length; color++)
            for (var si = 0; si < sizes.Length; si++)
            {
                // The matrix is already validated above, so this loop only re-reads values in
                // colour-major, size-minor order, which also fixes the row order.
                var quantity = HaInt(matrix[color][si], "Stock");
                HaLinkRequire(quantity >= 0, "Le stock métier ne peut pas être négatif.",
                    "لا يمكن أن يكون مخزون النشاط سالبا.", "HA_LINK_INVALID", 422);
                var productId = cellProduct[(color, sizes[si])];
                var product = products[productId]; var balance = balances[productId];
                // Business quantities are whole pieces converted to milli-units, and checked
                // arithmetic throws on overflow. For example, 7 pieces need 7000; with 6000 on
                // hand, the row's remainder is -1000.
                var needed = checked(quantity * 1000L);
                rows.Add(new HabillementStockRow(color, colors[color], sizes[si],
                    productId, product.Reference, product.Name, byProduct[productId].Values,
                    needed, balance.OnHand, balance.OnHand - needed,
                    product.Version, balance.Balance.Revision));
            }
        // The hash covers identities, keys, colours, sizes, axes and variants but no quantities or
        // versions. Variants are sorted by product id, so their stored order does not change the
        // signature.
        var signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { s.HaModelDocumentId, HaModelCode = code, GridCode = gridCode,
                Colors = colorsNode, Sizes = sizes, s.HaShopDocumentId, HaShopCode = name,
                CentralModel = axis.Id, axis.Axes,
                Cells = axis.Variants.OrderBy(x => x.ProductId), s.WarehouseId }, Wire.Json))));
        return new(model, shop, grid, axis, code, name, sizes, colors,
            signature, rows, warehouse?.Code ?? "PRINCIPAL",
            warehouse?.Name ?? "Dépôt principal");
    }
}
