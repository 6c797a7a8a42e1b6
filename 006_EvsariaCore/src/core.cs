using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// Back-office sale snapshot; money amounts are in minor units.
public sealed record BoSale(Guid Id, string Number, DateTimeOffset At, Guid? CustomerId, Guid? UserId,
    string Pay, long TotalMinor, IReadOnlyList<BoSaleLine> Lines, string Source = "pos", long PaidMinor = 0,
    string? PaidKind = null, long VoucherMinor = 0);

/// Back-office product row. Stock/min are 1/1000-unit integers.
public sealed record BoProduct(Guid Id, string Reference, string Name, string NameAr, string Family,
    string Unit, long StockMilli, long? MinMilli);
/// <summary>
/// Dashboard counts; LateMinor and the session fields are nullable, so a missing late total or no
/// open till session is distinct from zero or an empty name.
/// </summary>
public sealed record BoAlerts(int LowStock, int LateInvoices, long? LateMinor,
    DateTimeOffset? SessionOpenedAt, string? SessionUser);
