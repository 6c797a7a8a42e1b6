/*
 * Four sealed records carry warehouse-reconciliation data and hold no logic: a lot row, a context
 * that bundles product, stock, serial, lot, warehouse and location data, a serial-to-warehouse
 * assignment, and a reconcile request that lists assignments and lot balances. Each record has an
 * ordinary constructor rather than a positional one, and such records get no deconstruction from
 * the language, so each declares its own Deconstruct. Each constructor copies its arguments into
 * init-only properties, and each Deconstruct hands them back in the same order, so construction
 * and positional deconstruction line up.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// ExpiryDate is nullable, so a lot can exist without an expiry date; RemainingMilli and Version
/// are stored without any sign or range check.
/// </summary>
public sealed record WarehouseReconciliationLot
{
    public WarehouseReconciliationLot(Guid Id, string Number, DateOnly? ExpiryDate, int Version, long RemainingMilli)
    {
        // The parameters share their names with the properties, so the `this.` prefix is what
        // sends each value to the property instead of assigning the parameter to itself.
        this.Id = Id;
        this.Number = Number;
        this.ExpiryDate = ExpiryDate;
        this.Version = Version;
        this.RemainingMilli = RemainingMilli;
    }

    public Guid Id { get; init; }

    public string Number { get; init; }

    public DateOnly? ExpiryDate { get; init; }

    public int Version { get; init; }

    public long RemainingMilli { get; init; }

    /// <summary>
    /// The outs follow the constructor order, so `var (id, number, expiry, version, remaining) =
    /// lot;` gives back exactly the values passed in.
    /// </summary>
    public void Deconstruct(out Guid Id, out string Number, out DateOnly? ExpiryDate, out int Version, out long RemainingMilli)
    {
        Id = this.Id;
        Number = this.Number;
        ExpiryDate = this.ExpiryDate;
        Version = this.Version;
        RemainingMilli = this.RemainingMilli;
    }
}

/// <summary>
/// Record equality compares the list and map properties with their own Equals, which for
/// List&lt;T&gt; or arrays is reference identity, so two contexts built from separate but equal
/// lists are not equal.
/// </summary>
public sealed record WarehouseReconciliationContext
{
    public WarehouseReconciliationContext(
        StockIssueArticle Product,
        StockSnapshot Stock,
        string Snapshot,
        bool Established,
        bool SerialTracked,
        bool LotTracked,
        int SerialCount,
        int MatchingSerialCount,
        IReadOnlyList<ReturnSerialOption> Serials,
        int Offset,
        int Limit,
        IReadOnlyList<WarehouseReconciliationLot> Lots,
        IReadOnlyList<WarehouseReconciliationDepot> Warehouses,
        WarehouseIdentityMap Locations)
    {
        // Nothing is validated: nulls, negative Offset or Limit, and a SerialCount that differs
        // from Serials.Count are all stored as given.
        this.Product = Product;
        this.Stock = Stock;
        this.Snapshot = Snapshot;
        this.Established = Established;
        this.SerialTracked = SerialTracked;
        this.LotTracked = LotTracked;
        this.SerialCount = SerialCount;
        this.MatchingSerialCount = MatchingSerialCount;
        this.Serials = Serials;
        this.Offset = Offset;
        this.Limit = Limit;
        this.Lots = Lots;
        this.Warehouses = Warehouses;
        this.Locations = Locations;
    }

    public StockIssueArticle Product { get; init; }

    public StockSnapshot Stock { get; init; }

    public string Snapshot { get; init; }

    public bool Established { get; init; }

    public bool SerialTracked { get; init; }

    public bool LotTracked { get; init; }

    public int SerialCount { get; init; }

    public int MatchingSerialCount { get; init; }

    public IReadOnlyList<ReturnSerialOption> Serials { get; init; }

    public int Offset { get; init; }

    public int Limit { get; init; }

    public IReadOnlyList<WarehouseReconciliationLot> Lots { get; init; }

    public IReadOnlyList<WarehouseReconciliationDepot> Warehouses { get; init; }

    public WarehouseIdentityMap Locations { get; init; }

    /// <summary>
    /// The fourteen outs follow the constructor order, so a positional pattern must list them in
    /// that same sequence.
    /// </summary>
    public void Deconstruct(
        out StockIssueArticle Product,
        out StockSnapshot Stock,
        out string Snapshot,
        out bool Established,
        out bool SerialTracked,
        out bool LotTracked,
        out int SerialCount,
        out int MatchingSerialCount,
        out IReadOnlyList<ReturnSerialOption> Serials,
        out int Offset,
        out int Limit,
        out IReadOnlyList<WarehouseReconciliationLot> Lots,
        out IReadOnlyList<WarehouseReconciliationDepot> Warehouses,
        out WarehouseIdentityMap Locations)
    {
        Product = this.Product;
        Stock = this.Stock;
        Snapshot = this.Snapshot;
        Established = this.Established;
        SerialTracked = this.SerialTracked;
        LotTracked = this.LotTracked;
        SerialCount = this.SerialCount;
        MatchingSerialCount = this.MatchingSerialCount;
        Serials = this.Serials;
        Offset = this.Offset;
        Limit = this.Limit;
        Lots = this.Lots;
        Warehouses = this.Warehouses;
        Locations = this.Locations;
    }
}

/// <summary>
/// Duplicate serial Ids or repeated warehouses are not rejected here; the record only pairs the two
/// Guids.
/// </summary>
public sealed record WarehouseSerialAssignment
{
    public WarehouseSerialAssignment(Guid Id, Guid WarehouseId)
    {
        this.Id = Id;
        this.WarehouseId = WarehouseId;
    }

    public Guid Id { get; init; }

    public Guid WarehouseId { get; init; }

    public void Deconstruct(out Guid Id, out Guid WarehouseId)
    {
        Id = this.Id;
        WarehouseId = this.WarehouseId;
    }
}

/// <summary>
/// The properties are init-only, so a `with` expression yields a changed copy and leaves the
/// original request intact.
/// </summary>
public sealed record ReconcileWarehouseIdentities
{
    public ReconcileWarehouseIdentities(
        Guid ProductId,
        string ExpectedSnapshot,
        bool PrincipalRemainderConfirmed,
        string Reason,
        IReadOnlyList<WarehouseSerialAssignment> Serials,
        IReadOnlyList<WarehouseLotBalance> Lots)
    {
        this.ProductId = ProductId;
        this.ExpectedSnapshot = ExpectedSnapshot;
        this.PrincipalRemainderConfirmed = PrincipalRemainderConfirmed;
        this.Reason = Reason;
        // Both lists are stored by reference, so later changes to the caller's underlying
        // collection are seen through this request.
        this.Serials = Serials;
        this.Lots = Lots;
    }

    public Guid ProductId { get; init; }

    public string ExpectedSnapshot { get; init; }

    public bool PrincipalRemainderConfirmed { get; init; }

    public string Reason { get; init; }

    public IReadOnlyList<WarehouseSerialAssignment> Serials { get; init; }

    public IReadOnlyList<WarehouseLotBalance> Lots { get; init; }

    public void Deconstruct(
        out Guid ProductId,
        out string ExpectedSnapshot,
        out bool PrincipalRemainderConfirmed,
        out string Reason,
        out IReadOnlyList<WarehouseSerialAssignment> Serials,
        out IReadOnlyList<WarehouseLotBalance> Lots)
    {
        // The order matches the constructor's parameters.
        ProductId = this.ProductId;
        ExpectedSnapshot = this.ExpectedSnapshot;
        PrincipalRemainderConfirmed = this.PrincipalRemainderConfirmed;
        Reason = this.Reason;
        Serials = this.Serials;
        Lots = this.Lots;
    }
}
