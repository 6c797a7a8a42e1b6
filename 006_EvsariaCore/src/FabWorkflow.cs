using System;

namespace Evsaria.Core;

/// <summary>A step added to the process a shop runs, at an optional position.</summary>
public sealed record AddFabStep(Guid Id, int ExpectedVersion, string Label, string LabelAr,
    int? Position = null);

/// <summary>A deposit taken against an order.</summary>
public sealed record FabDepositRequest(Guid OrderId, int ExpectedVersion,
    long AmountMinor, string Method, string? Reference = null,
    Guid? AccountId = null);

/// <summary>Reverse one deposit, giving a reason.</summary>
public sealed record ReverseFabPayment(Guid OrderId, int ExpectedVersion,
    Guid PaymentId, string Reason);

/// <summary>Cancel an order: any money standing on the order is paid back per Fate.</summary>
public sealed record CancelFabOrder(Guid Id, int ExpectedVersion,
    string Reason, string Fate,
    string? RefundMethod = null, Guid? RefundAccountId = null,
    long CashMinor = 0);

/// <summary>Deliver an order, paid in cash and optionally another method.</summary>
public sealed record DeliverFabOrder(Guid Id, int ExpectedVersion, long CashMinor,
    long OtherMinor = 0, string? OtherMethod = null, bool OverrideCreditLimit = false);
