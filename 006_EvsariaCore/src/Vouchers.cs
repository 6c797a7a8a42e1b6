namespace Evsaria.Core;

// Bon d'achat : jeton de remboursement client au nom d'UN client, numéroté comme un avoir (customer_credit).
// Jamais de référence produit, jamais de stock.
public sealed record VoucherUse(VoucherView Voucher, long AmountMinor, long LeftMinor);

/// <summary>
/// Voucher rules: balances are derived, never stored; a voucher's balance is its share of the
/// ticket's still-refundable amount.
/// </summary>
public static class VoucherRules
{
    public const string Method = "Voucher";
    static string Da(long m) => (m / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    public static string Normalize(string number)
    {
        var t = Rules.Normalize(number).Replace(" ", "");
        if (t.Length is < 3 or > 40 || t.Any(char.IsControl))
            throw new RuleException("VOUCHER_NUMBER",
                "Numéro de bon d’achat invalide : tapez ou scannez le numéro imprimé sur le bon (ex. AC-…). / رقم قسيمة الشراء غير صالح: اكتب أو امسح الرقم المطبوع على القسيمة.", 422);
        return t;
    }

    // Répartition dérivée : les plus récents en premier ; les remboursements par bon (voucher_no → numéro de
    // bon) amputent le solde du bon concerné.
    public static IReadOnlyDictionary<Guid, long> Balances(IReadOnlyList<CustomerCredit> activeCredits,
                                                           long refundableMinor,
                                                           IReadOnlyList<CustomerRefund>? refunds = null)
    {
        var used = (refunds ?? []).Where(r => r.Method == Method && r.VoucherNumber != null)
            .GroupBy(r => r.VoucherNumber!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.AmountMinor), StringComparer.OrdinalIgnoreCase);
        var by = new Dictionary<Guid, long>();
        // A negative refundable amount counts as zero, so every active voucher then gets 0.
        var left = Math.Max(0, refundableMinor);
        // The ordinal number ordering breaks ties on equal timestamps so that the split is
        // repeatable.
        foreach (var c in activeCredits.OrderByDescending(c => c.At).ThenByDescending(c => c.Number, StringComparer.Ordinal))
        {
            // Voucher refunds are matched by number case-insensitively and subtract from that
            // voucher's total, floored at zero.
            var balance = Math.Max(0, c.TotalMinor - used.GetValueOrDefault(c.Number));
            // Newest vouchers absorb the refundable amount first. For example, 300 refundable over
            // vouchers of 200 (newer) and 150 gives 200 and 100.
            var use = Math.Min(left, balance);
            by[c.Id] = use; left -= use;
        }
        return by;
    }

    // Cash remboursable du ticket : cash net (après annulations PaymentReversal) + parts espèces/virement/chèque
    // des réaffectations - remboursements hors bon. Null = ni paiement par bon ni réaffectation sur le ticket.
    public static long? CashRefundable(IReadOnlyList<Payment> payments, IReadOnlyList<CustomerRefund> refunds)
    {
        // With no voucher or reassignment payment on the ticket there is nothing to bound, so the
        // result is null rather than 0.
        if (!payments.Any(p => p.Kind is Method or "CreditTransfer")) return null;
        // Reassignments count only their cash, transfer and cheque parts, signed like the
        // reassignment itself; checked makes an overflowing sum throw instead of wrapping.
        var cash = checked(payments.Where(p => p.Kind is "Cash" or "Transfer" or "Cheque" or "PaymentReversal").Sum(p => p.AmountMinor)
                   + payments.Where(p => p.Kind == "CreditTransfer").Sum(p => Math.Sign(p.AmountMinor) * (p.SettlementParts ?? []).Where(x => x.Kind is "Cash" or "Transfer" or "Cheque").Sum(x => x.AmountMinor)));
        // Remboursement par bon d'achat : ampute le bon choisi, pas le cash du tiroir du ticket : l'exclure ici
        // évite qu'un remboursement espèces légitime du reste du ticket soit refusé.
        var refunded = refunds.Where(r => r.Method != Method).Sum(r => r.AmountMinor);
        // Refunds beyond the cash never yield a negative amount.
        return Math.Max(0, cash - refunded);
    }

    public static VoucherView View(CustomerCredit credit, Sale sale, IReadOnlyList<CustomerCredit> activeCredits, long paidMinor, string? customerName, IReadOnlyList<CustomerRefund>? refunds = null)
    {
        var active = activeCredits.Any(c => c.Id == credit.Id);
        var balance = CustomerCreditRules.Refundable(sale,
            paidMinor,
            activeCredits.Sum(c => c.TotalMinor));
        // Cancelled vouchers and vouchers from tickets that are not posted get no share, so they
        // keep their full total as used and a zero balance.
        var use = active && sale.Status == "Posted" ? Balances(activeCredits, balance, refunds).GetValueOrDefault(credit.Id) : 0;
        // An active voucher on a posted ticket with a zero share reads as used, not cancelled.
        var status = !active || sale.Status != "Posted" ? "annule" : use > 0 ? "ouvert" : "utilise";
        return new(credit.Number, credit.Id, sale.Id, sale.Number, credit.CustomerId ?? sale.CustomerId,
            customerName ?? sale.CustomerName, credit.TotalMinor, use, Math.Max(0, credit.TotalMinor - use),
            status, credit.At);
    }

    // Code de règlement d'une vente : non soldée => crédit ; soldée entièrement par bon => "bon" ; sinon le code
    // du paiement principal, à défaut "bon" si un bon a servi, sinon espèces.
    public static string SalePay(long paidMinor, long totalMinor, string? mainKind, long voucherMinor)
    {
        // A voucher covering the whole total wins over the main kind; a ticket paid exactly to its
        // total counts as settled.
        return paidMinor >= totalMinor
            ? (voucherMinor > 0 && voucherMinor >= totalMinor ? "bon" : PayCode(mainKind) ?? (voucherMinor > 0 ? "bon" : "esp"))
            : "cred";
    }

    /// <summary>
    /// An unknown kind falls back to cash; only null stays null, so that SalePay can try the
    /// voucher fallback.
    /// </summary>
    public static string? PayCode(string? kind) => kind switch
    {
        "Cheque" => "chq", "Transfer" => "cb", "Cash" => "esp", "CreditTransfer" => "reaff", null => null, _ => "esp"
    };

    // Validation métier d'un paiement par bon. saleCustomerId : le client du ticket courant (F2) : le bon
    // est au nom d'un client précis, et seul lui peut s'en servir.
    public static VoucherUse Use(VoucherView v, long requestedMinor, long payableMinor, Guid? saleCustomerId)
    {
        // The checks run in this order so the cashier sees the most basic blocking cause first:
        // status, balance, customer, then amount.
        if (v.Status == "annule")
            throw new RuleException("VOUCHER_CANCELLED",
                $"Le bon d’achat {v.Number} a été annulé (avoir extourné ou ticket annulé) : il ne peut plus servir. / قسيمة الشراء {v.Number} ملغاة: لا يمكن استعمالها.", 409);
        if (v.BalanceMinor <= 0)
            throw new RuleException("VOUCHER_USED", $"Le bon d’achat {v.Number} est déjà entièrement utilisé (ou remboursé) : solde 0. / قسيمة الشراء {v.Number} مستعملة بالكامل (أو مستردة): الرصيد 0.", 409);
        // Bon au nom d'un client : le ticket doit d'abord porter un client, et ce doit être celui du bon.
        if (!saleCustomerId.HasValue)
            throw new RuleException("VOUCHER_NEEDS_CUSTOMER",
                $"Le bon d’achat {v.Number} est au nom de {v.CustomerName ?? "un client"} : choisissez d’abord ce client sur le ticket (F2). / قسيمة الشراء {v.Number} باسم {v.CustomerName ?? "زبون"}: اختر هذا الزبون أولا في التذكرة (F2).", 409);
        // A voucher without a customer id skips this match, but the ticket must still carry a
        // customer.
        if (v.CustomerId is { } nb && nb != saleCustomerId)
            throw new RuleException("VOUCHER_OTHER_CUSTOMER",
                $"Le bon d’achat {v.Number} est au nom de {v.CustomerName ?? "un autre client"} : il ne sert qu’à ce client. / قسيمة الشراء {v.Number} باسم {v.CustomerName ?? "زبون آخر"}: لا تستعمل إلا لهذا الزبون.", 409);
        if (requestedMinor <= 0)
            throw new RuleException("VOUCHER_AMOUNT", "Montant payé par bon d’achat : un montant supérieur à 0. / المبلغ المدفوع بقسيمة الشراء: مبلغ أكبر من 0.", 422);
        if (requestedMinor > v.BalanceMinor)
            throw new RuleException("VOUCHER_BALANCE",
                $"Le bon d’achat {v.Number} n’a plus que {Da(v.BalanceMinor)} : saisissez au plus ce montant. / رصيد قسيمة الشراء {v.Number} هو {Da(v.BalanceMinor)} فقط.", 409);
        // A voucher gives no change, so the amount is capped by both the voucher balance and what
        // remains to pay.
        if (requestedMinor > payableMinor)
            throw new RuleException("VOUCHER_OVER", "Le bon d’achat ne rend pas de monnaie : le montant payé par bon ne peut pas dépasser le reste à payer du ticket. / قسيمة الشراء لا يرد منها الباقي: لا يمكن أن يتجاوز المبلغ الباقي للدفع.", 409);
        return new(v, requestedMinor, v.BalanceMinor - requestedMinor);
    }
}
