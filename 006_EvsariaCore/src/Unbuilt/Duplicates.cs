// Second copies of records that Evsaria.Core defines again elsewhere, moved here UNCHANGED from the file named
// above each block. The csproj leaves this folder out of the build: the copy the callers use is the one built.

namespace Evsaria.Core;

// ── from BoClients.cs ──
/// <summary>Client read model: the cached row plus the live encours.</summary>
public sealed record BoClient(Guid Id, string Code, string Name, string NameAr, string Type, string City,
    string Phone, string TaxId, string Tariff, bool AutoClass, int Historique, bool Defaulted,
    long LimitMinor, long Dette, decimal EncoursRatio, long Balance, int Version);

// ── from PcModels.cs ──
/// <summary>
/// Y2 null means the vehicle range is open-ended.
/// </summary>
public record PcVehicle(Guid Id, string Code, string Brand, string? BrandAr, string Model, string? ModelAr, int Y1, int? Y2, string? Engine, string? Fuel, string NameAr, bool Active);
public record PcEquiv(Guid Id, Guid VehicleId, Guid ItemId, string Ref, string Oem, string Brand, string? BrandAr, string Quality, string? Note);
public record PcSpecial(Guid Id, DateOnly? DateCmd, Guid CustomerId, Guid ItemId, string Status, Guid? DocId, string? Note, string? CustomerName, string? CustomerPhone, string? ItemName, string? ItemNameAr, string? DocRef);

// ── from CatalogueGrosOps.cs ──
/// <summary>Row of the gros product price grid.</summary>
public sealed record GrosProductRow(
    Guid Id,
    string Sku,
    string Name,
    string NameAr,
    string? Brand,
    string? Family,
    long? CostMinor,
    int Version,
    IReadOnlyDictionary<string, long> Prices);

// ── from fiscal.cs ──
/// <summary>Paramètre fiscal daté : valeur en vigueur pour une date, versionné (jamais écrasé).</summary>
public sealed record FiscalParam(string Code, string ValueJson, DateOnly EffectiveFrom,
    string? Comment, Guid By, string ByName, DateTimeOffset At);

/// <summary>Régime fiscal choisi pour l'entreprise à partir d'une date, versionné.</summary>
public sealed record FiscalRegimeEntry(Guid EntryId, string Regime, string LegalForm, string? Activity,
    DateOnly EffectiveFrom, string Status, Guid By, string ByName, DateTimeOffset At,
    string? Comment, DateOnly? ExemptFrom = null, DateOnly? ExemptTo = null,
    string Source = "saisie", DateTimeOffset? ConfirmedAt = null);

/// <summary>Demande de changement du régime (saisie utilisateur).</summary>
public sealed record SetFiscalRegime(string Regime, string LegalForm, string? Activity,
    DateOnly? EffectiveFrom, bool ConfirmIrreversible, string? Comment,
    DateOnly? ExemptFrom = null, DateOnly? ExemptTo = null);

// ── from SupplierRecords.cs ──
public sealed record PartnerDetails(
    string? Kind = null,
    string? Bank = null,
    string? FiscalPosition = null);
