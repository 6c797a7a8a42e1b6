namespace Evsaria.Core;

/// <summary>An operator's request to create or correct a supplier.
/// <paramref name="ExpectedVersion"/> is the version the operator's change is based on.
/// <paramref name="StatisticalId"/>, <paramref name="Nin"/>, <paramref name="Rib"/> and
/// <paramref name="ArticleId"/> are Algerian national identifiers.
/// <paramref name="Geo"/> is the Algerian geographic identifier, carried as text.</summary>
public sealed record SaveBoSupplier(Guid Id, int ExpectedVersion,
    string Name, string NameAr, string City, string Contact, string Phone,
    int TermsDays, string TaxId, string RegistrationNumber, string Activity,
    string? StatisticalId = null, string? Nin = null, string? Rib = null,
    string? ArticleId = null, string? Geo = null, string? Address = null, string? Email = null);
