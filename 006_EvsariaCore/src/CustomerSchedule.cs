namespace Evsaria.Core;

/// <summary>The caller-chosen shape of a new customer schedule.</summary>
public sealed record CreateCustomerSchedule(
    Guid SaleId,
    long ExpectedDueMinor,
    IReadOnlyList<Instalment> Instalments);

/// <summary>A customer schedule: the payer's own plan for paying a known total later.</summary>
public sealed record CustomerSchedule(
    Guid SaleId,
    Guid CustomerId,
    DateTimeOffset CreatedAt,
    long PaidAtCreationMinor,
    long PrincipalMinor,
    IReadOnlyList<Instalment> Instalments,
    long CreditedAtCreationMinor = 0);

/// <summary>One instalment's own figures, as the balance read calculates them.</summary>
public sealed record InstalmentBalance(
    DateOnly DueOn,
    long AmountMinor,
    long PaidMinor,
    long DueMinor,
    long CancelledMinor,
    string Status,
    long CreditedMinor = 0);

/// <summary>What one sale still owes on the evaluation date, split into overdue,
/// due today, future and unscheduled amounts, with each instalment's figures.
/// </summary>
public sealed record CustomerScheduleBalance(
    Guid SaleId,
    string SaleStatus,
    DateOnly EvaluationOn,
    bool Scheduled,
    long DueMinor,
    long OverdueMinor,
    long DueTodayMinor,
    long FutureMinor,
    long UnscheduledMinor,
    IReadOnlyList<InstalmentBalance> Instalments);
