namespace Evsaria.Core;

/// <summary>
/// Reallocation of an amount settled on a document.
///
/// The payment is taken out of the source and re-issued against the target
/// for the same amount, together with the settlement fragments it is made
/// of. What remains on the source is only taken up to what it really holds.
/// </summary>
public static class DocumentPaymentRules
{
    /// <summary>The payment kind of a transfer line.</summary>
    public const string Kind = "CreditTransfer";

    /// <summary>
    /// Residual amount which can really be allocated from a document's
    /// payment history, as settlement fragments per origin payment and
    /// method, less what has already been reversed.
    /// </summary>
    public static IReadOnlyList<SettlementPart> Available(IReadOnlyList<Payment> payments, IReadOnlyList<CustomerPaymentReversal>? reversals = null)
    {
        // Keyed by origin payment and method, so fragments of the same origin from several
        // transfers add up.
        var pool = new Dictionary<(Guid Id, string Kind), long>();
        foreach (var p in payments)
        {
            // Transfer lines contribute only their fragments, never their own amount. This keeps a
            // moved payment from being counted twice.
            if (p.Kind == Kind)
            {
                // A transfer line must carry fragments whose total equals
                // its absolute amount.
                if (p.SettlementParts is null
                    || p.SettlementParts.Sum(x => x.AmountMinor) != Math.Abs(p.AmountMinor))
                    throw new RuleException("SETTLEMENT_INTEGRITY",
                        "Réaffectation incohérente. / إعادة تخصيص غير متناسقة.", 409);
                // The fragments are counted with the sign of the line: a transfer
                // out removes them, a transfer in adds them.
                foreach (var f in p.SettlementParts)
                    pool[(f.PaymentId, f.Kind)] = checked(pool.GetValueOrDefault((f.PaymentId, f.Kind)) + Math.Sign(p.AmountMinor) * f.AmountMinor);
                // The fragments are already signed, so the positive-amount rule below must not be
                // applied to transfer lines.
                continue;
            }
            // Ordinary lines with zero or negative amounts are left out. Reversals are taken off
            // only through the reversals list.
            if (p.AmountMinor > 0)
                pool[(p.Id, p.Kind)] = checked(pool.GetValueOrDefault((p.Id, p.Kind)) + p.AmountMinor);
        }
        // The reversed portions are listed per payment and method: what has
        // already been reversed is no longer part of the residual amount.
        foreach (var r in reversals ?? [])
            pool[(r.PaymentId, r.Method)] = checked(pool.GetValueOrDefault((r.PaymentId, r.Method)) - r.AmountMinor);
        // Integrity: every payment reversal must have its origin among the reversals.
        if (payments.Any(p => p.Kind == "PaymentReversal") &&
            (reversals == null || payments.Where(p => p.Kind == "PaymentReversal").Any(p => !reversals.Any(r => r.Id == p.Id))))
            throw new RuleException("SETTLEMENT_INTEGRITY", "Origine de l’extourne manquante. / أصل القيد العكسي مفقود.", 409);
        // A negative entry means more was moved out or reversed than the origin held.
        if (pool.Values.Any(x => x < 0))
            throw new RuleException("SETTLEMENT_INTEGRITY",
                "Solde réaffecté incohérent. / رصيد معاد تخصيصه غير متناسق.", 409);
        // Stable order (vouchers and advances first, then origin) so as not to depend on the Dictionary implementation.
        return pool.Where(x => x.Value > 0)
            .OrderBy(x => x.Key.Kind is "Voucher" or "Advance" ? 0 : 1).ThenBy(x => x.Key.Id)
            .Select(x => new SettlementPart(x.Key.Id, x.Key.Kind, x.Value)).ToArray();
    }

    /// <summary>
    /// The fragments comprising one amount to be transferred: in order,
    /// within what is available - a transfer never allocates what the
    /// source does not hold.
    /// </summary>
    public static IReadOnlyList<SettlementPart> Take(IReadOnlyList<SettlementPart> available, long amount)
    {
        // The available list is taken in order, so vouchers and advances are used before other
        // methods.
        var parts = new List<SettlementPart>();
        var remaining = amount;
        foreach (var a in available)
        {
            // A zero or negative amount takes nothing and returns an empty list without error.
            var take = Math.Min(remaining, a.AmountMinor);
            if (take > 0) parts.Add(a with { AmountMinor = take });
            remaining -= take;
        }
        // Nothing is returned when the amount is only partly covered.
        if (remaining != 0)
            throw new RuleException("SETTLEMENT_INTEGRITY",
                "Règlement disponible insuffisant. / التسديد المتاح غير كاف.", 409);
        return parts;
    }
}
