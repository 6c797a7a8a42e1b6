namespace Evsaria.Core;

/// <summary>A supplier's return / credit-note policy.</summary>
public sealed record SupSupplierPolicy(Guid SupplierId, bool AcceptsReturns, string ReturnPolicy);
