/*
 * Immutable records that carry the inputs for assigning orders to a picker, saving a tour, acting
 * on a tour, and marking stops delivered or failed; every tour command includes an expected
 * version number.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record GrosAssign(Guid PickerId, IReadOnlyList<Guid> Orders, bool Start);

public sealed record SaveGrosTour(Guid Id, int ExpectedVersion, DateOnly Date, Guid ZoneId, Guid TruckId, Guid DriverId, string? Helper, string? Start, string? Note);

/// <summary>
/// Stops is optional and defaults to null, so callers may leave it out.
/// </summary>
public sealed record GrosTourAction(Guid TourId, int ExpectedVersion, string Action, IReadOnlyList<Guid>? Stops = null);
public sealed record GrosStopDelivered(Guid TourId, Guid OrderId, int ExpectedVersion, long PaidMinor, string? Method);
public sealed record GrosStopFailed(Guid TourId, Guid OrderId, int ExpectedVersion, string Reason);
