/*
 * Creates or updates an open restaurant order, for a table or takeaway, inside a unit of work the
 * caller supplies. It checks the request shape, then takes the shared order lock and the per-order
 * lock, and compares the stored order's version with the caller's. It rejects orders that have
 * parts and reserves a table when one is needed. Lines already sent to the kitchen are protected.
 * It then saves the basket draft and rebuilds the lines from current product data before storing
 * the next version.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<(RestaurantOrder Order, Guid CommandId)> ApplyRestaurantActionAsync(IUnitOfWork tx, SaveRestaurantOrder request, Scope scope, CancellationToken ct = default)
    {
        if (request.Id == Guid.Empty || request.Mode is not ("table" or "takeaway") || request.Covers is < 1 or > 100 || request.Lines is null || request.Lines.Count is < 1 or > 100)
            throw new RuleException("INVALID_REQUEST", "Choisissez une table ou À emporter et ajoutez au moins un article. / اختر طاولة أو سفري وأضف مادة واحدة على الأقل.", 422);
        await RequireTradeDocsAsync(tx, ct);
        // Every save takes the shared order lock before the per-order lock, so all callers take
        // the two locks in the same order.
        await tx.LockAsync("restaurant-orders", ct);

        await tx.LockAsync($"draft:{request.Id}", ct);
        // The stored order is null for a new order, and the later null-conditional reads depend on
        // that.
        var stored = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct);
        RestaurantVersion(stored, request.ExpectedVersion);
        if (stored?.ActivePartId is not null || stored?.Parts?.Count > 0) throw RestaurantPartLocked();

        var draft = await tx.DraftAsync(request.Id, true, ct);
        // A draft with this id but no stored order means the basket id is already used elsewhere,
        // so it cannot become an order.
        if (stored is null && draft is not null) throw new RuleException("RESTAURANT_DRAFT_IN_USE", "Ce panier est déjà utilisé. / هذه السلة مستعملة بالفعل.", 409);
        if (stored is not null && (stored.Mode != request.Mode || stored.TableId != request.TableId))
            throw new RuleException("RESTAURANT_TABLE_LOCKED", "La table et le mode de cette commande sont conservés. / يحتفظ بطاولة هذا الطلب ونوعه.", 409);
        string tableLabel;
        if (request.Mode == "table")
        {
            // The table plan is locked so that table lookup and the busy check use a plan that
            // stays fixed until the order is saved; this order's id is passed to the busy check.
            await tx.LockAsync("td:rs.plan", ct);
            var table = (await RestaurantTablesInTxAsync(tx, ct)).FirstOrDefault(t => t.Id == request.TableId)
                ?? throw new RuleException("RESTAURANT_TABLE_MISSING", "Choisissez une table du plan de salle. / اختر طاولة من مخطط القاعة.", 409);
            if (await tx.RestaurantTableBusyAsync(table.Id, request.Id, ct)) throw new RuleException("RESTAURANT_TABLE_BUSY", "Cette table a déjà une commande ouverte. / لهذه الطاولة طلب مفتوح بالفعل.", 409);
            tableLabel = table.Label;
        }
        else
        {
            if (request.TableId is not null) throw new RuleException("INVALID_REQUEST", "À emporter : aucune table. / سفري: بدون طاولة.", 422);
            tableLabel = "À emporter / سفري";
        }

        if (request.Lines.Any(l => l is null || l.Id == Guid.Empty || l.ProductId == Guid.Empty || l.QuantityMilli < 1 || l.QuantityMilli > 1_000_000_000 || (l.Note?.Length ?? 0) > 240) || request.Lines.Select(l => l.Id).Distinct().Count() != request.Lines.Count)
            throw new RuleException("INVALID_LINES", "Articles, quantités ou notes invalides. / مواد أو كميات أو ملاحظات غير صحيحة.", 422);
        // A line with SentMilli above zero must keep its id, product and trimmed note, and cannot
        // drop below the sent quantity. With 2000 sent, 3000 passes and 1500 is rejected.
        foreach (var old in stored?.Lines.Where(l => l.SentMilli > 0) ?? [])
        {
            var replacement = request.Lines.FirstOrDefault(l => l.Id == old.Id);
            if (replacement is null || replacement.ProductId != old.ProductId || replacement.QuantityMilli < old.SentMilli || (replacement.Note ?? "").Trim() != old.Note)
                throw new RuleException("RESTAURANT_KITCHEN_LOCKED", "Une ligne déjà transmise en cuisine se conserve. Ajoutez une nouvelle ligne ou annulez la commande avec un motif. / يحتفظ بالسطر المرسل للمطبخ. أضف سطرا جديدا أو ألغ الطلب مع سبب.", 409);
        }

        draft = await SaveDraftInTxAsync(tx, scope, new SaveDraft(request.Id, draft?.Version ?? 0, null, request.Lines.Select(l => new BasketLine(l.ProductId,
            l.QuantityMilli, l.ProductVersion, null, 0, null, 0, null, null, null)).ToList(), request.CustomerId, 0, 0, null, request.PricingVersion, null), ct, true);
        var lines = new List<RestaurantLine>();
        foreach (var input in request.Lines)
        {
            var product = await tx.ProductAsync(input.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // SentMilli is carried over by line id, so new lines start at zero.
            lines.Add(new RestaurantLine(input.Id, product.Id, product.Version, product.Name, product.Unit, input.QuantityMilli,
                stored?.Lines.FirstOrDefault(l => l.Id == input.Id)?.SentMilli ?? 0, (input.Note ?? "").Trim(), 0));
        }

        var now = _clock.GetUtcNow();
        // The version goes up by one, while the opening time, opening user and kitchen record are
        // kept from the stored order.
        var refreshed = new RestaurantOrder(request.Id, (stored?.Version ?? 0) + 1, "Open", request.Mode, request.TableId, tableLabel, request.Covers, lines, draft.Version,
            stored?.OpenedAt ?? now, now, stored?.UserId ?? scope.UserId, stored?.Kitchen ?? [], request.CustomerId, null, null, null, null, null, null);
        // The previous version, or 0 for a new order, is passed as the expected version for the
        // store.
        await RestaurantStoreAsync(tx, refreshed, stored?.Version ?? 0, ct);
        return (refreshed, refreshed.Id);
    }
}
