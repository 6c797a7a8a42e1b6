/*
 * Immutable records that carry stock count and stock adjustment requests, plus a document line
 * recording one product's stock before and after a change.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record PostStockCount(IReadOnlyList<CountedStock> Lines, string Reason);

/// <summary>
/// One counted product; PostStockCount groups several of these under a single Reason.
/// </summary>
public sealed record CountedStock(Guid ProductId, int ExpectedProductVersion, long ExpectedRevision, long CountedMilli);

public sealed record AdjustPhysicalStock(
    Guid ProductId,
    int ExpectedProductVersion,
    long ExpectedRevision,
    StockDirection Direction,
    long QuantityMilli,
    string Reason);

public sealed record StockDocumentLine(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    int ProductVersion,
    long RevisionBefore,
    long BeforeMilli,
    long AfterMilli,
    long DeltaMilli);
