namespace Evsaria.Core;

/// <summary>Bulletin de paie algérien complet d'un salarié, en minimes. Immuable.</summary>
public sealed record Payslip(
    Guid EmployeeId,
    string Code,
    string Name,
    string Position,
    string ContractKind,
    bool SpecialRegime,
    long BaseMinor,
    int MonthWorkingDays,
    int PaidWorkingDays,
    int UnpaidDays,
    long AbsenceMinor,
    IReadOnlyList<PayLine> Lines,
    long ContributoryMinor,
    long EmployeeCnasMinor,
    long TaxableMinor,
    long IrgMinor,
    long NetMinor,
    long EmployerCnasMinor,
    long SocialFundMinor,
    long EmployerCostMinor,
    int LeaveDays = 0,
    int SickDays = 0,
    int? LeaveRemaining = null,
    int SeniorityYears = 0,
    long IepMinor = 0);
