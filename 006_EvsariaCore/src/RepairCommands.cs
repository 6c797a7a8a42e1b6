/*
 * Immutable records carry the inputs for receiving, diagnosing, stepping and delivering a repair,
 * plus a board result that holds orders, counts keyed by string and a late total.
 */
namespace Evsaria.Core;

/// <summary>
/// WarrantyOf and Technician default to null, so callers may omit them.
/// </summary>
public sealed record ReceiveRepair(System.Guid Id, System.Guid? CustomerId, string CustomerName, string Phone,
    string Device, string Brand, string Model, string Serial, string Accessories, string Condition,
    string Problem, System.DateOnly? PromisedDate, System.Guid? WarrantyOf = null, string? Technician = null);

public sealed record DiagnoseRepair(System.Guid Id, int ExpectedVersion, string? Diagnosis,
    System.Collections.Generic.IReadOnlyList<BasketLine>? Lines, System.DateOnly? PromisedDate);

public sealed record RepairStep(System.Guid Id, int ExpectedVersion, string Step, string? Note = null);

/// <summary>
/// WarrantyDays is 90 unless the caller passes another value.
/// </summary>
public sealed record DeliverRepair(System.Guid Id, int ExpectedVersion, long ReceivedMinor, string PaymentMethod,
    int WarrantyDays = 90);

public sealed record RepairBoard(
    System.Collections.Generic.IReadOnlyList<RepairOrder> Items,
    System.Collections.Generic.IReadOnlyDictionary<string, int> Counts,
    int Late);
