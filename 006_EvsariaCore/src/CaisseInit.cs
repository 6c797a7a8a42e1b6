namespace Evsaria.Core;

/// <summary>
/// Everything the register screen paints on <c>pos.open</c>, so the warm payload is one
/// round trip rather than three. Mirrors the SaaS <c>Caisse::init()</c> envelope. Field order
/// is the wire order: the cashier's device reads these names.
/// </summary>
public sealed record CaisseInit(
    CaisseShop Shop,
    string Activity,
    string PricingMode,
    int PricingVersion,
    bool StampOnTickets,
    SuperetteSettings Scale,
    bool RequireCashSession,
    CashSessionView? Session,
    IReadOnlyList<string> Families,
    IReadOnlyList<CaisseProduct> Products,
    IReadOnlyList<Promotion> Promotions,
    IReadOnlyList<CaisseCustomer> Customers,
    bool Debts,
    bool CreditLimits,
    bool Truncated,
    IReadOnlyList<CaisseDeposit>? Deposits = null,
    IReadOnlyList<string>? Features = null);
