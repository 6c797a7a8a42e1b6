/*
 * Validates a multi-sale customer payment request before it is applied and returns its total in
 * minor units. Checks run in order, so the first failing rule decides which error is raised; the
 * rules written here raise RuleExceptions with status 422.
 */
namespace Evsaria.Core;
public static class CustomerPaymentBatchRules
{
    public static long Validate(ReceiveCustomerPaymentBatch request)
    {
        if (request.CustomerId == Guid.Empty) throw new RuleException("INVALID_ID", "Client requis. / الزبون مطلوب.", 422);
        if (request.Method is not ("Cash" or "Transfer" or "Cheque")) throw new RuleException("INVALID_METHOD", "Mode de règlement inconnu. / طريقة التسديد غير معروفة.", 422);
        if (request.Allocations is not { Count: >= 1 and <= 100 }) throw new RuleException("INVALID_REQUEST", "Répartissez le versement sur 1 à 100 ventes. / وزع الدفعة على 1 إلى 100 عملية بيع.", 422);
        // A repeated SaleId lowers the Distinct count: two allocations for one sale give 1 against
        // Count 2 and are rejected, as are empty sale ids and zero or negative amounts.
        if (request.Allocations.Any(x => x.SaleId == Guid.Empty || x.AmountMinor <= 0) || request.Allocations.Select(x => x.SaleId).Distinct().Count() != request.Allocations.Count)
            throw new RuleException("INVALID_REQUEST", "Chaque vente doit apparaître une fois avec un montant positif. / يجب أن تظهر كل عملية بيع مرة واحدة بمبلغ موجب.", 422);
        long total = 0;
        try
        {
            foreach (var allocation in request.Allocations)
            {
                Rules.Money(allocation.AmountMinor);
                // checked turns a sum past long.MaxValue into an OverflowException, reported below
                // as INVALID_MONEY instead of wrapping to a negative total.
                total = checked(total + allocation.AmountMinor);
            }
        }
        catch (OverflowException)
        {
            throw new RuleException("INVALID_MONEY", "Montant total hors limites. / المبلغ الإجمالي خارج الحدود.", 422);
        }
        foreach (var allocation in request.Allocations)
            if (allocation.ExpectedDueMinor is { } expectedDue) Rules.Money(expectedDue);
        if (request.ExpectedStampDutyMinor is { } expectedStampDuty) Rules.Money(expectedStampDuty);
        // Each part passing Rules.Money does not bound their sum, so the total is checked on its
        // own.
        Rules.Money(total);
        return total;
    }
}
