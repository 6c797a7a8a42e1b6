namespace Evsaria.Core;

/// <summary>
/// Sets the lines of an employee's payslip in a pay run.
/// </summary>
public sealed record EditPayslip(
    Guid RunId,
    int ExpectedVersion,
    Guid EmployeeId,
    bool SpecialRegime,
    int UnpaidDays,
    IReadOnlyList<PayLine> Lines);
