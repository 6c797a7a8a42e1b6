/*
 * Splits a refund across Cash, Transfer and Cheque by each method's positive payments minus its
 * reversals, floored at zero. Cash absorbs any gap to the refund, and if the parts still miss it,
 * the whole refund goes to Cash.
 */
namespace Evsaria.Core;

public static class RefundRules
{
    public static readonly string[] Methods = { "Cash", "Transfer", "Cheque" };

    public static IReadOnlyList<RefundPart> Split(
        IReadOnlyList<Payment> payments, IReadOnlyList<CustomerPaymentReversal> reversals,
        long refundMinor)
    {
        var by = Methods.ToDictionary(m => m, _ => 0L);
        foreach (var p in payments)
            if (by.ContainsKey(p.Kind) && p.AmountMinor > 0) by[p.Kind] += p.AmountMinor;
        foreach (var r in reversals)
            if (by.ContainsKey(r.Method)) by[r.Method] -= r.AmountMinor;
        foreach (var m in Methods) if (by[m] < 0) by[m] = 0;
        var diff = refundMinor - by.Values.Sum();
        if (diff != 0) by["Cash"] = Math.Max(0, by["Cash"] + diff);

        var parts = Methods.Where(m => by[m] > 0).Select(m => new RefundPart(m, by[m])).ToArray();
        // Example: transfer nets 5000 and the refund is 3000, so Cash stays 0 and the fallback
        // returns Cash 3000.
        return parts.Sum(x => x.AmountMinor) == refundMinor
            ? parts
            : [new RefundPart("Cash", refundMinor)];
    }
}
