namespace Evsaria.Core;

/// <summary>
/// One customer as it arrives in the checkout payload. Balances ride along so "credit"
/// shows a shortfall <em>before</em> blocking, not only after. Loyalty points are carried too.
/// </summary>
public sealed record CaisseCustomer(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string Phone,
    string City,
    string Tariff,
    long? LimitMinor,
    long DueMinor,
    long OverdueMinor,
    long Points = 0);
