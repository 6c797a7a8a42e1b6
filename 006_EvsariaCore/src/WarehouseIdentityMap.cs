/*
 * Holds lot quantities and serial-number locations per warehouse, with a flag telling whether this
 * map is established.
 */
namespace Evsaria.Core;

public sealed record WarehouseLotBalance(Guid WarehouseId, Guid LotId, long QuantityMilli);
public sealed record WarehouseSerialLocation(Guid SerialId, Guid WarehouseId);
public sealed record WarehouseIdentityMap(bool Established,
    IReadOnlyList<WarehouseLotBalance> Lots,
    IReadOnlyList<WarehouseSerialLocation> Serials);
