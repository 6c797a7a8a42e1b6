namespace Evsaria.Core;

/// <summary>
/// État des droits à congé d'un salarié pour une année.
/// </summary>
public sealed record LeaveBalance(
    int Year,
    int EntitlementDays,
    int TakenDays,
    int PendingDays,
    int RemainingDays);

/// <summary>Ligne d'annuaire : un salarié avec son contrat courant et ses droits, pour les listes et tableaux de bord.</summary>
public sealed record EmployeeRow(Employee Employee, EmploymentContract? CurrentContract, LeaveBalance Leave);
