using System;
using System.Collections.Generic;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>صف عامل في شاشة العمال مع رصيده المفتوح وفترة الدفع التالية.</summary>
public sealed record WorkerRow(
    FabWorker Worker,
    long? OpenMinor = null,
    DateOnly? NextFrom = null,
    DateOnly? NextTo = null);

/// <summary>شاشة العمال: الحالة، العمال، الأسعار، الخطوات والحسابات.</summary>
public sealed record WorkersView(
    bool Installed,
    bool Enabled,
    bool CanPay,
    bool Fabrication,
    IReadOnlyList<WorkerRow> Workers,
    IReadOnlyList<FabWorkerRate> Rates,
    IReadOnlyList<FabStep> Steps,
    IReadOnlyList<FabAccount>? Accounts = null,
    IReadOnlyDictionary<string, Guid>? DefaultAccounts = null,
    bool Truncated = false);

/// <summary>نتيجة دفع أجر عامل.</summary>
public sealed record WorkerPaymentResult(FabWorker Worker, FabWorkerPayment Payment);
