// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the kitchen send (built: SendRestaurantToKitchenAsync of .145, fits Core RestaurantOrder.Kitchen):113
    public Task<RestaurantOrder> SendRestaurantKitchenAsync(Scope scope, Guid commandId, RestaurantAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sales, commandId, "restaurant.kitchen.sent", request, async tx =>
        {
            // The shared "restaurant-orders" lock is taken before the per-order "draft:" lock;
            // SaveRestaurantOrderAsync takes them in the same order.
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync("restaurant-orders", ct);
            await tx.LockAsync("draft:" + request.Id, ct);
            var order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct) ??
                throw new RuleException("NOT_FOUND", "Commande introuvable.", 404);
            // Paid and Cancelled orders are refused with 409 before any version or replay check.
            if (order.Status == "Paid")
                throw new RuleException("RESTAURANT_ORDER_ALREADY_PAID", "Cette commande a déjà été encaissée. / تم تحصيل هذا الطلب مسبقا.", 409);
            if (order.Status == "Cancelled")
                throw new RuleException("RESTAURANT_ORDER_CANCELLED", "Cette commande est annulée. / هذا الطلب ملغى.", 409);
            // A line is open while its ordered quantity exceeds what is already invoiced, both in
            // thousandths.
            var openLines = order.Lines.Where(line => line.QuantityMilli > line.InvoicedMilli).ToArray();
            // This replays a retried send. The order is already Sent, and its version is one above
            // what the caller expected. The last kitchen command is this commandId and a hash is
            // stored. Example: the caller expected 4 and the first run stored 5, so 5 - 1 == 4
            // returns the stored hash without a new ticket.
            if (order.Status == "Sent" && request.ExpectedVersion == order.Version - 1 &&
                order.LastKitchenCommandId == commandId && order.KitchenDocHash is { } previousHash)
            {
                return (order, previousHash);
            }
            // The version check comes after the replay test, because a retry arrives with the
            // version it saw before the first run.
            RestaurantVersion(order, request.ExpectedVersion);
            // With no open lines there is nothing to print, so 422.
            if (openLines.Length == 0)
                throw new RuleException("RESTAURANT_QUANTITY_INVALID", "Merci d’indiquer au moins une quantité à envoyer. / أدخل كمية واحدة على الأقل.", 422);
            var sentAt = cok.GetUtcNow();
            // On the first send no kitchen time exists, so the order's creation time serves as the
            // earlier point.
            var previousKitchen = order.LastKitchenSentAt ?? order.CreatedAt;
            // The kitchen document is built from a copy holding only the open lines and the new
            // send time; the stored order keeps all its lines.
            var kitchen = await KitchenDocumentAsync(tx, order with
            {
                Lines = openLines,
                LastKitchenSentAt = sentAt
            }, previousKitchen, ct);
            // The next state records the kitchen revision, hash and commandId that the replay test
            // reads. It appends one open ticket to the existing list, and a null list counts as
            // empty.
            var next = order with
            {
                Version = order.Version + 1,
                UpdatedAt = sentAt,
                Status = "Sent",
                KitchenRevision = kitchen.Revision,
                LastKitchenSentAt = sentAt,
                KitchenDocHash = kitchen.DocHash,
                LastKitchenCommandId = commandId,
                OpenKitchenTickets = (order.OpenKitchenTickets ?? Array.Empty<OpenKitchenTicket>())
                    .Append(new OpenKitchenTicket(kitchen.DocHash, sentAt))
                    .ToArray()
            };
            // The store is given the version read at the start, so a concurrent change to the
            // order makes it fail.
            await RestaurantStoreAsync(tx, next, order.Version, ct);
            // The second value is the kitchen hash, not the order id as in the other operations.
            return (next, kitchen.DocHash);
        }, ct);

    // from second copy of the restaurant order save (built: ApplyRestaurantActionAsync of .144 via RestaurantOrderSave.SaveAsync of .143, reads Core SaveRestaurantOrder):50
    public Task<RestaurantOrder> SaveRestaurantOrderAsync(Scope scope, Guid commandId, SaveRestaurantOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sales, commandId, "restaurant.order.saved", request, async tx =>
        {
            // The same locks in the same order as the kitchen send, so saves and sends on one
            // order run one after another.
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync("restaurant-orders", ct);
            await tx.LockAsync("draft:" + request.Id, ct);
            var current = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.Id, false, ct);
            // The request is normalized against the current order, which is null for a new one.
            NormalizeRestaurantOrder(request, current);
            if (current is not null)
            {
                // An existing order must match the caller's version, and it cannot be saved while
                // a part is active.
                RestaurantVersion(current, request.ExpectedVersion);
                if (current.ActivePartId is { } activePartId)
                    throw RestaurantPartLocked();
            }
            // Only Draft or Deleted can be written here; Sent, Paid and Cancelled come from the
            // dedicated actions.
            if (request.Status is not ("Draft" or "Deleted")) throw new RuleException("RESTAURANT_STATUS_INVALID", "Utilisez les actions d’envoi cuisine ou d’annulation pour faire évoluer une commande.", 409);
            // A one-line Sell checkout keyed by the order id, with quantity 1 and the label, is
            // passed through Validate before the draft is touched.
            var sell = new Checkout(CheckoutMode.Sell, request.Id, [new CheckoutLine(request.Id, 1, request.Label)], 0);
            await Validate(tx, sell, ct);
            var draft = await tx.DraftAsync(request.Id, true, ct) ?? throw new RuleException("NOT_FOUND", "Commande introuvable.", 404);
            var deleted = request.Status == "Deleted";
            // Expected draft version is 0 for a new order, the order version when deleting, and
            // the recorded DraftVersion otherwise. Example: DraftVersion 3 requires draft.Version
            // 3, and both then move to 4.
            var expectedDraft = current is null ? 0 : deleted ? current.Version : current.DraftVersion;
            if (draft.Status != "Draft" || draft.Version != expectedDraft)
                throw new RuleException("RESTAURANT_ORDER_LOCKED", "Cette commande a changé depuis son ouverture. Rechargez avant d’enregistrer. / تغيّر هذا الطلب منذ فتحه. أعد تحميله قبل الحفظ.", 409);
            // A deleted order that already has a sale is refused; only unbilled orders can be
            // deleted.
            if (deleted && current?.SaleId is not null)
                throw new RuleException("RESTAURANT_SOLD_ONLY", "Cette commande est facturée : corrigez-la avec un avoir. / هذا الطلب مفوتر: عدله بإشعار دائن.", 409);
            // A new order starts from a blank record at version 1. DraftVersion is reset to 0 on
            // delete, or set to draft.Version + 1 to match the draft saved below.
            var next = (current ?? new RestaurantOrder()) with
            {
                Version = (current?.Version ?? 0) + 1,
                UpdatedAt = cok.GetUtcNow(),
                Status = request.Status,
                Number = request.Number,
                OrderType = request.OrderType,
                TableNumber = request.TableNumber,
                CustomerName = request.CustomerName,
                CustomerPhone = request.CustomerPhone,
                DeliveryFeeMinor = request.DeliveryFeeMinor,
                ExpectedAt = request.ExpectedAt,
                Notes = request.Notes,
                Lines = request.Lines,
                DraftVersion = deleted ? 0 : draft.Version + 1
            };
            // The draft is bumped and cleared. The customer is detached, payments are emptied and
            // notes are blanked, and its status mirrors the deletion.
            await tx.SaveDraftAsync(draft with
            {
                Version = draft.Version + 1,
                Status = deleted ? "Deleted" : "Draft",
                CustomerId = null,
                CustomerName = "Hors compte",
                Payments = Array.Empty<PaymentIntent>(),
                Notes = ""
            }, ct);
            // A new order is stored with expected version -1, distinct from any existing order's
            // version.
            await RestaurantStoreAsync(tx, next, current?.Version ?? -1, ct);
            return (next, next.Id);
        }, ct);
}
