using Evsaria.Core;

namespace Evsaria.Application;

// Helpers of Commerce.PartnerImportEdits EditCustomerOrderAsync.
public sealed partial class Commerce
{
    /// <summary>La commande ouverte (commandée ou partiellement livrée), verrouillée, à la version attendue.</summary>
    private static async Task<CustomerOrder> OpenOrderAsync(IUnitOfWork tx, Guid id, int expectedVersion, CancellationToken ct)
    {
        var order = await tx.CustomerOrderAsync(id, true, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        if (order.Version != expectedVersion)
            throw new RuleException("VERSION_CONFLICT", "La commande a changé. Rechargez-la. / تغيرت الطلبية. أعد تحميلها.", 409);
        if (order.Status is not ("Ordered" or "PartiallyDelivered"))
            throw new RuleException("ORDER_NOT_EDITABLE", "Commande clôturée ou entièrement livrée : elle ne peut plus être modifiée. / الطلبية مقفلة أو مسلمة بالكامل: لم يعد ممكنا تعديلها.", 409);
        return order;
    }

    /// <summary>
    /// The client (active) and the priced lines of a customer-order basket, as CreateOrderCoreAsync
    /// prices them. Without <paramref name="custom"/>, a line's own price and forced VAT code are
    /// not taken: every line is priced from the catalogue.
    /// </summary>
    private async Task<(Customer Customer, List<SaleLine> Lines)> BuildCustomerOrderLinesAsync(IUnitOfWork tx, NewCustomerOrder request, bool custom, CancellationToken ct)
    {
        Customer customer = await tx.CustomerAsync(request.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        ArchivingRules.RequireActive(customer);
        var basket = custom ? request.Lines : request.Lines.Select(l => l with { PriceMinor = null, TaxCode = null }).ToArray();
        Draft draft = Rules.Draft(new SaveDraft(request.Id, 0, customer.Name, basket, customer.Id), previous: null);
        var priced = await OrderPriceAsync(tx, draft, forUpdate: true, ct, IssueDate(request.Issue));
        return (customer, priced.Lines.ToList());
    }
}
