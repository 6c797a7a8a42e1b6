using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Fiche d'un employé, État IV et historique RH compris.
/// </summary>
public sealed record Employee(
    Guid Id,
    int Version,
    string Code,
    string FirstName,
    string LastName,
    string JobTitle,
    string Phone,
    string Email,
    DateOnly HireDate,
    string Status,
    DateOnly? LeftDate,
    int AnnualLeaveDays,
    DateTimeOffset CreatedAt,
    IReadOnlyList<HrEvent> History,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    EmployeeIdentity? Identity = null);
