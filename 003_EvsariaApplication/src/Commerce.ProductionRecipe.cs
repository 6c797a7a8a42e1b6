/*
 * Validates a bill of materials for a stock-tracked manufactured article and keeps the production
 * recipe of that article in step with it. The input JSON is checked field by field, the article is
 * locked and checked against other bills, then component lines and operations are normalised into
 * a payload. In the same unit of work it archives the recipe of a previously linked article, then
 * creates, updates or archives the recipe of the current article. The method returns the payload,
 * which carries the recipe id only when components exist.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The parameter e is the request body and id is the bill document being saved; the bill
    /// document itself is only read here, and the recipe is the only thing written.
    /// </summary>
    public async Task<JsonElement> ProductionRecipeAsync(
        JsonElement e,
        IUnitOfWork tx,
        Guid id)
    {
        Jr.Obj(e, "Nomenclature");
        // The size cap is measured on the raw JSON text, after the object check.
        if (e.GetRawText().Length > 60000) { throw new RuleException("TOO_LARGE", "Nomenclature trop volumineuse. / التركيبة كبيرة جدا.", 422); }
        if (!Guid.TryParse(Jr.Str(e, "art", "Article fabriqué", 40, true), out var art)) { throw OfErr("Article fabriqué invalide. / المادة المصنعة غير صالحة.", 422); }
        var label = Jr.Str(e, "label", "Libellé", 120, true);
        var qty = Jr.Num(e, "out", "Quantité de sortie", 0.001m, 1_000_000_000m, true);
        // The quantity is rejected if rounding to three decimals changes it, so 2.5 passes and
        // 2.5004 fails.
        if (qty != Math.Round(qty, 3)) { throw OfErr("Quantité de sortie : 3 décimales au plus. / كمية الإنتاج: 3 أرقام عشرية على الأكثر.", 422); }
        var product = await tx.ProductAsync(art, false, default) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article fabriqué introuvable. / المادة المصنعة غير موجودة.", 404);
        // Products that do not track stock are refused with 409 before any lock is taken.
        if (!product.TrackStock)
        {
            throw new RuleException("PRODUCTION_SERVICE", "Un service ne peut pas être fabriqué. / لا يمكن تصنيع خدمة.", 409);
        }

        // The lock on the article key is taken before existing bills are read, so the duplicate
        // scan below runs under it.
        await tx.LockAsync($"prod.bom.art:{art}", default);
        var existingHeader = await DocAsync<TdItem>(tx, "prod.bom", id, false, default);
        // Every bill is scanned and only the one being edited is skipped, so each article can have
        // at most one bill.
        foreach (var doc in await DocsAsync<TdItem>(tx, "prod.bom", default))
        {
            if (doc.Id != id
                && Guid.TryParse(Jr.Get(doc.Data, "art")?.GetString(), out var other)
                && other == art)
            {
                throw new RuleException("DUPLICATE", "Cet article a déjà une nomenclature. / لهذه المادة قائمة مكونات مسبقا.", 409);
            }
        }
        // The set rejects a component listed twice; a component equal to the manufactured article
        // is also refused.
        var seen = new HashSet<Guid>();
        var components = new List<RecipeComponent>();
        var lines = new JsonArray();
        foreach (var line in Jr.Arr(e, "lines", "Composants", 0, 100).EnumerateArray())
        {
            Jr.Obj(line, "Composant");
            if (!Guid.TryParse(
                    Jr.Str(line, "art", "Composant", 40, true),
                    out var part)
                || !seen.Add(part)
                || part == art)
            {
                throw OfErr("Composant invalide, en double ou égal au produit. / مكون غير صالح، أو مكرر، أو هو نفس المنتج.", 422);
            }

            var amount =
                Jr.Num(line, "qty", "Quantité du composant",
                    0.001m, 1_000_000_000m, true);
            if (amount != Math.Round(amount, 3))
            {
                throw OfErr("Quantité du composant : 3 décimales au plus. / كمية المكون: 3 أرقام عشرية على الأكثر.", 422);
            }

            var loss = Jr.Num(
                line, "loss", "Perte", 0m, 50m, false);
            // The per-unit quantity, in thousandths, includes the loss percentage and is rounded
            // up. For example, amount 2, loss 10 and output 4 give 2 × 1.1 × 1000 / 4 = 550. The
            // floor of 1 keeps tiny shares above zero, so 0.001 over an output of 1000 becomes 1.
            var milli = Math.Max(
                1L,
                (long)Math.Ceiling(
                    amount * (1m + loss / 100m) * 1000m / qty));
            components.Add(new RecipeComponent(part, milli));
            lines.Add(new JsonObject
            {
                ["art"] = part.ToString(),
                ["qty"] = amount,
                ["loss"] = loss
            });
        }

        var ops = new JsonArray();
        foreach (var operation in Jr.Arr(e, "ops", "Gamme", 0, 30).EnumerateArray())
        {
            Jr.Obj(operation, "Opération");
            var workCenter = Jr.Str(
                operation, "wc", "Poste", 40, false);
            // An empty work center is allowed; any other value must parse as a Guid.
            if (workCenter.Length > 0 && !Guid.TryParse(workCenter, out _))
            { throw OfErr("Poste de travail invalide. / مركز العمل غير صالح.", 422); }
            ops.Add(new JsonObject
            {
                ["label"] = Jr.Str(
                    operation, "label", "Opération", 80, true),
                ["wc"] = workCenter,
                ["min"] = Jr.Num(operation, "min",
                    "Minutes par lot", 0.01m, 1_000_000m, true)
            });
        }

        JsonObject payload = new()
        {
            ["art"] = art.ToString(),
            ["label"] = label,
            ["out"] = qty,
            ["lines"] = lines,
            ["ops"] = ops
        };
        // Recipes are loaded once and serve both the old-article and the current-article lookups.
        var recipes = await tx.ProductionRecipesAsync(default);
        // When the bill used to point at another article, that article's active recipe is
        // archived. Its version is increased and the old version is passed as the expected one.
        if (existingHeader is not null
            && Guid.TryParse(
                Jr.Get(existingHeader.Data, "art")?.GetString(),
                out var oldArt) && oldArt != art)
        {
            var oldRecipe = recipes.FirstOrDefault(x =>
                x.ProductId == oldArt);
            if (oldRecipe is not null && !oldRecipe.Archived)
            {
                await tx.LockAsync(
                    $"production-recipe:{oldRecipe.Id}", default);
                await tx.UpdateProductionRecipeAsync(
                    oldRecipe with
                    { Archived = true, Version = oldRecipe.Version + 1 },
                    oldRecipe.Version, default);
            }
        }

        // The recipe of the same product is the one the bill keeps up to date.
        var conflict = recipes.FirstOrDefault(x =>
            x.ProductId == art);
        // A recipe is built only when there are components; every component product must exist or
        // the call fails with 404.
        if (components.Count > 0)
        {
            var products = new Dictionary<Guid, Product>
            {
                [product.Id] = product
            };
            // Components are fetched in sorted Guid order.
            foreach (var part in components.Select(
                x => x.ProductId).Order())
            {
                products[part] = await tx.ProductAsync(part, false, default)
                    ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un composant est introuvable. / أحد المكونات غير موجود.", 404);
            }

            // When no recipe exists for the article, a new one with a fresh id is added and its id
            // is stored in the payload.
            if (conflict is null)
            {
                var recipe = Evsaria.Core.ProductionRules.Recipe(new CreateProductionRecipe(
                    Guid.NewGuid(),
                    art,
                    label,
                    components), product, products);
                await tx.AddProductionRecipeAsync(recipe, default);
                payload["recipe"] = recipe.Id.ToString();
            }
            else
            {
                await tx.LockAsync(
                    $"production-recipe:{conflict.Id}", default);
                var next = Evsaria.Core.ProductionRules.Recipe(
                    new CreateProductionRecipe(
                        conflict.Id,
                        art,
                        label,
                        components),
                    product,
                    products);
                // A write happens only if the recipe was archived, its name differs, or its
                // component pairs differ in value or order. Otherwise nothing is written, but the
                // recipe id is still returned.
                if (conflict.Archived
                    || conflict.Name != next.Name
                    || !conflict.Components.Select(
                            x => (x.ProductId,
                                x.QuantityPerUnitMilli))
                        .SequenceEqual(next.Components.Select(
                            x => (x.ProductId,
                                x.QuantityPerUnitMilli))))
                {
                    await tx.UpdateProductionRecipeAsync(
                        next with
                        {
                            Version = conflict.Version + 1,
                            Archived = false
                        }, conflict.Version, default);
                }
                payload["recipe"] = conflict.Id.ToString();
            }
        }
        else if (conflict is not null && !conflict.Archived)
        {
            // With no components, the article's active recipe is archived and the payload carries
            // no recipe id.
            await tx.LockAsync(
                $"production-recipe:{conflict.Id}", default);
            await tx.UpdateProductionRecipeAsync(
                conflict with
                {
                    Archived = true,
                    Version = conflict.Version + 1
                }, conflict.Version, default);
        }
        return JsonSerializer.SerializeToElement(payload)
            ;
    }
}
