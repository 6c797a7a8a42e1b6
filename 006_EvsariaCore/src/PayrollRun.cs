namespace Evsaria.Core;

/// <summary>
/// Record d'un paiement lié à une paie, réglé depuis un compte de trésorerie.
/// </summary>
public sealed record PayrollPayment(
    string Kind,
    Guid EntryId,             // écriture liée
    Guid AccountId,           // compte trésorerie
    string AccountCode,
    DateOnly Date,
    long AmountMinor,
    string Status,
    DateTimeOffset At,
    Guid By,
    string? CancelReason = null);

/// <summary>Un lot de paie mensuel.</summary>
/// <param name="History">Historique des événements du lot.</param>
public sealed record PayrollRun(
    Guid Id,
    int Version,
    int Year,
    int Month,
    string Status,
    PayrollSettings Rates,
    IReadOnlyList<Payslip> Payslips,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    DateTimeOffset? ValidatedAt = null,
    Guid? ValidatedBy = null,
    IReadOnlyList<HrEvent>? History = null,
    IReadOnlyList<PayrollPayment>? Payments = null);
