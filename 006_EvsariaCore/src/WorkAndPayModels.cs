namespace Evsaria.Core;

/// <summary>
/// An employment contract as stored, including its status and history.
/// </summary>
/// <param name="MonthlyBaseMinor">Monthly wage in minor units.</param>
public sealed record EmploymentContract(
    Guid Id,
    int Version,
    Guid EmployeeId,
    string Kind,
    string Position,
    DateOnly StartDate,
    DateOnly? EndDate,
    long MonthlyBaseMinor,
    string Status,
    DateTimeOffset CreatedAt,
    IReadOnlyList<HrEvent> History,
    string? Number = null,
    int? AnnualLeaveDays = null);

/// <summary>
/// Changes a contract. <paramref name="Action"/> selects the change.
/// </summary>
public sealed record ChangeContract(
    Guid Id,
    int ExpectedVersion,
    string Action,
    Guid? EmployeeId = null,
    string? Kind = null,
    string? Position = null,
    DateOnly? StartDate = null,
    DateOnly? EndDate = null,
    long? MonthlyBaseMinor = null,
    string? Reason = null,
    string? ExpectedNumber = null,
    int? AnnualLeaveDays = null);
