/*
 * Immutable record holding the input for creating an order, with value-based equality that the
 * record type provides.
 */
namespace Evsaria.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// The trailing parameters are optional: Note and QuoteId default to null, and both cost amounts
/// default to zero.
/// </summary>
public sealed record CreateFabOrder(
        System.Guid Id,
        Guid? CustomerId,
        string WalkInName,
        string Phone,
        string Product,
        string Description,
        IReadOnlyDictionary<string, string> Measures,
        long PriceMinor,
        int TaxBps,
        DateOnly? PromisedDate,
        string? Note = null,
        Guid? QuoteId = null,
        long CostMaterialsMinor = 0,
        long CostLabourMinor = 0);
