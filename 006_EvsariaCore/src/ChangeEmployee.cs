namespace Evsaria.Core;

/// <summary>
/// Changes an employee record. <paramref name="Action"/> selects the change;
/// <paramref name="ExpectedVersion"/> is the version the change is made against.
/// </summary>
public sealed record ChangeEmployee(
    Guid Id,
    int ExpectedVersion,
    string Action,
    string? Code = null,
    string? FirstName = null,
    string? LastName = null,
    string? JobTitle = null,
    string? Phone = null,
    string? Email = null,
    DateOnly? HireDate = null,
    DateOnly? LeftDate = null,
    int? AnnualLeaveDays = null,
    string? Reason = null,
    EmployeeIdentity? Identity = null);
