namespace Evsaria.Core;

/// <summary>One lot to put back, with the quantity returned from it.</summary>
public sealed record ReturnLot(Guid LotId, long QuantityMilli);

/// <summary>
/// A supplier return carrying its lots.
/// </summary>
public sealed record PostSupplierReturnWithLots(
    PostSupplierReturn Return,
    IReadOnlyList<ReturnLot> Lots);
