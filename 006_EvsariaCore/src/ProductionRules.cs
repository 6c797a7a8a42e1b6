/*
 * Validates production requests and builds immutable recipes, draft batches, posted batches and
 * partial or full reversals. It raises a RuleException with a code, a French/Arabic message and a
 * status number whenever a rule fails. The usual sequence is Recipe, then Draft from that recipe,
 * then Post, then any number of Reverse calls. Post calls Draft again to check the stored
 * component lines. Reverse spreads component restitution over successive reversals so that, once
 * the whole batch is reversed, the restored totals equal the consumed totals exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evsaria.Core;

public static class ProductionRules
{
    public static ProductionRecipe Recipe(CreateProductionRecipe request, Product output, IReadOnlyDictionary<Guid, Product> products)
    {
        // The request must carry its own id and must name the same product that is passed in as
        // output.
        if (request.Id == Guid.Empty || request.ProductId != output.Id)
            throw new RuleException("INVALID_ID", "La recette et l’article fabriqué doivent être identifiés. / يجب تحديد الوصفة والمادة المصنعة.", 422);
        if (!output.TrackStock)
            throw new RuleException("PRODUCTION_SERVICE", "Un service ne peut pas être fabriqué ni stocké. / لا يمكن تصنيع خدمة ولا تخزينها.", 422);
        var name = Rules.Text(request.Name, "Nom de la recette", 120);
        if (request.Components is null || request.Components.Count is < 1 or > 100)
            throw new RuleException("INVALID_RECIPE", "Une recette doit contenir de 1 à 100 composants. / يجب أن تحتوي الوصفة على 1 إلى 100 مكون.", 422);
        var identifiers = new HashSet<Guid>();
        var components = new List<RecipeComponent>();
        foreach (var component in request.Components)
        {
            // HashSet.Add returns false for a repeated ProductId, so the second occurrence of a
            // component is rejected.
            if (component is null || component.ProductId == Guid.Empty || !identifiers.Add(component.ProductId))
                throw new RuleException("INVALID_RECIPE", "Chaque composant doit apparaître une seule fois. / يجب أن يظهر كل مكون مرة واحدة فقط.", 422);
            Rules.Quantity(component.QuantityPerUnitMilli);
            if (component.ProductId == output.Id)
                throw new RuleException("RECIPE_CYCLE", "Un article ne peut pas être son propre composant. / لا يمكن أن تكون المادة مكونا لنفسها.", 422);
            if (!products.TryGetValue(component.ProductId, out var source))
                throw new RuleException("ARTICLE_NOT_FOUND", "Un composant de la recette est introuvable. / أحد مكونات الوصفة غير موجود.", 404);
            if (!source.TrackStock)
                throw new RuleException("COMPONENT_SERVICE", "Un service ne peut pas être consommé comme composant physique. / لا يمكن استهلاك خدمة كمكون مادي.", 422);
            // Reference, name and unit are taken from the stored product and overwrite whatever
            // the request supplied.
            components.Add(component with { Reference = source.Reference, Name = source.Name, Unit = source.Unit });
        }
        // Components are sorted by ProductId so that component lists built from the same input
        // always compare equal element by element.
        return new ProductionRecipe(request.Id, output.Id, name, 1, components.OrderBy(x => x.ProductId).ToArray(), output.Reference, output.Name, output.Unit, false);
    }

    public static ProductionBatch Draft(CreateProductionBatch request, ProductionRecipe recipe, string number, DateTimeOffset now)
    {
        if (request.Id == Guid.Empty || request.RecipeId != recipe.Id)
            throw new RuleException("INVALID_ID", "Le lot et sa recette doivent être identifiés. / يجب تحديد دفعة التصنيع ووصفتها.", 422);
        if (request.RecipeVersion != recipe.Version)
            throw new RuleException("RECIPE_CHANGED", "La recette a changé ; rechargez-la avant de préparer le lot. / تغيرت الوصفة؛ أعد تحميلها قبل تحضير الدفعة.", 409);
        Rules.Quantity(request.ProducedMilli);
        Rules.Text(number, "Numéro de lot", 80);
        // Each consumed quantity is the per-unit quantity times the produced quantity divided by
        // 1000, rounded up. For example, 333 per unit with 1001 produced gives 333.333, which
        // becomes 334; 250 with 1500 gives exactly 375.
        var components = recipe.Components.Select(c => new ProductionBatchLine(
            c.ProductId,
            (long)decimal.Ceiling((decimal)c.QuantityPerUnitMilli * request.ProducedMilli / 1000m),
            c.Reference,
            c.Name,
            c.Unit)).OrderBy(x => x.ProductId).ToArray();
        return new ProductionBatch(request.Id, number, recipe.Id, recipe.Version, recipe.ProductId, request.ProducedMilli, "Draft", now, null, components, recipe.ProductReference, recipe.ProductName, recipe.Unit, 0L);
    }

    public static ProductionBatch Post(ProductionBatch batch, ProductionRecipe recipe, DateTimeOffset at)
    {
        if (batch.Status != "Draft")
            throw new RuleException("BATCH_CLOSED", "Ce lot a déjà été validé. / تم تأكيد هذه الدفعة من قبل.", 409);
        if (batch.RecipeId != recipe.Id || batch.RecipeVersion != recipe.Version || batch.ProductId != recipe.ProductId)
            throw new RuleException("RECIPE_CHANGED", "La recette ne correspond plus au brouillon de fabrication. / الوصفة لم تعد تطابق مسودة التصنيع.", 409);
        // Rebuilds the expected draft from the current recipe, using the batch's own number and
        // creation time, so that only the component lines can differ.
        var expected = Draft(new CreateProductionBatch(batch.Id, recipe.Id, recipe.Version, batch.ProducedMilli), recipe, batch.Number, batch.CreatedAt);
        // The comparison is record equality in sorted order, so any changed quantity, name or
        // unit, or any added or removed line, fails it.
        if (!batch.Components.SequenceEqual(expected.Components))
            throw new RuleException("BATCH_INTEGRITY", "Les composants du lot ont été modifiés. / تم تعديل مكونات الدفعة.", 409);
        if (at < batch.CreatedAt)
            throw new RuleException("INVALID_DATE", "La validation ne peut précéder la création du lot. / لا يمكن أن يسبق التأكيد إنشاء الدفعة.", 422);
        return batch with { Status = "Posted", PostedAt = at };
    }

    public static ProductionBatchReversal Reverse(ProductionBatch batch, IReadOnlyList<ProductionBatchReversal> history,
        ReverseProductionBatch request, long availableMilli, Guid userId, DateTimeOffset at, string number)
    {
        if (batch.Status is not ("Posted" or "PartiallyReversed"))
            throw new RuleException("BATCH_NOT_REVERSIBLE", "Seul un lot validé ou partiellement corrigé peut être corrigé. / يمكن تصحيح الدفعة المؤكدة أو المصححة جزئيا فقط.", 409);
        Rules.Quantity(request.QuantityMilli);
        var reason = Rules.Text(request.Reason, "Motif", 240);
        // The quantity may not exceed what is left unreversed, that is ProducedMilli minus
        // ReversedMilli.
        if (request.BatchId != batch.Id || request.QuantityMilli > batch.ProducedMilli - batch.ReversedMilli)
            throw new RuleException("REVERSAL_EXCEEDS_BATCH", "La quantité dépasse le reste du lot à corriger. / الكمية تتجاوز الباقي من الدفعة للتصحيح.", 409);
        if (availableMilli < request.QuantityMilli)
            throw new RuleException("INSUFFICIENT_FINISHED_STOCK", "Le stock disponible du produit fini ne suffit pas pour cette correction. / المخزون المتوفر من المنتج النهائي لا يكفي لهذا التصحيح.", 409);
        // Every earlier reversal must belong to this batch, and together they must add up to the
        // batch's recorded ReversedMilli.
        if (history.Any(x => x.BatchId != batch.Id) || history.Sum(x => x.QuantityMilli) != batch.ReversedMilli)
            throw new RuleException("BATCH_REVERSAL_INTEGRITY", "L’historique des corrections ne correspond pas au lot. / سجل التصحيحات لا يطابق الدفعة.", 409);
        // A batch "B-7" with two earlier reversals expects "COR-B-7-003".
        var expectedNumber = $"COR-{batch.Number}-{history.Count + 1:D3}";
        if (number != expectedNumber)
            throw new RuleException("INVALID_NUMBER", "Le numéro de correction ne suit pas l’historique du lot. / رقم التصحيح لا يتبع سجل الدفعة.", 409);
        // checked makes an overflowing sum throw instead of wrapping.
        var cumulative = checked(batch.ReversedMilli + request.QuantityMilli);
        var components = new List<ProductionBatchLine>();
        foreach (var component in batch.Components)
        {
            var restored = history.SelectMany(x => x.Components).Where(x => x.ProductId == component.ProductId).Sum(x => x.QuantityMilli);
            // Each target is the cumulative share of the consumed quantity, truncated, and the
            // full amount on the last reversal. For a component of 1000 in a batch of 3000,
            // reversals of 1000 each give targets 333, 666 and 1000, so the deltas are 333, 333
            // and 334.
            var target = cumulative == batch.ProducedMilli ? component.QuantityMilli : (long)((decimal)component.QuantityMilli * cumulative / batch.ProducedMilli);
            var delta = target - restored;
            // A negative delta means earlier reversals restored more of this component than its
            // cumulative share allows.
            if (delta < 0)
                throw new RuleException("BATCH_REVERSAL_INTEGRITY", "Le cumul des composants restitués est incohérent. / مجموع المكونات المسترجعة غير متناسق.", 409);
            // Components whose delta is zero are left out of this reversal.
            if (delta > 0) components.Add(component with { QuantityMilli = delta });
        }
        if (at < batch.PostedAt)
            throw new RuleException("INVALID_DATE", "La correction ne peut précéder la validation du lot. / لا يمكن أن يسبق التصحيح تأكيد الدفعة.", 422);
        Rules.Text(number, "Numéro de correction", 100);
        // Each call creates a new random id, so calling it twice yields two distinct reversals.
        return new ProductionBatchReversal(Guid.NewGuid(), batch.Id, number, at, userId, request.QuantityMilli, reason, components);
    }
}
