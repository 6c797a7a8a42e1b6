namespace Evsaria.Core;

/// <summary>
/// A container deposit, sent as one collectible bundling every family whose picker rows
/// carry it. The bottle has one price, not one per drink: the Copier shows its card once
/// however many drink families opted in, and the total rows stay on their own push so a
/// drinks-only account — which never heard of the family — neither sees nor owes it.
///
/// <para><see cref="ProductId"/> and <see cref="Version"/> are the first member's, kept for
/// clients that predate the list; current ones take <see cref="ProductIds"/> verbatim, the
/// same relay <see cref="Promotion.ProductIds"/> uses.</para>
/// </summary>
public sealed record CaisseDeposit(
    Guid ProductId,
    string Name,
    string NameAr,
    long AmountMinor,
    int Version,
    IReadOnlyList<Guid> ProductIds);
