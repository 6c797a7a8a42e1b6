namespace Evsaria.Core;

/// <summary>Immutable warehouse aggregate with stock-expense history.</summary>
public sealed record Warehouse(
    Guid Id,
    int Version,
    string Code,
    string Name,
    string? Address,
    bool Active,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ExpenseEvent> History);

/// <summary>Request to create a warehouse or update its editable attributes.</summary>
public sealed record ChangeWarehouse(Guid Id, int ExpectedVersion, string Action, string? Code = null, string? Name = null, string? Address = null, string? Reason = null);

/// <summary>Per-product line of a stock movement request.</summary>
public sealed record WarehouseLineRequest(Guid ProductId, long QuantityMilli);

/// <summary>Atomic transfer of stock from a source warehouse to a target warehouse.</summary>
public sealed record TransferStock(Guid Id, Guid FromWarehouseId, Guid ToWarehouseId, string? Reason, IReadOnlyList<WarehouseLineRequest> Lines);

/// <summary>Outcome of an identified warehouse count for one product.</summary>
public sealed record IdentifiedWarehouseCountResult(Guid ProductId, Guid DocumentId, long BeforeMilli, long CountedMilli, StockDocument? Issue = null);
