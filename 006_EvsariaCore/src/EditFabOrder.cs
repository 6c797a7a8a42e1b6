/*
 * Immutable record holding the replacement fields for an existing order, identified by Id.
 */
namespace Evsaria.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Unlike the creation record, this adds ExpectedVersion and has no customer, walk-in name or quote
/// fields.
/// </summary>
public sealed record EditFabOrder(
        System.Guid Id,
        int ExpectedVersion,
        string Phone,
        string Product,
        string Description,
        IReadOnlyDictionary<string, string> Measures,
        long PriceMinor,
        int TaxBps,
        DateOnly? PromisedDate,
        string? Note = null,
        long CostMaterialsMinor = 0,
        long CostLabourMinor = 0);
