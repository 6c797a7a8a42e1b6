namespace Evsaria.Core;

/// <summary>One lot to put back, with the quantity returned from it and the article it is of.</summary>
public sealed record ReturnLot(Guid LotId, long QuantityMilli, Guid ProductId = default);

/// <summary>
/// A supplier return carrying its lots.
/// </summary>
public sealed record PostSupplierReturnWithLots(
    PostSupplierReturn Return,
    IReadOnlyList<ReturnLot> Lots);

/// <summary>
/// The part of a supplier return taken from one lot: the quantity asked, its direction (-1, out of the
/// lot), the quantity taken and its value in minor units.
/// </summary>
public sealed record RetentionPortion(Guid LotId, Guid ProductId, long QuantityMilli, long Direction, long AllocatedMilli, long ValueMinor);

/// <summary>A numbered record of the lot portions a document took out of its lots.</summary>
public sealed record LotAllocation(Guid Id, Guid SourceId, string Kind, long Number, Guid By, DateTimeOffset At, IReadOnlyList<RetentionPortion> Portions);

public static partial class LotRules
{
    /// <summary>
    /// Takes a quantity out of a lot: the lot's new remaining quantity and the value of what left, at
    /// the unit price per whole unit (2500 milli at 400 is 1000).
    /// </summary>
    public static (long RemainingMilli, long ValueMinor) StockOut(long remainingMilli, long quantityMilli, long unitPriceMinor) =>
        (checked(remainingMilli - quantityMilli), Rules.Round((decimal)unitPriceMinor * quantityMilli / 1000m));
}
