/*
 * Declares immutable positional records that carry request and result data, compared by value,
 * with no behaviour of their own.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Application;

/// <summary>
/// Shortfall is typed as IReadOnlyList, so holders of this record cannot add or remove entries
/// through it.
/// </summary>
public sealed record SaDispenseResult(long N, string Claim, IReadOnlyList<string> Shortfall, bool DryRun);
public sealed record SaPending(string Sale, SaDispense Request);
public sealed record RsReopen(string Key, string Reason);
public sealed record RsHandoff(long No);
public sealed record RsHandoffResult(long No, string Ticket);
/// <summary>
/// Reason defaults to null, so a caller may pass only Month.
/// </summary>
public sealed record RsKioskArchive(string Month, string? Reason = null);
/// <summary>
/// Before and After are nullable JsonElement values, so either side of a change may be absent.
/// </summary>
public sealed record TdChange(string Kind, Guid Id,
    System.Text.Json.JsonElement? Before, System.Text.Json.JsonElement? After);
/// <summary>Lines / Identification は optional。</summary>
public sealed record UninvoicedReturnPreviewRequest(
    Guid DeliveryId,
    IReadOnlyList<Evsaria.Core.DeliveryQuantity>? Lines = null,
    Evsaria.Core.ReturnIdentification? Identification = null);
