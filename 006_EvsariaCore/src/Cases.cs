/*
 * Immutable positional records carrying input for fab-mode worker rates, job counts, job
 * cancellations and worker advances; they hold data only and do no validation here.
 */
using System;

namespace Evsaria.Core;

// Fab-mode worker settlement cases — SaveFabWorkerRate, CountFabWorkerJob,
// CancelFabWorkerJob, FabWorkerAdvance, ReverseFabWorkerAdvance.

public sealed record SaveFabWorkerRate(
    Guid Id,
    int ExpectedVersion,
    string Kind,
    string Key,
    string Label,
    string LabelAr,
    string Product,
    long AmountMinor,
    bool Active = true);

/// <summary>
/// Day, OrderId and Note default to null when omitted, so a caller can give only worker, rate and
/// quantity.
/// </summary>
public sealed record CountFabWorkerJob(
    Guid Id,
    Guid WorkerId,
    Guid RateId,
    int Quantity,
    DateOnly? Day = null,
    Guid? OrderId = null,
    string? Note = null);

public sealed record CancelFabWorkerJob(
    Guid JobId,
    int ExpectedVersion,
    string Reason);

/// <summary>
/// AccountId, Reference and Note are optional and default to null.
/// </summary>
public sealed record FabWorkerAdvance(
    Guid WorkerId,
    long AmountMinor,
    string Method,
    Guid? AccountId = null,
    string? Reference = null,
    string? Note = null);

public sealed record ReverseFabWorkerAdvance(
    Guid WorkerId,
    Guid PaymentId,
    string Reason);
