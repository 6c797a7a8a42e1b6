using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Receivable state of one invoice: amounts paid and credited, the schedule
/// balance, the version, the revision history and an optional indicative due date.
/// </summary>
public sealed record InvoiceReceivableContext(
    Guid SaleId,
    string Number,
    Guid? CustomerId,
    string? CustomerName,
    string Status,
    DateTimeOffset PostedAt,
    long PaidMinor,
    long CreditedMinor,
    CustomerScheduleBalance Balance,
    int Version,
    IReadOnlyList<CustomerScheduleRevision> History,
    DateOnly? IndicativeDueOn);

/// <summary>One customer's customer-facing receivable position.</summary>
public sealed record CustomerReceivableContext(
    CustomerStatement Statement,
    IReadOnlyList<InvoiceReceivableContext> Receivables);

/// <summary>A count of one case, with an optional amount.</summary>
public sealed record RepriseCount(string Label, int Count, long? AmountMinor = null);

/// <summary>Before/after amounts of one check, with its outcome and an optional detail.</summary>
public sealed record RepriseCheck(string Label, long OldMinor, long NewMinor, bool Ok, string? Detail = null);

/// <summary>Structured guidance row with a level and a text.</summary>
public sealed record RepriseNote(string Level, string Text);
