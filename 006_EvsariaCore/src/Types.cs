using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// One loyalty movement. A sale may both <see cref="LoyaltyRules.Earn">earn</see> points and
/// <see cref="LoyaltyRules.Redeem">redeem</see> them; the balance is the sum of all movements.
/// </summary>
public sealed record LoyaltyMove(
    Guid Id, Guid CustomerId, Guid? SaleId,
    string Kind,
    long Points,
    DateTimeOffset At,
    Guid UserId, string? Note = null);

/// <summary>
/// A customer's loyalty standing: the balance in points plus its current money value and
/// whether it can be redeemed. Money here is a <see cref="long"/> in MGA minor units.
/// </summary>
public sealed record LoyaltyAccount(
    Guid CustomerId,
    long Points,
    long ValueMinor,
    bool Redeemable,
    int MinRedeem,
    long PointMinor,
    IReadOnlyList<LoyaltyMove> Moves);

/// <summary>An owner correction to a balance, with the reason written to the ledger.</summary>
public sealed record LoyaltyAdjust(Guid CustomerId, long Points, string Reason);

/// <summary>
/// The loyalty maths. Pure, so the cart can show the same number the server will save.
/// Money is a <see cref="long"/> in MGA minor units.
/// </summary>
public static class LoyaltyRules
{
    /// <summary>
    /// Points a sale earns on its <paramref name="totalMinor"/>: the rate per 100.00 MGA,
    /// whole hundreds only. Zero when the program is off. A free sale earns nothing.
    /// </summary>
    public static long Earn(SuperetteSettings s, long totalMinor)
    {
        if (!s.LoyaltyEnabled || totalMinor <= 0) return 0;
        // Integer division drops the part below a whole 100.00 MGA (10000 minor units). Example:
        // 25,999 minor units at 3 points per 100 earns 2 × 3 = 6 points.
        return (totalMinor / 10000) * s.LoyaltyPointsPer100;
    }

    /// <summary>Points expressed as money: <c>points × pointMinor</c>, the same on both sides of the wire.</summary>
    public static long Value(SuperetteSettings s, long points) => checked(points * s.LoyaltyPointMinor);

    /// <summary>
    /// The points to take back when a sale is credited. The sale's earned points are shared out
    /// in proportion to the credited part of its total (deposits excluded), less what was
    /// already taken back, and never more than the customer's current balance.
    /// </summary>
    public static long CreditBack(Sale sale, long creditedTotalMinor, long alreadyBack, long balance)
    {
        // Deposits are taken out of the base because they carry money owed back rather than spend
        // that earned points; a sale made only of deposits has nothing to share out.
        var remaining = sale.Totals.TotalMinor - sale.DepositMinor;
        if (sale.LoyaltyEarned <= 0 || remaining <= 0) return 0;
        // Decimal keeps the product exact before dividing, and the cast truncates toward zero.
        // Example: 7 earned points, 2,000,000 credited of 3,000,000 remaining gives 4 points, not
        // 4.67.
        var entitled = (long)((decimal)sale.LoyaltyEarned
            * Math.Min(remaining, Math.Max(0, creditedTotalMinor)) / remaining);
        // Subtracting earlier take-backs means repeated partial credits add up to the share of
        // their cumulative total rather than taking points twice.
        var points = entitled - alreadyBack;
        // The result stays between zero and the current balance, so a customer who has already
        // spent the points is never driven below zero.
        return Math.Max(0, Math.Min(points, Math.Max(0, balance)));
    }

    /// <summary>
    /// The sale's loyalty discount. Zero redeeming is always allowed; anything else must pass
    /// every check: the program is on, the customer has enough, and the money does
    /// not exceed the receipt subtotal (so the POS can never go negative).
    /// </summary>
    public static long Redeem(SuperetteSettings s, long requested, long balance, long subtotalMinor)
    {
        if (requested < 0) throw new RuleException("INVALID_POINTS", "Nombre de points invalide. / عدد النقاط غير صالح.", 422);
        if (requested == 0) return 0;
        if (!s.LoyaltyEnabled)
            throw new RuleException("LOYALTY_OFF",
                "Les points de fidélité ne sont pas activés (Réglages › Caisse). / نقاط الوفاء غير مفعلة (الإعدادات › الصندوق).", 409);
        // The minimum applies to the balance held, not to the amount requested, so a small
        // redemption is allowed once the balance reaches the threshold.
        if (balance < s.LoyaltyMinRedeem)
            throw new RuleException("LOYALTY_MIN",
                $"Les points s'utilisent à partir de {s.LoyaltyMinRedeem} points : ce client en a {balance}. / تستعمل النقاط ابتداء من {s.LoyaltyMinRedeem} نقطة: لهذا الزبون {balance}.", 409);
        if (requested > balance)
            throw new RuleException("LOYALTY_BALANCE",
                $"Ce client n'a que {balance} points. / لهذا الزبون {balance} نقطة فقط.", 409);
        // Value is computed in checked arithmetic, so a huge request throws an overflow instead of
        // wrapping and slipping under the subtotal.
        if (Value(s, requested) > subtotalMinor)
            throw new RuleException("LOYALTY_OVER",
                "Les points utilisés dépassent le montant du ticket. / النقاط المستعملة تتجاوز مبلغ التذكرة.", 409);
        return requested;
    }
}

/// <summary>
/// A "deposit" item type: sold like a product but carrying money owed back later, such as
/// empty glass bottles against a deposit (consigne).
/// </summary>
/// <remarks>
/// <see cref="ProductId"/> is the primary product a "deposit" button rings. <see cref="ProductIds"/>
/// is the full set of interchangeable products behind the button (glass bottle, can…).
/// </remarks>
/// <param name="NameAr">The Arabic name shown on the button.</param>
public sealed record DepositType(
    Guid ProductId,
    IReadOnlyList<Guid> ProductIds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr = null,
    bool Active = true);
