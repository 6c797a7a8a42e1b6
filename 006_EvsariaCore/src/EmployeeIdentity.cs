namespace Evsaria.Core;

/// <summary>
/// Section « Identité » de la fiche employé Dolibarr.
/// </summary>
public sealed record EmployeeIdentity(
    string? Civility = null,
    DateOnly? BirthDate = null,
    string? BirthPlace = null,
    string? Address = null,
    string? SocialSecurityNumber = null,
    string? Nin = null,
    string? FamilyStatus = null,
    int? Children = null,
    string? Rib = null);
