/*
 * Records three kinds of change to stored trade documents, each inside the caller's unit of work:
 * sending a restaurant order's unsent dish quantities to the kitchen, moving a special parts order
 * through its statuses, and working out how much of a restaurant line a partial invoice takes.
 * Each change first checks the stored version, then saves with the version raised by one, so a
 * stale request is rejected. Cash movements for parts orders go through CashMoveAsync in the same
 * transaction as the status change.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ── Restaurant order → kitchen ───────────────────────────────────────────

    /// <summary>Sends every dish quantity not yet transmitted as one kitchen batch and marks the lines as sent.</summary>
    private async Task<(RestaurantOrder Order, Guid Id)> SendRestaurantToKitchenAsync(IUnitOfWork tx, Scope scope, Guid orderId, int expectedVersion, Guid commandId, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        // Both locks are taken before the order is read, so two concurrent sends are serialized
        // and cannot both build a batch from the same unsent quantities.
        await tx.LockAsync("restaurant-orders", ct);
        await tx.LockAsync("draft:" + orderId.ToString(), ct);

        var current = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, orderId, false, ct)
            ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلب غير موجود.", 404);
        RestaurantVersion(current, expectedVersion);

        // Only the unsent remainder of each line goes out; for example QuantityMilli 3000 with
        // SentMilli 1000 gives a kitchen line of 2000, and a line with nothing left is skipped.
        var toSend = current.Lines
            .Where(l => l.QuantityMilli > l.SentMilli)
            .Select(l => new RestaurantKitchenLine(l.Id, l.Name, l.Unit, l.QuantityMilli - l.SentMilli, l.Note))
            .ToList();
        if (toSend.Count == 0)
            throw new RuleException("RESTAURANT_NOTHING_TO_SEND", "Toutes les lignes sont déjà transmises. / كل الأسطر مرسلة بالفعل.", 409);

        var now = _time.GetUtcNow();
        // Every line's SentMilli is set to its QuantityMilli, so an immediate second send finds
        // nothing and fails with 409. The new batch is tagged with the command id, and the store
        // receives the old version for its check.
        var order = current with
        {
            Version = current.Version + 1,
            UpdatedAt = now,
            Lines = current.Lines.Select(l => l with { SentMilli = l.QuantityMilli }).ToList(),
            Kitchen = [.. current.Kitchen, new RestaurantKitchenBatch(commandId, now, scope.UserId, toSend)],
        };
        await RestaurantStoreAsync(tx, order, current.Version, ct);
        return (order, order.Id);
    }

    // ── Special parts order (commande pièce) ─────────────────────────────────

    /// <summary>Moves a special parts order one step: received, customer notified, picked up, cancelled or deleted.</summary>
    private async Task<(PcSpecial Order, Guid Id)> ApplyPcSpecialActionAsync(IUnitOfWork tx, Scope scope, PcSpecialAction request, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        var today = Today();

        var order = await DocAsync<PcSpecial>(tx, PcSpe, request.Id, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
        // The version is compared directly here, so a request built from an older copy fails with
        // 409 before any action runs.
        if (order.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Cette commande a été modifiée entre-temps. Rechargez la page. / عدلت هذه الطلبية في الأثناء. أعد تحميل الصفحة.", 409);

        PcSpecial updated;
        switch (request.Action)
        {
            case "received":
                if (order.Status != "commandee")
                    throw new RuleException("STATE", "Commande déjà reçue. / الطلبية مستلمة مسبقا.", 409);
                updated = order with { Status = "recue", Received = today };
                break;

            case "notify":
                if (order.Status is not ("recue" or "prevenu"))
                    throw new RuleException("STATE", "Pièce pas encore reçue. / القطعة لم تستلم بعد.", 409);
                // The first notify moves "recue" to "prevenu"; each later notify keeps the status,
                // adds one reminder and refreshes the Notified date.
                updated = order.Status == "recue"
                    ? order with { Status = "prevenu", Notified = today }
                    : order with { Reminders = order.Reminders + 1, Notified = today };
                break;

            case "pickup":
                if (order.Status is not ("recue" or "prevenu"))
                    throw new RuleException("STATE", "Pièce pas encore reçue. / القطعة لم تستلم بعد.", 409);
                // A missing payment mode is looked up as an empty string, so a null Pay is
                // rejected unless the allowed set contains an empty entry.
                if (!PcRules.Pays.Contains(request.Pay ?? ""))
                    throw new RuleException("INVALID_PAY", "Mode de paiement inconnu. / طريقة دفع غير معروفة.", 422);
                updated = order with { Status = "retiree", Done = today, Pay = request.Pay };
                // Only a cash pickup records a cash movement, for the balance still owed; for
                // example a price of 12000 with a 3000 deposit records 9000.
                if (request.Pay == "esp")
                    await CashMoveAsync(tx, scope, "Deposit", order.PriceMinor - order.DepositMinor, $"Solde {order.Number} — {order.Client}", ct);
                break;

            case "cancel":
                if (order.Status is "retiree" or "annulee")
                    throw new RuleException("STATE", "Commande clôturée. / الطلبية مقفلة.", 409);
                if (request.DepositFate is not ("keep" or "back"))
                    throw new RuleException("INVALID_FATE", "Acompte conservé ou remboursé ? / هل يحتفظ بالتسبيق أم يسترجع؟", 422);
                updated = order with { Status = "annulee", DepositFate = request.DepositFate };
                // The deposit is paid back in cash only when it is refunded and was originally
                // paid in cash.
                if (request.DepositFate == "back" && order.PayDeposit == "esp")
                    await CashMoveAsync(tx, scope, "Withdrawal", order.DepositMinor, $"Remboursement acompte {order.Number}", ct);
                break;

            case "delete":
                // Delete runs without a status check and returns the order as it was loaded,
                // without raising its version.
                await tx.DeleteTradeDocAsync(PcSpe, order.Id, order.Version, ct);
                return (order, order.Id);

            default:
                throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
        }

        // The version is raised only here, once for every non-delete action.
        updated = updated with { Version = order.Version + 1 };
        await SaveDocAsync(tx, PcSpe, updated.Id, updated.Version, updated, order.Version, ct);
        return (updated, updated.Id);
    }

    // ── Restaurant parts (partial invoicing) ─────────────────────────────────

    /// <summary>Adds the quantity a part takes from the line to what the line has already invoiced.</summary>
    private static RestaurantLine WithInvoicedPart(RestaurantLine line, RestaurantPart part) =>
        line with
        {
            InvoicedMilli = checked(line.InvoicedMilli + (part.Lines.FirstOrDefault(q => q.LineId == line.Id)?.QuantityMilli ?? 0L)),
        };

    private static bool IsInPart(PrepareRestaurantPart request, RestaurantLine line) =>
        request.Lines.Any(q => q.LineId == line.Id);

    /// <summary>
    /// Single throws when the line appears in the request zero times or more than once.
    /// </summary>
    private static RestaurantPartQuantity PartQuantityOf(PrepareRestaurantPart request, RestaurantLine line) =>
        request.Lines.Single(q => q.LineId == line.Id);

    private static bool IsQuantityOf(RestaurantPartQuantity quantity, RestaurantLine original) =>
        quantity.LineId == original.Id;

    /// <summary>The share of a value that falls to the quantity taken after what earlier parts already took.</summary>
    private static long PortionOfPart(long value, long before, long quantity, RestaurantLine original) =>
        Portion(value, before + quantity, original.QuantityMilli) - Portion(value, before, original.QuantityMilli);
}
