/*
 * Declares private immutable records nested in Commerce that bundle values for return
 * identification and its undo, stock command results, stock-issue reversal plans and PIN entries;
 * they carry data only, with record value equality.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed record ReturnIdentityWrite(Guid Id, string Number, string Reason, DateTimeOffset At, IReadOnlyList<CustomerDeliveryLine> Lines, ReturnIdentification Identification);
    private sealed record ReturnIdentityUndo(Guid Id, string Number, DateTimeOffset At);
    /// <summary>
    /// Kind is a free string rather than an enum, and Applied travels beside the Document and the
    /// acting UserId.
    /// </summary>
    private sealed record StockCommandResult(string Kind, Guid UserId, bool Applied, StockDocument Document);
    /// <summary>
    /// Balance may be null, and each Lots entry pairs a nullable Lot with its quantity.
    /// </summary>
    private sealed record StockIssueRestorePlan(Product Product, StockBalance? Balance, long Quantity, Guid Warehouse, long WarehouseBefore, IReadOnlyList<SerialNumber> Serials, IReadOnlyList<(Lot? Lot, long Qty)> Lots, StockIssueReversalContext View);
    private sealed record PinEntry(Guid UserId, string Hash, DateTimeOffset SetAt, bool Common);
    private sealed partial record TdKind(Permission Write, Func<JsonElement, IUnitOfWork, DateOnly, Guid, Task<JsonElement>> Validate, bool Single = false, Func<IUnitOfWork, TdItem, Task>? BeforeDelete = null, Permission? Read = null, Func<JsonElement, IUnitOfWork, DateOnly, Guid, Scope, Task<JsonElement>>? Scoped = null, string? Key = null);
}
