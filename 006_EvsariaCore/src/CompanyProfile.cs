/*
 * Immutable record of a company's legal and billing identity; every parameter has a default, so
 * partial or empty profiles can be built, and PartyIds is omitted from JSON when null.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Identité légale de l'entreprise.</summary>
public sealed record CompanyProfile(
    string Name = "",
    string LegalForm = "",
    string Activity = "",
    string Address = "",
    string Phone = "",
    string Email = "",
    string Website = "",
    string Nif = "",
    string Nis = "",
    string Rc = "",
    string Ai = "",
    string Capital = "",
    string CnasEmployer = "",
    string BankName = "",
    string Rib = "",
    string Footer = "",
    string PaymentTerms = "",
    bool TrialMode = true,
    string? LogoHash = null,
    string? LogoType = null,
    int Version = 0,
    DateTimeOffset? UpdatedAt = null,
    Guid? UpdatedBy = null,
    bool StampDuty = true,
    int DueDays = 0,
    string? StampHash = null,
    string? StampType = null,
    bool StampDutyOnTickets = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PartyIds = null)
{
    /// <summary>
    /// Only Name decides this; other fields may be blank.
    /// </summary>
    public bool IsSet => !string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Name "Atlas" with LegalForm "SARL" gives "Atlas · SARL"; a blank form yields Name alone.
    /// </summary>
    public string LegalName => string.IsNullOrWhiteSpace(LegalForm) ? Name : $"{Name} · {LegalForm}";
}
