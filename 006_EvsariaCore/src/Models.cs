namespace Evsaria.Core;

// ===== Shelf labels =====

/// <summary>A request to print shelf labels for one product: the label format, how many copies, and a note.</summary>
public sealed record SaveShelfLabel(Guid ProductId, string Format, int Copies, string Note);

// ===== Suppliers' prices =====

/// <summary>Everything the supplier price screen loads in one call.</summary>
public sealed record SupPrixData(bool Installed, DateOnly Today, IReadOnlyList<SupProduct> Products,
    IReadOnlyList<SupSupplier> Suppliers, IReadOnlyList<PriceChange> Changes, IReadOnlyList<ShelfLabel> Labels,
    bool Costs, string? PricingMode = null);

// ===== Fresh produce: lots + daily waste =====

/// <summary>
/// One lot of a perishable product — its expiry date, when it was received, the quantity left
/// and the markdown percentage applied to it.
/// </summary>
public sealed record FreshLot(Guid Id, Guid ProductId, string Number,
    DateOnly? ExpiryDate, DateOnly? ReceivedOn, long RemainingMilli, int MarkdownPct, int Version);

/// <summary>
/// One waste record for a product on a given day: the quantity, why it was thrown away and the value lost.
/// <see cref="Takes"/> is the breakdown by lot; <see cref="ReturnId"/> links a waste to a customer return.
/// </summary>
public sealed record FreshWaste(Guid Id, DateOnly Date, Guid ProductId, long QuantityMilli, string Reason,
    bool Returned, long ValueMinor, string Note, Guid? ReturnId, IReadOnlyList<LotTake> Takes, DateTimeOffset At);
