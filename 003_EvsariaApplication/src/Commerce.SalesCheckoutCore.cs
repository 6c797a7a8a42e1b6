/*
 * Validates a sales request, creates its customer order, completes it as an order or invoice, and
 * records any cheque or transfer payment. A second method builds a read-only view of a customer
 * delivery. Checkout does every read and write through the unit of work its caller passes in. Its
 * steps run in a fixed order: all request checks come before the order is created, and the payment
 * and credit checks need the invoice that completion returns.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<SalesDocumentResult> CheckoutCoreAsync(IUnitOfWork tx, Scope scope, NewSalesDocument request,
        Guid? containerSource, bool checkCredit, CancellationToken ct)
    {
        string kind = SalesDocumentRules.Kind(request.Kind);
        Rules.Money(request.ReceivedMinor);
        // && binds tighter than ||, so serials are refused for orders, for invoices not delivered
        // now, and whenever a container source is given.
        if (request.Serials is { Count: > 0 } && (kind == "Order" || (kind == "Invoice" && !request.Deliver || containerSource is not null)))
            throw DeliverySerialPath();
        if (request.ContainerPreferences is { Count: > 0 } &&
            (containerSource is not null || kind == "Order" || (kind == "Invoice" && !request.Deliver)))
            throw ContainerRules.PreferenceInvalid();
        if (kind != "Invoice" && request.ReceivedMinor != 0) throw new RuleException("INVALID_MONEY", "Une somme reçue ne s’enregistre qu’avec une facture. / المبلغ المقبوض لا يسجل إلا مع فاتورة.", 422);
        string method = request.PaymentMethod ?? "Cash";
        if (method is not ("Cash" or "Cheque" or "Transfer"))
            throw new RuleException("INVALID_METHOD", "Mode de règlement inconnu. / طريقة التسديد غير معروفة.", 422);
        string? modePrevu = PaymentModes.Check(request.PaymentMode);
        // The planned mode is cross-checked only when money is received now: a planned Cash mode
        // needs a cash receipt, and a cash receipt needs a planned mode of Cash or Mixed.
        if (request.ReceivedMinor > 0 && modePrevu is not null)
        {
            if (modePrevu == "Cash" && method != "Cash")
                throw new RuleException("PAYMENT_MODE",
                    $"Mode prévu « Espèces » mais règlement reçu par {PaymentModes.Label(method).Fr.ToLowerInvariant()} : choisissez le mode prévu correspondant (ou « Mixte »). / طريقة « نقدا » مع تسديد بطريقة أخرى: اختر الطريقة المناسبة.", 409);
            if (modePrevu != "Cash" && modePrevu != "Mixed" && method == "Cash")
                throw new RuleException("PAYMENT_MODE",
                    $"Règlement reçu en espèces mais mode prévu « {PaymentModes.Label(modePrevu).Fr} » : choisissez « Espèces » ou « Mixte ». / تسديد نقدي مع طريقة مقررة أخرى: اختر « نقدا » أو « مختلط ».", 409);
        }
        // With no planned mode, a cheque or transfer received now becomes the mode, while cash or
        // no receipt leaves it null; for example, 5000 received by Cheque gives Cheque.
        string? paymentMode = modePrevu ?? (request.ReceivedMinor > 0
            ? method switch { "Cheque" => "Cheque", "Transfer" => "Transfer", _ => null } : null);
        bool walkIn = await WalkInAsync(tx, request.CustomerId, ct);
        if (walkIn && kind != "Invoice") throw WalkInRules.DeliveryRefused();
        // A walk-in paying by cheque or transfer gets that method as its mode even when nothing is
        // received.
        if (walkIn && method != "Cash" && paymentMode is null) paymentMode = method;
        // Only an Order keeps the requested issue number; for other kinds the number is cleared
        // and the rest of Issue is kept.
        CustomerOrder order = await CreateOrderCoreAsync(tx, scope, new NewCustomerOrder(
            request.Id, request.CustomerId, request.Lines, paymentMode, request.WalkInName, request.WalkInPhone,
            request.Issue is { } issue ? issue with { Number = kind == "Order" ? request.Issue.Number : null } : null), ct);
        // Only a cash receipt is passed to completion; a cheque or transfer amount is recorded
        // below as a Payment once the invoice exists.
        SalesDocumentResult result = await CompleteSalesDocumentAsync(tx, scope, kind, order, null, request.Deliver, request.Reference,
            request.Issue, containerSource, request.ContainerPreferences, request.Serials,
            method == "Cash" ? request.ReceivedMinor : 0L, null, ct);
        // Without an invoice there is nothing to settle or credit-check.
        if (result.InvoiceId is not { } invoiceId) return result;
        Sale sale = await tx.SaleAsync(invoiceId, true, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        // For walk-ins the settlement is zero, so no cheque or transfer Payment is added for them
        // here.
        long settlement = walkIn ? 0L : request.ReceivedMinor;
        if (method != "Cash" && settlement > 0)
        {
            // For example, a 12000 cheque against a 10000 total is refused, while exactly 10000
            // passes.
            if (settlement > sale.Totals.TotalMinor)
                throw new RuleException("OVERPAYMENT", "Un chèque ou un virement ne peut pas dépasser le montant de la facture. / لا يمكن أن يتجاوز الصك أو التحويل مبلغ الفاتورة.", 409);
            await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, settlement, method, Clock.GetUtcNow()), ct);
        }
        if (checkCredit) await RequireCreditLimitAsync(tx, scope, request.CustomerId, sale, request.OverrideCreditLimit, ct);
        return result;
    }

    public async Task<CustomerDeliveryView> CustomerDeliveryViewAsync(Guid id, Scope scope, CancellationToken ct)
    {
        scope.Demand(Permission.BusinessDirectoryRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        CustomerDelivery delivery = await tx.CustomerDeliveryAsync(id, ct)
            ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        SalesCancellation? cancellation = await tx.SalesCancellationAsync("Delivery", delivery.Id, ct);
        if (cancellation is not null)
        {
            IReadOnlyDictionary<Guid, string> users = await BoUsersAsync(tx, ct);
            // If the canceller is not among the users BoUsersAsync returns, the name comes from
            // SvWho.
            cancellation = cancellation with { CancelledByName = users.GetValueOrDefault(cancellation.CancelledBy) ?? SvWho(cancellation.CancelledBy) };
        }
        IReadOnlyList<CustomerReturn> returns = await tx.CustomerReturnsAsync(delivery.Id, ct);
        IReadOnlyList<CustomerReturnReversal> reversals = await tx.CustomerReturnReversalsAsync(delivery.Id, ct);
        // Counts only the returns that CustomerReturnReversalRules.Active still treats as active
        // after reversals.
        int eligibleReturns = CustomerReturnReversalRules.Active(delivery, returns, reversals).Count;
        CustomerDelivery sourceDelivery = delivery;
        SalesCancellation? sourceCancellation = cancellation;
        // The && chain short-circuits, so CancelledIdentifiedInvoicesAsync runs only for an
        // uncancelled delivery with no active returns.
        return new CustomerDeliveryView(
            sourceDelivery,
            sourceCancellation,
            InvoiceNumber: await tx.DeliveryInvoiceNumberAsync(delivery.Id, delivery.OrderId, ct),
            eligibleReturns,
            CanCancelIdentified: cancellation is null && eligibleReturns == 0
                && await CancelledIdentifiedInvoicesAsync(tx, delivery, ct));
    }
}
