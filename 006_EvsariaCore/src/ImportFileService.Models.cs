using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>A create/update command for an import file — supplier, date, currency/rate, incoterm,
/// the goods lines, the landed-cost components, plus the freight paper trail.</summary>
public sealed record SaveImpFile(
    Guid Id, int ExpectedVersion, string? SupplierName = null, string? Currency = null,
    decimal Rate = 0m, string? Incoterm = null,
    IReadOnlyList<ImpLine>? Lines = null, IReadOnlyList<ImpCharge>? Charges = null,
    DateOnly? Day = null, Guid? SupplierId = null, string? Container = null, string? BillOfLading = null,
    string? D10 = null, DateOnly? Arrival = null, long? CustomsValueMinor = null, string? Note = null);

/// <summary>A state transition carrying its optimistic-concurrency guard.</summary>
public sealed record ImpStateChange(Guid Id, int ExpectedVersion, string? Reason = null);

/// <summary>One payable row of an import's money, tagged by <paramref name="Key"/>.</summary>
public sealed record ImpDebtPlan(
    string Key,
    string Kind,
    string Party,
    string Label,
    string LabelAr,
    string Number,
    DateOnly Day,
    DateOnly Due,
    long NetMinor,
    long VatMinor,
    int TaxBps,
    long TotalMinor,
    bool Paid,
    string Method,
    string Reference);
