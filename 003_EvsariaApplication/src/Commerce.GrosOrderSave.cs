/*
 * Creates or edits a wholesale customer order and its logistics record inside one transaction. It
 * locks on the request id and checks that the caller's expected logistics version matches the
 * stored one. It then validates the payment mode, customer and credit. A new order gets version-1
 * logistics; an existing one has its date, payment and note updated, and its lines are repriced
 * only when they differ and preparation has not started. Logistics are saved against the previous
 * version (0 when new), and the row and order id are returned.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    async Task<(GrosOrderRow Row, Guid OrderId)> SaveGrosOrderInTxAsync(
        IUnitOfWork tx, UserScope scope, SaveGrosOrder request, CancellationToken ct)
    {
        CustomerOrder order;
        await RequireLogisticsAsync(tx, ct);
        // Only "cod" and "cred" pass; any other value, null included, is rejected with 422.
        if (request.Pay is not ("cod" or "cred"))
            throw new RuleException("INVALID_PAY",
                "Règlement : comptant à la livraison ou à crédit. / التسديد: نقدا عند التسليم أو بالدين.", 422);
        // A blank or whitespace note is stored as null; otherwise it goes through Rules.Text with
        // a 240 limit.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null
            : Rules.Text(request.Note, "Consignes", 240);
        var today = Today();
        // The lock is taken before logistics are read, so the version check below compares against
        // the row read under the lock.
        await tx.LockAsync("gros-order:" + request.Id, ct);
        var current = await tx.OrderLogisticsAsync(request.Id, true, ct);
        // Missing logistics count as version 0, so a request expecting 0 creates the order, while
        // a stored version of 3 requires 3.
        if ((current?.Version ?? 0) != request.ExpectedLogisticsVersion)
            throw new RuleException("VERSION_CONFLICT",
                "La commande a changé entre-temps. Rechargez la page. / تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
        var customer = await tx.CustomerAsync(request.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        if (WalkInRules.Is(customer)) throw WalkInRules.DeliveryRefused();
        // Credit is refused only when wholesale is ready and a limit record exists with LimitMinor
        // 0; a missing record yields null, not 0, and passes.
        if (request.Pay == "cred" && await tx.WholesaleReadyAsync(ct)
            && (await tx.CreditLimitAsync(customer.Id, ct))?.LimitMinor == 0)
            throw new RuleException("NO_CREDIT_LIMIT",
                "Ce client paie au comptant (plafond 0) : choisissez « Comptant à la livraison », ou donnez-lui un plafond dans sa fiche. / هذا الزبون يدفع نقدا (السقف 0): اختر « نقدا عند التسليم »، أو حدد له سقفا في بطاقته.", 409);

        OrderLogistics next;
        if (current is null)
        {
            // The past-date check applies only on creation; edits may keep an earlier date.
            if (request.DeliveryDate < today)
                throw new RuleException("INVALID_DATE",
                    "Date de livraison passée impossible. / لا يمكن إدخال تاريخ تسليم ماض.", 422);
            order = await CreateOrderCoreAsync(tx, scope,
                new NewCustomerOrder(request.Id, request.CustomerId, request.Lines, null, null, null, null), ct, null);
            next = new OrderLogistics(order.Id, 1, request.DeliveryDate, request.Pay, "todo", null,
                FreshPicks(order), null, "wait", 0, null, note, null, null);
        }
        else
        {
            // Only orders still waiting for delivery can be saved again.
            if (current.Delivery != "wait")
                throw new RuleException("ORDER_CLOSED",
                    "Cette commande est déjà livrée ou annulée. / هذه الطلبية سلمت أو ألغيت مسبقا.", 409);
            order = await tx.CustomerOrderAsync(current.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND",
                    "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            if (order.CustomerId != request.CustomerId)
                throw new RuleException("ORDER_CUSTOMER",
                    "Le client d’une commande ne change pas : annulez-la et créez-en une autre. / زبون الطلبية لا يتغير: ألغها وأنشئ طلبية أخرى.", 409);
            // While the order is on a tour its date is fixed, but payment and note may still
            // change.
            if (current.TourId.HasValue && request.DeliveryDate != current.DeliveryDate)
                throw new RuleException("ORDER_ON_TOUR",
                    "Commande déjà dans une tournée : retirez-la de la tournée pour changer sa date. / الطلبية موجودة في جولة توزيع: أخرجها من الجولة لتغيير تاريخها.", 409);
            next = current with
            {
                Version = current.Version + 1,
                DeliveryDate = request.DeliveryDate,
                Pay = request.Pay,
                Note = note
            };
            // The lines count as unchanged when the counts are equal and every requested line
            // matches some order line by product and milli quantity, whatever the order of the
            // lines.
            var sameLines = request.Lines.Count == order.Lines.Count
                && request.Lines.All(l => order.Lines.Any(x => x.ProductId == l.ProductId && x.QuantityMilli == l.QuantityMilli));
            if (!sameLines)
            {
                // Lines are repriced only before preparation and while the order status is
                // "Ordered".
                if (current.Prep != "todo" || order.Status != "Ordered")
                    throw new RuleException("ORDER_NOT_EDITABLE",
                        "La préparation a commencé : seuls la date, le règlement et les consignes se modifient. / بدأ التحضير: يعدل فقط التاريخ والتسديد والتعليمات.", 409);
                var draft = Rules.Draft(new SaveDraft(order.Id, 0, customer.Name, request.Lines,
                    customer.Id, 0, 0, null, 0, null), null, null);
                DiscountRules.AuthorizePrice(scope, draft.Lines);
                var products = new Dictionary<Guid, Product>();
                // Products are loaded in sorted id order; an unknown id aborts the save with 404.
                foreach (var id in draft.Lines.Select(l => l.ProductId).Order())
                    products[id] = await tx.ProductAsync(id, true, ct)
                        ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                var registered = NoReg;
                // Product data is adjusted for the order's pricing mode, then for the customer's
                // fiscal context at the current UTC time.
                products = DocProductsFor(order.PricingMode, products);
                var fiscal = await FiscalContextAsync(tx, clock.GetUtcNow(), customer.Id, ct);
                products = ApplyFiscal(products, fiscal, customer.Id);
                var priced = draft with { Lines = await DocumentLinesAsync(tx, draft.Lines, products, registered, ct) };
                var (lines, totals) = Rules.Price(priced, products, 0, 0, false, registered,
                    PosPricing.Included(order.PricingMode), true, fiscal);
                RequireNoVat(fiscal, lines);
                await CheckCeilingsAsync(tx, lines, ct);
                var updated = order with
                {
                    Lines = lines,
                    Totals = new QuoteTotals(totals.NetMinor, totals.TaxMinor, totals.TotalMinor, totals.Rates),
                    Version = order.Version + 1
                };
                // The previous order version is passed as the expected version, and the stored
                // version becomes one higher.
                await tx.UpdateCustomerOrderAsync(updated, order.Version, ct);
                order = updated;
                // Picks are rebuilt from the repriced lines, so earlier picks are dropped.
                next = next with { Picks = FreshPicks(order) };
            }
        }
        // The previous logistics version, or 0 for a new order, is passed as the expected version.
        await tx.SaveOrderLogisticsAsync(next, current?.Version ?? 0, ct);
        return (new GrosOrderRow(order, next, customer.Details?.City, null), order.Id);
    }
}
