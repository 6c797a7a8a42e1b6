namespace Evsaria.Core;

/// <summary>A product's price-regulation flag. <paramref name="CeilingMinor"/> is the regulated-price ceiling
/// in MINOR units.</summary>
public sealed record SaveSupProductFlag(
    Guid ProductId,
    bool Regulated,
    long? CeilingMinor = null,
    string Reason = null);

/// <summary>A supplier's return / credit-note policy.</summary>
public sealed record SaveSupSupplierPolicy(Guid SupplierId, bool AcceptsReturns, string ReturnPolicy);
